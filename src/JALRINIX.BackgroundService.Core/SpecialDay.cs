/*
 * Kinds of day to match: any day, a weekday or a weekend day.
 */
namespace JALRINIX.BackgroundService
{
    public enum SpecialDay
    {
        day,
        weekDay,
        weekendDay
    }
}
