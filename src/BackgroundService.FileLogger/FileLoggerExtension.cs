/*
 * Binds the "File" section of the given configuration, or the builder's when none is passed, to
 * FileLoggerConfigs, and maps ILogWriter onto the singleton FileLogger so every resolution shares
 * one set of workers.
 */
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class FileLoggerExtension
    {
        public static IBackgroundServiceLoggerBuilder WriteLogToFile(this IBackgroundServiceLoggerBuilder builder, IConfiguration Configs=null)
        {
            Configs = Configs ?? builder.Configuration;
            builder.Services.Configure<FileLoggerConfigs>(Configs.GetSection("File"));
            builder.Services.AddSingleton<FileLogger, FileLogger>();
            builder.Services.AddTransient<ILogWriter, FileLogger>(s => s.GetRequiredService<FileLogger>());
            return builder;
        }
    }
}
