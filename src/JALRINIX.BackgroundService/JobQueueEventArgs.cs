/*
 * Describes one job in queue events, with JobId held as a string rather than a Guid.
 */
using JALRINIX.Station.Jobs;

namespace JALRINIX.BackgroundService
{
    public class JobQueueEventArgs
    {
        public string JobId { get; set; }

        public string JobName { get; set; }

        public string JobDescription { get; set; }

        public Priority Priority { get; set; }
    }
}
