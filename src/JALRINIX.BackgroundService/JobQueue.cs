/*
 * Extension methods that reorder a job in a queue only when the queue implements
 * IPrioritizedJobQueue<TJob, Guid>; any other queue gets a failed "Not supported yet" result. The
 * id is cast through object to Guid, so at runtime TId must be Guid or the cast throws
 * InvalidCastException.
 */
using Microsoft.Extensions.Options;
using System;

namespace JALRINIX.BackgroundService
{
    public static class JobQueue
    {
        public static OperationResult MoveToTop<TJob, TId>(this IJobQueue<TJob> queue, TId id)
        {
            return queue is IPrioritizedJobQueue<TJob, Guid> prioritizedQueue ? prioritizedQueue.MoveToTop((Guid)(object)id) : OperationResult.Failed(message: "Not supported yet");
        }


        public static OperationResult MoveUp<TJob, TId>(this IJobQueue<TJob> queue, TId id)
        {
            return queue is IPrioritizedJobQueue<TJob, Guid> prioritizedQueue ? prioritizedQueue.MoveUp((Guid)(object)id) : OperationResult.Failed(message: "Not supported yet");
        }

        public static OperationResult MoveTo<TJob, TId>(this IJobQueue<TJob> queue, TId id, int index)
        {
            // The index is passed through unchanged; range checking is left to the prioritized
            // queue.
            return queue is IPrioritizedJobQueue<TJob, Guid> prioritizedQueue ? prioritizedQueue.MoveTo((Guid)(object)id, index) : OperationResult.Failed(message: "Not supported yet");
        }
    }
}
