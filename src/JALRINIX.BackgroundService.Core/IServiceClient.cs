/*
 * Sends id-keyed notices for server start and change, service change, heartbeats with state and
 * time, collected diagnostics and log lines. It also registers a name with an optional connection
 * id, alongside the job reporting it inherits.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public interface IServiceClient : IJobReporter
    {
        Task LoggingAsync(Guid senderId, string message, LogLevel level, LogContextual contextual, string channel);
        Task ServerStartedAsync(Guid id, ServerInfo data);
        Task ServerChangedAsync(Guid id, ServerInfo data);
        Task ServiceChangedAsync(Guid id, ServiceEventArgs data);
        Task HeartbeatAsync(Guid id, ServiceState state, DateTimeOffset time);
        Task CollectedAsync(Guid serviceId, DateTimeOffset date, DiagnosticsInfo diagnostics);
        Task RegNameAsync(string name, string connectionId = null);
    }
}
