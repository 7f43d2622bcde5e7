/*
 * Store of Nas entities by int key, adding no members to IStore.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface INasStore : IStore<Nas, int>
    {
    }
}
