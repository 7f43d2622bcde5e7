/*
 * Clip file store over the Station2 context, adding a file-type lookup and a batched save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;

namespace HDStation2.Data
{
    public class InfortapeFileStore : StoreBase<InfortapeFile, long>, IInfortapeFileStore
    {
        public InfortapeFileStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public Task<InfortapeFileType> FindTypeAsync(int id)
        {
            // Gives null when no file type has the id.
            return DbContext.Set<InfortapeFileType>().FirstOrDefaultAsync(t => t.Id == id, CancellationToken);
        }

        public async Task UpdateRangeAsync(IEnumerable<InfortapeFile> files)
        {
            // UpdateRange marks files with a set key as modified and the others as added; one save
            // then writes them all.
            DbContext.UpdateRange(files);
            await DbContext.SaveChangesAsync(CancellationToken);
        }
    }
}
