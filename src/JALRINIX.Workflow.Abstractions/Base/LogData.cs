/*
 * Holds one node of a tree of task logs: a task's id, name and state, the log items written for
 * it, and child nodes for nested tasks.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace JALRINIX.Workflow
{
    public class LogData
    {
        public Guid TaskId { get; set; }
        public string TaskName { get; set; }
        public TaskState TaskState { get; set; }
        public List<LogData> Childs { get; set; }
        public List<LogItem> Logs { get; set; }
    }
}
