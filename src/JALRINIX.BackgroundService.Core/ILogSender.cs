using System;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Who writes a log line.
    /// </summary>
    public interface ILogSender
    {
        /// <summary>
        /// Tasks, services and the service manager all log as senders.
        /// </summary>
        Guid Id { get; }
        string Description { get; }
    }
}
