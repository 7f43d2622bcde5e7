/*
 * Carries the service collection and the log writers' configuration section returned by
 * AddLogWriters, for further extension methods that register log writers on them.
 */
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public class BackgroundServiceLoggerBuilder : IBackgroundServiceLoggerBuilder
    {
        public BackgroundServiceLoggerBuilder(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
        }

        public IServiceCollection Services { get; }
        public IConfiguration Configuration { get; }
    }
}
