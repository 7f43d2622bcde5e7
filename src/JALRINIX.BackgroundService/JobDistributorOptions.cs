using JALRINIX.Station.Jobs;
using System;
using System.Collections.Generic;

namespace JALRINIX.BackgroundService
{
    public class JobDistributorOptions
    {
        /// <summary>
        /// Get jobs of TemplateIds
        /// </summary>
        public IEnumerable<Guid> TemplateIds { get; set; }

        /// <summary>
        /// Priority of pending jobs to get
        /// </summary>
        public Priority Priority { get; set; }

        /// <summary>
        /// Get jobs with priority meets specified conditions
        /// </summary>
        public ScheduledServiceOptions Scheduled { get; set; }

        /// <summary>
        /// Task collect check delay time
        /// </summary>
        public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// Post job timeout
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(3.0);

        /// <summary>
        /// Run job timeout
        /// </summary>
        public TimeSpan ProcessingTimeout { get; set; } = TimeSpan.FromHours(1.0);

        /// <summary>
        /// Time delay before assignment again after error
        /// </summary>
        public TimeSpan[] DelayBeforeReProcessing { get; set; } = new TimeSpan[]
        {
            TimeSpan.FromMinutes(2.0),
            TimeSpan.FromMinutes(3.0)
        };

        public bool FailureCountIfNotDistributed { get; set; }
    }
}
