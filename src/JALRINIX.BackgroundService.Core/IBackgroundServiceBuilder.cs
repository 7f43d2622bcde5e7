/*
 * Pairs a service collection with a configuration so that registration code can reach both through
 * one object.
 */
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public interface IBackgroundServiceBuilder
    {
        IServiceCollection Services { get; }

        IConfiguration Configuration { get; }
    }
}
