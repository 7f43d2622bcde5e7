/*
 * Store for TaskInfo entries, whose AddRangeAsync inserts only the tasks not yet stored, matching
 * them by FullName.
 */
using JALRINIX.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public class TaskInfoStore : StoreBase<TaskInfo, Guid>, ITaskInfoStore
    {
        public TaskInfoStore(BackgroundServiceDbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public async Task AddRangeAsync(IEnumerable<TaskInfo> taskInfos)
        {

            using (var transaction = DbContext.Database.BeginTransaction())
            {
                string[] tasks = taskInfos.Select(t => t.FullName).ToArray();
                // Adds only incoming tasks whose FullName is not already stored, so with X stored
                // and X and Y incoming, only Y is added. Two incoming items that share a new
                // FullName are both added. Exceptions are not caught here and reach the caller.
                DbContext.AddRange(taskInfos.Where(t => !DbContext.Set<TaskInfo>().Where(stored => tasks.Contains(stored.FullName)).Select(stored => stored.FullName).Contains(t.FullName)));
                await DbContext.SaveChangesAsync(CancellationToken);
                transaction.Commit();
            }

        }
    }
}
