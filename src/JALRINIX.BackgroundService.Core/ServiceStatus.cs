/*
 * Stages from waiting, scope creation and processing to outcomes such as succeeded, failed or
 * canceled.
 */
namespace JALRINIX.BackgroundService
{
    public enum ServiceStatus
    {
        Empty,
        Waiting,
        CreateScope,
        Processing,
        Succeeded,
        Failed,
        Omitted,
        Scheduled,
        Canceled
    }
}
