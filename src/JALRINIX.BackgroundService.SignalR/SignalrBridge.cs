/*
 * Relays one remote host's hub traffic into the local LogHub. SetClientId must be called before
 * StartAsync to pick this bridge's entry from the options; without a match, StartAsync does
 * nothing. StartAsync registers one handler per relayed method, wires the reconnect events and
 * connects in the background, retrying every five seconds. State, Status, LastActive and
 * LastFailureMessage track the link. Local clients learn of connects and disconnects through
 * BridgeConnectedAsync and BridgeDisconnectedAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.BackgroundService.SignalR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// A bridge to the log hub of another host (one of <see cref="BackgroundServiceOptions.SignalRBridges"/>): it joins
    /// that hub as a client and relays what the hub sends to the clients of this host's <see cref="LogHub"/>.
    /// </summary>
    public class SignalrBridge : IHostedService, ILogSender
    {
        private readonly IHubContext<LogHub, IBridgeableClient> _hub;
        private readonly IOptionsMonitor<BackgroundServiceOptions> _options;
        private readonly ILogger _logger;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private HubConnection _connection;
        private SignalRBridgeOptions _bridge;

        public SignalrBridge(IHubContext<LogHub, IBridgeableClient> hub, IOptionsMonitor<BackgroundServiceOptions> options, ILogger<SignalrBridge> logger)
        {
            _hub = hub;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Guid.Empty until SetClientId finds a matching entry.
        /// </summary>
        public Guid Id => _bridge?.Id ?? Guid.Empty;
        /// <summary>
        /// Falls back from the name to the endpoint, then to the id's text.
        /// </summary>
        public string Description => _bridge?.Name ?? _bridge?.Endpoint ?? Id.ToString();
        public ServiceState State { get; private set; }
        public ServiceStatus Status { get; private set; }
        public DateTimeOffset LastActive { get; private set; }
        public string LastFailureMessage { get; private set; }

        public void SetClientId(Guid id)
        {
            // Reads the options as they are at call time; with no match the field becomes null,
            // and with duplicates the first match wins.
            _bridge = _options.CurrentValue.SignalRBridges.FirstOrDefault(b => b.Id == id);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (_bridge == null)
            {
                return Task.CompletedTask;
            }
            // Builds the URL the same way as LogHubClient, so the remote endpoint must serve the
            // same hub path.
            _connection = new HubConnectionBuilder()
                .WithUrl(_bridge.Endpoint.TrimEnd('/') + LogHubClient.HubPath)
                .AddNewtonsoftJsonProtocol()
                .WithAutomaticReconnect()
                .Build();
            // Proxy to all local clients; each handler below forwards the remote arguments
            // unchanged.
            var local = _hub.Clients.All;
            // The type arguments must line up with the arguments the remote side sends under that
            // method name.
            Relay<Guid, string, LogLevel, LogContextual, string>(nameof(IServiceClient.LoggingAsync), local.LoggingAsync);
            Relay<Guid, ServerInfo>(nameof(IServiceClient.ServerStartedAsync), local.ServerStartedAsync);
            Relay<Guid, ServerInfo>(nameof(IServiceClient.ServerChangedAsync), local.ServerChangedAsync);
            Relay<Guid, ServiceEventArgs>(nameof(IServiceClient.ServiceChangedAsync), local.ServiceChangedAsync);
            Relay<Guid, ServiceState, DateTimeOffset>(nameof(IServiceClient.HeartbeatAsync), local.HeartbeatAsync);
            Relay<Guid, DateTimeOffset, DiagnosticsInfo>(nameof(IServiceClient.CollectedAsync), local.CollectedAsync);
            Relay<Guid, string, string>(nameof(IJobReporter.JobStartAsync), local.JobStartAsync);
            Relay<Guid, string, string>(nameof(IJobReporter.JobCompletedAsync), local.JobCompletedAsync);
            Relay<Guid, string, string, string>(nameof(IJobReporter.JobChangeAsync), local.JobChangeAsync);
            Relay<Guid, string, int, string>(nameof(IJobReporter.JobProgressAsync), local.JobProgressAsync);
            Relay<Guid, Guid, string, string, string, Priority>(nameof(IJobReporter.JobQueuedAsync), local.JobQueuedAsync);
            Relay<Guid, Guid, string>(nameof(IJobReporter.JobDequeuedAsync), local.JobDequeuedAsync);
            Relay<Guid, Guid, string>(nameof(IJobReporter.JobQueueChangedAsync), local.JobQueueChangedAsync);
            // Of the bridge-specific messages, only ServiceDisconnectedAsync is relayed; the
            // remote hub's bridge connect and disconnect messages are not.
            Relay<Guid, string>(nameof(IBridgeableClient.ServiceDisconnectedAsync), local.ServiceDisconnectedAsync);
            // A link that was Connected announces BridgeDisconnectedAsync locally through Changed,
            // with the error text kept as the failure.
            _connection.Reconnecting += error => Changed(ServiceState.Starting, error?.Message);
            // A reconnect repeats the registration handshake and marks the link Connected again.
            _connection.Reconnected += id => ConnectedAsync();
            _connection.Closed += async error =>
            {
                // Changed is awaited first, so local clients hear of the disconnect before any new
                // connect attempt.
                await Changed(ServiceState.Stopped, error?.Message);
                // The automatic reconnect has given up: connect again as at the start, until the bridge stops.
                if (!_stopping.IsCancellationRequested)
                {
                    // Started only while no stop is requested, so StopAsync's cancellation ends
                    // the cycle.
                    _ = Task.Run(ConnectAsync);
                }
            };
            // Runs in the background so host startup is not held up by an unreachable remote hub.
            _ = Task.Run(ConnectAsync);
            return Task.CompletedTask;
        }

        private void Relay<T1, T2>(string method, Func<T1, T2, Task> send) =>
            _connection.On<T1, T2>(method, (a, b) => Active(send(a, b)));
        private void Relay<T1, T2, T3>(string method, Func<T1, T2, T3, Task> send) =>
            _connection.On<T1, T2, T3>(method, (a, b, c) => Active(send(a, b, c)));
        private void Relay<T1, T2, T3, T4>(string method, Func<T1, T2, T3, T4, Task> send) =>
            _connection.On<T1, T2, T3, T4>(method, (a, b, c, d) => Active(send(a, b, c, d)));
        private void Relay<T1, T2, T3, T4, T5>(string method, Func<T1, T2, T3, T4, T5, Task> send) =>
            _connection.On<T1, T2, T3, T4, T5>(method, (a, b, c, d, e) => Active(send(a, b, c, d, e)));
        private void Relay<T1, T2, T3, T4, T5, T6>(string method, Func<T1, T2, T3, T4, T5, T6, Task> send) =>
            _connection.On<T1, T2, T3, T4, T5, T6>(method, (a, b, c, d, e, f) => Active(send(a, b, c, d, e, f)));

        private Task Active(Task relayed)
        {
            // Stamped when the message arrives, before the forward to local clients completes.
            LastActive = DateTimeOffset.Now;
            return relayed;
        }

        private async Task ConnectAsync()
        {
            // Set before the loop; the first Changed call or a successful connect overwrites them.
            Status = ServiceStatus.Processing;
            State = ServiceState.Starting;
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    // Starting a connection that is not Disconnected throws, so a connection that
                    // is already up goes straight to the handshake.
                    if (_connection.State == HubConnectionState.Disconnected) await _connection.StartAsync(_stopping.Token);
                    await ConnectedAsync();
                    return;
                }
                catch (Exception ex) when (!_stopping.IsCancellationRequested)
                {
                    // Each failed attempt is recorded and logged as a warning through Changed
                    // before waiting.
                    await Changed(ServiceState.Starting, ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(5), _stopping.Token);
                }
            }
        }

        private async Task ConnectedAsync()
        {
            // InvokeAsync waits for the remote hub's reply, so a failed handshake throws into
            // ConnectAsync's catch and is retried. This host's id and name are sent, with
            // Description used when no ServiceName is set.
            await _connection.InvokeAsync(nameof(LogHub.BridgeConnectedAsync), _options.CurrentValue.ServiceId, _options.CurrentValue.ServiceName ?? Description);
            LastActive = DateTimeOffset.Now;
            await Changed(ServiceState.Connected, null);
            // Local clients are told about the link under the bridge entry's Id, not this host's.
            await _hub.Clients.All.BridgeConnectedAsync(Id, Description);
        }

        private async Task Changed(ServiceState state, string failure)
        {
            // Captured before State changes, so a disconnect is announced only on leaving
            // Connected. For example, going from Connected to Starting sends one
            // BridgeDisconnectedAsync, while a later Starting from a retry sends none.
            var wasConnected = State == ServiceState.Connected;
            State = state;
            // Connected maps to Waiting, any other state with a failure to Failed, and otherwise
            // to Empty. For example, a Closed event with no error gives Stopped and Empty.
            Status = state == ServiceState.Connected ? ServiceStatus.Waiting : failure != null ? ServiceStatus.Failed : ServiceStatus.Empty;
            if (failure != null)
            {
                // Kept until the next failure; reaching Connected does not clear it.
                LastFailureMessage = failure;
                _logger.LogWarning("Bridge {Bridge}: {Message}", Description, failure);
            }
            if (wasConnected && state != ServiceState.Connected)
            {
                // Announced after State and Status are updated, so local clients see the new state
                // if they query it.
                await _hub.Clients.All.BridgeDisconnectedAsync(Id, Description);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancelled before disposing, so a Closed event raised as the connection goes down
            // does not start ConnectAsync again.
            _stopping.Cancel();
            if (_connection != null)
            {
                await _connection.DisposeAsync();
            }
            // Set directly rather than through Changed, so Status is left as it was and no failure
            // is recorded here.
            State = ServiceState.Stopped;
        }
    }
}
