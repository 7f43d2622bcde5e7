/*
 * Declares the store of job types keyed by Guid, adding nothing to IStore.
 */
using JALRINIX.Data;
using System;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface IJobTypeStore : IStore<JobType, Guid>
    {
    }
}
