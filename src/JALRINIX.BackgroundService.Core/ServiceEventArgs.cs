using System;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// An event of a service, with the service's state when it happened.
    /// </summary>
    public class ServiceEventArgs : ServiceEventArgsModel
    {
        /// <summary>
        /// Identifies the service, while EventName and Message come from the base model.
        /// </summary>
        public Guid ServiceId { get; set; }
        public ServiceState State { get; set; }
        public ServiceStatus Status { get; set; }
    }
}
