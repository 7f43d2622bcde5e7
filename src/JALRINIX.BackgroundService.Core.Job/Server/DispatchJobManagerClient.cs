/*
 * Satisfies IJobManagerClient by handing each call straight to the JobManager given to the
 * constructor and returning that call's task as is, so results, failures and timing are those of
 * JobManager. Where the interface passes a whole job or loose fields, they are reshaped into what
 * JobManager expects, as the register and state methods show.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService.Server
{
    public class DispatchJobManagerClient : IJobManagerClient
    {
        protected ILogManager _logManager;
        protected IOptionsMonitor<BackgroundServiceOptions> _optionMonitor;

        protected BackgroundServiceOptions _options => _optionMonitor.CurrentValue;

        /// <summary>
        /// Each instance gets a fresh random Id unless a caller sets one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Description { get; set; } = "JobManager";

        protected JobManager JobManager { get; set; }

        public DispatchJobManagerClient(IOptionsMonitor<BackgroundServiceOptions> optionsMonitor,
            ILogManager logManager, JobManager jobManager)
        {
            _optionMonitor = optionsMonitor;
            _logManager = logManager;
            JobManager = jobManager;
        }

        public Task<(OperationResult, Job)> RegisteringAsync(Job job, Guid serviceId)
        {
            // Only the job's Id is forwarded; no other field of the passed Job reaches JobManager.
            return JobManager.RegisteringAsync(job.Id, serviceId);
        }

        public Task<OperationResult> PutJobStateAsync(Guid id, JobState state, JobStatus status, string log = null)
        {
            // A new Job carrying only Id, JobState and JobStatus is built, with every other field
            // left at the Job defaults.
            return JobManager.PutJobStateAsync(new Job {Id = id, JobState = state, JobStatus = status}, log);
        }

        public Task<OperationResult> PutJobLogAsync(Guid id, JobState state, JobStatus status, string log)
        {
            // The state and status arguments are accepted but not passed on; only id and log go to
            // JobManager.
            return JobManager.PutJobLogAsync(id, log);
        }

        public Task<OperationResult> PendingAsync(Guid id)
        {
            return JobManager.PendingAsync(id);
        }

        public Task<(OperationResult, JobStatus?)> UnPendingAsync(Guid id, TimeSpan[] delaysOption, bool failureCount)
        {
            return JobManager.UnPendingAsync(id, delaysOption, failureCount);
        }

        public Task<OperationResult> UpdateJobParametersAsync(Guid id, IDictionary<string, object> parameters)
        {
            return JobManager.UpdateParametersAsync(id, parameters);
        }
    }
}
