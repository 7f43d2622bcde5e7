/*
 * Adapts Guid and enum arguments to the string-based IJobReporter methods. Job ids become
 * Guid.ToString() in the default hyphenated form, and state and status go through StringValue().
 * Service and type ids stay Guids. The JobCompletedAsync overload without a message sends an empty
 * string, and the JobProgressAsync message also defaults to empty.
 */
using JALRINIX.Station.Jobs;
using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public static class JobHubExtensions
    {
        public static Task JobChangeAsync(this IJobReporter hub, Guid id, Guid jobId, JobState state, JobStatus status) => 
            hub.JobChangeAsync(id, jobId.ToString(), state.StringValue(), status.StringValue());

        public static Task JobStartAsync(this IJobReporter hub, Guid id, Guid jobId, string name) =>
            hub.JobStartAsync(id, jobId.ToString(), name);

        public static Task JobCompletedAsync(this IJobReporter hub, Guid id, Guid jobId) => 
            hub.JobCompletedAsync(id, jobId.ToString(), "");


        public static Task JobCompletedAsync(this IJobReporter hub, Guid id, Guid jobId, string message) =>
            hub.JobCompletedAsync(id, jobId.ToString(), message);

        public static Task JobProgressAsync(this IJobReporter hub, Guid id, Guid jobId, int progress, string message = "") =>
            hub.JobProgressAsync(id, jobId.ToString(), progress, message);


        public static Task JobQueuedAsync(this IJobReporter hub, Guid id, Guid typeId, string typeName, Guid jobId, string name, Priority priority) =>
            hub.JobQueuedAsync(id, typeId, typeName, jobId.ToString(), name, priority);

        public static Task JobDequeuedAsync(this IJobReporter hub, Guid id, Guid typeId, Guid jobId) =>
            hub.JobDequeuedAsync(id, typeId, jobId.ToString());
    }
}
