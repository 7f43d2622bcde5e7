/*
 * The two methods are called together, as Program.cs does: each store added by the first takes a
 * Station2DbContext that the second registers. Both lifetimes are scoped, so the stores resolved
 * in one scope share one context and see each other's tracked changes.
 */
using HDStation2.Data;
using JALRINIX.Station.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class Station2ServiceCollectionExtensions
    {
        /// <summary>
        /// The feature "HDStation2_Data": the Station2 stores and their options (JALRINIX:Station2:Data).
        /// </summary>
        public static IServiceCollection AddHDStation2Data(this IServiceCollection services, IConfiguration configuration)
        {
            // A missing section leaves the property defaults of Station2DataOptions in place.
            services.Configure<Station2DataOptions>(configuration.GetSection("JALRINIX:Station2:Data"));
            // IMasterClipStore and IProgramContainerStore are two registrations of
            // MasterClipStore, so one scope may hold two instances of it.
            return services
                .AddScoped<IInfortapeStore, InfortapeStore>()
                .AddScoped<IInfortapeFileStore, InfortapeFileStore>()
                .AddScoped<INasStore, NasStore>()
                .AddScoped<IMasterClipStore, MasterClipStore>()
                .AddScoped<IProgramContainerStore, MasterClipStore>()
                .AddScoped<ISectorStore, SectorStore>()
                .AddScoped<IClipTypeStore, ClipTypeStore>()
                .AddScoped<IStoryStore, StoryStore>()
                .AddScoped<INodeWorkCheckStore, NodeWorkCheckStore>()
                .AddScoped<ISyncDataStore, SyncDataStore>();
        }

        /// <summary>
        /// The feature "HDStation2_SqlServer": the Station2 database on SQL Server (connection string "Station2").
        /// </summary>
        public static IServiceCollection AddHDStation2SqlServer(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddDbContext<Station2DbContext>(options => options.UseSqlServer(configuration.GetConnectionString("Station2")));
        }
    }
}
