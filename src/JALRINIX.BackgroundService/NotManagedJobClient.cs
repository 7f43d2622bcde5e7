/*
 * Job manager client for running without a central server. Every method completes synchronously
 * with success and sends nothing. RegisteringAsync hands back the caller's job, and UnPendingAsync
 * reports no job status. AddNotManagedJobClient registers it with TryAddScoped, so it applies only
 * when no other client was registered first.
 */
using JALRINIX.Station.Jobs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public class NotManagedJobClient : IJobManagerClient
    {
        public Task<OperationResult> PendingAsync(Guid id)
        {
            return Task.FromResult(OperationResult.Success);
        }

        public Task<OperationResult> PutJobLogAsync(Guid id, JobState state, JobStatus status, string log)
        {
            return Task.FromResult(OperationResult.Success);
        }

        public Task<OperationResult> PutJobStateAsync(Guid id, JobState state, JobStatus status, string log = null)
        {
            return Task.FromResult(OperationResult.Success);
        }

        public Task<(OperationResult, Job)> RegisteringAsync(Job job, Guid serviceId)
        {
            // Returns the passed job unchanged, whereas the HTTP client returns the server's copy.
            return Task.FromResult((OperationResult.Success, job));
        }

        public Task<(OperationResult, JobStatus?)> UnPendingAsync(Guid id, TimeSpan[] delaysOption, bool failureCount)
        {
            // The status slot is null, so no new job status comes back with the success.
            return Task.FromResult<(OperationResult, JobStatus?)>((OperationResult.Success, null));
        }

        public Task<OperationResult> UpdateJobParametersAsync(Guid id, IDictionary<string, object> parameters)
        {
            return Task.FromResult(OperationResult.Success);
        }
    }
}
