/*
 * How a service starts: automatically, after a delay, or manually.
 */
namespace JALRINIX.BackgroundService
{
    public enum StartupType
    {
        Auto,
        Delayed,
        Manual
    }
}
