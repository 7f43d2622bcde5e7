/*
 * Registers the HDStation2 feature: it binds the option classes from configuration and maps two
 * area routes for its controllers. The Feature attribute names the data and SQL Server features
 * this one depends on.
 */
using JALRINIX.Station;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using JALRINIX.Station.Modularity.Cms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing.Constraints;
using JALRINIX.Station.Mvc.Modularity;
using JALRINIX.Station.Sync.Api;
using JALRINIX.Station2.Mvc;
using JALRINIX.Station2.Mvc.Features.MediaAssets;
using Microsoft.Extensions.Options;

namespace JALRINIX.Station2.Api.Features
{
    [Feature(Name = "HDStation2", Dependencies = new string[] {  "HDStation2_Data","HDStation2_SqlServer" })]
    public class Startup : ModuleStartup
    {
        public override void ConfigureServices(IServiceCollection services, IMvcBuilder mvc, IConfigurationRoot configuration)
        {
            // SyncContentOptions binds from the whole configuration root, while SyncApiOptions
            // binds from one section only.
            services.Configure<SyncContentOptions>(configuration); 
            // This section supplies the Readonly flag that the Infortape controller checks on each
            // write.
            services.Configure<SyncApiOptions>(configuration.GetSection("JALRINIX:Station2:ApiOptions"));
        }

        public override void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IWebHostEnvironment env)
        {
            // Maps the plain area/controller/action route. The second route adds an id segment,
            // and both are limited to the HDStation2 area.
            routes.MapAreaControllerRoute(
                  name: "station2",
                  areaName: "HDStation2",
                  pattern: "{area}/{controller}/{action}"
               );

            routes.MapAreaControllerRoute(
                   name: "station2_id",
                   areaName: "HDStation2",
                   pattern: "{area}/{controller}/{action}/{id}"
                );
        }
    }
}
