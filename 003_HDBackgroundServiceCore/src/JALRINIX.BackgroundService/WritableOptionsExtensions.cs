using System.IO;
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class WritableOptionsExtensions
    {
        /// <summary>
        /// Binds the options to the section, and lets <see cref="IWritableOptions{T}"/> write them back to the settings
        /// file (the setting "SettingsFile", else appsettings.json, in the current folder).
        /// </summary>
        public static IServiceCollection ConfigureWritable<T>(this IServiceCollection services, IConfigurationSection section) where T : class, new()
        {
            services.Configure<T>(section);
            services.AddTransient<IWritableOptions<T>>(provider =>
            {
                var configuration = provider.GetRequiredService<IConfiguration>();
                var file = Path.GetFullPath(configuration["SettingsFile"] ?? "appsettings.json");
                return new WritableOptions<T>(provider.GetRequiredService<IOptionsMonitor<T>>(), configuration, section.Path, file);
            });
            return services;
        }
    }
}
