/*
 * How often something recurs: disabled, daily, weekly, monthly or once.
 */
namespace JALRINIX.BackgroundService
{
    public enum OccursType
    {
        Disabled,
        Daily,
        Weekly,
        Monthly,
        Once
    }
}
