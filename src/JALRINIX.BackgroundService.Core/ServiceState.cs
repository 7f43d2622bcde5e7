namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Defines the valid values for the current state of a service.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// The default value of the Status property is Empty.
        /// </summary>
        Empty = 0,
        /// <summary>
        /// The service is starting.
        /// </summary>
        Starting = 1,
        /// <summary>
        /// The service is running.
        /// </summary>
        Running = 2,
        /// <summary>
        /// The service is suspending.
        /// </summary>
        Suspending = 3,
        /// <summary>
        /// The service is suspended.
        /// </summary>
        Suspended = 4,
        /// <summary>
        /// The service is resuming.
        /// </summary>
        Resuming = 5,
        /// <summary>
        /// The service is stopping.
        /// </summary>
        Stopping = 6,
        /// <summary>
        /// The service has stopped.
        /// </summary>
        Stopped = 7,
        /// <summary>
        /// The service has unexpectedly terminated.
        /// </summary>
        StoppedUnexpectedly = 8,
        /// <summary>
        /// The service is about to restart.
        /// </summary>
        RestartPending = 9,
        /// <summary>
        /// The service is restarting.
        /// </summary>
        Restarting = 10,
        /// <summary>
        /// The service (a bridge) is connected to its peer.
        /// </summary>
        Connected = 11
    }
}
