/*
 * Relays service, job, log and diagnostics events from the calling connection to every other
 * connection through the IBridgeableClient proxy. It also tracks per-connection state in static
 * dictionaries, which all hub instances share: the service id a connection announced, its
 * registered name, the groups it joined, and bridge ids and names. Most methods only forward their
 * arguments to Clients.Others. OnDisconnectedAsync reads this tracked state to announce departed
 * services and bridges and to leave groups, then clears the connection's entries.
 */
namespace JALRINIX.BackgroundService
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Adds no members and takes all settings from LogOptions defaults.
    /// </summary>
    public class SignalRLoggerConfigs : LogOptions
    {
        public SignalRLoggerConfigs()
        {

        }
    }

    public class LogHub : Hub<IBridgeableClient>
    {
        /// <summary>
        /// Connection id to the service id sent in ServerStartedAsync. It is replayed to bridges on
        /// connect and announced on disconnect.
        /// </summary>
        private static ConcurrentDictionary<string, Guid> _clientServiceIds = new ConcurrentDictionary<string, Guid>();
        /// <summary>
        /// Connection id to the name set by RegNameAsync. GetConnectionName reads it.
        /// </summary>
        private static ConcurrentDictionary<string, string> _clientNames = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Connection id to the names of the groups it joined, so disconnect can announce the
        /// departure to and leave each one.
        /// </summary>
        private static ConcurrentDictionary<string, List<string>> _clientGroups = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Connection id to bridge id. It is written only by a connection's first
        /// BridgeConnectedAsync call.
        /// </summary>
        private static ConcurrentDictionary<string, Guid> _bridgeIds = new ConcurrentDictionary<string, Guid>();
        /// <summary>
        /// Bridge id to display name. GetBridgeName reads it.
        /// </summary>
        private static ConcurrentDictionary<Guid, string> _bridgeNames = new ConcurrentDictionary<Guid, string>();


        public async Task LoggingAsync(Guid senderId, string message, LogLevel level, LogContextual contextual, string channel)
        {
            try
            {
                // Null or empty messages are dropped without relaying.
                if (string.IsNullOrEmpty(message))
                {
                    return;
                }

                // A 6000-character message becomes its first 5000 characters plus "...", 5003 in
                // total.
                if (message.Length > 5000)
                {
                    message = message.Substring(0, 5000) + "...";
                }

                await Clients.Others.LoggingAsync(senderId, message, level, contextual, channel);
            }
            catch (Exception e)
            {
                // A relay failure is reported to the other connections as a Warning carrying the
                // exception text, under the same sender id.
                await ServiceClientExtensions.LoggingAsync(Clients.Others, senderId, e.Message, LogLevel.Warning);
            }
        }

        public Task ServerStartedAsync(Guid id, ServerInfo data)
        {
            // Overwrites any earlier id for this connection; only the latest is announced on
            // disconnect.
            _clientServiceIds[Context.ConnectionId] = id;
            return Clients.Others.ServerStartedAsync(id, data);
        }

        public Task ServerChangedAsync(Guid id, ServerInfo data)
        {
            return Clients.Others.ServerChangedAsync(id, data);
        }

        public Task ServiceChangedAsync(Guid id, ServiceEventArgs data) => Clients.Others.ServiceChangedAsync(id, data);

        public Task HeartbeatAsync(Guid id, ServiceState state, DateTimeOffset time) => Clients.Others.HeartbeatAsync(id, state, time);

        public Task JobStartAsync(Guid id, string jobId, string name)
        {
            return Clients.Others.JobStartAsync(id, jobId, name);
        }

        public Task JobCompletedAsync(Guid id, string jobId, string message)
        {
            return Clients.Others.JobCompletedAsync(id, jobId, message);
        }

        public Task JobChangeAsync(Guid id, string jobId, string state, string status)
        {
            return Clients.Others.JobChangeAsync(id, jobId, state, status);
        }

        public Task JobQueuedAsync(Guid id, System.Guid typeId, string typeName, string jobId, string name, Priority priority) => Clients.Others.JobQueuedAsync(id, typeId,typeName, jobId, name, priority);

        public Task JobDequeuedAsync(Guid id, System.Guid typeId, string jobId) => Clients.Others.JobDequeuedAsync(id, typeId, jobId);

        public Task JobQueueChangedAsync(Guid id, System.Guid typeId, string jobId) => Clients.Others.JobQueueChangedAsync(id, typeId, jobId);

        public Task JobProgressAsync(Guid id, string jobId, int progress, string message = "")
        {
            return Clients.Others.JobProgressAsync(id, jobId, progress, message);
        }

        public Task CollectedAsync(Guid serviceId, DateTimeOffset date, DiagnosticsInfo diagnostics)
        {
            return Clients.Others.CollectedAsync(serviceId, date, diagnostics);
        }

        public async Task JoinGroup(string groupName)
        {
            TryAddGroup(groupName);
            // The group list is updated before joining, and the join completes before the
            // announcement, so the caller also receives its own join message.
            await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
            
            await ServiceClientExtensions.LoggingAsync(Clients.Group(groupName), Guid.Empty, Context.ConnectionId + " joined " + groupName, LogLevel.Information);
        }

        public async Task LeaveGroup(string groupName)
        {
            TryRemoveGroup(groupName);
            // The leave message goes out before removal, so the leaving connection still receives
            // it. It uses the registered name, while joins use the raw connection id.
            await ServiceClientExtensions.LoggingAsync(Clients.Group(groupName), Guid.Empty, GetConnectionName() + " left " + groupName, LogLevel.Information);
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
        }

        public async Task RegNameAsync(string name, string connectionId = null)
        {

            _clientNames[Context.ConnectionId] = name;

        }

        private string GetConnectionName()
        {
            // Falls back to the connection id when no name is registered or the stored name is
            // null.
            if (_clientNames.ContainsKey(Context.ConnectionId))
                return (_clientNames[Context.ConnectionId] ?? Context.ConnectionId);
            else
                return Context.ConnectionId;
        }

        private void TryAddGroup(string group)
        {

            // Creates an empty list when the entry is absent or null. This keeps the Contains and
            // Add below from failing.
            if (!_clientGroups.ContainsKey(Context.ConnectionId) || _clientGroups[Context.ConnectionId] == null)
            {
                _clientGroups[Context.ConnectionId] = new List<string>();
            }

            if (!_clientGroups[Context.ConnectionId].Contains(group))
            {
                // Duplicate joins are recorded once.
                _clientGroups[Context.ConnectionId].Add(group);
            }
        }

        private void TryRemoveGroup(string group)
        {

            if (!_clientGroups.ContainsKey(Context.ConnectionId) || _clientGroups[Context.ConnectionId] == null)
            {
                _clientGroups[Context.ConnectionId] = new List<string>();
            }

            if (_clientGroups[Context.ConnectionId].Contains(group))
            {
                _clientGroups[Context.ConnectionId].Remove(group);
            }
        }

        private async Task TryRemoveAllGroupAsync()
        {

            // Same guard as TryAddGroup, so a connection that never joined iterates an empty list.
            if (!_clientGroups.ContainsKey(Context.ConnectionId) || _clientGroups[Context.ConnectionId] == null)
            {
                _clientGroups[Context.ConnectionId] = new List<string>();
            }

            foreach (var group in _clientGroups[Context.ConnectionId])
            {
                await Clients.Group(group).LoggingAsync(Guid.Empty, Context.ConnectionId + " left " + group, LogLevel.Information, default(LogContextual), null);
                // A group whose name parses as a Guid is also sent ServerChangedAsync for that
                // Guid with null data.
                if (Guid.TryParse(group, out var serviceId))
                {
                    await Clients.Group(group).ServerChangedAsync(serviceId, null);
                }
               
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, group);
            }

            // Drops the connection's group list once every group has been left.
            _clientGroups.TryRemove(Context.ConnectionId, out _);
        }

        /// <summary>
        /// Sends one log line to each group this connection has joined, with an empty sender id.
        /// </summary>
        private async Task TryLoggingToClientGroupsAsync(string message, LogLevel level = LogLevel.Information)
        {
            if (!_clientGroups.ContainsKey(Context.ConnectionId) || _clientGroups[Context.ConnectionId] == null)
            {
                _clientGroups[Context.ConnectionId] = new List<string>();
            }

            foreach (var group in _clientGroups[Context.ConnectionId])
            {
                await Clients.Group(group).LoggingAsync(Guid.Empty, message, level, default(LogContextual), null);
            }
        }

        public async Task ServiceDisconnectedAsync(Guid id, string name)
        {
            await Clients.Others.ServiceDisconnectedAsync(id, name);
        }

        public async Task BridgeConnectedAsync(Guid id, string name)
        {
            // A later call with a different id leaves the connection mapped to its first bridge
            // id, though the new id's name is still stored.
            if (!_bridgeIds.ContainsKey(Context.ConnectionId))
            {
                _bridgeIds[Context.ConnectionId] = id;
            }
              
            _bridgeNames[id] = name;
            await Clients.Others.BridgeConnectedAsync(id, name);
            // Replays every tracked service id to the calling bridge with null ServerInfo, so it
            // learns of services started before it connected.
            foreach (var kvp in _clientServiceIds)
            {
                await Clients.Caller.ServerStartedAsync(kvp.Value, null);

            }    
        }

        public async Task BridgeDisconnectedAsync(Guid id, string name)
        {
            // Only the name is removed; the connection-to-bridge mapping stays until the
            // connection disconnects.
            _bridgeNames.TryRemove(id, out _);
            await Clients.Others.BridgeDisconnectedAsync(id, name);
        }

        private string GetBridgeName(Guid id)
        {
            // Unknown ids fall back to the Guid's string form.
            return _bridgeNames.ContainsKey(id) ? _bridgeNames[id] : id.ToString();
        }
        public override async Task OnDisconnectedAsync(Exception exception)
        {

            if (_clientServiceIds.TryRemove(Context.ConnectionId, out var serviceId))
            {
                // Runs before the name entry is removed further down, so the registered name can
                // still be used.
                await Clients.All.ServiceDisconnectedAsync(serviceId,GetConnectionName());
            }

            if (_bridgeIds.TryRemove(Context.ConnectionId, out var bridgeId))
            {
                // The bridge's name entry is read here but not removed.
                await Clients.Others.BridgeDisconnectedAsync(bridgeId, GetBridgeName(bridgeId));
            }

            // Group cleanup uses the connection id in its messages and runs before the name entry
            // is dropped.
            await TryRemoveAllGroupAsync();
            _clientNames.TryRemove(Context.ConnectionId, out _);

            await base.OnDisconnectedAsync(exception);
        }
    }
}
