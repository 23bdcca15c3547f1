/*
 * Managed allocation and garbage-collection activity since the last Reset, with snapshots taken
 * on request so the report can show how much each interval between snapshots allocated.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Watersheds.Profiling;

public static class GCAllocationProfiler
{
    private readonly record struct Sample(DateTime Time, long AllocatedBytes, int Gen0, int Gen1, int Gen2);

    private static readonly object SyncRoot = new();
    private static Sample baseline = Take();
    private static readonly List<Sample> snapshots = new();

    private static Sample Take() => new(DateTime.UtcNow, GC.GetTotalAllocatedBytes(),
        GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));

    public static void Reset()
    {
        lock (SyncRoot)
        {
            baseline = Take();
            snapshots.Clear();
        }
    }

    public static void TakeSnapshot()
    {
        lock (SyncRoot)
        {
            snapshots.Add(Take());
        }
    }

    public static string GetReport()
    {
        lock (SyncRoot)
        {
            Sample now = Take();
            var sb = new StringBuilder();
            sb.AppendLine("=== GC / Allocations ===");
            AppendInterval(sb, "Since reset", baseline, now);
            Sample previous = baseline;
            for (int i = 0; i < snapshots.Count; i++)
            {
                AppendInterval(sb, $"Snapshot {i + 1}", previous, snapshots[i]);
                previous = snapshots[i];
            }
            return sb.ToString();
        }
    }

    private static void AppendInterval(StringBuilder sb, string label, Sample from, Sample to)
    {
        double seconds = Math.Max((to.Time - from.Time).TotalSeconds, 0.001);
        double allocatedMb = (to.AllocatedBytes - from.AllocatedBytes) / (1024.0 * 1024.0);
        sb.AppendLine($"  {label}: {allocatedMb:F1} MB allocated over {seconds:F1} s ({allocatedMb / seconds:F1} MB/s), " +
                      $"GC gen0 {to.Gen0 - from.Gen0}, gen1 {to.Gen1 - from.Gen1}, gen2 {to.Gen2 - from.Gen2}");
    }
}
