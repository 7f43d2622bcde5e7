/*
 * Keeps one queue per job type id and creates it on first request from the container. A new queue
 * gets its name and type id, and its events are wired so that each enqueue, dequeue and, for
 * prioritized queues, reorder is reported through IServiceClient with the
 * BackgroundServiceManager's id. Get and UpdateName look up existing queues without creating one.
 */
using JALRINIX.BackgroundService.Server;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JALRINIX.BackgroundService
{
    public class JobQueuePool<TQueue, TJob> where TQueue : IJobQueue<TJob>
    {
        private readonly IServiceProvider _serviceProvider;
        private ConcurrentDictionary<Guid, TQueue> _queues = new ConcurrentDictionary<Guid, TQueue>();

        public JobQueuePool(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TQueue GetOrCreate(Guid typeId, string name)
        {
            // Fast path: an existing non-null queue is returned without building anything.
            if (_queues.ContainsKey(typeId))
            {
                TQueue queue = _queues[typeId];
                if (queue != null)
                {
                    return queue;
                }
            }
            if (!_queues.ContainsKey(typeId))
            {
                var queue = _serviceProvider.GetRequiredService<TQueue>();
                queue.Name = name;
                queue.JobTypeId = typeId;

                // Both services are resolved once here and captured by the handlers below, which
                // start the report calls without awaiting them.
                var serviceClient = _serviceProvider.GetService<IServiceClient>();
                var manager = _serviceProvider.GetService<BackgroundServiceManager>();
                queue.OnQueued += (object sender, JobQueueEventArgs e) =>
                {
                    // Sends the description when present and falls back to the job name when it is
                    // null.
                    serviceClient.JobQueuedAsync(manager.Id, typeId, name, e.JobId, e.JobDescription ?? e.JobName, e.Priority);
                };
                queue.OnDequeued += (object sender, JobQueueEventArgs e) =>
                {
                    serviceClient.JobDequeuedAsync(manager.Id, typeId, e.JobId);
                };

                if (queue is IPrioritizedJobQueue<TJob, Guid> prioritizedQueue)
                {
                    prioritizedQueue.OnChanged += (object sender, JobQueueEventArgs e) =>
                    {
                        serviceClient.JobQueueChangedAsync(manager.Id, typeId, e.JobId);
                    };

                }

                // GetOrAdd keeps whichever queue was stored first, so concurrent callers for the
                // same id get one instance.
                return _queues.GetOrAdd(typeId, queue);
            }
            // Reached only when the id is present but mapped to a null queue.
            throw new Exception($"TypeId {typeId} already registered with queue type {_queues[typeId].GetType().Name}");
        }

        public ICollection<TQueue> GetQueues()
        {
            // ConcurrentDictionary.Values returns a snapshot, so queues added later are not in it.
            return _queues.Values;
        }

        public TQueue Get(Guid typeId)
        {
            if (!_queues.ContainsKey(typeId))
            {
                // For a reference-type queue this returns null, which callers must check.
                return default;
            }
            return _queues[typeId];
        }

        public void UpdateName(Guid typeId, string name)
        {
            // Unknown type ids are ignored, so renaming never creates a queue.
            if (_queues.ContainsKey(typeId))
            {
                var queue = _queues[typeId];
                queue.Name = name;
            }
        }
    }
}
