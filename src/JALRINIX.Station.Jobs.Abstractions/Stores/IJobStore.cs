/*
 * Defines persistence for Guid-keyed jobs, adding logging, pending and registration steps, status
 * changes and batch fetching of new jobs to the generic store. Most operations return an
 * OperationResult, in a tuple when they also produce a value.
 */
using JALRINIX.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IJobStore : IStore<Job, Guid>
    {
        Task<(OperationResult Result, Guid LogId)> PutLogAsync(Guid id, string log);

        Task<OperationResult> PendingAsync(Guid id);

        /// <summary>
        /// Returns the resulting status alongside the result; the status is nullable.
        /// </summary>
        Task<(OperationResult Result, JobStatus? NewStatus)> UnPendingAsync(Guid id, TimeSpan? delay, bool failureCount);

        Task<(OperationResult Result, Job Job)> RegisterAsync(Guid id, Guid? serviceId);

        /// <summary>
        /// logId is optional and has the same type as the id PutLogAsync returns.
        /// </summary>
        Task<OperationResult> ChangeStatusAsync(Job job, Guid? logId = null);

        Task<(Job Result, IEnumerable<JobLog> Logs)> GetJobAsync(Guid id);

        /// <summary>
        /// Both overloads take template ids, a priority, a top count and delay and timeout spans.
        /// </summary>
        Task<(OperationResult Result, IEnumerable<Job> Jobs)> GetNewJobsAsync(System.Threading.CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay, TimeSpan timeout, Priority priority);
        /// <summary>
        /// Differs from the previous overload only by the extra processingTimeout.
        /// </summary>
        Task<(OperationResult Result, IEnumerable<Job> Jobs)> GetNewJobsAsync(System.Threading.CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay, TimeSpan timeout, TimeSpan processingTimeout, Priority priority);
        Task<IEnumerable<Job>> AddRangeAsync(IEnumerable<Job> jobs);

        Task<OperationResult> UpdateParametersAsync(Guid id, IDictionary<string, object> parameters);
    }
}
