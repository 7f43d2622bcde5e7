/*
 * Handles a collected diagnostics snapshot asynchronously and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public interface ISystemUsageCollectionHandler
    {
        Task CollectedAsync(DiagnosticsInfo diagnostics, CancellationToken cancellationToken);
    }
}
