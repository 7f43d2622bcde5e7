/*
 * In-memory FIFO job queue that makes consumers wait until an item exists. Queue adds a job and
 * releases the semaphore once, and DequeueAsync waits on the semaphore and then takes exactly one
 * job, so the semaphore count tracks how many queued jobs are not yet taken. Capacity is fixed at
 * 10000, because SetSize leaves it unchanged, and GetJobs always throws NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace JALRINIX.BackgroundService
{
    public class JobEventQueue<TJob> : IJobQueue<TJob>, IJobQueue
    {
        private ConcurrentQueue<TJob> _jobs = new ConcurrentQueue<TJob>();
        private SemaphoreSlim _signal = new SemaphoreSlim(0);

        /// <summary>
        /// 队列大小
        /// </summary>
        private int _size = 10000;

        /// <summary>
        /// 队列大小 
        /// </summary>
        public int Size => _size;
        public bool IsFull => _jobs.Count >= Size;

        public int Count => _jobs.Count;

        public Guid JobTypeId { get; set; }

        public Priority Priority { get; set; }

        public string Name { get; set; }

        public event EventHandler<JobQueueEventArgs> OnQueued;
        public event EventHandler<JobQueueEventArgs> OnDequeued;

        public async Task<TJob> DequeueAsync(CancellationToken cancellationToken)
        {
            TJob job;
            // Waits until a Queue call has released a slot; if the token is cancelled first,
            // OperationCanceledException is thrown and no job is removed.
            await _signal.WaitAsync(cancellationToken);
            _jobs.TryDequeue(out job);
            return job;
        }

        public IEnumerable<TJob> GetJobs()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 添加任务
        /// </summary>
        /// <param name="job"></param> 
        public void Queue(TJob job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            // With 10000 jobs already held, the next call throws instead of enqueuing.
            if (_jobs.Count < Size)
            {
                _jobs.Enqueue(job);

                _signal.Release();
            }
            else
            {
                throw new System.Exception($"Queue is full. Size: {Size}");
            }
        }

        public void SetSize(int size)
        {
        }
    }
}
