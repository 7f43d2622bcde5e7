using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JALRINIX.Station.Mvc.Modularity
{
    /// <summary>
    /// The start of a module (a feature) of the Station host: its services, then its routes.
    /// </summary>
    public abstract class ModuleStartup
    {
        /// <summary>
        /// Adds the module's services. It receives the host's MVC builder and whole configuration
        /// root.
        /// </summary>
        public abstract void ConfigureServices(IServiceCollection services, IMvcBuilder mvc, IConfigurationRoot configuration);

        /// <summary>
        /// Maps the module's endpoints on the host's route builder.
        /// </summary>
        public abstract void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IWebHostEnvironment env);
    }
}
