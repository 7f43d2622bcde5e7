/*
 * Store of stories by long id, with a lookup by clip id.
 */
using System.Threading.Tasks;
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface IStoryStore : IStore<Story, long>
    {
        Task<Story> FindByClipIdAsync(long idClip);
    }
}
