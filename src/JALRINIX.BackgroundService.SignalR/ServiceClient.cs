/*
 * Broadcasts the same events as LogHubClient, but from inside the hub host. Each call goes
 * straight to every client of the local LogHub through the hub context, with no connection state
 * to check. It also receives service event logs through IServiceNotification and turns each into a
 * service-changed broadcast. Log lines are filtered by level; empty messages are dropped and long
 * ones are cut.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService.SignalR
{
    /// <summary>
    /// The hub side: sends this host's logs, server, service, job and system-usage events, and the service events
    /// of the services it manages, to the clients of its own <see cref="LogHub"/>.
    /// </summary>
    public class ServiceClient : ISignalRHandler, IServiceNotification
    {
        private readonly IHubContext<LogHub, IBridgeableClient> _hub;
        private readonly IOptionsMonitor<SignalRLoggerConfigs> _configs;
        private readonly IServiceProvider _serviceProvider;

        public ServiceClient(IHubContext<LogHub, IBridgeableClient> hub, IOptionsMonitor<SignalRLoggerConfigs> configs, IServiceProvider serviceProvider)
        {
            _hub = hub;
            _configs = configs;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Every connected client of the local hub, looked up on each access.
        /// </summary>
        private IBridgeableClient Clients => _hub.Clients.All;

        /// <summary>
        /// Guid.Empty when no BackgroundServiceManager is registered.
        /// </summary>
        private Guid ServerId => _serviceProvider.GetService<BackgroundServiceManager>()?.Id ?? Guid.Empty;

        public Task LoggingAsync(ILogSender sender, string message, LogLevel level, LogContextual contextual, string channel = null)
        {
            // Drops the line when Levels is null, does not contain the level, or the message is
            // null or empty.
            if (_configs.CurrentValue.Levels?.Contains(level) != true || string.IsNullOrEmpty(message))
            {
                return Task.CompletedTask;
            }
            return LoggingAsync(sender?.Id ?? Guid.Empty, message, level, contextual, channel);
        }

        public Task LoggingAsync(Guid senderId, string message, LogLevel level, LogContextual contextual, string channel)
        {
            // Messages over 5000 characters are cut to their first 5000 plus "...". For example, a
            // 6000-character message goes out as 5003 characters, while one of exactly 5000 is
            // sent whole. The message must not be null here, since its Length is read.
            return Clients.LoggingAsync(senderId, message.Length > 5000 ? message.Substring(0, 5000) + "..." : message, level, contextual, channel);
        }

        public Task ServerStartedAsync(Guid id, ServerInfo data) => Clients.ServerStartedAsync(id, data);

        public Task ServerChangedAsync(Guid id, ServerInfo data) => Clients.ServerChangedAsync(id, data);

        public Task ServiceChangedAsync(Guid id, ServiceEventArgs data) => Clients.ServiceChangedAsync(id, data);

        public Task HeartbeatAsync(Guid id, ServiceState state, DateTimeOffset time) => Clients.HeartbeatAsync(id, state, time);

        public Task CollectedAsync(Guid serviceId, DateTimeOffset date, DiagnosticsInfo diagnostics) => Clients.CollectedAsync(serviceId, date, diagnostics);

        /// <summary>
        /// Stamps the current time and this host's id, as LogHubClient does.
        /// </summary>
        public Task CollectedAsync(DiagnosticsInfo diagnostics, CancellationToken cancellationToken) => CollectedAsync(ServerId, DateTimeOffset.Now, diagnostics);

        /// <summary>The hub side has no connection of its own to name.</summary>
        public Task RegNameAsync(string name, string connectionId = null) => Task.CompletedTask;

        public Task JobStartAsync(Guid id, string jobId, string name) => Clients.JobStartAsync(id, jobId, name);

        public Task JobCompletedAsync(Guid id, string jobId, string message) => Clients.JobCompletedAsync(id, jobId, message);

        public Task JobChangeAsync(Guid id, string jobId, string state, string status) => Clients.JobChangeAsync(id, jobId, state, status);

        public Task JobProgressAsync(Guid id, string jobId, int progress, string message = "") => Clients.JobProgressAsync(id, jobId, progress, message);

        public Task JobQueuedAsync(Guid id, Guid typeId, string typeName, string jobId, string name, Priority priority) => Clients.JobQueuedAsync(id, typeId, typeName, jobId, name, priority);

        public Task JobDequeuedAsync(Guid id, Guid typeId, string jobId) => Clients.JobDequeuedAsync(id, typeId, jobId);

        public Task JobQueueChangedAsync(Guid id, Guid typeId, string jobId) => Clients.JobQueueChangedAsync(id, typeId, jobId);

        public Task NoticeAsync(ServiceEventLog serviceEvent)
        {
            // Broadcast under the event's ServiceId; State and Status are not set and keep their
            // default values.
            return ServiceChangedAsync(serviceEvent.ServiceId, new ServiceEventArgs
            {
                ServiceId = serviceEvent.ServiceId,
                ServiceName = serviceEvent.DisplayName,
                EventName = serviceEvent.EventName,
                Message = serviceEvent.Message,
                Data = serviceEvent.Data
            });
        }

        /// <summary>
        /// All notices start together, and the returned task completes when every one has; an empty
        /// array yields an already completed task.
        /// </summary>
        public Task NoticeAsync(ServiceEventLog[] serviceEvents) => Task.WhenAll(serviceEvents.Select(NoticeAsync));

        /// <summary>
        /// Broadcasts are not buffered, so there is nothing to flush.
        /// </summary>
        public Task FlushAsync() => Task.CompletedTask;

        /// <summary>
        /// The hub context and options come from DI and are not owned here, so nothing is released.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
