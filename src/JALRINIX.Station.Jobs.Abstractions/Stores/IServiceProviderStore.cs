/*
 * Defines ServiceProvider storage plus a Guid-keyed delete against service-template links.
 */
using JALRINIX.Data;
using System;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IServiceProviderStore : IStore<ServiceProvider, Guid>
    {
        Task<OperationResult> DeleteServiceInServiceJobTemplateAsync(Guid id);
    }
}
