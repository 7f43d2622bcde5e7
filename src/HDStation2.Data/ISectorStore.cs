/*
 * Store of Sector entities by int key, adding nothing to IStore.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface ISectorStore : IStore<Sector, int>
    {
    }
}
