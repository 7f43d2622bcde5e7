/*
 * Manages service providers through the base manager, adding a text-filtered query and a
 * pass-through store call that deletes service/job-template links by id.
 */
using JALRINIX.Station.Jobs.Models;
using JALRINIX.Station.Jobs.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs
{
    public partial class ServiceProviderManager : ManagerBase<ServiceProvider, Guid>
    {
        IJobTemplateStore _jobTemplateStore;
        IServiceProviderStore _store;
        ILogger _logger;

        public ServiceProviderManager(IServiceProvider serviceProvider, IServiceProviderStore store, ILogger<ServiceProviderManager> logger)
            : base(serviceProvider, store)
        {
            _store = store;
            _logger = logger;
        }

        /// <summary>
        /// The includeDisabled argument is not used here. Providers are filtered only by filterText
        /// on Name or Description, and a null or empty filter returns all of them.
        /// </summary>
        public override async Task<IQueryable<ServiceProvider>> QueryAsync(string filterText = null, bool includeDisabled = false)
        {
            await Task.CompletedTask;
            return Store.Query()
                .Where(t => string.IsNullOrEmpty(filterText) ||
                t.Name.Contains(filterText) ||
                t.Description.Contains(filterText));
        }

        /// <summary>
        /// Delegates entirely to the provider store, returning its OperationResult.
        /// </summary>
        public Task<OperationResult> DeleteServiceInServiceJobTemplateAsync(Guid id)
        {
            return _store.DeleteServiceInServiceJobTemplateAsync(id);
        }
    }
}
