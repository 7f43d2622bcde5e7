/*
 * Provides shorter GetNewJobsAsync overloads that fill in defaults and chain into each other.
 * Passing only top gives a 30 ms delay, then a 3-minute timeout, then Priority.Default before the
 * store method is called. UnPendingAsync likewise fills fixed trailing arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.Station.Jobs.Stores
{
    public static class JobStoreExtensions
    {
        public static Task<(OperationResult operation, IEnumerable<Job> jobs)> GetNewJobsAsync(this IJobStore store
            , CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay, TimeSpan timeout)
        {
            return store.GetNewJobsAsync(token, templateIds, top, delay, timeout, Priority.Default);
        }

        public static Task<(OperationResult operation, IEnumerable<Job> jobs)> GetNewJobsAsync(this IJobStore store
            , CancellationToken token, IEnumerable<Guid> templateIds, int top, TimeSpan delay)
        {
            // Supplies the 3-minute timeout and continues down the chain, which adds
            // Priority.Default.
            return GetNewJobsAsync(store, token, templateIds, top, delay, TimeSpan.FromMinutes(3));
        }

        public static Task<(OperationResult operation, IEnumerable<Job> jobs)> GetNewJobsAsync(this IJobStore store
            , CancellationToken token, IEnumerable<Guid> templateIds, int top)
        {
            // Supplies the 30 ms delay; from here the chain also adds the 3-minute timeout and
            // default priority.
            return GetNewJobsAsync(store, token, templateIds, top, TimeSpan.FromMilliseconds(30));
        }

        public static Task<(OperationResult operation, JobStatus? status)> UnPendingAsync(this IJobStore store, Guid id)
        {
            // Calls the store's full overload with null and false as the two trailing arguments.
            return store.UnPendingAsync(id, null, false);
        }
    }
}
