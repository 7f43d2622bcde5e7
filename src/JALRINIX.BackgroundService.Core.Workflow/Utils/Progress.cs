/*
 * Stamps each reported job progress with this reporter's service and job ids when the report
 * leaves them empty, then hands it to the standard Progress<T> dispatch to the handler.
 */
using System;

namespace JALRINIX.BackgroundService
{
    public class Progress:Progress<JobProgress> 
    {
        public Guid ServiceId { get; set; } 

        public Guid JobId { get; set; } 

        public Progress(Action<JobProgress> handler):base(handler) 
        {
        }
        protected override void OnReport(JobProgress value)
        {
            if (value.ServiceId == Guid.Empty)
            { 
                value.ServiceId = this.ServiceId;
            }
            if (value.JobId == Guid.Empty)
            {
                value.JobId = this.JobId;
            }
            base.OnReport(value);
        }
    }
}
