/*
 * Persists background jobs for SQL Server through an EF Core context, moving each job through
 * statuses such as New, Pending, Registering, Registered and InProgress. Status changes that must
 * not race use raw UPDATE statements that only match the expected current status; other changes
 * load the tracked entity and save it. Each transition appends a JobStateItem to the job's
 * StatesLog, a JSON array held as a string, and PutLogAsync links a stored JobLog row to the
 * newest recent entry. The status-changing methods catch exceptions and report them through
 * OperationResult. GetNewJobsAsync picks jobs that are due or stuck and resets them to New.
 */
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRINIX.Station.Jobs.Stores
{
    public class JobStore : StoreBase<Job, Guid>, IJobStore
    {
        /// <summary>
        /// Supplies the schema name that is placed directly into the text of the raw UPDATE
        /// statements below.
        /// </summary>
        private BackgroundServiceSqlStoreOptions _options;
        public JobStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider, IOptions<BackgroundServiceSqlStoreOptions> options) : base(dbContext, serviceProvider)
        {
            this._options = options.Value;
        }

        /// <summary>
        /// CreatedUser stays null when there is no HttpContext or the user has no identity name.
        /// </summary>
        public override Task<(OperationResult, Job)> AddAsync(Job entity)
        {
            entity.CreatedDate = DateTimeOffset.Now;
            entity.CreatedUser = HttpContext?.User?.Identity?.Name;
            return base.AddAsync(entity);
        }

        /// <summary>
        /// Appends the item to the JSON array in log and stamps the item's CreatedDate with the
        /// current time. A null or empty log starts a new list. If log cannot be parsed, including
        /// the JSON text null, the old history is dropped and the result holds only this item.
        /// </summary>
        private string MergeLog(string log, JobStateItem item)
        {
            try
            {
                item.CreatedDate = DateTimeOffset.Now;
                var items = !string.IsNullOrEmpty(log) ? JsonConvert.DeserializeObject<List<JobStateItem>>(log) : new List<JobStateItem>();
                items.Add(item);
                return JsonConvert.SerializeObject(items);
            }
            catch (Exception)
            {
                return JsonConvert.SerializeObject(new List<JobStateItem> { item });
            }
        }

        /// <summary>
        /// Attaches logId to the newest entry, but only if its JobResult is not Empty and it was
        /// created less than a minute ago. For example, a Retry entry written 40 seconds earlier
        /// gets the id, and one written 90 seconds earlier does not. Other entries keep their
        /// order. On a parse failure log is returned unchanged.
        /// </summary>
        private string TrySetLogId(string log, Guid logId)
        {
            try
            {
                var items = !string.IsNullOrEmpty(log) ? JsonConvert.DeserializeObject<List<JobStateItem>>(log) : new List<JobStateItem>();
                var item = items.OrderByDescending(l => l.CreatedDate)?.FirstOrDefault();
                if (item != null && item.JobResult != JobState.Empty && DateTimeOffset.Now - item.CreatedDate < TimeSpan.FromMinutes(1))
                {
                    item.LogId = logId;
                }
                return JsonConvert.SerializeObject(items);
            }
            catch (Exception)
            {
                return log;
            }
        }

        /// <summary>
        /// Copies JobState and JobStatus from the given job onto the tracked database copy and
        /// stamps ProcessedDate. A missing job makes the assignment throw, and the method returns
        /// Failed. ServiceId changes only when a matching Service row exists, and that service's
        /// name becomes the log entry's Reason.
        /// </summary>
        public async Task<OperationResult> ChangeStatusAsync(Job job, Guid? logId)
        {
            try
            {
                var dbJob = await GetByIdAsync(job.Id);
                dbJob.JobState = job.JobState;
                dbJob.JobStatus = job.JobStatus;
                dbJob.ProcessedDate = DateTimeOffset.Now;

                var reason = "";

                if (job.ServiceId != null && job.ServiceId != Guid.Empty)
                {
                    var service = await DbContext.Set<Service>().FirstOrDefaultAsync(s => s.Id == job.ServiceId);
                    if (service != null)
                    {
                        dbJob.ServiceId = job.ServiceId;
                        reason = service.Name;
                    }
                }
                // A logId of Guid.Empty is stored as null, so the entry carries no link to a
                // JobLog.
                dbJob.StatesLog = MergeLog(dbJob.StatesLog, new JobStateItem { JobStatus = job.JobStatus, JobResult = job.JobState, LogId = logId != Guid.Empty ? logId : null, Reason = reason });
                await DbContext.SaveChangesAsync();
                return OperationResult.Success;
            }
            catch (Exception exp)
            {
                return OperationResult.Failed(exp, null);
            }
        }

        /// <summary>
        /// An empty log writes nothing and returns Success with Guid.Empty as the id.
        /// </summary>
        public async Task<(OperationResult, Guid)> PutLogAsync(Guid id, string log)
        {
            if (string.IsNullOrEmpty(log)) return (OperationResult.Success, Guid.Empty);
            try
            {
                var job = await GetByIdAsync(id);
                var item = new JobLog { JobId = id, Log = log };
                // The new JobLog row and the updated StatesLog go out in the single
                // SaveChangesAsync call below. If the job is missing, job.StatesLog throws before
                // that save.
                var added = DbContext.Add(item);
                job.StatesLog = TrySetLogId(job.StatesLog, added.Entity.Id);
                await DbContext.SaveChangesAsync();
                return (OperationResult.Success, item.Id);
            }
            catch (Exception exp)
            {
                return (OperationResult.Failed(exp, null), Guid.Empty);
            }
        }

        /// <summary>
        /// Moves a Pending job to Registered inside a transaction and records the service that
        /// claimed it. A job that is not Pending still gets its Registering and Failed log entries
        /// committed, and is returned with a Failed result.
        /// </summary>
        public async Task<(OperationResult, Job)> RegisterAsync(Guid id, Guid? serviceId)
        {
            try
            {
                using (var transaction = DbContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Set only on the not-pending path, so the committed changes can still be
                        // reported as a failure.
                        Exception exp = null;

                        var job = await DbContext.Set<Job>().Include(j => j.Service).FirstOrDefaultAsync(j => j.Id == id);
                        if (job == null) throw new Exception("Job not found");

                        job.StatesLog = MergeLog(job.StatesLog, new JobStateItem { JobStatus = JobStatus.Registering, Reason = "" });
                        if (job.JobStatus != JobStatus.Pending)
                        {
                            exp = new Exception($"Job is not pending. ServiceId: {job.Service?.Id}, ServiceName: {job.Service?.Name}");
                            job.StatesLog = MergeLog(job.StatesLog, new JobStateItem { JobStatus = JobStatus.Failed, Reason = exp.Message });
                        }
                        else
                        {
                            job.JobStatus = JobStatus.Registered;
                            job.ServiceId = serviceId;
                            job.StartedDate = DateTimeOffset.Now;
                            job.StatesLog = MergeLog(job.StatesLog, new JobStateItem { JobStatus = JobStatus.Registered, Reason = "" });
                        }

                        await DbContext.SaveChangesAsync();
                        // Reloads the job with JobTemplate as well as Service, so the caller
                        // receives both navigations.
                        job = await DbContext.Set<Job>().Include(j => j.Service).Include(j => j.JobTemplate).FirstOrDefaultAsync(j => j.Id == id);
                        transaction.Commit();
                        return (exp == null ? OperationResult.Success : OperationResult.Failed(exp, null), job);
                    }
                    catch (Exception exp)
                    {
                        // Returning without Commit lets the using block dispose the transaction
                        // uncommitted, which rolls back the log entries. The outer catch handles
                        // errors from BeginTransaction itself.
                        return (OperationResult.Failed(exp, null), null);
                    }
                }
            }
            catch (Exception exp)
            {
                return (OperationResult.Failed(exp, null), null);
            }
        }

        /// <summary>
        /// Compare-and-set on JobStatus: the row changes only while its status equals from. Zero
        /// affected rows, from a missing job or one already moved by another worker, becomes an
        /// exception that callers turn into Failed. When failureCount is true, TriedCount goes up
        /// by one.
        /// </summary>
        private async Task EnsureChangeStatusAsync(Guid id, JobStatus from, JobStatus to, bool failureCount)
        {
            var affectedRows = await this.DbContext.Database.ExecuteSqlRawAsync("Update " + _options.Schema + ".[Job] set JobStatus=@to, TriedCount=(case when @failureCount=1 then TriedCount+1 else TriedCount end) where Id=@id and JobStatus=@from", new SqlParameter("@id", id), new SqlParameter("@from", from), new SqlParameter("@to", to), new SqlParameter("@failureCount", failureCount));
            if (affectedRows == 0)
            {
                throw new Exception($"{affectedRows} rows affected");
            }
        }

        /// <summary>
        /// Like EnsureChangeStatusAsync, but also sets ProcessedDate to the database's current time
        /// plus seconds. With seconds at 60 and the default 30-second delay in GetNewJobsAsync, the
        /// job becomes selectable again about 90 seconds later.
        /// </summary>
        private async Task EnsureChangeStatusWithDelayAsync(Guid id, JobStatus from, JobStatus to, double seconds, bool failureCount)
        {
            var affectedRows = await this.DbContext.Database.ExecuteSqlRawAsync("Update " + _options.Schema + ".[Job] set JobStatus=@to, ProcessedDate = DATEADD(second, @seconds, SYSDATETIMEOFFSET()), TriedCount=(case when @failureCount=1 then TriedCount+1 else TriedCount end) where Id=@id and JobStatus=@from", new SqlParameter("@id", id), new SqlParameter("@from", from), new SqlParameter("@to", to), new SqlParameter("@seconds", seconds), new SqlParameter("@failureCount", failureCount));
            if (affectedRows == 0)
            {
                throw new Exception($"{affectedRows} rows affected");
            }
        }

        /// <summary>
        /// Records a transition made by raw SQL, taking status and result from the loaded entity.
        /// Errors are swallowed so a failed log write does not undo or fail the status change
        /// already written. A missing job adds nothing.
        /// </summary>
        private async Task MergeStateLogAsync(Guid id, JobStateItem item)
        {
            var job = await DbContext.Set<Job>().FirstOrDefaultAsync(j => j.Id == id);
            if (job != null)
            {
                try
                {
                    item.JobStatus = job.JobStatus;
                    item.JobResult = job.JobState;
                    job.StatesLog = MergeLog(job.StatesLog, item);
                    await DbContext.SaveChangesAsync();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Claims a New job for dispatch without counting a try.
        /// </summary>
        public async Task<OperationResult> PendingAsync(Guid id)
        {
            try
            {
                await EnsureChangeStatusAsync(id, JobStatus.New, JobStatus.Pending, false);
                await MergeStateLogAsync(id, new JobStateItem { LogId = null, Reason = "Job dispatching" });
                return OperationResult.Success;
            }
            catch (Exception exp)
            {
                return OperationResult.Failed(exp, null);                
            }
        }

        /// <summary>
        /// Returns a Pending job to New, optionally pushed into the future by delay, and reports
        /// New as the resulting status. On failure the status is null.
        /// </summary>
        public async Task<(OperationResult, JobStatus?)> UnPendingAsync(Guid id, TimeSpan? delay, bool failureCount)
        {
            try
            {
                if (delay.HasValue)
                {
                    await EnsureChangeStatusWithDelayAsync(id, JobStatus.Pending, JobStatus.New, delay.Value.TotalSeconds, failureCount);
                }
                else
                {
                    await EnsureChangeStatusAsync(id, JobStatus.Pending, JobStatus.New, failureCount);
                }
                await MergeStateLogAsync(id, new JobStateItem { LogId = null, Reason = "Job could not distributed and will be restore" });
                return (OperationResult.Success, JobStatus.New);
            }
            catch (Exception exp)
            {
                return (OperationResult.Failed(exp, null), null);
            }
        }

        /// <summary>
        /// Both ReadByIdAsync and GetByIdAsync build on this, so they load Service and JobTemplate.
        /// </summary>
        public override IQueryable<Job> Query()
        {
            return base.Query().Include(j => j.Service).Include(j => j.JobTemplate);
        }

        /// <summary>
        /// No tracking: changes to the result are not saved. GetByIdAsync returns a tracked entity
        /// for update paths.
        /// </summary>
        public override Task<Job> ReadByIdAsync(Guid id)
        {
            return Query().AsNoTracking().FirstOrDefaultAsync(j => j.Id == id);
        }

        public override Task<Job> GetByIdAsync(Guid id)
        {
            return Query().FirstOrDefaultAsync(j => j.Id == id);
        }

        /// <summary>
        /// Returns (null, null) for a missing job. Otherwise logs come newest first.
        /// </summary>
        public async Task<(Job, IEnumerable<JobLog>)> GetJobAsync(Guid id)
        {
            var job = await ReadByIdAsync(id);
            if (job == null) return (null, null);
            var logs = await DbContext.Set<JobLog>().Where(l => l.JobId == id).OrderByDescending(l => l.CreatedDate).ToListAsync(CancellationToken);
            return (job, logs);
        }

        /// <summary>
        /// Zero timespans fall back to 30 seconds, 3 minutes and 1 hour. Each limit becomes a
        /// cutoff instant counted back from now.
        /// </summary>
        public async Task<(OperationResult, IEnumerable<Job>)> GetNewJobsAsync(CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay, TimeSpan timeout, TimeSpan processingTimeout, Priority priority)
        {
            try
            {
                if (delay == default) delay = TimeSpan.FromSeconds(30);
                var time = DateTimeOffset.Now.Add(delay.Negate());

                if (timeout == default) timeout = TimeSpan.FromMinutes(3);
                var timedOut = DateTimeOffset.Now.Add(timeout.Negate());

                if (processingTimeout == default) processingTimeout = TimeSpan.FromHours(1);
                var processingTimedOut = DateTimeOffset.Now.Add(processingTimeout.Negate());

                // Statuses that count as stuck before work begins once they pass the timeout.
                var checkTimeOutStatuses = new List<JobStatus> { JobStatus.Registered, JobStatus.Registering, JobStatus.Pending };
                // A job qualifies if it is New and its ProcessedDate is null or older than the
                // delay cutoff, if it is stuck in one of the statuses above past the timeout with
                // TriedCount under 3, if it is InProgress past the processing timeout with no try
                // limit, or if its state is Retry past the delay with TriedCount under 3. For
                // example, a Pending job last processed 5 minutes ago with TriedCount 1 qualifies
                // under the default 3-minute timeout. A null or empty templateIds matches every
                // template. Highest priority comes first, then oldest, and only ids are taken, up
                // to top.
                var jobIds = DbContext.Set<Job>().Where(j => (j.JobStatus == JobStatus.New && (j.ProcessedDate == null || j.ProcessedDate < time)) || (checkTimeOutStatuses.Contains(j.JobStatus) && j.TriedCount < 3 && ((j.ProcessedDate != null && j.ProcessedDate < timedOut) || (j.ProcessedDate == null && j.StartedDate != null && j.StartedDate < timedOut))) || (j.JobStatus == JobStatus.InProgress && ((j.ProcessedDate != null && j.ProcessedDate < processingTimedOut) || (j.ProcessedDate == null && j.StartedDate != null && j.StartedDate < processingTimedOut))) || (j.JobState == JobState.Retry && j.TriedCount < 3 && ((j.ProcessedDate != null && j.ProcessedDate < time) || (j.ProcessedDate == null && j.StartedDate != null && j.StartedDate < time)))).Where(j => templateIds == null || templateIds.Count() == 0 || (j.JobTemplateId.HasValue && templateIds.Contains(j.JobTemplateId.Value))).Where(j => j.Priority >= priority).OrderByDescending(j => j.Priority).ThenBy(j => j.CreatedDate).Select(j => j.Id).Take(top);
                // jobIds is still an unexecuted query here, so it runs as a subquery in this
                // single load.
                var jobs = await DbContext.Set<Job>().Where(j => jobIds.Contains(j.Id)).ToListAsync(token);
                foreach (var job in jobs)
                {
                    // Reclaimed jobs go back to New and count one more try.
                    if (job.JobStatus != JobStatus.New)
                    {
                        job.JobStatus = JobStatus.New;
                        job.TriedCount++;
                    }
                    // Stamping ProcessedDate keeps a New job out of the next selection until the
                    // delay has passed.
                    job.ProcessedDate = DateTimeOffset.Now;
                }
                await DbContext.SaveChangesAsync(token);
                return (OperationResult.Success, jobs);
            }
            catch (Exception exp)
            {
                return (OperationResult.Failed(exp, null), null);
            }
        }

        /// <summary>
        /// Uses a one-hour processing timeout, the same as the main overload's default.
        /// </summary>
        public Task<(OperationResult, IEnumerable<Job>)> GetNewJobsAsync(CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay, TimeSpan timeout, Priority priority)
        {
            return GetNewJobsAsync(token, templateIds, top, delay, timeout, TimeSpan.FromHours(1), priority);
        }

        /// <summary>
        /// Unlike AddAsync, this sets no CreatedDate or CreatedUser. It returns the same sequence
        /// that was passed in.
        /// </summary>
        public async Task<IEnumerable<Job>> AddRangeAsync(IEnumerable<Job> jobs)
        {
            DbContext.AddRange(jobs);
            await DbContext.SaveChangesAsync(CancellationToken);
            return jobs;
        }

        /// <summary>
        /// Sets one top-level key of the Parameters JSON column per dictionary entry, each with its
        /// own UPDATE, inside one transaction. A null dictionary or a missing job returns Failed.
        /// </summary>
        public async Task<OperationResult> UpdateParametersAsync(Guid id, IDictionary<string, object> parameters)
        {
            try
            {
                if (parameters == null) throw new ArgumentNullException("parameters");
                var exists = DbContext.Set<Job>().Any(j => j.Id == id);
                if (exists)
                {
                    using var transaction = DbContext.Database.BeginTransaction();
                    foreach (var item in parameters)
                    {
                        string newValue = null;
                        String query = "";
                        // Escapes the key for the quoted JSON path and for the SQL string literal.
                        // For example, a"b becomes a\"b, and a'b becomes a''b.
                        var key = item.Key.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "''");
                        try
                        {
                            // Objects and arrays convert to JContainer and go through JSON_QUERY,
                            // so they are stored as JSON rather than as a quoted string.
                            newValue = ((JContainer)JToken.FromObject(item.Value))?.ToString(Formatting.None);
                            query = "Update " + _options.Schema + ".[Job] set Parameters=JSON_MODIFY(Parameters, '$.\"" + key + "\"', JSON_QUERY(@newValue)) where Id =@id";
                        }
                        catch (Exception)
                        {
                            // Scalars fail the JContainer cast and are written from ToString as
                            // JSON strings. A null value is sent as SQL NULL.
                            newValue = item.Value?.ToString();
                            query = "Update " + _options.Schema + ".[Job] set Parameters=JSON_MODIFY(Parameters, '$.\"" + key + "\"', @newValue) where Id =@id";
                        }

                        await DbContext.Database.ExecuteSqlRawAsync(query, new SqlParameter("@id", id), new SqlParameter("@newValue", (object)newValue ?? DBNull.Value));
                    }
                    // If any UPDATE throws, control leaves the using scope before Commit, and no
                    // key change is kept.
                    transaction.Commit();
                    return OperationResult.Success;
                }
                return OperationResult.Failed(null, "Job couldnot be found");
            }
            catch (Exception e)
            {
                return OperationResult.Failed(e, null);
            }
        }
    }
}
