/*
 * Carries one snapshot of process and runtime figures: memory, collection counts, threads and
 * processor time. The SignalR handlers send it as the payload of CollectedAsync, stamped with a
 * sender id and a time.
 */
using System;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// What the process uses of the machine.
    /// </summary>
    public class DiagnosticsInfo
    {
        public string MachineName { get; set; }
        public int ProcessId { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset Time { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public long WorkingSet { get; set; }
        public long PrivateMemory { get; set; }
        public long GCTotalMemory { get; set; }
        public int Gen0Collections { get; set; }
        public int Gen1Collections { get; set; }
        public int Gen2Collections { get; set; }
        public int ThreadCount { get; set; }
        public DateTimeOffset? LastCollected { get; set; }
    }
}
