/*
 * Runs a small HTTP control API for the background service host inside the ASP.NET Core pipeline.
 * Invoke takes paths under /bgservice/api and the bare /diagnostics and /collect paths. It pulls
 * an action name and an optional GUID out of the path with a regex and sends the request to a
 * handler, which resolves BackgroundServiceManager or the job queue pool from the request
 * services. Handlers read their other parameters through the Get/TryGet helpers, which check the
 * query string before a form body, and every reply is written as JSON by WriteJsonAsync. Any other
 * path goes on to the next middleware.
 */
using JALRINIX.BackgroundService;
using JALRINIX.Station.Jobs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService.Middlewares
{
    /// <summary>
    /// Conventional middleware: the pipeline builds one instance and calls Invoke for every
    /// request, so the fields below are shared by all requests that run at the same time.
    /// </summary>
    public class ApiMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Holds no logger until Invoke first runs, and is replaced on every request. PutJobAsync
        /// reads it, so it logs through whichever logger was stored last.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Matches "bgservice/api", then any number of "/" plus 36-character id segments, then "/"
        /// and the action segment. For example "/bgservice/api/&lt;36-char guid&gt;/movejobup"
        /// gives id = that guid and action = "movejobup", while "/bgservice/api/stop" gives no id
        /// and action "stop". The pattern has no end anchor, so segments after the action are
        /// ignored.
        /// </summary>
        private string _pattern = @"bgservice\/api([\/](?<id>[0-9a-z\-]{36}))*\/(?<action>[^\/\s]+)";
        /// <summary>
        /// Whitelist of accepted action names. It is compared case-insensitively, and the switch in
        /// Invoke uses the lowercased forms of these names as its labels.
        /// </summary>
        private string[] _actions = new string[] { "Stop", "RequestStop", "Start", "Restart", "RequestRestart", "ServerState", "ServerServices", "GetQueue", "MoveJobToTop", "MoveJobUp", "MoveJobTo", "PutJob", "Diagnostics", "Collect" };
        public ApiMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The logger parameter is resolved from the request services on each call, not through the
        /// constructor.
        /// </summary>
        public async Task Invoke(HttpContext context, ILogger<ApiMiddleware> logger)
        {
            _logger = logger;

            // Lowercasing makes every route check and the switch labels case-insensitive, so
            // "/BgService/Api/Stop" is handled like "/bgservice/api/stop".
            var path = context.Request.Path.ToString().ToLower();
            if (path.StartsWith("/bgservice/api") || path.Equals("/diagnostics") || path.Equals("/collect"))
            {
                // Only the switch default clears this flag. A claimed path whose action fails the
                // regex or the whitelist keeps it true, so the request ends here with an empty
                // response and never reaches _next.
                var performed = true;
                _logger.LogInformation($"Starting match bg api action");
                // The bare /diagnostics and /collect paths are served before the regex runs.
                // Collect writes no response body.
                if (path.Equals("/diagnostics"))
                    await WriteJsonAsync(context, SystemUsageCollector.GetDiagnostics());
                else if (path.Equals("/collect"))
                    SystemUsageCollector.Collect();
                else {
                    // Runs on the lowercased path, so the id group can only capture lowercase hex
                    // digits and hyphens.
                    var match = Regex.Match(path, _pattern, RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        // Only the action segment is used for dispatch. The id group is read only
                        // by the job-moving and put cases below.
                        var action = match.Groups["action"].Value.ToLower();
                        _logger.LogInformation($"Matched bg api action {action}");
                        if (Array.Exists(_actions, s => s.Equals(action, StringComparison.OrdinalIgnoreCase)))
                        {
                            _logger.LogInformation("Actions contain " + action);
                            var localizer = context.RequestServices.GetService<IStringLocalizer<ApiMiddleware>>();
                            switch (action)
                            {
                                // The service control and server info cases resolve
                                // BackgroundServiceManager for this request and leave the choice
                                // between specific services and the whole server to the handler.
                                case "stop":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await StopAsync(context, serviceManager, localizer);
                                        break;
                                    }
                                case "requeststop":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await RequestStopAsync(context, serviceManager, localizer);
                                        break;
                                    }
                                case "start":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await StartAsync(context, serviceManager, localizer);
                                        break;
                                    }
                                case "restart":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await RestartAsync(context, serviceManager, localizer);
                                        break;
                                    }
                                case "requestrestart":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await RequestRestartAsync(context, serviceManager, localizer);
                                        break;
                                    }
                                case "serverstate":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await ServerStateAsync(context, serviceManager);
                                        break;
                                    }
                                case "serverservices":
                                    {
                                        var serviceManager = context.RequestServices.GetService<BackgroundServiceManager>();
                                        await ServerServicesAsync(context, serviceManager);
                                        break;
                                    }
                                // GetQueueAsync accepts a null pool and returns an empty list in
                                // that case.
                                case "getqueue":
                                    {
                                        var queuePool = context.RequestServices.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
                                        await GetQueueAsync(context, queuePool);
                                        break;
                                    }
                                case "movejobtotop":
                                    {
                                        // The id must be present in the path and parse as a GUID.
                                        // Otherwise the reply is a failed OperationResult built
                                        // from the "{0} required" text with "Id", and the queue
                                        // pool is never resolved.
                                        if (match.Groups["id"].Success && (Guid.TryParse(match.Groups["id"].Value, out Guid id)))
                                        {
                                            var queuePool = context.RequestServices.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
                                            await MoveJobToTopAsync(context, queuePool, id, localizer);
                                        }
                                        else
                                            await WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "Id"]));
                                        break;
                                    }
                                case "movejobup":
                                    {
                                        // Same id rule as movejobtotop: without a parsable id
                                        // segment, only the "Id required" failure is written.
                                        if (match.Groups["id"].Success && (Guid.TryParse(match.Groups["id"].Value, out Guid id)))
                                        {
                                            var queuePool = context.RequestServices.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
                                            await MoveJobUpAsync(context, queuePool, id, localizer);
                                        }
                                        else
                                            await WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "Id"]));
                                        break;
                                    }
                                case "movejobto":
                                    {
                                        // Same id rule as movejobtotop; the index is checked
                                        // later, in MoveJobToAsync.
                                        if (match.Groups["id"].Success && (Guid.TryParse(match.Groups["id"].Value, out Guid id)))
                                        {
                                            var queuePool = context.RequestServices.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
                                            await MoveJobToAsync(context, queuePool, id, localizer);
                                        }
                                        else
                                            await WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "Id"]));
                                        break;
                                    }
                                case "putjob":
                                    {
                                        // For putjob, the path id becomes the Id of the new job,
                                        // not the queue key; the queue is chosen by the templateId
                                        // parameter.
                                        if (match.Groups["id"].Success && (Guid.TryParse(match.Groups["id"].Value, out Guid id)))
                                        {
                                            var queuePool = context.RequestServices.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
                                            await PutJobAsync(context, queuePool, id, localizer);
                                        }
                                        else
                                            await WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "Id"]));
                                        break;
                                    }
                                // Gives the same diagnostics and collect behaviour under the
                                // /bgservice/api prefix as the bare paths handled above.
                                case "diagnostics":
                                    await WriteJsonAsync(context, SystemUsageCollector.GetDiagnostics());
                                    break;
                                case "collect":
                                    SystemUsageCollector.Collect();
                                    break;
                                default:
                                    {
                                        performed = false;
                                        break;
                                    }
                            }
                        }
                    }
                }

                // Returning here ends the pipeline for every handled request, whether or not a
                // body was written.
                if (performed) return;
            }

            // Reached only for paths outside the claimed prefixes, or when the switch default
            // cleared performed.
            await _next(context);
        }
        /// <summary>
        /// Serializes with Newtonsoft.Json default settings, sets the JSON content type, then
        /// writes the body. The content type must be set before WriteAsync starts the response.
        /// </summary>
        private async Task WriteJsonAsync(HttpContext context, object obj)
        {
            var json = JsonConvert.SerializeObject(obj);

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(json);
        }
        /// <summary>
        /// Stops either the listed services or the whole server, then reports in one JSON message
        /// what state they ended in.
        /// </summary>
        private async Task StopAsync(HttpContext context, BackgroundServiceManager serviceManager, IStringLocalizer localizer)
        {
            // GetGuidArr never returns null. It gives an empty array when serviceIds is absent or
            // holds no valid GUID.
            var serviceIds = GetGuidArr(context, "serviceIds");
            // The manager's own id is removed from the list. If nothing else is left, for example
            // no ids or only the manager's id, the else branch stops the whole server instead.
            if (serviceIds != null && serviceIds.Any(id => serviceManager.Id != id))
            {
                await serviceManager.StopServicesAsync(CancellationToken.None, serviceIds.Where(id => serviceManager.Id != id).ToArray());
                string message = "";

                // Checks run in order: all stopped, then any stopping, then any stopped
                // unexpectedly, then failure. All() over an empty set is true, so ids that match
                // no service in Services are reported as stopped.
                if (serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Stopped))
                    message = localizer["Service(s) stoped"].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.Stopping))
                    message = localizer["Service(s) stopping"].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.StoppedUnexpectedly))
                    message = localizer["Service(s) stoped unexpectedly"].Value;
                else
                    message = localizer["Service(s) could not stop"].Value;

                await WriteJsonAsync(context, new { message = message });
                return;
            }
            else
                await serviceManager.StopAsync(CancellationToken.None);

            // The whole-server reply reads the manager's State after StopAsync returns: Stopped,
            // StoppedUnexpectedly, or anything else as "could not stop".
            await WriteJsonAsync(context, new { message = serviceManager.State == ServiceState.Stopped ? localizer["Server stoped"].Value : (serviceManager.State == ServiceState.StoppedUnexpectedly ? localizer["Server stoped unexpectedly"].Value : localizer["Server could not stop"].Value) });
        }
        /// <summary>
        /// Same shape as StopAsync, but calls the request-stop operations. Their messages treat
        /// Stopping as services that take no new jobs and finish their current one.
        /// </summary>
        private async Task RequestStopAsync(HttpContext context, BackgroundServiceManager serviceManager, IStringLocalizer localizer)
        {
            var serviceIds = GetGuidArr(context, "serviceIds");
            if (serviceIds != null && serviceIds.Any(id => serviceManager.Id != id))
            {
                await serviceManager.RequestStopServicesAsync(CancellationToken.None, serviceIds.Where(id => serviceManager.Id != id).ToArray());
                string message = "";

                // Uses the same order of checks as StopAsync, with the same empty-match result:
                // ids that match no service report "stoped.".
                if (serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Stopped))
                    message = localizer["Service(s) stoped."].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.Stopping))
                    message = localizer["Service(s) stoped accepting new jobs, but it will actually stop after the job is done."].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.StoppedUnexpectedly))
                    message = localizer["Service(s) stoped unexpectedly"].Value;
                else
                    message = localizer["Service(s) could not stop"].Value;

                await WriteJsonAsync(context, new { message = message });
                return;
            }
            else
                await serviceManager.RequestStopServicesAsync(CancellationToken.None, serviceIds ?? new Guid[] { });

            // Stopping is checked before StoppedUnexpectedly and Stopped, so a server still
            // finishing its job gets the stopped-accepting-new-jobs message.
            await WriteJsonAsync(context, new { message = serviceManager.State == ServiceState.Stopping ? localizer["The server stopped accepting new jobs, but it will actually stop after the job is done."].Value : serviceManager.State == ServiceState.StoppedUnexpectedly ? localizer["Server stoped unexpectedly"].Value : (serviceManager.State == ServiceState.Stopped ? localizer["Server stoped"].Value : localizer["Server could not stop"].Value) });
        }
        /// <summary>
        /// Starts the listed services, or the whole server when only the manager's id or no ids are
        /// given.
        /// </summary>
        private async Task StartAsync(HttpContext context, BackgroundServiceManager serviceManager, IStringLocalizer localizer)
        {
            var serviceIds = GetGuidArr(context, "serviceIds");
            if (serviceIds != null && serviceIds.Any(id => serviceManager.Id != id))
            {
                await serviceManager.StartServicesAsync(CancellationToken.None, serviceIds.Where(id => serviceManager.Id != id).ToArray());
                // RestartPending counts as started here. As in StopAsync, ids that match no
                // service make All() true, so the reply says started.
                await WriteJsonAsync(context, new { message = serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => (s.State == ServiceState.Running || s.State == ServiceState.RestartPending)) ? localizer["Service(s) started"].Value : localizer["Service(s) could not start"].Value });
                return;
            }
            else
                await serviceManager.StartAsync(CancellationToken.None);

            // Any manager state other than Running after StartAsync is reported as "could not
            // start".
            await WriteJsonAsync(context, new { message = serviceManager.State == ServiceState.Running ? localizer["Server started"].Value : localizer["Server could not start"].Value });
        }
        /// <summary>
        /// Restarts the listed services or the whole server, and reports success, pending or
        /// failure.
        /// </summary>
        private async Task RestartAsync(HttpContext context, BackgroundServiceManager serviceManager, IStringLocalizer localizer)
        {
            var serviceIds = GetGuidArr(context, "serviceIds");
            if (serviceIds != null && serviceIds.Any(id => serviceManager.Id != id))
            {
                await serviceManager.RestartServicesAsync(CancellationToken.None, serviceIds.Where(id => serviceManager.Id != id).ToArray());
                string message = "";

                // Running or RestartPending counts as restarted; Restarting, on any listed
                // service, counts as pending; anything else counts as failure.
                if (serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => (s.State == ServiceState.Running || s.State == ServiceState.RestartPending)))
                    message = localizer["Service(s) restarted"].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.Restarting))
                    message = localizer["Service(s) restart pending"].Value;
                else
                    message = localizer["Service(s) could not start"].Value;

                await WriteJsonAsync(context, new { message = message });
                return;
            }
            else
                await serviceManager.RestartAsync(CancellationToken.None);

            // For the whole server, Running means restarted, Restarting means pending, and any
            // other state means it could not start.
            await WriteJsonAsync(context, new { message = serviceManager.State == ServiceState.Running ? localizer["Server restarted"].Value : (serviceManager.State == ServiceState.Restarting ? localizer["Server restart pending"].Value : localizer["Server could not start"].Value) });
        }
        /// <summary>
        /// Works like RestartAsync through the request-restart operations. Its failure message also
        /// lists each matching service's description and state.
        /// </summary>
        private async Task RequestRestartAsync(HttpContext context, BackgroundServiceManager serviceManager, IStringLocalizer localizer)
        {
            var serviceIds = GetGuidArr(context, "serviceIds");
            if (serviceIds != null && serviceIds.Any(id => serviceManager.Id != id))
            {
                await serviceManager.RequestRestartServicesAsync(CancellationToken.None, serviceIds.Where(id => serviceManager.Id != id).ToArray());
                // States are read only after a fixed one-second wait, so the reply shows each
                // service's state at that moment and not right after the request call.
                await Task.Delay(1000);
                string message;
                if (serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => (s.State == ServiceState.Running || s.State == ServiceState.RestartPending)))
                    message = localizer["Service(s) restarted"].Value;
                else if (serviceManager.Services.Any(s => serviceIds.Contains(s.Id) && s.State == ServiceState.Restarting))
                    message = localizer["Service(s) restart pending"].Value;
                else
                {
                    // Each matching service becomes "Service <Description> <state display value>".
                    // These parts are joined with "; " after the localized failure text.
                    var messages = serviceManager.Services.Where(s => serviceIds.Contains(s.Id)).Select(m => $"Service {m.Description} {m.State.DisplayValue()}");
                    message = localizer["Service(s) could not start"].Value + " " + String.Join("; ", messages);
                }

                await WriteJsonAsync(context, new { message = message });
                return;
            }
            else
                await serviceManager.RequestRestartAsync(CancellationToken.None);

            await WriteJsonAsync(context, new { message = serviceManager.State == ServiceState.Running ? localizer["Server restarted"].Value : (serviceManager.State == ServiceState.Restarting ? localizer["Server restart pending"].Value : localizer["Server could not start"].Value) });
        }
        /// <summary>
        /// Writes the server info object from GetServerInfo as the whole response.
        /// </summary>
        private Task ServerStateAsync(HttpContext context, BackgroundServiceManager serviceManager)
        {
            var info = serviceManager.GetServerInfo();
            return WriteJsonAsync(context, info);
        }
        /// <summary>
        /// Produces the same output as ServerStateAsync, because both write the result of
        /// GetServerInfo.
        /// </summary>
        private Task ServerServicesAsync(HttpContext context, BackgroundServiceManager serviceManager)
        {
            var info = serviceManager.GetServerInfo();
            return WriteJsonAsync(context, info);
        }
        /// <summary>
        /// Lists the jobs from every queue in the pool as one flat JSON array inside a Data
        /// property.
        /// </summary>
        private Task GetQueueAsync(HttpContext context, JobQueuePool<IJobQueue<Job>, Job> pool)
        {
            // Each job becomes an object with its id, its description (or its name when the
            // description is null), its priority as an integer, and the type id and name of the
            // queue it belongs to. A null pool or a null GetQueues result makes values null.
            var values = pool?.GetQueues()?.SelectMany(q => q.GetJobs().Select(j => new { id = j.Id, description = j.Description ?? j.Name, priority = j.Priority.IntValue(), jobTypeId = q.JobTypeId, name = q.Name }))?.ToArray();
            // Falls back to an empty array, so clients always receive {"Data": [...]} and never a
            // null Data.
            return WriteJsonAsync(context, new { Data = values ?? new object[] { } });
        }

        /// <summary>
        /// Moves the path's job to the top of the queue given by the typeId parameter. This works
        /// only when that queue supports prioritizing by GUID.
        /// </summary>
        private Task MoveJobToTopAsync(HttpContext context, JobQueuePool<IJobQueue<Job>, Job> pool, Guid id, IStringLocalizer localizer)
        {
            if (TryGetGuid(context, "typeId", out Guid typeId))
            {
                // typeId selects the queue inside the pool. The job id from the path selects the
                // job inside that queue.
                var jobQueue = pool.Get(typeId);
                if (jobQueue != null)
                {
                    // A queue that exists but does not implement IPrioritizedJobQueue<Job, Guid>
                    // gets the same "Not supported yet" reply as a missing queue.
                    if (jobQueue is IPrioritizedJobQueue<Job, Guid> prioritizedQueue)
                    {
                        var result = prioritizedQueue.MoveToTop(id);
                        // The queue's own result is passed through ToJsonSafetyResult before
                        // serialization, instead of being written as a plain OperationResult.
                        return WriteJsonAsync(context, result.ToJsonSafetyResult());
                    }
                }

                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["Not supported yet"]));
            }
            else
                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "TypeId"]));
        }
        /// <summary>
        /// Same lookup and support rules as MoveJobToTopAsync, but moves the job up with MoveUp.
        /// </summary>
        private Task MoveJobUpAsync(HttpContext context, JobQueuePool<IJobQueue<Job>, Job> pool, Guid id, IStringLocalizer localizer)
        {
            if (TryGetGuid(context, "typeId", out Guid typeId))
            {
                var jobQueue = pool.Get(typeId);
                if (jobQueue != null)
                {
                    if (jobQueue is IPrioritizedJobQueue<Job, Guid> prioritizedQueue)
                    {
                        var result = prioritizedQueue.MoveUp(id);
                        return WriteJsonAsync(context, result.ToJsonSafetyResult());
                    }
                }

                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["Not supported yet"]));
            }
            else
                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "TypeId"]));
        }

        /// <summary>
        /// Needs both typeId and a single integer index. If either is missing or fails to parse,
        /// one combined "TypeId and Index required" failure is written.
        /// </summary>
        private Task MoveJobToAsync(HttpContext context, JobQueuePool<IJobQueue<Job>, Job> pool, Guid id, IStringLocalizer localizer)
        {
            if (TryGetGuid(context, "typeId", out Guid typeId) && TryGetInt(context, "index", out int index))
            {
                var jobQueue = pool.Get(typeId);
                if (jobQueue != null)
                {
                    if (jobQueue is IPrioritizedJobQueue<Job, Guid> prioritizedQueue)
                    {
                        // The index is passed to MoveTo without any range check here.
                        var result = prioritizedQueue.MoveTo(id, index);
                        return WriteJsonAsync(context, result.ToJsonSafetyResult());
                    }
                }

                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["Not supported yet"]));
            }
            else
                return WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} and {1} required", "TypeId", "Index"]));
        }
        /// <summary>
        /// Queues a new Pending job with the path id into the queue selected by templateId. Name,
        /// description and priority come from the request.
        /// </summary>
        private Task PutJobAsync(HttpContext context, JobQueuePool<IJobQueue<Job>, Job> pool, Guid id, IStringLocalizer localizer)
        {
            // The try covers only the synchronous work. A failure inside WriteJsonAsync comes back
            // through the returned task and is not caught here.
            try
            {
                if (TryGetGuid(context, "templateId", out Guid templateId))
                {
                    // name can stay null when it is absent or given more than once. description is
                    // turned into an empty string in that case.
                    var name = GetString(context, "name");
                    var description = GetString(context, "description") ?? "";
                    // A missing, repeated or unparsable priority becomes Priority.Normal. The
                    // return value of TryGetEnum is not used.
                    TryGetEnum<Priority>(context, "priority", out Priority priority, Priority.Normal);

                    _logger.LogInformation($"=== PutJob === {pool != null}");
                    // templateId is the key for the pool lookup. When no queue matches, the reply
                    // is an HttpResult failure, not an OperationResult.
                    var queue = pool.Get(templateId);
                    if (queue == null)
                        return WriteJsonAsync(context, new HttpResult() { Succeeded = false, Message = localizer["Not supported yet."].Value });

                    queue.Queue(new Job()
                    {
                        Id = id,
                        Name = name,
                        Description = description,
                        JobStatus = JALRINIX.Station.Jobs.JobStatus.Pending,
                        Priority = priority
                    });

                    return WriteJsonAsync(context, new HttpResult() { Succeeded = true, Message = localizer["Job queued"].Value });
                }
                else
                    return WriteJsonAsync(context, OperationResult.Failed(null, localizer["{0} required", "TemplateId"]));
            }
            catch (Exception exp)
            {
                // Any exception from the lookup or from Queue is reported with its message as an
                // unsuccessful HttpResult, so the request still gets a JSON reply.
                return WriteJsonAsync(context, new HttpResult() { Succeeded = false, Message = exp.Message });
            }
        }
        /// <summary>
        /// Reads one GUID from the query string, or from the form when the query does not provide
        /// exactly one value.
        /// </summary>
        private bool TryGetGuid(HttpContext context, string name, out Guid guid)
        {
            guid = Guid.Empty;
            // A query key with exactly one value decides the result on its own: if that value does
            // not parse, the form is not checked. A repeated query key, such as
            // ?typeId=a&typeId=b, falls through to the form.
            if (context.Request.Query.ContainsKey(name) && context.Request.Query[name].Count == 1)
                return Guid.TryParse(context.Request.Query[name][0], out guid);

            else if (context.Request.HasFormContentType && context.Request.Form.ContainsKey(name) && context.Request.Form[name].Count == 1)
                return Guid.TryParse(context.Request.Form[name][0], out guid);

            // guid stays Guid.Empty whenever false is returned.
            return false;
        }

        /// <summary>
        /// Collects every value of a repeated parameter as GUIDs, so serviceIds can name several
        /// services.
        /// </summary>
        private Guid[] GetGuidArr(HttpContext context, string name)
        {
            // If the query has the key at all, the form is ignored, even when every query value is
            // invalid. Values that do not parse, and Guid.Empty itself, are dropped, so
            // ?serviceIds=x&serviceIds=<guid> gives a one-element array.
            if (context.Request.Query.ContainsKey(name))
                return context.Request.Query[name].Select(s => Guid.TryParse(s, out Guid id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToArray();

            else if (context.Request.HasFormContentType && context.Request.Form.ContainsKey(name))
                return context.Request.Form[name].Select(s => Guid.TryParse(s, out Guid id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToArray();

            // The fallback is an empty array, never null.
            return new Guid[] { };
        }
        /// <summary>
        /// Uses the same lookup rules as TryGetGuid: exactly one value, query first, and intValue
        /// left at 0 on failure.
        /// </summary>
        private bool TryGetInt(HttpContext context, string name, out int intValue)
        {
            intValue = 0;
            if (context.Request.Query.ContainsKey(name) && context.Request.Query[name].Count == 1)
                return int.TryParse(context.Request.Query[name][0], out intValue);

            else if (context.Request.HasFormContentType && context.Request.Form.ContainsKey(name) && context.Request.Form[name].Count == 1)
                return int.TryParse(context.Request.Form[name][0], out intValue);

            return false;
        }
        /// <summary>
        /// Parses a single enum value from the query or the form, and gives defaultValue when
        /// neither source has a usable value.
        /// </summary>
        private bool TryGetEnum<T>(HttpContext context, string name, out T enumValue, T defaultValue) where T : struct, IConvertible
        {
            // The generic constraint cannot require an enum, so a non-enum T is rejected at run
            // time with ArgumentException.
            if (!typeof(T).IsEnum)
                throw new ArgumentException("T must be an enumerated type");

            if (context.Request.Query.ContainsKey(name) && context.Request.Query[name].Count == 1)
            {
                // Enum.TryParse with no ignore-case flag matches names case-sensitively and also
                // accepts numeric strings. Unlike TryGetGuid, a failed query value still lets the
                // form be tried.
                if (Enum.TryParse(context.Request.Query[name][0], out T value))
                {
                    enumValue = value;
                    return true;
                }
            }

            if (context.Request.HasFormContentType && context.Request.Form.ContainsKey(name) && context.Request.Form[name].Count == 1)
            {
                if (Enum.TryParse(context.Request.Form[name][0], out T value))
                {
                    enumValue = value;
                    return true;
                }
            }

            // Reached when neither source gives exactly one parsable value.
            enumValue = defaultValue;
            return false;
        }
        /// <summary>
        /// Returns the single value of a parameter, with the query checked before the form, or null
        /// when it is absent or repeated.
        /// </summary>
        private string GetString(HttpContext context, string name)
        {
            if (context.Request.Query.ContainsKey(name) && context.Request.Query[name].Count == 1)
                return context.Request.Query[name][0];

            else if (context.Request.HasFormContentType && context.Request.Form.ContainsKey(name) && context.Request.Form[name].Count == 1)
                return context.Request.Form[name][0];

            return null;
        }
    }
}
