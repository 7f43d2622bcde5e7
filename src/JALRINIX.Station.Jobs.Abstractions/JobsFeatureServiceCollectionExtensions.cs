using JALRINIX.Station;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
  /// <summary>
  /// Extension methods for setting up the jobs feature in an <see cref="IServiceCollection" />.
  /// </summary>
  public static class JobsFeatureServiceCollectionExtensions
  {
    /// <summary>
    /// Add the jobs feature managers and options
    /// </summary>
    public static IJobsFeatureBuilder AddJobsFeature(this IServiceCollection services, IConfiguration configuration)
    {
      // Managers are registered as scoped, so each dependency injection scope gets its own
      // instance.
      services.AddScoped<JobTemplateManager>();
      services.AddScoped<ServiceJobTemplateManager>();
      services.AddScoped<ServiceManager>();
      services.AddScoped<JobManager>();
      services.AddScoped<ServiceProviderManager>();
      // Binds only the "Options" child section of the given configuration, not its root.
      services.Configure<JobsOptions>(configuration.GetSection("Options"));

      return new DefaultJobsFeatureBuilder(services, configuration);
    }
  }
}
