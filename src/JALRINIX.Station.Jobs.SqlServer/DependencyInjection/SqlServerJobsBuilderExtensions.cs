/*
 * Sets up SQL Server storage for the jobs feature. It finds the connection string, registers
 * BackgroundServiceDbContext with the SQL Server provider, and adds a scoped implementation for
 * each store interface.
 */
using JALRINIX.Station;
using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Stores;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class SqlServerJobsBuilderExtensions
    {
        public static IJobsFeatureBuilder UseSqlServer(this IJobsFeatureBuilder builder, IConfiguration configuration = null)
        {
            // The connection name always comes from builder.Configuration, even when a
            // configuration is passed in. Only the connection-string lookup on the next line uses
            // the argument.
            var configName = builder.Configuration["SqlServer:ConnectionName"];

            var connectionString = (configuration ?? builder.Configuration)
                .GetConnectionString(configName);

            builder
                .Services
                .AddDbContext<BackgroundServiceDbContext>(
                options => options.UseSqlServer(connectionString));

            // Scoped stores get one instance per scope, matching the scoped lifetime AddDbContext
            // gives the context.
            builder
                 .Services
                 .AddScoped<IJobTemplateStore, JobTemplateStore>()
                 .AddScoped<IJobStore, JobStore>()
                 .AddScoped<IServiceStore, ServiceStore>()
                 .AddScoped<IJobTypeStore, JobTypeStore>()
                 .AddScoped<ITaskInfoStore, TaskInfoStore>()
                 .AddScoped<IServiceProviderStore, ServiceProviderStore>()
                 .AddScoped<IServiceJobTemplateStore, ServiceJobTemplateStore>();

            return builder;
        }
    }
}
