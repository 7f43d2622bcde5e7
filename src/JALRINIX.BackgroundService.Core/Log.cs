using System;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// A log line on its way to a writer.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// A DateTime, unlike the DateTimeOffset values used elsewhere.
        /// </summary>
        public DateTime LogTime { get; set; }
        /// <summary>
        /// Information, the same default as ILogManager.Logging.
        /// </summary>
        public LogLevel Level { get; set; } = LogLevel.Information;
        public string Message { get; set; }
        public ILogSender Sender { get; set; }
        public string Channel { get; set; }
    }
}
