/*
 * Models a workflow as a graph of tasks joined by state-conditioned links. It also holds a shared
 * options dictionary. Links say which task follows which, and on what final state of the source.
 * The start task is either chosen by id or inferred from the link shape. The next-task and
 * source/target queries read Links on each call. Dispose empties the three collections but does
 * not dispose the tasks.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRINIX.Workflow
{
    public class WfContext : IContext, IDisposable
    {
        public List<ITask> Tasks { get; set; } = new List<ITask>();
        public List<WfLink> Links { get; set; } = new List<WfLink>();
        public ITask Start { get; set; }

        public IDictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
        private bool disposedValue;

        /// <summary>
        /// An unknown non-empty id leaves Start null; so does an ambiguous default.
        /// </summary>
        public virtual async Task SetStartTaskAsync(Guid taskId)
        {
            if (taskId == Guid.Empty)
            {
                Start = await GetDefaultStartAsync();
            }
            else
            {
                Start = Tasks.Where(t => t.Id == taskId).FirstOrDefault();
            }
        }

        private async Task<ITask> GetDefaultStartAsync()
        {
            await Task.Yield();
            // A lone task is the start even with no links at all.
            if (Tasks.Count == 1)
            {
                return Tasks[0];
            }

            // A start candidate has outgoing links but no incoming ones. For links A→B and B→C,
            // sources are {A,B} and targets are {B,C}, so A is chosen. Zero or several candidates
            // give null, so a cycle or two independent chains have no default start.
            List<Guid> sourceIds = Links.Select(l => l.TaskId).ToList();
            List<Guid> targetIds = Links.Select(l => l.NextTaskId).ToList();
            var starts = Tasks.Where(t => sourceIds.Contains(t.Id) && !targetIds.Contains(t.Id));
            List<ITask> startTasks = starts.ToList();
            if (startTasks.Count == 0)
            {
                return null;
            }
            if (startTasks.Count == 1)
            {
                return Tasks.Where(t => t.Id == startTasks[0].Id).FirstOrDefault();
            }
            return null;
        }

        public virtual async Task<List<ITask>> GetNextTasksAsync(ITask sender)
        {
            await Task.Yield();
            // Only links whose State equals the sender's current state are followed. A Failed
            // sender ignores Succeeded links. A link to an id missing from Tasks yields a null
            // entry.
            var nextTasks = Links.Where(l => l.TaskId == sender.Id && l.State == sender.State)
                .Select(l =>
                {
                    return Tasks.Where(t => t.Id == l.NextTaskId).FirstOrDefault();
                }).ToList();
            return nextTasks;
        }

        public virtual async Task<IDictionary<Guid, TaskState>> GetTargetTaskIdsAsync(Guid current)
        {
            await Task.Yield();
            // When several links join the same pair under different states, DistinctBy keeps the
            // first in Links order. So A→B on Succeeded then Failed maps B to Succeeded only.
            var dict = Links.Where(l => l.TaskId == current)
                .Select(l => new KeyValuePair<Guid, TaskState>(l.NextTaskId, l.State))
                .DistinctBy(l => l.Key).ToDictionary(l => l.Key, l => l.Value);
            return dict;
        }


        public virtual async Task<IDictionary<Guid, TaskState>> GetSourceTaskIdsAsync(Guid current)
        {
            await Task.Yield();
            // This mirrors GetTargetTaskIdsAsync with the direction reversed, keyed by source task
            // id.
            var dict = Links.Where(l => l.NextTaskId == current)
                .Select(l => new KeyValuePair<Guid, TaskState>(l.TaskId, l.State))
                .DistinctBy(l => l.Key).ToDictionary(l => l.Key, l => l.Value);
            return dict;
        }

        /// <summary>
        /// Completes without awaiting and returns OperationResult.Success for any set of tasks and
        /// links.
        /// </summary>
        public async Task<OperationResult> VerifyAsync()
        {
            List<string> loops = new List<string>();
            var groupLinks = Links.GroupBy(l => l.TaskId);
            foreach (var link in groupLinks)
            {
                var startTask = Tasks.FirstOrDefault(t => t.Id == link.Key);
                var repeats = link
                    .GroupBy(l => l.NextTaskId)
                    .Where(group => group.Count() > 1);

                foreach (var repeat in repeats)
                {
                    var endTask = Tasks.FirstOrDefault(t => t.Id == repeat.Key);
                    loops.Add($"From {startTask?.Description ?? link.Key.ToString()} to {endTask?.Description ?? repeat.Key.ToString()}");
                }
            }
            return OperationResult.Success;
        }

        /// <summary>
        /// Default hook for subclasses; accepts every task.
        /// </summary>
        public virtual Task<OperationResult> StateVerifyAsync(ITask task)
        {
            return Task.FromResult(OperationResult.Success);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The finalizer path only sets the flag, because the collections are managed
                // objects.
                if (disposing)
                {
                    Tasks?.Clear();
                    Links?.Clear();
                    Options?.Clear();
                }
                disposedValue = true;
            }
        }
        ~WfContext()
        {
            // 请勿更改此代码。将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: false);
        }
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
