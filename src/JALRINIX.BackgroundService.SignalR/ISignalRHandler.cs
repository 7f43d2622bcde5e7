namespace JALRINIX.BackgroundService.SignalR
{
    /// <summary>
    /// The SignalR side of the host: logs, server, service, job and system-usage events, sent to a log hub.
    /// </summary>
    public interface ISignalRHandler : IServiceClient, ILogWriter, ISystemUsageCollectionHandler
    {
    }
}
