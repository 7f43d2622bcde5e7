/*
 * Carries one job's progress value and text for a given service.
 */
using System;

namespace JALRINIX.BackgroundService
{
    public class JobProgress
    {
        public Guid ServiceId { get; set; }

        public Guid JobId { get; set; }

        public int Progress { get; set; }

        public string Text { get; set; }
    }
}
