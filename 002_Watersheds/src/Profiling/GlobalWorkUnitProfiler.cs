/*
 * Execution time of work units per stage type, process-wide, for the global profile report.
 * Counters are updated with Interlocked and read as one snapshot; Reset zeroes them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.Profiling;

public static class GlobalWorkUnitProfiler
{
    private static readonly int StageTypeCount = Enum.GetValues<WorkUnitStageType>().Length;
    private static readonly long[] AccumulatedTicks = new long[StageTypeCount];
    private static readonly long[] ExecutionCounts = new long[StageTypeCount];

    public static void Reset()
    {
        for (int i = 0; i < StageTypeCount; i++)
        {
            Interlocked.Exchange(ref AccumulatedTicks[i], 0L);
            Interlocked.Exchange(ref ExecutionCounts[i], 0L);
        }
    }

    /// <summary>One entry per stage type that ran at least once: its total time and execution count.</summary>
    public static List<(WorkUnitStageType StageType, double TotalMs, long Count)> GetSnapshot()
    {
        var snapshot = new List<(WorkUnitStageType, double, long)>();
        for (int i = 0; i < StageTypeCount; i++)
        {
            long count = Volatile.Read(ref ExecutionCounts[i]);
            if (count == 0) continue;
            double totalMs = TimeSpan.FromTicks(Volatile.Read(ref AccumulatedTicks[i])).TotalMilliseconds;
            snapshot.Add(((WorkUnitStageType)i, totalMs, count));
        }
        return snapshot;
    }

    public static string GetReport()
    {
        var snapshot = GetSnapshot();
        var sb = new StringBuilder();
        sb.AppendLine("=== Work Units ===");
        if (snapshot.Count == 0)
        {
            sb.AppendLine("  no work units recorded");
            return sb.ToString();
        }
        foreach (var (stageType, totalMs, count) in snapshot)
        {
            sb.AppendLine($"  {stageType,-30} {count,8} runs  {totalMs,12:F1} ms total  {totalMs / count,8:F2} ms avg");
        }
        return sb.ToString();
    }
}
