/*
 * Wraps IJobStore with job lifecycle operations: pending and retry with per-attempt delays,
 * registration to a service, log and state updates, and read queries for one job, an asset's jobs
 * or recent jobs. PutJobStateAsync is the one method that chains several store calls. It writes
 * the log first and passes its id to the status change. It then sets the parent's final state once
 * every sibling has resolved. Many other methods forward straight to the store, so the store
 * decides how they behave on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALRINIX.Station.Jobs
{
  /// <summary>
  /// 作业执行管理
  /// </summary>
  public class JobManager : ManagerBase<Job, Guid>
  {
    private ILogger _logger;
    private IJobStore _jobStore;
    /// <summary>
    /// Value taken once from the snapshot when this scoped instance is built.
    /// </summary>
    private JobsOptions _options;

    /// <summary>
    /// The same store is handed to the base class and also kept here for the job-specific calls.
    /// </summary>
    public JobManager(IServiceProvider serviceProvider, ILogger<JobManager> logger, IJobStore jobStore, IOptionsSnapshot<JobsOptions> optionsSnapshot) : base(serviceProvider, jobStore)
    {
      _logger = logger;
      _jobStore = jobStore;
      _options = optionsSnapshot.Value;
    }

    /// <summary>
    /// 作业完成直接修改作业状态
    /// </summary>
    /// <param name="job"></param>
    /// <returns></returns>
    public async Task JobChangeAsync(Job job)
    {
      // Only a status other than Registering, Registered, Completed, Pending or the zero default
      // is written back, with no log id; for those statuses the call does nothing.
      if (job.JobStatus != JobStatus.Registering && job.JobStatus != JobStatus.Registered && job.JobStatus != JobStatus.Completed && job.JobStatus != 0 && job.JobStatus != JobStatus.Pending)
      {
        await _jobStore.ChangeStatusAsync(job, null);
      }
    }
    /// <summary>
    /// 将任务投入挂起
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public Task<OperationResult> PendingAsync(Guid id)
    {
      return _jobStore.PendingAsync(id);
    }

    /// <summary>
    /// 重试
    /// </summary>
    /// <param name="id"></param>
    /// <param name="delaysOption"></param>
    /// <param name="failureCount"></param>
    /// <returns></returns>
    public async Task<(OperationResult, JobStatus?)> UnPendingAsync(Guid id, TimeSpan[] delaysOption, bool failureCount)
    {
      var job = await _jobStore.ReadByIdAsync(id);
      if (job == null)
      {
        // An unknown id returns a failed result with no status and makes no store call.
        return (OperationResult.Failed(null, "Job not found"), null);
      }
      // TriedCount indexes the delay table: with delays [1m, 5m, 30m], TriedCount 1 picks 5m,
      // while TriedCount 3 or a null table falls through to a null delay.
      if (delaysOption != null && delaysOption.Length > (job.TriedCount))
      {
        return await _jobStore.UnPendingAsync(id, delaysOption[job.TriedCount], failureCount);
      }
      return await _jobStore.UnPendingAsync(id, null, failureCount);
    }

    /// <summary>
    /// 进入注册
    /// </summary>
    /// <param name="id"></param>
    /// <param name="serviceId"></param>
    /// <returns></returns>
    public Task<(OperationResult, Job)> RegisteringAsync(Guid id, Guid? serviceId)
    {
      return _jobStore.RegisterAsync(id, serviceId);
    }

    /// <summary>
    /// 保存作业的日志
    /// </summary>
    /// <param name="id"></param>
    /// <param name="log"></param>
    /// <returns></returns>
    public async Task<OperationResult> PutJobLogAsync(Guid id, String log)
    {
      var result = await _jobStore.PutLogAsync(id, log);
      // The log id returned as Item2 is dropped here; PutJobStateAsync uses it.
      return result.Item1;
    }
    /// <summary>
    /// 更新作业状态
    /// </summary>
    /// <param name="job"></param>
    /// <param name="log"></param>
    /// <returns></returns>
    public async Task<OperationResult> PutJobStateAsync(Job job, string log)
    {
      // When log is null or empty, Guid.Empty is still passed to ChangeStatusAsync as the log id,
      // unlike JobChangeAsync, which passes null.
      var logId = Guid.Empty;
      if (!String.IsNullOrEmpty(log))
      {
        logId = (await _jobStore.PutLogAsync(job.Id, log)).Item2;
      }
      var result = await _jobStore.ChangeStatusAsync(job, logId);

      // The roll-up runs only after the child's status change succeeded and the child carries a
      // final state, not Empty.
      if (result.Succeeded && job.JobState != JobState.Empty)
      {
        try
        {
          // Re-read from the store so ParentId comes from the stored row rather than from the
          // caller's job.
          var dbJob = await _jobStore.ReadByIdAsync(job.Id);
          // 如果有ParentId
          if (dbJob != null && dbJob.ParentId != null)
          {
            // The siblings include this job itself, since it shares the same ParentId.
            var siblingJobs = await _jobStore.FindAllAsync(j => j.ParentId == dbJob.ParentId);
            // 检查所有兄弟任务是否有未解决的Job，如果都已解决
            if (!siblingJobs.Any(j => j.JobState == JobState.Empty))
            {
              // With sibling states [Succeeded, Failed, Succeeded] the parent becomes Failed. If
              // any sibling is still Empty, the block is skipped and the parent is left unchanged.
              var jobState = siblingJobs.Any(j => j.JobState == JobState.Failed) ? JobState.Failed : JobState.Succeeded;
              // 修改父Job的状态
              await _jobStore.ChangeStatusAsync(new Job
              {
                Id = dbJob.ParentId.Value,
                JobState = jobState,
                JobStatus = JobStatus.Completed
              }, null);
            }
          }
        }
        catch (Exception ex)
        {
          // The child's update is already stored, so a roll-up error comes back through
          // OperationSucceeded with the exception message rather than as a failed result.
          return new OperationResult
          {
            Message = ex.Message
          }.OperationSucceeded();
        }
      }
      return result;
    }

    public async Task<IEnumerable<Job>> GetJobsByAssetIdAsync(Guid assetId)
    {
      return await _jobStore.FindAllAsync(j => j.AssetId == assetId);
    }

    public async Task<JobViewModel> GetJobAsync(Guid id)
    {
      var (job, logs) = await _jobStore.GetJobAsync(id);
      if (job == null)
      {
        return null;
      }
      foreach (var log in logs)
      {
        // Clears each log's back-reference so the view model's Logs do not carry the job graph
        // again.
        log.Job = null;
      }
      // Service and Template are always new objects. A missing navigation gives Guid.Empty and
      // null name and description rather than a null property.
      var viewModel = new JobViewModel
      {
        Id = job.Id,
        Description = job.Description,
        JobState = job.JobState,
        JobStatus = job.JobStatus,
        Name = job.Name,
        Logs = logs,
        StatesLog = job.StatesLog,
        Priority = job.Priority,
        CreatedDate = job.CreatedDate,
        StartedDate = job.StartedDate,
        ProcessedDate = job.ProcessedDate,
        Service = new Service
        {
          Id = job.Service?.Id ?? Guid.Empty,
          Name = job.Service?.Name,
          Description = job.Service?.Description
        },
        Template = new JobTemplate
        {
          Id = job.JobTemplate?.Id ?? Guid.Empty,
          Name = job.JobTemplate?.Name,
          Description = job.JobTemplate?.Description
        },
        TriedCount = job.TriedCount
      };
      return viewModel;
    }

    public async Task<IEnumerable<Job>> GetTopJobsAsync()
    {
      try
      {
        // The window is the last 7 days from DateTimeOffset.Now when the query is built. Newest
        // created comes first, ties are ordered by processed, started and priority, and the result
        // is capped at 100.
        var query = _jobStore.Query().Where(j=> j.CreatedDate > DateTimeOffset.Now.AddDays(-7)).OrderByDescending(j => j.CreatedDate).ThenByDescending(j=>j.ProcessedDate).ThenByDescending(j=>j.StartedDate).ThenByDescending(j=>j.Priority).Take(100);
        var jobs = await _jobStore.GetResultAsync(query);
        return jobs;
      }
      catch (TaskCanceledException ex)
      {
        // A cancelled query yields an empty list instead of an exception.
        _logger.LogInformation("Query top of jobs canceled");
        return new List<Job>();
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public Task<(OperationResult result, IEnumerable<Job>)> GetNewJobsAsync(System.Threading.CancellationToken token, IEnumerable<Guid> templateIds = null, int top = 10)
    {
      // With no templateIds, null goes to the store unchanged; top defaults to 10.
      return _jobStore.GetNewJobsAsync(token, templateIds, top);
    }

    public async Task<(OperationResult result, IEnumerable<Job>)> AddRangeAsync(IEnumerable<Job> jobs)
    {
      try
      {
        var result = await _jobStore.AddRangeAsync(jobs);
        return (OperationResult.Success, result);
      }
      catch (Exception ex)
      {
        // A store exception becomes a failed result with null jobs, so callers must check the
        // result before using the list.
        return (OperationResult.Failed(ex), null);
      }
    }

    public Task<OperationResult> UpdateParametersAsync(Guid id, IDictionary<string, object> parameters)
    {
      return _jobStore.UpdateParametersAsync(id, parameters);
    }
  }
}
