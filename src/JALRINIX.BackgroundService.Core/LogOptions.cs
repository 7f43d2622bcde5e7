using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Settings of a log writer: the levels it writes.
    /// </summary>
    public class LogOptions
    {
        /// <summary>
        /// Empty by default, so no level is listed until configured.
        /// </summary>
        public List<LogLevel> Levels { get; set; } = new List<LogLevel>();
    }
}
