/*
 * Lists the outcome a job reports, kept apart from its lifecycle status.
 */
namespace JALRINIX.Station.Jobs
{
    public enum JobState
    {
        Empty = 0,

        Succeeded = 1,

        Failed = 2,

        Retry = 3,
    }
}
