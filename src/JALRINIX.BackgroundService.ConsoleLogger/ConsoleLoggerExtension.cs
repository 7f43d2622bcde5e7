using System;
using System.ComponentModel;
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALRINIX.Station
{
    /// <summary>
    /// Console Loggers Extensions for dependency injection.
    /// </summary>
    public static class ConsoleLoggerExtension
    {
        /// <summary>
        /// add log write to console with <see cref="ConsoleLogger"/>.
        /// </summary>
        /// 
        /// <param name="builder">
        /// The <see cref="IBackgroundServiceLoggerBuilder"/> to add to
        /// </param>
        /// 
        /// <param name="Configs">
        /// The configurations settings for this background service logger.
        /// </param>
        /// 
        /// <returns>
        /// The <see cref="IBackgroundServiceLoggerBuilder"/> builder so that additional calls can be chained.
        /// </returns>
        [Obsolete("Use WriteToSystemLogger",false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static IBackgroundServiceLoggerBuilder WriteLogToConsole(
            this IBackgroundServiceLoggerBuilder builder,
            IConfiguration Configs = null)
        {
            // Each resolve of ILogWriter gets a new ConsoleLogger. The registration is added
            // beside any writers already registered. Configs is not read, so null is accepted.
            builder.Services.AddTransient<ILogWriter, ConsoleLogger>();

            return builder;
        }
    }
}
