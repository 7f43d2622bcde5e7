/*
 * Exposes HTTP actions that control background services, report server and queue state, reorder
 * and enqueue jobs, and read diagnostics, version and options. Each control action (stop, request
 * stop, start, restart, request restart) removes the manager's own Id from the posted ids and acts
 * on the rest through BackgroundServiceManager. It then reads the services' states to pick a
 * localized message, and with no other ids it acts on the whole manager instead. Job actions go
 * through the job queue pool resolved in the constructor, looking up each queue by a type or
 * template id. Options are read and written through one writable options accessor.
 */
using JALRINIX.BackgroundService.Mvc.Models;
using JALRINIX.Station.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService.Mvc.Api
{
    [Area("BgService")]
    [EnableCors("knownOrigins")]
    public class ApiController : ControllerBase
    {
        private BackgroundServiceManager BackgroundServiceManager;
        private IStringLocalizer _localizer;
        private JobQueuePool<IJobQueue<Job>, Job> pool;
        private IWritableOptions<BackgroundServiceOptions> _optionAccessor;
        /// <summary>
        /// Reads the accessor's Value on every access instead of caching it, so each call sees the
        /// options current at that time.
        /// </summary>
        private BackgroundServiceOptions _options => _optionAccessor.Value;
        private ILogManager _logManager;

        public ApiController(BackgroundServiceManager backgroundServiceManager, IStringLocalizer<ApiController> stringLocalizer, IServiceProvider serviceProvider, ILogManager logManager, IWritableOptions<BackgroundServiceOptions> options)
        {
            BackgroundServiceManager = backgroundServiceManager;
            _localizer = stringLocalizer;
            // GetService returns null when the pool is not registered, which GetQueueAsync allows
            // for with its null-conditional chain.
            pool = serviceProvider.GetService<JobQueuePool<IJobQueue<Job>, Job>>();
            _optionAccessor = options;
            _logManager = logManager;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        [HttpPost]
        public async Task<ServiceActionResult> Stop(Guid[] serviceIds)
        {
            // Acts on individual services only when at least one posted id differs from the
            // manager's own Id; for example, posting only the manager's Id, an empty array or
            // nothing falls to the else branch and stops the whole manager.
            if (serviceIds != null && serviceIds.Any(id => BackgroundServiceManager.Id != id))
            {
                await BackgroundServiceManager.StopServicesAsync(default, serviceIds.Where(id => BackgroundServiceManager.Id != id).ToArray());
                var message = "";
                // Messages are chosen in order: all stopped, then any stopping, then any stopped
                // unexpectedly, else could-not-stop; if no posted id matches a service, All over
                // the empty set is true and the stopped message is returned.
                if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Stopped))
                {
                    message = _localizer["Service(s) stoped"];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.Stopping))
                {
                    message = _localizer["Service(s) stopping"];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.StoppedUnexpectedly))
                {
                    message = _localizer["Service(s) stoped unexpectedly"];
                }
                else
                {
                    message = _localizer["Service(s) could not stop"];
                }
                return new ServiceActionResult
                {
                    Message = message
                };
            }
            else
            {
                // Stops the whole manager and reports its resulting state through the "Service
                // {0}" format with the state's display value.
                await BackgroundServiceManager.StopAsync();
                return new ServiceActionResult
                {
                    Message = _localizer["Service {0}", (BackgroundServiceManager.State).DisplayValue()]
                };
            }
        }

        [HttpPost]
        public async Task<ServiceActionResult> RequestStop(Guid[] serviceIds)
        {
            if (serviceIds != null && serviceIds.Any(id => BackgroundServiceManager.Id != id))
            {
                // Same branch rule and message order as Stop, but a Stopping service here means it
                // stopped taking new jobs and finishes the current one first.
                await BackgroundServiceManager.RequestStopServicesAsync(default, serviceIds.Where(id => BackgroundServiceManager.Id != id).ToArray());

                var message = "";
                if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Stopped))
                {
                    message = _localizer["Service(s) stoped."];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.Stopping))
                {
                    message = _localizer["Service(s) stoped accepting new jobs, but it will actually stop after the job is done."];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.StoppedUnexpectedly))
                {
                    message = _localizer["Service(s) stoped unexpectedly"];
                }
                else
                {
                    message = _localizer["Service(s) could not stop"];
                }
                return new ServiceActionResult
                {
                    Message = message
                };
            }
            else
            {
                // Reached with null, empty or manager-only ids; passes the ids as given, or an
                // empty array for null, then words the message from the manager's own state.
                await BackgroundServiceManager.RequestStopServicesAsync(default, serviceIds ?? new Guid[] { });

                return new ServiceActionResult
                {
                    Message =
                (BackgroundServiceManager.State == ServiceState.Stopping ? _localizer["The service stopped accepting new jobs, but it will actually stop after the job is done."] :
                (BackgroundServiceManager.State == ServiceState.StoppedUnexpectedly ? _localizer["Service stoped unexpectedly"] :
                (BackgroundServiceManager.State == ServiceState.Stopped ? _localizer["Service stoped"] : _localizer["Service {0}", (BackgroundServiceManager.State).DisplayValue()])))
                };
            }
        }

        [HttpPost]
        public async Task<ServiceActionResult> Start(Guid[] serviceIds)
        {
            if (serviceIds != null && serviceIds.Any(id => BackgroundServiceManager.Id != id))
            {
                // Both Running and RestartPending count as started; any listed service in another
                // state gives the could-not-start message, and no match at all counts as started.
                await BackgroundServiceManager.StartServicesAsync(default, serviceIds.Where(id => BackgroundServiceManager.Id != id).ToArray());

                return new ServiceActionResult
                {
                    Message = BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Running || s.State == ServiceState.RestartPending) ? _localizer["Service(s) started"] : _localizer["Service(s) could not start"]
                };
            }
            else
            {
                // Starts the whole manager; only Running yields the started message, and any other
                // state is reported by its display value.
                await BackgroundServiceManager.StartAsync();

                return new ServiceActionResult
                {
                    Message = BackgroundServiceManager.State == ServiceState.Running ? _localizer["Service started"] : _localizer["Service {0}", (BackgroundServiceManager.State).DisplayValue()]
                };
            }
        }

        [HttpPost]
        public async Task<ServiceActionResult> Restart(Guid[] serviceIds)
        {
            if (serviceIds != null && serviceIds.Any(id => BackgroundServiceManager.Id != id))
            {
                await BackgroundServiceManager.RestartServicesAsync(default, serviceIds.Where(id => BackgroundServiceManager.Id != id).ToArray());

                var message = "";
                // Running or RestartPending counts as restarted, otherwise any service still
                // Restarting gives the pending message, and the rest fall to could-not-start.
                if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Running || s.State == ServiceState.RestartPending))
                {
                    message = _localizer["Service(s) restarted"];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.Restarting))
                {
                    message = _localizer["Service(s) restart pending"];
                }
                else
                {
                    message = _localizer["Service(s) could not start"];
                }
                return new ServiceActionResult
                {
                    Message = message
                };
            }
            else
            {
                // Restarts the whole manager and reports Running, Restarting or the display value
                // of any other state.
                await BackgroundServiceManager.RestartAsync();

                return new ServiceActionResult
                {
                    Message =
                (BackgroundServiceManager.State == ServiceState.Running ? _localizer["Service restarted"] :
                (BackgroundServiceManager.State == ServiceState.Restarting ? _localizer["Service restart pending"] : _localizer["Service {0}", (BackgroundServiceManager.State).DisplayValue()]))
                };
            }
        }

        [HttpPost]
        public async Task<ServiceActionResult> RequestRestart(Guid[] serviceIds)
        {
            if (serviceIds != null && serviceIds.Any(id => BackgroundServiceManager.Id != id))
            {
                await BackgroundServiceManager.RequestRestartServicesAsync(default, serviceIds.Where(id => BackgroundServiceManager.Id != id).ToArray());
                // Waits one second after the request before reading states, so the message
                // reflects state changes made within that time.
                await Task.Delay(1000);
                var message = "";
                if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).All(s => s.State == ServiceState.Running || s.State == ServiceState.RestartPending))
                {
                    message = _localizer["Service(s) restarted"];
                }
                else if (BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Any(s => s.State == ServiceState.Restarting))
                {
                    message = _localizer["Service(s) restart pending"];
                }
                else
                {
                    // Appends each listed service's description and state display value, joined by
                    // "; ", after the localized failure text.
                    var states = BackgroundServiceManager.Services.Where(s => serviceIds.Contains(s.Id)).Select(s => $"Service {s.Description} {s.State.DisplayValue()}");
                    message = _localizer["Service(s) could not start"] + " " + string.Join("; ", states);
                }
                return new ServiceActionResult
                {
                    Message = message
                };
            }
            else
            {
                // Requests a restart of the whole manager and words the reply from its state as
                // Restart does.
                await BackgroundServiceManager.RequestRestartAsync();

                return new ServiceActionResult
                {
                    Message =
                (BackgroundServiceManager.State == ServiceState.Running ? _localizer["Service restarted"] :
                (BackgroundServiceManager.State == ServiceState.Restarting ? _localizer["Service restart pending"] : _localizer["Service {0}", (BackgroundServiceManager.State).DisplayValue()]))
                };
            }
        }

        /// <summary>
        /// Open to anonymous callers; ServerServices returns the same info but carries no
        /// AllowAnonymous attribute.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public ServerInfo ServerState()
        {
            return BackgroundServiceManager.GetServerInfo();
        }

        [HttpGet]
        public ServerInfo ServerServices()
        {
            return BackgroundServiceManager.GetServerInfo();
        }

        [HttpGet]
        public BootstrapTablesData GetQueueAsync()
        {
            // Flattens the jobs of every queue into rows with job id, description (the name when
            // description is null), integer priority, and the queue's job type id and name; a null
            // pool or queue list yields an empty array.
            return new BootstrapTablesData
            {
                data = pool?.GetQueues()?.SelectMany(q => q.GetJobs().Select(j => new { j.Id, Description = j.Description ?? j.Name, Priority = j.Priority.IntValue(), q.JobTypeId, q.Name }))?.ToArray() ?? new object[] { }
            };
        }

        [HttpPost]
        public OperationResult MoveJobToTopAsync(Guid id, Guid typeId)
        {
            // Looks up the queue by job type id and moves the job to its front; the queue's result
            // is converted by ToJsonSafetyResult.
            return pool.Get(typeId).MoveToTop(id).ToJsonSafetyResult();
        }

        [HttpPost]
        public OperationResult MoveJobUpAsync(Guid id, Guid typeId)
        {
            // Same lookup as MoveJobToTopAsync, moving the job one position up.
            return pool.Get(typeId).MoveUp(id).ToJsonSafetyResult();
        }

        [HttpPost]
        public OperationResult MoveJobToAsync(Guid id, int index, Guid typeId)
        {
            // Moves the job to the given index in the queue found by type id.
            return pool.Get(typeId).MoveTo(id, index).ToJsonSafetyResult();
        }

        [HttpPost, AllowAnonymous]
        public HttpResult PutJob(Guid id, string name, Guid templateId, string description = "", Priority priority = Priority.Normal)
        {
            try
            {
                // The template id selects the queue; a null queue ends the call with a
                // not-supported failure.
                var queue = pool.Get(templateId);
                if (queue == null)
                {
                    return new HttpResult { Succeeded = false, Message = "Not supported yet." };
                }
                // Requires at least one service for this template that is Running with status
                // Waiting, the same test Ready uses; otherwise a warning is logged and the job is
                // not queued.
                if (BackgroundServiceManager.GetServerInfo().Services.Count(s => s.TemplateId == templateId && s.State == ServiceState.Running && s.Status == ServiceStatus.Waiting) == 0)
                {
                    _logManager.Logging(BackgroundServiceManager, $"Service is busying or not handle job template {templateId}.", Microsoft.Extensions.Logging.LogLevel.Warning);

                    return new HttpResult { Succeeded = false, Message = $"Service is busying or not handle job template {templateId}." };
                }
                // The job is queued as Pending with the caller's id, name, description and
                // priority; Priority defaults to Normal and description to an empty string.
                queue.Queue(new Job()
                {
                    Id = id,
                    Name = name,
                    Description = description,
                    JobStatus = JobStatus.Pending,
                    Priority = priority
                });
                return new HttpResult { Succeeded = true, Message = "Job queued" };
            }
            catch (Exception ex)
            {
                // Any exception in the lookup, the check or the queueing is returned as a failed
                // result carrying its message instead of propagating.
                return new HttpResult { Succeeded = false, Message = ex.Message };
            }
        }

        [HttpGet, AllowAnonymous]
        public HttpResult Ready(Guid templateId)
        {
            var server = BackgroundServiceManager.GetServerInfo();
            // Counts services for the template that are Running and Waiting, the same condition
            // PutJob requires before queueing.
            var waitingCount = server.Services.Count(s => s.TemplateId == templateId && s.State == ServiceState.Running && s.Status == ServiceStatus.Waiting);
            if (waitingCount == 0)
            {
                return new HttpResult { Succeeded = false, Message = $"Service is busying or not handle job template {templateId}." };
            }
            // Percentage of the template's services that are ready; the divisor is never zero here
            // because the waiting services are a subset of it. For example, 1 waiting out of 4
            // gives 25.
            var rate = waitingCount * 100d / server.Services.Count(s => s.TemplateId == templateId);
            return new HttpResult<double> { Succeeded = true, Data = rate };
        }

        [HttpGet, AllowAnonymous]
        public IDictionary<string, string> Test(IDictionary<string, string> options)
        {
            // Returns the bound dictionary unchanged, echoing what model binding produced from the
            // request.
            return options;
        }

        /// <summary>
        /// The route template "diagnostics" is set on the attribute; this action returns the
        /// collector's current data without collecting.
        /// </summary>
        [HttpGet("diagnostics")]
        public DiagnosticsInfo GetDiagnostics()
        {
            return SystemUsageCollector.GetDiagnostics();
        }

        [HttpGet("collect")]
        public DiagnosticsInfo GetCollect()
        {
            // Calls Collect before reading, unlike GetDiagnostics, which only reads.
            SystemUsageCollector.Collect();
            return SystemUsageCollector.GetDiagnostics();
        }


        [HttpGet("version")]
        public VersionInfo GetVersionInfo()
        {
            // Reads VersionInfo from the options value current at the time of the call.
            return _options.VersionInfo;
        }

        [HttpPost]
        public async Task<OperationResult> UpdateEnvironmentOptionsAsync([FromBody] IDictionary<string, object> options)
        {
            return await _optionAccessor.UpdateOptionsAsync(o =>
            {
                // Merges the posted dictionary into EnvironmentOptions inside the accessor's
                // update callback; the result of UpdateOptionsAsync is returned as the operation
                // result.
                o.EnvironmentOptions.MergeOptions(false, true, options);
            });
        }
    }
}
