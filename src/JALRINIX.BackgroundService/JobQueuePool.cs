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
        private ConcurrentDictionary<Guid, TQueue> _objects = new ConcurrentDictionary<Guid, TQueue>();

        public JobQueuePool(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TQueue GetOrCreate(Guid typeId, string name)
        {
            if (_objects.ContainsKey(typeId))
            {
                TQueue obj = _objects[typeId];
                if (obj != null)
                {
                    return obj;
                }
            }
            if (!_objects.ContainsKey(typeId))
            {
                var q = _serviceProvider.GetRequiredService<TQueue>();
                q.Name = name;
                q.JobTypeId = typeId;

                var sc = _serviceProvider.GetService<IServiceClient>();
                var svc = _serviceProvider.GetService<BackgroundServiceManager>();
                q.OnQueued += (object sender, JobQueueEventArgs e) =>
                {
                    sc.JobQueuedAsync(svc.Id, typeId, name, e.JobId, e.JobDescription ?? e.JobName, e.Priority);
                };
                q.OnDequeued += (object sender, JobQueueEventArgs e) =>
                {
                    sc.JobDequeuedAsync(svc.Id, typeId, e.JobId);
                };

                if (q is IPrioritizedJobQueue<TJob, Guid> pQueue)
                {
                    pQueue.OnChanged += (object sender, JobQueueEventArgs e) =>
                    {
                        sc.JobQueueChangedAsync(svc.Id, typeId, e.JobId);
                    };

                }

                return _objects.GetOrAdd(typeId, q);
            }
            throw new Exception($"TypeId {typeId} already registered with queue type {_objects[typeId].GetType().Name}");
        }

        public ICollection<TQueue> GetQueues()
        {
            return _objects.Values;
        }

        public TQueue Get(Guid typeId)
        {
            if (!_objects.ContainsKey(typeId))
            {
                return default;
            }
            return _objects[typeId];
        }

        public void UpdateName(Guid typeId, string name)
        {
            if (_objects.ContainsKey(typeId))
            {
                var queue = _objects[typeId];
                queue.Name = name;
            }
        }
    }
}
