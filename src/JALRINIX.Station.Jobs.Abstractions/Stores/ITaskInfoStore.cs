/*
 * Adds batch insertion of TaskInfo records to the generic Guid-keyed store.
 */
using JALRINIX.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public interface ITaskInfoStore : IStore<TaskInfo, Guid>
    {
        Task AddRangeAsync(IEnumerable<TaskInfo> taskInfos);
    }
}
