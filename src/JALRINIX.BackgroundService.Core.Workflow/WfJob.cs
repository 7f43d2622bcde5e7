/*
 * Holds a workflow's view of a job. The constructor copies identity, status and priority from a
 * station job, and assigning Parameters splits out nested runtime parameters.
 */
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.Jobs;
using System;
using System.Collections.Generic;

namespace JALRINIX.Workflow
{
    public class WfJob
    {

        public WfJob()
        {

        }
        public WfJob(Job job) 
        { 
            Id = job.Id;
            Name = job.Name;
            Description = job.Description;
            JobStatus = job.JobStatus;
            JobState = job.JobState;
            Priority = job.Priority;
        }

        /// <summary>
        /// Set here directly, not through the setter, so RuntimeParameters stays null until
        /// Parameters is assigned.
        /// </summary>
        private Dictionary<string, object> _parameters = new();


        public Dictionary<string, object> TemplateParameters { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> EnvironmentParameters { get; set; } = new Dictionary<string, object>();

        public Guid Id { get; set; }
        public string Name { get; set; }

        public string Description { get; set; }

        public Dictionary<string, object> Parameters
        {
            get
            {
                return _parameters;
            }
            // The incoming dictionary is kept, not copied, so removing "RuntimeParameters" also
            // changes the caller's dictionary. A null value becomes an empty dictionary, and a
            // missing entry gives empty RuntimeParameters.
            set
            {
                _parameters = value ?? new Dictionary<string, object>();
                RuntimeParameters = _parameters.GetOption<Dictionary<string, object>>("RuntimeParameters") ?? new Dictionary<string, object>();
                _parameters.Remove("RuntimeParameters");
            }
        }

        public Dictionary<string, object> RuntimeParameters { get; protected set; }

        public string TemplateData { get; set; }
        public Guid? ServiceId { get; set; }
        public Guid? JobTemplateId { get; set; }

        public JobStatus JobStatus { get; set; }

        public JobState JobState { get; set; }
        public Priority Priority { get; set; }

        public string Log { get; set; }

    }
}
