/*
 * Store of ClipType entities by int key, adding no members to IStore.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface IClipTypeStore : IStore<ClipType, int>
    {
    }
}
