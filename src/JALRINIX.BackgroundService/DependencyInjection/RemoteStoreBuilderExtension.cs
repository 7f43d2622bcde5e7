/*
 * Chooses where background service data is stored. When no section is given, the builder's "File"
 * configuration section is used and passed to ConfigBackgroundServiceFileStore. A transient
 * IBackgroundServiceStore is then registered: UseRemote registers BackgroundServiceStore and
 * UseDbAccess registers BackgroundServiceDBStore. If both are called, single resolution returns
 * the later one.
 */
using JALRINIX.BackgroundService;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class RemoteStoreBuilderExtension
    {
        public static IBackgroundServiceBuilder UseRemote(this IBackgroundServiceBuilder builder, IConfigurationSection configuration = null)
        {
            configuration = configuration ?? builder.Configuration.GetSection("File");
            builder.Services.ConfigBackgroundServiceFileStore(configuration);
            builder.Services.AddTransient<IBackgroundServiceStore, BackgroundServiceStore>();
            return builder;
        }

        public static IBackgroundServiceBuilder UseDbAccess(this IBackgroundServiceBuilder builder, IConfigurationSection configuration = null)
        {
            configuration = configuration ?? builder.Configuration.GetSection("File");
            builder.Services.ConfigBackgroundServiceFileStore(configuration);
            builder.Services.AddTransient<IBackgroundServiceStore, BackgroundServiceDBStore>();
            return builder;
        }
    }
}
