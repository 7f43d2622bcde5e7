/*
 * Manages registered services and their links to job templates. Most methods pass straight through
 * to the service store. The template lookups reshape store results, either clearing each service's
 * template links or wrapping each service in a ServiceTemplateModel. StartupRegisteringAsync adds
 * a service from its registration data only when the id is new, and then always returns the stored
 * service with its templates.
 */
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs
{
    public class ServiceManager : ManagerBase<Service, System.Guid>
    {
        IJobTemplateStore _jobTemplateStore;
        IServiceStore _store;
        ILogger _logger;
        /// <summary>
        /// Read once from IOptions at construction; it supplies the default per-template options
        /// merged during registration.
        /// </summary>
        JobsOptions _options;

        public ServiceManager(IServiceProvider serviceProvider
            , IServiceStore store
            , IJobTemplateStore templateStore
            , IOptions<JobsOptions> options
            , ILogger<ServiceManager> logger) : base(serviceProvider, store)
        {
            _store = store;
            _jobTemplateStore = templateStore;
            _logger = logger;
            _options = options.Value;
        }

        public Task<(OperationResult operation, Service service, IEnumerable<ServiceJobTemplate> templates)> GetServiceAndTemplatesByIdAsync(System.Guid id)
        {
            return _store.GetServiceAndTemplatesByIdAsync(id);
        }

        /// <summary>
        /// Returns the store's result untouched on failure. On success it strips
        /// ServiceJobTemplates from each service. The stripping is lazy: it happens as the sequence
        /// is enumerated, and it runs again on every enumeration.
        /// </summary>
        public async Task<(OperationResult operation, IEnumerable<Service> services)> GetServicesByTemplateAsync(System.Guid templateId)
        {
            var result = await _store.GetServicesByTemplateAsync(templateId);
            if (!result.operation.Succeeded)
            {
                return result;
            }

            return (result.operation, result.services.Select(s =>
            {
                s.ServiceJobTemplates = null;
                return s;
            }));
        }

        /// <summary>
        /// Wraps each service returned for the template in a ServiceTemplateModel bound to
        /// templateId. ToArray materializes the list before returning. On failure the collection is
        /// null.
        /// </summary>
        public async Task<(OperationResult operation, IEnumerable<ServiceTemplateModel> modelServices)> GetServicesByTemplateV2Async(Guid templateId)
        {
            var result = await _store.GetServicesByTemplateAsync(templateId);
            if (!result.operation.Succeeded)
            {
                return (result.operation, null);
            }

            var listModels = result.services.Select(s =>
            {
                return new ServiceTemplateModel(s, templateId);
            });

            return (result.operation, listModels.ToArray());
        }

        /// <summary>
        /// Same shape as the V2 method, but the services come from the store's available-services
        /// lookup for the template.
        /// </summary>
        public async Task<(OperationResult operation, IEnumerable<ServiceTemplateModel> modelServices)> GetServicesByTemplateV3Async(Guid templateId)
        {
            var result = await _store.GetAvailableServicesByTemplateAsync(templateId);
            if (!result.operation.Succeeded)
            {
                return (result.operation, null);
            }

            var listModels = result.services.Select(s =>
            {
                return new ServiceTemplateModel(s, templateId);
            });

            return (result.operation, listModels.ToArray());
        }

        /// <summary>
        /// Deferred query with three filters combined. For example, includeDisabled false and
        /// available true keep only enabled services whose IsAvailable is set, further narrowed by
        /// filterText on Name or Description.
        /// </summary>
        public async Task<IQueryable<Service>> QueryAsync(string filterText = null, bool includeDisabled = false, bool available = false)
        {
            await Task.CompletedTask;
            return base.Store.Query()
                .Where(t => (includeDisabled || !t.Disabled)
                && (!available || t.IsAvailable) &&
                (string.IsNullOrEmpty(filterText)
                || t.Name.Contains(filterText)
                || t.Description.Contains(filterText)));
        }

        /// <summary>
        /// Registers a service at startup. It does nothing to an id that already exists and just
        /// returns that service with its templates. A new service is linked only to the requested
        /// templates that exist in the template store; unknown template ids are dropped. Each
        /// link's options are the configured defaults merged with the request's options for that
        /// template, stored as JSON. The add result is only logged: the return value always comes
        /// from re-reading the service by id. An exception is logged and returned as a failed
        /// result with null service and templates.
        /// </summary>
        public async Task<(OperationResult operation, Service service, IEnumerable<ServiceJobTemplate> templates)> StartupRegisteringAsync(ServiceRegisteringModel model)
        {
            try
            {
                _logger.LogInformation($"[StartupRegistering] Finding service with id {model.Id}");
                var service = await _store.ReadByIdAsync(model.Id);
                if (service != null)
                {
                    _logger.LogInformation($"[StartupRegistering] Service with id {model.Id} is already exists.");
                    return await GetServiceAndTemplatesByIdAsync(model.Id);
                }

                // When model.Templates is null, templateIds is null and the query below returns no
                // templates, so the service is registered with no links.
                var templateIds = model.Templates?.Select(t1 => t1.TemplateId)?.ToArray();

                var templates = _jobTemplateStore.QueryAsNoTracking()
                    .Where(t => templateIds != null && templateIds.Contains(t.Id))
                    .ToArray();
                _logger.LogInformation($"[StartupRegistering] Service with id {model.Id} will be registering with {templates.Count()} templates. " +
                    $"{Newtonsoft.Json.JsonConvert.SerializeObject(templates.Select(t => t.Name))}");

                var result = await _store.AddAsync(new Service
                {
                    Id = model.Id,
                    EndPoint = model.Endpoint,
                    Name = model.Name,
                    Description = model.Name,
                    Powerful = 1,
                    ServiceJobTemplates = templates.Select(t =>
                    {
                        // A match always exists, because the templates were selected by ids taken
                        // from model.Templates; with duplicate ids in the request, the first
                        // entry's options are used.
                        var templateModel = model.Templates.FirstOrDefault(t1 => t1.TemplateId == t.Id);
                        // A missing options dictionary is replaced by an empty one, so the stored
                        // options then come only from the defaults.
                        var opts = JALRINIX.DictionaryExtensions.MergeOptions(_options.ServiceJobTemplateDefaultOptions, true, true,
                            templateModel.Options ?? new System.Collections.Generic.Dictionary<string, object>());
                        return new ServiceJobTemplate
                        {
                            ServiceId = model.Id,
                            JobTemplateId = t.Id,
                            Options = Newtonsoft.Json.JsonConvert.SerializeObject(opts)
                        };
                    }).ToList()
                });
                var (operation, _) = result;
                _logger.LogInformation($"Service registered? {operation.Succeeded} {operation.ToString()}");

                // This re-read runs even when the add failed. The caller then sees the lookup's
                // outcome, not the add's.
                return await GetServiceAndTemplatesByIdAsync(model.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError("Service registering failed. " + ex.Message);
                return (operation: OperationResult.Failed(ex), null, null);
            }
        }

        public Task<OperationResult> SaveJobTemplatesAsync(Guid id, IEnumerable<ServiceJobTemplate> serviceJobTemplates)
        {
            return _store.SaveJobTemplatesAsync(id, serviceJobTemplates);
        }

        /// <summary>
        /// Both this and EnabledAsync go through one store call; only the flag passed differs.
        /// </summary>
        public Task<OperationResult> DisabledAsync(Guid id)
        {
            return _store.UpdateDisabledAsync(id, true);
        }

        public Task<OperationResult> EnabledAsync(Guid id)
        {
            return _store.UpdateDisabledAsync(id, false);
        }

        public Task<OperationResult> ReportOnlineAsync(Guid id)
        {
            return _store.ReportOnlineAsync(id);
        }
    }


}
