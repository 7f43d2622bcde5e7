/*
 * One directed edge from TaskId to NextTaskId, taken when the source task ends in State, which is
 * Succeeded unless set.
 */
using System;

namespace JALRINIX.Workflow
{
    public class WfLink
    {
        public Guid TaskId { get; set; }
        public Guid NextTaskId { get; set; }
        public TaskState State { get; set; } = TaskState.Succeeded;

        public WfLink() { }
        /// <summary>
        /// Copies only the ids, so links built this way keep the Succeeded condition.
        /// </summary>
        public WfLink(ITask task, ITask next)
        {
            TaskId = task.Id;
            NextTaskId = next.Id;
        }
    }
}
