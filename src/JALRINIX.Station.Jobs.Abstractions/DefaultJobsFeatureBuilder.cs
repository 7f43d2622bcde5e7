/*
 * Holds the service collection and configuration so that registration calls chained after
 * AddJobsFeature add to the same container and can read its settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JALRINIX.Station.Jobs;

public class DefaultJobsFeatureBuilder : IJobsFeatureBuilder
{
    public DefaultJobsFeatureBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
    }

    public IServiceCollection Services { get; set; }
    public IConfiguration Configuration { get; set; }
}
