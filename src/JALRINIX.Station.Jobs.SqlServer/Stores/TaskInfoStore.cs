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

            using (var tran = DbContext.Database.BeginTransaction())
            {
                string[] tasks = taskInfos.Select(t => t.FullName).ToArray();
                DbContext.AddRange(taskInfos.Where(t => !DbContext.Set<TaskInfo>().Where(t1 => tasks.Contains(t1.FullName)).Select(t1 => t1.FullName).Contains(t.FullName)));
                await DbContext.SaveChangesAsync(CancellationToken);
                tran.Commit();
            }

        }
    }
}
