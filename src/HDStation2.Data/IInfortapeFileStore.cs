/*
 * Store of clip files by long id, adding a file-type lookup and a batch update.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface IInfortapeFileStore : IStore<InfortapeFile, long>
    {
        Task<InfortapeFileType> FindTypeAsync(int id);

        Task UpdateRangeAsync(IEnumerable<InfortapeFile> files);
    }
}
