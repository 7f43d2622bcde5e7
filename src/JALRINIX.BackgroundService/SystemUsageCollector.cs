/*
 * Snapshots what the current process uses of the machine, together with the garbage collector's
 * counters, and forces a full collection on request. The only state shared between the two methods
 * is the time of the last forced collection: Collect sets it and GetDiagnostics reports it, so
 * null there means Collect has not run in this process.
 */
using System;
using System.Diagnostics;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Reads what the process uses of the machine, and collects its garbage on demand.
    /// </summary>
    public static class SystemUsageCollector
    {
        private static DateTimeOffset? _lastCollected;

        public static DiagnosticsInfo GetDiagnostics()
        {
            // Each call gets a fresh Process object, so its figures are current, and the object is
            // disposed when the method returns.
            using var process = Process.GetCurrentProcess();
            // GC.GetTotalMemory(false) reads the heap size without waiting for a collection, so
            // taking the snapshot does not change the collection counts it reports.
            return new DiagnosticsInfo
            {
                MachineName = Environment.MachineName,
                ProcessId = process.Id,
                StartTime = process.StartTime,
                Time = DateTimeOffset.Now,
                TotalProcessorTime = process.TotalProcessorTime,
                WorkingSet = process.WorkingSet64,
                PrivateMemory = process.PrivateMemorySize64,
                GCTotalMemory = GC.GetTotalMemory(false),
                Gen0Collections = GC.CollectionCount(0),
                Gen1Collections = GC.CollectionCount(1),
                Gen2Collections = GC.CollectionCount(2),
                ThreadCount = process.Threads.Count,
                LastCollected = _lastCollected
            };
        }

        public static void Collect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection frees objects whose finalizers ran during the wait; the first
            // pass could only queue those objects for finalization.
            GC.Collect();
            _lastCollected = DateTimeOffset.Now;
        }
    }
}
