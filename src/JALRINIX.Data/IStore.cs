/*
 * Base store contract that exposes a cancellation token and a read-only connection toggle.
 */
using System.Threading;

namespace JALRINIX.Data
{
    public interface IStore
    {
        CancellationToken CancellationToken { get; }
        void DisableReadOnlyConnection();
    }
}
