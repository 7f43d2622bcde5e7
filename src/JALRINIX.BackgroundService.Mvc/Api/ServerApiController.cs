/*
 * Exposes an anonymous, CORS-enabled HTTP API that background service hosts call to register jobs,
 * report job state and logs, fetch their service configuration and signal that they are online.
 * Each action forwards to JobManager or ServiceManager and turns the returned operation result
 * into a response with Succeeded and a message. ServiceInfoAsync and ServiceRegisteringAsync map
 * service templates to ServiceModel entries the same way, parsing each template's JSON options and
 * dropping any entry that fails. ServiceReportAsync may store and broadcast an event before it
 * marks the service online.
 */
namespace JALRINIX.BackgroundService.Mvc.Api
{
    using JALRINIX.BackgroundService.Mvc.Models;

    using JALRINIX.Station.Jobs;
    using JALRINIX.Station.Jobs.Models;

    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.DependencyInjection;

    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    [Area("BgService")]
    [AllowAnonymous]
    [EnableCors("knownOrigins")]
    public class ServerApiController : ControllerBase
    {
        private IStringLocalizer _localizer;
        private JobManager _jobManager;
        private ServiceManager _serviceManager;

        public ServerApiController(JobManager jobManager, ServiceManager serviceManager, IStringLocalizer<ServerApiController> stringLocalizer)
        {
            _jobManager = jobManager;
            _serviceManager = serviceManager;
            _localizer = stringLocalizer;
        }

        [HttpPost]
        public async Task<HttpResult> RegisterAsync(Guid id, Guid serviceId)
        {
            // The call returns a tuple of the operation result and the registered job. The job is
            // sent back only when registration succeeded.
            var result = await _jobManager.RegisteringAsync(id, serviceId);

            var operationResult = result.Item1;
            var job = result.Item2;
            if (operationResult.Succeeded)
            {
                // The return type is HttpResult, so this RegisterResult carries the job to the
                // caller. The message comes from ToString() rather than from Message.
                return new JALRINIX.BackgroundService.RegisterResult
                { 
                    Succeeded = operationResult.Succeeded,
                    Message = operationResult.ToString(),
                    Job = job
                };
            }

            // A failed registration gets no job, only the flag and the text of the failure.
            return new HttpResult
            {
                Succeeded = operationResult.Succeeded,
                Message = operationResult.ToString()
                
            };
        }

        [HttpPost]
        public async Task<HttpResult> PutJobStateAsync(Guid id, [FromBody]JobResultModel jobResult)
        {
            // Only Id, state and status are filled on this Job. The log is passed as a separate
            // argument.
            var result = await _jobManager.PutJobStateAsync(new Job() {
                Id = id,
                JobState = jobResult.State,
                JobStatus = jobResult.Status
            }, jobResult.Log);

            return new HttpResult
            {
                Succeeded = result.Succeeded,
                Message = result.ToString()
            };
        }

        [HttpPost]
        public async Task<HttpResult> PushJobLogAsync(Guid id, [FromBody]JobResultModel jobResult)
        {
            // Only the Log of the body is used here. Any State or Status it carries is ignored.
            var result = await _jobManager.PutJobLogAsync(id, jobResult.Log);

            return new HttpResult
            {
                Succeeded = result.Succeeded,
                Message = result.ToString()
            };
        }

        [HttpGet]
        public async Task<ServiceModelResult> ServiceInfoAsync(Guid id)
        {
            // The tuple holds the operation result, the service and its templates, in that order.
            var result = await _serviceManager.GetServiceAndTemplatesByIdAsync(id);

            var operationResult = result.Item1;
            var service = result.Item2;
            var serviceTemplates = result.Item3;

            if (operationResult.Succeeded)
            {
                var models = serviceTemplates
                    .Select(s =>
                    {
                        try
                        {
                            // Null or empty Options give a null dictionary. Name then falls back
                            // to the JobTemplate name and TypeFullName to the workflow service
                            // type.
                            var options = string.IsNullOrEmpty(s.Options) ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(s.Options);

                            // For example, Options of {"DisplayName":"Nightly"} give Name
                            // "Nightly", while TypeFullName keeps the default because that key is
                            // absent.
                            return new ServiceModel()
                            {
                                Name = options?.GetOption<string>("DisplayName") ?? s.JobTemplate.Name,
                                TypeFullName = options?.GetOption<string>("TypeFullName") ?? "JALRINIX.BackgroundService.Workflow.WorkflowBackgroundService",
                                TemplateId = s.JobTemplateId,
                                Options = options
                            };
                        }
                        catch (Exception)
                        {
                            // Any exception, such as malformed JSON or a null JobTemplate when no
                            // DisplayName is set, turns into null. The Where below drops it, so
                            // one bad template removes only its own entry and the request still
                            // succeeds.
                            return null;
                        }
                    })
                    .Where(s => s != null)
                    .ToList();

                // On success the message is operationResult.Message, but on failure below it is
                // ToString().
                return new ServiceModelResult
                {
                    Succeeded = true,
                    Message = operationResult.Message,
                    ServiceName = service.Name,
                    ServiceModels = models
                };
            }

            return new ServiceModelResult
            {
                Succeeded = false,
                Message = operationResult.ToString()
            };
        }

        [HttpPost]
        public async Task<ServiceModelResult> ServiceRegisteringAsync([FromBody]ServiceRegisteringModel model)
        {
            // The tuple has the same shape as in ServiceInfoAsync: result, service, templates. Its
            // templates go through the same mapping and skipping rules.
            var result = await _serviceManager.StartupRegisteringAsync(model);

            if (result.Item1.Succeeded)
            {
                var models = result.Item3
                    .Select(s => {
                        try
                        {
                            var options = string.IsNullOrEmpty(s.Options) ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(s.Options);

                            return new ServiceModel()
                            {
                                Name = options?.GetOption<string>("DisplayName") ?? s.JobTemplate.Name,
                                TypeFullName = options?.GetOption<string>("TypeFullName") ?? "JALRINIX.BackgroundService.Workflow.WorkflowBackgroundService",
                                TemplateId = s.JobTemplateId,
                                Options = options
                            };
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    })
                    .Where(s => s != null)
                    .ToList();

                return new ServiceModelResult
                {
                    Succeeded = true,
                    Message = result.Item1.Message,
                    ServiceName = result.Item2.Name,
                    ServiceModels = models
                };
            }

            return new ServiceModelResult
            {
                Succeeded = false,
                Message = result.Item1.ToString()
            };
        }

        [HttpPost]
        public async Task<OperationResult> ServiceReportAsync(Guid id, [FromBody]ServiceEventArgsModel data)
        {
            // This stays empty unless storing the event fails. In that case it replaces the
            // message of the online report.
            var message = "";
            // A null body or a missing EventName skips event logging, but the service is still
            // reported online below.
            if (!string.IsNullOrEmpty(data?.EventName))
            {
                var serviceEventLog = new ServiceEventLog()
                {
                    ServiceId = id,
                    DisplayName = data.ServiceName,
                    EventName = data.EventName,
                    Message = data.Message,
                    Data = data.Data
                };

                // The store is resolved per request and is optional. If it is not registered,
                // GetService returns null and storing is skipped.
                var store = HttpContext.RequestServices.GetService<JALRINIX.Station.Jobs.Stores.IServiceStore>();
                if (store != null)
                {
                    var result = await store.AddEventsAsync(new ServiceEventLog[] { serviceEventLog });
                    if (!result.Succeeded)
                    {
                        message = result.ToString();
                    }
                }

                // The notification is sent whether or not storing succeeded, because this step
                // does not check message.
                var serviceNotification = HttpContext.RequestServices.GetService<IServiceNotification>();
                if (serviceNotification != null)
                {
                    await serviceNotification.NoticeAsync(serviceEventLog);
                }
            }

            // This runs on every call, whatever happened with the event.
            var operationResult = await _serviceManager.ReportOnlineAsync(id);
            if (!string.IsNullOrEmpty(message))
            {
                // Success or failure still comes from the online report. Only its message text is
                // replaced by the store error.
                operationResult.Message = message;
            }

            return operationResult.ToJsonSafetyResult();
        }
    }
}
