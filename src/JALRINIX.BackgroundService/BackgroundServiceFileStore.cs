/*
 * Supplies the host's service list from writable settings and sends service events to a server.
 * GetServicesAsync first makes sure the host has an id and a name, writing any newly chosen ones
 * back through the writable options, and then returns the name and the configured service models.
 * ReportAsync posts an event as JSON to a path built from the host id when a server endpoint is
 * set, and otherwise only logs it. OnlineAsync is that same report with only the service name
 * filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// The services of the host as its settings file holds them. Events and online reports go to the server
    /// (ServerApi ServiceReport) when a server endpoint is set.
    /// </summary>
    public class BackgroundServiceFileStore : IBackgroundServiceStore
    {
        protected readonly IWritableOptions<BackgroundServiceFileStoreOptions> _storeOptionsAccessor;
        protected readonly IWritableOptions<BackgroundServiceOptions> _optionsAccessor;
        protected readonly IServiceProvider _provider;

        /// <summary>
        /// Read from the accessor on each use rather than held in a field.
        /// </summary>
        protected BackgroundServiceFileStoreOptions _storeOptions => _storeOptionsAccessor.Value;
        protected BackgroundServiceOptions _options => _optionsAccessor.Value;

        public BackgroundServiceFileStore(IWritableOptions<BackgroundServiceFileStoreOptions> storeOptions,
            IWritableOptions<BackgroundServiceOptions> options, IServiceProvider serviceProvider)
        {
            _storeOptionsAccessor = storeOptions;
            _optionsAccessor = options;
            _provider = serviceProvider;
        }

        public virtual bool Configurable => true;

        public virtual async Task<(OperationResult result, string serviceName, IEnumerable<ServiceModel> templates)> GetServicesAsync()
        {
            await ConfigServiceAsync();
            return (OperationResult.Success, _options.ServiceName, _storeOptions.Services);
        }

        /// <summary>
        /// Gives the host its id and name the first time, and keeps them in the settings.
        /// </summary>
        protected async Task ConfigServiceAsync()
        {
            // Writes only when a value is missing and keeps whatever is already set; for example,
            // a set name with an empty id gets just a new Guid.
            if (_options.ServiceId == Guid.Empty || string.IsNullOrEmpty(_options.ServiceName))
            {
                var result = await _optionsAccessor.UpdateOptionsAsync(options =>
                {
                    options.ServiceId = options.ServiceId == Guid.Empty ? Guid.NewGuid() : options.ServiceId;
                    options.ServiceName = string.IsNullOrEmpty(options.ServiceName) ? Environment.MachineName : options.ServiceName;
                });
                // A failed write throws, so GetServicesAsync returns no services for a host whose
                // id or name could not be saved.
                result.ThrowIfNotSuccess();
            }
        }

        public virtual async Task ConfigServicesAsync(Action<IEnumerable<ServiceModel>> applyChanges)
        {
            // The callback gets the stored Services list inside the update, and its changes are
            // saved with it; a failed save throws.
            var result = await _storeOptionsAccessor.UpdateOptionsAsync(options => applyChanges(options.Services));
            result.ThrowIfNotSuccess();
        }

        public virtual async Task<OperationResult> ReportAsync(ServiceEventArgsModel serviceEvent, Action<string> logging = null)
        {
            // With no endpoint, the event is only logged and counts as a success, so callers see
            // no failure.
            if (string.IsNullOrEmpty(_options.ServerEndpoint))
            {
                logging?.Invoke($"[Report] {serviceEvent?.EventName} {serviceEvent?.ServiceName} {serviceEvent?.Message}");
                return OperationResult.Success;
            }
            try
            {
                // A new client comes from the factory for each report; the address is built from
                // ServerEndpoint by the PostAsync extension, not from the client.
                var client = _provider.GetRequiredService<IHttpClientFactory>().CreateClient();
                var content = new StringContent(JsonConvert.SerializeObject(serviceEvent), Encoding.UTF8, "application/json");
                // ReportAsync does not call ConfigServiceAsync, so the id in the path is whatever
                // the settings hold at that moment.
                var response = await client.PostAsync(_optionsAccessor, $"/BgService/ServerApi/{_options.ServiceId}/ServiceReport", content, logging);
                // The status code is not checked; the response body itself is read as the result.
                var result = JsonConvert.DeserializeObject<OperationResult>(await response.Content.ReadAsStringAsync());
                logging?.Invoke("[Report] " + result);
                return result;
            }
            catch (Exception ex)
            {
                logging?.Invoke("[Report] " + ex.Message);
                // Network, serialization and endpoint errors are returned as a failed result
                // rather than thrown, so callers don't need their own try block.
                return OperationResult.Failed(ex);
            }
        }

        public virtual Task<OperationResult> OnlineAsync(Action<string> logging = null)
        {
            // An event with only the service name set, sent by the same path as other reports.
            return ReportAsync(new ServiceEventArgsModel { ServiceName = _options.ServiceName }, logging);
        }
    }
}
