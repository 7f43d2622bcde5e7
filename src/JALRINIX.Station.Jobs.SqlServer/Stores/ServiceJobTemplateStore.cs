/*
 * Store for ServiceJobTemplate link entities, keyed by Guid, that relies entirely on StoreBase for
 * its operations.
 */
using JALRINIX.Data;
using System;

namespace JALRINIX.Station.Jobs.Stores
{
    public class ServiceJobTemplateStore : StoreBase<ServiceJobTemplate, Guid>, IServiceJobTemplateStore
    {
        public ServiceJobTemplateStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }
    }
}
