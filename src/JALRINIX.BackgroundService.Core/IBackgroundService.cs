/*
 * Contract through which the host drives one service. The host configures it from its model,
 * starts and stops it, or asks it to stop or restart without awaiting. The read-only state, status
 * and messages, together with OnChanged, let callers watch it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// A service that the <see cref="BackgroundServiceManager"/> builds from a <see cref="ServiceModel"/> and runs.
    /// </summary>
    public interface IBackgroundService : ILogSender
    {
        Guid TemplateId { get; }
        ServiceState State { get; }
        ServiceStatus Status { get; }
        string Message { get; }
        string LastFailureMessage { get; }
        DateTimeOffset? NextProcessing { get; }

        event EventHandler<ServiceEventArgs> OnChanged;

        void Configure(ServiceModel model);
        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
        void RequestStop();
        void RequestRestart();
    }
}
