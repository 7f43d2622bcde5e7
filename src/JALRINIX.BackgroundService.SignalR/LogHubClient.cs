/*
 * Pushes this host's events to the server's log hub as a SignalR client. StartAsync builds the
 * connection and returns at once, leaving a background loop to connect; the loop retries every
 * five seconds until it succeeds or the client stops. After connecting, it registers the service
 * name and announces the server. Every outgoing method goes through SendAsync, which drops the
 * call whenever the connection is not connected, so events raised while offline are lost rather
 * than queued.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService.SignalR
{
    /// <summary>
    /// The client side: connects to the log hub of the server (ServerEndpoint) and sends this host's logs, server,
    /// service, job and system-usage events there.
    /// </summary>
    public class LogHubClient : ISignalRHandler, IHostedService
    {
        /// <summary>
        /// Appended to endpoint URLs here and in SignalrBridge to reach the hub route.
        /// </summary>
        public const string HubPath = "/logHub";
        private readonly IOptionsMonitor<BackgroundServiceOptions> _options;
        private readonly IOptionsMonitor<SignalRLoggerConfigs> _configs;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Cancelled by StopAsync and Dispose; it ends the connect loop and interrupts its retry
        /// delay.
        /// </summary>
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        /// <summary>
        /// Null until StartAsync runs; SendAsync and StopAsync both check for that.
        /// </summary>
        private HubConnection _connection;

        public LogHubClient(IOptionsMonitor<BackgroundServiceOptions> options, IOptionsMonitor<SignalRLoggerConfigs> configs,
            IServiceProvider serviceProvider, ILogger<LogHubClient> logger)
        {
            _options = options;
            _configs = configs;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _connection = new HubConnectionBuilder()
                .WithUrl(_options.CurrentValue.ServerEndpoint.TrimEnd('/') + HubPath)
                .AddNewtonsoftJsonProtocol()
                .WithAutomaticReconnect()
                .Build();
            // After an automatic reconnect the hub sees a new connection, so the name is
            // registered again; the server-started announcement is not repeated.
            _connection.Reconnected += id => RegNameAsync(_options.CurrentValue.ServiceName);
            // Runs in the background so host startup is not held up by an unreachable server.
            _ = Task.Run(ConnectAsync);
            return Task.CompletedTask;
        }

        private async Task ConnectAsync()
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    await _connection.StartAsync(_stopping.Token);
                    await RegNameAsync(_options.CurrentValue.ServiceName);
                    // Resolved optionally; when no manager is registered, no server-started event
                    // is sent.
                    var manager = _serviceProvider.GetService<BackgroundServiceManager>();
                    if (manager != null)
                    {
                        await ServerStartedAsync(manager.Id, manager.GetServerInfo());
                    }
                    // Leaves the loop after the first success; later drops are left to automatic
                    // reconnect and the Reconnected handler.
                    return;
                }
                catch (Exception ex) when (!_stopping.IsCancellationRequested)
                {
                    // Once stopping has been requested, the filter no longer catches, so the loop
                    // ends instead of retrying.
                    _logger.LogWarning("Log hub {Url} could not be reached: {Message}", _options.CurrentValue.ServerEndpoint, ex.Message);
                    // Cancelling the token during this wait throws and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), _stopping.Token);
                }
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancelled before disposing, so the connect loop stops retrying against a disposed
            // connection.
            _stopping.Cancel();
            if (_connection != null)
            {
                await _connection.DisposeAsync();
            }
        }

        private Task SendAsync(string method, params object[] args)
        {
            // Before StartAsync, or in any state other than Connected, the call completes without
            // sending; SendCoreAsync does not wait for a reply from the hub.
            return _connection?.State == HubConnectionState.Connected ? _connection.SendCoreAsync(method, args) : Task.CompletedTask;
        }

        public Task LoggingAsync(ILogSender sender, string message, LogLevel level, LogContextual contextual, string channel = null)
        {
            // Lines are sent only when the configured Levels contain their level; null Levels
            // drops everything. For example, with Levels [Warning, Error], an Information line is
            // discarded. A null sender is sent as Guid.Empty.
            return _configs.CurrentValue.Levels?.Contains(level) == true ? LoggingAsync(sender?.Id ?? Guid.Empty, message, level, contextual, channel) : Task.CompletedTask;
        }

        /// <summary>
        /// Hub method names come from LogHub through nameof, so they stay in step with the hub's
        /// methods.
        /// </summary>
        public Task LoggingAsync(Guid senderId, string message, LogLevel level, LogContextual contextual, string channel) =>
            SendAsync(nameof(LogHub.LoggingAsync), senderId, message, level, contextual, channel);

        public Task ServerStartedAsync(Guid id, ServerInfo data) => SendAsync(nameof(LogHub.ServerStartedAsync), id, data);

        public Task ServerChangedAsync(Guid id, ServerInfo data) => SendAsync(nameof(LogHub.ServerChangedAsync), id, data);

        public Task ServiceChangedAsync(Guid id, ServiceEventArgs data) => SendAsync(nameof(LogHub.ServiceChangedAsync), id, data);

        public Task HeartbeatAsync(Guid id, ServiceState state, DateTimeOffset time) => SendAsync(nameof(LogHub.HeartbeatAsync), id, state, time);

        public Task CollectedAsync(Guid serviceId, DateTimeOffset date, DiagnosticsInfo diagnostics) => SendAsync(nameof(LogHub.CollectedAsync), serviceId, date, diagnostics);

        /// <summary>
        /// Uses the manager's Id, or Guid.Empty when no manager is registered, and stamps the
        /// current time.
        /// </summary>
        public Task CollectedAsync(DiagnosticsInfo diagnostics, CancellationToken cancellationToken) =>
            CollectedAsync(_serviceProvider.GetService<BackgroundServiceManager>()?.Id ?? Guid.Empty, DateTimeOffset.Now, diagnostics);

        public Task RegNameAsync(string name, string connectionId = null) => SendAsync(nameof(LogHub.RegNameAsync), name, connectionId);

        public Task JobStartAsync(Guid id, string jobId, string name) => SendAsync(nameof(LogHub.JobStartAsync), id, jobId, name);

        public Task JobCompletedAsync(Guid id, string jobId, string message) => SendAsync(nameof(LogHub.JobCompletedAsync), id, jobId, message);

        public Task JobChangeAsync(Guid id, string jobId, string state, string status) => SendAsync(nameof(LogHub.JobChangeAsync), id, jobId, state, status);

        public Task JobProgressAsync(Guid id, string jobId, int progress, string message = "") => SendAsync(nameof(LogHub.JobProgressAsync), id, jobId, progress, message);

        public Task JobQueuedAsync(Guid id, Guid typeId, string typeName, string jobId, string name, Priority priority) =>
            SendAsync(nameof(LogHub.JobQueuedAsync), id, typeId, typeName, jobId, name, priority);

        public Task JobDequeuedAsync(Guid id, Guid typeId, string jobId) => SendAsync(nameof(LogHub.JobDequeuedAsync), id, typeId, jobId);

        public Task JobQueueChangedAsync(Guid id, Guid typeId, string jobId) => SendAsync(nameof(LogHub.JobQueueChangedAsync), id, typeId, jobId);

        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public Task FlushAsync() => Task.CompletedTask;

        public void Dispose()
        {
            // Only stops the connect loop; the connection itself is disposed in StopAsync.
            _stopping.Cancel();
        }
    }
}
