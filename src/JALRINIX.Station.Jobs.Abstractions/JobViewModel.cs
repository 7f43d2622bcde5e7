/*
 * Carries a job's identity, owning service, template, lifecycle status, outcome, priority, logs
 * and timing for display.
 */
using System.Collections.Generic;
using System;
using Priority = JALRINIX.Priority;
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.ComponentModel.DataAnnotations;

namespace JALRINIX.Station.Jobs.Models
{
    public class JobViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public Service Service { get; set; }
        public JobTemplate Template { get; set; }

        /// <summary>
        /// JobStatus tracks the lifecycle stage while JobState holds the outcome, so a job can be
        /// Completed yet Failed.
        /// </summary>
        public JobStatus JobStatus { get; set; }
        public JobState JobState { get; set; }
        public Priority Priority { get; set; }

        public IEnumerable<JobLog> Logs { get; set; }
        public string StatesLog { get; set; }

        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? StartedDate { get; set; }
        public DateTimeOffset? ProcessedDate { get; set; }

        public int TriedCount { get; set; }

        /// <summary>
        /// True only for Canceled, Completed or Omitted; Failed and every other status count as not
        /// processed.
        /// </summary>
        public bool IsProcessed
            => JobStatus == JobStatus.Canceled
            || JobStatus == JobStatus.Completed
            || JobStatus == JobStatus.Omitted;
    }
}
