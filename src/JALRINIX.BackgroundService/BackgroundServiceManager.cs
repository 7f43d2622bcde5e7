/*
 * Runs the host's background services as one hosted service. On the first start it asks the
 * IBackgroundServiceStore for service models, matches each TypeFullName against the registered
 * IBackgroundService types, then creates and configures the instances and keeps that list for
 * later restarts. Server state changes raise OnChanged and are reported to the store. Each service
 * change is also logged, raised as OnServiceChanged and reported. It can then move the server from
 * Stopping to Stopped, or from Restarting to Running, once every service has got there. After a
 * successful start, a background heartbeat loop reports the host online and passes system usage to
 * handlers until the host's lifetime is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// The host of the background services: builds them from the <see cref="ServiceModel"/>s of the
    /// <see cref="IBackgroundServiceStore"/> (TypeFullName among the registered <see cref="IBackgroundService"/> types),
    /// starts, stops and restarts the server or chosen services, reports their events and beats its heart.
    /// </summary>
    public class BackgroundServiceManager : IHostedService, ILogSender
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IOptionsMonitor<BackgroundServiceOptions> _options;
        private readonly IEnumerable<Type> _serviceTypes;
        private readonly ILogManager _logManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Fallback id while the settings hold no ServiceId; it is fixed for the life of this
        /// instance and new on each process start.
        /// </summary>
        private readonly Guid _runtimeId = Guid.NewGuid();
        /// <summary>
        /// Cancelled only by the hosted-service stop, which ends the heartbeat; the public
        /// StopAsync leaves it alone, so a restart keeps the heartbeat running.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Null until the first StartAsync builds it; later starts reuse the same instances, so a
        /// restart does not pick up changes in the store.
        /// </summary>
        private List<IBackgroundService> _services;
        /// <summary>
        /// Set only once, on the first successful start, so there is at most one heartbeat loop per
        /// manager.
        /// </summary>
        private Task _heartbeat;
        /// <summary>
        /// Task of the latest server-state report; StopAsync awaits it so that the Stopped report
        /// is sent before the stop completes.
        /// </summary>
        private Task _lastReport = Task.CompletedTask;
        private ServiceState _state;

        public BackgroundServiceManager(IServiceProvider serviceProvider, IOptionsMonitor<BackgroundServiceOptions> options,
            IEnumerable<Type> serviceTypes, ILogManager logManager, ILogger<BackgroundServiceManager> logger)
        {
            _serviceProvider = serviceProvider;
            _options = options;
            _serviceTypes = serviceTypes;
            _logManager = logManager;
            _logger = logger;
        }

        /// <summary>
        /// For example, with an empty ServiceId in the settings, Id is _runtimeId, so the id
        /// reported before the store assigns one differs on every run.
        /// </summary>
        public Guid Id => _options.CurrentValue.ServiceId != Guid.Empty ? _options.CurrentValue.ServiceId : _runtimeId;
        public string Description => _options.CurrentValue.ServiceName ?? "Background service";
        public DateTimeOffset? StartedTime { get; private set; }
        /// <summary>
        /// An empty array before the services are built, so callers never get null.
        /// </summary>
        public IEnumerable<IBackgroundService> Services => (IEnumerable<IBackgroundService>)_services ?? new IBackgroundService[0];

        public event EventHandler OnStarted;
        public event EventHandler OnChanged;
        public event EventHandler<ServiceEventArgs> OnServiceChanged;
        public event EventHandler OnHeartbeat;

        public ServiceState State
        {
            get => _state;
            private set
            {
                // Only a real change raises OnChanged and starts a report; the report task is
                // kept, not awaited, so the setter does not block on the network.
                if (_state != value)
                {
                    _state = value;
                    OnChanged?.Invoke(this, EventArgs.Empty);
                    _lastReport = ReportAsync(new ServiceEventArgsModel { EventName = value.ToString(), ServiceName = Description, Message = $"Server {value}" });
                }
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // A second start while Starting or Running does nothing; any other state, including
            // Stopped and Restarting, goes on to start.
            if (State == ServiceState.Running || State == ServiceState.Starting)
            {
                return;
            }
            try
            {
                // Registers the host (UseDbAccess) before its Starting event is reported.
                _services ??= await BuildServicesAsync();
                State = ServiceState.Starting;
                // Only ScheduledServices whose StartupType is Manual are skipped. Other
                // IBackgroundService types, and scheduled ones with null options, are started one
                // after another in list order.
                foreach (var service in _services.Where(s => (s as ScheduledService)?.ScheduleOptions?.StartupType != StartupType.Manual))
                {
                    await service.StartAsync(cancellationToken);
                }
                StartedTime = DateTimeOffset.Now;
                State = ServiceState.Running;
                _heartbeat ??= Task.Run(HeartbeatAsync);
                // The count includes Manual services that were built but not started.
                _logManager.Logging(this, $"Server started with {_services.Count} service(s)");
                OnStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failure in building or starting any service leaves the server
                // StoppedUnexpectedly; services started before the failure are not stopped here.
                _logger.LogError(ex, "Server could not start");
                State = ServiceState.StoppedUnexpectedly;
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // The Stopping state lets service Stopped events finish the server stop through
            // UpdateServerState; setting Stopped again below then raises nothing. Before the first
            // start the list is empty, so the server goes straight to Stopped.
            State = ServiceState.Stopping;
            await StopServicesAsync(cancellationToken, Services.Select(s => s.Id).ToArray());
            State = ServiceState.Stopped;
            await _lastReport;
        }

        public async Task RestartAsync(CancellationToken cancellationToken = default)
        {
            await StopAsync(cancellationToken);
            // Set after the stop, because StartAsync returns early only for Running or Starting,
            // so the start that follows goes ahead.
            State = ServiceState.Restarting;
            await StartAsync(cancellationToken);
        }

        public Task RequestRestartAsync(CancellationToken cancellationToken = default)
        {
            // When the server is not Running this is a plain start. Otherwise each service
            // restarts after its current invocation, and UpdateServerState puts the server back to
            // Running once all services are Running again.
            if (State != ServiceState.Running)
            {
                return StartAsync(cancellationToken);
            }
            State = ServiceState.Restarting;
            return RequestRestartServicesAsync(cancellationToken, Services.Select(s => s.Id).ToArray());
        }

        public async Task StartServicesAsync(CancellationToken cancellationToken, params Guid[] serviceIds)
        {
            // Started one after another in the order of the service list, not the order of the
            // given ids.
            foreach (var service in Chosen(serviceIds))
            {
                await service.StartAsync(cancellationToken);
            }
        }

        public async Task StopServicesAsync(CancellationToken cancellationToken, params Guid[] serviceIds)
        {
            // Stopped in parallel; a ScheduledService waits at most 20 seconds for its loop, so
            // this can return while a loop is still ending.
            await Task.WhenAll(Chosen(serviceIds).Select(s => s.StopAsync(cancellationToken)));
        }

        public async Task RestartServicesAsync(CancellationToken cancellationToken, params Guid[] serviceIds)
        {
            await StopServicesAsync(cancellationToken, serviceIds);
            await StartServicesAsync(cancellationToken, serviceIds);
        }

        /// <summary>
        /// The chosen services (all of them, and so the server, when none is chosen) take no new work and stop when
        /// the running one is done.
        /// </summary>
        public Task RequestStopServicesAsync(CancellationToken cancellationToken, params Guid[] serviceIds)
        {
            // The server's Stopping state is what lets UpdateServerState mark it Stopped once the
            // last chosen service stops.
            if (serviceIds == null || serviceIds.Length == 0)
            {
                State = ServiceState.Stopping;
                serviceIds = Services.Select(s => s.Id).ToArray();
            }
            foreach (var service in Chosen(serviceIds))
            {
                service.RequestStop();
            }
            // Checks at once in case every service was already stopped; otherwise the services'
            // own Stopped events finish the server stop later.
            UpdateServerState();
            return Task.CompletedTask;
        }

        public async Task RequestRestartServicesAsync(CancellationToken cancellationToken, params Guid[] serviceIds)
        {
            foreach (var service in Chosen(serviceIds))
            {
                // Running services restart after their current invocation; a service in any other
                // state, for example Stopped, is started at once.
                if (service.State == ServiceState.Running)
                {
                    service.RequestRestart();
                }
                else
                {
                    await service.StartAsync(cancellationToken);
                }
            }
            // If every service is already Running, a server in Restarting goes back to Running
            // here.
            UpdateServerState();
        }

        public ServerInfo GetServerInfo()
        {
            // A new snapshot on each call; each service's Description fills both Name and
            // Description.
            return new ServerInfo
            {
                Id = Id,
                Name = Description,
                State = State,
                StartedTime = StartedTime,
                VersionInfo = _options.CurrentValue.VersionInfo,
                Services = Services.Select(s => new ServiceInfo
                {
                    Id = s.Id,
                    Name = s.Description,
                    Description = s.Description,
                    TemplateId = s.TemplateId,
                    State = s.State,
                    Status = s.Status,
                    Message = s.Message,
                    LastFailureMesage = s.LastFailureMessage,
                    NextProcessing = s.NextProcessing
                }).ToList()
            };
        }

        async Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            // Cancelling first ends the heartbeat loop; this is the only place in the manager
            // where the lifetime token is cancelled.
            _lifetime.Cancel();
            await StopAsync(cancellationToken);
        }

        private IEnumerable<IBackgroundService> Chosen(Guid[] serviceIds)
        {
            // A null array selects nothing, and ids matching no service are ignored.
            return Services.Where(s => serviceIds?.Contains(s.Id) == true).ToList();
        }

        private async Task<List<IBackgroundService>> BuildServicesAsync()
        {
            var services = new List<IBackgroundService>();
            // The store is optional: without one, the server runs with no services.
            var store = _serviceProvider.GetService<IBackgroundServiceStore>();
            if (store == null)
            {
                return services;
            }
            var (result, serviceName, models) = await store.GetServicesAsync();
            // A failed result is logged, but any models it returned are still built.
            if (!result.Succeeded)
            {
                _logManager.Logging(this, "Services could not be had from the store. " + result, LogLevel.Error, LogContextual.Danger);
            }
            foreach (var model in models ?? new ServiceModel[0])
            {
                // Matched by full type name among the registered implementation types; an unknown
                // type is skipped with a warning instead of failing the start.
                var type = _serviceTypes.FirstOrDefault(t => t.FullName == model.TypeFullName);
                if (type == null)
                {
                    _logManager.Logging(this, $"Service type {model.TypeFullName} of {model.Name} is not registered", LogLevel.Warning, LogContextual.Warning);
                    continue;
                }
                try
                {
                    // Constructor arguments come from the container, so a ScheduledService
                    // subclass is given the registered BackgroundServiceManager singleton along
                    // with its other dependencies.
                    var service = (IBackgroundService)ActivatorUtilities.CreateInstance(_serviceProvider, type);
                    service.Configure(model);
                    // Subscribed before the service ever starts, so the state changes of its first
                    // StartAsync already reach the server.
                    service.OnChanged += ServiceChanged;
                    services.Add(service);
                }
                catch (Exception ex)
                {
                    // A service that cannot be created or configured is logged and skipped, and
                    // the rest are still built.
                    _logManager.Logging(this, $"Service {model.Name} could not be made. {ex.Message}", LogLevel.Error, LogContextual.Danger);
                }
            }
            return services;
        }

        private void ServiceChanged(object sender, ServiceEventArgs e)
        {
            // Each service change is logged, raised on both server events, reported without
            // waiting, and can then finish a pending server stop or restart.
            _logManager.Logging((ILogSender)sender, $"Service {e.ServiceName} {e.State}");
            OnServiceChanged?.Invoke(this, e);
            OnChanged?.Invoke(this, EventArgs.Empty);
            // Discarded on purpose: ReportAsync catches its own exceptions, so the task never
            // faults unobserved.
            _ = ReportAsync(e);
            UpdateServerState();
        }

        private void UpdateServerState()
        {
            var services = Services.ToList();
            // With no services, All is true, so a Stopping server becomes Stopped at once.
            if (State == ServiceState.Stopping && services.All(s => s.State == ServiceState.Stopped || s.State == ServiceState.StoppedUnexpectedly || s.State == ServiceState.Empty))
            {
                State = ServiceState.Stopped;
            }
            else if (State == ServiceState.Restarting && services.All(s => s.State == ServiceState.Running))
            {
                State = ServiceState.Running;
            }
        }

        private async Task<OperationResult> ReportAsync(ServiceEventArgsModel serviceEvent)
        {
            try
            {
                var store = _serviceProvider.GetService<IBackgroundServiceStore>();
                // The store is resolved again for each report, and the messages it logs go to
                // debug output.
                return store == null ? OperationResult.Success : await store.ReportAsync(serviceEvent, message => _logger.LogDebug(message));
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Report failed. {Message}", ex.Message);
                return OperationResult.Failed(ex);
            }
        }

        private async Task HeartbeatAsync()
        {
            while (!_lifetime.IsCancellationRequested)
            {
                try
                {
                    // Handlers and the online report run inside the try, so an exception in one
                    // skips the rest of this beat.
                    OnHeartbeat?.Invoke(this, EventArgs.Empty);
                    var store = _serviceProvider.GetService<IBackgroundServiceStore>();
                    if (store != null)
                    {
                        await store.OnlineAsync(message => _logger.LogDebug(message));
                    }
                    // The diagnostics are gathered once per beat and given to every registered
                    // handler in turn.
                    var diagnostics = SystemUsageCollector.GetDiagnostics();
                    foreach (var handler in _serviceProvider.GetServices<ISystemUsageCollectionHandler>())
                    {
                        await handler.CollectedAsync(diagnostics, _lifetime.Token);
                    }
                    // The delay reads the current options, so a changed HeartbeatInterval applies
                    // from the next beat; cancelling the lifetime ends the delay at once.
                    await Task.Delay(_options.CurrentValue.HeartbeatInterval, _lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Heartbeat failed. {Message}", ex.Message);
                    // After a failure, the loop waits 5 seconds without the lifetime token before
                    // the next beat.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }
    }
}
