/*
 * Job lifecycle and queue notifications, each keyed by the reporting service's id and the job's
 * id. JobDistributorService calls start, then progress, then change and completion for each job it
 * runs. The SignalR bridge relays these same method names.
 */
using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Reports what happens to jobs and job queues.
    /// </summary>
    public interface IJobReporter
    {
        Task JobStartAsync(Guid id, string jobId, string name);
        Task JobCompletedAsync(Guid id, string jobId, string message);
        Task JobChangeAsync(Guid id, string jobId, string state, string status);
        Task JobProgressAsync(Guid id, string jobId, int progress, string message = "");
        Task JobQueuedAsync(Guid id, Guid typeId, string typeName, string jobId, string name, Priority priority);
        Task JobDequeuedAsync(Guid id, Guid typeId, string jobId);
        Task JobQueueChangedAsync(Guid id, Guid typeId, string jobId);
    }
}
