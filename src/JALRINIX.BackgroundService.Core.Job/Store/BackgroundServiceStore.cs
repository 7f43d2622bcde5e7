/*
 * Obtains the service's job definitions from a remote server rather than editing them locally.
 * GetServicesAsync first runs the base ConfigServiceAsync, then registers over HTTP through either
 * the V2 POST route or the older GET route, chosen by RegV2Supported. Both routes read the service
 * id, name and endpoint from _options and the template switches from _storeOptions. Each reduces
 * the reply to a tuple of result, service name and service models. Because the store reports
 * Configurable as false, ConfigServicesAsync always throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace JALRINIX.BackgroundService
{
    public class BackgroundServiceStore : BackgroundServiceFileStore
    {
        private readonly IHttpClientFactory _clientFactory;
        private readonly ILogger _logger;

        public BackgroundServiceStore(IWritableOptions<BackgroundServiceOptions> options,
            IWritableOptions<BackgroundServiceFileStoreOptions> storeOptions, IServiceProvider serviceProvider,
            IHttpClientFactory clientFactory, ILogger<BackgroundServiceStore> logger) : base(storeOptions, options,
            serviceProvider)
        {
            _clientFactory = clientFactory;
            _logger = logger;
        }

        public override bool Configurable => false;

        public override async Task<(OperationResult, string, IEnumerable<ServiceModel>)> GetServicesAsync()
        {
            try
            {
                await ConfigServiceAsync();

                _logger.LogInformation("[BackgroundServiceStore][Reg][Starting]");

                var response = _storeOptions.RegV2Supported
                    ? await RegisteringV2Async()
                    : await RegisteringAsync();

                return response;
            }
            catch (Exception e)
            {
                // An exception from configuration, from the request or from JSON parsing lands
                // here and is returned as a Failed result with null name and services instead of
                // propagating.
                _logger.LogError("Failed to registration. " + e.Message);
                return (OperationResult.Failed(e), default(string), default(IEnumerable<ServiceModel>));
            }
        }

        private async Task<(OperationResult, string, IEnumerable<ServiceModel>)> RegisteringV2Async()
        {
            var client = _clientFactory.CreateClient();

            // Accept and User-Agent are set on this client instance only, so they do not affect
            // other clients from the factory.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));
            client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");

            var serviceRegistering = new ServiceRegisteringModel
            {
                Id = _options.ServiceId,
                Name = _options.ServiceName,
                Endpoint = _options.SelfEndpoint,
                HubEnabled = _options.LogHubSupported
            };

            // When RegV2Templates is on, the local Services list is sent as templates and the
            // server's reply becomes the service list. When it is off, only identity, endpoint and
            // hub flag are sent, and the local list is returned on success.
            if (_storeOptions.RegV2Templates)
            {
                serviceRegistering.Templates = _storeOptions.Services?.Select(s =>
                {
                    var templateModel =
                        new TemplateModel
                        {
                            TypeFullName = s.TypeFullName,
                            TemplateId = s.TemplateId,
                            Options = s.Options
                        };

                    // A service without Options gets a new dictionary so DisplayName can be set.
                    // When Options already exists, the same dictionary object is written, so the
                    // service entry also gains the DisplayName key.
                    templateModel.Options = templateModel.Options ?? new Dictionary<string, object>();
                    templateModel.Options["DisplayName"] = s.Name;

                    return templateModel;
                })?.ToArray() ?? new TemplateModel[0];

                if (serviceRegistering.Templates?.Any() != true)
                {
                    _logger.LogWarning(
                        "[BackgroundServiceStore][Reg] FileStore options was not configured for Services");
                }
                else
                {
                    _logger.LogInformation(
                        $"[BackgroundServiceStore][Reg] Templates count: {serviceRegistering.Templates.Count()}");
                }
            }
            else
            {
                _logger.LogInformation(
                    "[BackgroundServiceStore][Reg] Registering service, but use local templates");
            }

            var content = new StringContent(JsonConvert.SerializeObject(serviceRegistering), Encoding.UTF8,
                "application/json");
            var response = await client.PostAsync(_optionsAccessor,
                $"/BgService/ServerApi/{_options.ServiceId}/ServiceRegistering",
                content, message => { _logger.LogInformation("[BackgroundServiceStore][Reg][Post] " + message); });

            _logger.LogInformation("[BackgroundServiceStore][Reg][State] " + response.StatusCode.DisplayValue());

            if (response.IsSuccessStatusCode)
            {
                var serviceModelResult = JsonConvert.DeserializeObject<ServiceModelResult>(
                    await response.Content.ReadAsStringAsync());
                // For example, with RegV2Templates off, a succeeding reply contributes only
                // ServiceName, and the models come from _storeOptions.Services.
                if (serviceModelResult.Succeeded)
                {
                    return (OperationResult.Success, serviceModelResult.ServiceName,
                        _storeOptions.RegV2Templates
                            ? serviceModelResult.ServiceModels
                            : _storeOptions.Services);
                }

                // A reply that parses but reports failure still passes the server's name and
                // models through alongside its message.
                return (OperationResult.Failed(message: serviceModelResult.Message), serviceModelResult.ServiceName,
                    serviceModelResult.ServiceModels);
            }


            // A non-success status such as 404 gives "Server response status NotFound" with null
            // name and models.
            return (OperationResult.Failed(message: $"Server response status {response.StatusCode}"), default,
                default);
        }

        private async Task<(OperationResult, string, IEnumerable<ServiceModel>)> RegisteringAsync()
        {
            // This path builds its own HttpClient rather than using the factory, and it sends no
            // registration body.
            var client = new HttpClient();

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));
            client.DefaultRequestHeaders.Add("User-Agent", ".NET Background service");

            var responseMessage = await client.GetAsync(_optionsAccessor,
                $"/BgService/ServerApi/{_options.ServiceId}/ServiceInfo",
                message => { _logger.LogInformation("[BackgroundServiceStore][Reg][Get] " + message); });

            _logger.LogInformation("[BackgroundServiceStore][Reg][State] " + responseMessage.StatusCode.DisplayValue());

            if (responseMessage.IsSuccessStatusCode)
            {
                var serviceModelResult =
                    JsonConvert.DeserializeObject<ServiceModelResult>(
                        await responseMessage.Content.ReadAsStringAsync());
                // If the status is successful but Succeeded is false, control falls to the status
                // message below, e.g. "Server response status OK". The server's own message is not
                // returned.
                if (serviceModelResult.Succeeded)
                {
                    return (OperationResult.Success, serviceModelResult.ServiceName,
                        serviceModelResult.ServiceModels);
                }
            }

            return (OperationResult.Failed(message: $"Server response status {responseMessage.StatusCode}"),
                default, default);
        }

        public override Task ConfigServicesAsync(Action<IEnumerable<ServiceModel>> applyChanges)
        {
            // This matches Configurable being false: local change requests cannot be applied
            // through this store.
            throw new NotSupportedException("Store was not Configurable");
        }
    }
}
