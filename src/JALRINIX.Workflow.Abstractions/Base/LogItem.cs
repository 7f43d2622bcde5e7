/*
 * A single log entry, whose time is taken when the object is built and whose level is Information
 * unless set.
 */
using Microsoft.Extensions.Logging;
using System;

namespace JALRINIX.Workflow
{
    public class LogItem
    {
        public DateTimeOffset LogTime { get; set; } = DateTimeOffset.Now;
        public LogLevel Level { get; set; } = LogLevel.Information;
        public string Message { get; set; }
        public TaskState State { get; set; }
    }
}
