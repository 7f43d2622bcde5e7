/*
 * Store of MasterClip entities by int key, adding no members to IStore.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface IMasterClipStore : IStore<MasterClip, int>
    {
    }
}
