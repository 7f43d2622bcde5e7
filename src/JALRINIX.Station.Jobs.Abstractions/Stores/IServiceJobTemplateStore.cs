/*
 * Declares the store of service job templates keyed by Guid, adding nothing to IStore.
 */
using JALRINIX.Data;
using System;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IServiceJobTemplateStore : IStore<ServiceJobTemplate, Guid>
    {
    }
}
