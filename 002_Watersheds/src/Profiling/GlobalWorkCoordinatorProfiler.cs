/*
 * Collects timing and count statistics for the terrain work scheduler and renders them as a
 * multi-section text report. Worker threads call RecordTiming, IncrementCount, AddCount and
 * UpdateCacheSizes, which write into fixed arrays indexed by the WorkCoordinatorOperation value
 * through Interlocked operations. Because of the Conditional attribute, those calls are removed
 * from any caller compiled without DEBUG. Reset zeroes every per-operation slot and captures a
 * garbage-collection baseline, so a measuring window runs from Reset to GetReport. GetReport takes
 * one snapshot and passes it to each section writer in a fixed order, while the GC section and the
 * cache-size lines read their data live when they are reached.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Watersheds.Profiling;

/// <summary>
/// All state is static and shared by every thread in the process, so there is only one profiling
/// window at a time and every caller sees the same counters.
/// </summary>
public static class GlobalWorkCoordinatorProfiler
{
    /// <summary>
    /// Sizes every per-operation array. The enum's values must run from 0 to Length-1 with no gaps,
    /// because values are used directly as array indexes and GetSnapshot casts indexes back to the
    /// enum.
    /// </summary>
    private static readonly int OperationCount = Enum.GetValues<WorkCoordinatorOperation>().Length;

    /// <summary>
    /// Thresholds are held in TimeSpan ticks of 100 ns each, so 16ms is 160,000 ticks, which
    /// RecordTiming compares directly against duration.Ticks.
    /// </summary>
    private static readonly long ThresholdFrame = TimeSpan.FromMilliseconds(16).Ticks;    // 16ms
    private static readonly long ThresholdStutter = TimeSpan.FromMilliseconds(50).Ticks;  // 50ms
    private static readonly long ThresholdMajor = TimeSpan.FromMilliseconds(100).Ticks;   // 100ms

    /// <summary>
    /// Six parallel arrays, all indexed by (int)WorkCoordinatorOperation. Only RecordTiming changes
    /// the tick, max and bucket arrays. OperationCounts is also raised by IncrementCount and
    /// AddCount, so operations that are only counted keep zero ticks.
    /// </summary>
    private static readonly long[] AccumulatedTicks = new long[OperationCount];
    private static readonly long[] OperationCounts = new long[OperationCount];
    private static readonly long[] MaxTicks = new long[OperationCount];
    /// <summary>
    /// The three exceeded counters are cumulative buckets, not exclusive ranges: a 120ms sample
    /// raises all three, and a 30ms sample raises only the frame bucket.
    /// </summary>
    private static readonly long[] ExceededFrameCount = new long[OperationCount];
    private static readonly long[] ExceededStutterCount = new long[OperationCount];
    private static readonly long[] ExceededMajorCount = new long[OperationCount];

    /// <summary>
    /// GC baselines set by Reset. They stay zero until the first Reset, so before then
    /// GetGCCollections reports collections since process start.
    /// </summary>
    private static int _startGen0Collections;
    private static int _startGen1Collections;
    private static int _startGen2Collections;

    /// <summary>
    /// The latest values pushed by UpdateCacheSizes. Each call overwrites them rather than adding
    /// to them, and Reset leaves them untouched.
    /// </summary>
    private static long _completionCacheSize;
    private static long _activeRegionCount;
    private static long _totalRegionCount;

    // Operations that represent timed work (subset of AccumulatedTicks used for timing breakdowns)
    private static readonly WorkCoordinatorOperation[] TimingOps =
    [
        WorkCoordinatorOperation.PrepareWorkItem,
        WorkCoordinatorOperation.FindAndClaimRegion,
        WorkCoordinatorOperation.NeighborDependencyResolution,
        WorkCoordinatorOperation.ExtendedDependencyResolution,
        WorkCoordinatorOperation.WorkerIdle,
        WorkCoordinatorOperation.ProcessOneWorkItemOverhead,
        WorkCoordinatorOperation.SignalCompletions
    ];

    /// <summary>
    /// Adds one sample: ticks and count feed the average, MaxTicks keeps the peak, and the three
    /// buckets count slow samples. Each slot is updated atomically, but the slots are not updated
    /// as a group, so a snapshot taken at the same time can see a sample's ticks before its count.
    /// </summary>
    [Conditional("DEBUG")]
    public static void RecordTiming(WorkCoordinatorOperation operation, TimeSpan duration)
    {
        // There is no range check; an operation value outside the enum's range throws
        // IndexOutOfRangeException on the first array access below.
        int index = (int)operation;
        long ticks = duration.Ticks;

        // Ticks and count are added together for every sample, so the report's TotalMs / Count
        // gives the mean duration.
        Interlocked.Add(ref AccumulatedTicks[index], ticks);
        Interlocked.Increment(ref OperationCounts[index]);

        // Update max (CAS loop)
        long current = Volatile.Read(ref MaxTicks[index]);
        // Compare-and-swap loop that can only raise the stored maximum. Example: current is 5 and
        // ticks is 8, but another thread stores 9 first. CompareExchange returns 9, the loop
        // reloads current, and it stops because 8 is not above 9.
        while (ticks > current)
        {
            long exchanged = Interlocked.CompareExchange(ref MaxTicks[index], ticks, current);
            // The swap succeeded only if the returned value equals the value that was compared
            // against; otherwise another thread changed the slot in between.
            if (exchanged == current) break;
            current = exchanged;
        }

        // Stutter bucketing: check against thresholds
        if (ticks >= ThresholdFrame)
            Interlocked.Increment(ref ExceededFrameCount[index]);
        // These are separate ifs, not else-if, so a sample past a higher threshold also counts
        // toward every lower one.
        if (ticks >= ThresholdStutter)
            Interlocked.Increment(ref ExceededStutterCount[index]);
        if (ticks >= ThresholdMajor)
            Interlocked.Increment(ref ExceededMajorCount[index]);
    }

    [Conditional("DEBUG")]
    public static void RecordTiming(WorkCoordinatorOperation operation, Stopwatch stopwatch)
    {
    }

    /// <summary>
    /// Stores the caller's current sizes as three independent volatile writes. A concurrent reader
    /// can therefore see a mix of one update's values and the next one's.
    /// </summary>
    [Conditional("DEBUG")]
    public static void UpdateCacheSizes(int completionCacheSize, int activeRegionCount, int totalRegionCount)
    {
        Volatile.Write(ref _completionCacheSize, completionCacheSize);
        Volatile.Write(ref _activeRegionCount, activeRegionCount);
        Volatile.Write(ref _totalRegionCount, totalRegionCount);
    }

    /// <summary>
    /// Not conditional, so it runs in every build. It returns whatever was last stored, which is
    /// zero if no UpdateCacheSizes call site was compiled with DEBUG.
    /// </summary>
    public static (long CompletionCache, long ActiveRegions, long TotalRegions) GetCacheSizes()
    {
        return (
            Volatile.Read(ref _completionCacheSize),
            Volatile.Read(ref _activeRegionCount),
            Volatile.Read(ref _totalRegionCount)
        );
    }

    /// <summary>
    /// For operations that are events rather than durations. Only OperationCounts changes, so
    /// ticks, max and buckets stay zero; this is why the report reads only .Count for these
    /// operations.
    /// </summary>
    [Conditional("DEBUG")]
    public static void IncrementCount(WorkCoordinatorOperation operation)
    {
        int index = (int)operation;
        Interlocked.Increment(ref OperationCounts[index]);
    }

    /// <summary>
    /// Adds an arbitrary amount to a count operation. Use this when the event count
    /// can batch multiple occurrences (e.g. count dependencies registered per call).
    /// </summary>
    [Conditional("DEBUG")]
    public static void AddCount(WorkCoordinatorOperation operation, int value)
    {
        int index = (int)operation;
        // The value is added as given, so a batch of 5 adds 5 in one atomic step, and a negative
        // value lowers the count.
        Interlocked.Add(ref OperationCounts[index], value);
    }

    /// <summary>
    /// Copies the totals into a new array so that report sections work on one fixed set of numbers.
    /// Ticks become milliseconds through TimeSpan, so 250,000 ticks read as 25.0ms. Slots are read
    /// one at a time, so while workers run the copy is not a single atomic instant.
    /// </summary>
    public static (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] GetSnapshot()
    {
        var results = new (WorkCoordinatorOperation, double, long)[OperationCount];

        for (int i = 0; i < OperationCount; i++)
        {
            long ticks = Volatile.Read(ref AccumulatedTicks[i]);
            long count = Volatile.Read(ref OperationCounts[i]);
            // Position i in the result always holds operation i, which lets every report helper
            // index the snapshot with (int)operation.
            results[i] = ((WorkCoordinatorOperation)i, TimeSpan.FromTicks(ticks).TotalMilliseconds, count);
        }

        return results;
    }

    /// <summary>
    /// Same layout as GetSnapshot, but holds peaks and bucket counts instead of totals. Within this
    /// class, only AppendGcAndStutter reads it.
    /// </summary>
    public static (WorkCoordinatorOperation Operation, double MaxMs, long ExceededFrame, long ExceededStutter, long ExceededMajor)[] GetStutterSnapshot()
    {
        var results = new (WorkCoordinatorOperation, double, long, long, long)[OperationCount];

        for (int i = 0; i < OperationCount; i++)
        {
            long maxTicks = Volatile.Read(ref MaxTicks[i]);
            long frame = Volatile.Read(ref ExceededFrameCount[i]);
            long stutter = Volatile.Read(ref ExceededStutterCount[i]);
            long major = Volatile.Read(ref ExceededMajorCount[i]);
            results[i] = ((WorkCoordinatorOperation)i,
                          TimeSpan.FromTicks(maxTicks).TotalMilliseconds,
                          frame, stutter, major);
        }

        return results;
    }

    /// <summary>
    /// Starts a new measuring window. It records the current GC counts as the baseline, then zeroes
    /// every per-operation slot. The cache-size fields are not cleared.
    /// </summary>
    public static void Reset()
    {
        _startGen0Collections = GC.CollectionCount(0);
        _startGen1Collections = GC.CollectionCount(1);
        _startGen2Collections = GC.CollectionCount(2);

        for (int i = 0; i < OperationCount; i++)
        {
            // Interlocked.Exchange makes each zeroing a single atomic 64-bit write, the same way
            // the recording methods write.
            Interlocked.Exchange(ref AccumulatedTicks[i], 0);
            Interlocked.Exchange(ref OperationCounts[i], 0);
            Interlocked.Exchange(ref MaxTicks[i], 0);
            Interlocked.Exchange(ref ExceededFrameCount[i], 0);
            Interlocked.Exchange(ref ExceededStutterCount[i], 0);
            Interlocked.Exchange(ref ExceededMajorCount[i], 0);
        }
    }

    public static (int Gen0, int Gen1, int Gen2) GetGCCollections()
    {
        // Subtracts the Reset baseline from the runtime's cumulative count. Example: gen 2 is at 7
        // now and was at 5 at Reset, giving 2.
        int gen0 = GC.CollectionCount(0) - _startGen0Collections;
        int gen1 = GC.CollectionCount(1) - _startGen1Collections;
        int gen2 = GC.CollectionCount(2) - _startGen2Collections;
        return (gen0, gen1, gen2);
    }

    /// <summary>
    /// One snapshot feeds sections 1 to 4b, so their figures agree with each other. The cache sizes
    /// in section 3 and the whole of section 5 are read live at the moment they are written.
    /// </summary>
    public static string GetReport()
    {
        var snapshot = GetSnapshot();
        var sb = new StringBuilder();

        // Section 1: Coordinator overhead
        AppendCoordinatorOverhead(sb, snapshot);

        // Section 2: Dependency resolution
        AppendDependencies(sb, snapshot);

        // Section 3: Region finding and idle
        AppendRegionFindingAndIdle(sb, snapshot);

        // Section 4: Region map cache (terrain gen per-type, lock contention, context creation)
        AppendRegionMapCache(sb, snapshot);

        // Section 4b: Speculative prewarming (hit rate)
        AppendSpeculativePrewarming(sb, snapshot);

        // Section 5: GC and stutter peaks
        AppendGcAndStutter(sb);

        return sb.ToString();
    }

    // Helper methods for each section
    // Each one appends to the provided StringBuilder

    internal static double TotalCoordinatorOverheadMs((WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        // Sums TotalMs over TimingOps. This matches the grand total printed by
        // AppendCoordinatorOverhead, because operations with a zero count were never timed and
        // hold zero ticks.
        double total = 0;
        foreach (var op in TimingOps)
            total += snapshot[(int)op].TotalMs;
        return total;
    }

    /// <summary>
    /// Prints total, count and average for each timing operation, then a grand total, then the
    /// count listing and the PrepareWorkItem breakdown. Operations with a zero count are left out,
    /// which also keeps ms / count from dividing by zero.
    /// </summary>
    internal static void AppendCoordinatorOverhead(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        sb.AppendLine();
        sb.AppendLine("=== COORDINATOR OVERHEAD ===");
        sb.AppendLine();

        sb.AppendLine("Timing operations:");
        double totalMs = 0;
        long totalCount = 0;

        foreach (var op in TimingOps)
        {
            var (_, ms, count) = snapshot[(int)op];

            if (count == 0)
                continue;

            totalMs += ms;
            totalCount += count;

            sb.AppendLine($"  {op}:");
            // Each total is printed in both units; for example, 1534.2ms is shown as 1534.20ms
            // (1.53s).
            sb.AppendLine($"    Total:   {ms:F2}ms ({ms / 1000.0:F2}s)");
            sb.AppendLine($"    Count:   {count:N0}");
            // Three decimals keep sub-millisecond averages visible; for example, 12.6ms over 300
            // calls prints 0.042ms.
            sb.AppendLine($"    Average: {ms / count:F3}ms");
        }

        sb.AppendLine();
        // totalCount adds up samples across different operations, so it counts timed calls, not
        // work items.
        sb.AppendLine($"  Total coordinator overhead: {totalMs:F2}ms ({totalMs / 1000.0:F2}s) over {totalCount:N0} timed operations");

        AppendCountOperations(sb, snapshot);
        AppendPrepareWorkItemBreakdown(sb, snapshot);
    }

    /// <summary>
    /// Lists event counters recorded through IncrementCount or AddCount, hiding any that are zero,
    /// then derives a region claim success rate from two of them.
    /// </summary>
    private static void AppendCountOperations(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var countOps = new[]
        {
            WorkCoordinatorOperation.SkippedAlreadyComplete,
            WorkCoordinatorOperation.ProcessingClaimFailed,
            WorkCoordinatorOperation.ProcessingClaimFailedDifferentWorkUnit,
            WorkCoordinatorOperation.RegionClaimAttempts,
            WorkCoordinatorOperation.RegionClaimSuccesses,
            WorkCoordinatorOperation.RepushChunkNotExists,
            WorkCoordinatorOperation.RepushDifferentWorkUnitInProgress,
            WorkCoordinatorOperation.RepushDependenciesNotMet,
            WorkCoordinatorOperation.RepushAfterFailure,
            WorkCoordinatorOperation.RepushSlopeSampleDependencies,
            WorkCoordinatorOperation.DroppedDepsCovered,
            WorkCoordinatorOperation.RepushedNewDepsPushed,
            WorkCoordinatorOperation.RegionSwitchFollowDependency,
            WorkCoordinatorOperation.RegionSwitchEscapeBlocked
        };

        sb.AppendLine();
        sb.AppendLine("Count operations:");

        foreach (var op in countOps)
        {
            var (_, _, count) = snapshot[(int)op];
            if (count == 0)
                continue;
            sb.AppendLine($"  {op}: {count:N0}");
        }

        var attempts = snapshot[(int)WorkCoordinatorOperation.RegionClaimAttempts].Count;
        var successes = snapshot[(int)WorkCoordinatorOperation.RegionClaimSuccesses].Count;
        if (attempts > 0)
        {
            // Example: 450 successes over 600 attempts prints 75.0%. The line is skipped when
            // attempts is zero to avoid dividing by zero.
            sb.AppendLine($"  Region claim success rate: {(double)successes / attempts * 100.0:F1}%");
        }
    }

    /// <summary>
    /// Splits PrepareWorkItem time into slope-sample creation, which the report treats as real
    /// work, and the remainder, which it treats as overhead. It then compares the four measured
    /// sub-timings against that remainder.
    /// </summary>
    private static void AppendPrepareWorkItemBreakdown(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var prepareMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItem].TotalMs;
        var getChunkMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemGetChunk].TotalMs;
        var getChunkCount = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemGetChunk].Count;
        var workUnitMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemWorkUnitLogic].TotalMs;
        var workUnitCount = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemWorkUnitLogic].Count;
        var neighborMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemNeighborDeps].TotalMs;
        var neighborCount = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemNeighborDeps].Count;
        var extendedMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemExtendedDeps].TotalMs;
        var extendedCount = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemExtendedDeps].Count;
        var slopeMs = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemSlopeSampleCreate].TotalMs;
        var slopeCount = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemSlopeSampleCreate].Count;

        // These three are pure counters, so only .Count is read from them.
        var prepareCalls = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemCallCount].Count;
        var uniqueItems = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemUniqueWorkItems].Count;
        var totalGetChunkCalls = snapshot[(int)WorkCoordinatorOperation.PrepareWorkItemTotalGetChunkCalls].Count;

        // Worked numbers: PrepareWorkItem 100ms with SlopeSampleCreate 40ms leaves 60ms of
        // overhead. GetChunk 20 + WorkUnitLogic 10 + NeighborDeps 10 + ExtendedDeps 5 = 45ms,
        // which the Accounted line prints as 75.0%.
        var overheadMs = getChunkMs + workUnitMs + neighborMs + extendedMs;
        var overheadOnlyMs = prepareMs - slopeMs;

        sb.AppendLine();
        sb.AppendLine("PrepareWorkItem breakdown:");
        sb.AppendLine($"  Total time:          {prepareMs:F2}ms ({prepareMs / 1000.0:F2}s)");
        sb.AppendLine($"  Total calls:         {prepareCalls:N0} over {uniqueItems:N0} unique work items");
        if (uniqueItems > 0 && prepareCalls > 0)
        {
            // Calls per unique item; for example, 1,500 calls over 1,000 unique items prints
            // 1.50x.
            sb.AppendLine($"  Repeat ratio:        {(double)prepareCalls / uniqueItems:F2}x (calls per unique work item)");
        }
        // The per-call average is appended only when prepareCalls is non-zero; otherwise only the
        // total prints.
        sb.AppendLine($"  Chunk lookups:       {totalGetChunkCalls:N0}{(prepareCalls > 0 ? $" (avg {(double)totalGetChunkCalls / prepareCalls:F1} per call)" : "")}");
        sb.AppendLine($"  SlopeSampleCreate:   {slopeMs:F2}ms ({slopeCount:N0} calls) [actual work, not overhead]");
        sb.AppendLine($"  Overhead only:       {overheadOnlyMs:F2}ms ({overheadOnlyMs / 1000.0:F2}s)");
        sb.AppendLine($"  Overhead breakdown:");
        // Each average falls back to 0 when its count is zero, printing 0.000ms instead of NaN.
        sb.AppendLine($"    GetChunk:          {getChunkMs:F2}ms ({getChunkCount:N0} calls, avg {(getChunkCount > 0 ? getChunkMs / getChunkCount : 0):F3}ms)");
        sb.AppendLine($"    WorkUnitLogic:     {workUnitMs:F2}ms ({workUnitCount:N0} calls, avg {(workUnitCount > 0 ? workUnitMs / workUnitCount : 0):F3}ms)");
        sb.AppendLine($"    NeighborDeps:      {neighborMs:F2}ms ({neighborCount:N0} calls, avg {(neighborCount > 0 ? neighborMs / neighborCount : 0):F3}ms)");
        sb.AppendLine($"    ExtendedDeps:      {extendedMs:F2}ms ({extendedCount:N0} calls, avg {(extendedCount > 0 ? extendedMs / extendedCount : 0):F3}ms)");
        // The percentage is added only when overheadOnlyMs is positive. It can exceed 100 when the
        // four sub-timings add up to more than the remainder.
        sb.AppendLine($"    Accounted:         {overheadMs:F2}ms of {overheadOnlyMs:F2}ms{(overheadOnlyMs > 0 ? $" ({overheadMs / overheadOnlyMs * 100:F1}%)" : "")}");
    }

    /// <summary>
    /// Reports the two-pass dependency registration, the re-push pass with where each checked
    /// dependency was found covered, and two lookup caches. The headline timings always print; the
    /// optional blocks are dropped entirely when they have no data.
    /// </summary>
    internal static void AppendDependencies(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        sb.AppendLine();
        sb.AppendLine("=== DEPENDENCY RESOLUTION ===");
        sb.AppendLine();

        var depFirstMs = snapshot[(int)WorkCoordinatorOperation.RegisterDepsFirstPass].TotalMs;
        var depSecondMs = snapshot[(int)WorkCoordinatorOperation.RegisterDepsSecondPass].TotalMs;
        var depFirstCount = snapshot[(int)WorkCoordinatorOperation.RegisterDepsFirstPass].Count;
        var depSecondCount = snapshot[(int)WorkCoordinatorOperation.RegisterDepsSecondPass].Count;
        var depTotalRegistered = snapshot[(int)WorkCoordinatorOperation.RegisterDepsTotalRegistered].Count;
        var depAlreadyComplete = snapshot[(int)WorkCoordinatorOperation.RegisterDepsAlreadyComplete].Count;

        // The registration total is just the sum of the two passes. Time outside the two passes is
        // not included.
        var totalRegisterMs = depFirstMs + depSecondMs;
        sb.AppendLine($"RegisterWithDependencies:");
        sb.AppendLine($"  Total time:                {totalRegisterMs:F2}ms ({totalRegisterMs / 1000.0:F2}s)");
        sb.AppendLine($"  First pass (register):     {depFirstMs:F2}ms ({depFirstCount:N0} calls)");
        sb.AppendLine($"  Second pass (check done):  {depSecondMs:F2}ms ({depSecondCount:N0} calls)");
        if (depTotalRegistered > 0)
        {
            // Averaged over first-pass calls; for example, 3,000 dependencies over 1,000
            // registrations prints 3.0.
            sb.AppendLine($"  Dependencies registered:   {depTotalRegistered:N0}{(depFirstCount > 0 ? $" (avg {(double)depTotalRegistered / depFirstCount:F1} per registration)" : "")}");
        }
        if (depAlreadyComplete > 0)
        {
            sb.AppendLine($"  Already complete in pass 2: {depAlreadyComplete:N0}");
        }

        var repushMs = snapshot[(int)WorkCoordinatorOperation.TryPushUncoveredDeps].TotalMs;
        var repushCalls = snapshot[(int)WorkCoordinatorOperation.TryPushUncoveredDeps].Count;
        var repushChecked = snapshot[(int)WorkCoordinatorOperation.RepushDepsChecked].Count;
        var repushCovered = snapshot[(int)WorkCoordinatorOperation.RepushDepsCovered].Count;
        sb.AppendLine();
        sb.AppendLine("TryPushUncoveredDependencies:");
        sb.AppendLine($"  Total time:                {repushMs:F2}ms ({repushMs / 1000.0:F2}s)");
        sb.AppendLine($"  Calls:                     {repushCalls:N0}");
        sb.AppendLine($"  Dependencies checked:      {repushChecked:N0}");
        if (repushChecked > 0)
        {
            // Share of checked dependencies that were already covered; for example, 800 of 1,000
            // prints 80.0%.
            sb.AppendLine($"  Already covered:           {repushCovered:N0} ({(double)repushCovered / repushChecked * 100:F1}%)");
        }

        var coveredCompletion = snapshot[(int)WorkCoordinatorOperation.RepushDepCoveredCompletionCache].Count;
        var coveredInFlight = snapshot[(int)WorkCoordinatorOperation.RepushDepCoveredInFlight].Count;
        var coveredWaiting = snapshot[(int)WorkCoordinatorOperation.RepushDepCoveredWaitingForOwnDeps].Count;
        var coveredInQueue = snapshot[(int)WorkCoordinatorOperation.RepushDepCoveredInQueue].Count;
        var coveredNone = snapshot[(int)WorkCoordinatorOperation.RepushDepNotCovered].Count;
        // The breakdown prints only if any of its five counters is non-zero. Once it prints, all
        // five lines appear, including zeros.
        if (coveredCompletion + coveredInFlight + coveredWaiting + coveredInQueue + coveredNone > 0)
        {
            sb.AppendLine($"  Covered-by breakdown (cheapest check first):");
            sb.AppendLine($"    Completion cache:        {coveredCompletion:N0}");
            sb.AppendLine($"    In-flight:               {coveredInFlight:N0}");
            sb.AppendLine($"    Waiting for own deps:    {coveredWaiting:N0}");
            sb.AppendLine($"    In queue (region scan):  {coveredInQueue:N0}");
            sb.AppendLine($"    Not covered (pushed):    {coveredNone:N0}");
        }

        var extendedHits = snapshot[(int)WorkCoordinatorOperation.ExtendedDepsCacheHits].Count;
        var extendedMisses = snapshot[(int)WorkCoordinatorOperation.ExtendedDepsCacheMisses].Count;
        // Hit rate is hits over hits plus misses: 300 hits and 100 misses give 75.0%.
        var extendedTotal = extendedHits + extendedMisses;
        if (extendedTotal > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Extended-deps cache (avoids GetChunk in ExtendedDeps):");
            sb.AppendLine($"  Hits:                      {extendedHits:N0}");
            sb.AppendLine($"  Misses:                    {extendedMisses:N0}");
            sb.AppendLine($"  Hit rate:                  {(double)extendedHits / extendedTotal * 100.0:F1}%");
        }

        var drainHits = snapshot[(int)WorkCoordinatorOperation.DrainCoverHits].Count;
        var drainMisses = snapshot[(int)WorkCoordinatorOperation.DrainCoverMisses].Count;
        // Uses the same hits-over-total rule as the extended-deps cache, and the block is omitted
        // when the cache was never consulted.
        var drainTotal = drainHits + drainMisses;
        if (drainTotal > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Drain-area verdict cache (avoids the neighbour diamond scan):");
            sb.AppendLine($"  Hits:                      {drainHits:N0}");
            sb.AppendLine($"  Misses:                    {drainMisses:N0}");
            sb.AppendLine($"  Hit rate:                  {(double)drainHits / drainTotal * 100.0:F1}%");
        }
    }

    /// <summary>
    /// Covers how grabbed work items fared, the pre-check and claim-conflict counters, region scan
    /// cost, the EarliestWorkUnit cache, the null-return and idle breakdowns, and the live cache
    /// sizes.
    /// </summary>
    internal static void AppendRegionFindingAndIdle(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        sb.AppendLine();
        sb.AppendLine("=== REGION FINDING & IDLE ===");
        sb.AppendLine();

        // Per-work-item pass rate (work grabbed = processed + repushed)
        var wiGrabbed = snapshot[(int)WorkCoordinatorOperation.WorkItemGrabbed].Count;
        var repushedFallback = snapshot[(int)WorkCoordinatorOperation.WorkItemRepushedFallback].Count;
        // Total is processed plus repushed; for example, 900 + 100 = 1,000, so the failed share
        // prints as 10.0%.
        var wiTotal = wiGrabbed + repushedFallback;
        sb.AppendLine($"Work items grabbed:");
        if (wiTotal > 0)
        {
            sb.AppendLine($"  Total:                     {wiTotal:N0}");
            sb.AppendLine($"  Processed:                 {wiGrabbed:N0}");
            sb.AppendLine($"  Failed (repushed):         {repushedFallback:N0} ({(double)repushedFallback / wiTotal * 100.0:F1}%)");
        }
        else
        {
            sb.AppendLine($"  (no data yet)");
        }

        // Pre-check
        var preCheckCaught = snapshot[(int)WorkCoordinatorOperation.PreCheckFailedCaught].Count;
        var preCheckMissed = snapshot[(int)WorkCoordinatorOperation.PreCheckFailedMissed].Count;
        var claimConflict = snapshot[(int)WorkCoordinatorOperation.ClaimConflictCaught].Count;
        var claimConflictMissed = snapshot[(int)WorkCoordinatorOperation.ProcessingClaimFailedDifferentWorkUnit].Count;
        // The block appears only if one of these three counters is non-zero. claimConflictMissed
        // is printed inside the block but does not decide whether it appears.
        if (preCheckCaught + preCheckMissed + claimConflict > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Pre-check (skips claim+prepare for items that would fail):");
            sb.AppendLine($"  Caught by pre-check:       {preCheckCaught:N0}");
            sb.AppendLine($"  Missed (failed later):     {preCheckMissed:N0}");
            if (repushedFallback > 0)
            {
                // Catch rate divides caught pre-checks by the repushed count, not by caught plus
                // missed. For example, 40 caught with 100 repushed prints 40.0%.
                sb.AppendLine($"  Catch rate:                {(double)preCheckCaught / repushedFallback * 100.0:F1}%");
            }
            // The missed figure reuses the ProcessingClaimFailedDifferentWorkUnit counter, which
            // also appears under count operations.
            sb.AppendLine($"  Claim conflicts caught:    {claimConflict:N0} (missed {claimConflictMissed:N0})");
        }

        // Region finding efficiency
        var findCallCount = snapshot[(int)WorkCoordinatorOperation.FindAndClaimRegion].Count;
        var regionsScanned = snapshot[(int)WorkCoordinatorOperation.RegionsScanned].Count;
        var emptyRegionsRemoved = snapshot[(int)WorkCoordinatorOperation.RegionsEmptyRemoved].Count;
        sb.AppendLine();
        sb.AppendLine($"Region scanning:");
        sb.AppendLine($"  FindAndClaimRegion calls:  {findCallCount:N0}");
        // Average regions scanned per FindAndClaimRegion call, taken from that operation's timing
        // count; for example, 5,000 regions over 1,000 calls prints 5.0.
        sb.AppendLine($"  Regions scanned:           {regionsScanned:N0}{(findCallCount > 0 ? $" (avg {(double)regionsScanned / findCallCount:F1} per call)" : "")}");
        sb.AppendLine($"  Empty regions cleaned up:  {emptyRegionsRemoved:N0}");

        // EarliestWorkUnit lock cache effectiveness
        var earliestCacheHits = snapshot[(int)WorkCoordinatorOperation.EarliestCacheHits].Count;
        var earliestCacheMisses = snapshot[(int)WorkCoordinatorOperation.EarliestCacheMisses].Count;
        var earliestWorkListsScanned = snapshot[(int)WorkCoordinatorOperation.EarliestWorkListsScanned].Count;
        var earliestLocksAcquired = snapshot[(int)WorkCoordinatorOperation.EarliestLocksAcquired].Count;
        var earliestTotal = earliestCacheHits + earliestCacheMisses;
        // The block appears only when the cache was consulted at least once, which also guards the
        // hit-rate division.
        if (earliestTotal > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"EarliestWorkUnit cache:");
            sb.AppendLine($"  Hits:                      {earliestCacheHits:N0}");
            sb.AppendLine($"  Misses:                    {earliestCacheMisses:N0}");
            sb.AppendLine($"  Hit rate:                  {(double)earliestCacheHits / earliestTotal * 100.0:F1}%");
            if (earliestCacheMisses > 0)
            {
                // Lists scanned are averaged over misses only, since hits skip the scan. For
                // example, 600 lists over 200 misses prints 3.0.
                sb.AppendLine($"  Work lists scanned:        {earliestWorkListsScanned:N0} (avg {(double)earliestWorkListsScanned / earliestCacheMisses:F1} per miss)");
            }
            sb.AppendLine($"  Locks acquired:            {earliestLocksAcquired:N0}");
        }

        // FindRegionWithWork null return breakdown
        AppendFindRegionNullBreakdown(sb, snapshot);

        // Worker idle reasons
        AppendWorkerIdleReasons(sb, snapshot);

        // Cache sizes
        var (completionSize, activeSize, totalSize) = GetCacheSizes();
        // Sizes come from the last UpdateCacheSizes call, not from the snapshot, so they show the
        // state at the moment the report is written.
        sb.AppendLine();
        sb.AppendLine($"Cache sizes:");
        sb.AppendLine($"  Completion cache entries:  {completionSize:N0}");
        sb.AppendLine($"  Active regions:            {activeSize:N0}");
        sb.AppendLine($"  Total regions:             {totalSize:N0}");
    }

    /// <summary>
    /// Attributes null returns to three recorded causes and prints any leftover difference as a
    /// residual line.
    /// </summary>
    private static void AppendFindRegionNullBreakdown(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var nullReturns = snapshot[(int)WorkCoordinatorOperation.FindRegionReturnedNull].Count;
        sb.AppendLine();
        sb.AppendLine($"FindRegionWithWork returned null:");
        sb.AppendLine($"  Total null returns:        {nullReturns:N0}");

        // Returning here means the percentage lines below never divide by a zero total.
        if (nullReturns == 0) return;

        var noActiveRegions = snapshot[(int)WorkCoordinatorOperation.FindRegionNullNoActiveRegions].Count;
        var allSlotsFull = snapshot[(int)WorkCoordinatorOperation.FindRegionNullAllSlotsFull].Count;
        var allRegionsEmpty = snapshot[(int)WorkCoordinatorOperation.FindRegionNullAllRegionsEmpty].Count;

        sb.AppendLine($"  No active regions:         {noActiveRegions:N0} ({100.0 * noActiveRegions / nullReturns:F1}%)");
        sb.AppendLine($"  All regions empty:         {allRegionsEmpty:N0} ({100.0 * allRegionsEmpty / nullReturns:F1}%)");
        sb.AppendLine($"  All slots full (3/region): {allSlotsFull:N0} ({100.0 * allSlotsFull / nullReturns:F1}%)");

        // "Other" = re-check returned null or some edge case
        var explained = noActiveRegions + allRegionsEmpty + allSlotsFull;
        // Example: 200 null returns with 50 no-active, 30 empty and 90 slots-full leaves 30,
        // printed as 15.0%. A negative remainder, where recorded causes outnumber returns, is not
        // printed.
        var other = nullReturns - explained;
        if (other > 0)
        {
            sb.AppendLine($"  Other / race conditions:   {other:N0} ({100.0 * other / nullReturns:F1}%)");
        }

        // The flag needs strictly more than half; for example, 101 of 200 triggers it, but 90 of
        // 200 does not.
        if (allSlotsFull > nullReturns * 0.5)
        {
            sb.AppendLine($"  [flag] slots-full dominates — MaxThreadsPerRegion may be limiting throughput");
        }
    }

    /// <summary>
    /// Sums four idle-reason counters and prints each as a share of that sum. The timed WorkerIdle
    /// operation is not part of this total.
    /// </summary>
    private static void AppendWorkerIdleReasons(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var idleWaitingForDeps = snapshot[(int)WorkCoordinatorOperation.WorkerIdleWaitingForDependencies].Count;
        var idleInFlight = snapshot[(int)WorkCoordinatorOperation.WorkerIdleItemsInFlight].Count;
        var idleNoWork = snapshot[(int)WorkCoordinatorOperation.WorkerIdleNoWorkAvailable].Count;
        var idleWorkBlocked = snapshot[(int)WorkCoordinatorOperation.WorkerIdleWorkExistseBlocked].Count;

        var totalIdleEvents = idleWaitingForDeps + idleInFlight + idleNoWork + idleWorkBlocked;
        sb.AppendLine();
        sb.AppendLine($"Worker idle reasons:");
        sb.AppendLine($"  Total idle events:         {totalIdleEvents:N0}");

        // Returning early keeps the share lines from dividing by a zero total.
        if (totalIdleEvents == 0) return;

        sb.AppendLine($"  Work exists but blocked:   {idleWorkBlocked:N0} ({100.0 * idleWorkBlocked / totalIdleEvents:F1}%)");
        sb.AppendLine($"  Items in-flight:           {idleInFlight:N0} ({100.0 * idleInFlight / totalIdleEvents:F1}%)");
        sb.AppendLine($"  Items waiting on deps:     {idleWaitingForDeps:N0} ({100.0 * idleWaitingForDeps / totalIdleEvents:F1}%)");
        sb.AppendLine($"  No work anywhere:          {idleNoWork:N0} ({100.0 * idleNoWork / totalIdleEvents:F1}%)");

        // Each flag needs strictly more than half of the total, so with non-negative counts at
        // most one of the three can print.
        if (idleWorkBlocked > totalIdleEvents * 0.5)
        {
            sb.AppendLine($"  [flag] work exists but threads can't claim slots (all slots full)");
        }
        if (idleWaitingForDeps > totalIdleEvents * 0.5)
        {
            sb.AppendLine($"  [flag] items waiting on deps with nothing running to unblock them");
        }
        if (idleInFlight > totalIdleEvents * 0.5)
        {
            sb.AppendLine($"  [flag] long-running in-flight items blocking progress");
        }
    }

    /// <summary>
    /// Reports hit and miss rates, per-type misses, lock wait and generation time, then terrain
    /// context creation and per-type generation timings.
    /// </summary>
    internal static void AppendRegionMapCache(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        sb.AppendLine();
        sb.AppendLine("=== REGION MAP CACHE ===");
        sb.AppendLine();

        // Cache hit/miss rates
        var hits = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheHits].Count;
        var misses = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMisses].Count;
        var total = hits + misses;
        sb.AppendLine("Cache performance:");
        if (total > 0)
        {
            sb.AppendLine($"  Hits:                      {hits:N0} ({100.0 * hits / total:F1}%)");
            sb.AppendLine($"  Misses (full gen):         {misses:N0} ({100.0 * misses / total:F1}%)");
            // Example: 900 hits and 120 misses is an 11.8% miss rate, which raises the flag; a
            // rate of exactly 10% does not.
            if ((double)misses / total > 0.1)
            {
                sb.AppendLine($"  [flag] miss rate elevated (>10%)");
            }
        }
        else
        {
            sb.AppendLine($"  (no accesses yet)");
        }

        // Per-map-type cache misses
        var missLandform = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMissLandform].Count;
        var missUpheaval = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMissUpheaval].Count;
        var missOceanFull = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMissOceanFull].Count;
        var missCenterlines = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMissCenterlines].Count;
        var missClimate = snapshot[(int)WorkCoordinatorOperation.RegionMapCacheMissClimate].Count;
        // Printed only if any per-type miss was counted. The Coastal line shows the
        // RegionMapCacheMissCenterlines counter.
        if (missLandform + missUpheaval + missOceanFull + missCenterlines + missClimate > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Cache misses by map type:");
            sb.AppendLine($"  Landform:  {missLandform:N0}");
            sb.AppendLine($"  Upheaval:  {missUpheaval:N0}");
            sb.AppendLine($"  Ocean:     {missOceanFull:N0}");
            sb.AppendLine($"  Coastal:   {missCenterlines:N0}");
            sb.AppendLine($"  Climate:   {missClimate:N0}");
        }

        // Timing
        var lockWaitMs = snapshot[(int)WorkCoordinatorOperation.RegionMapLockWait].TotalMs;
        var lockWaitCount = snapshot[(int)WorkCoordinatorOperation.RegionMapLockWait].Count;
        var genMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGeneration].TotalMs;
        var genCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGeneration].Count;
        sb.AppendLine();
        sb.AppendLine($"Timing:");
        sb.AppendLine($"  Lock wait:                 {lockWaitMs:F2}ms ({lockWaitMs / 1000.0:F2}s) over {lockWaitCount:N0} waits{(lockWaitCount > 0 ? $", avg {lockWaitMs / lockWaitCount:F3}ms" : "")}");
        // Two triggers: more than one second of waiting in total, or an average above 5ms per
        // wait. For example, 400ms over 50 waits averages 8ms and raises the flag.
        if (lockWaitMs > 1000 || (lockWaitCount > 0 && lockWaitMs / lockWaitCount > 5))
        {
            sb.AppendLine($"  [flag] high lock contention");
        }
        sb.AppendLine($"  Generation:                {genMs:F2}ms ({genMs / 1000.0:F2}s) over {genCount:N0} generations{(genCount > 0 ? $", avg {genMs / genCount:F3}ms" : "")}");

        AppendTerrainContext(sb, snapshot);
        AppendRegionMapPerTypeGeneration(sb, snapshot);
    }

    /// <summary>
    /// Treats each TerrainContextCreate sample as a cache miss and counts hits separately. The hit
    /// share is hits over creates plus hits, so 900 hits and 100 creates prints 90.0%.
    /// </summary>
    private static void AppendTerrainContext(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var contextCreateMs = snapshot[(int)WorkCoordinatorOperation.TerrainContextCreate].TotalMs;
        var contextCreates = snapshot[(int)WorkCoordinatorOperation.TerrainContextCreate].Count;
        var contextHits = snapshot[(int)WorkCoordinatorOperation.TerrainContextCacheHits].Count;
        var totalOps = contextCreates + contextHits;
        sb.AppendLine();
        sb.AppendLine($"Terrain context creation:");
        sb.AppendLine($"  Cache hits:                {contextHits:N0} ({(totalOps > 0 ? 100.0 * contextHits / totalOps : 0):F1}%)");
        sb.AppendLine($"  Cache misses (created):    {contextCreates:N0}");
        sb.AppendLine($"  Total time:                {contextCreateMs:F2}ms ({contextCreateMs / 1000.0:F2}s){(contextCreates > 0 ? $", avg {contextCreateMs / contextCreates:F3}ms" : "")}");
        // Example: 1,500ms over 100 creates averages 15ms and raises the flag; the count check
        // keeps the division safe.
        if (contextCreates > 0 && contextCreateMs / contextCreates > 10)
        {
            sb.AppendLine($"  [flag] slow context creation (>10ms avg)");
        }
    }

    /// <summary>
    /// Skips the whole block when none of the five types was timed, and prints only types with
    /// samples, so each average divides by a non-zero count.
    /// </summary>
    private static void AppendRegionMapPerTypeGeneration(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var genCoastalMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGenCoastal].TotalMs;
        var genCoastalCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGenCoastal].Count;
        var genLandformMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGenLandform].TotalMs;
        var genLandformCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGenLandform].Count;
        var genOceanMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGenOceanFull].TotalMs;
        var genOceanCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGenOceanFull].Count;
        var genClimateMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGenClimate].TotalMs;
        var genClimateCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGenClimate].Count;
        var genUpheavalMs = snapshot[(int)WorkCoordinatorOperation.RegionMapGenUpheaval].TotalMs;
        var genUpheavalCount = snapshot[(int)WorkCoordinatorOperation.RegionMapGenUpheaval].Count;
        if (genCoastalCount + genLandformCount + genOceanCount + genClimateCount + genUpheavalCount == 0) return;

        sb.AppendLine();
        sb.AppendLine("Generation by map type (upheaval+climate on thread-local generators, rest under the shared lock):");
        if (genCoastalCount > 0) sb.AppendLine($"  Coastal (blur 31): {genCoastalMs:F2}ms total, {genCoastalCount:N0} gens, {genCoastalMs / genCoastalCount:F2}ms avg");
        if (genLandformCount > 0) sb.AppendLine($"  Landform:          {genLandformMs:F2}ms total, {genLandformCount:N0} gens, {genLandformMs / genLandformCount:F2}ms avg");
        if (genOceanCount > 0) sb.AppendLine($"  Ocean:             {genOceanMs:F2}ms total, {genOceanCount:N0} gens, {genOceanMs / genOceanCount:F2}ms avg");
        if (genClimateCount > 0) sb.AppendLine($"  Climate:           {genClimateMs:F2}ms total, {genClimateCount:N0} gens, {genClimateMs / genClimateCount:F2}ms avg");
        if (genUpheavalCount > 0) sb.AppendLine($"  Upheaval:          {genUpheavalMs:F2}ms total, {genUpheavalCount:N0} gens, {genUpheavalMs / genUpheavalCount:F2}ms avg");
    }

    /// <summary>
    /// Lists the producer and skip counters. The hit rate is demand consumptions per executed slope
    /// sample.
    /// </summary>
    internal static void AppendSpeculativePrewarming(StringBuilder sb, (WorkCoordinatorOperation Operation, double TotalMs, long Count)[] snapshot)
    {
        var targetsComputed = snapshot[(int)WorkCoordinatorOperation.SpeculativeTargetsComputed].Count;
        var slopeSamplesRun = snapshot[(int)WorkCoordinatorOperation.SpeculativeSlopeSamplesRun].Count;
        var skippedInFlight = snapshot[(int)WorkCoordinatorOperation.SpeculativeSkippedAlreadyInFlight].Count;
        var skippedNotReady = snapshot[(int)WorkCoordinatorOperation.SpeculativeSkippedNotReadyToRun].Count;
        var skippedOutsideEnvelope = snapshot[(int)WorkCoordinatorOperation.SpeculativeSkippedOutsideLightEnvelope].Count;
        var consumed = snapshot[(int)WorkCoordinatorOperation.SpeculativeProducedConsumedByDemand].Count;

        sb.AppendLine();
        sb.AppendLine("=== SPECULATIVE PREWARMING ===");
        sb.AppendLine();
        sb.AppendLine($"  Targets produced:             {targetsComputed:N0}");
        sb.AppendLine($"  Slope samples executed:       {slopeSamplesRun:N0}");
        sb.AppendLine($"  Skipped (already in-flight):  {skippedInFlight:N0}");
        sb.AppendLine($"  Skipped (not ready-to-run):   {skippedNotReady:N0}");
        sb.AppendLine($"  Skipped (outside envelope):   {skippedOutsideEnvelope:N0}");
        sb.AppendLine($"  Consumed by demand:           {consumed:N0}");
        if (slopeSamplesRun > 0)
        {
            // Example: 30 consumed of 400 run is 7.5%, below the 10% floor, so the tuning flag
            // prints.
            double hitRate = (double)consumed / slopeSamplesRun * 100.0;
            sb.AppendLine($"  Hit rate:                     {hitRate:F1}% of speculative chunks consumed by demand");
            if (hitRate < 10.0)
            {
                sb.AppendLine($"  [flag] low hit rate — tune SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS and/or SPECULATIVE_PRODUCE_INTERVAL_MS");
            }
        }
        // These four counters always print, whether or not they are zero.
        var epochSkip = snapshot[(int)WorkCoordinatorOperation.ProducerSkipEpochAlreadyMade].Count;
        var activeSkip = snapshot[(int)WorkCoordinatorOperation.ProducerSkipDemandActive].Count;
        var readySkip = snapshot[(int)WorkCoordinatorOperation.ProducerSkipNotReady].Count;
        var driftSkip = snapshot[(int)WorkCoordinatorOperation.DriftBiasSkippedBehind].Count;
        sb.AppendLine($"  Producer skip - already made: {epochSkip:N0}");
        sb.AppendLine($"  Producer skip - demand-active:{activeSkip:N0}");
        sb.AppendLine($"  Producer skip - not ready:    {readySkip:N0}");
        sb.AppendLine($"  Drift-bias skip - behind:     {driftSkip:N0}");
    }

    /// <summary>
    /// Reads its own data at call time rather than the report's snapshot: collection counts since
    /// Reset, and the per-operation peak and bucket values.
    /// </summary>
    internal static void AppendGcAndStutter(StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine("=== GC & STUTTER ===");
        sb.AppendLine();

        var (gen0, gen1, gen2) = GetGCCollections();
        sb.AppendLine($"GC collections (since profiler reset):");
        sb.AppendLine($"  Gen 0 (fast, small objects):  {gen0:N0}");
        sb.AppendLine($"  Gen 1 (medium):               {gen1:N0}");
        sb.AppendLine($"  Gen 2 (full GC):              {gen2:N0}");

        // Just spot obvious issues
        if (gen2 > 0)
        {
            // Only one GC flag can print. Any gen 2 collection takes precedence, and the gen 1
            // flag needs more than ten collections.
            sb.AppendLine($"  [flag] gen2 collections — likely source of major stutters");
        }
        else if (gen1 > 10)
        {
            sb.AppendLine($"  [flag] high gen1 collections — allocation pressure");
        }

        sb.AppendLine();
        sb.AppendLine("Operations exceeding frame thresholds (16ms/50ms/100ms):");
        var stutterSnapshot = GetStutterSnapshot();

        // Only timing operations
        var timed = new[]
        {
            WorkCoordinatorOperation.PrepareWorkItem,
            WorkCoordinatorOperation.FindAndClaimRegion,
            WorkCoordinatorOperation.WorkerIdle,
            WorkCoordinatorOperation.ProcessOneWorkItemOverhead,
            WorkCoordinatorOperation.SignalCompletions,
            WorkCoordinatorOperation.RegisterDepsFirstPass,
            WorkCoordinatorOperation.RegisterDepsSecondPass,
            WorkCoordinatorOperation.TryPushUncoveredDeps,
            WorkCoordinatorOperation.PrepareWorkItemGetChunk,
            WorkCoordinatorOperation.PrepareWorkItemWorkUnitLogic,
            WorkCoordinatorOperation.PrepareWorkItemNeighborDeps,
            WorkCoordinatorOperation.PrepareWorkItemExtendedDeps,
            WorkCoordinatorOperation.PrepareWorkItemSlopeSampleCreate,
        };

        // any records whether an operation line was written, so the placeholder prints only when
        // every operation was filtered out.
        bool any = false;
        // This list differs from TimingOps: it adds the registration, re-push and PrepareWorkItem
        // sub-timings and leaves out the two dependency resolution timings.
        foreach (var op in timed)
        {
            var (_, maxMs, frame, stutter, major) = stutterSnapshot[(int)op];
            // An operation is shown if it ever reached 16ms or its peak is above 10ms. For
            // example, a 12ms peak with no 16ms+ sample still prints, while an 8ms peak with none
            // is hidden.
            if (frame == 0 && maxMs <= 10) continue;
            any = true;
            // The tag reflects the worst bucket. Because the buckets are cumulative, any 100ms+
            // sample gives [major] even when 50ms+ samples also exist.
            var flag = major > 0 ? "  [major]" : stutter > 0 ? "  [stutter]" : "";
            sb.AppendLine($"  {op}: max {maxMs:F2}ms, 16ms+ {frame:N0}, 50ms+ {stutter:N0}, 100ms+ {major:N0}{flag}");
        }

        if (!any)
        {
            sb.AppendLine($"  (none significant)");
        }
    }
}
