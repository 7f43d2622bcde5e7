using System;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// When a <see cref="ScheduledService"/> runs: how it starts, whether it recurs and how often.
    /// </summary>
    public class ScheduledServiceOptions
    {
        /// <summary>
        /// Auto unless configured.
        /// </summary>
        public StartupType StartupType { get; set; } = StartupType.Auto;

        /// <summary>Wait before the first run of a delayed service.</summary>
        public TimeSpan StartupDelay { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Disabled: never runs; Once: runs once; otherwise recurs every <see cref="Interval"/>.</summary>
        public OccursType Occurs { get; set; } = OccursType.Daily;

        /// <summary>
        /// Defaults to 10 seconds between runs, while a delayed first run waits 30 seconds.
        /// </summary>
        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>The days on which it runs: every day, week days or weekend days.</summary>
        public SpecialDay Days { get; set; } = SpecialDay.day;
    }
}
