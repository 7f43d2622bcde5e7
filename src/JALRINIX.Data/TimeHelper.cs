using System;
using System.Collections.Generic;

namespace JALRINIX
{
    public static class TimeHelper
    {
        /// <summary>
        /// A duration as people read it, such as "1h 2m 3s" (with milliseconds: "1h 2m 3s 45ms").
        /// </summary>
        public static string ToHumanDuration(TimeSpan duration, bool withMilliseconds = false)
        {
            var parts = new List<string>();
            // Days is the whole-day part, so 30 hours gives "1d 6h".
            if (duration.Days > 0) parts.Add($"{duration.Days}d");
            if (duration.Hours > 0) parts.Add($"{duration.Hours}h");
            if (duration.Minutes > 0) parts.Add($"{duration.Minutes}m");
            // Seconds show when nonzero, or as "0s" when nothing else would show, so TimeSpan.Zero
            // gives "0s".
            if (duration.Seconds > 0 || (parts.Count == 0 && !withMilliseconds)) parts.Add($"{duration.Seconds}s");
            // With milliseconds, a zero duration gives "0ms" and 500 ms gives "500ms", not "0s
            // 500ms".
            if (withMilliseconds && (duration.Milliseconds > 0 || parts.Count == 0)) parts.Add($"{duration.Milliseconds}ms");
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The time in a system time zone (the local one when the id is null), written with the format.
        /// </summary>
        public static string ToStringBySystemTimeZoneId(this DateTimeOffset time, string timeZoneId, string format)
        {
            // A null or empty id uses the local zone; an unknown id throws
            // TimeZoneNotFoundException.
            var zone = string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return TimeZoneInfo.ConvertTime(time, zone).ToString(format);
        }
    }
}
