/*
 * Anonymous HTTP endpoints that turn stored sync records into Job descriptions for a job runner.
 * Each job endpoint reads records through the sync data store and maps each record's table and
 * target to a template id. The map is the configured SyncJobTemplates dictionary, keyed by a
 * lowercased "table#target" string. RegisterSyncAsync first claims the record through
 * HandleRegisteringAsync. GetSyncRequestAsJobAsync selects pending records by status and time
 * windows, then stamps them before replying. In the three job endpoints, any exception is caught
 * and returned as a failed OperationResult in a normal JSON reply.
 */
using JALRINIX.Data;
using JALRINIX.Station.Jobs;
using JALRINIX.Station.Jobs.Stores;
using JALRINIX.Station.MediaAssets;
using JALRINIX.Station.Sync;
using JALRINIX.Station.Sync.Api;
using JALRINIX.Station.Sync.Data;
using Kendo.Mvc.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station2.Features.Sync
{
    [Area(nameof(Sync))]
    [AllowAnonymous]
    public class ApiController : Controller
    {
        /// <summary>
        /// Holds the per-table query options and the template map that every endpoint reads.
        /// </summary>
        private SyncApiOptions _options;
        private IJobTemplateStore _templateStore;
        private ISyncDataStore _syncDataStore;

        public ApiController(IOptions<SyncApiOptions> options, IJobTemplateStore templateStore, ISyncDataStore syncDataStore)
        {
            _options = options.Value;
            _templateStore = templateStore;
            _syncDataStore = syncDataStore;
        }


        [HttpGet("[area]/[controller]/[action]")]
        public async Task<IActionResult> GetOptionsAsync(string table, string target)
        {
            // The options object is serialized with Newtonsoft and returned through Content rather
            // than Json.
            var options = _options.GetQueryOptions(table, target);
            return Content(JsonConvert.SerializeObject(options));
        }

        [HttpPost("[area]/[controller]/[action]/{id:guid}")]
        public async Task<IActionResult> RegisterSyncAsync(Guid id)
        {
            try
            {
                var syncData = await _syncDataStore.ReadByIdAsync(id);
                if (syncData == null)
                {
                    throw new Exception("Sync data not found");
                }
                var options = _options.GetQueryOptions(syncData.Table, syncData.SyncTarget);
                // Only the id is passed, wrapped in a new SyncData. The timeout minutes and wait
                // seconds come from the options for this record's table and target.
                var registered = await _syncDataStore.HandleRegisteringAsync(new[] { new SyncData() { Id = id } }, options.TimeOutMinutes, options.TimeWaitSeconds);
                // A null or empty result counts as a failed claim, and the method stops before any
                // template lookup.
                if (!(registered?.Any() ?? false))
                {
                    throw new Exception($"Cannot registering for handle sync {id}");
                }

                // For example, Table "Orders" and SyncTarget "ERP" give the key "orders#erp", so
                // configured keys must match that form.
                var syncType = $"{syncData.Table}#{syncData.SyncTarget}".ToLower();
                if (!(_options.SyncJobTemplates?.ContainsKey(syncType) ?? false))
                {
                    throw new Exception($"Sync template was not configured for {syncType}");
                }

                // The configured template id is loaded so that its name, description and the
                // template itself can be copied into the job.
                var template = await _templateStore.ReadByIdAsync(_options.SyncJobTemplates[syncType]);
                if (template == null)
                {
                    throw new Exception($"Template with id {_options.SyncJobTemplates[syncType]} couldnot be found");
                }

                // The job is only built and returned here, not stored. Parameters holds a JSON
                // object of three placeholders, and $SyncId takes the record's SyncId, not its Id.
                var job = new Job()
                {
                    Name = template.Name,
                    Description = template.Description,
                    Parameters = JsonConvert.SerializeObject(new Dictionary<string, string>()
                    {
                        { "$SyncId", syncData.SyncId.ToString() },
                        { "$SyncTarget", syncData.SyncTarget },
                        { "$SyncTable", syncData.Table },
                    }),
                    JobTemplate = template

                };

                return Json(new OperationResult() { Data = job }.OperationSucceeded());
            }
            catch (Exception ex)
            {
                // Errors still travel in a successful JSON reply, so callers must read the result
                // rather than the HTTP status.
                return Json(OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// Same lookup and job shape as RegisterSyncAsync but without the claiming step, so this
        /// call leaves the record unchanged.
        /// </summary>
        [HttpPost("[area]/[controller]/[action]/{id:guid}")]
        public async Task<IActionResult> GetSyncAsJobAsync(Guid id)
        {
            try
            {
                var syncData = await _syncDataStore.ReadByIdAsync(id);
                if (syncData == null)
                {
                    throw new Exception("Sync data not found");
                }

                var syncType = $"{syncData.Table}#{syncData.SyncTarget}".ToLower();
                if (!(_options.SyncJobTemplates?.ContainsKey(syncType) ?? false))
                {
                    throw new Exception($"Sync template was not configured for {syncType}");
                }

                var template = await _templateStore.ReadByIdAsync(_options.SyncJobTemplates[syncType]);
                if (template == null)
                {
                    throw new Exception($"Template with id {_options.SyncJobTemplates[syncType]} couldnot be found");
                }

                var job = new Job()
                {
                    Name = template.Name,
                    Description = template.Description,
                    Parameters = JsonConvert.SerializeObject(new Dictionary<string, string>()
                    {
                        { "$SyncId", syncData.SyncId.ToString() },
                        { "$SyncTarget", syncData.SyncTarget },
                        { "$SyncTable", syncData.Table },
                    }),
                    JobTemplate = template

                };

                return Json(new OperationResult() { Data = job }.OperationSucceeded());
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }

        /// <summary>
        /// Two routes reach this action, one without the area and controller prefix.
        /// </summary>
        [HttpGet("{table:required}/{syncTo:required}/[action]")]
        [HttpGet("[area]/[controller]/{table:required}/{syncTo:required}/[action]")]
        public async Task<IActionResult> GetSyncRequestAsJobAsync(string table, string syncTo, int timeOut = 0, int rows = 1)
        {
            // Options may be null here, and the defaults below cover that case.
            var options = _options.GetQueryOptions(table, syncTo);
            try
            {
                if (!(_options.SyncJobTemplates?.Any() ?? false))
                {
                    throw new Exception("SyncJobTemplates was not configured");
                }

                // Without options, the wait is 120 seconds and the window 720 minutes. A positive
                // timeOut replaces the window, so timeOut=30 only accepts requests made in the
                // last 30 minutes.
                int timeWaitSeconds = options?.TimeWaitSeconds ?? 120;
                var timeOutMinutes = timeOut <= 0 ? options?.TimeOutMinutes ?? 720 : timeOut;
                // Several tables may be given, such as "orders;items", while "*" matches every
                // table.
                var tables = table.Split(','
                  , ';');
                // A record qualifies if it is ReadyToSync, or Registed with a SyncTime older than
                // the wait, or Error with fewer than 4 tries. Its RequestTime must fall inside the
                // window and not in the future, and its SyncTime must be unset or older than ten
                // seconds. The oldest requests come first, and at most rows are returned.
                var query = _syncDataStore.Query().Where(c => (table == "*" || tables.Contains(c.Table))
                                                && c.SyncTarget == syncTo
                                                && ((int)c.SyncStatus == (int)SyncStatus.ReadyToSync
                                                    || ((int)c.SyncStatus == (int)SyncStatus.Registed && c.SyncTime < DateTimeOffset.Now.AddSeconds(-timeWaitSeconds))
                                                   || ((int)c.SyncStatus == (int)SyncStatus.Error && c.TriedCount < (int?)4))
                                            && c.RequestTime > DateTimeOffset.Now.AddMinutes(-timeOutMinutes) && c.RequestTime < DateTimeOffset.Now
                                            && (!c.SyncTime.HasValue || c.SyncTime < DateTimeOffset.Now.AddSeconds(-10))
                                            )
                                         .OrderBy(c => c.RequestTime).Take(rows);
                var syncDatas = await _syncDataStore.GetResultAsync(query);

                // ToList forces every mapping before the update loop. One record without a
                // template throws, so the whole batch fails and nothing is stamped.
                var jobs = syncDatas.Select(syncData =>
                {
                    var syncType = $"{syncData.Table}#{syncData.SyncTarget}".ToLower();
                    if (!(_options.SyncJobTemplates?.ContainsKey(syncType) ?? false))
                    {
                        throw new Exception($"Sync template was not configured for {syncType}");
                    }

                    // The job carries the sync record's Id and only the template id, not a loaded
                    // template.
                    return new Job()
                    {
                        Id = syncData.Id,
                        Name = syncType,
                        Description = syncType,
                        JobTemplateId = _options.SyncJobTemplates[syncType]
                    };
                }).ToList();

                // Stamping SyncTime with now makes the ten-second filter above skip these records
                // on the next calls for ten seconds.
                foreach(var s in syncDatas)
                {
                    s.SyncStatus = SyncStatus.ReadyToSync;
                    s.SyncTime = DateTimeOffset.Now;
                }
                // All records are saved in one call, and if it throws, the caller gets the error
                // instead of the jobs.
                await _syncDataStore.UpdateRangeAsync(syncDatas);
                return Json(new OperationResult() { Data = jobs }.OperationSucceeded());
            }
            catch (Exception ex)
            {
                return Json(OperationResult.Failed(ex).ToJsonSafetyResult());
            }
        }
    }
}
