using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace JALRINIX.Station.Jobs.Api
{
    /// <summary>
    /// The jobs API that the services call through JobManagerClient.
    /// </summary>
    [Area("Jobs")]
    [AllowAnonymous]
    [EnableCors("knownOrigins")]
    public class ApiController : ControllerBase
    {
        private readonly JobManager _jobManager;

        public ApiController(JobManager jobManager)
        {
            _jobManager = jobManager;
        }

        /// <summary>
        /// Sets the parameters of a job: the body is { "parameters": { name: value, ... } }.
        /// </summary>
        [HttpPost]
        public async Task<HttpResult> UpdateJobParametersAsync(Guid id, [FromBody] JObject body)
        {
            // A missing body or "parameters" key passes null parameters to the store.
            var result = await _jobManager.UpdateParametersAsync(id, body?["parameters"]?.ToObject<Dictionary<string, object>>());
            // Message always holds text: the result's message, else "Succeeded" or "Failed".
            return new HttpResult { Succeeded = result.Succeeded, Message = result.ToString() };
        }
    }
}
