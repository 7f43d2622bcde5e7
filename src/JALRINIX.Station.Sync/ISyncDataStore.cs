using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRINIX.Data;
using JALRINIX.Station.Sync.Data;

namespace JALRINIX.Station.Sync
{
    public interface ISyncDataStore : IStore<SyncData, Guid>
    {
        /// <summary>
        /// Registers the sync requests that may be handled now (ready, registered too long ago, or failed fewer than
        /// 4 times, requested within the time-out) and returns them.
        /// </summary>
        Task<IEnumerable<SyncData>> HandleRegisteringAsync(IEnumerable<SyncData> syncDatas, int timeOutMinutes, int timeWaitSeconds);

        /// <summary>
        /// Saves the given requests, replacing all of their stored columns.
        /// </summary>
        Task UpdateRangeAsync(IEnumerable<SyncData> syncDatas);
    }
}
