/*
 * Runs queued jobs one at a time as a scheduled service. Each InvokeAsync waits on the dispatcher
 * queue and takes one job. It then resolves a job invoker and a job-manager client from a fresh DI
 * scope, runs the job with a progress reporter, and reports start, change and completion through
 * IJobReporter. Until OnConfigured runs, the default JobDistributorOptions schedule applies.
 */
using System;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace JALRINIX.BackgroundService.Server
{
    /// <summary>
    /// Takes the jobs of the dispatcher queue (filled by <see cref="JobQueryService"/> and LocalQueueJobTask) one by
    /// one and runs each through the scoped <see cref="IJobInvoker{TJob}"/>, reporting progress and state.
    /// </summary>
    public class JobDistributorService : ScheduledService
    {
        private readonly JobQueuePool<IJobQueue<Job>, Job> _queuePool;
        private readonly IJobReporter _jobReporter;
        /// <summary>
        /// Replaced as a whole in OnConfigured; ScheduleOptions reads whichever instance is
        /// current.
        /// </summary>
        private JobDistributorOptions _options = new JobDistributorOptions();

        public JobDistributorService(BackgroundServiceManager serviceManager
            , JobQueuePool<IJobQueue<Job>, Job> queuePool
            , ILogManager logManager
            , ILogger<JobDistributorService> logger
            , IJobReporter jobReporter
            , IServiceScopeFactory scopeFactory)
            : base(serviceManager, logger, logManager, scopeFactory)
        {
            Description = "Distribute jobs";
            _queuePool = queuePool;
            _jobReporter = jobReporter;
        }

        public override ScheduledServiceOptions ScheduleOptions => _options.Scheduled;

        /// <summary>
        /// Resolved from the pool on each access rather than kept in a field.
        /// </summary>
        public IJobQueue<Job> Pending => _queuePool.GetOrCreate(JobDispatcherBuilderExtensions.JobDispatcherType, "Job dispatcher");

        public override async Task<OperationResult> InvokeAsync()
        {
            Status = ServiceStatus.Waiting;
            // Waits until the queue yields a result or a stop is requested; a null result is
            // treated as nothing to do.
            var job = await Pending.DequeueAsync(StopRequestedToken);
            // Set before the null check, so it holds whether or not a job arrived.
            RequestProcessingSoon = true;
            if (job == null)
            {
                return OperationResult.Success;
            }

            Status = ServiceStatus.Processing;
            await _jobReporter.JobStartAsync(Id, job.Id, job.Description ?? job.Name);
            // The scope is disposed when the method ends, so the invoker and job manager live for
            // this one job only.
            using var scope = _serviceScopeFactory.CreateScope();
            var invoker = scope.ServiceProvider.GetRequiredService<IJobInvoker<Job>>();
            var jobManager = scope.ServiceProvider.GetRequiredService<IJobManagerClient>();
            // Forwards each progress report to JobProgressAsync, tagged with this service's Id and
            // the job's Id.
            var progress = new Progress(p => _jobReporter.JobProgressAsync(p.ServiceId, p.JobId, p.Progress, p.Text)) { ServiceId = Id, JobId = job.Id };

            // The job runs under the shutdown token, while the dequeue above waits on the
            // stop-request token.
            var result = await invoker.InvokeAsync(this, job, progress, jobManager, _shutdown.Token);
            Message = invoker.Message;
            // The job id is embedded as an HTML anchor; a failed result is logged at Warning level
            // instead of Information.
            Logging($"Job <a data-type='job' data-id='{job.Id}' href='#'>{job.Id}</a> {invoker.Message}", result.Succeeded ? LogLevel.Information : LogLevel.Warning,
                result.Succeeded ? LogContextual.Success : LogContextual.Warning);
            // The change report goes out before the completion report.
            await _jobReporter.JobChangeAsync(Id, job.Id, invoker.GetResult(), job.JobStatus);
            await _jobReporter.JobCompletedAsync(Id, job.Id, invoker.Message);
            // Success is returned even when the job failed; the failure shows only in the log line
            // and the reports.
            return OperationResult.Success;
        }

        public override void OnConfigured()
        {
            // A missing, zero or negative QueueSize leaves the queue's size as it is.
            var queueSize = Options.GetOption<int>("QueueSize");
            if (queueSize > 0)
            {
                Pending.SetSize(queueSize);
            }
            // Round-trips the untyped Options through JSON to map them onto the typed
            // JobDistributorOptions.
            _options = JsonConvert.DeserializeObject<JobDistributorOptions>(JsonConvert.SerializeObject(Options));
        }
    }
}
