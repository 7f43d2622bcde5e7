/*
 * Store for Guid-keyed JobType entities, with no behaviour beyond what StoreBase provides.
 */
using JALRINIX.Data;
using System;

namespace JALRINIX.Station.Jobs.Stores
{
    public class JobTypeStore : StoreBase<JobType, Guid>, IJobTypeStore
    {
        public JobTypeStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }
    }
}
