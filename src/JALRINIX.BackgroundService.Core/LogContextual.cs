/*
 * A context tag passed with log messages, ranging from default to success.
 */
namespace JALRINIX.BackgroundService
{
    public enum LogContextual
    {
        Default,
        Info,
        Active,
        Warning,
        Danger,
        Success
    }
}
