/*
 * Gives job feature setup code the service collection to register into and the configuration to
 * read.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JALRINIX.Station
{
    public interface IJobsFeatureBuilder
    {
        IServiceCollection Services { get; }
        IConfiguration Configuration { get; }
    }
}
