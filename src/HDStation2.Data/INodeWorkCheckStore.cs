/*
 * Store of NodeWorkCheck entities by long key, adding nothing to IStore.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface INodeWorkCheckStore : IStore<NodeWorkCheck, long>
    {
    }
}
