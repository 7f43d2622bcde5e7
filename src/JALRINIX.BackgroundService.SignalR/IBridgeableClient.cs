using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// What the <see cref="LogHub"/> sends to its clients, bridges among them.
    /// </summary>
    public interface IBridgeableClient : IServiceClient
    {
        /// <summary>
        /// These are hub-to-client calls added to IServiceClient for service and bridge connection
        /// changes.
        /// </summary>
        Task ServiceDisconnectedAsync(Guid id, string name);
        Task BridgeConnectedAsync(Guid id, string name);
        Task BridgeDisconnectedAsync(Guid id, string name);
    }
}
