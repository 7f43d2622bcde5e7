/*
 * Store for ServiceProvider entities that adds one bulk delete of ServiceJobTemplate links. It
 * reports success or failure as an OperationResult rather than throwing.
 */
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public class ServiceProviderStore : StoreBase<ServiceProvider, Guid>, IServiceProviderStore
    {

        public ServiceProviderStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public async Task<OperationResult> DeleteServiceInServiceJobTemplateAsync(Guid id)
        {
            try
            {
                // Selects every link whose ServiceId equals id. When none match, the save has
                // nothing to write and the call still returns Success.
                var checkedServiceJobTemplates = DbContext.Set<ServiceJobTemplate>().Where(m => m.ServiceId == id);
                DbContext.RemoveRange(checkedServiceJobTemplates);
                await DbContext.SaveChangesAsync(CancellationToken);
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
    }
}
