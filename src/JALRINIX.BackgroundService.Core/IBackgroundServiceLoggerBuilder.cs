/*
 * Pairs a service collection with a configuration, like the background service builder, but as a
 * separate type.
 */
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public interface IBackgroundServiceLoggerBuilder
    {
        IServiceCollection Services { get; }

        IConfiguration Configuration { get; }
    }
}
