/*
 * Two bounded in-memory job queues that let producers call Queue while consumers await
 * DequeueAsync. In both, a SemaphoreSlim starting at zero is released once per accepted job, so
 * DequeueAsync waits until a job is available or the token is cancelled. Queue rejects null jobs,
 * a full queue, and Job instances whose Priority is below the queue's Priority. PendingJobQueue
 * keeps first-in first-out order in a ConcurrentQueue, while PrioritizedJobQueue keeps a locked
 * List, hands out the highest Priority and then oldest CreatedDate, and reorders jobs by rewriting
 * those two fields. Exceptions thrown by event handlers are swallowed.
 */
namespace JALRINIX.BackgroundService
{
    using JALRINIX;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// First-in first-out queue over any TJob; event data is read through GetValueOrDefault keys,
    /// so items need not be Job instances.
    /// </summary>
    public class PendingJobQueue<TJob> : IJobQueue<TJob>
    {
        public Guid JobTypeId { get; set; }
        public string Name { get; set; }
        private ConcurrentQueue<TJob> _jobs = new ConcurrentQueue<TJob>();
        /// <summary>
        /// Counts accepted jobs not yet taken; it starts at zero so the first DequeueAsync waits.
        /// </summary>
        private SemaphoreSlim _signal = new SemaphoreSlim(0);
        /// <summary>
        /// Default capacity; SetSize changes it within 1 to 50.
        /// </summary>
        private int _size = 10;
        public event EventHandler<JobQueueEventArgs> OnQueued;
        public event EventHandler<JobQueueEventArgs> OnDequeued;
        public int Size { get { return _size; } }
        public bool IsFull { get { return _jobs.Count >= Size; } }
        public int Count { get { return _jobs.Count; } }
        /// <summary>
        /// Minimum Priority a Job must have to be accepted.
        /// </summary>
        public Priority Priority { get; set; }

        /// <summary>
        /// DequeueAsync
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TJob> DequeueAsync(CancellationToken cancellationToken)
        {
            // Cancellation throws OperationCanceledException here and leaves the queue unchanged.
            // Each Release follows an Enqueue, so a waiter that gets through normally finds a job;
            // if not, job stays default and no event is raised.
            await _signal.WaitAsync(cancellationToken);
            _jobs.TryDequeue(out var job);

            if (job != null)
            {
                TriggerDequeued(job);
            }

            return job;
        }

        /// <summary>
        /// Queue
        /// </summary>
        /// <param name="job"></param>
        public void Queue(TJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            if (this._jobs.Count < this.Size)
            {
                // Only items that are Station.Jobs.Job are checked against the minimum Priority;
                // other types skip the check.
                var model = job as Station.Jobs.Job;
                if (model != null && model.Priority < this.Priority)
                {
                    throw new System.Exception($"Queue required Priority {this.Priority.DisplayValue()} or higher");
                }


                // Enqueue comes before Release so the consumer woken by the signal finds the job;
                // the event fires in between and cannot stop the release because its errors are
                // swallowed.
                this._jobs.Enqueue(job);
                TriggerQueued(job);
                _signal.Release();
            }
            else
            {
                // A full queue throws instead of waiting, so producers must check IsFull or handle
                // the exception.
                throw new System.Exception($"Queue is full. Size: {Size}");
            }
        }

        /// <summary>
        /// SetSize
        /// </summary>
        /// <param name="size"></param>
        public void SetSize(int size)
        {
            if (size > 0)
            {
                // Non-positive sizes are ignored and larger ones capped at 50: SetSize(80) gives
                // 50, SetSize(0) keeps the current size. Shrinking below Count drops no jobs;
                // Queue just rejects until the count falls below the new size.
                _size = Math.Min(size, 50);
            }
        }

        /// <summary>
        /// Reads Id, Name and Description through GetValueOrDefault; an item with no Id raises no
        /// event, and any handler exception is swallowed so Queue continues.
        /// </summary>
        private void TriggerQueued(TJob job)
        {
            try
            {
                var handler = OnQueued;
                if (handler != null && job != null)
                {
                    var id = job.GetValueOrDefault("Id");
                    if (id != null)
                    {
                        handler(this, new JobQueueEventArgs
                        {
                            JobId = id.ToString(),
                            JobName = job.GetValueOrDefault("Name")?.ToString(),
                            JobDescription = job.GetValueOrDefault("Description")?.ToString()
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as TriggerQueued but for OnDequeued; it runs after the job has left the queue.
        /// </summary>
        private void TriggerDequeued(TJob job)
        {
            try
            {
                var handler = OnDequeued;
                if (handler != null && job != null)
                {
                    var id = job.GetValueOrDefault("Id");
                    if (id != null)
                    {
                        handler(this, new JobQueueEventArgs
                        {
                            JobId = id.ToString(),
                            JobName = job.GetValueOrDefault("Name")?.ToString(),
                            JobDescription = job.GetValueOrDefault("Description")?.ToString()
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a snapshot array in dequeue order; later changes to the queue do not affect it.
        /// </summary>
        public IEnumerable<TJob> GetJobs()
        {
            return _jobs.ToArray();
        }
    }

    /// <summary>
    /// Queue whose dequeue order is derived from each job's Priority and CreatedDate rather than
    /// insertion order, which is what lets MoveUp and MoveTo reorder jobs.
    /// </summary>
    public class PrioritizedJobQueue<TJob> : IPrioritizedJobQueue<TJob, Guid>
    where TJob : Station.Jobs.Job
    {
        public Guid JobTypeId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Kept unsorted apart from reorders; every access that needs order goes through GetJobs,
        /// and changes are made under a lock on this list.
        /// </summary>
        private List<TJob> _jobs = new List<TJob>();
        private SemaphoreSlim _signal = new SemaphoreSlim(0);
        private int _size = 10;
        public event EventHandler<JobQueueEventArgs> OnQueued;
        public event EventHandler<JobQueueEventArgs> OnDequeued;
        public event EventHandler<JobQueueEventArgs> OnChanged;
        public int Size { get { return _size; } }
        public bool IsFull { get { return _jobs.Count >= Size; } }
        public int Count { get { return _jobs.Count; } }
        public Priority Priority { get; set; }

        /// <summary>
        /// DequeueAsync
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TJob> DequeueAsync(CancellationToken cancellationToken)
        {
            // After the wait, the head of the sorted snapshot is taken and removed inside one
            // lock, so two consumers cannot take the same job.
            await _signal.WaitAsync(cancellationToken);

            TJob job;
            lock (_jobs)
            {
                job = this.GetJobs().FirstOrDefault();
                _jobs.Remove(job);
            }

            if (job != null)
            {
                TriggerDequeued(job);
                return job;
            }

            return default(TJob);
        }

        /// <summary>
        /// Queue
        /// </summary>
        /// <param name="job"></param>
        public void Queue(TJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            if (this._jobs.Count < this.Size)
            {
                // Every job is checked against the minimum Priority here, since TJob is always a
                // Job.
                if (job.Priority < this.Priority)
                {
                    throw new System.Exception($"Queue required Priority {this.Priority.DisplayValue()} or higher");
                }
                lock (_jobs)
                {
                    this._jobs.Add(job);
                }
                // The event is raised outside the lock, before Release; unlike the dequeue and
                // change events it also carries the job's Priority.
                TriggerQueued(job);
                _signal.Release();
            }
            else
            {
                throw new System.Exception($"Queue is full. Size: {Size}");
            }
        }

        /// <summary>
        /// SetSize
        /// </summary>
        /// <param name="size"></param>
        public void SetSize(int size)
        {
            if (size > 0)
            {
                _size = Math.Min(size, 50);
            }
        }

        private void TriggerQueued(TJob job)
        {
            try
            {
                var handler = OnQueued;
                if (handler != null && job != null)
                {
                    handler(this, new JobQueueEventArgs
                    {
                        JobId = job.Id.ToString(),
                        JobName = job.Name,
                        JobDescription = job.Description,
                        Priority = job.Priority
                    });
                }
            }
            catch
            {
            }
        }

        private void TriggerDequeued(TJob job)
        {
            try
            {
                var handler = OnDequeued;
                if (handler != null && job != null)
                {
                    handler(this, new JobQueueEventArgs
                    {
                        JobId = job.Id.ToString(),
                        JobName = job.Name,
                        JobDescription = job.Description
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raised by MoveUp and MoveTo after a job's position, Priority or CreatedDate changed,
        /// while the list lock is still held.
        /// </summary>
        private void TriggerChanged(TJob job)
        {
            try
            {
                var handler = OnChanged;
                if (handler != null && job != null)
                {
                    handler(this, new JobQueueEventArgs
                    {
                        JobId = job.Id.ToString(),
                        JobName = job.Name,
                        JobDescription = job.Description
                    });
                }
            }
            catch
            {
            }

        }

        public IEnumerable<TJob> GetJobs()
        {
            lock (_jobs)
            {
                // Highest Priority first, ties broken by earliest CreatedDate; returns a copy. The
                // lock is re-entrant, so the move methods call this while already holding it.
                return _jobs.OrderByDescending(j => j.Priority).ThenBy(j => j.CreatedDate).ToArray();
            }
        }

        /// <summary>
        /// Index 0 is the head that DequeueAsync will take next.
        /// </summary>
        public OperationResult MoveToTop(Guid id)
        {
            return MoveTo(id, 0);
        }

        /// <summary>
        /// Because order comes from sorting, moving a job means changing its fields: it takes the
        /// Priority of the job just ahead and, if that job was created within the last 15 days, a
        /// CreatedDate one tick earlier. Example: ahead is High at 10:00, job is Normal at 11:00;
        /// the job becomes High at one tick before 10:00 and sorts first. With an older neighbour
        /// only the Priority changes, so the job may not move. A job already at the head is left
        /// alone, yet success is still returned.
        /// </summary>
        public OperationResult MoveUp(Guid id)
        {
            var job = GetJobs().FirstOrDefault(j => j.Id == id);
            if (job != null)
            {
                lock (_jobs)
                {
                    // Rewrites the list in sorted order so its indexes match what GetJobs returns.
                    var ordered = GetJobs(); _jobs.Clear(); _jobs.AddRange(ordered);
                    var index = _jobs.IndexOf(job);
                    if (index > 0)
                    {
                        var upperPriority = _jobs[index - 1].Priority;
                        var upperCreated = _jobs[index - 1].CreatedDate;
                        _jobs.Remove(job);
                        job.Priority = upperPriority > job.Priority ? upperPriority : job.Priority;
                        if (upperCreated > DateTimeOffset.Now.AddDays(-15))
                        {
                            job.CreatedDate = upperCreated.AddTicks(-1);
                        }
                        _jobs.Insert(index - 1, job);
                        TriggerChanged(job);
                    }
                }

                return new OperationResult { Message = "Job moved up" }.OperationSucceeded();
            }

            return OperationResult.Failed(null, "Job couldnot be found");
        }

        /// <summary>
        /// The index is checked against the current count before locking. Moving down copies the
        /// target's Priority and sets CreatedDate one tick after it; moving up copies its Priority
        /// only if higher and sets CreatedDate one tick before it. Example with A High 9:00, B
        /// Normal 9:30, C Normal 10:00: MoveTo(A, 2) makes A Normal one tick after 10:00, so the
        /// order becomes B, C, A. The same 15-day limit on changing CreatedDate applies as in
        /// MoveUp.
        /// </summary>
        public OperationResult MoveTo(Guid id, int index)
        {
            var job = GetJobs().FirstOrDefault(j => j.Id == id);
            if (job != null && index >= 0 && index < _jobs.Count)
            {
                lock (_jobs)
                {
                    var ordered = GetJobs(); _jobs.Clear(); _jobs.AddRange(ordered);
                    if (index >= 0)
                    {
                        var down = _jobs.IndexOf(job) < index;
                        var upperPriority = _jobs[index].Priority;
                        var upperCreated = _jobs[index].CreatedDate;
                        _jobs.Remove(job);
                        job.Priority = upperPriority > job.Priority || down ? upperPriority : job.Priority;
                        if (upperCreated > DateTimeOffset.Now.AddDays(-15))
                        {
                            job.CreatedDate = upperCreated.AddTicks(down ? 1 : -1);
                        }
                        _jobs.Insert(index, job);
                        TriggerChanged(job);
                    }
                }

                return new OperationResult { Message = $"Job moved to index {index}" }.OperationSucceeded();
            }

            return OperationResult.Failed(null, "Job couldnot be found or index not in range");
        }
    }
}
