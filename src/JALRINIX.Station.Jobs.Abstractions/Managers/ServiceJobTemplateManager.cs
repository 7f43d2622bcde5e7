/*
 * Exposes the base manager operations for service/job-template links, backed by the
 * service-job-template store; it adds no behavior of its own.
 */
using JALRINIX.Station.Jobs.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALRINIX.Station.Jobs
{
    public class ServiceJobTemplateManager : ManagerBase<ServiceJobTemplate, System.Guid>
    {
        IServiceJobTemplateStore _store;
        ILogger _logger;
        public ServiceJobTemplateManager(System.IServiceProvider serviceProvider,
            IServiceJobTemplateStore store, ILogger<ServiceJobTemplateManager> logger) : base(serviceProvider, store)
        {
            _store = store;
            _logger = logger;
        }
    }
}
