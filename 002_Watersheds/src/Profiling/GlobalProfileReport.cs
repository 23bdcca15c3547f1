/*
 * Assembles the full profiling report: a summary worked out here from the coordinator, work-unit,
 * terrain-sample and stream-map profilers, then each profiler's own section in a fixed order. It
 * keeps no state of its own, so each call rebuilds the text from the profilers' current data.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Server;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.Profiling;

/// <summary>
/// Builds the /watersheds profile report by assembling the categories the source data is already grouped into.
///
/// The sections never add up to a total among themselves: profiling is nested, so `WatershedMap::Compute` and every
/// substage beneath it run within the `FindRegionToWork::ComputeMissingObjectives` window, and the inspectors' region
/// gathers run within `StreamMapCache::TryGetReady`. Adding the two would count that time twice, so the report says how
/// much of the total is coordinator overhead rather than computing a third number that would be wrong.
/// </summary>
public static class GlobalProfileReport
{
    public static string Build()
    {
        // This one coordinator snapshot is passed to the summary and to every coordinator section
        // so their numbers agree. The other profilers are read separately, so their figures can
        // come from slightly later.
        var coord = GlobalWorkCoordinatorProfiler.GetSnapshot();
        var sb = new StringBuilder();

        AppendSummary(sb, coord);

        sb.AppendLine();
        sb.Append(GlobalWorkUnitProfiler.GetReport());

        GlobalWorkCoordinatorProfiler.AppendCoordinatorOverhead(sb, coord);
        GlobalWorkCoordinatorProfiler.AppendDependencies(sb, coord);
        GlobalWorkCoordinatorProfiler.AppendRegionFindingAndIdle(sb, coord);
        GlobalWorkCoordinatorProfiler.AppendRegionMapCache(sb, coord);
        GlobalWorkCoordinatorProfiler.AppendSpeculativePrewarming(sb, coord);

        GlobalStreamMapProfiler.AppendReport(sb);
        GlobalMemoryCacheProfiler.AppendReport(sb);
        sb.Append(GlobalTerrainSampleProfiler.GetReport());
        GlobalWorkCoordinatorProfiler.AppendGcAndStutter(sb);

        return sb.ToString();
    }

    /// <summary>
    /// coord is indexed by (int)WorkCoordinatorOperation, so it must hold one entry per operation
    /// in enum order.
    /// </summary>
    private static void AppendSummary(StringBuilder sb, (WorkCoordinatorOperation operation, double totalMs, long count)[] coord)
    {
        sb.AppendLine();
        sb.AppendLine("=== SUMMARY ===");
        sb.AppendLine();

        double coordinatorOverheadMs = GlobalWorkCoordinatorProfiler.TotalCoordinatorOverheadMs(coord);
        double workUnitTotalMs = WorkUnitGrandTotalMs();

        sb.AppendLine($"  Work-unit execution:       {workUnitTotalMs:F0}ms ({workUnitTotalMs / 1000:F1}s)");
        sb.AppendLine($"  Coordinator overhead:      {coordinatorOverheadMs:F0}ms ({coordinatorOverheadMs / 1000:F1}s)");

        long itemsProcessed = coord[(int)WorkCoordinatorOperation.ItemProcessed].count;
        long itemsSkipped = coord[(int)WorkCoordinatorOperation.ItemSkippedNoLongerAvailable].count;
        // For example, 900 processed and 100 skipped give 1,000 attempts and 10.0%
        // grabbed-but-failed. With no attempts the line ends after the count.
        long itemAttempts = itemsProcessed + itemsSkipped;
        sb.Append($"  Work items processed:      {itemsProcessed:N0}");
        sb.AppendLine(itemAttempts > 0 ? $" ({100.0 * itemsSkipped / itemAttempts:F1}% grabbed-but-failed)" : "");

        AppendRate(sb, "  Region claim rate:         ",
            coord[(int)WorkCoordinatorOperation.RegionClaimed].count,
            coord[(int)WorkCoordinatorOperation.RegionClaimAttempt].count);
        // The rate is hits over hits plus misses: 300 hits and 100 misses print 75.0% (300/400).
        AppendRate(sb, "  EarliestWorkUnit cache:    ",
            coord[(int)WorkCoordinatorOperation.EarliestWorkUnitCacheHit].count,
            coord[(int)WorkCoordinatorOperation.EarliestWorkUnitCacheHit].count
                + coord[(int)WorkCoordinatorOperation.EarliestWorkUnitCacheMiss].count);
        AppendRate(sb, "  Region map cache:          ",
            coord[(int)WorkCoordinatorOperation.RegionMapCacheHit].count,
            coord[(int)WorkCoordinatorOperation.RegionMapCacheHit].count
                + coord[(int)WorkCoordinatorOperation.RegionMapCacheMiss].count);

        var (colSamples, bilSamples, chunks, _) = GlobalTerrainSampleProfiler.GetSnapshot();
        long totalSamples = colSamples + bilSamples;
        if (chunks > 0)
        {
            sb.AppendLine($"  Terrain samples / chunk:   {totalSamples / (double)chunks:F1} ({totalSamples:N0} over {chunks:N0} chunks)");
        }

        var (streamMapMs, streamMapRebuilds) = GlobalStreamMapProfiler.GetTotals();
        // The stream-map share is taken against work-unit time plus stream-map time. For example,
        // 2,000 ms of maps with 8,000 ms of work units prints 20.0% of gen.
        double genTotal = workUnitTotalMs + streamMapMs;
        sb.Append($"  Stream-map generation:     {streamMapMs:F0}ms ({streamMapRebuilds:N0} maps)");
        sb.AppendLine(genTotal > 0 ? $", {100.0 * streamMapMs / genTotal:F1}% of gen" : "");

        var (gen0, gen1, gen2) = GlobalWorkCoordinatorProfiler.GetGCCollections();
        sb.AppendLine($"  GC collections:            gen0 {gen0:N0}, gen1 {gen1:N0}, gen2 {gen2:N0}");
    }

    /// <summary>
    /// Prints n/a when the total is 0, so a counter that never fired does not divide by zero.
    /// </summary>
    private static void AppendRate(StringBuilder sb, string label, long hits, long total)
    {
        sb.Append(label);
        sb.AppendLine(total > 0 ? $"{100.0 * hits / total:F1}% ({hits:N0}/{total:N0})" : "n/a");
    }

    /// <summary>
    /// Adds up totalMs over every entry in the work-unit snapshot. This is the summary's work-unit
    /// execution time and the base of the stream-map share.
    /// </summary>
    private static double WorkUnitGrandTotalMs()
    {
        double total = 0d;
        foreach (var (_, totalMs, _) in GlobalWorkUnitProfiler.GetSnapshot())
        {
            total += totalMs;
        }
        return total;
    }
}
