using JALRINIX.BackgroundService;
using JALRINIX.BackgroundService.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class SignalrLogHubExtension
    {
        /// <summary>
        /// Use SignalR as a client
        /// </summary>
        public static IBackgroundServiceBuilder UseSignalRClient(this IBackgroundServiceBuilder builder)
        {

            if (!builder.Services.Any(d => d.ServiceType == typeof(ISignalRHandler)))
            {

                builder.Services.AddSingleton<ServiceClient1>();

                builder.Services.AddSingleton<IHostedService>(s => s.GetRequiredService<ServiceClient1>());
                builder.Services.AddSingleton<ISignalRHandler>(s => s.GetRequiredService<ServiceClient1>());
                builder.Services.AddSingleton<IServiceClient>(s => s.GetRequiredService<ServiceClient1>());
            }else
            {
                throw new Exception("UseSignalRClient cannot be use with UseSignalRHub together");
            }
            return builder;

        }

        public static IBackgroundServiceBuilder UseSignalRHub(this IBackgroundServiceBuilder builder)
        {
            if (!builder.Services.Any(d => d.ServiceType == typeof(ISignalRHandler)))
            {
                builder.Services.AddSingleton<ServiceClient>();
                builder.Services.AddSingleton<ISignalRHandler>(s => s.GetRequiredService<ServiceClient>());
                builder.Services.AddSingleton<IServiceClient>(s => s.GetRequiredService<ServiceClient>());
                builder.Services.AddSingleton<IServiceNotification>(s => s.GetRequiredService<ServiceClient>());
            }
            else
            {
                throw new Exception("UseSignalRHub cannot be use with UseSignalRClient together");
            }
            return builder;
        }


        public static IBackgroundServiceLoggerBuilder WriteLogToSignalR(this IBackgroundServiceLoggerBuilder builder, Microsoft.Extensions.Configuration.IConfiguration Configs = null)
        {
            Configs = Configs ?? builder.Configuration;
            builder.Services.Configure<SignalRLoggerConfigs>(Configs.GetSection("SignalR"));
            builder.Services.AddTransient<ILogWriter>(s => s.GetRequiredService<ISignalRHandler>());
            builder.Services.AddTransient<IJobReporter>(s => s.GetRequiredService<ISignalRHandler>());
            return builder;
        }

        public static IBackgroundServiceBuilder AddSignalRBridges(this IBackgroundServiceBuilder services)
        {
            var option = new BackgroundServiceOptions();
            services.Configuration.Bind(option);

            if (option?.SignalRBridges?.Any() == true)
            {
                services.Services.AddTransient<SignalrBridge>();
                foreach (var option1 in option.SignalRBridges)
                {
                    services.Services
                     .AddSingleton<IHostedService, SignalrBridge>((buider) =>
                     {
                         var b = buider.GetRequiredService<SignalrBridge>();
                         b.SetClienId(option1.Id);
                         return b;
                     });
                }
            }
            return services;
        }

        public static IBackgroundServiceBuilder SendSystemUsageToSignalR(this IBackgroundServiceBuilder builder)
        {
            var option = new BackgroundServiceOptions();
            builder.Configuration.Bind(option);

            if (option.GCEvenstSupported)
            {
                builder.Services.AddTransient<ISystemUsageCollectionHandler>(s => s.GetRequiredService<ISignalRHandler>());
            }
            return builder;
        }

        public static Microsoft.AspNetCore.Builder.IApplicationBuilder AddBackgroundServiceEventHandlers(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
        {
            var _logger = app.ApplicationServices.GetService<ILogger<BackgroundServiceManager>>();
            if (_logger != null)
            {
                _logger.LogInformation("Registering service event handlers");
            }
            try
            {

                var svc = app.ApplicationServices.GetRequiredService<BackgroundServiceManager>();
                var sc = app.ApplicationServices.GetRequiredService<IServiceClient>();
                svc.OnChanged += (sender, e) =>
                {
                    sc.ServerChangedAsync(svc.Id, svc.GetServerInfo());
                };

                svc.OnStarted += (sender, e) =>
                {
                    sc.ServerStartedAsync(svc.Id, svc.GetServerInfo());
                };


                svc.OnServiceChanged += (sender, e) =>
                {
                    sc.ServiceChangedAsync(svc.Id, e);
                };

                svc.OnHeartbeat += (sender, e) =>
                {
                    sc.HeartbeatAsync(svc.Id, svc.State, DateTimeOffset.Now);
                };

                sc.ServerChangedAsync(svc.Id, svc.GetServerInfo());
            }
            catch (Exception e)
            {
                _logger?.LogError("Failed to register service event handlers. " + e.Message);
            }
            return app;
        }

    }

}
