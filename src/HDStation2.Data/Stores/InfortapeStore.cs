/*
 * Clip store: the default query loads each clip's programme with its channel and group, while the
 * censored-info query skips those includes and change tracking.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;

namespace HDStation2.Data
{
    public class InfortapeStore : StoreBase<Infortape, long>, IInfortapeStore
    {
        public InfortapeStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public override IQueryable<Infortape> Query()
        {
            // MasterClip is included twice because each ThenInclude continues from the Include
            // just before it.
            return base.Query().Include(i => i.MasterClip).ThenInclude(m => m.Sector).Include(i => i.MasterClip).ThenInclude(m => m.ClipType);
        }

        public IQueryable<Infortape> QueryIncludeCensoredInfo()
        {
            return base.Query().AsNoTracking();
        }

        public Task<string> GetExtendedPropertiesAsSerialized(long id, string queryString)
        {
            // Braces are doubled so the {0} that replaces @id is the only placeholder, filled with
            // id as a parameter; a scalar SqlQueryRaw reads the column named Value.
            var sql = "select (" + queryString.Replace("{", "{{").Replace("}", "}}").Replace("@id", "{0}") + ") as [Value]";
            return DbContext.Database.SqlQueryRaw<string>(sql, id)
                .FirstOrDefaultAsync(CancellationToken);
        }

        public async Task AddLogsAsync(params InfortapeLog[] logs)
        {
            DbContext.AddRange(logs);
            await DbContext.SaveChangesAsync(CancellationToken);
        }
    }
}
