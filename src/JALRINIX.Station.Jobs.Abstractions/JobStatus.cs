/*
 * Lists a job's lifecycle stages; each value is set explicitly, so reordering members leaves their
 * numbers unchanged.
 */
namespace JALRINIX.Station.Jobs
{
    public enum JobStatus
    {
        New = 0,
        Omitted = 1,
        Pending = 2,
        Registering = 3,
        Registered = 4,

        InProgress = 5,
        Completed = 6,

        Canceling = 7,
        Canceled = 8,

        WaitingForChild = 9,

        Failed = 10,
    }
}
