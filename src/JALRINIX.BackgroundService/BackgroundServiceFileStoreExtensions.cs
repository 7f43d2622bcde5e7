/*
 * Binds the file store's writable options to a configuration section and makes
 * BackgroundServiceFileStore the IBackgroundServiceStore, unless a store is already registered;
 * being transient, each resolution builds a new store.
 */
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BackgroundServiceFileStoreExtensions
    {
        public static IServiceCollection ConfigBackgroundServiceFileStore(this IServiceCollection services, IConfigurationSection configuration)
        {
            services.ConfigureWritable<BackgroundServiceFileStoreOptions>(configuration);
            services.TryAddTransient<IBackgroundServiceStore, BackgroundServiceFileStore>();
            return services;
        }
    }
}
