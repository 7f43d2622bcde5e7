/*
 * Pulls new jobs from the job store and feeds them into the shared dispatcher queue on a schedule.
 * Each InvokeAsync run first checks whether the pending queue is full. If it is full, the run
 * logs, reports "Queue full" and waits five seconds. Otherwise QueryJobsAsync asks the store for
 * enough jobs to fill the free slots, and each job is enqueued and reported. _options stays null
 * until OnConfigured runs, so both ScheduleOptions and QueryJobsAsync depend on that call coming
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Stores;

namespace JALRINIX.BackgroundService.Server;

/// <summary>
/// Represents a background service that query Job data from database.
/// </summary>
public class JobQueryService : ScheduledService
{
    private readonly JobQueuePool<IJobQueue<Job>, Job> _queuePool;
    /// <summary>
    /// Throttles the idle "Running..." log to at most once every 30 seconds.
    /// </summary>
    private DateTimeOffset lastLog = DateTimeOffset.Now;
    private IJobReporter _jobReporter;
    /// <summary>
    /// Time the queue was first seen full in the current streak of full checks. It is null whenever
    /// the last check found room.
    /// </summary>
    private DateTimeOffset? lastFull;

    /// <summary>
    /// Initialization
    /// </summary>
    public JobQueryService(BackgroundServiceManager serviceManager
        , JobQueuePool<IJobQueue<Job>, Job> queuePool
        , ILogManager logManager
        , ILogger<JobQueryService> logger
        , IJobReporter jobReporter
        , IServiceScopeFactory scopeFactory)
        : base(serviceManager, logger, logManager, scopeFactory)
    {
        Description = "Query job DB";
        _queuePool = queuePool;

        _jobReporter = jobReporter;
    }

    /// <inheritdoc/>
    public override ScheduledServiceOptions ScheduleOptions => _options.Scheduled;

    /// <summary>
    /// The pending Queue to be asigned worker
    /// </summary>
    public IJobQueue<Job> Pending => _queuePool.GetOrCreate(JobDispatcherBuilderExtensions.JobDispatcherType, "Job dispatcher");

    /// <summary>
    /// Set only in OnConfigured by copying the generic Options through JSON.
    /// </summary>
    private JobDistributorOptions _options { get; set; }

    /// <inheritdoc/>
    public override async Task<OperationResult> InvokeAsync()
    {
        Logging($"Starting query job...");

        Message = null;

        await _jobReporter.JobProgressAsync(Id, default, 0, "Querying");

        try
        {
            var start = DateTimeOffset.Now;

            if (Pending.IsFull)
            {
                // Only the first full check of a streak sets this, so diff measures how long the
                // queue has stayed full across invocations.
                if (!lastFull.HasValue)
                {
                    lastFull = DateTimeOffset.Now;
                }

                var diff = DateTimeOffset.Now - lastFull;

                // 超過 2 分鐘都還在滿負荷，可能是其他叢集的工作機still lock著，此情況等待再重新確認
                if (diff > TimeSpan.FromMinutes(2))
                {
                    // For example, if the queue is still full 150 seconds after lastFull, diff is
                    // 2.5 minutes and the message is raised to Warning.
                    Logging($"Queue is full, queue size: {Pending.Size}", LogLevel.Warning, LogContextual.Warning);
                }
                else
                {
                    Logging($"Queue is full, queue size: {Pending.Size}");
                }

                await _jobReporter.JobProgressAsync(Id, default, 0, "Queue full");
                // If shutdown cancels this delay, the exception reaches the outer catch, which
                // returns a success result with a shutdown message.
                await Task.Delay(5000, _shutdown.Token);
            }
            else
            {
                // Clearing lastFull ends the streak, so the next full period starts a fresh
                // two-minute window.
                lastFull = null;

                try
                {
                    var (result, jobs) = await QueryJobsAsync();

                    // A failed store result throws here and lands in the generic catch below. That
                    // catch marks the service Failed, but the run still records its duration and
                    // returns success.
                    result.ThrowIfNotSuccess();

                    await _jobReporter.JobProgressAsync(Id, default, 0, $"Found {jobs.Count()} jobs");

                    foreach (var job in jobs)
                    {
                        Pending.Queue(job);

                        Logging($"Enqueued job to distribution <a data-type='job' data-id='{job.Id}' href='#'>{job.Id}</a>");

                        await _jobReporter.JobProgressAsync(Id, default, 0, "Enqueued job");
                    }

                    // Requests an early rerun only when this pass found work and room remains. For
                    // example, with size 10, an empty queue and 4 jobs found, the queue is not
                    // full, so this is true.
                    RequestProcessingSoon = jobs.Any() && !Pending.IsFull;

                    if (!jobs.Any())
                    {
                        // 只是為了 output log，如果想要更緊密的話可以考慮增加檢查 Result 的時間
                        if (lastLog < DateTimeOffset.Now.AddSeconds(-30))
                        {
                            lastLog = DateTimeOffset.Now;
                            Logging($"Running...");
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    Status = ServiceStatus.Canceled;
                    Logging($"Cancelled query jobs.");

                    await _jobReporter.JobProgressAsync(Id, default, 0, "Canceled");
                }
                catch (Exception innerException)
                {
                    Status = ServiceStatus.Failed;
                    _logger.LogError(innerException, $"Error occurred query jobs");

                    await _jobReporter.JobProgressAsync(Id, default, 0, innerException.Message);
                }

                // Reached after success or either inner catch, so completion and duration are
                // reported even for canceled or failed queries.
                Data = "Taken " + TimeHelper.ToHumanDuration(DateTimeOffset.Now - start, true);

                await _jobReporter.JobCompletedAsync(Id, default, Data);
            }

            Logging($"Recurring service invoked. Next processing is {NextProcessing}");

            Message = $"Scheduled {NextProcessing?.ToStringBySystemTimeZoneId(null, "yyyy-MM-dd HH:mm:ss")}";

            return OperationResult.Success;
        }
        catch (Exception e)
        {
            // Errors raised while shutting down are treated as a normal stop, not a failure.
            if (!_shutdown.IsCancellationRequested)
            {
                _logger.LogError(e, $"Error occurred create scope JobManager. CancellationRequested={_shutdown.IsCancellationRequested}, StopPending={!(State == ServiceState.Stopping)}");
                return OperationResult.Failed(e);
            }
            else
            {
                return new OperationResult { Message = $"Shutdown signal requested" }.OperationSucceeded();
            }
        }
    }

    /// <summary>
    /// Query Jobs from database.
    /// </summary>
    protected virtual async Task<(OperationResult result, IEnumerable<Job> jobs)> QueryJobsAsync()
    {
        // The store is resolved from a fresh scope on each query, and that scope is disposed when
        // the method returns.
        using var scope = _serviceScopeFactory.CreateScope();

        var jobStore = scope.ServiceProvider.GetRequiredService<IJobStore>();

        var templateIds = this._options.TemplateIds;
        var delay = this._options.Delay;
        var timeout = this._options.Timeout;
        var processingTimeout = this._options.ProcessingTimeout;
        var priority = this._options.Priority;
        // Asks only for the free slots, with a floor of one. For example, size 10 with 7 queued
        // gives 3, and 10 with 10 queued gives 1.
        var takeCount = Math.Max(Pending.Size - Pending.Count, 1);

        Logging($"Query top {takeCount} records of jobs form {priority} priority.");

        return await jobStore.GetNewJobsAsync(_shutdown.Token, templateIds, takeCount, delay, timeout, processingTimeout, priority);
    }

    /// <inheritdoc/>
    public override void Logging(string message, LogLevel level = LogLevel.Information, LogContextual contextual = LogContextual.Default, string channel = null)
    {
        base.Logging(message, level, contextual, channel);
    }

    /// <inheritdoc/>
    public override void OnConfigured()
    {
        // A zero or negative QueueSize leaves the current queue size unchanged.
        var queueSize = Options.GetOption<int>("QueueSize");
        if (queueSize > 0)
        {
            Pending.SetSize(queueSize);
        }

        // Round-trips Options through JSON so that matching property names fill the typed
        // distributor options.
        _options = JsonConvert.DeserializeObject<JobDistributorOptions>(JsonConvert.SerializeObject(Options));
    }
}
