/*
 * InvokeAsync runs one distribution attempt and reads its settings from the calling scheduled
 * service. Each return passes through Done, which stores the state and Message that GetResult and
 * the Message property give back afterwards. Done also appends to the list that GetLogData
 * serializes. That list is never cleared, so an instance reused for a second job carries the first
 * job's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace JALRINIX.BackgroundService.Server
{
    /// <summary>
    /// Distributes a job: marks it pending, posts it to a worker service of its template (the worker's PutJob), and
    /// when no worker takes it, un-pends it with the delay of its try (DelayBeforeReProcessing).
    /// </summary>
    public class JobDistributionInvoker : IJobInvoker<Job>
    {
        private readonly ServiceManager _serviceManager;
        private readonly IHttpClientFactory _clientFactory;
        private readonly ILogger _logger;
        private readonly List<string> _logs = new List<string>();
        private JobState _state = JobState.Empty;

        public JobDistributionInvoker(ServiceManager serviceManager, IHttpClientFactory clientFactory, ILogger<JobDistributionInvoker> logger)
        {
            _serviceManager = serviceManager;
            _clientFactory = clientFactory;
            _logger = logger;
        }

        public Job Job { get; private set; }

        public string Message { get; set; }

        public JobState GetResult() => _state;

        public string GetLogData() => JsonConvert.SerializeObject(_logs);

        public async Task<OperationResult> InvokeAsync(IBackgroundService service, Job job, IProgress<JobProgress> progress,
            IJobManagerClient jobManager, CancellationToken cancellationToken)
        {
            Job = job;
            // Options are copied by a JSON round trip, so any options object with matching
            // property names works; a non-scheduled service or null options give defaults.
            var options = service is ScheduledService scheduled
                ? JsonConvert.DeserializeObject<JobDistributorOptions>(JsonConvert.SerializeObject(scheduled.Options)) ?? new JobDistributorOptions()
                : new JobDistributorOptions();

            // If pending fails, nothing else is done and the failed pending result is returned.
            var pending = await jobManager.PendingAsync(job.Id);
            if (!pending.Succeeded)
            {
                return Done(JobState.Empty, $"could not be made pending. {pending}", pending);
            }
            job.JobStatus = JobStatus.Pending;
            progress?.Report(new JobProgress { Progress = 30, Text = "Pending" });

            // With no template, found is a failure and workers is null, so no worker is tried and
            // the job goes on to un-pending.
            var (found, workers) = job.JobTemplateId.HasValue
                ? await _serviceManager.GetServicesByTemplateV3Async(job.JobTemplateId.Value)
                : (OperationResult.Failed(null, "Job has no template"), null);
            foreach (var worker in workers?.Where(w => !w.Disabled && !string.IsNullOrEmpty(w.EndPoint)) ?? Enumerable.Empty<Station.Jobs.Models.ServiceTemplateModel>())
            {
                // A failure with one worker is logged and the next is tried; once cancellation is
                // requested, exceptions leave InvokeAsync with the job still pending.
                try
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["name"] = job.Name ?? "",
                        ["templateId"] = job.JobTemplateId.ToString(),
                        ["description"] = job.Description ?? "",
                        ["priority"] = job.Priority.ToString()
                    });
                    // TrimEnd drops a trailing slash from the end point, so no double slash forms
                    // before /BgService/Api/{id}/PutJob.
                    var response = await _clientFactory.CreateClient().PostAsync($"{worker.EndPoint.TrimEnd('/')}/BgService/Api/{job.Id}/PutJob", content, cancellationToken);
                    // The body is read whatever the status: an empty body gives a null answer,
                    // counted as a refusal, and non-JSON text throws into the catch.
                    var answer = JsonConvert.DeserializeObject<HttpResult>(await response.Content.ReadAsStringAsync(cancellationToken));
                    if (answer?.Succeeded == true)
                    {
                        progress?.Report(new JobProgress { Progress = 100, Text = $"Posted to {worker.Name}" });
                        // Returns without un-pending, leaving the job in the pending state.
                        return Done(JobState.Empty, $"posted to {worker.Name}", OperationResult.Success);
                    }
                    _logs.Add($"{worker.Name} refused the job: {answer?.Message ?? response.StatusCode.ToString()}");
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logs.Add($"{worker.Name} could not be reached: {ex.Message}");
                }
            }
            // A failed lookup is only logged, and the job is still un-pended below.
            if (!found.Succeeded)
            {
                _logs.Add(found.ToString());
            }

            var (unpended, status) = await jobManager.UnPendingAsync(job.Id, options.DelayBeforeReProcessing, options.FailureCountIfNotDistributed);
            job.JobStatus = status ?? job.JobStatus;
            // Both outcomes return a failed result; only the message tells whether the job was
            // restored.
            return Done(JobState.Empty, unpended.Succeeded ? "was not taken by any service and will be distributed again" : $"was not taken and could not be restored. {unpended}",
                OperationResult.Failed(null, "No service took the job"));
        }

        /// <summary>
        /// Every return of InvokeAsync goes through here, so the state, Message, log list and
        /// logger line match.
        /// </summary>
        private OperationResult Done(JobState state, string message, OperationResult result)
        {
            _state = state;
            Message = message;
            _logs.Add(message);
            _logger.LogInformation("Job {JobId} {Message}", Job?.Id, message);
            return result;
        }
    }
}
