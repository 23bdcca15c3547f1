/*
 * Counts terrain height-column samples and a set of gate, flood, apron and column-search events,
 * then aggregates them into snapshots and a text report. Sample counts and column-search stats
 * live in per-thread objects that are created on a thread's first record and added to a concurrent
 * bag, which readers sum. The other counters are shared statics bumped with Interlocked. The
 * Record methods are marked Conditional("DEBUG"), so without DEBUG their calls vanish and every
 * snapshot, and the report, shows zeros. Reset zeroes everything in place, and GetReport turns the
 * snapshots into one formatted string.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using System.Threading;

namespace Watersheds.Profiling;

/// <summary>
/// Global terrain sample counter.
///
/// Counts every height-column evaluation <see cref="RiverTerrainAnalyzer" /> performs,
/// attributed between the per-chunk pipeline and the per-gate frontier flood through
/// the per-thread <see cref="SetReason" /> tag.
///
/// <see cref="ClearReason" /> puts the tag back to <see cref="SampleReason.Pipeline" />.
/// Default is Pipeline, so any caller that forgets to set one is counted in
/// the pipeline bucket.
///
/// Thread-safety: per-thread counter arrays, registered lock-free. The hot path
/// writes the owning thread's <see cref="_threadSampleCounts" /> slot with no lock
/// and no atomic; a thread's slot survives its death, so per-task worker threads
/// lose nothing. GetReport/GetSnapshot sum the registry on read, and Reset returns
/// counters to zero.
/// </summary>
public static class GlobalTerrainSampleProfiler
{
    /// <summary>
    /// Each constant sets both an array length and the loop bound in the snapshot and Reset loops.
    /// It must equal the member count of its enum, or a Record call with the highest value indexes
    /// past the array end.
    /// </summary>
    private const int ReasonCount = 2;
    private const int FrontierClassificationCount = 5;
    private const int ConeFilterOutcomeCount = 3;
    private const int GateFloodOutcomeCount = 3;

    // Breadth verdicts on prunable extended deps.
    public enum ConeFilterOutcome
    {
        /// <summary>
        /// Values are dense from 0 because each one is cast to an index into ConeFilterOutcomes.
        /// </summary>
        Lowered = 0,
        KeptInS = 1,
        KeptFailOpenUnknown = 2
    }

    // Outcomes of gate floods that computed a verdict; budget-limited failures
    // yield no byproducts.
    public enum GateFloodOutcome
    {
        /// <summary>
        /// Values index GateFloodOutcomes directly, so they stay dense from 0 and below
        /// GateFloodOutcomeCount.
        /// </summary>
        Success = 0,
        FailedExhausted = 1,
        FailedBudgetLimited = 2
    }

    // Only Pipeline and GateFrontierFlood exist today; new tags can be added
    // when a new caller class is wired, with no change to the increment path.
    public enum SampleReason
    {
        /// <summary>
        /// Each value is an index into a thread's sample array. Adding a member also needs
        /// ReasonCount raised and GetSnapshot taught to sum the new slot.
        /// </summary>
        Pipeline = 0,
        GateFrontierFlood = 1
    }

    // One array per contributing thread, indexed by SampleReason.
    // Plain increments — no Interlocked on the hot path; only the owning
    // thread writes its array.
    [ThreadStatic]
    private static long[] _threadSampleCounts = null!;

    // Cross-thread registry of every thread's counters. Appended lock-free at
    // registration time (once per thread lifetime), summed on read.
    private static readonly ConcurrentBag<long[]> AllThreadSampleCounts = new();

    // Per-thread current reason (default Pipeline).
    [ThreadStatic]
    private static SampleReason _currentReason;

    /// <summary>
    /// Denominator of the samples-per-chunk figure in GetReport. When it stays 0, the report prints
    /// a placeholder instead of dividing.
    /// </summary>
    private static long _generatedChunkCount;
    /// <summary>
    /// Indexed by FrontierClassification and summed in GetReport to work out the share classified
    /// without a full sample.
    /// </summary>
    private static readonly long[] FrontierClassifications = new long[5];

    // Reachability tier counters (Interlocked.Increment, like the frontier
    // classification counters above). "Pruned" = collapsed to the floor.
    private static long _smallStreamPossible;
    /// <summary>
    /// Paired with _smallStreamPossible. Their sum is the small-tier total that GetReport uses for
    /// percentages.
    /// </summary>
    private static long _smallPruned;
    private static long _largeStreamPossible;
    private static long _largePruned;
    /// <summary>
    /// Indexed by ConeFilterOutcome. Each slot is bumped only through RecordConeFilter and read by
    /// GetGateSnapshot.
    /// </summary>
    private static readonly long[] ConeFilterOutcomes = new long[3];
    // Byproduct verdict counts of successful (true) and exhausted (false) gate
    // floods, and Success/Failed accounting across all gate floods that computed a verdict.
    private static long _gateByproductTrueVerdicts;
    private static long _gateByproductFalseVerdicts;
    /// <summary>
    /// Indexed by GateFloodOutcome. The report divides the byproduct totals by the Success and
    /// FailedExhausted slots to get per-flood means.
    /// </summary>
    private static readonly long[] GateFloodOutcomes = new long[3];

    // Apron precompute outcomes (computed vs cache hit).
    private static long _apronComputed;
    /// <summary>
    /// Computed plus cache hits is the apron precompute total. The report prints each as a share of
    /// that sum.
    /// </summary>
    private static long _apronCacheHits;

    // Apron consumer: cells kept vs pruned across all consume calls, and
    // dep queries that failed open.
    private static long _apronCellKept;
    /// <summary>
    /// Kept plus pruned is the consume-decision total. Fail-open queries are counted apart and are
    /// not in that total.
    /// </summary>
    private static long _apronCellPruned;
    private static long _apronConsumeFailOpen;

    // ---- column search statistics ----
    // Per-thread accumulation, no cross-thread traffic on the hot path.

    // Histogram bucket count for 0 .. 2^11+ by doubling (bucket 12 is the >= 2048 tail).
    public const int ColumnSearchHistogramBuckets = 13;

    /// <summary>
    /// Each thread sees its own copy, which starts null. GetColumnSearchStats creates it on first
    /// use, so the null! only silences the nullable warning.
    /// </summary>
    [ThreadStatic]
    private static ColumnSearchStats _threadColumnSearchStats = null!;

    // Per-thread column statistics; registered lock-free like the sample counters.
    private sealed class ColumnSearchStats
    {
        // Plain fields — single-thread increment, same contract as _threadSampleCounts.
        public long BracketedColumns;

        /// <summary>
        /// Sum of uncertainBandWidth over bracketed searches. Divided by BracketedColumns, it gives
        /// the mean band width in the report.
        /// </summary>
        public long BandWidthSum;

        /// <summary>
        /// Sum of ysEvaluated over bracketed searches. The report also divides it by BandWidthSum
        /// for the evaluated share.
        /// </summary>
        public long BracketedEvalsSum;

        /// <summary>
        /// Linear scans with streamInfluenced true. They feed no histogram, only a column count and
        /// an eval sum for a mean.
        /// </summary>
        public long LinearStreamColumns;

        public long LinearStreamEvalsSum;

        /// <summary>
        /// Linear scans with streamInfluenced false, kept apart from the stream-influenced ones.
        /// </summary>
        public long LinearOtherColumns;

        public long LinearOtherEvalsSum;

        /// <summary>
        /// Every bracketed search adds exactly one count here and one in BracketedEvalsHistogram.
        /// Each histogram's buckets therefore sum to BracketedColumns, which the report uses as the
        /// percentage total.
        /// </summary>
        public readonly long[] BandWidthHistogram = new long[ColumnSearchHistogramBuckets];

        public readonly long[] BracketedEvalsHistogram = new long[ColumnSearchHistogramBuckets];
    }

    /// <summary>
    /// Holds every thread's stats object, even after the thread ends. Many threads can Add at once,
    /// and readers enumerate a snapshot of its contents.
    /// </summary>
    private static readonly ConcurrentBag<ColumnSearchStats>
        AllColumnSearchStats = new();

    /// <summary>Point-in-time aggregate across every thread's column-search stats.</summary>
    public sealed class ColumnSearchSnapshot
    {
        // Columns handled by the bracketed search.
        public long BracketedColumns;

        // Sum of the trimmed band width (Ys) and of the real Ys the bracketed search
        // evaluated over those columns.
        public long BandWidthSum;

        /// <summary>
        /// Same meaning as the per-thread fields: totals summed across every registered thread by
        /// GetColumnSearchSnapshot.
        /// </summary>
        public long BracketedEvalsSum;

        // Fallback linear scan, split by whether stream influenced the column.
        public long LinearStreamColumns;

        public long LinearStreamEvalsSum;

        public long LinearOtherColumns;

        public long LinearOtherEvalsSum;

        /// <summary>
        /// Buckets line up with ColumnSearchBucket and ColumnSearchBucketLabel, so bucket i in the
        /// snapshot covers the same range as bucket i per thread.
        /// </summary>
        public readonly long[] BandWidthHistogram = new long[ColumnSearchHistogramBuckets];

        public readonly long[] BracketedEvalsHistogram = new long[ColumnSearchHistogramBuckets];
    }

    public enum FrontierClassification
    {
        /// <summary>
        /// Values index FrontierClassifications. GetReport treats FullSample as the one paid class
        /// and every other value as free.
        /// </summary>
        OutOfBounds = 0,
        OceanMap = 1,
        River = 2,
        CacheHit = 3,
        FullSample = 4
    }

    /// <summary>Record one height-column evaluation. Stripped in Release builds.</summary>
    [Conditional("DEBUG")]
    public static void RecordHeightSample()
    {
        // The first call on a thread finds null, allocates a ReasonCount-long array, stores it
        // thread-locally and registers it once in the bag. Every later call on that thread skips
        // the allocation.
        long[]? counts = _threadSampleCounts;
        if (counts is null)
        {
            counts = new long[ReasonCount];
            _threadSampleCounts = counts;
            AllThreadSampleCounts.Add(counts);
        }
        // The current reason tag, cast to int, picks the slot. For example, after
        // SetReason(GateFrontierFlood) each sample bumps slot 1 until ClearReason puts the tag
        // back to slot 0.
        counts[(int)_currentReason]++;
    }

    /// <summary>
    /// Set the reason tag for subsequent height-column samples on this thread.
    /// Stripped in Release builds, same as ClearReason.
    /// </summary>
    [Conditional("DEBUG")]
    public static void SetReason(SampleReason reason)
    {
        // The tag is thread-static, so setting it on one thread leaves other threads' attribution
        // untouched. It persists until changed, covering every sample in between.
        _currentReason = reason;
    }

    /// <summary>Reset the per-thread reason tag back to <see cref="SampleReason.Pipeline" />.</summary>
    [Conditional("DEBUG")]
    public static void ClearReason()
    {
        _currentReason = SampleReason.Pipeline;
    }

    [Conditional("DEBUG")]
    public static void RecordGeneratedChunk()
    {
        // Shared across threads, so it is bumped atomically rather than with a per-thread counter.
        Interlocked.Increment(ref _generatedChunkCount);
    }

    [Conditional("DEBUG")]
    public static void RecordFrontierClassification(FrontierClassification classification)
    {
        // The enum is cast to an array index. A value at or beyond FrontierClassificationCount
        // would throw here.
        Interlocked.Increment(ref FrontierClassifications[(int)classification]);
    }

    [Conditional("DEBUG")]
    public static void RecordReachabilityVerdict(bool isStreamPossible, bool isLargeScale)
    {
        // Two flags pick one of four counters. For example, isLargeScale true with
        // isStreamPossible false bumps _largePruned, which the report shows as "Large pruned (to
        // floor)".
        if (isLargeScale)
        {
            if (isStreamPossible)
            {
                Interlocked.Increment(ref _largeStreamPossible);
            }
            else
            {
                Interlocked.Increment(ref _largePruned);
            }
        }
        else if (isStreamPossible)
        {
            Interlocked.Increment(ref _smallStreamPossible);
        }
        else
        {
            Interlocked.Increment(ref _smallPruned);
        }
    }

    [Conditional("DEBUG")]
    public static void RecordConeFilter(ConeFilterOutcome outcome)
    {
        // One atomic increment per dep evaluated. The three slots together make the cone total
        // used for the report's shares.
        Interlocked.Increment(ref ConeFilterOutcomes[(int)outcome]);
    }

    [Conditional("DEBUG")]
    public static void RecordGateFloodOutcome(GateFloodOutcome outcome)
    {
        Interlocked.Increment(ref GateFloodOutcomes[(int)outcome]);
    }

    // Called once per gate flood that computed a verdict, with that flood's
    // byproduct counts.
    [Conditional("DEBUG")]
    public static void RecordGateVerdictByproducts(int trueVerdicts, int falseVerdicts)
    {
        // Zero or negative counts are skipped, so only positive amounts are added to the shared
        // totals.
        if (trueVerdicts > 0)
        {
            Interlocked.Add(ref _gateByproductTrueVerdicts, trueVerdicts);
        }
        if (falseVerdicts > 0)
        {
            Interlocked.Add(ref _gateByproductFalseVerdicts, falseVerdicts);
        }
    }

    [Conditional("DEBUG")]
    public static void RecordApronComputeOutcome(bool computed)
    {
        // true means a fresh precompute and false means a cache hit. Exactly one of the two
        // counters moves per call.
        if (computed)
        {
            Interlocked.Increment(ref _apronComputed);
        }
        else
        {
            Interlocked.Increment(ref _apronCacheHits);
        }
    }

    [Conditional("DEBUG")]
    public static void RecordApronCell(bool pruned)
    {
        // One call per cell decision. Calls to RecordApronConsumeFailOpen are counted apart and do
        // not add to kept or pruned.
        if (pruned)
        {
            Interlocked.Increment(ref _apronCellPruned);
        }
        else
        {
            Interlocked.Increment(ref _apronCellKept);
        }
    }

    [Conditional("DEBUG")]
    public static void RecordApronConsumeFailOpen()
    {
        Interlocked.Increment(ref _apronConsumeFailOpen);
    }

    /// <summary>Record one bracketed column search.</summary>
    /// <param name="uncertainBandWidth">Trimmed band width in Ys (0 = no band).</param>
    /// <param name="ysEvaluated">Ys the bracketed search evaluated.</param>
    [Conditional("DEBUG")]
    public static void RecordBracketedColumnSearch(int uncertainBandWidth, int ysEvaluated)
    {
        // Fetches or lazily registers this thread's stats object. The plain increments below are
        // only written by this thread.
        ColumnSearchStats stats = GetColumnSearchStats();
        stats.BracketedColumns++;
        stats.BandWidthSum += uncertainBandWidth;
        stats.BracketedEvalsSum += ysEvaluated;
        // Both values go through the same bucketing. For example, a band of 5 Ys falls in bucket 3
        // (4-7), and 2 evaluations fall in bucket 2 (2-3).
        stats.BandWidthHistogram[ColumnSearchBucket(uncertainBandWidth)]++;
        stats.BracketedEvalsHistogram[ColumnSearchBucket(ysEvaluated)]++;
    }

    /// <summary>Record one fallback-branch (linear scan) column search.</summary>
    [Conditional("DEBUG")]
    public static void RecordLinearColumnSearch(int ysEvaluated, bool streamInfluenced)
    {
        // Linear scans add to one of two count-and-sum pairs chosen by streamInfluenced. They are
        // not bucketed.
        ColumnSearchStats stats = GetColumnSearchStats();
        if (streamInfluenced)
        {
            stats.LinearStreamColumns++;
            stats.LinearStreamEvalsSum += ysEvaluated;
        }
        else
        {
            stats.LinearOtherColumns++;
            stats.LinearOtherEvalsSum += ysEvaluated;
        }
    }

    private static ColumnSearchStats GetColumnSearchStats()
    {
        // Same lazy create-and-register pattern as RecordHeightSample. It runs once per thread for
        // that thread's lifetime.
        ColumnSearchStats stats = _threadColumnSearchStats;
        if (stats is null)
        {
            stats = new ColumnSearchStats();
            _threadColumnSearchStats = stats;
            AllColumnSearchStats.Add(stats);
        }
        return stats;
    }

    // 0 → bucket 0; v >= 1 → bucket = min(bit-length(v), 12) by doubling
    // (1, 2-3, 4-7, 8-15, 16-31, ..., 1024-2047, 2048+).
    private static int ColumnSearchBucket(int value)
    {
        if (value <= 0)
        {
            return 0;
        }
        // Bit length is Log2 plus one, capped at the last bucket. For example, 5 gives Log2 2 and
        // bucket 3, 1024 gives bucket 11, and both 2048 and 3000 give 12, which caps at 12.
        return Math.Min(BitOperations.Log2((uint)value) + 1, ColumnSearchHistogramBuckets - 1);
    }

    public static string ColumnSearchBucketLabel(int bucket)
    {
        if (bucket <= 0)
        {
            return "0";
        }
        if (bucket >= ColumnSearchHistogramBuckets - 1)
        {
            // With 13 buckets the tail bound is 1 << 11, so the last bucket prints as "2048+".
            return $"{1 << (ColumnSearchHistogramBuckets - 2)}+";
        }
        // Bucket b covers 2^(b-1) to 2^b - 1. For example, b = 3 gives "4-7", while b = 1 gives lo
        // = hi = 1 and prints just "1".
        int lo = 1 << (bucket - 1);
        int hi = (1 << bucket) - 1;
        return lo == hi ? $"{lo}" : $"{lo}-{hi}";
    }

    /// <summary>Point-in-time aggregate of the reason split (Pipeline / GateFrontierFlood).</summary>
    public static (long Pipeline, long GateFrontierFlood, long ChunksGenerated, long[] Classes) GetSnapshot()
    {
        // Sums each reason slot across every registered thread array. Each value is read once with
        // Volatile.Read, so the totals show a point in time but not one moment across all threads.
        long pipeline = 0;
        long gateFlood = 0;
        foreach (long[] counts in AllThreadSampleCounts)
        {
            pipeline += Volatile.Read(in counts[(int)SampleReason.Pipeline]);
            gateFlood += Volatile.Read(in counts[(int)SampleReason.GateFrontierFlood]);
        }
        // Copies into a fresh array, so the caller's values do not change while recording
        // continues.
        var cls = new long[FrontierClassificationCount];
        for (int i = 0; i < FrontierClassificationCount; i++)
        {
            cls[i] = Volatile.Read(in FrontierClassifications[i]);
        }
        return (pipeline, gateFlood, Volatile.Read(in _generatedChunkCount), cls);
    }

    public static (long SmallInS, long SmallPruned, long LargeInS, long LargePruned, long[] ConeOutcomes)
        GetGateSnapshot()
    {
        // Copies the cone outcomes into a new array in the same order as ConeFilterOutcome, so
        // callers index it with that enum.
        var cone = new long[ConeFilterOutcomeCount];
        for (int i = 0; i < ConeFilterOutcomeCount; i++)
        {
            cone[i] = Volatile.Read(in ConeFilterOutcomes[i]);
        }
        return (
            Volatile.Read(in _smallStreamPossible),
            Volatile.Read(in _smallPruned),
            Volatile.Read(in _largeStreamPossible),
            Volatile.Read(in _largePruned),
            cone);
    }

    public static (long[] Outcomes, long TrueByproducts, long FalseByproducts) GetGateFloodSnapshot()
    {
        // Array order follows GateFloodOutcome. GetReport reads the Success, FailedExhausted and
        // FailedBudgetLimited slots by their enum values.
        var outcomes = new long[GateFloodOutcomeCount];
        for (int i = 0; i < GateFloodOutcomeCount; i++)
        {
            outcomes[i] = Volatile.Read(in GateFloodOutcomes[i]);
        }
        return (
            outcomes,
            Volatile.Read(in _gateByproductTrueVerdicts),
            Volatile.Read(in _gateByproductFalseVerdicts));
    }

    public static (long Computed, long CacheHits) GetApronSnapshot()
    {
        // Each counter is read on its own. The pair can straddle a concurrent increment.
        return (Volatile.Read(in _apronComputed), Volatile.Read(in _apronCacheHits));
    }

    public static (long KeptCells, long PrunedCells, long FailOpenQueries) GetApronConsumeSnapshot()
    {
        return (
            Volatile.Read(in _apronCellKept),
            Volatile.Read(in _apronCellPruned),
            Volatile.Read(in _apronConsumeFailOpen));
    }

    /// <summary>Point-in-time aggregate of every thread's column-search statistics.</summary>
    public static ColumnSearchSnapshot GetColumnSearchSnapshot()
    {
        // A fresh snapshot starts at zero, and each registered thread's stats are added in,
        // including threads that have ended.
        var snapshot = new ColumnSearchSnapshot();
        foreach (ColumnSearchStats s in AllColumnSearchStats)
        {
            snapshot.BracketedColumns += Volatile.Read(in s.BracketedColumns);
            snapshot.BandWidthSum += Volatile.Read(in s.BandWidthSum);
            snapshot.BracketedEvalsSum += Volatile.Read(in s.BracketedEvalsSum);
            snapshot.LinearStreamColumns += Volatile.Read(in s.LinearStreamColumns);
            snapshot.LinearStreamEvalsSum += Volatile.Read(in s.LinearStreamEvalsSum);
            snapshot.LinearOtherColumns += Volatile.Read(in s.LinearOtherColumns);
            snapshot.LinearOtherEvalsSum += Volatile.Read(in s.LinearOtherEvalsSum);
            // Both histograms share ColumnSearchHistogramBuckets, so a single loop merges them
            // bucket by bucket.
            for (int i = 0; i < ColumnSearchHistogramBuckets; i++)
            {
                snapshot.BandWidthHistogram[i] += Volatile.Read(in s.BandWidthHistogram[i]);
                snapshot.BracketedEvalsHistogram[i] += Volatile.Read(in s.BracketedEvalsHistogram[i]);
            }
        }
        return snapshot;
    }

    public static void Reset()
    {
        // Per-thread arrays may be in flight on pipeline threads: each owner's
        // unlocked ++ could interleave with the exchange below and cost a
        // sample per thread. Observation-only.
        foreach (long[] counts in AllThreadSampleCounts)
        {
            // Arrays are zeroed in place rather than replaced. Each owning thread keeps its
            // reference in a thread-static field, and it would go on writing to a replaced array.
            for (int i = 0; i < counts.Length; i++)
            {
                Interlocked.Exchange(ref counts[i], 0L);
            }
        }
        // The shared counters are each zeroed on their own. A Record call running during Reset may
        // land before or after its counter is cleared.
        Interlocked.Exchange(ref _generatedChunkCount, 0L);
        for (int i = 0; i < FrontierClassificationCount; i++)
        {
            Interlocked.Exchange(ref FrontierClassifications[i], 0L);
        }
        Interlocked.Exchange(ref _smallStreamPossible, 0L);
        Interlocked.Exchange(ref _smallPruned, 0L);
        Interlocked.Exchange(ref _largeStreamPossible, 0L);
        Interlocked.Exchange(ref _largePruned, 0L);
        for (int i = 0; i < ConeFilterOutcomeCount; i++)
        {
            Interlocked.Exchange(ref ConeFilterOutcomes[i], 0L);
        }
        for (int i = 0; i < GateFloodOutcomeCount; i++)
        {
            Interlocked.Exchange(ref GateFloodOutcomes[i], 0L);
        }
        Interlocked.Exchange(ref _gateByproductTrueVerdicts, 0L);
        Interlocked.Exchange(ref _gateByproductFalseVerdicts, 0L);
        Interlocked.Exchange(ref _apronComputed, 0L);
        Interlocked.Exchange(ref _apronCacheHits, 0L);
        Interlocked.Exchange(ref _apronCellKept, 0L);
        Interlocked.Exchange(ref _apronCellPruned, 0L);
        Interlocked.Exchange(ref _apronConsumeFailOpen, 0L);
        // Column-search stats are zeroed field by field in place, so registered threads keep
        // writing to the same objects after the reset.
        foreach (ColumnSearchStats s in AllColumnSearchStats)
        {
            Interlocked.Exchange(ref s.BracketedColumns, 0L);
            Interlocked.Exchange(ref s.BandWidthSum, 0L);
            Interlocked.Exchange(ref s.BracketedEvalsSum, 0L);
            Interlocked.Exchange(ref s.LinearStreamColumns, 0L);
            Interlocked.Exchange(ref s.LinearStreamEvalsSum, 0L);
            Interlocked.Exchange(ref s.LinearOtherColumns, 0L);
            Interlocked.Exchange(ref s.LinearOtherEvalsSum, 0L);
            for (int i = 0; i < ColumnSearchHistogramBuckets; i++)
            {
                Interlocked.Exchange(ref s.BandWidthHistogram[i], 0L);
                Interlocked.Exchange(ref s.BracketedEvalsHistogram[i], 0L);
            }
        }
    }

    public static string GetReport()
    {
        // The total is both reasons added together. For example, 900,000 pipeline and 100,000
        // gate-flood samples over 4,000 chunks give 1,000,000 samples, 250.0 per chunk and a 10.0%
        // gate-flood share.
        var (pipeline, gateFlood, chunks, classes) = GetSnapshot();
        long total = pipeline + gateFlood;

        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("=== TERRAIN SAMPLING (height-column evaluations) ===");
        sb.AppendLine();
        sb.AppendLine($"  Total height-column samples:   {total:N0}");
        sb.AppendLine($"  Generated game chunks:         {chunks:N0}");
        // This guard keeps a division by zero out of the per-chunk figure, and the total > 0 check
        // below does the same for the share line.
        if (chunks > 0)
        {
            double perChunk = (double)total / chunks;
            sb.AppendLine($"  *** SAMPLES / CHUNK:           {perChunk:F1} ***");
        }
        else
        {
            sb.AppendLine($"  (no generated chunks recorded yet)");
        }
        sb.AppendLine();
        sb.AppendLine($"  Attribution:");
        sb.AppendLine($"    Pipeline (incl. apron):      {pipeline:N0}");
        sb.AppendLine($"    Gate frontier flood:         {gateFlood:N0}");
        if (total > 0)
        {
            sb.AppendLine($"    Gate flood share:            {100.0 * gateFlood / total:F1}%");
        }

        // ---- frontier classification breakdown ----
        sb.AppendLine();
        long oob = classes[(int)FrontierClassification.OutOfBounds];
        long ocn = classes[(int)FrontierClassification.OceanMap];
        long riv = classes[(int)FrontierClassification.River];
        long hit = classes[(int)FrontierClassification.CacheHit];
        long mis = classes[(int)FrontierClassification.FullSample];
        // Every class but FullSample counts as free. For example, 100 classifications with 30 full
        // samples print 70.0% classified without a sample.
        long classTotal = oob + ocn + riv + hit + mis;
        sb.AppendLine($"  Gate frontier classification:");
        if (classTotal > 0)
        {
            sb.AppendLine($"    Out-of-bounds (free):        {oob:N0}");
            sb.AppendLine($"    Ocean map (free):            {ocn:N0}");
            sb.AppendLine($"    River (free):                {riv:N0}");
            sb.AppendLine($"    Cache hit (free):            {hit:N0}");
            sb.AppendLine($"    Full sample (paid):          {mis:N0}");
            double cheapPct = 100.0 * (classTotal - mis) / classTotal;
            sb.AppendLine($"    % classified WITHOUT sample: {cheapPct:F1}%");
        }
        else
        {
            sb.AppendLine($"    (no frontier classifications recorded yet — gate inactive)");
        }

        // ---- reachability tier breakdown ----
        var (smallStreamPossible, smallPruned, largeStreamPossible, largePruned, coneOutcomes)
            = GetGateSnapshot();
        sb.AppendLine();
        sb.AppendLine($"  Reachability tiers (chunks classified by the gate):");
        // Small and large tiers are reported on their own, each as shares of its own total. The
        // placeholder line is printed only when both are empty.
        long smallTotal = smallStreamPossible + smallPruned;
        long largeTotal = largeStreamPossible + largePruned;
        if (smallTotal > 0)
        {
            sb.AppendLine($"    Small in-S (full pipeline):  {smallStreamPossible:N0} ({100.0 * smallStreamPossible / smallTotal:F1}%)");
            sb.AppendLine($"    Small pruned (to floor):     {smallPruned:N0} ({100.0 * smallPruned / smallTotal:F1}%)");
        }
        if (largeTotal > 0)
        {
            sb.AppendLine($"    Large in-S (full pipeline):  {largeStreamPossible:N0} ({100.0 * largeStreamPossible / largeTotal:F1}%)");
            sb.AppendLine($"    Large pruned (to floor):     {largePruned:N0} ({100.0 * largePruned / largeTotal:F1}%)");
        }
        if (smallTotal == 0 && largeTotal == 0)
        {
            sb.AppendLine($"    (no reachability verdicts recorded yet — gate inactive)");
        }

        long coneLowered = coneOutcomes[(int)ConeFilterOutcome.Lowered];
        long coneKeptInS = coneOutcomes[(int)ConeFilterOutcome.KeptInS];
        long coneKeptUnknown = coneOutcomes[(int)ConeFilterOutcome.KeptFailOpenUnknown];
        // The cone shares are computed against the sum of all three outcomes, and only when that
        // sum is positive.
        long coneTotal = coneLowered + coneKeptInS + coneKeptUnknown;
        sb.AppendLine();
        sb.AppendLine($"  Cone (breadth) filter on prunable extended deps:");
        if (coneTotal > 0)
        {
            sb.AppendLine($"    Lowered (pruning fired):     {coneLowered:N0} ({100.0 * coneLowered / coneTotal:F1}%)");
            sb.AppendLine($"    Kept (dep in-S):             {coneKeptInS:N0} ({100.0 * coneKeptInS / coneTotal:F1}%)");
            sb.AppendLine($"    Kept (unknown, failed open): {coneKeptUnknown:N0} ({100.0 * coneKeptUnknown / coneTotal:F1}%)");
        }
        else
        {
            sb.AppendLine($"    (no prunable extended deps evaluated yet)");
        }

        // ---- gate flood outcomes + verdict byproducts ----
        var (floodOutcomes, byproductTrue, byproductFalse) = GetGateFloodSnapshot();
        long floodSuccess = floodOutcomes[(int)GateFloodOutcome.Success];
        long floodFailedExhausted = floodOutcomes[(int)GateFloodOutcome.FailedExhausted];
        long floodFailedBudgetLimited = floodOutcomes[(int)GateFloodOutcome.FailedBudgetLimited];
        // The flood total includes budget-limited failures. The byproduct means below divide only
        // by the flood kinds that record byproducts.
        long floodTotal = floodSuccess + floodFailedExhausted + floodFailedBudgetLimited;
        sb.AppendLine();
        sb.AppendLine($"  Gate verdict floods and byproducts (feed the cone filter's memo):");
        if (floodTotal > 0)
        {
            sb.AppendLine($"    Flood success (in-S):        {floodSuccess:N0} ({100.0 * floodSuccess / floodTotal:F1}%)");
            sb.AppendLine($"    Failed, basin exhausted:     {floodFailedExhausted:N0} ({100.0 * floodFailedExhausted / floodTotal:F1}%)");
            sb.AppendLine($"    Failed, budget-limited:      {floodFailedBudgetLimited:N0} ({100.0 * floodFailedBudgetLimited / floodTotal:F1}%, no byproducts derivable)");
            // Each mean is guarded against a zero divisor and falls back to 0. For example, 35
            // true byproducts over 10 successes print 3.5 per success.
            double trueMean = floodSuccess > 0 ? (double)byproductTrue / floodSuccess : 0;
            double falseMean = floodFailedExhausted > 0 ? (double)byproductFalse / floodFailedExhausted : 0;
            sb.AppendLine($"    Byproduct TRUE verdicts:     {byproductTrue:N0} ({trueMean:F1} per success)");
            sb.AppendLine($"    Byproduct FALSE verdicts:    {byproductFalse:N0} ({falseMean:F1} per exhausted failure)");
        }
        else
        {
            sb.AppendLine($"    (no verdict floods recorded yet — all ceiling checks hit the memo)");
        }

        var (apronComputed, apronCacheHits) = GetApronSnapshot();
        sb.AppendLine();
        sb.AppendLine($"  Barrier-aware apron precompute (step 2a):");
        // Precompute shares use computed plus cache hits as the denominator. For example, 20
        // computed and 80 hits print 20.0% and 80.0%.
        long apronTotal = apronComputed + apronCacheHits;
        if (apronTotal > 0)
        {
            sb.AppendLine($"    Computed (fresh flood):      {apronComputed:N0} ({100.0 * apronComputed / apronTotal:F1}%)");
            sb.AppendLine($"    Cache hit (amortised):       {apronCacheHits:N0} ({100.0 * apronCacheHits / apronTotal:F1}%)");
        }
        else
        {
            sb.AppendLine($"    (no apron precomputes recorded — gate inactive)");
        }

        var (apronKept, apronPruned, apronFailOpen) = GetApronConsumeSnapshot();
        long apronConsumeDecisions = apronKept + apronPruned;
        sb.AppendLine();
        sb.AppendLine($"  Barrier-aware apron consumer (step 2b):");
        // The section also prints when only fail-open queries occurred. The kept and pruned
        // percentages appear only when there are cell decisions to divide by.
        if (apronConsumeDecisions > 0 || apronFailOpen > 0)
        {
            if (apronConsumeDecisions > 0)
            {
                sb.AppendLine($"    Cells kept (reachable):      {apronKept:N0} ({100.0 * apronKept / apronConsumeDecisions:F1}%)");
                sb.AppendLine($"    Cells pruned (behind wall):  {apronPruned:N0} ({100.0 * apronPruned / apronConsumeDecisions:F1}%)");
            }
            sb.AppendLine($"    Fail-open (no mask, diamond): {apronFailOpen:N0}");
        }
        else
        {
            sb.AppendLine($"    (no apron deps consumed yet)");
        }
        // The column-search section is appended after the apron sections and before the closing
        // note, and may return early with a placeholder.
        AppendColumnSearchSection(sb);

        sb.AppendLine();
        sb.AppendLine("(Sample count is a perf metric, not a determinism oracle — it varies with");
        sb.AppendLine(" cache state and visit order; world output stays deterministic. Compare means.)");

        return sb.ToString();
    }

    private static void AppendColumnSearchSection(StringBuilder sb)
    {
        ColumnSearchSnapshot s = GetColumnSearchSnapshot();
        // Searched columns is the bracketed count plus both linear kinds. It is the denominator
        // for the bracketed share and the condition for the early return.
        long fallbackColumns = s.LinearStreamColumns + s.LinearOtherColumns;
        long searchedColumns = s.BracketedColumns + fallbackColumns;
        sb.AppendLine();
        sb.AppendLine("  Column height search (bracketed vs linear fallback):");
        if (searchedColumns == 0)
        {
            sb.AppendLine("    (no column height searches recorded yet)");
            return;
        }

        sb.AppendLine($"    Bracketed columns:           {s.BracketedColumns:N0} ({100.0 * s.BracketedColumns / searchedColumns:F1}%)");
        sb.AppendLine($"    Linear fallback (stream):    {s.LinearStreamColumns:N0}");
        sb.AppendLine($"    Linear fallback (other):     {s.LinearOtherColumns:N0}");
        if (s.BracketedColumns > 0)
        {
            // The means are taken over bracketed columns only. For example, a band sum of 200 over
            // 50 columns prints a mean of 4.0 Ys per column.
            double meanBand = (double)s.BandWidthSum / s.BracketedColumns;
            double meanEvals = (double)s.BracketedEvalsSum / s.BracketedColumns;
            sb.AppendLine($"    Uncertain band width:        mean {meanBand:F1} Ys/column");
            sb.AppendLine($"    Band Ys evaluated:           mean {meanEvals:F1} Ys/column");
            if (s.BandWidthSum > 0)
            {
                // Evaluated Ys divided by total band Ys. For example, 40 evaluated over a band sum
                // of 200 prints 20.0%.
                sb.AppendLine($"    Evaluated share of band:     {100.0 * s.BracketedEvalsSum / s.BandWidthSum:F1}% (what an in-band search could still cut)");
            }
        }
        if (s.LinearStreamColumns > 0)
        {
            sb.AppendLine($"    Linear (stream) Ys eval'd:   mean {(double)s.LinearStreamEvalsSum / s.LinearStreamColumns:F1} Ys/column");
        }
        if (s.LinearOtherColumns > 0)
        {
            sb.AppendLine($"    Linear (other) Ys eval'd:    mean {(double)s.LinearOtherEvalsSum / s.LinearOtherColumns:F1} Ys/column");
        }

        // Both histograms use BracketedColumns as the total, because every bracketed search adds
        // one count to each, so their buckets sum to that count.
        AppendColumnSearchHistogram(sb, "Uncertain band width distribution (Ys)", s.BandWidthHistogram, s.BracketedColumns);
        AppendColumnSearchHistogram(sb, "Band Ys evaluated distribution (Ys)", s.BracketedEvalsHistogram, s.BracketedColumns);
    }

    private static void AppendColumnSearchHistogram(StringBuilder sb, string title, long[] histogram, long total)
    {
        if (total <= 0)
        {
            return;
        }
        sb.AppendLine($"    {title}:");
        // The running sum gives the cumulative percentage. Empty buckets are skipped in the output
        // but leave the cumulative share unchanged.
        long running = 0;
        for (int i = 0; i < ColumnSearchHistogramBuckets; i++)
        {
            running += histogram[i];
            if (histogram[i] == 0)
            {
                continue;
            }
            string label = ColumnSearchBucketLabel(i);
            // Per-bucket and cumulative shares are of the same total. For example, with a total of
            // 10 and buckets 0:2 and 1:3, the lines show 20.0% cum 20.0%, then 30.0% cum 50.0%.
            sb.AppendLine($"      {label,9}: {histogram[i],13:N0} ({100.0 * histogram[i] / total,5:F1}%, cum {100.0 * running / total,5:F1}%)");
        }
    }
}
