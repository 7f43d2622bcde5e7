/*
 * Holds the service collection and configuration section given to AddBackgroundService, so that
 * later extension methods such as AddLogWriters can register more services on them.
 */
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public class BackgroundServiceBuilder : IBackgroundServiceBuilder
    {
        public BackgroundServiceBuilder(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
        }

        public IServiceCollection Services { get; }
        public IConfiguration Configuration { get; }
    }
}
