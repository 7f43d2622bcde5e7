/*
 * Carries a job's state, status and log text as one result.
 */
namespace JALRINIX.BackgroundService.Mvc.Models
{
    public class JobResultModel
    {
        public Station.Jobs.JobState State { get; set; }
        public Station.Jobs.JobStatus Status { get; set; }
        public string Log { get; set; }
    }
}
