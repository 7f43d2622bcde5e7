/*
 * Carries a settable list of logging levels as configuration.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace JALRINIX.Workflow
{
    public class LoggerConfigs
    {
        public List<LogLevel> Levels { get; set; }
    }
}
