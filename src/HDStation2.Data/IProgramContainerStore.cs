/*
 * A second store of MasterClip by int key; MasterClipStore implements both interfaces.
 */
using JALRINIX.Data;

namespace HDStation2.Data
{
    public interface IProgramContainerStore : IStore<MasterClip, int>
    {
    }
}
