/*
 * Keeps lock-free counters, one slot per chunk scale, that the chunk cache and the stream-map
 * cache bump as they drop, reload, rebuild and load data. It also keeps totals for eviction write
 * batches and for time spent at each memory-pressure level. Writers use Interlocked, so any
 * generation thread can record without a lock, and readers use Volatile reads. A snapshot is
 * therefore a set of values each current on its own, not one instant. GetSnapshot copies the
 * arrays into value structs that AppendReport turns into two tables, a one-line verdict and a
 * pressure section, while TryBuildThrashWarning compares reload and capacity-eviction growth since
 * its previous call.
 */
using System;
using System.Text;
using System.Threading;
using Vintagestory.API.Server;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Storage;

namespace Watersheds.Profiling;

/// <summary>
/// Counters for what the chunk cache and the stream-map cache do with memory: chunks read back after being dropped,
/// what sent them out, stream-map rebuilds, disk loads and drops, and how long generation spent slowed down because
/// memory was tight.
/// </summary>
public static class GlobalMemoryCacheProfiler
{
    /// <summary>
    /// Each per-scale array has one slot per ChunkScale, indexed by (int)scale. A scale whose value
    /// is not below ChunkScaleExtensions.Count would throw on the index. GetSnapshot casts the
    /// index back with (ChunkScale)i, which relies on the scales running 0 to Count-1.
    /// </summary>
    private static readonly long[] chunkDbReloads = new long[ChunkScaleExtensions.Count];
    private static readonly long[] chunkCapacityEvictions = new long[ChunkScaleExtensions.Count];
    private static readonly long[] chunkWavefrontRetires = new long[ChunkScaleExtensions.Count];
    private static readonly long[] chunkIdleRetires = new long[ChunkScaleExtensions.Count];
    private static readonly long[] streamMapRetires = new long[ChunkScaleExtensions.Count];
    private static readonly long[] streamMapCapacityDrops = new long[ChunkScaleExtensions.Count];
    private static readonly long[] streamMapRebuilds = new long[ChunkScaleExtensions.Count];
    private static readonly long[] streamMapRebuildMs = new long[ChunkScaleExtensions.Count];
    private static readonly long[] streamMapDiskLoads = new long[ChunkScaleExtensions.Count];
    /// <summary>
    /// Unlike its neighbours, this slot holds the latest over-budget size in KiB that was reported
    /// for the scale, not a running total.
    /// </summary>
    private static readonly long[] chunkCacheOverCapacity = new long[ChunkScaleExtensions.Count];

    /// <summary>Milliseconds spent in each <see cref="GenerationPressureLevel"/>, indexed by the enum's value.</summary>
    private static readonly long[] pressureMsByLevel = new long[3];
    /// <summary>
    /// Flush totals are not split by scale. Each RecordChunkFlushBatch call adds one commit and its
    /// rows, and rows found still resident are counted apart so the report can show them as a share
    /// of the rows written.
    /// </summary>
    private static long chunkFlushBatchCommits;
    private static long chunkFlushRowsWritten;
    private static long chunkFlushRowsStillResident;

    /// <summary>
    /// Holds the last GenerationPressureLevel passed to RecordPressureLevel as a long so
    /// Interlocked.Exchange can set it. The pressure report casts it back for display.
    /// </summary>
    private static long currentPressureLevel;
    private static long prewarmingSkippedUnderPressure;
    private static long workStartsHeldBack;
    /// <summary>
    /// Used as a flag: RecordWorkingSetDoesNotFit sets it to 1 and the pressure report tests it for
    /// non-zero. No method here sets it back to 0.
    /// </summary>
    private static long workingSetDoesNotFit;

    /// <summary>
    /// Start of the report window in UTC ticks, stored as a long so Reset can swap it atomically.
    /// ElapsedMinutesSinceReset measures from here.
    /// </summary>
    private static long startedAtTicks = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Counts a chunk read back from the database at this scale. Summed over all scales, this is
    /// the reload side of the thrash ratio.
    /// </summary>
    public static void RecordChunkDbReload(ChunkScale scale) => Interlocked.Increment(ref chunkDbReloads[(int)scale]);

    /// <summary>
    /// Sorts each drop into exactly one of three buckets. Any reason other than WavefrontPassed or
    /// Idle counts as a capacity eviction, which is the bucket that both the thrash check and the
    /// report verdict weigh against reloads.
    /// </summary>
    public static void RecordChunkDrop(ChunkScale scale, ChunkDropReason reason)
    {
        switch (reason)
        {
            case ChunkDropReason.WavefrontPassed:
                Interlocked.Increment(ref chunkWavefrontRetires[(int)scale]);
                break;
            case ChunkDropReason.Idle:
                Interlocked.Increment(ref chunkIdleRetires[(int)scale]);
                break;
            default:
                Interlocked.Increment(ref chunkCapacityEvictions[(int)scale]);
                break;
        }
    }

    /// <summary>
    /// Takes a batch count, so a sweep that retires several maps records them with one atomic add.
    /// </summary>
    public static void RecordStreamMapRetires(ChunkScale scale, int count) =>
        Interlocked.Add(ref streamMapRetires[(int)scale], count);

    public static void RecordStreamMapCapacityDrop(ChunkScale scale) => Interlocked.Increment(ref streamMapCapacityDrops[(int)scale]);

    /// <summary>
    /// Each rebuild's time is cut to whole milliseconds before it is added, so a rebuild of 2.9 ms
    /// adds 2. The report divides the sum by 1000 to show seconds.
    /// </summary>
    public static void RecordStreamMapRebuild(ChunkScale scale, double elapsedMs)
    {
        Interlocked.Increment(ref streamMapRebuilds[(int)scale]);
        Interlocked.Add(ref streamMapRebuildMs[(int)scale], (long)elapsedMs);
    }

    public static void RecordStreamMapDiskLoad(ChunkScale scale) => Interlocked.Increment(ref streamMapDiskLoads[(int)scale]);

    /// <summary>
    /// Call once per committed eviction batch: the batch count rises by one and the written rows
    /// rise by rowCount. These become the report's transactions and chunks written out.
    /// </summary>
    public static void RecordChunkFlushBatch(int rowCount)
    {
        Interlocked.Increment(ref chunkFlushBatchCommits);
        Interlocked.Add(ref chunkFlushRowsWritten, rowCount);
    }

    public static void RecordChunkFlushRowStillResident() => Interlocked.Increment(ref chunkFlushRowsStillResident);

    /// <summary>
    /// Overwrites rather than adds, so the report shows the most recent amount. For example,
    /// reporting 512 and then 0 shows 0.
    /// </summary>
    public static void RecordChunkCacheOverCapacity(ChunkScale scale, int overBudgetKiB) =>
        Interlocked.Exchange(ref chunkCacheOverCapacity[(int)scale], overBudgetKiB);

    /// <summary>
    /// Only positive spans are added, so a zero or negative elapsedMs leaves the total unchanged.
    /// The level's integer value indexes the three-slot array, so it must be 0, 1 or 2.
    /// </summary>
    public static void RecordPressureWindow(GenerationPressureLevel level, long elapsedMs)
    {
        if (elapsedMs > 0L)
        {
            Interlocked.Add(ref pressureMsByLevel[(int)level], elapsedMs);
        }
    }

    public static void RecordPressureLevel(GenerationPressureLevel level) =>
        Interlocked.Exchange(ref currentPressureLevel, (long)level);

    public static void RecordPrewarmingSkippedUnderPressure() => Interlocked.Increment(ref prewarmingSkippedUnderPressure);

    public static void RecordWorkStartHeldBack() => Interlocked.Increment(ref workStartsHeldBack);

    public static void RecordWorkingSetDoesNotFit() => Interlocked.Exchange(ref workingSetDoesNotFit, 1);

    /// <summary>
    /// Zeroes every per-scale slot, the pressure times and the flush and refusal counters, then
    /// restarts the report clock and the thrash window. The current pressure level and the
    /// working-set flag are left as they are. Each field is swapped on its own, so a reader running
    /// at the same time can see some fields cleared and others not.
    /// </summary>
    public static void Reset()
    {
        for (int i = 0; i < ChunkScaleExtensions.Count; i++)
        {
            Interlocked.Exchange(ref chunkDbReloads[i], 0L);
            Interlocked.Exchange(ref chunkCapacityEvictions[i], 0L);
            Interlocked.Exchange(ref chunkWavefrontRetires[i], 0L);
            Interlocked.Exchange(ref chunkIdleRetires[i], 0L);
            Interlocked.Exchange(ref streamMapRetires[i], 0L);
            Interlocked.Exchange(ref streamMapCapacityDrops[i], 0L);
            Interlocked.Exchange(ref streamMapRebuilds[i], 0L);
            Interlocked.Exchange(ref streamMapRebuildMs[i], 0L);
            Interlocked.Exchange(ref streamMapDiskLoads[i], 0L);
            Interlocked.Exchange(ref chunkCacheOverCapacity[i], 0L);
        }
        for (int i = 0; i < pressureMsByLevel.Length; i++)
        {
            Interlocked.Exchange(ref pressureMsByLevel[i], 0L);
        }
        Interlocked.Exchange(ref chunkFlushBatchCommits, 0L);
        Interlocked.Exchange(ref chunkFlushRowsWritten, 0L);
        Interlocked.Exchange(ref chunkFlushRowsStillResident, 0L);
        Interlocked.Exchange(ref prewarmingSkippedUnderPressure, 0L);
        Interlocked.Exchange(ref workStartsHeldBack, 0L);
        Interlocked.Exchange(ref startedAtTicks, DateTime.UtcNow.Ticks);
        // The thrash baselines must drop to 0 along with the counters. Otherwise the next warning
        // check would subtract the old totals from the new, smaller ones and get negative growth.
        ResetThrashWindow();
    }

    /// <summary>
    /// Copies every counter with Volatile.Read into immutable structs, so the formatting code works
    /// from fixed values. The fields are read one at a time while writers keep running, so two
    /// figures in one snapshot can be a few counts apart.
    /// </summary>
    public static MemoryCacheSnapshot GetSnapshot()
    {
        var byScale = new ScaleMemoryCacheCounters[ChunkScaleExtensions.Count];
        for (int i = 0; i < byScale.Length; i++)
        {
            byScale[i] = new ScaleMemoryCacheCounters
            {
                Scale = (ChunkScale)i,
                ChunkDbReloads = Volatile.Read(ref chunkDbReloads[i]),
                ChunkCapacityEvictions = Volatile.Read(ref chunkCapacityEvictions[i]),
                ChunkWavefrontRetires = Volatile.Read(ref chunkWavefrontRetires[i]),
                ChunkIdleRetires = Volatile.Read(ref chunkIdleRetires[i]),
                StreamMapRetires = Volatile.Read(ref streamMapRetires[i]),
                StreamMapCapacityDrops = Volatile.Read(ref streamMapCapacityDrops[i]),
                StreamMapRebuilds = Volatile.Read(ref streamMapRebuilds[i]),
                StreamMapRebuildMs = Volatile.Read(ref streamMapRebuildMs[i]),
                StreamMapDiskLoads = Volatile.Read(ref streamMapDiskLoads[i]),
                ChunkCacheOverCapacity = Volatile.Read(ref chunkCacheOverCapacity[i])
            };
        }
        return new MemoryCacheSnapshot
        {
            ByScale = byScale,
            ElapsedMinutes = ElapsedMinutesSinceReset(),
            ChunkFlushBatchCommits = Volatile.Read(ref chunkFlushBatchCommits),
            ChunkFlushRowsWritten = Volatile.Read(ref chunkFlushRowsWritten),
            ChunkFlushRowsStillResident = Volatile.Read(ref chunkFlushRowsStillResident),
        };
    }

    private static double ElapsedMinutesSinceReset()
    {
        // Ticks are 100 ns, so dividing by TicksPerMinute (600,000,000) gives minutes; for
        // example, 900,000,000 ticks is 1.5 min. A negative difference is clamped to 0, and every
        // per-minute rate in the report checks for 0 before dividing.
        double elapsed = (DateTime.UtcNow.Ticks - Volatile.Read(ref startedAtTicks)) / (double)TimeSpan.TicksPerMinute;
        return elapsed > 0d ? elapsed : 0d;
    }

    // One attempt per window, and at most one window in flight: the window only means something when exactly one
    // caller owns it for its whole span, otherwise two samples race over the same fields. Losing the race is
    // harmless because the winner already covers that span.
    private const long ThrashReloadsPerWindow = 1_000L;
    /// <summary>
    /// A window counts as thrash only with more than 1,000 new reloads and capacity evictions
    /// between 0.7 and 1.3 times those reloads, which is roughly one eviction per reload.
    /// </summary>
    private const double ThrashRatioLow = 0.7d;
    private const double ThrashRatioHigh = 1.3d;

    /// <summary>
    /// Baselines kept from the previous check: the tick time and the reload and eviction totals
    /// summed over scales. Each call then looks only at growth since then.
    /// </summary>
    private static long thrashWindowStartTicks = DateTime.UtcNow.Ticks;
    private static long thrashWindowStartReloads;
    private static long thrashWindowStartEvictions;
    /// <summary>
    /// 0 while free and 1 while a caller holds the window. It is an int so Interlocked.Exchange can
    /// flip it without a lock.
    /// </summary>
    private static int thrashWindowInUse;

    /// <summary>
    /// Reports to a caller the moment chunks start being read straight back after being dropped for space, instead of
    /// making them go to the end of this report to read about it.
    /// A count of loads and of drops for space giving the same answer means the cache is handing memory back and
    /// immediately taking it again. A high count with few drops instead just means the cache cannot hold the
    /// generation working set, which is a tuning matter rather than a fault. Null when there is nothing to say.
    /// </summary>
    public static string? TryBuildThrashWarning()
    {
        // Exchange returns the previous value, so only the caller that turned 0 into 1 goes on. A
        // concurrent caller sees 1 and returns null without touching the baselines.
        if (Interlocked.Exchange(ref thrashWindowInUse, 1) == 1)
        {
            return null;
        }
        try
        {
            // Sums over all scales before comparing, so the check judges the chunk cache as a
            // whole rather than any single scale.
            long reloads = 0L;
            long capacityEvictions = 0L;
            for (int i = 0; i < ChunkScaleExtensions.Count; i++)
            {
                reloads += Volatile.Read(ref chunkDbReloads[i]);
                capacityEvictions += Volatile.Read(ref chunkCapacityEvictions[i]);
            }
            var now = DateTime.UtcNow;
            long spanTicks = now.Ticks - Volatile.Read(ref thrashWindowStartTicks);
            long newReloads = reloads - Volatile.Read(ref thrashWindowStartReloads);
            long newEvictions = capacityEvictions - Volatile.Read(ref thrashWindowStartEvictions);
            // The baselines move forward on every call that gets this far, including those that
            // return null below. Each window starts where the last one ended, so no growth is
            // counted twice.
            Interlocked.Exchange(ref thrashWindowStartTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref thrashWindowStartReloads, reloads);
            Interlocked.Exchange(ref thrashWindowStartEvictions, capacityEvictions);
            // A window with 1,000 new reloads exactly says nothing, while one with 1,001 goes on
            // to the ratio test. A window with no elapsed time is also skipped, which keeps the
            // per-minute division below away from zero.
            if (newReloads <= ThrashReloadsPerWindow || spanTicks <= 0L)
            {
                return null;
            }
            // For example, 1,200 reloads and 1,000 capacity evictions give 0.83, which is inside
            // the band, so a warning is built. 1,200 reloads with 300 evictions give 0.25, which
            // returns null.
            double ratio = newEvictions / (double)newReloads;
            if (ratio < ThrashRatioLow || ratio > ThrashRatioHigh)
            {
                return null;
            }
            // Rates are per minute of this window only: 1,200 reloads over 2 min prints 600/min.
            double elapsedMinutes = spanTicks / (double)TimeSpan.TicksPerMinute;
            return
                $"[Watersheds] Chunk cache thrash detected: {newReloads / elapsedMinutes:F0}/min reloads vs {newEvictions / elapsedMinutes:F0}/min evictions - resident budget is below the generation working set";
        }
        finally
        {
            // Released in finally, so an exception while summing or formatting cannot leave the
            // window held. A window left held would make every later call return null.
            Interlocked.Exchange(ref thrashWindowInUse, 0);
        }
    }

    /// <summary>
    /// Only Reset calls this, right after zeroing the counters, which is why the baselines go to 0
    /// rather than to the current totals.
    /// </summary>
    private static void ResetThrashWindow()
    {
        Interlocked.Exchange(ref thrashWindowStartTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref thrashWindowStartReloads, 0L);
        Interlocked.Exchange(ref thrashWindowStartEvictions, 0L);
    }

    /// <summary>
    /// Builds the memory section as a string on its own. GlobalProfileReport instead calls
    /// AppendReport to write into its shared builder.
    /// </summary>
    public static string GetReport()
    {
        var sb = new StringBuilder();
        AppendReport(sb);
        return sb.ToString();
    }

    public static void AppendReport(StringBuilder sb)
    {
        // One snapshot feeds both tables and the drop guide, so their rows agree. The pressure
        // section reads its fields live instead.
        MemoryCacheSnapshot snapshot = GetSnapshot();

        sb.AppendLine();
        sb.AppendLine("=== MEMORY CACHES ===");
        sb.AppendLine();
        sb.AppendLine($"  Window: {snapshot.ElapsedMinutes:F1} min since last reset");
        sb.AppendLine();
        sb.AppendLine("  scale     chunk reloads  (per min)   over KiB   map rebuilds  rebuild s   map disk loads   maps: behind frontier / for space");
        sb.AppendLine("  --------  -------------  ----------   --------   ------------  ---------   --------------   ---------------------------------");
        foreach (ScaleMemoryCacheCounters counters in snapshot.ByScale)
        {
            // A rate over the whole window since reset: 300 reloads over 2.5 min shows 120.0. A
            // zero-length window shows 0 instead of dividing by zero.
            double reloadsPerMinute = snapshot.ElapsedMinutes > 0d ? counters.ChunkDbReloads / snapshot.ElapsedMinutes : 0d;
            string mapDrops = $"{counters.StreamMapRetires:N0} / {counters.StreamMapCapacityDrops:N0}";
            // The field widths here (13 for reloads, 33 for map drops and so on) line up with the
            // dashed header. Changing a header column means changing its width here too.
            sb.AppendLine($"  {counters.Scale.DbName(),-8}  {counters.ChunkDbReloads,13:N0}  {reloadsPerMinute,10:F1}   {counters.ChunkCacheOverCapacity,8:N0}   {counters.StreamMapRebuilds,12:N0}  {counters.StreamMapRebuildMs / 1000d,9:F1}   {counters.StreamMapDiskLoads,14:N0}   {mapDrops,33}");
        }
        sb.AppendLine();
        sb.AppendLine("  Chunks written out and dropped, by what sent them out:");
        sb.AppendLine();
        sb.AppendLine("  scale     cache was full   behind frontier   nothing asked in ages   all drops   full drops per reload");
        sb.AppendLine("  --------  --------------   ---------------   ---------------------   ---------   ---------------------");
        foreach (ScaleMemoryCacheCounters counters in snapshot.ByScale)
        {
            // Adds the three buckets that RecordChunkDrop fills. Since each drop lands in exactly
            // one bucket, nothing is counted twice.
            long drops = counters.ChunkCapacityEvictions + counters.ChunkWavefrontRetires + counters.ChunkIdleRetires;
            // For example, 450 capacity evictions against 500 reloads prints 0.90. A scale with no
            // reloads prints n/a.
            string fullDropsPerReload = counters.ChunkDbReloads > 0
                ? $"{counters.ChunkCapacityEvictions / (double)counters.ChunkDbReloads:F2}"
                : "n/a";
            sb.AppendLine($"  {counters.Scale.DbName(),-8}  {counters.ChunkCapacityEvictions,14:N0}   {counters.ChunkWavefrontRetires,15:N0}   {counters.ChunkIdleRetires,21:N0}   {drops,9:N0}   {fullDropsPerReload,21}");
        }
        AppendDropReadingGuide(sb, snapshot);
        AppendPressureReport(sb);
    }

    /// <summary>
    /// Prints one verdict from the first case that matches, in this order: nothing yet, thrash,
    /// mostly capacity drops, frontier retires coming back, and otherwise healthy. It uses the same
    /// thresholds as TryBuildThrashWarning but over totals since reset rather than one window, so
    /// the two can disagree.
    /// </summary>
    private static void AppendDropReadingGuide(StringBuilder sb, MemoryCacheSnapshot snapshot)
    {
        long totalReloads = snapshot.TotalChunkDbReloads;
        long totalFullDrops = snapshot.TotalChunkCapacityEvictions;
        long totalDrops = snapshot.TotalChunkDrops;
        double reloadsPerMinute = snapshot.ElapsedMinutes > 0d ? totalReloads / snapshot.ElapsedMinutes : 0d;

        sb.AppendLine();
        sb.AppendLine($"  All scales:                {totalDrops:N0} dropped, {totalReloads:N0} reloaded ({reloadsPerMinute:F0}/min)");
        sb.AppendLine($"  Chunk eviction batches:    {snapshot.ChunkFlushBatchCommits:N0} transactions, {snapshot.ChunkFlushRowsWritten:N0} chunks written out");
        if (snapshot.ChunkFlushRowsStillResident > 0L)
        {
            // The share of written rows that stayed in memory anyway: 100 of 2,000 prints 5%. The
            // ratio falls back to 0 when nothing was written.
            double stillResidentRatio = snapshot.ChunkFlushRowsWritten > 0L
                ? snapshot.ChunkFlushRowsStillResident / (double)snapshot.ChunkFlushRowsWritten
                : 0d;
            sb.AppendLine($"    of those, kept anyway:   {snapshot.ChunkFlushRowsStillResident:N0} ({stillResidentRatio:P0}) " +
                          "- something claimed the chunk between the write and the drop");
        }
        sb.AppendLine();
        sb.AppendLine("  What this reads as:");
        if (totalDrops == 0L && totalReloads == 0L)
        {
            sb.AppendLine("    Nothing has been dropped or reloaded yet, so there is nothing to read here.");
        }
        else if (totalReloads > ThrashReloadsPerWindow && totalFullDrops > 0L
                 && totalFullDrops / (double)totalReloads is >= ThrashRatioLow and <= ThrashRatioHigh)
        {
            sb.AppendLine("    THRASH. Nearly every chunk dropped for space is being read straight back in, so the memory");
            sb.AppendLine("    handed back is bought at the price of loading it again. Run /watersheds cachesizes and read");
            sb.AppendLine("    the safety net: if it is firing, check whether it asks for more than the caches ever hold.");
        }
        else if (totalFullDrops > snapshot.TotalChunkWavefrontRetires && totalFullDrops > 0L)
        {
            sb.AppendLine("    Most chunks are going because something wanted the memory back, not because generation had");
            sb.AppendLine("    finished with them. That is the expensive way round: run /watersheds cachesizes to see what");
            sb.AppendLine("    has been asking and how much there was to give.");
        }
        else if (snapshot.TotalChunkWavefrontRetires > 0L && totalReloads > snapshot.TotalChunkWavefrontRetires)
        {
            sb.AppendLine("    Chunks are mostly being retired behind the frontier, which is the cheap way, but they are");
            sb.AppendLine("    coming back more often than they are dropped. Raise EXTRA_KEEP_RADIUS_IN_MASSIVE_CHUNKS so");
            sb.AppendLine("    the band keeps them until generation really is done with them.");
        }
        else
        {
            sb.AppendLine("    Healthy. Chunks are being retired behind the frontier and are not coming back.");
        }
        sb.AppendLine();
        sb.AppendLine("  (over KiB above zero means chunks in use are blocking eviction, so the cache cannot get back to its budget)");
    }

    private static void AppendPressureReport(StringBuilder sb)
    {
        // Indexes by the enum's values, the same way RecordPressureWindow fills the array. The
        // share column divides each level by the sum of all three.
        long comfortableMs = Volatile.Read(ref pressureMsByLevel[(int)GenerationPressureLevel.Comfortable]);
        long tightMs = Volatile.Read(ref pressureMsByLevel[(int)GenerationPressureLevel.Tight]);
        long criticalMs = Volatile.Read(ref pressureMsByLevel[(int)GenerationPressureLevel.Critical]);
        long totalMs = comfortableMs + tightMs + criticalMs;

        sb.AppendLine();
        sb.AppendLine("  --- Slowing down when memory is tight ---");
        // Prints the name of the last level recorded. Before any call it shows the level whose
        // value is 0.
        sb.AppendLine($"  Right now:                 {(GenerationPressureLevel)Volatile.Read(ref currentPressureLevel)}");
        sb.AppendLine($"  Time comfortable:          {comfortableMs / 1000d,10:F1} s  {Share(comfortableMs, totalMs)}");
        sb.AppendLine($"  Time tight (no prewarm):   {tightMs / 1000d,10:F1} s  {Share(tightMs, totalMs)}");
        sb.AppendLine($"  Time critical (few threads):{criticalMs / 1000d,9:F1} s  {Share(criticalMs, totalMs)}");
        sb.AppendLine($"  Prewarm asks refused:      {Volatile.Read(ref prewarmingSkippedUnderPressure),10:N0}");
        sb.AppendLine($"  Work starts held back:     {Volatile.Read(ref workStartsHeldBack),10:N0}");
        sb.AppendLine("  (the two counts above are how often a thread ASKED and was turned away, and idle threads ask often -");
        sb.AppendLine("   the time figures are the ones to read; zero of either means memory never got in generation's way)");
        if (Volatile.Read(ref workingSetDoesNotFit) != 0L)
        {
            sb.AppendLine("  Generating one chunk here needs more memory at once than the caches have room for, so this");
            sb.AppendLine("  session runs slowed down the whole time. Worlds made with a smaller MaxStreamLength need less.");
        }
    }

    /// <summary>
    /// For example, 30,000 ms tight out of 120,000 ms total prints (25%). With no time recorded at
    /// all the column is left blank.
    /// </summary>
    private static string Share(long partMs, long totalMs) => totalMs > 0L ? $"({(double)partMs / totalMs:P0})" : "";
}

/// <summary>
/// An immutable copy of one scale's counters, filled by GetSnapshot. The required init properties
/// make every field be set whenever one is built.
/// </summary>
public readonly struct ScaleMemoryCacheCounters
{
    public required ChunkScale Scale { get; init; }
    public required long ChunkDbReloads { get; init; }
    public required long ChunkCapacityEvictions { get; init; }
    public required long ChunkWavefrontRetires { get; init; }
    public required long ChunkIdleRetires { get; init; }
    public required long StreamMapRetires { get; init; }
    public required long StreamMapCapacityDrops { get; init; }
    public required long StreamMapRebuilds { get; init; }
    public required long StreamMapRebuildMs { get; init; }
    public required long StreamMapDiskLoads { get; init; }
    public required long ChunkCacheOverCapacity { get; init; }
}

/// <summary>
/// Holds every scale plus the flush totals. The Total properties sum ByScale again on each access,
/// so TotalChunkDrops loops over the array three times.
/// </summary>
public readonly struct MemoryCacheSnapshot
{
    public required ScaleMemoryCacheCounters[] ByScale { get; init; }
    public required double ElapsedMinutes { get; init; }
    public required long ChunkFlushBatchCommits { get; init; }
    public required long ChunkFlushRowsWritten { get; init; }
    public required long ChunkFlushRowsStillResident { get; init; }

    public long TotalChunkDbReloads => SumByScale(counters => counters.ChunkDbReloads);
    public long TotalChunkCapacityEvictions => SumByScale(counters => counters.ChunkCapacityEvictions);
    public long TotalChunkWavefrontRetires => SumByScale(counters => counters.ChunkWavefrontRetires);
    public long TotalChunkIdleRetires => SumByScale(counters => counters.ChunkIdleRetires);
    public long TotalChunkDrops => TotalChunkCapacityEvictions + TotalChunkWavefrontRetires + TotalChunkIdleRetires;

    private long SumByScale(Func<ScaleMemoryCacheCounters, long> select)
    {
        long sum = 0L;
        foreach (var counters in ByScale)
        {
            sum += select(counters);
        }
        return sum;
    }
}
