/*
 * Registers SignalR services on a background service builder, and at app startup forwards manager
 * events to the registered service client. UseSignalRClient and UseSignalRHub each register one
 * concrete singleton and map several interfaces onto that same instance, and only one of the two
 * can be used. WriteLogToSignalR and SendSystemUsageToSignalR resolve their services through
 * ISignalRHandler, so they depend on one of those two having been called. AddSignalRBridges adds
 * one hosted bridge for each configured entry. AddBackgroundServiceEventHandlers runs against the
 * built provider rather than the service collection.
 */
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

            // Both this method and UseSignalRHub register ISignalRHandler, so calling either one
            // twice, or calling both, reaches the throw.
            if (!builder.Services.Any(d => d.ServiceType == typeof(ISignalRHandler)))
            {

                builder.Services.AddSingleton<LogHubClient>();

                // Each factory resolves the one LogHubClient singleton, so the hosted service,
                // handler and client all share a single instance and its state.
                builder.Services.AddSingleton<IHostedService>(s => s.GetRequiredService<LogHubClient>());
                builder.Services.AddSingleton<ISignalRHandler>(s => s.GetRequiredService<LogHubClient>());
                builder.Services.AddSingleton<IServiceClient>(s => s.GetRequiredService<LogHubClient>());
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
                // Unlike the client path, ServiceClient is not registered as an IHostedService,
                // but it is additionally exposed as IServiceNotification.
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
            // Without an explicit configuration, the builder's configuration is used, and its
            // "SignalR" section binds SignalRLoggerConfigs.
            Configs = Configs ?? builder.Configuration;
            builder.Services.Configure<SignalRLoggerConfigs>(Configs.GetSection("SignalR"));
            // These are registered as transient, but each resolves the singleton ISignalRHandler
            // and so returns the same instance; resolution throws if no handler was registered.
            builder.Services.AddTransient<ILogWriter>(s => s.GetRequiredService<ISignalRHandler>());
            builder.Services.AddTransient<IJobReporter>(s => s.GetRequiredService<ISignalRHandler>());
            return builder;
        }

        public static IBackgroundServiceBuilder AddSignalRBridges(this IBackgroundServiceBuilder builder)
        {
            var option = new BackgroundServiceOptions();
            // The whole configuration root is bound once, when services are registered.
            builder.Configuration.Bind(option);

            if (option?.SignalRBridges?.Any() == true)
            {
                // Because SignalrBridge is transient, each hosted-service factory gets a fresh
                // instance. For example, two configured bridges yield two hosted services, each
                // carrying its own Id.
                builder.Services.AddTransient<SignalrBridge>();
                foreach (var bridge in option.SignalRBridges)
                {
                    builder.Services
                     .AddSingleton<IHostedService, SignalrBridge>((provider) =>
                     {
                         var signalrBridge = provider.GetRequiredService<SignalrBridge>();
                         // The lambda captures the foreach variable, which is scoped to each
                         // iteration, so each factory keeps its own bridge entry.
                         signalrBridge.SetClientId(bridge.Id);
                         return signalrBridge;
                     });
                }
            }
            return builder;
        }

        public static IBackgroundServiceBuilder SendSystemUsageToSignalR(this IBackgroundServiceBuilder builder)
        {
            var option = new BackgroundServiceOptions();
            builder.Configuration.Bind(option);

            // The system usage handler is added only when GCEvenstSupported is true in the bound
            // configuration.
            if (option.GCEvenstSupported)
            {
                builder.Services.AddTransient<ISystemUsageCollectionHandler>(s => s.GetRequiredService<ISignalRHandler>());
            }
            return builder;
        }

        public static Microsoft.AspNetCore.Builder.IApplicationBuilder AddBackgroundServiceEventHandlers(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
        {
            var logger = app.ApplicationServices.GetService<ILogger<BackgroundServiceManager>>();
            if (logger != null)
            {
                logger.LogInformation("Registering service event handlers");
            }
            try
            {

                // If either service is missing, GetRequiredService throws and the catch below logs
                // the failure, so startup continues without the event handlers.
                var manager = app.ApplicationServices.GetRequiredService<BackgroundServiceManager>();
                var serviceClient = app.ApplicationServices.GetRequiredService<IServiceClient>();
                manager.OnChanged += (sender, e) =>
                {
                    // The returned task is not awaited, so the event handler returns without
                    // waiting for the send to finish.
                    serviceClient.ServerChangedAsync(manager.Id, manager.GetServerInfo());
                };

                manager.OnStarted += (sender, e) =>
                {
                    serviceClient.ServerStartedAsync(manager.Id, manager.GetServerInfo());
                };


                manager.OnServiceChanged += (sender, e) =>
                {
                    serviceClient.ServiceChangedAsync(manager.Id, e);
                };

                manager.OnHeartbeat += (sender, e) =>
                {
                    serviceClient.HeartbeatAsync(manager.Id, manager.State, DateTimeOffset.Now);
                };

                // The current server info is sent once right away, so the receiver has the
                // server's state before the first OnChanged event.
                serviceClient.ServerChangedAsync(manager.Id, manager.GetServerInfo());
            }
            catch (Exception e)
            {
                logger?.LogError("Failed to register service event handlers. " + e.Message);
            }
            return app;
        }

    }

}
