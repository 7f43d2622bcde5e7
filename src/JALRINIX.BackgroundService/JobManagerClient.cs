/*
 * Reports job registration, state, logs and parameter updates to a central server over HTTP. Each
 * call creates a client from IHttpClientFactory, sets headers and a 30-second timeout, and posts
 * through a PostAsync extension that takes the options monitor and a callback forwarding its
 * messages to the log manager. It then deserializes the reply into a result with Succeeded and
 * Message. Exceptions are caught and logged, and the caller gets OperationResult.Failed instead;
 * only PendingAsync and UnPendingAsync throw, with NotSupportedException. Options are read through
 * the monitor on each access, so updated values apply to the next request.
 */
using JALRINIX.Station.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace JALRINIX.BackgroundService
{
    public class JobManagerClient : ILogSender, IJobManagerClient
    {
        protected ILogManager _logManager;
        protected IWritableOptions<BackgroundServiceOptions> _optionMonitor;
        protected IHttpClientFactory _clientFactory;

        /// <summary>
        /// New per instance; used as this sender's identity when it passes itself to the log
        /// manager.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Description { get; set; } = "JobManager";

        /// <summary>
        /// Reads the monitor's current value each time instead of caching it.
        /// </summary>
        protected BackgroundServiceOptions _options => _optionMonitor.Value;

        public JobManagerClient(IWritableOptions<BackgroundServiceOptions> optionsMonitor, IHttpClientFactory clientFactory, ILogManager logManager)
        {
            _logManager = logManager;
            _optionMonitor = optionsMonitor;
            _clientFactory = clientFactory;
        }

        public virtual async Task<(OperationResult, Job)> RegisteringAsync(Job job, Guid serviceId)
        {
            try
            {
                // A new client per call, so the headers set below affect only this request.
                var client = _clientFactory.CreateClient();
                client.DefaultRequestHeaders.Accept.Clear();
                // Unlike the other requests, this one sends a vendor JSON Accept value and
                // form-encoded content rather than a JSON body.
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));
                client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");
                // A request running past 30 seconds throws, and the outer catch turns that into a
                // failed result.
                client.Timeout = TimeSpan.FromSeconds(30);

                // Sends a single form field, serviceId=<guid>, identifying the registering
                // service.
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("serviceId", serviceId.ToString())
                });

                var response = await client.PostAsync(_optionMonitor, $"/BgService/ServerApi/{job.Id}/Register", formContent, (message) =>
                {
                    _logManager.Logging(this, message);
                });
                var json = await response.Content.ReadAsStringAsync();
                // A parse error or a null model here falls to the outer catch, so it is logged as
                // a request error.
                var model = JsonConvert.DeserializeObject<RegisterResult>(json);
                if (model.Succeeded)
                {
                    // Returns the job from the server's response, not the object passed in.
                    return (OperationResult.Success, model.Job);
                }
                else
                {
                    _logManager.Logging(this, $"Server responsed message: {model.Message}", LogLevel.Error);
                    // On failure the job slot is null, so callers must check the result before
                    // using it.
                    return (OperationResult.Failed(message: model.Message), null);
                }
            }
            catch (Exception error)
            {
                // The message is logged at Error level and the stack trace only at Trace level.
                _logManager.Logging(this, $"Request error: {error.Message}", LogLevel.Error);
                _logManager.Logging(this, error.StackTrace, LogLevel.Trace);
                return (OperationResult.Failed(exception: error), null);
            }
        }

        public virtual async Task<OperationResult> PutJobStateAsync(Guid id, JobState state, JobStatus status, string log = null)
        {
            try
            {
                var client = _clientFactory.CreateClient();
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");
                client.Timeout = TimeSpan.FromSeconds(30);

                // Enum values are sent as integers via IntValue(), and a null log serializes as a
                // JSON null.
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    state = state.IntValue(),
                    status = status.IntValue(),
                    log
                }), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(_optionMonitor, $"/BgService/ServerApi/{id}/PutJobState", content, (message) =>
                {
                    _logManager.Logging(this, message);
                });
                var json = await response.Content.ReadAsStringAsync();
                // The inner try separates parse failures from transport failures, and logs the raw
                // JSON and server endpoint so a bad reply can be inspected.
                try
                {
                    var model = JsonConvert.DeserializeObject<HttpResult>(json);
                    if (model.Succeeded)
                    {
                        return OperationResult.Success;
                    }
                    else
                    {
                        _logManager.Logging(this, $"Server responsed message: {model.Message}", LogLevel.Error);
                        return OperationResult.Failed(message: model.Message);
                    }
                }
                catch (Exception error)
                {
                    _logManager.Logging(this, $"Parse result error: {error.Message}", LogLevel.Error);
                    _logManager.Logging(this, $"Json: {json}, url: {_optionMonitor.Value.ServerEndpoint}", LogLevel.Error);
                    return OperationResult.Failed(exception: error);
                }
            }
            catch (Exception error)
            {
                _logManager.Logging(this, $"Request error: {error.Message}", LogLevel.Error);
                _logManager.Logging(this, error.StackTrace, LogLevel.Trace);

                return OperationResult.Failed(exception: error);
            }
        }

        /// <summary>
        /// Same flow as PutJobStateAsync, but posts to PushJobLog with the log as the first field.
        /// </summary>
        public virtual async Task<OperationResult> PutJobLogAsync(Guid id, JobState state, JobStatus status, string log)
        {
            try
            {
                var client = _clientFactory.CreateClient();
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");
                client.Timeout = TimeSpan.FromSeconds(30);

                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    log,
                    state = state.IntValue(),
                    status = status.IntValue()
                }), Encoding.UTF8, "application/json");

                // Logs the log's length, 0 when it is null, before sending.
                _logManager.Logging(this, $"Job log length: {log?.Length ?? 0}");
                var response = await client.PostAsync(_optionMonitor, $"/BgService/ServerApi/{id}/PushJobLog", content, (message) =>
                {
                    _logManager.Logging(this, message);
                });
                var json = await response.Content.ReadAsStringAsync();
                try
                {
                    var model = JsonConvert.DeserializeObject<HttpResult>(json);
                    if (model.Succeeded)
                    {
                        return OperationResult.Success;
                    }
                    else
                    {
                        _logManager.Logging(this, $"Server responsed message: {model.Message}", LogLevel.Error);
                        return OperationResult.Failed(message: model.Message);
                    }
                }
                catch (Exception error)
                {
                    _logManager.Logging(this, $"Parse result error: {error.Message}", LogLevel.Error);
                    _logManager.Logging(this, $"Json: {json}, url: {_optionMonitor.Value.ServerEndpoint}", LogLevel.Error);
                    return OperationResult.Failed(exception: error);
                }
            }
            catch (Exception error)
            {
                _logManager.Logging(this, $"Request error: {error.Message}", LogLevel.Error);
                _logManager.Logging(this, error.StackTrace, LogLevel.Trace);
                return OperationResult.Failed(exception: error);
            }
        }

        /// <summary>
        /// Throws instead of returning a failed result; it is virtual so a subclass can supply the
        /// behaviour.
        /// </summary>
        public virtual Task<OperationResult> PendingAsync(Guid id)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException; callers need a subclass or another IJobManagerClient to
        /// use delay-based unpending.
        /// </summary>
        public virtual Task<(OperationResult, JobStatus?)> UnPendingAsync(Guid id, TimeSpan[] delaysOption, bool failureCount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not virtual, unlike the other request methods, and the only one that sends the
        /// configured ServiceId as an X-ServiceId header.
        /// </summary>
        public async Task<OperationResult> UpdateJobParametersAsync(Guid id, IDictionary<string, object> parameters)
        {
            try
            {
                var client = _clientFactory.CreateClient();
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");
                client.DefaultRequestHeaders.Add("X-ServiceId", _optionMonitor.Value.ServiceId.ToString());

                client.Timeout = TimeSpan.FromSeconds(30);

                // The dictionary is wrapped under a "parameters" key, e.g.
                // {"parameters":{"retries":3}}.
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    parameters
                }), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(_optionMonitor, $"/Jobs/Api/UpdateJobParameters/{id}", content, (message) =>
                {
                    _logManager.Logging(this, message);
                });
                var json = await response.Content.ReadAsStringAsync();
                try
                {
                    var model = JsonConvert.DeserializeObject<HttpResult>(json);
                    if (model.Succeeded)
                    {
                        return OperationResult.Success;
                    }
                    else
                    {
                        // The log falls back to the raw JSON when Message is null, but the
                        // returned failure carries only model.Message, which can be null.
                        _logManager.Logging(this, $"Server responsed message: {(model.Message ?? json)}", LogLevel.Error);
                        return OperationResult.Failed(message: model.Message);
                    }
                }
                catch (Exception error)
                {
                    _logManager.Logging(this, $"Parse result error: {error.Message}", LogLevel.Error);
                    _logManager.Logging(this, $"Json: {json}, url: {_optionMonitor.Value.ServerEndpoint}", LogLevel.Error);

                    return OperationResult.Failed(exception: error);
                }
            }
            catch (Exception error)
            {
                _logManager.Logging(this, $"Request error: {error.Message}", LogLevel.Error);
                _logManager.Logging(this, error.StackTrace, LogLevel.Trace);
                return OperationResult.Failed(exception: error);
            }
        } 
    }
}
