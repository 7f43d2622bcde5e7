/*
 * Keeps SyncData rows through the EF Core context of StoreBase and claims batches of them for
 * handling. HandleRegisteringAsync reloads the given requests by Id and keeps the ones that may be
 * taken now. It then marks them Registed with the current time and one more try, and saves them in
 * a single call. UpdateRangeAsync later writes whole entities back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HDStation2.Data;
using JALRINIX.Data;
using JALRINIX.Station.Sync.Data;
using Microsoft.EntityFrameworkCore;

namespace JALRINIX.Station.Sync
{
    public class SyncDataStore : StoreBase<SyncData, Guid>, ISyncDataStore
    {
        public SyncDataStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public async Task<IEnumerable<SyncData>> HandleRegisteringAsync(IEnumerable<SyncData> syncDatas, int timeOutMinutes, int timeWaitSeconds)
        {
            var ids = syncDatas.Select(s => s.Id).ToArray();
            var now = DateTimeOffset.Now;
            var requested = now.AddMinutes(-timeOutMinutes);
            var waited = now.AddSeconds(-timeWaitSeconds);
            // Only the Id of each given item counts; every other value is read from the database.
            // Example: with 720 minutes and 120 seconds at 12:00, a Registed row stamped 11:57 is
            // taken but one stamped 11:59 is not, and nothing requested before 00:00 is taken. A
            // null SyncTime or TriedCount fails its comparison, so such Registed or Error rows are
            // not retaken.
            var handled = await DbContext.Set<SyncData>()
                .Where(s => ids.Contains(s.Id) && s.RequestTime > requested
                    && (s.SyncStatus == SyncStatus.ReadyToSync
                        || (s.SyncStatus == SyncStatus.Registed && s.SyncTime < waited)
                        || (s.SyncStatus == SyncStatus.Error && s.TriedCount < 4)))
                .ToListAsync(CancellationToken);
            foreach (var syncData in handled)
            {
                syncData.SyncStatus = SyncStatus.Registed;
                syncData.SyncTime = now;
                // A null count counts as 0, so a first take gives 1. An Error row at 3 goes to 4
                // and is not taken again.
                syncData.TriedCount = (syncData.TriedCount ?? 0) + 1;
            }
            await DbContext.SaveChangesAsync(CancellationToken);
            return handled;
        }

        public async Task UpdateRangeAsync(IEnumerable<SyncData> syncDatas)
        {
            DbContext.UpdateRange(syncDatas);
            await DbContext.SaveChangesAsync(CancellationToken);
        }
    }
}
