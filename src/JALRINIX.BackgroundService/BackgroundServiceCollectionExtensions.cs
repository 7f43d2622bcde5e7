/*
 * Registers the background-service host: writable options bound to a section, an HTTP client
 * factory, a log manager and one BackgroundServiceManager singleton that is also the hosted
 * service. The manager gets the implementation types of the IBackgroundService descriptors in the
 * collection. The factory lambda reads that list when the manager is first resolved, so
 * descriptors added after this call are still included.
 */
using System.Linq;
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BackgroundServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the background-service host (its manager, options and log manager) with the settings of the section.
        /// </summary>
        public static IBackgroundServiceBuilder AddBackgroundService(this IServiceCollection services, IConfigurationSection configuration)
        {
            services.ConfigureWritable<BackgroundServiceOptions>(configuration);
            services.AddHttpClient();
            // TryAdd keeps any ILogManager registered earlier, so a custom log manager can replace
            // LogManager.
            services.TryAddSingleton<ILogManager, LogManager>();
            services.AddSingleton(provider => new BackgroundServiceManager(provider,
                provider.GetRequiredService<IOptionsMonitor<BackgroundServiceOptions>>(),
                services.Where(d => d.ServiceType == typeof(IBackgroundService) && d.ImplementationType != null).Select(d => d.ImplementationType).ToList(),
                provider.GetRequiredService<ILogManager>(),
                provider.GetRequiredService<ILogger<BackgroundServiceManager>>()));
            // The hosted service resolves the same singleton, so host start and stop reach the
            // instance that other code gets from the container.
            services.AddHostedService(provider => provider.GetRequiredService<BackgroundServiceManager>());
            return new BackgroundServiceBuilder(services, configuration);
        }

        /// <summary>
        /// The log writers of the host, with the settings of the section.
        /// </summary>
        public static IBackgroundServiceLoggerBuilder AddLogWriters(this IBackgroundServiceBuilder builder, IConfiguration configuration)
        {
            // The logger builder shares the same Services collection but carries its own
            // configuration section, separate from the host's section.
            return new BackgroundServiceLoggerBuilder(builder.Services, configuration);
        }
    }
}
