using System;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// A SignalR hub that this host's hub is bridged with.
    /// </summary>
    public class SignalRBridgeOptions
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The address of the bridged hub.
        /// </summary>
        public string Endpoint { get; set; }
    }
}
