/*
 * Holds one recorded job state entry: status, resulting state, optional log id, reason and
 * creation time.
 */
using System;

namespace JALRINIX.Station.Jobs.Models
{
    public class JobStateItem
    {
        public JobStatus JobStatus { get; set; }

        public JobState JobResult { get; set; }
        public Guid? LogId { get; set; }
        public string Reason { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
