/*
 * Story store adding a lookup of the story tied to a clip.
 */
using System;
using System.Threading.Tasks;
using JALRINIX.Data;

namespace HDStation2.Data
{
    public class StoryStore : StoreBase<Story, long>, IStoryStore
    {
        public StoryStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public Task<Story> FindByClipIdAsync(long idClip)
        {
            // Matches on MediaId, the clip id a story is tied to.
            return FindAsync(s => s.MediaId == idClip);
        }
    }
}
