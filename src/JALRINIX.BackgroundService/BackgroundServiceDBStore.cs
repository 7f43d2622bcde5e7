/*
 * Registers this background service with the ServiceManager and reports its events and online
 * state through an IServiceStore resolved from dependency injection. GetServicesAsync runs
 * ConfigServiceAsync, then RegisteringV2Async sends the service id, name, endpoint and hub flag,
 * plus the locally configured templates when RegV2Templates is set. It turns the templates sent
 * back into ServiceModel entries, falls back to the configured Services when none come back, and
 * saves a server-assigned service name into the options. ReportAsync and OnlineAsync each open
 * their own scope and refuse to act while ServiceId is empty. Registration failures are logged and
 * returned as failed results rather than thrown.
 */
namespace JALRINIX.BackgroundService
{
    using JALRINIX.Station.Jobs;
    using JALRINIX.Station.Jobs.Models;
    using JALRINIX.Station.Jobs.Stores;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Microsoft.Extensions.Primitives;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    /// <summary>
    /// BackgroundServiceDBStore
    /// </summary>
    public class BackgroundServiceDBStore : BackgroundServiceFileStore
    {
        ILogger _logger;
        /// <summary>
        /// Used to open a fresh dependency-injection scope per call, so scoped services such as
        /// ServiceManager and IServiceStore are disposed when each call ends.
        /// </summary>
        IServiceProvider _serviceProvider;
        /// <summary>
        /// Both option accessors and the provider go to the base constructor; only the logger and
        /// provider are kept here.
        /// </summary>
        public BackgroundServiceDBStore(IWritableOptions<BackgroundServiceFileStoreOptions> optionsSnapshot,
             IWritableOptions<BackgroundServiceOptions> options,
             IServiceProvider serviceProvider,
            ILogger<BackgroundServiceStore> logger) : base(optionsSnapshot, options, serviceProvider)
        {
            this._logger = logger;
            this._serviceProvider = serviceProvider;
        }


        /// <summary>
        /// GetServices
        /// </summary>
        /// <returns></returns>
        public override async Task<(OperationResult result, string serviceName, IEnumerable<ServiceModel> templates)> GetServicesAsync()
        {
            // Any exception, including one from ConfigServiceAsync, becomes a failed result with
            // null name and templates, so callers must check the result before using the rest of
            // the tuple.
            try
            {
                await this.ConfigServiceAsync();

                this._logger.LogInformation("[BackgroundServiceDBStore][Reg][Starting]");

                return await this.RegisteringV2Async();
            }
            catch (Exception ex)
            {
                this._logger.LogError("Failed to registration. " + ex.Message);
                return (OperationResult.Failed(ex), null, null);
            }
        }

        /// <summary>
        /// RegisteringV2
        /// </summary>
        /// <returns></returns>
        private async Task<(OperationResult result, string serviceName, IEnumerable<ServiceModel> templates)> RegisteringV2Async()
        {
            try
            {
                // The scope is disposed when registration finishes, releasing the ServiceManager
                // and whatever it resolved.
                using (var scope = _serviceProvider.CreateScope())
                {
                    var serviceManager = scope.ServiceProvider.GetRequiredService<ServiceManager>();

                    // Templates are sent only when RegV2Templates is on; otherwise an empty array
                    // is sent, and a null Services list also yields an empty array.
                    var registering = new ServiceRegisteringModel
                    {
                        Id = _options.ServiceId,
                        Name = _options.ServiceName,
                        Endpoint = _options.SelfEndpoint,
                        HubEnabled = _options.LogHubSupported,
                        Templates = !_storeOptions.RegV2Templates ? new TemplateModel[] { } : _storeOptions.Services?.Select(s =>
                        {
                            // Each configured service becomes a template whose Options gets a
                            // DisplayName entry holding the service's Name, with the dictionary
                            // created if absent; entries whose TemplateId is Guid.Empty are
                            // dropped afterwards.
                            var template = new TemplateModel
                            {
                                TypeFullName = s.TypeFullName,
                                TemplateId = s.TemplateId,
                                Options = s.Options
                            };
                            template.Options = template.Options ?? new Dictionary<string, object>();
                            template.Options["DisplayName"] = s.Name;
                            return template;
                        })?.Where(s => s.TemplateId != Guid.Empty)?.ToArray() ?? new TemplateModel[] { }
                    };

                    // An empty template list is only a warning when RegV2Templates is on, since
                    // then either Services is unset or every entry lacked a TemplateId.
                    if (!(registering.Templates?.Any() ?? false))
                    {
                        if (_storeOptions.RegV2Templates)
                        {
                            this._logger.LogWarning("[BackgroundServiceDBStore][Reg] FileStore options was not configured for Services");
                        }
                        else
                        {
                            this._logger.LogInformation("[BackgroundServiceDBStore][Reg] FileStore options use local configs for templates");
                        }
                    }
                    else
                    {
                        this._logger.LogInformation($"[BackgroundServiceDBStore][Reg] Templates count: {registering.Templates.Count()}");
                    }


                    // The result is not checked here: even a failed result continues through the
                    // mapping and is returned to the caller as is.
                    var (result, service, templates) = await serviceManager.StartupRegisteringAsync(registering);
                    
                    // With RegV2Templates on, each returned template's Options JSON is parsed into
                    // a dictionary; TypeFullName comes from it or defaults to the workflow service
                    // type, and Name comes from the linked JobTemplate. A template that throws
                    // while being mapped, for example on invalid JSON, is logged, mapped to null
                    // and filtered out, so one bad template does not fail registration. With the
                    // flag off, the configured Services are used unchanged.
                    var templateSource = _storeOptions.RegV2Templates ?
                        templates?.Select(s =>
                    {
                        try
                        {
                            var templateOptions = !string.IsNullOrEmpty(s.Options) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(s.Options) : null;

                            return new ServiceModel
                            {
                                Name = s.JobTemplate.Name,
                                TypeFullName = templateOptions?.GetOption<string>("TypeFullName") ?? "JALRINIX.BackgroundService.Workflow.WorkflowBackgroundService",
                                TemplateId = s.JobTemplateId,
                                Options = templateOptions
                            };
                        }
                        catch (Exception ex)
                        {
                            this._logger.LogError($"[BackgroundServiceDBStore][Reg] Options of template {s.JobTemplateId} could not be read. " + ex.Message);
                            return null;
                        }
                    })?.Where(s => s != null) : _storeOptions.Services;

                    // Falls back to the configured Services when the source is null or empty; for
                    // example, with RegV2Templates on and zero templates returned, the local
                    // Services list is returned instead.
                    var services =(templateSource?.Any() ?? false) ? templateSource : _storeOptions.Services;
                    

                    // A non-empty name from the server that differs from the configured one is
                    // written back through the options accessor; a null or equal name leaves the
                    // options untouched.
                    if (!string.IsNullOrEmpty(service?.Name) && service.Name != this._options.ServiceName)
                    {
                        await this._optionsAccessor.UpdateOptionsAsync(options =>
                        {
                            options.ServiceName = service.Name;
                        });
                    }

                    this._logger.LogInformation($"[BackgroundServiceDBStore][Reg] Return Templates count: {services?.Count()??0}");

                    // The returned name is the server's, which may be null even when the options
                    // hold a name.
                    return (result, service?.Name, services);
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError("Service registering failed. " + ex.Message);
                return (OperationResult.Failed(ex), null, null);
            }
        }

        /// <summary>
        /// Services cannot be edited through this store, so any attempt to change them throws.
        /// </summary>
        public override Task ConfigServicesAsync(Action<IEnumerable<ServiceModel>> applyChanges)
        {
            throw new NotSupportedException("Store was not Configurable");


        }

        /// <summary>
        ///  ReportAsync
        /// </summary>
        /// <param name="serviceEvent"></param>
        /// <returns></returns>
        public override async Task<OperationResult> ReportAsync(ServiceEventArgsModel serviceEvent, Action<string> logging = null)
        {
            // IServiceStore must be registered, but IServiceNotification is optional and skipped
            // when absent.
            using (var scope = _serviceProvider.CreateScope())
            {
                var serviceStore = scope.ServiceProvider.GetRequiredService<IServiceStore>();
                var notification = scope.ServiceProvider.GetService<IServiceNotification>();
                // An empty ServiceId means the service is not registered, so nothing is stored and
                // a failed result is returned.
                if (_options.ServiceId != Guid.Empty)
                {
                    // A null event or an empty EventName fails without storing anything.
                    if (!string.IsNullOrEmpty(serviceEvent?.EventName))
                    {
                        var serviceEventLog = new ServiceEventLog()
                        {
                            ServiceId = this._options.ServiceId,
                            DisplayName = serviceEvent.ServiceName,
                            EventName = serviceEvent.EventName,
                            Message = serviceEvent.Message,
                            Data = serviceEvent.Data
                        };

                        // The single event is stored first; the store's result is passed to the
                        // optional logging callback and returned.
                        var result = await serviceStore.AddEventsAsync(new ServiceEventLog[] { serviceEventLog });
                        logging?.Invoke("[Report] " + result);

                        // Notification runs whether or not storing succeeded, and its outcome does
                        // not change the returned result.
                        if (notification != null)
                        {
                            await notification.NoticeAsync(serviceEventLog);
                        }

                        return result;
                    }

                    return OperationResult.Failed(null, "EventName is null");
                }
                else
                {
                    logging?.Invoke("[Report] Service was not registered");
                    return OperationResult.Failed(null, "Service was not registered");
                }
            }
        }

        /// <summary>
        /// Reports the service as online through IServiceStore only once ServiceId is set;
        /// otherwise it returns a failed result and logs through the callback.
        /// </summary>
        public override async Task<OperationResult> OnlineAsync(Action<string> logging = null)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var serviceStore = scope.ServiceProvider.GetRequiredService<IServiceStore>();

                if (_options.ServiceId != Guid.Empty)
                {

                    var result = await serviceStore.ReportOnlineAsync(_options.ServiceId);
                    logging?.Invoke("[ReportOnline] " + result);

                    return result;


                }
                else
                {
                    logging?.Invoke("[ReportOnline] Service was not registered");
                    return OperationResult.Failed(null, "Service was not registered");
                }
            }
        }
    }
}
