/*
 * Event data that carries the task raising a workflow event and its context.
 */
using System;

namespace JALRINIX.Workflow
{
    public class WorkflowEventArgs : EventArgs
    {
        public ITask TaskSender { get; set; }

        public IContext Context { get; set; }
    }
}
