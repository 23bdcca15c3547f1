/*
 * Coordinates background generation of watershed chunks at three scales (Small, Large, Massive),
 * each advanced through an ordered series of numbered work units. Callers either push targets
 * through PushIfReady or block in the Ensure methods, which queue the target, help drain the
 * region queues on their own thread and wait on a shared per-chunk completion waiter. Worker
 * threads pop items from work regions, resolve each item's parent, child, neighbour and extended
 * dependencies, register blocked items as waiters that their dependencies re-push on completion,
 * and run executors for items that are ready. The in-flight map, completion cache,
 * permanent-failure map and completion waiters are shared by all of these paths, while a pressure
 * monitor limits how many workers may start new units and suppresses speculative prewarming around
 * recently requested cells. Idle workers also run a throttled hang recovery that re-seeds lost
 * work and breaks circular waits.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkRegions;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Terrain;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.Profiling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thread = System.Threading.Thread;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkCoordinator;

/// <summary>
/// Executors receive this instance as the context argument of Execute, so a running work unit
/// reaches the coordinator's public lookup, push and Ensure methods through it while the unit's
/// claim is held.
/// </summary>
public class WorkCoordinator : IWorkCoordinatorContext, IDisposable, IWavefrontBand
{
    // The pressure monitor is how this class learns what is actually happening to memory:
    // how full the chunk cache is and whether chunks are being written out to make room.
    // Everything it decides - holding new work back and skipping prewarming - comes from one
    // place on purpose, so the throttling it reports is the same thing as the throttling it performs.
    private readonly GenerationPressureMonitor pressure;

    /// <summary>
    /// Headroom below the budget that the largest cone is allowed to fill. Generating one chunk has to be able to
    /// hold a whole cone at once, and the cache also holds everything already generated for other work - so sizing the
    /// cone to the budget exactly would leave nowhere for the rest of the work to live.
    /// </summary>
    private const double WorkingSetSafetyFactor = 1.5;

    /// <summary>
    /// Worker threads currently allowed to BEGIN a new unit of work. Every worker stays where it is either way, so
    /// a worker mid-unit still finishes it and releases its claim - except that when
    /// <see cref="WorkersAllowedToTakeNewWork"/> drops, any worker that has just finished a unit holds off taking the
    /// next one until this comes back down.
    /// </summary>
    private int _workersTakingNewWork;

    /// <summary>
    /// How long a worker holds off while too many of its peers are already working. Under pressure fewer workers
    /// running keeps the units that do run progressing instead of being written out and read straight back.
    /// Kept short, so a worker does not do nothing at all between units.
    /// </summary>
    private const int HeldBackWorkerWaitMs = 25;

    // The coordinator has no natural back-pressure: anything that can reach a chunk can queue work for one.
    // Speculative prefetch is throughput that exists only when the workers would otherwise idle,
    // so it stops above this depth even when workers are free - which is what makes it the cheapest behaviour to shed
    // under load rather than the most expensive one.
    private const int PrefetchSoftCap = 4096;

    /// <summary>
    /// Number of consecutive empty batch attempts an Ensure caller tolerates before it switches to
    /// a timed wait on its completion waiter; the counter is compared with greater-than, so with 5
    /// it is the sixth empty attempt that triggers the wait.
    /// </summary>
    private const int EmptyBatchesBeforeIdleWait = 5;

    // Duration an Ensure waits for its own completion announcement between
    // progress probes.
    //   * Cheapest when the worker that owns the item is inside it - the announcement
    //     arrives inside the wait.
    //   * That is also the whole cost
    //     when the announcement is lost and the chunk never reaches the Ensure
    //     at all: the only place a lost announcement is recovered is here.
    private const int IdleWaiterWaitMilliseconds = 8;

    private readonly WatershedGeneration watershedGeneration;
    private readonly WatershedChunkStorage chunkStorage;
    private readonly ICoreServerAPI api;
    private readonly WorkRegionManager workRegionManager;
    private readonly ExecutorFactory executorFactory;
    /// <summary>
    /// Set only at the very end of Dispose, so a repeated Dispose returns at once while a first one
    /// still runs through every teardown step.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Backing field for PushDelegate; it caches the method-group delegate for
    /// workRegionManager.Push so the many calls that hand a push callback to regions reuse one
    /// delegate instance instead of creating a new one each time.
    /// </summary>
    private Action<WorkItem>? _pushDelegate;

    /// <summary>
    /// Every worker thread ever started is appended here, only from StartWorkerThread under
    /// _startupLock; threads that exit on idle stay in the list, and Dispose joins whichever are
    /// still alive before clearing it.
    /// </summary>
    private readonly List<Thread> _workerThreads = [];
    /// <summary>
    /// Checked by worker loops, Ensure loops and SignalWorkAvailable on every pass; volatile so the
    /// single write in Dispose becomes visible to those threads without any lock.
    /// </summary>
    private volatile bool _shutdownRequested;
    /// <summary>
    /// Flips to true once, under _startupLock, right after the first full StartWorkers call, and is
    /// never reset; later starts only top up missing workers.
    /// </summary>
    private volatile bool _workersStarted;
    private readonly object _startupLock = new();
    /// <summary>
    /// An AutoResetEvent releases at most one waiting worker per Set. It is set by the region
    /// manager's work-added callback and by MarkChunkPermanentlyFailed, and Dispose sets it once
    /// per thread so each waiting worker wakes and sees the shutdown flag.
    /// </summary>
    private readonly AutoResetEvent _workAvailableSignal = new(false);
    /// <summary>
    /// One waiter per (x, z, scale) currently being ensured, shared by every concurrent Ensure call
    /// for that chunk and reference-counted, so the caller that drops the last reference removes
    /// and disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int, ChunkScale), ChunkCompletionWaiter> _completionWaiters = [];
    /// <summary>
    /// Number of WorkerLoop bodies currently running: incremented on loop entry and decremented in
    /// its finally, so it drops when a worker exits on idle. EnsureWorkersStarted compares it with
    /// TargetWorkerCount to decide whether to start replacements.
    /// </summary>
    private int _activeWorkerCount;
    /// <summary>
    /// IDs held by live workers. A new worker takes the smallest free positive ID and returns it
    /// when its loop ends, so thread names are reused after idle exits instead of growing without
    /// bound.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _usedWorkerIds = [];
    /// <summary>
    /// Failure count per work item, incremented by HandleWorkItemFailure and removed either when
    /// the item later completes in ExecuteClaimedWorkUnit or when it is declared permanently
    /// failed.
    /// </summary>
    private readonly ConcurrentDictionary<WorkItemKey, int> _retryCount = [];
    /// <summary>
    /// Items a thread has claimed for processing. The TryAdd on this map is the claim itself: only
    /// the thread whose TryAdd succeeds processes that WorkItemKey, and every path removes the
    /// entry again in a finally.
    /// </summary>
    private readonly ConcurrentDictionary<WorkItemKey, InFlightInfo> _inFlightItems = [];
    /// <summary>
    /// Highest completed unit seen per chunk, with the time of its last publication. It answers
    /// dependency checks without reading chunks, is only ever raised by NotifyDependencyComplete,
    /// and is swept by age once it grows past the trim trigger.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int, ChunkScale), CompletionCacheEntry> _chunkCompletionCache = [];

    // Entry count above which the completion cache is swept for entries older than the eviction horizon.
    private readonly int _completionCacheTrimTrigger;
    /// <summary>
    /// Time of the last trim attempt. The compare-exchange on it lets exactly one thread per
    /// throttle window go on to look at the cache size.
    /// </summary>
    private long _lastCompletionCacheTrimTicks;
    /// <summary>
    /// 1 while a background sweep task is running, 0 otherwise; the exchange on it keeps at most
    /// one sweep running at a time even across throttle windows.
    /// </summary>
    private int _completionCacheTrimRunning;
    /// <summary>
    /// A sweep removes entries whose last publication is more than 60 seconds old; any later notice
    /// for the same chunk refreshes the timestamp and keeps it.
    /// </summary>
    private static readonly long CompletionCacheEvictionHorizonTicks = TimeSpan.FromSeconds(60).Ticks;
    /// <summary>
    /// Minimum gap of 30 seconds between trim attempts, measured from the last thread that won the
    /// compare-exchange.
    /// </summary>
    private static readonly long CompletionCacheTrimThrottleTicks = TimeSpan.FromSeconds(30).Ticks;

    /// <summary>
    /// Threads currently inside the Ensure flow (so other threads know where work is but is not yet being processed).
    /// Key: thread ID, Value: info about what the thread is ensuring.
    /// </summary>
    private readonly ConcurrentDictionary<int, EnsuringInfo> _threadsCurrentlyEnsuring = [];

    /// <summary>
    /// Nesting depth of Ensure for the current thread.
    /// </summary>
    [ThreadStatic]
    private static int _ensureNestingDepth;

    /// <summary>
    /// A failing item is re-queued on its first three failures; the fourth failure makes the retry
    /// count 4, which exceeds this limit, so HandleWorkItemFailure logs the error and marks the
    /// chunk permanently failed.
    /// </summary>
    private const int MaxRetries = 3;
    /// <summary>
    /// Upper bound on items counted as processed in one TryProcessRegionBatch call. Items re-queued
    /// because another thread holds them, or dropped because they are already waiting, are not
    /// counted and do not use up the batch.
    /// </summary>
    private const int MaxBatchSize = 50;

    /// <summary>
    /// Per-thread timestamp, so each Ensure caller throttles its own capacity checks without
    /// contending with others; the interval of 5,000,000 ticks at 100 ns per tick is 500 ms.
    /// </summary>
    [ThreadStatic]
    private static long _lastCapacityCheckTicks;
    private const long CapacityCheckIntervalTicks = 5_000_000L; // 500 ms

    private const int MaxDetailedExamples = 5;
    /// <summary>
    /// Time of the last hang-recovery attempt. It is advanced by compare-exchange in
    /// CheckForHangCondition, so at most one idle worker runs recovery per HangRecoveryCooldownMs
    /// of one second.
    /// </summary>
    private long _lastHangRecoveryTicks;
    private const int HangRecoveryCooldownMs = 1000;

    /// <summary>
    /// Maps a chunk to the lowest work unit at which it failed permanently. Any request for that
    /// unit or a higher one is treated as failed, while lower units of the same chunk can still be
    /// requested and run.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int, ChunkScale), int> _permanentlyFailedChunks = [];

    /// <summary>
    /// Bounded list of creation-only targets produced around anchors by
    /// TryProduceSpeculativeTargets and consumed by idle workers in TryProcessSpeculativeWork.
    /// </summary>
    private readonly SpeculativeWorkList _speculativeWorkList = new();

    /// <summary>
    /// Per-thread throttle for TryProduceSpeculativeTargets, so each worker refills the speculative
    /// list at most once per configured interval regardless of what other workers do.
    /// </summary>
    [ThreadStatic]
    private static long _lastSpeculativeProduceTicks;
    /// <summary>
    /// Per-thread scratch sets reused across produce runs; each run clears them first, which avoids
    /// allocating two sets on every refill.
    /// </summary>
    [ThreadStatic]
    private static HashSet<(int x, int z)>? _produceVisitedScratch;
    [ThreadStatic]
    private static HashSet<(int x, int z)>? _produceAnchorsScratch;

    // Massive cells whose every scale already exists; the producer skips them until the set is reset at its cap.
    private readonly ConcurrentDictionary<(int x, int z), byte> _fullyCreatedCells = [];
    /// <summary>
    /// Approximate because it is incremented separately from the dictionary add and reset
    /// separately from the clear; it only decides when _fullyCreatedCells is emptied.
    /// </summary>
    private int _fullyCreatedApproxCount;
    /// <summary>
    /// Cap on remembered fully created cells; reaching 131,072 clears the whole set, after which
    /// cells are simply checked again by the producer.
    /// </summary>
    private const int FullyCreatedCellCap = 131072;

    /// <summary>
    /// An idle worker pops at most eight speculative targets per call, discarding stale ones,
    /// before giving up and falling back to idle escalation.
    /// </summary>
    private const int SpeculativePopAttempts = 8;
    private const int LargeChunksPerMassiveAxis = 2;
    private const int SmallChunksPerMassiveAxis = 4;
    /// <summary>
    /// At most six anchors are scanned per produce run, in the enumeration order of the anchor set,
    /// even when the production and scan budgets are not yet spent.
    /// </summary>
    private const int MaxAnchorsPerScan = 6;
    private const int SpeculativeInnerMinMassiveCells = 2;
    /// <summary>
    /// A produce run stops after examining 1,024 cells; cells already visited in this run or known
    /// to be fully created are skipped without counting toward this limit.
    /// </summary>
    private const int SpeculativeMaxCellsScannedPerProduce = 1024;
    /// <summary>
    /// Each half of the anchor TTL needs at least two live anchors before a drift direction is
    /// computed, so a single stray request cannot define a direction.
    /// </summary>
    private const int MinAnchorsPerDriftHalf = 2;
    /// <summary>
    /// The shift between the two centroids must be at least three quarters of a massive cell for
    /// drift to count; smaller movement leaves the scan unbiased.
    /// </summary>
    private const float MinDriftMagnitudeMassiveCells = 0.75f;

    // Recently requested massive cells and when they were last requested.
    private readonly ConcurrentDictionary<(int x, int z), long> _recentAnchorCells = [];
    /// <summary>
    /// Time of the most recent anchor across all cells; zero means no request has been recorded
    /// yet, which MillisecondsSinceLastRequest reports as -1.
    /// </summary>
    private long _lastAnchorRecordedTicks;
    /// <summary>
    /// Anchors older than three seconds no longer count as live for speculation, retention or
    /// drift.
    /// </summary>
    private static readonly long RecentAnchorTtlTicks = TimeSpan.FromSeconds(3).Ticks;

    /// <summary>
    /// A worker exits after five seconds in which it repeatedly found nothing queued, in flight or
    /// waiting anywhere in the system.
    /// </summary>
    private const int WorkerIdleExitThresholdMs = 5000;
    /// <summary>
    /// Idle escalation in WorkerLoop: about 100 spin-waits, then ten one-millisecond sleeps, then
    /// timed waits on the work signal, after which the cycle starts again with spins.
    /// </summary>
    private const int MaxSpinBeforeSleep = 100;
    private const int MaxSleepBeforeWait = 10;

    /// <summary>
    /// North, east, south, west in that order. PinWorkUnitChunks and UnpinWorkUnitChunks both
    /// iterate this array, mapping index i to bit i + 1 of the pin mask, so the two stay consistent
    /// as long as they share it.
    /// </summary>
    private static readonly (int dx, int dz)[] CardinalOffsets = [(0, -1), (1, 0), (0, 1), (-1, 0)];

    internal static bool VerboseHangDiagnostics = false;

    /// <summary>
    /// The pressure monitor is built first, and building it measures whether the largest cone fits
    /// the chunk pool budget and reports once if it does not.
    /// </summary>
    public WorkCoordinator(WatershedGeneration watershedGeneration, WatershedChunkStorage chunkStorage, ICoreServerAPI api,
        int regionSize, GenTerraSampler terrainSampler)
    {
        this.watershedGeneration = watershedGeneration;
        this.chunkStorage = chunkStorage;
        this.api = api;
        pressure = BuildPressureMonitor(this.chunkStorage, this.api);
        workRegionManager = new WorkRegionManager();
        executorFactory = new ExecutorFactory(this.api, regionSize, terrainSampler);
        // The trim trigger scales with the memory budget: the budget divided by 16384, clamped to
        // between 65,536 and 1,000,000 entries. For example a budget of 4 GiB gives 4,294,967,296
        // / 16,384 = 262,144 entries before age sweeps start.
        _completionCacheTrimTrigger = Math.Clamp(
            (int)(WatershedsConfigAccess.Instance.CalculatedCacheSizes.MemoryBudgetBytes / 16384L), 65536, 1_000_000);
    }

    /// <summary>
    /// Created on first use; concurrent first uses may each create an equivalent delegate, and
    /// whichever assignment lands last is kept.
    /// </summary>
    private Action<WorkItem> PushDelegate => _pushDelegate ??= workRegionManager.Push;

    /// <summary>
    /// Static so it can run from the constructor before any instance state is needed; it wires the
    /// monitor and immediately checks the working-set fit.
    /// </summary>
    private static GenerationPressureMonitor BuildPressureMonitor(WatershedChunkStorage storage, ICoreServerAPI api)
    {
        ILogger? logger = api?.Logger;
        // The monitor reads cache fill through this callback each time it is consulted, so it
        // always sees live values; a null storage yields a default report.
        var monitor = new GenerationPressureMonitor(
            () => storage?.GetChunkCacheFill() ?? default(ChunkCacheFillReport), logger);
        WarnIfWorkingSetDoesNotFit(monitor, storage);
        return monitor;
    }

    /// <summary>
    /// Compares the memory the largest cone needs against the chunk pool budget and reports it to the monitor when
    /// it does not fit.
    /// </summary>
    private static void WarnIfWorkingSetDoesNotFit(GenerationPressureMonitor monitor, WatershedChunkStorage storage)
    {
        // Uses the scale whose cone covers the most chunks, since that cone bounds the working set
        // one unit can require at once.
        var (scale, coneChunks) = LargestCone();
        if (coneChunks <= 0)
            return;

        // Measured bytes per chunk at that scale; when storage is null or has no measurement yet,
        // no estimate can be made and no warning is issued.
        long chunkBytes = storage?.MeasuredChunkBytes(scale) ?? 0;
        if (chunkBytes <= 0)
            return;

        // Example: a cone of 1,201 chunks at 1 MiB each needs 1,201 × 1 MiB × 1.5 ≈ 1,801 MiB; any
        // chunk pool budget below that triggers the report.
        long neededBytes = (long)(coneChunks * (double)chunkBytes * WorkingSetSafetyFactor);
        long budgetBytes = WatershedsConfigAccess.Instance.CalculatedCacheSizes.ChunkPoolBudgetBytes;
        if (neededBytes <= budgetBytes)
            return;

        // Chooses the explanation text from the config switch, so the message matches whether
        // slowing down under memory pressure is enabled.
        string consequence = WatershedsConfigAccess.SLOW_GENERATION_WHEN_MEMORY_IS_TIGHT
            ? "Generation will run slower on purpose - no prewarming ahead of you, and only a few threads picking up new work - so it keeps moving instead of writing chunks out and reading them straight back in."
            : "Slowing generation down when memory is tight is switched off, so expect long stalls while chunks are written out and read straight back in.";

        const long bytesPerMegabyte = 1024L * 1024L;
        // Both sizes are shown in whole megabytes, rounded down by integer division, together with
        // the configured stream length of the world.
        monitor.ReportWorkingSetDoesNotFit(
            $"[Watersheds] Generating one chunk here can need about {coneChunks:N0} chunks of watershed data in memory " +
            $"at once (~{neededBytes / bytesPerMegabyte:N0} MB), and there is only room for about {budgetBytes / bytesPerMegabyte:N0} MB. " +
            $"{consequence} This world is locked to MaxStreamLength {WatershedsConfigAccess.MAX_STREAM_LENGTH} and cannot be changed; " +
            "new worlds made with a smaller value need much less memory.");
    }

    /// <summary>
    /// Scales with an empty layout have no work units and are skipped. Only a strictly larger count
    /// replaces the current pick, so ties keep the earlier scale, and (Small, 0) is returned when
    /// every layout is empty, which the caller treats as nothing to check.
    /// </summary>
    private static (ChunkScale scale, long chunks) LargestCone()
    {
        ChunkScale largestScale = ChunkScale.Small;
        long largestChunks = 0;
        foreach (var scale in new[] { ChunkScale.Small, ChunkScale.Large, ChunkScale.Massive })
        {
            if (WorkUnitDefinitions.Layout(scale).IsEmpty)
                continue;

            long chunks = DiamondChunkCount(ConeReachInScaleChunks(scale));
            if (chunks > largestChunks)
            {
                largestChunks = chunks;
                largestScale = scale;
            }
        }
        return (largestScale, largestChunks);
    }

    /// <summary>
    /// Number of grid cells within taxicab distance r of a centre, 2r² + 2r + 1. For r = 3 that is
    /// 18 + 6 + 1 = 25; r = 0 gives the single centre cell and a negative radius gives zero.
    /// </summary>
    private static long DiamondChunkCount(int radius)
    {
        if (radius <= 0)
            return radius == 0 ? 1 : 0;

        long r = radius;
        return 2L * r * r + 2L * r + 1L;
    }

    /// <summary>
    /// Claims one of the slots that allow a worker to begin a new unit of work. The limit is read at the moment a
    /// worker is about to take new work, rather than when work was queued.
    /// </summary>
    private bool TryStartTakingNewWork()
    {
        // The limit is read once per attempt; without pressure it is int.MaxValue, so the loop
        // below can only fail on contention, never on the limit.
        int limit = WorkersAllowedToTakeNewWork();

        // A simple compare-and-swap loop: the check has to be
        // against the current count under concurrent claims, not against a snapshot of it.
        while (true)
        {
            int current = Volatile.Read(ref _workersTakingNewWork);
            if (current >= limit)
                return false;

            // If another thread changed the count between the read and the exchange, the exchange
            // fails and the loop re-reads the count and re-checks it against the same limit before
            // trying again.
            if (Interlocked.CompareExchange(ref _workersTakingNewWork, current + 1, current) == current)
                return true;
        }
    }

    /// <summary>
    /// Releases the claim <see cref="TryStartTakingNewWork"/> granted.
    /// </summary>
    private void FinishTakingNewWork()
    {
        // Must pair with every successful TryStartTakingNewWork; WorkerLoop calls it in a finally
        // so an exception escaping a batch cannot leak a slot and permanently lower the number of
        // workers that may start work.
        Interlocked.Decrement(ref _workersTakingNewWork);
    }

    /// <summary>
    /// Holds a worker off for <see cref="HeldBackWorkerWaitMs"/> while queued work exists but no more workers may
    /// take it (see <see cref="TryStartTakingNewWork"/>).
    /// </summary>
    private static void WaitBeforeTakingNewWork()
    {
        // A plain sleep rather than a wait on the work signal, because work already exists; the
        // worker is waiting for a slot to free up, not for new work to arrive.
        Thread.Sleep(HeldBackWorkerWaitMs);
    }

    /// <summary>
    /// The number of worker threads now allowed to take new work at a time.
    ///
    /// The count of workers is limited only while the pressure monitor asks for it; otherwise this is effectively
    /// infinite, so workers behave exactly as before.
    /// </summary>
    private int WorkersAllowedToTakeNewWork()
    {
        // The monitor decides when to limit; this method only turns that decision into a number of
        // concurrent slots.
        if (!pressure.LimitWorkersTakingNewWork)
            return int.MaxValue;

        return MinimumWorkersTakingNewWork;
    }

    /// <summary>
    /// Floor of four workers taking new work under pressure, raised by the config value when that
    /// is larger.
    /// </summary>
    private static int MinimumWorkersTakingNewWork
    {
        get
        {
            int configured = WatershedsConfigAccess.MIN_WORKERS_WHEN_MEMORY_IS_CRITICAL;
            const int defaultMinimum = 4;

            // Example: a configured value of 0 or less gives 4, a value of 2 also gives 4 because
            // of the floor, and 6 gives 6.
            if (configured <= 0)
                return defaultMinimum;

            return Math.Max(configured, defaultMinimum);
        }
    }

    /// <summary>
    /// Plain storage lookups that never queue work; null means storage returned no chunk for that
    /// coordinate.
    /// </summary>
    public SmallWatershedChunk? TryGetSmallChunk(int x, int z)
        => chunkStorage.GetSmall((x, z));

    public LargeWatershedChunk? TryGetLargeChunk(int x, int z)
        => chunkStorage.GetLarge((x, z));

    public MassiveWatershedChunk? TryGetMassiveChunk(int x, int z)
        => chunkStorage.GetMassive((x, z));

    /// <summary>
    /// Resolves the work unit a chunk actually still needs to advance to, accounting both for the chunk's own
    /// completion state and for cross-scale entry gates from larger parents that may currently block this chunk's
    /// progression.
    /// </summary>
    private int GetEffectiveNextWorkUnit(WatershedChunk? chunk, ChunkScale scale)
    {
        // A missing chunk reports -1; when the completed unit is still below the layout's first
        // unit, the chunk needs that first unit before anything else.
        int completedLocalUnit = chunk?.CompletedWorkUnit ?? -1;
        var layout = WorkUnitDefinitions.Layout(scale);
        if (completedLocalUnit < layout.First)
            return layout.First;

        // Cross-scale entry gates: when this chunk sits between a gate's local prerequisite and its gated unit,
        // and the parent has not reached the unit the gate requires, surface the gate
        // as a parent-advance target so the work coordinator advances the parent first.
        if (scale.ParentScale() is { } parentScale)
        {
            var (cx, cz) = chunk!.GetCoordinate();
            // The parent cell is one ancestor level up from this chunk's coordinate.
            var (parentCx, parentCz) = WorkItem.AncestorCoordinate(cx, cz, 1);
            var parentLayout = WorkUnitDefinitions.Layout(parentScale);

            // Example: a gate with LocalPrerequisite 5, LocalGatedUnit 8 and ParentRequiredUnit
            // 20, on a chunk that has completed 6 under a parent that has completed 17, returns
            // 18, a parent-scale unit that BuildWorkUnitDependencies turns into a wait on the
            // parent.
            foreach (var gate in CrossScaleGates.For(scale))
            {
                if (completedLocalUnit >= gate.LocalPrerequisite && completedLocalUnit < gate.LocalGatedUnit)
                {
                    var parent = GetChunk(parentCx, parentCz, parentScale);
                    // A parent that storage does not return is treated as having completed its
                    // layout's first unit.
                    int parentCompleted = parent?.CompletedWorkUnit ?? parentLayout.First;
                    if (parentCompleted < gate.ParentRequiredUnit)
                        return parentCompleted + 1;
                }
            }
        }

        // No gate applies, so the chunk simply needs the unit after its last completed one.
        return completedLocalUnit + 1;
    }

    /// <summary>
    /// Turns the effective next unit into the items to wait on, choosing by the scale that unit
    /// belongs to: the parent at that unit, the 2x2 child block, or the chunk's own next unit. The
    /// result is lazy and is enumerated by the caller.
    /// </summary>
    private IEnumerable<WorkItem> BuildWorkUnitDependencies(WorkItem item, int effectiveNextNeeded)
    {
        var itemScale = item.Scale;
        var nextScale = WorkUnitDefinitions.GetScaleForWorkUnit(effectiveNextNeeded);

        // Parent gate: wait only for that ancestor instead of blocking the next child on extra windows.
        if (nextScale == itemScale.ParentScale())
        {
            // Only the parent at the needed unit is yielded, so this item becomes eligible again
            // as soon as the parent reaches that unit.
            yield return WorkItem.ForParentScale(item.ChunkX, item.ChunkZ, effectiveNextNeeded);
            yield break;
        }

        // Child aggregation: the chunk waits on each of the four child slots in its 2x2 block that has not yet
        // passed the child layout's last unit. Children that are already complete are skipped.
        if (nextScale == itemScale.ChildScale())
        {
            // Example: a chunk at (3, 5) has children (6, 10), (6, 11), (7, 10) and (7, 11),
            // visited in that order.
            int childBaseX = item.ChunkX * 2;
            int childBaseZ = item.ChunkZ * 2;
            int childLast = WorkUnitDefinitions.Layout(nextScale).Last;
            // A fixed visiting order, so every worker picks the same targets for the same chunk.
            for (int dx = 0; dx <= 1; dx++)
            {
                for (int dz = 0; dz <= 1; dz++)
                {
                    int childX = childBaseX + dx;
                    int childZ = childBaseZ + dz;
                    var childChunk = GetChunk(childX, childZ, nextScale);
                    // A child that storage does not return is waited on at its slope-sample unit,
                    // the unit that creates it; an existing child is waited on at whatever
                    // GetEffectiveNextWorkUnit reports for it.
                    int childState = childChunk is null
                        ? WorkUnitDefinitions.SlopeSampleWorkUnit(nextScale)
                        : GetEffectiveNextWorkUnit(childChunk, nextScale);
                    // Children already past the child layout's last unit need no wait; when all
                    // four are finished nothing is yielded and callers see an empty list.
                    if (childState > childLast)
                        continue;
                    yield return new WorkItem(childX, childZ, childState);
                }
            }
            yield break;
        }

        // Same scale: the chunk's own next unit.
        yield return new WorkItem(item.ChunkX, item.ChunkZ, effectiveNextNeeded);
    }

    /// <summary>
    /// Pushes the target work unit for a specific chunk when it lies within the map and is neither already past the
    /// target nor permanently failed. Silently returns otherwise.
    /// </summary>
    public void PushIfReady(int chunkX, int chunkZ, int targetWorkUnit)
    {
        // The scale comes from the target unit, since every unit number belongs to exactly one
        // scale.
        var scale = WorkUnitDefinitions.GetScaleForWorkUnit(targetWorkUnit);

        // Whether the coordinate is within map bounds depends on the SMALL cells it spans, not on its own scale.
        int smallCellsPerAxis = scale.SmallChunksPerAxis();
        // Example: a target two small cells wide at (10, 3) spans small cells (20, 6) through (21,
        // 7); both corners must lie inside the map or the push is dropped.
        int firstSmallX = chunkX * smallCellsPerAxis;
        int firstSmallZ = chunkZ * smallCellsPerAxis;
        if (!IsSmallChunkInBounds(firstSmallX, firstSmallZ))
            return;
        if (!IsSmallChunkInBounds(firstSmallX + smallCellsPerAxis - 1, firstSmallZ + smallCellsPerAxis - 1))
            return;

        // The anchor is recorded before the completion check, so even a request for an already
        // finished chunk keeps speculation alive around where it was asked for.
        RecordSpeculativeAnchor(chunkX, chunkZ, scale);

        var item = new WorkItem(chunkX, chunkZ, targetWorkUnit);
        var chunk = GetChunk(chunkX, chunkZ, scale);

        // Targets the chunk has already reached are dropped without touching the queue.
        if (chunk is not null && chunk.CompletedWorkUnit >= targetWorkUnit)
            return;

        // A chunk that failed at or below this unit is never queued again.
        if (IsChunkPermanentlyFailed(chunkX, chunkZ, scale, targetWorkUnit))
            return;

        workRegionManager.Push(item);
    }

    /// <summary>
    /// Pushes a speculative follow-up target under the queue's soft cap. Same semantics as PushIfReady otherwise.
    /// </summary>
    public void TryPushIfReadyUnderCap(int chunkX, int chunkZ, int targetWorkUnit)
    {
        // The count is approximate, so concurrent pushes can take the queue somewhat past the soft
        // cap; the check only keeps speculative follow-ups from piling up.
        if (workRegionManager.GetTotalApproximateCount() >= PrefetchSoftCap)
            return;

        PushIfReady(chunkX, chunkZ, targetWorkUnit);
    }

    /// <summary>
    /// Get the WatershedGeneration instance for generation.
    /// </summary>
    public WatershedGeneration GetWatershedGeneration()
        => watershedGeneration;

    /// <summary>
    /// Each Ensure variant returns null on shutdown, out-of-bounds coordinates or permanent
    /// failure, and returns whatever chunk currently exists, possibly short of the target or null,
    /// when a worldgen pause asks callers to bail.
    /// </summary>
    public SmallWatershedChunk EnsureSmallChunkAtWorkUnit(int x, int z, int targetWorkUnit)
        => EnsureChunkAtWorkUnitInternal(x, z, targetWorkUnit, ChunkScale.Small, TryGetSmallChunk, IsSmallChunkInBounds);

    public LargeWatershedChunk EnsureLargeChunkAtWorkUnit(int x, int z, int targetWorkUnit)
        => EnsureChunkAtWorkUnitInternal(x, z, targetWorkUnit, ChunkScale.Large, TryGetLargeChunk, IsLargeChunkInBounds);

    public MassiveWatershedChunk EnsureMassiveChunkAtWorkUnit(int x, int z, int targetWorkUnit)
        => EnsureChunkAtWorkUnitInternal(x, z, targetWorkUnit, ChunkScale.Massive, TryGetMassiveChunk, IsMassiveChunkInBounds);

    public SmallWatershedChunk EnsureSmallChunkAtStage(int x, int z, GenerationStage stage)
    {
        // A stage maps to its last work unit, so ensuring a stage means ensuring every unit up to
        // the end of that stage.
        int targetWorkUnit = WorkUnitDefinitions.GetLastWorkUnitForStage(stage);
        return EnsureSmallChunkAtWorkUnit(x, z, targetWorkUnit);
    }

    public LargeWatershedChunk EnsureLargeChunkAtStage(int x, int z, GenerationStage stage)
    {
        int targetWorkUnit = WorkUnitDefinitions.GetLastWorkUnitForStage(stage);
        return EnsureLargeChunkAtWorkUnit(x, z, targetWorkUnit);
    }

    public MassiveWatershedChunk EnsureMassiveChunkAtStage(int x, int z, GenerationStage stage)
    {
        int targetWorkUnit = WorkUnitDefinitions.GetLastWorkUnitForStage(stage);
        return EnsureMassiveChunkAtWorkUnit(x, z, targetWorkUnit);
    }

    private TChunk? EnsureChunkAtWorkUnitInternal<TChunk>(int x, int z, int targetWorkUnit, ChunkScale scale,
        Func<int, int, TChunk?> tryGetChunk, Func<int, int, bool> isInBounds)
        where TChunk : WatershedChunk
    {
        // Checked before any state is touched, so no waiter or ensuring record is created during
        // shutdown.
        if (_shutdownRequested)
            return null;
        if (!isInBounds(x, z))
            return null;
        // Every Ensure refreshes the anchor for the requested chunk's massive cell, which is what
        // keeps speculative prewarming running near active requests.
        RecordSpeculativeAnchor(x, z, scale);

        // Fast path: a chunk already at or past the target returns without starting workers,
        // creating a waiter or queueing anything.
        var existing = tryGetChunk(x, z);
        if (existing is not null && existing.CompletedWorkUnit >= targetWorkUnit)
            return existing;

        // Check if this chunk is permanently failed - if so, return null immediately to allow graceful degradation
        if (IsChunkPermanentlyFailed(x, z, scale, targetWorkUnit))
            return null;

        // Exit if shutdown was initiated while we were processing
        if (_shutdownRequested)
            return null;

        // Workers are started lazily by the first Ensure that actually has to wait, and restarted
        // here if they exited on idle.
        EnsureWorkersStarted();

        var key = (x, z, scale);
        ChunkCompletionWaiter waiter;
        // Gets or joins the shared waiter. GetOrAdd may run the factory and still return another
        // thread's waiter, so a locally created instance is disposed unless it is the stored one.
        // A waiter whose references already reached zero refuses TryAddRef; it is removed, only if
        // still mapped to that exact instance, and the loop retries, so a caller never joins a
        // waiter that is being disposed.
        while (true)
        {
            ChunkCompletionWaiter? created = null;
            var existingWaiter = _completionWaiters.GetOrAdd(key, _ =>
                created = new ChunkCompletionWaiter(targetWorkUnit));
            // Reference equality with the instance this call created means this call's factory won
            // the insert, so the new waiter is used without an extra TryAddRef.
            if (ReferenceEquals(existingWaiter, created))
            {
                waiter = existingWaiter;
                break;
            }
            created?.Dispose();

            if (existingWaiter.TryAddRef())
            {
                waiter = existingWaiter;
                break;
            }
            _completionWaiters.TryRemove(new KeyValuePair<(int, int, ChunkScale), ChunkCompletionWaiter>(key, existingWaiter));
        }

        // Each caller passes its own target to UpdateTarget; the waiter's TargetWorkUnit is what
        // TrySignalCompletions and TrySignalCompletion compare completed units against.
        waiter.UpdateTarget(targetWorkUnit);

        // The per-thread record exposes what this thread is ensuring; when Ensure is called from
        // inside another Ensure on the same thread, the outer record is saved here and restored in
        // the finally.
        int threadId = Environment.CurrentManagedThreadId;
        var (targetRegionX, targetRegionZ) = WorkRegion.GetRegionForChunk(x, z, scale);
        bool hadPreviousInfo = _threadsCurrentlyEnsuring.TryGetValue(threadId, out var previousInfo);
        // The depth is raised before the record is written, so the stored NestingDepth is 1 for an
        // outermost call, 2 for an Ensure made while another is running on the same thread, and so
        // on.
        _ensureNestingDepth++;
        _threadsCurrentlyEnsuring[threadId] = new EnsuringInfo(x, z, scale, targetWorkUnit,
            targetRegionX, targetRegionZ, _ensureNestingDepth, DateTime.UtcNow.Ticks);

        try
        {
            // Only the target itself is pushed; its dependencies are discovered when it is
            // processed, either by this thread in the loop below or by a worker.
            workRegionManager.Push(new WorkItem(x, z, targetWorkUnit));
            int consecutiveEmptyBatches = 0;

            while (true)
            {
                // The anchor is refreshed on every pass, so a long wait keeps speculation and
                // retention centred on the chunk being waited for.
                RecordSpeculativeAnchor(x, z, scale);
                if (_shutdownRequested)
                    return null;

                // During a pause the caller gets the chunk as it currently stands, possibly null
                // or short of the target, instead of waiting through the pause.
                if (WorldgenPauseCoordination.ShouldBailForPause)
                    return tryGetChunk(x, z);

                if (IsChunkPermanentlyFailed(x, z, scale, targetWorkUnit))
                    return null;

                existing = tryGetChunk(x, z);
                if (existing is not null && existing.CompletedWorkUnit >= targetWorkUnit)
                    return existing;

                // A set waiter is only a hint: the chunk is read again, and if it still falls
                // short, for example after a signal for a different caller's lower target or a
                // failure signal, the waiter is reset and waiting continues; a failure is then
                // caught by the permanent-failure check on the next pass.
                if (waiter.IsSet)
                {
                    existing = tryGetChunk(x, z);
                    if (existing is not null && existing.CompletedWorkUnit >= targetWorkUnit)
                        return existing;

                    waiter.Reset();
                }

                // The calling thread helps drain the queues itself, so an Ensure made from a
                // worker thread, or while other workers are held back, still makes progress toward
                // its own target.
                if (TryProcessRegionBatch())
                {
                    consecutiveEmptyBatches = 0;
                    TrySignalCompletions();
                    // Throttled to once every 500 ms per thread; restarts workers that exited on
                    // idle while this caller keeps the system busy.
                    TryEnsureWorkerCapacity();
                }
                else
                {
                    consecutiveEmptyBatches++;
                    // After more than five consecutive empty attempts the caller stops spinning
                    // and does a short timed wait that also re-pushes its target if it was lost.
                    if (consecutiveEmptyBatches > EmptyBatchesBeforeIdleWait)
                    {
                        consecutiveEmptyBatches = 0;
                        existing = WaitForCompletionAndRecoverLostWork(x, z, targetWorkUnit, waiter, tryGetChunk);
                        if (existing is not null)
                            return existing;
                        continue;
                    }
                    // A brief spin before the next attempt; the empty-batch counter bounds how
                    // long this thread spins before it waits instead.
                    Thread.SpinWait(3);
                }
            }
        }
        finally
        {
            // Unwinds in reverse order: lowers the nesting depth, restores the outer Ensure's
            // record or removes this thread's entry, then drops this caller's waiter reference.
            // The caller that drops the last reference removes the waiter, matched on the exact
            // instance so a newer waiter under the same key is left alone, and then disposes it.
            _ensureNestingDepth--;
            if (hadPreviousInfo)
                _threadsCurrentlyEnsuring[threadId] = previousInfo;
            else
                _threadsCurrentlyEnsuring.TryRemove(threadId, out _);

            if (waiter.DecrementRef())
            {
                _completionWaiters.TryRemove(new KeyValuePair<(int, int, ChunkScale), ChunkCompletionWaiter>(key, waiter));
                waiter.Dispose();
            }
        }
    }

    /// <summary>
    /// Waits one interval for the chunk's completion announcement. On the interval that gives up, confirms the
    /// chunk's own completion record and re-pushes the work when it is still unreached.
    /// </summary>
    /// <remarks>
    /// Why no bounded-retry give-up: this wait loop is the ONLY recovery for a lost completion announcement.
    /// A give-up timeout would convert a long-latency wait into a fail-open hazard on every other slow generation.
    /// </remarks>
    private TChunk? WaitForCompletionAndRecoverLostWork<TChunk>(int x, int z, int targetWorkUnit,
        ChunkCompletionWaiter waiter, Func<int, int, TChunk?> tryGetChunk)
        where TChunk : WatershedChunk
    {
        // Waits up to 8 ms; returning early on a signal and timing out lead to the same re-checks
        // below.
        waiter.Wait(IdleWaiterWaitMilliseconds);
        EnsureWorkersStarted();

        // The chunk itself is the authority, read fresh from storage rather than trusting the
        // waiter's state.
        var target = tryGetChunk(x, z);
        if (target is not null && target.CompletedWorkUnit >= targetWorkUnit)
            return target;

        var ownedWorkItem = new WorkItem(x, z, targetWorkUnit);
        // The target counts as alive while it is in flight or registered as waiting on
        // dependencies; both cases mean something will still advance it.
        bool isInFlight = _inFlightItems.ContainsKey(new WorkItemKey(ownedWorkItem));
        bool isWaitingForDependencies = IsItemWaitingForDependencies(ownedWorkItem);

        // An existing chunk that is neither in flight nor waiting, while the whole queue is empty, gets its target
        // pushed again even if the queue still claims to hold it.
        bool isInFlightLoopPart = target is not null && !isInFlight && !isWaitingForDependencies && !workRegionManager.HasAnyWork();

        // Nothing holds the target at all: not in flight, not queued and not waiting. Example: an
        // item whose completion notice was lost after it had been popped ends up here and is
        // pushed again.
        bool notAnywhereInSystem = !isInFlight
                                   && !workRegionManager.ContainsWorkItem(ownedWorkItem)
                                   && !isWaitingForDependencies;
        if (notAnywhereInSystem || isInFlightLoopPart)
        {
            // Pushing the target again here can hand the same target out to several workers.
            // Stale pops of such a duplicate are absorbed by the claim handling; exactly
            // one worker's completion publication ends the wait.
            workRegionManager.Push(ownedWorkItem);
            EnsureWorkersStarted();
        }

        // Null tells the caller to loop again; this method never gives up on its own.
        return null;
    }

    private void RegisterWithDependencies(WorkItem waiter, List<WorkItem> dependencies, WorkRegion waiterRegion)
    {
        if (dependencies == null || dependencies.Count == 0)
            return;

        // Deduplicate
        var uniqueDeps = new HashSet<WorkItem>();
        foreach (var dep in dependencies)
            uniqueDeps.Add(dep);

        if (uniqueDeps.Count != dependencies.Count)
            dependencies = uniqueDeps.ToList();

        var waiterKey = new WorkItemKey(waiter);

        // The waiting count starts at the number of dependencies.
        if (waiterRegion.RegisterWaitingItem(waiter, dependencies.Count) == null)
            return;

        // Register dependencies.
        // Cross-region: each target goes to its own region's dependency-notification map.
        var t1 = ThreadStaticStopwatches.GetStarted(6);
        int registeredCount = 0;
        foreach (var dep in dependencies)
        {
            var (depRegionX, depRegionZ) = WorkRegion.GetRegionForWorkItem(dep);
            var depRegion = workRegionManager.GetOrCreateRegion(depRegionX, depRegionZ);
            // Each dependency's own region records which waiter, and in which region, to notify
            // once that chunk reaches the required unit.
            depRegion.RegisterDependencyWaiter(dep.ChunkX, dep.ChunkZ, dep.TargetWorkUnit, waiterKey, waiterRegion);
            registeredCount++;
        }
        t1.Stop();

        // Re-check each dependency after registration to close the race with completed work:
        // a target that completed or failed during the registration window resolves its
        // dependencies correctly instead of leaving this waiter stuck.
        var t2 = ThreadStaticStopwatches.GetStarted(7);
        // Only re-checked while the waiter is still waiting; if a completion already released it
        // during registration there is nothing left to resolve.
        if (waiterRegion.IsWaitingForDependencies(waiterKey))
        {
            foreach (var dep in dependencies)
            {
                bool isFailed = IsChunkPermanentlyFailed(dep.ChunkX, dep.ChunkZ, dep.Scale, dep.TargetWorkUnit);
                // A permanently failed dependency is released the same way as a completed one, so
                // the waiter is re-pushed and its next processing runs
                // TryPropagatePermanentFailure against the failure.
                if (isFailed || _chunkCompletionCache.TryGetValue((dep.ChunkX, dep.ChunkZ, dep.Scale), out var cachedState)
                    && cachedState.CompletedWorkUnit >= dep.TargetWorkUnit)
                {
                    var (depRegionX, depRegionZ) = WorkRegion.GetRegionForWorkItem(dep);
                    var depRegion = workRegionManager.TryGetRegion(depRegionX, depRegionZ);
                    // The registration is removed first and the count decremented only when that
                    // removal succeeded, so each dependency decrements the waiting count at most
                    // once, whether this re-check or a concurrent completion notice gets there
                    // first.
                    if (depRegion?.RemoveDependencyWaiter(dep.ChunkX, dep.ChunkZ, dep.TargetWorkUnit, waiterKey) == true)
                        waiterRegion.TryDecrementWaitingItem(waiterKey, PushDelegate);
                }
            }
        }
        t2.Stop();
    }

    /// <summary>
    /// Records a completion in the completion cache and wakes the items waiting on it.
    /// </summary>
    private void NotifyDependencyComplete(int chunkX, int chunkZ, ChunkScale scale, int completedWorkUnit)
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        // AddOrUpdate keeps the maximum unit, so a late or out-of-order notice never lowers the
        // cached value, while the timestamp is refreshed either way. Example: a cached 12 followed
        // by a notice for 9 stays 12 with a new time, which also protects the entry from the next
        // age sweep.
        _chunkCompletionCache.AddOrUpdate((chunkX, chunkZ, scale),
            new CompletionCacheEntry(completedWorkUnit, nowTicks),
            (_, existing) => new CompletionCacheEntry(Math.Max(existing.CompletedWorkUnit, completedWorkUnit), nowTicks));
        MaybeTrimCompletionCache();

        var (regionX, regionZ) = WorkRegion.GetRegionForChunk(chunkX, chunkZ, scale);
        var region = workRegionManager.TryGetRegion(regionX, regionZ);
        // Only the chunk's own region holds registrations against it; if that region does not
        // exist, no waiter was registered through it.
        region?.NotifyDependencyComplete(chunkX, chunkZ, completedWorkUnit, PushDelegate);
    }

    /// <summary>
    /// Starts a background sweep of old completion-cache entries at most once per throttle interval, and only when
    /// the cache has grown past its trigger size.
    /// </summary>
    private void MaybeTrimCompletionCache()
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        long lastTrimTicks = Volatile.Read(ref _lastCompletionCacheTrimTicks);
        // Throttle: at most one attempt per 30 seconds across all threads.
        if (nowTicks - lastTrimTicks < CompletionCacheTrimThrottleTicks)
            return;

        // The compare-exchange elects one thread per window and the others return; the window is
        // consumed even when the cache turns out to be small, so the size itself is checked at
        // most every 30 seconds.
        if (Interlocked.CompareExchange(ref _lastCompletionCacheTrimTicks, nowTicks, lastTrimTicks) != lastTrimTicks)
            return;

        // Below the trigger the cache is left alone, however old its entries are.
        if (_chunkCompletionCache.Count <= _completionCacheTrimTrigger)
            return;

        // Skips starting a sweep while one from an earlier window is still running.
        if (Interlocked.Exchange(ref _completionCacheTrimRunning, 1) == 1)
            return;

        // The sweep runs on the thread pool so the worker that published the completion is not
        // delayed by enumerating a large concurrent dictionary.
        Task.Run(() =>
        {
            try
            {
                TrimCompletionCache();
            }
            catch
            {
                // Trimming is best effort.
            }
            finally
            {
                // Cleared in the finally so an exception inside the sweep cannot block all future
                // trims.
                Interlocked.Exchange(ref _completionCacheTrimRunning, 0);
            }
        });
    }

    private void TrimCompletionCache()
    {
        // Entries last published before this cutoff, 60 seconds ago, are removed.
        long cutoffTicks = DateTime.UtcNow.Ticks - CompletionCacheEvictionHorizonTicks;
        int removed = 0;
        foreach (var entry in _chunkCompletionCache)
        {
            // TryRemove with the enumerated key-value pair removes the entry only if it still
            // holds that exact value, so an entry refreshed by a completion during the sweep
            // survives it.
            if (entry.Value.PublishedTicks < cutoffTicks && _chunkCompletionCache.TryRemove(entry))
                removed++;
        }
    }

    /// <summary>
    /// A region that does not exist cannot hold waiting items, so the answer is false without
    /// creating it.
    /// </summary>
    private bool IsItemWaitingForDependencies(WorkItem item)
    {
        var (regionX, regionZ) = WorkRegion.GetRegionForWorkItem(item);
        var region = workRegionManager.TryGetRegion(regionX, regionZ);
        if (region == null)
            return false;

        return region.IsWaitingForDependencies(new WorkItemKey(item));
    }

    private bool IsSmallChunkInBounds(int x, int z)
        => IsChunkCoordinateInBounds(x, z, ChunkScale.Small);

    private bool IsLargeChunkInBounds(int x, int z)
        => IsChunkCoordinateInBounds(x, z, ChunkScale.Large);

    private bool IsMassiveChunkInBounds(int x, int z)
        => IsChunkCoordinateInBounds(x, z, ChunkScale.Massive);

    /// <summary>
    /// Bounds come from the map size in blocks divided by the scale's block size. Example: a map
    /// 1,024,000 blocks wide with a 256-block chunk gives 4,000 chunks, valid indices 0 to 3,999;
    /// integer division drops any partial chunk at the far edge.
    /// </summary>
    private bool IsChunkCoordinateInBounds(int x, int z, ChunkScale scale)
    {
        int chunksX = api.WorldManager.MapSizeX / scale.BlockSize();
        int chunksZ = api.WorldManager.MapSizeZ / scale.BlockSize();
        return x >= 0 && x < chunksX && z >= 0 && z < chunksZ;
    }

    /// <summary>
    /// Signals every completion waiter whose chunk has reached its target.
    /// </summary>
    private void TrySignalCompletions()
    {
        // Full sweep over every waiter, reading each one's chunk; run after a productive batch so
        // waiters whose chunk advanced without a targeted signal still wake.
        var timer = ThreadStaticStopwatches.GetStarted(4);
        foreach (var entry in _completionWaiters)
        {
            var (chunkX, chunkZ, scale) = entry.Key;
            var waiter = entry.Value;
            // Waiters already set are skipped; Ensure resets a waiter that was set too early.
            if (waiter.IsSet)
                continue;

            var chunk = GetChunk(chunkX, chunkZ, scale);
            if (chunk != null && chunk.CompletedWorkUnit >= waiter.TargetWorkUnit)
                waiter.Signal();
        }
        timer.Stop();
    }

    /// <summary>
    /// Targeted signal after a unit completes; a waiter with a higher target than the unit just
    /// completed stays unset.
    /// </summary>
    private void TrySignalCompletion(int chunkX, int chunkZ, ChunkScale scale, int completedWorkUnit)
    {
        if (_completionWaiters.TryGetValue((chunkX, chunkZ, scale), out var waiter) && completedWorkUnit >= waiter.TargetWorkUnit)
            waiter.Signal();
    }

    public void Dispose()
    {
        if (disposed)
            return;

        // Set first so workers and Ensure loops stop taking new work before anything is torn down.
        _shutdownRequested = true;
        // Detaching the callback stops later pushes from setting the signal that is about to be
        // disposed.
        workRegionManager.SetWorkAddedCallback(null);

        if (_workerThreads.Count > 0)
        {
            // Wake every worker so it sees the shutdown request.
            for (int i = 0; i < _workerThreads.Count; i++)
            {
                try
                {
                    _workAvailableSignal.Set();
                }
                catch (ObjectDisposedException)
                {
                    // A disposed event means no worker can be waiting on it, so there is nothing
                    // left to wake.
                    break;
                }
            }

            foreach (var thread in _workerThreads)
            {
                // Each join waits up to one second; a thread still running afterwards is only
                // logged, and since workers are background threads it does not keep the process
                // alive.
                if (thread != null && thread.IsAlive && !thread.Join(1000))
                    api.Logger.Warning("[Watersheds] Worker thread " + thread.Name + " did not terminate gracefully");
            }
            _workerThreads.Clear();
        }

        _workAvailableSignal?.Dispose();

        foreach (var waiter in _completionWaiters.Values)
            waiter.Dispose();
        _completionWaiters.Clear();

        // Waiting items are cleared region by region before the regions themselves are dropped.
        foreach (var region in workRegionManager.GetAllRegions())
            region.ClearWaitingItems();
        workRegionManager.Clear();

        _inFlightItems.Clear();
        _threadsCurrentlyEnsuring.Clear();
        _permanentlyFailedChunks.Clear();
        _speculativeWorkList.Clear();
        _recentAnchorCells.Clear();
        Volatile.Write(ref _lastAnchorRecordedTicks, 0L);
        _retryCount.Clear();
        _chunkCompletionCache.Clear();
        // Set last, so a Dispose interrupted by an exception can be called again and run the
        // remaining steps.
        disposed = true;
    }

    /// <summary>
    /// Fast path dependency check.
    /// This handles:
    /// - Partially-in-progress chunks: if a chunk is in progress for a unit other than the target,
    ///   we must wait for it to complete first.
    /// - Units that are not yet next for the chunk, and same-scale or cross-scale neighbours that have not reached
    ///   the unit the target reads.
    /// Returns dependencies if we need to wait, or null if the check passed (fall through to full check).
    /// </summary>
    private List<WorkItem>? GetQuickDependencyCheck(WorkItem item, WatershedChunk chunk)
    {
        // If chunk is partially in progress for a different unit, we must wait for that to complete first.
        int inProgressWorkUnit = chunk.InProgressWorkUnit;
        // Example: the chunk is mid-way through unit 7 and this item targets 9, so the item waits
        // on (x, z, 7) instead of starting.
        if (inProgressWorkUnit >= 0 && inProgressWorkUnit != item.TargetWorkUnit)
        {
            // Wait for the partially-in-progress unit to complete
            return [new WorkItem(item.ChunkX, item.ChunkZ, inProgressWorkUnit)];
        }

        // Cross-scale entry gates can hold the next unit back until the parent advances.
        int effectiveNextNeeded = GetEffectiveNextWorkUnit(chunk, item.Scale);

        // The chunk is not yet ready for the target, so whatever BuildWorkUnitDependencies reports
        // as the next step becomes the wait.
        if (effectiveNextNeeded < item.TargetWorkUnit)
        {
            var allDependencies = BuildWorkUnitDependencies(item, effectiveNextNeeded).ToList();
            // An empty list becomes null, so the caller treats the item as ready to go on to the
            // full check.
            return allDependencies.Count > 0 ? allDependencies : null;
        }

        var executor = executorFactory.GetExecutor(item.TargetWorkUnit);
        int requiredNeighborUnit = executor.GetRequiredNeighborWorkUnit(item.TargetWorkUnit);
        // Cones that terminate at drains skip this check; GetMissingNeighborDependencies applies
        // their chunk-type rule during the full check instead.
        if (requiredNeighborUnit >= 0 && !executor.ConeTerminatesAtDrains)
        {
            // The neighbours are read at the scale of the required unit, not at item.Scale, so the
            // coordinates are converted to that scale.
            ChunkScale requiredScale = WorkUnitDefinitions.GetScaleForWorkUnit(requiredNeighborUnit);

            // Every in-bounds cardinal neighbour that has not yet reached the required unit must be waited for.
            List<WorkItem>? neighborsThatNeedWaiting = null;
            foreach (var (cardinalOffsetX, cardinalOffsetZ) in CardinalOffsets)
            {
                var (cX, cZ) = NeighbourCoordinateAtScale(item, cardinalOffsetX, cardinalOffsetZ, requiredScale);
                // Neighbours outside the map are never generated, so they are not waited on.
                if (!IsChunkInBounds(cX, cZ, requiredScale))
                    continue;
                var cachedChunk = GetChunk(cX, cZ, requiredScale);
                // A neighbour that storage does not return counts as not far enough, so it is
                // waited on at the required unit.
                bool neighborNotCompletedEnough = cachedChunk == null || cachedChunk.CompletedWorkUnit < requiredNeighborUnit;
                if (neighborNotCompletedEnough)
                {
                    neighborsThatNeedWaiting ??= [];
                    neighborsThatNeedWaiting.Add(new WorkItem(cX, cZ, requiredNeighborUnit));
                }
            }

            if (neighborsThatNeedWaiting != null && neighborsThatNeedWaiting.Count > 0)
                return neighborsThatNeedWaiting;
        }

        return null;
    }

    /// <summary>
    /// Neighbour coordinate for the (dx, dz) cardinal offset, expressed in the scale indicated by the caller.
    /// Conversion rules:
    ///   requiredScale == item.Scale.ParentScale() → halve the offset coordinate to get the parent coordinate
    ///   requiredScale == item.Scale.ChildScale()  → double, then step dx (or dz) to reach the child across that edge
    ///   otherwise                                 → requiredScale == item.Scale
    /// </summary>
    private static (int x, int z) NeighbourCoordinateAtScale(WorkItem item, int dx, int dz, ChunkScale requiredScale)
    {
        var itemScale = item.Scale;
        if (requiredScale == itemScale.ParentScale())
            return ((item.ChunkX + dx) / 2, (item.ChunkZ + dz) / 2);
        if (requiredScale == itemScale.ChildScale())
            return (item.ChunkX * 2 + (dx > 0 ? 1 : 0) + dx, item.ChunkZ * 2 + (dz > 0 ? 1 : 0) + dz);
        return (item.ChunkX + dx, item.ChunkZ + dz);
    }

    /// <summary>
    /// Returns neighbor work items that need to be completed before this work item can proceed.
    /// Only the neighbour's completion state is considered.
    /// </summary>
    private IEnumerable<WorkItem> GetMissingNeighborDependencies(WorkItem item)
    {
        var executor = executorFactory.GetExecutor(item.TargetWorkUnit);
        int requiredNeighborUnit = executor.GetRequiredNeighborWorkUnit(item.TargetWorkUnit);
        // A negative required unit means the executor for this unit reads no neighbours at all.
        if (requiredNeighborUnit < 0)
            yield break;

        var requiredScale = WorkUnitDefinitions.GetScaleForWorkUnit(requiredNeighborUnit);

        var itemScale = item.Scale;
        // Read once, before the loop, since it depends only on the executor for the target unit.
        bool coneTerminatesAtDrains = executor.ConeTerminatesAtDrains;

        // Cardinal neighbours (no diagonals).
        foreach (var (dx, dz) in CardinalOffsets)
        {
            int baseChunkX = item.ChunkX + dx;
            int baseChunkZ = item.ChunkZ + dz;

            // Parent-scale requirement: the neighbour position is mapped to its parent. Two
            // offsets can land in the same parent, often the item's own, giving duplicate items
            // that RegisterWithDependencies removes and that TryPushUncoveredDependencies pushes
            // only once.
            if (requiredScale == itemScale.ParentScale())
            {
                int parentChunkX = baseChunkX / 2;
                int parentChunkZ = baseChunkZ / 2;
                if (IsChunkInBounds(parentChunkX, parentChunkZ, requiredScale))
                {
                    var parent = GetChunk(parentChunkX, parentChunkZ, requiredScale);
                    if (parent is null || parent.CompletedWorkUnit < requiredNeighborUnit)
                        yield return new WorkItem(parentChunkX, parentChunkZ, requiredNeighborUnit);
                }
                continue;
            }

            // Out-of-map neighbours at the item's own scale are skipped.
            if (!IsChunkInBounds(baseChunkX, baseChunkZ, itemScale))
                continue;

            // For a cone that terminates at drains, a neighbour whose chunk type is unknown only needs its slope
            // sample; a known blocking neighbour needs nothing.
            if (coneTerminatesAtDrains)
            {
                // The cached chunk type answers without reading the neighbour; an unknown type
                // means the neighbour has not been sampled yet, so only its creating unit is
                // required.
                if (chunkStorage.TryGetChunkType((baseChunkX, baseChunkZ), itemScale, out var cachedType))
                {
                    if (cachedType.IsBlockingType())
                        continue; // known blocker
                    // non-blocking type, fall through to the completion check for this chunk
                }
                else
                {
                    // Waiting only for the slope sample lets the cone stop at chunks whose type
                    // turns out to block it, instead of requiring them to reach the full neighbour
                    // unit.
                    yield return new WorkItem(baseChunkX, baseChunkZ, WorkUnitDefinitions.SlopeSampleWorkUnit(itemScale));
                    continue;
                }
            }

            // Same scale as the item, or its child scale across that edge.
            {
                // A neighbour that storage does not return is waited on at the full required unit.
                var (neighborX, neighborZ) = NeighbourCoordinateAtScale(item, dx, dz, requiredScale);
                var neighbor = GetChunk(neighborX, neighborZ, requiredScale);
                if (neighbor is null || neighbor.CompletedWorkUnit < requiredNeighborUnit)
                    yield return new WorkItem(neighborX, neighborZ, requiredNeighborUnit);
            }
        }
    }

    /// <summary>
    /// Returns chunks from the executor's extended dependency list that have not yet reached the unit required
    /// of them.
    /// </summary>
    private IEnumerable<WorkItem> GetMissingExtendedDependencies(WorkItem item)
    {
        // The executor for the target unit decides which chunks beyond the cardinal neighbours it
        // reads.
        var executor = executorFactory.GetExecutor(item.TargetWorkUnit);

        foreach (var dependency in executor.GetExtendedDependencies(item.ChunkX, item.ChunkZ, item.TargetWorkUnit))
        {
            if (!IsChunkInBounds(dependency.ChunkX, dependency.ChunkZ, dependency.Scale))
                continue;

            // The required unit may be lowered for columns cached as not stream-possible.
            int requiredWorkUnit = GateLoweredRequiredWorkUnit(dependency);

            // The completion cache answers first; a chunk found directly is added to it.
            if (_chunkCompletionCache.TryGetValue((dependency.ChunkX, dependency.ChunkZ, dependency.Scale), out var cachedEntry))
            {
                // A cached value below the requirement is used as-is; if the chunk is in fact
                // further along, the pushed item finds it complete when processed and simply
                // publishes the completion notice.
                if (cachedEntry.CompletedWorkUnit < requiredWorkUnit)
                    yield return new WorkItem(dependency.ChunkX, dependency.ChunkZ, requiredWorkUnit);
                continue;
            }

            var chunk = GetChunk(dependency.ChunkX, dependency.ChunkZ, dependency.Scale);
            if (chunk is null)
            {
                // A dependency chunk that storage does not return is required at the full unit;
                // the item for it starts with chunk creation when it is processed.
                yield return new WorkItem(dependency.ChunkX, dependency.ChunkZ, requiredWorkUnit);
            }
            else
            {
                // TryAdd rather than AddOrUpdate, so a concurrent completion notice that already
                // stored a higher value is not overwritten by this read.
                _chunkCompletionCache.TryAdd((dependency.ChunkX, dependency.ChunkZ, dependency.Scale),
                    new CompletionCacheEntry(chunk.CompletedWorkUnit, DateTime.UtcNow.Ticks));
                if (chunk.CompletedWorkUnit < requiredWorkUnit)
                    yield return new WorkItem(dependency.ChunkX, dependency.ChunkZ, requiredWorkUnit);
            }
        }
    }

    /// <summary>
    /// A dependency on a prunable upper work unit is lowered to the gate floor at the dependency's own scale when
    /// the column is cached as not stream-possible, so its pruned-out upper stages are never forced to exist.
    /// Anything else is required exactly as written.
    /// </summary>
    private int GateLoweredRequiredWorkUnit(ExtendedDependency dependency)
    {
        // Only prunable upper units can be lowered; every other requirement passes through
        // unchanged.
        if (!WorkUnitDefinitions.IsPrunableUpperWorkUnit(dependency.RequiredWorkUnit))
            return dependency.RequiredWorkUnit;

        var scale = dependency.Scale;
        var key = (dependency.ChunkX, dependency.ChunkZ);

        // Only a cached `false` lowers the requirement; unknown keeps the full wait.
        if ( chunkStorage.GetCachedIsStreamPossible(key, scale) == false)
        {
            // Example: a dependency on prunable unit 14 for a column cached as not
            // stream-possible, with a gate floor of 3, becomes a requirement of 3; with a floor of
            // 16 it stays 14 because only a lower floor replaces it.
            int slopeSampleFloor = WorkUnitDefinitions.GateFloor(scale);
            if (slopeSampleFloor < dependency.RequiredWorkUnit)
                return slopeSampleFloor;
        }

        return dependency.RequiredWorkUnit;
    }

    /// <summary>
    /// Pushes an extended dependency onto the work queue using standard push logic.
    /// Uses the same WorkRegionManager.Push as all other callers - no explicit regional mapping.
    /// </summary>
    private void PushToAppropriateRegion(WorkItem dependency)
        => workRegionManager.Push(dependency);

    /// <summary>
    /// Pushes every dependency that is not already covered and returns whether anything was pushed, together with
    /// the first pushed dependency's region when it differs from the current one.
    /// </summary>
    private (bool anyPushed, (int, int)? targetRegion) TryPushUncoveredDependencies(List<WorkItem> dependencies, WorkRegion currentRegion)
    {
        // The push loop is timed under a per-thread stopwatch slot.
        var pushTime = ThreadStaticStopwatches.GetStarted(4);
        bool anyPushed = false;
        (int, int)? targetRegion = null;
        int totalCount = 0;
        int coveredCount = 0;

        foreach (var dependency in dependencies)
        {
            totalCount++;

            // Covered dependencies are already completed, in flight, waiting or queued, so pushing
            // them again would only add duplicates.
            if (IsDependencyAlreadyCovered(dependency))
            {
                coveredCount++;
                continue;
            }

            // Uncovered dependencies are pushed before the caller registers its item as waiting on
            // them.
            PushToAppropriateRegion(dependency);
            anyPushed = true;

            // See where we'd like the thread to try to go.
            if (targetRegion == null)
            {
                // Only the first uncovered dependency outside the current region is reported; the
                // batch loop may then move this thread to that region so the dependency is worked
                // on next.
                var (targetRegionX, targetRegionZ) = WorkRegion.GetRegionForWorkItem(dependency);
                if (targetRegionX != currentRegion.RegionX || targetRegionZ != currentRegion.RegionZ)
                {
                    targetRegion = (targetRegionX, targetRegionZ);
                }
            }
        }
        pushTime.Stop();

        return (anyPushed, targetRegion);
    }

    // Still contained - completion cache, in-flight, waiting item or queue item
    private bool IsDependencyAlreadyCovered(WorkItem dependency)
    {
        if (_chunkCompletionCache.TryGetValue((dependency.ChunkX, dependency.ChunkZ, dependency.Scale), out var cachedEntry)
            && cachedEntry.CompletedWorkUnit >= dependency.TargetWorkUnit)
        {
            // Revalidate against the chunk itself before trusting a cached completion.
            var chunk = GetChunk(dependency.ChunkX, dependency.ChunkZ, dependency.Scale);
            // A cached completion is trusted only when the chunk itself confirms it; if storage
            // returns no chunk or a chunk behind the target, the cache entry is dropped so it
            // cannot hide the dependency again.
            if (chunk is not null && chunk.CompletedWorkUnit >= dependency.TargetWorkUnit)
                return true;
            else
                _chunkCompletionCache.TryRemove((dependency.ChunkX, dependency.ChunkZ, dependency.Scale), out _);
        }

        // In flight, registered as waiting or already queued all mean something will still advance
        // the dependency, so pushing it again is unnecessary.
        if (_inFlightItems.ContainsKey(new WorkItemKey(dependency)))
            return true;

        if (IsItemWaitingForDependencies(dependency))
            return true;

        if (workRegionManager.ContainsWorkItem(dependency))
            return true;

        return false;
    }

    /// <summary>
    /// Re-queues through the region manager's PushToBack; used for items that cannot run right now
    /// because of a claim collision, a pause or a retry after failure.
    /// </summary>
    private void RepushToBack(WorkItem item)
    {
        workRegionManager.PushToBack(item);
    }

    /// <summary>
    /// Any scale other than the three known ones throws, as GetChunk does, so a new scale has to be
    /// added to both switches.
    /// </summary>
    private bool IsChunkInBounds(int chunkX, int chunkZ, ChunkScale scale)
        => scale switch
        {
            ChunkScale.Small => IsSmallChunkInBounds(chunkX, chunkZ),
            ChunkScale.Large => IsLargeChunkInBounds(chunkX, chunkZ),
            ChunkScale.Massive => IsMassiveChunkInBounds(chunkX, chunkZ),
            _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "Unmapped scale")
        };

    /// <summary>
    /// Approximate, summed from per-region counts without locking the queues.
    /// </summary>
    public int GetApproximatePendingWorkCount()
        => workRegionManager.GetTotalApproximateCount();

    /// <summary>Whether any region currently advertises queued work without locking a queue.</summary>
    public bool HasPendingWork()
        => workRegionManager.HasAnyWork();

    /// <summary>
    /// Gets a summary of active regions and their work counts.
    /// Used for debugging region distribution issues.
    /// </summary>
    public string GetRegionSummary()
    {
        // Counts only regions with queued work; items waiting on dependencies are not included in
        // the total.
        var regions = workRegionManager.GetAllRegions();
        int totalWork = 0;
        int activeRegionCount = 0;

        foreach (var region in regions)
        {
            if (region.ApproximateCount > 0)
            {
                totalWork += region.ApproximateCount;
                activeRegionCount++;
            }
        }

        return $"Active regions: {activeRegionCount}, Total pending work: {totalWork}";
    }

    /// <summary>
    /// Samples the completion cache size and the active and total region counts.
    /// The sampled values are not published anywhere.
    /// </summary>
    public void UpdateCacheSizesForProfiler()
    {
        int completionCacheSize = _chunkCompletionCache.Count;

        int activeRegionCount = 0;
        int totalRegionCount = 0;
        foreach (var region in workRegionManager.GetAllRegions())
        {
            totalRegionCount++;
            if (region.ApproximateCount > 0)
                activeRegionCount++;
        }
    }

    public string GetQueueStatusSummary()
    {
        // Total pending work across all regions and buckets.
        int totalPendingWork = workRegionManager.GetTotalApproximateCount();

        // In-flight items (currently being processed).
        int inFlightCount = _inFlightItems.Count;

        // Workers currently running or waiting on in-progress work.
        int activeWorkers = Volatile.Read(ref _activeWorkerCount);
        // The displayed worker target comes from the mod's MaxThreads setting minus one, with a
        // floor of 1.
        int targetWorkers = Math.Max(1, WatershedsMod.MaxThreads - 1);

        // Aggregate per-region state.
        int totalWaitingItems = 0;
        int totalDependencyWaiters = 0;
        int activeRegionCount = 0;
        int trackedRegionCount = 0;
        int approximatePendingFromRegions = 0;

        foreach (var region in workRegionManager.GetAllRegions())
        {
            trackedRegionCount++;

            int regionWork = region.ApproximateCount;
            int regionWaiting = region.WaitingItemCount;
            int regionDepWaiters = region.DependencyWaiterCount;

            approximatePendingFromRegions += regionWork;
            totalWaitingItems += regionWaiting;
            totalDependencyWaiters += regionDepWaiters;

            // A region counts as active when it has queued or waiting items.
            if (regionWork > 0 || regionWaiting > 0)
                activeRegionCount++;
        }

        int completionCacheSize = _chunkCompletionCache.Count;
        int waiterCount = _completionWaiters.Count;

        var sb = new StringBuilder();
        sb.AppendLine("=== Work Unit Queue Status ===");
        sb.AppendLine();
        sb.AppendLine("Queue Counts:");
        sb.AppendLine($"  In queue:              {totalPendingWork}");
        sb.AppendLine($"  In-flight:             {inFlightCount}");
        sb.AppendLine($"  Waiting for deps:      {totalWaitingItems}");
        sb.AppendLine($"  Dependency waiters:    {totalDependencyWaiters}");
        sb.AppendLine();
        sb.AppendLine("Workers:");
        sb.AppendLine($"  Active:                {activeWorkers}/{targetWorkers}");
        sb.AppendLine();
        sb.AppendLine("Regions:");
        sb.AppendLine($"  Active:                {activeRegionCount}");
        sb.AppendLine($"  Total:                 {trackedRegionCount}");
        sb.AppendLine();
        sb.AppendLine("Caches:");
        sb.AppendLine($"  Completion cache:      {completionCacheSize}");
        sb.AppendLine($"  Completion waiters:    {waiterCount}");
        sb.AppendLine();

        // The potential-hang status is the same pattern CheckForHangCondition acts on: items
        // waiting on dependencies with nothing queued or in flight that could release them.
        if (totalPendingWork == 0 && inFlightCount == 0 && totalWaitingItems == 0)
            sb.AppendLine("Status: IDLE (no work pending)");
        else if (totalPendingWork == 0 && inFlightCount == 0 && totalWaitingItems > 0)
            sb.AppendLine("Status: POTENTIAL HANG (waiting items but no work in queue or in-flight)");
        else
            sb.AppendLine("Status: PROCESSING");

        return sb.ToString();
    }

    /// <summary>
    /// Ensures a small chunk is ready at the <see cref="WorkUnitDefinitions.SMALL_FINAL_PREPARATION"/> work unit.
    /// </summary>
    public SmallWatershedChunk? EnsureSmallChunkComplete(int chunkX, int chunkZ)
        => EnsureSmallChunkAtWorkUnit(chunkX, chunkZ, WorkUnitDefinitions.SMALL_FINAL_PREPARATION);

    /// <summary>
    /// Ensures a large chunk is ready at the <see cref="WorkUnitDefinitions.LARGE_FINAL_PREPARATION"/> work unit.
    /// </summary>
    public LargeWatershedChunk? EnsureLargeChunkComplete(int chunkX, int chunkZ)
        => EnsureLargeChunkAtWorkUnit(chunkX, chunkZ, WorkUnitDefinitions.LARGE_FINAL_PREPARATION);

    /// <summary>
    /// Returns true if any work region currently has dependency-waiting items.
    /// </summary>
    private bool HasWaitingItems()
    {
        // Stops at the first region with a waiting item.
        foreach (var region in workRegionManager.GetAllRegions())
        {
            if (region.WaitingItemCount > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Anti-hang rule applied by idle workers: at most once per cooldown, when nothing is in flight or queued but
    /// items are still waiting on dependencies, run the recovery.
    /// </summary>
    private void CheckForHangCondition()
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        long lastRecoveryValue = Interlocked.Read(ref _lastHangRecoveryTicks);
        // With the initial value of zero the first call sees a very large elapsed time, so the
        // first check is never throttled.
        long elapsedMsSinceLastRecovery = (nowTicks - lastRecoveryValue) / TimeSpan.TicksPerMillisecond;

        if (elapsedMsSinceLastRecovery < HangRecoveryCooldownMs)
            return;

        // The compare-exchange elects at most one thread per cooldown; losing threads return
        // immediately and leave recovery to the winner.
        long witness = Interlocked.CompareExchange(ref _lastHangRecoveryTicks, nowTicks, lastRecoveryValue);
        if (witness != lastRecoveryValue)
            return;  // Another thread won the CAS - let it do the recovery.

        // Safety: verify work queue is truly empty of accessible work before recovery.
        if (!_inFlightItems.IsEmpty || workRegionManager.HasAnyWork())
            return;

        // Waiting items exist but nothing is processing or queued.
        int totalWaiting = 0;
        int totalDepWaiters = 0;
        foreach (var r in workRegionManager.GetAllRegions())
        {
            totalWaiting += r.WaitingItemCount;
            totalDepWaiters += r.DependencyWaiterCount;
        }

        // Both totals zero means nothing is stuck after all.
        if (totalWaiting == 0 && totalDepWaiters == 0)
            return;

        // Runs the per-target fixes and then cycle breaking in one pass.
        RecoverMissingDependencies();
    }

    /// <summary>
    /// Scans all regions for dependency waiters that can no longer make progress on their own. Resolves each by
    /// notifying the completion or pushing the missing work, then breaks circular waits. Returns counts of what
    /// was done.
    /// </summary>
    private RecoveryCounts RecoverMissingDependencies()
    {
        var counts = default(RecoveryCounts);

        foreach (var region in workRegionManager.GetAllRegions())
        {
            // Each entry is a target that registered items are waiting on, together with those
            // waiters; the cases below find why that target has not completed and nudge it
            // forward.
            foreach (var ((waiterCx, waiterCz, waiterWorkUnit), depInfos) in region.GetDependencyWaiterDetails())
            {
                var waiterScale = WorkUnitDefinitions.GetScaleForWorkUnit(waiterWorkUnit);
                var waiterItem = new WorkItem(waiterCx, waiterCz, waiterWorkUnit);
                var waiterKey = new WorkItemKey(waiterItem);
                var waiterChunk = GetChunk(waiterCx, waiterCz, waiterScale);

                // Case 1: Already completed but stale dependency entries remain.
                // Just notify-complete to clean up the stale entries.
                if (waiterChunk is not null && waiterChunk.CompletedWorkUnit >= waiterWorkUnit)
                {
                    // Notifying again releases the registered items when the original notice was
                    // lost or raced with their registration.
                    NotifyDependencyComplete(waiterCx, waiterCz, waiterScale, waiterWorkUnit);
                    counts.RenotifiedComplete++;
                    continue;
                }

                // Case 2: Permanently failed - notify the region directly
                // to drain leftover entries without executing it.
                if (IsChunkPermanentlyFailed(waiterCx, waiterCz, waiterScale, waiterWorkUnit))
                {
                    // A region-level notice only, so the failed unit is not recorded as completed
                    // in the completion cache while its waiters are still released.
                    region.NotifyDependencyComplete(waiterCx, waiterCz, waiterWorkUnit, PushDelegate);
                    counts.PermanentlyFailed++;
                    continue;
                }

                // Case 3: Queued / in-flight / registered as waiting - no recovery needed.
                if (workRegionManager.ContainsWorkItem(waiterItem) ||
                    _inFlightItems.ContainsKey(waiterKey) ||
                    IsItemWaitingForDependencies(waiterItem))
                    continue;

                // Case 4: Out-of-bounds - notify-complete to clean up.
                if (!IsChunkInBounds(waiterCx, waiterCz, waiterScale))
                {
                    // An out-of-bounds target can never be generated, so its waiters are released
                    // as if it had completed.
                    NotifyDependencyComplete(waiterCx, waiterCz, waiterScale, waiterWorkUnit);
                    counts.OutOfBounds++;
                    continue;
                }

                // Case 5: Chunk doesn't exist yet - push its slope-sample unit as a seed.
                if (waiterChunk is null)
                {
                    // A target whose chunk storage does not return is seeded at its creating unit,
                    // unless that seed is already queued, in flight or waiting.
                    var seedUnit = WorkUnitDefinitions.SlopeSampleWorkUnit(waiterScale);
                    var seed = new WorkItem(waiterCx, waiterCz, seedUnit);
                    if (!workRegionManager.ContainsWorkItem(seed) &&
                        !_inFlightItems.ContainsKey(new WorkItemKey(seed)) &&
                        !IsItemWaitingForDependencies(seed))
                    {
                        workRegionManager.Push(seed);
                        counts.PushedSlopeSample++;
                    }
                    continue;
                }

                // Case 6: Chunk exists but nothing is advancing it - push its next unit.
                int targetHigherWorkUnit = waiterChunk.CompletedWorkUnit + 1;
                // Example: a target at unit 12 on a chunk that has completed 9 gets unit 10
                // pushed, one step rather than the target itself; a later recovery pass pushes 11
                // if the chain is still stuck.
                var higherItem = new WorkItem(waiterCx, waiterCz, targetHigherWorkUnit);
                if (!workRegionManager.ContainsWorkItem(higherItem) &&
                    !_inFlightItems.ContainsKey(new WorkItemKey(higherItem)) &&
                    !IsItemWaitingForDependencies(higherItem))
                {
                    workRegionManager.Push(higherItem);
                    counts.PushedNextWorkUnit++;
                }
            }
        }

        // Cycle breaking runs after the per-target fixes, over the regions' state as it is now.
        TryBreakCircularWaits(ref counts);

        return counts;
    }

    /// <summary>
    /// Detects cycles in the dependency graph.
    /// For each stuck waiter, traces the chain of dependencies to find
    /// the first item that is NOT itself waiting (the root of the chain).
    /// Breaks any cycles found by force-pushing one member of each cycle.
    /// </summary>
    private void TryBreakCircularWaits(ref RecoveryCounts counts)
    {
        // Build a global dependency graph from all waiters in all regions.
        // Key: waiter item, Value: list of dependencies
        var waitingDependencies = new Dictionary<WorkItemKey, List<(int x, int z, int workUnit)>>();
        // Reverse map: which waiters are waiting on each chunk (any work unit)
        var waitingByChunk = new Dictionary<(int x, int z), List<WorkItemKey>>();

        foreach (var region in workRegionManager.GetAllRegions())
        {
            // First pass: collect all waiting items
            foreach (var (waiterKey, waitingInfo) in region.GetWaitingItems())
            {
                // Every waiting item gets an entry even if no dependency is recorded for it; an
                // empty list is what TraceDependencyChain treats as a stranded root to force-push.
                waitingDependencies[waiterKey] = new List<(int x, int z, int workUnit)>();
                var chunkKey = (waiterKey.ChunkX, waiterKey.ChunkZ);
                if (!waitingByChunk.TryGetValue(chunkKey, out var waitingList))
                {
                    waitingList = new List<WorkItemKey>();
                    waitingByChunk[chunkKey] = waitingList;
                }
                waitingList.Add(waiterKey);
            }

            // Second pass: add dependencies to waiters
            foreach (var (waiterCoord, depInfos) in region.GetDependencyWaiterDetails())
            {
                // GetDependencyWaiterDetails is keyed by the depended-on target, so every waiter
                // listed under it gains that target as one of its dependencies.
                foreach (var (waiterKey, _, _) in depInfos)
                {
                    if (waitingDependencies.TryGetValue(waiterKey, out var deps))
                        deps.Add(waiterCoord);
                }
            }
        }

        // For each waiting item, trace the dependency chain to find cycles
        var globallyVisited = new HashSet<WorkItemKey>();
        // globallyVisited persists across all starting points, so each item is traced at most once
        // per pass; localVisited holds only the current path and is what reveals a cycle.
        var localVisited = new HashSet<WorkItemKey>();

        foreach (var waiterKey in waitingDependencies.Keys)
        {
            localVisited.Clear();
            TraceDependencyChain(waiterKey, waitingDependencies, waitingByChunk,
                globallyVisited, localVisited, ref counts);
        }
    }

    /// <summary>
    /// Recursively traces the dependency chain from a waiting item.
    /// Returns 1 if a break was made (chain was shortened), 0 otherwise.
    /// </summary>
    private int TraceDependencyChain(WorkItemKey item,
        Dictionary<WorkItemKey, List<(int x, int z, int workUnit)>> waitingDependencies,
        Dictionary<(int x, int z), List<WorkItemKey>> waitingByChunk,
        HashSet<WorkItemKey> visited,
        HashSet<WorkItemKey> itemsInCurrentPath,
        ref RecoveryCounts counts)
    {
        // An item already traced in this pass, from any start, is not traced again.
        if (!visited.Add(item))
            return 0;

        itemsInCurrentPath.Add(item);

        // Check if this item has dependencies
        bool hasDeps = waitingDependencies.TryGetValue(item, out var deps);
        bool isWaiting = hasDeps && deps!.Count > 0;

        // If not waiting, this is a root - force push it
        if (!isWaiting)
        {
            // A waiting item with no dependencies left can never be released by a notice, so its
            // waiting state is cleared and it is pushed to run.
            var workItem = new WorkItem(item.ChunkX, item.ChunkZ, item.TargetWorkUnit);
            ForceRemoveFromWaiting(workItem);  // Clear corrupted state
            workRegionManager.Push(workItem);
            itemsInCurrentPath.Remove(item);
            counts.ForcePushedNoDeps++;
            return 1;  // Made progress by freeing a stuck item
        }

        // Check all dependencies
        foreach (var depCoord in deps!)
        {
            var depScale = WorkUnitDefinitions.GetScaleForWorkUnit(depCoord.workUnit);

            // Out-of-bounds: force-notify
            if (!IsChunkInBounds(depCoord.x, depCoord.z, depScale))
            {
                // Stops at the first fix: each call resolves at most one problem along its chain,
                // and the remaining problems are left to the next recovery pass.
                NotifyDependencyComplete(depCoord.x, depCoord.z, depScale, depCoord.workUnit);
                itemsInCurrentPath.Remove(item);
                counts.OutOfBounds++;
                return 1;
            }

            // Already complete but stale waiter remains
            var depChunk = GetChunk(depCoord.x, depCoord.z, depScale);
            // The dependency has already been reached but its registrations remain, so the notice
            // is published again to release them.
            if (depChunk != null && depChunk.CompletedWorkUnit >= depCoord.workUnit)
            {
                NotifyDependencyComplete(depCoord.x, depCoord.z, depScale, depCoord.workUnit);
                itemsInCurrentPath.Remove(item);
                counts.StaleDepNotified++;
                return 1;
            }

            // Check if this dependency's chunk has waiting items
            var depChunkKey = (depCoord.x, depCoord.z);
            // A dependency whose coordinates have no waiting item is not part of a chain here; the
            // per-target cases in RecoverMissingDependencies handle it.
            if (!waitingByChunk.TryGetValue(depChunkKey, out var waitingList))
                continue;

            // waitingByChunk matches by chunk coordinates only, so any waiting item at those
            // coordinates is followed as the next link of the chain.
            foreach (var depWaiter in waitingList)
            {
                // Detect cycle: if we encounter an item already in the path, force-push it
                if (itemsInCurrentPath.Contains(depWaiter))
                {
                    // Example: A waits on B's chunk and B waits on A's chunk. Tracing from A
                    // reaches B, B's dependency leads back to A, which is still on the path, so A
                    // is force-pushed and B is released once A completes.
                    var cycleItem = new WorkItem(depWaiter.ChunkX, depWaiter.ChunkZ, depWaiter.TargetWorkUnit);
                    ForceRemoveFromWaiting(cycleItem);
                    workRegionManager.Push(cycleItem);
                    itemsInCurrentPath.Remove(item);
                    counts.CyclesBroken++;
                    return 1;  // Made progress
                }

                // Not yet visited: continue tracing
                if (!visited.Contains(depWaiter))
                {
                    // A fix found deeper in the chain ends this trace as well, popping this item
                    // from the path on the way out.
                    int chainResult = TraceDependencyChain(depWaiter, waitingDependencies,
                        waitingByChunk, visited, itemsInCurrentPath, ref counts);
                    if (chainResult > 0)
                    {
                        itemsInCurrentPath.Remove(item);
                        return chainResult;
                    }
                }
            }
        }

        // This item is stuck with dependencies that are all waiting elsewhere
        itemsInCurrentPath.Remove(item);
        return 0;
    }

    /// <summary>
    /// Forcefully removes an item from all waiting-item and dependency-waiter maps.
    /// Used by anti-hang recovery to free a stuck chain.
    /// </summary>
    private void ForceRemoveFromWaiting(WorkItem item)
    {
        var (regionX, regionZ) = WorkRegion.GetRegionForWorkItem(item);
        var itemRegion = workRegionManager.TryGetRegion(regionX, regionZ);
        // With no region for the item there is no waiting state to clear, and the other regions
        // are not scanned either.
        if (itemRegion == null)
            return;

        var itemKey = new WorkItemKey(item);
        // Clears the item's own waiting entry; its registrations against dependencies are removed
        // next, in every region, since those dependencies may live anywhere.
        itemRegion.ForceRemoveWaitingItem(itemKey);

        // Also remove as a dependency from all regions' dependency-waiter maps
        foreach (var dependencyWaiterRegion in workRegionManager.GetAllRegions())
            dependencyWaiterRegion.RemoveWaiterFromAllDependencies(itemKey);
    }


    private bool IsChunkPermanentlyFailed(int chunkX, int chunkZ, ChunkScale scale, int workUnit)
    {
        if (!_permanentlyFailedChunks.TryGetValue((chunkX, chunkZ, scale), out var failedWorkUnit))
            return false;

        // Example: a chunk failed at unit 8 makes requests for 8 or 10 fail, while a request for 6
        // is still allowed to run.
        return failedWorkUnit <= workUnit;
    }

    private void MarkChunkPermanentlyFailed(int chunkX, int chunkZ, ChunkScale scale, int failedWorkUnit)
    {
        var key = (chunkX, chunkZ, scale);
        var added = _permanentlyFailedChunks.TryAdd(key, failedWorkUnit);
        if (!added)
        {
            // Keeps the lowest failed unit: a later failure at a lower unit lowers the record, a
            // higher one leaves it. The compare-and-update loop retries when another thread
            // changed the value in between.
            while (_permanentlyFailedChunks.TryGetValue(key, out var existingFailedWorkUnit))
            {
                if (failedWorkUnit >= existingFailedWorkUnit)
                    break;

                if (_permanentlyFailedChunks.TryUpdate(key, failedWorkUnit, existingFailedWorkUnit))
                    break;
            }
        }

        // Logged only for the chunk's first failure, so repeated failures do not flood the log.
        if (added)
        {
            api.Logger.Warning(
                $"WatershedsMod: WorkCoordinator: Chunk ({chunkX},{chunkZ}) scale={scale} permanently " +
                $"failed at work unit {failedWorkUnit}. It and its dependents will fall back to vanilla terrain.");
        }

        // Wakes any Ensure caller on this chunk; its loop then sees the failure and returns null.
        if (_completionWaiters.TryGetValue(key, out var failedWaiter))
            failedWaiter.Signal();

        var (regionX, regionZ) = WorkRegion.GetRegionForChunk(chunkX, chunkZ, scale);
        var itemRegion = workRegionManager.TryGetRegion(regionX, regionZ);
        if (itemRegion != null)
        {
            var workUnitLayout = WorkUnitDefinitions.Layout(scale);
            // Releases waiters on every unit from the failed one to the end of the scale's layout,
            // so items waiting on any later unit are re-pushed and then see the failure
            // themselves. Example: a failure at 8 in a layout of 5 to 12 notifies 8 through 12.
            for (int workUnit = Math.Max(failedWorkUnit, workUnitLayout.First); workUnit <= workUnitLayout.Last; workUnit++)
                itemRegion.NotifyDependencyComplete(chunkX, chunkZ, workUnit, PushDelegate);
        }

        // Wakes a worker so the re-pushed waiters are picked up promptly.
        SignalWorkAvailable();
    }

    private bool TryPropagatePermanentFailure(WorkItem item, List<WorkItem>? dependencies)
    {
        // Nothing to inspect, so nothing propagates.
        if (dependencies is null || dependencies.Count == 0)
            return false;

        foreach (var dependency in dependencies)
        {
            if (!IsChunkPermanentlyFailed(dependency.ChunkX, dependency.ChunkZ, dependency.Scale, dependency.TargetWorkUnit))
                continue;

            // One failed dependency is enough: the item is marked failed at its own target, so the
            // failure spreads up the chain instead of leaving the item waiting on something that
            // will never complete.
            MarkChunkPermanentlyFailed(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
            return true;
        }

        return false;
    }

    private void HandleWorkItemFailure(WorkItem item, Exception ex)
    {
        // A pause can cancel work mid-unit; that failure is the pause's, not the chunk's.
        // Return the item untouched and let the paused sweep finish.
        if (WorldgenPauseCoordination.PauseRequested || IsServerSuspended())
        {
            RepushToBack(item);
            return;
        }

        WorkItemKey itemKey = new WorkItemKey(item);
        // Example trace: the fourth failure of the same item raises the count to 4, which exceeds
        // MaxRetries of 3, so it falls through to logging and permanent failure.
        int retryCount = _retryCount.AddOrUpdate(itemKey, 1, (_, count) => count + 1);

        if (retryCount <= MaxRetries)
        {
            RepushToBack(item);
            return;
        }

        api.Logger.Error($"WatershedsMod: WorkCoordinator: Work item {item} permanently failed after {MaxRetries} attempts: {ex.Message}\n{ex.StackTrace}");
        // The counter is dropped once the item is declared failed, so the map keeps no entry for
        // it.
        _retryCount.TryRemove(itemKey, out _);
        MarkChunkPermanentlyFailed(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
    }

    /// <summary>
    /// True while a request has been recorded within the anchor TTL.
    /// </summary>
    public bool HasLiveAnchors => HasRecentAnchors();

    /// <summary>
    /// Milliseconds since the last recorded anchor request.
    /// Returns -1 if no request has ever been recorded.
    /// </summary>
    public long MillisecondsSinceLastRequest
    {
        get
        {
            // Read with Volatile so a recent write from another thread is seen.
            long last = Volatile.Read(ref _lastAnchorRecordedTicks);
            return last != 0 ? (DateTime.UtcNow.Ticks - last) / TimeSpan.TicksPerMillisecond : -1;
        }
    }

    /// <summary>
    /// Whether the chunk lies within the retention band around a live anchor. With no live anchor at all,
    /// every chunk counts as inside.
    /// </summary>
    public bool IsWithinRetentionBand(int chunkX, int chunkZ, ChunkScale scale, int extraRadiusInMassiveChunks = 0)
    {
        // Example: cone reach 3, prewarm radius 2, extra keep radius 1 and a caller's extra radius
        // of 1 give a diamond reach of 7 massive cells; the square reach of 0 makes this a pure
        // taxicab test.
        int reach = RetentionReachMassiveCells(scale) + Math.Max(0, extraRadiusInMassiveChunks);
        bool withinReach = IsWithinReachOfLiveAnchor(ToMassiveCoordinate(chunkX, chunkZ, scale), 0, reach, out bool sawLiveAnchor);
        return withinReach || !sawLiveAnchor;
    }

    private static int RetentionReachMassiveCells(ChunkScale scale)
    {
        // The retention band is the cone reach plus the prewarm and extra keep radii, with
        // negative config values treated as zero.
        int coneReach = ConeReachMassiveCells(scale);
        return coneReach
               + Math.Max(0, WatershedsConfigAccess.SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS)
               + Math.Max(0, WatershedsConfigAccess.EXTRA_KEEP_RADIUS_IN_MASSIVE_CHUNKS);
    }

    private static int ConeReachMassiveCells(ChunkScale scale)
        => ToMassiveCells(ConeReachInScaleChunks(scale), scale);

    private static int ConeReachInScaleChunks(ChunkScale scale)
    {
        var layout = WorkUnitDefinitions.Layout(scale);
        // The pass band is one chunk per unit in the scale's layout, and an empty layout
        // contributes zero.
        int passBandChunks = Math.Max(0, layout.Last - layout.First + 1);
        // Example: a layout of units 10 to 17 gives a pass band of 8, and radii of 2, 3 and 1
        // added on top give a reach of 14 chunks at that scale.
        return passBandChunks
               + WorkUnitDefinitions.ValidationDependencyRadius
               + WorkUnitDefinitions.DrainSearchRadius
               + WorkUnitDefinitions.FinalPrepRadius;
    }

    private static int ToMassiveCells(int distanceInScaleChunks, ChunkScale scale)
    {
        int distanceInSmallChunks = distanceInScaleChunks * scale.SmallChunksPerAxis();
        // Ceiling division. Example: 14 chunks two small cells wide give 28 small chunks, which is
        // 7 massive cells; 29 small chunks would give 8.
        return (distanceInSmallChunks + SmallChunksPerMassiveAxis - 1) / SmallChunksPerMassiveAxis;
    }

    /// <summary>
    /// At least one target per produce run, whatever the config says.
    /// </summary>
    private static int SpeculativeTargetsPerScan
        => Math.Max(1, WatershedsConfigAccess.SPECULATIVE_TARGETS_PER_PRODUCE);

    /// <summary>
    /// Drift direction of recent requests: the centre of the anchors in the newer half of the TTL minus the centre
    /// of those in the older half, normalised. Returns false when either half has too few anchors or the
    /// movement is too small.
    /// </summary>
    private bool TryComputeAnchorDriftDirection(out float dirX, out float dirZ)
    {
        dirX = 0;
        dirZ = 0;

        long nowTicks = DateTime.UtcNow.Ticks;
        long cutoffTicks = nowTicks - RecentAnchorTtlTicks;
        // The TTL is split in half: anchors from the last 1.5 seconds form the recent group and
        // those from 1.5 to 3 seconds ago the older group.
        long halfCutoffTicks = nowTicks - (RecentAnchorTtlTicks >> 1);
        double recentSumX = 0, recentSumZ = 0;
        double olderSumX = 0, olderSumZ = 0;
        int recentCount = 0, olderCount = 0;

        foreach (var entry in _recentAnchorCells)
        {
            if (entry.Value < cutoffTicks) continue;

            if (entry.Value >= halfCutoffTicks)
            {
                recentSumX += entry.Key.x; recentSumZ += entry.Key.z;
                recentCount++;
            }
            else
            {
                olderSumX += entry.Key.x; olderSumZ += entry.Key.z;
                olderCount++;
            }
        }

        if (recentCount < MinAnchorsPerDriftHalf || olderCount < MinAnchorsPerDriftHalf)
            return false;

        // Example: recent centroid (10, 4) and older centroid (8, 4) give a shift of (2, 0),
        // magnitude 2, normalised to (1, 0). Each cell holds only one timestamp, so a cell
        // requested in both halves counts only in the recent one.
        dirX = (float)((recentSumX / recentCount) - (olderSumX / olderCount));
        dirZ = (float)((recentSumZ / recentCount) - (olderSumZ / olderCount));
        float magnitude = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (magnitude < MinDriftMagnitudeMassiveCells)
            return false;

        dirX /= magnitude;
        dirZ /= magnitude;
        return true;
    }

    /// <summary>
    /// Resolves the drift bias for one production run: the drift direction and the cosine of the configured
    /// forward cone half-angle, or <see cref="DriftBias.None"/> when no drift is found.
    /// </summary>
    private DriftBias ResolveDriftBias()
    {
        if (!TryComputeAnchorDriftDirection(out var dirX, out var dirZ))
            return DriftBias.None;

        // The cone angle is configured in degrees and clamped to [1, 180].
        float degrees = Math.Clamp(WatershedsConfigAccess.SPECULATIVE_DRIFT_FORWARD_CONE_DEGREES, 1f, 180f);
        // The cone angle in degrees becomes a minimum cosine. Example: 90 degrees gives cos 90° =
        // 0 and admits the whole forward half-plane, while 180 gives -1 and admits everything.
        float minAlignment = MathF.Cos(degrees * (MathF.PI / 180f));
        return new DriftBias(true, dirX, dirZ, minAlignment);
    }

    /// <summary>
    /// Admits a ring cell only while its direction from the anchor lies within the forward cone of the drift.
    /// Cells at distance one or less always pass, as does everything when no drift is active.
    /// </summary>
    private static bool PassesDriftGate(int offsetX, int offsetZ, in DriftBias drift)
    {
        if (!drift.Active)
            return true;

        var squaredDistance = (long)offsetX * offsetX + (long)offsetZ * offsetZ;
        // The anchor cell and its four direct neighbours always pass, so the immediate
        // surroundings are never excluded by drift.
        if (squaredDistance <= 1)
            return true;

        var magnitude = MathF.Sqrt(squaredDistance);
        // Example: with drift (1, 0) and a 60-degree cone, minimum alignment 0.5, offset (3, 1)
        // has 3 / √10 ≈ 0.95 and passes, while offset (0, 3) has 0 and fails.
        var normalizedDot = (offsetX * drift.DirX + offsetZ * drift.DirZ) / magnitude;
        return normalizedDot >= drift.MinAlignment;
    }

    /// <summary>
    /// Massive-cell radius of the small-scale cone: the small pass band plus the largest dependency radius,
    /// rounded up to whole massive cells.
    /// </summary>
    private static int ConeInnerRadiusMassiveCells()
    {
        // Unlike ConeReachInScaleChunks, this uses only the small layout and the largest of the
        // three radii rather than their sum.
        var smallLayout = WorkUnitDefinitions.Layout(ChunkScale.Small);
        int passBandChunks = smallLayout.Last - smallLayout.First + 1;
        int dependencyRadius = Math.Max(
            WorkUnitDefinitions.ValidationDependencyRadius,
            Math.Max(WorkUnitDefinitions.DrainSearchRadius, WorkUnitDefinitions.FinalPrepRadius));
        int coneDistanceInSmallChunks = passBandChunks + dependencyRadius;
        // Example: a small pass band of 8 plus a largest radius of 3 gives 11 small chunks, which
        // rounds up to 3 massive cells.
        return (coneDistanceInSmallChunks + SmallChunksPerMassiveAxis - 1) / SmallChunksPerMassiveAxis;
    }

    // ---- Anchors: evidence that something has requested chunk data recently ----
    //
    // An anchor is the massive cell of a requested chunk, stamped with the time of the request.
    // Speculative pre-generation runs only while an anchor lies within the TTL.

    /// <summary>
    /// Records the massive cell of a requested chunk as an anchor, stamped with the current time.
    /// </summary>
    public void RecordSpeculativeAnchor(int chunkX, int chunkZ, ChunkScale scale)
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        // One entry per massive cell; repeated requests only refresh its timestamp, so the map
        // holds the distinct cells requested within the TTL plus expired entries not yet collected
        // by CollectMassiveAnchors.
        _recentAnchorCells[ToMassiveCoordinate(chunkX, chunkZ, scale)] = nowTicks;
        Volatile.Write(ref _lastAnchorRecordedTicks, nowTicks);
    }

    /// <summary>
    /// Uses the single latest timestamp, so one recent request anywhere is enough.
    /// </summary>
    private bool HasRecentAnchors() => DateTime.UtcNow.Ticks - Volatile.Read(ref _lastAnchorRecordedTicks) <= RecentAnchorTtlTicks;

    /// <summary>
    /// Whether idle-time speculation is currently allowed: not shutting down, prewarming configured, a recent
    /// anchor present and the pressure monitor not asking to skip prewarming.
    /// </summary>
    private bool ShouldSpeculate()
    {
        // A prewarm radius of zero or less switches speculation off entirely.
        if (_shutdownRequested || WatershedsConfigAccess.SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS <= 0)
            return false;

        if (!HasRecentAnchors())
            return false;

        if (pressure.SkipPrewarming)
        {
            // Recorded each time a worker would have prewarmed but the pressure monitor held it
            // back.
            GlobalMemoryCacheProfiler.RecordPrewarmingSkippedUnderPressure();
            return false;
        }

        return true;
    }

    private bool TryProcessSpeculativeWork()
    {
        // Speculation never runs while real work was found; the worker loop calls this only after
        // an empty batch.
        if (!ShouldSpeculate())
            return false;

        // Refill from the anchors when the list runs low.
        if (_speculativeWorkList.IsLow)
            TryProduceSpeculativeTargets();

        // Walk a bounded number of entries: an entry for an already-complete chunk takes an iteration to discard.
        for (int attempt = 0; attempt < SpeculativePopAttempts; attempt++)
        {
            // An empty list ends the attempt at once rather than spending the remaining pops.
            if (!_speculativeWorkList.TryPop(out var target))
                return false;

            // The first target that actually creates a chunk counts as work done for the worker
            // loop.
            if (TryExecuteSpeculativeTarget(target))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Executes one re-validated speculative target: bails out if not in
    /// bounds, already existing, permanently failed, outside the speculative envelope or already in flight,
    /// then creates the chunk only when its extended dependencies are already complete - never waits for them.
    /// </summary>
    private bool TryExecuteSpeculativeTarget(WorkItem target)
    {
        // Every condition is checked again here, because the target was produced earlier and the
        // world may have moved on since then.
        if (!IsChunkInBounds(target.ChunkX, target.ChunkZ, target.Scale))
            return false;

        if (GetChunk(target.ChunkX, target.ChunkZ, target.Scale) is not null)
            return false;

        if (IsChunkPermanentlyFailed(target.ChunkX, target.ChunkZ, target.Scale, target.TargetWorkUnit))
            return false;

        // Re-check immediately before executing: the anchors may have moved since the target was queued.
        if (!IsInSpeculativeEnvelope(target.ChunkX, target.ChunkZ, target.Scale)) return
 false;

        // Claims the key like a normal work item, so a worker popping the same slope-sample item
        // from a region sees it in flight and re-queues it rather than running it twice.
        if (!_inFlightItems.TryAdd(new WorkItemKey(target), InFlightInfo.ForCurrentThread()))
            return false;

        try
        {
            // Creation-only: build the chunk only when no extended dependency is missing.
            if (GetChunk(target.ChunkX, target.ChunkZ, target.Scale) is not null)
                return false;

            // Any yielded dependency means one is missing; the first one ends the check without
            // enumerating the rest or waiting for it.
            foreach (var dependency in GetMissingExtendedDependencies(target))
                return false;

            // Success means the creation produced a chunk that storage returns afterwards.
            var result = ExecuteSlopeSampleCreation(target);
            return result is not null;
        }
        catch (Exception)
        {
            // Best effort: no retry; the target can still be produced again later.
            return false;
        }
        finally
        {
            // The claim is released on every path, including the early returns and the swallowed
            // exception.
            _inFlightItems.TryRemove(new WorkItemKey(target), out _);
        }
    }

    /// <summary>
    /// Walks outward from each live anchor ring by ring, nearest ring first, and adds missing creation targets to
    /// the speculative work list until the per-run limits are reached.
    /// </summary>
    private void TryProduceSpeculativeTargets()
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        // Example: an interval of 200 ms gives 2,000,000 ticks; a config of zero or less still
        // throttles by one millisecond.
        long throttleTicks = Math.Max(1, WatershedsConfigAccess.SPECULATIVE_PRODUCE_INTERVAL_MS) * TimeSpan.TicksPerMillisecond;
        if (nowTicks - _lastSpeculativeProduceTicks < throttleTicks)
            return;
        // The timestamp is updated before producing, so even a run that finds no anchors counts
        // against this thread's interval.
        _lastSpeculativeProduceTicks = nowTicks;

        int productionReachInMassiveCells = WatershedsConfigAccess.SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS;
        if (productionReachInMassiveCells <= 0)
            return;

        // Live anchor cells, in massive cells, within the TTL.
        var anchors = _produceAnchorsScratch ??= [];
        // The scratch set may hold anchors from this thread's previous run, so it is cleared
        // before collecting.
        anchors.Clear();
        CollectMassiveAnchors(anchors);
        if (anchors.Count == 0)
            return;

        // Prewarming reaches the prewarm radius beyond the cone.
        int driftForwardInnerRadius = ConeInnerRadiusMassiveCells() + productionReachInMassiveCells;

        // Drift bias resolves once per produce run.
        var driftBias = ResolveDriftBias();

        // Shared across all anchors of the run, so overlapping rings around nearby anchors do not
        // scan the same cell twice.
        var visited = _produceVisitedScratch ??= [];
        visited.Clear();
        int totalProduced = 0;
        int totalScanned = 0;
        int anchorsScanned = 0;

        foreach (var (anchorCellX, anchorCellZ) in anchors)
        {
            // The production and scan budgets are shared across anchors, so the first anchors
            // scanned can use up the whole run.
            if (totalProduced >= SpeculativeTargetsPerScan || totalScanned >= SpeculativeMaxCellsScannedPerProduce)
                break;
            if (anchorsScanned >= MaxAnchorsPerScan)
                break;
            anchorsScanned++;
            ScanAnchorRingsNearestFirst(anchorCellX, anchorCellZ, driftForwardInnerRadius,
                in driftBias, visited, ref totalProduced, ref totalScanned);
        }
        _ = totalProduced; // Diagnostic

    }

    /// <summary>
    /// Scans concentric rings around one anchor, nearest ring first, starting at ring 2, until the outer radius
    /// or the production or scan limit stops it.
    /// </summary>
    private void ScanAnchorRingsNearestFirst(int anchorCellX, int anchorCellZ, int outerRadiusLimit, in DriftBias drift,
        HashSet<(int x, int z)> visited, ref int produced, ref int scanned)
    {
        // Starts at ring 2, so the anchor cell and the eight cells around it are never produced
        // here. The outer limit is the cone radius plus the prewarm radius; for example a cone
        // radius of 3 and a prewarm radius of 4 scan rings out to 7.
        for (int ringDistance = 2; ringDistance <= outerRadiusLimit; ringDistance++)
        {
            if (produced >= SpeculativeTargetsPerScan || scanned >= SpeculativeMaxCellsScannedPerProduce)
                break;

            // A spent budget ends all remaining rings of this anchor.
            if (!ScanRing(anchorCellX, anchorCellZ, ringDistance, in drift, visited, ref produced, ref scanned))
                break;
        }
    }

    /// <summary>
    /// Scans one square ring perimeter. Ordering within a ring is irrelevant; ordering across rings is owned by
    /// <see cref="ScanAnchorRingsNearestFirst"/>.
    /// </summary>
    /// <returns>False once production or the scan cap is spent.</returns>
    private bool ScanRing(int anchorCellX, int anchorCellZ, int ringDistance, in DriftBias drift,
        HashSet<(int x, int z)> visited, ref int produced, ref int scanned)
    {
        // Top and bottom edges, corners included.
        for (int coordDifference = -ringDistance; coordDifference <= ringDistance; coordDifference++)
        {
            // Example: ring 2 has 5 + 5 cells on the top and bottom edges and 3 + 3 on the sides,
            // 16 cells in all, which is 8 times the ring distance.
            if (!TryDriftGatedCell(anchorCellX, anchorCellZ, coordDifference, -ringDistance, in drift, visited, ref produced, ref scanned))
                return false;
            if (!TryDriftGatedCell(anchorCellX, anchorCellZ, coordDifference, ringDistance, in drift, visited, ref produced, ref scanned))
                return false;
        }
        // Left and right edges, corners excluded.
        for (int coordDifference = -ringDistance + 1; coordDifference <= ringDistance - 1; coordDifference++)
        {
            if (!TryDriftGatedCell(anchorCellX, anchorCellZ, -ringDistance, coordDifference, in drift, visited, ref produced, ref scanned))
                return false;

            if (!TryDriftGatedCell(anchorCellX, anchorCellZ, ringDistance, coordDifference, in drift, visited, ref produced, ref scanned))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Visits one ring cell if it passes the drift gate. Returns false once production or the scan cap is spent.
    /// </summary>
    private bool TryDriftGatedCell(int anchorCellX, int anchorCellZ, int offsetX, int offsetZ, in DriftBias drift,
        HashSet<(int x, int z)> visited, ref int produced, ref int scanned)
    {
        if (produced >= SpeculativeTargetsPerScan || scanned >= SpeculativeMaxCellsScannedPerProduce)
            return false;

        // A cell outside the drift cone is skipped but the ring continues, and the skip costs
        // nothing against the scan cap.
        if (!PassesDriftGate(offsetX, offsetZ, in drift))
            return true;

        return TrySpeculativeCell(anchorCellX + offsetX, anchorCellZ + offsetZ, visited, ref produced, ref scanned);
    }

    /// <summary>
    /// Enqueues the missing targets of one massive cell, skipping cells already visited this run or already
    /// known to be fully created.
    /// </summary>
    private bool TrySpeculativeCell(int cellX, int cellZ, HashSet<(int x, int z)> visited, ref int produced, ref int scanned)
    {
        if (produced >= SpeculativeTargetsPerScan || scanned >= SpeculativeMaxCellsScannedPerProduce)
            return false;

        // Already-visited and fully created cells return before the scan count is raised, so they
        // do not use up the scan cap.
        if (!visited.Add((cellX, cellZ)))
            return true;

        if (_fullyCreatedCells.ContainsKey((cellX, cellZ)))
            return true;

        scanned++;
        // The cell receives only the production budget left in this run.
        produced += TryEnqueueMassiveCellTargets(cellX, cellZ, SpeculativeTargetsPerScan - produced, out bool fullyCreated);
        if (fullyCreated)
            RecordFullyCreatedCell(cellX, cellZ);

        return true;
    }

    private void RecordFullyCreatedCell(int cellX, int cellZ)
    {
        // The count is raised only for a cell that was not already recorded.
        if (!_fullyCreatedCells.TryAdd((cellX, cellZ), 0))
            return;

        // Bounded memory: start over once the cap is reached.
        if (Interlocked.Increment(ref _fullyCreatedApproxCount) >= FullyCreatedCellCap)
        {
            // On reaching 131,072 entries the whole set is cleared, so memory stays bounded and
            // cleared cells are simply checked again by later scans.
            _fullyCreatedCells.Clear();
            Interlocked.Exchange(ref _fullyCreatedApproxCount, 0);
        }
    }

    /// <summary>
    /// Collects the anchor cells within the TTL and removes the expired ones.
    /// </summary>
    private void CollectMassiveAnchors(HashSet<(int x, int z)> anchors)
    {
        // This is the only place expired anchors are removed from the map.
        long cutoffTicks = DateTime.UtcNow.Ticks - RecentAnchorTtlTicks;
        foreach (var entry in _recentAnchorCells)
        {
            if (entry.Value >= cutoffTicks)
                anchors.Add(entry.Key);
            else
                _recentAnchorCells.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// Example: small chunk (13, 9) lies in massive cell (3, 2), and large chunk (13, 9) in massive
    /// cell (6, 4).
    /// </summary>
    private static (int x, int z) ToMassiveCoordinate(int chunkX, int chunkZ, ChunkScale scale)
        => scale switch
        {
            ChunkScale.Massive => (chunkX, chunkZ),
            ChunkScale.Large => (chunkX / LargeChunksPerMassiveAxis, chunkZ / LargeChunksPerMassiveAxis),
            ChunkScale.Small => (chunkX / SmallChunksPerMassiveAxis, chunkZ / SmallChunksPerMassiveAxis),
            _ => (chunkX, chunkZ)
        };

    /// <summary>
    /// Returns whether the chunk's massive cell lies within the cone radius plus the prewarm radius of a live
    /// anchor.
    /// </summary>
    private bool IsInSpeculativeEnvelope(int chunkX, int chunkZ, ChunkScale scale)
    {
        int productionReachInMassiveCells = WatershedsConfigAccess.SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS;
        if (productionReachInMassiveCells <= 0)
            return false;
        // A square reach with zero diamond reach: the chunk's massive cell must lie inside the
        // square of that half-width around some live anchor. Example: a reach of 7 around anchor
        // (0, 0) admits cell (7, -7) but not (8, 0).
        return IsWithinReachOfLiveAnchor(ToMassiveCoordinate(chunkX, chunkZ, scale), ConeInnerRadiusMassiveCells() + productionReachInMassiveCells, 0, out _);
    }

    /// <summary>
    /// Whether any live anchor is close enough to the cell: each axis distance is first reduced by the square reach,
    /// and the remaining taxicab distance must not exceed the diamond reach (both in massive cells).
    /// </summary>
    private bool IsWithinReachOfLiveAnchor((int x, int z) cell, int squareReachInMassiveCells,
        int diamondReachInMassiveCells, out bool sawLiveAnchor)
    {
        long cutoffTicks = DateTime.UtcNow.Ticks - RecentAnchorTtlTicks;
        // sawLiveAnchor lets callers tell far from every anchor apart from no live anchor at all.
        sawLiveAnchor = false;
        foreach (var entry in _recentAnchorCells)
        {
            if (entry.Value < cutoffTicks)
                continue;

            sawLiveAnchor = true;
            int diffAlongX = Math.Abs(cell.x - entry.Key.x);
            int diffAlongZ = Math.Abs(cell.z - entry.Key.z);
            // Example: square reach 2, diamond reach 3, anchor (0, 0) and cell (4, 3) give axis
            // distances 4 and 3, reduced to 2 and 1, sum 3, inside; cell (5, 3) gives 3 + 1 = 4,
            // outside.
            int aroundX = Math.Max(0, diffAlongX - squareReachInMassiveCells);
            int aroundZ = Math.Max(0, diffAlongZ - squareReachInMassiveCells);
            if (aroundX + aroundZ <= diamondReachInMassiveCells)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Enqueues up to <paramref name="budget"/> slope-sample targets inside one massive cell - the massive chunk
    /// itself when massive streams are enabled, then its large and small children. Reports whether every chunk
    /// of the cell already exists.
    /// </summary>
    private int TryEnqueueMassiveCellTargets(int cellX, int cellZ, int budget, out bool fullyCreated)
    {
        fullyCreated = false;
        if (budget <= 0)
            return 0;

        int enqueued = 0;
        bool wholeCellCreated = true;

        // The massive chunk itself is considered, and counts toward the cell being fully created,
        // only when massive streams are enabled.
        if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
        {
            if (TryEnqueueSlopeSampleTarget(cellX, cellZ, ChunkScale.Massive, out bool massiveCreated))
            {
                enqueued++;
                if (enqueued >= budget)
                    return enqueued;
            }
            wholeCellCreated &= massiveCreated;
        }

        // Then the 2x2 large children and the 4x4 small children, so a cell holds at most 1 + 4 +
        // 16 = 21 targets.
        if (!TryEnqueueChildScaleTargets(cellX, cellZ, ChunkScale.Large, LargeChunksPerMassiveAxis, budget, ref enqueued, ref wholeCellCreated)) return enqueued;
        if (!TryEnqueueChildScaleTargets(cellX, cellZ, ChunkScale.Small, SmallChunksPerMassiveAxis, budget, ref enqueued, ref wholeCellCreated)) return enqueued;

        // fullyCreated stays false whenever the budget ran out, because the children that were
        // never reached were never checked.
        fullyCreated = wholeCellCreated;
        return enqueued;
    }

    /// <summary>
    /// Walks one scale's children of a massive cell. Returns false once the budget is spent.
    /// </summary>
    private bool TryEnqueueChildScaleTargets(int cellX, int cellZ, ChunkScale scale, int childrenPerAxis,
        int budget, ref int enqueued, ref bool allCreated)
    {
        int firstChildX = cellX * childrenPerAxis;
        int firstChildZ = cellZ * childrenPerAxis;
        // Example: cell (3, 1) with four children per axis covers small chunks x 12 to 15 and z 4
        // to 7, walked row by row along x.
        for (int childDz = 0; childDz < childrenPerAxis; childDz++)
        {
            for (int childDx = 0; childDx < childrenPerAxis; childDx++)
            {
                if (TryEnqueueSlopeSampleTarget(firstChildX + childDx, firstChildZ + childDz, scale,
                        out bool childCreated))
                {
                    enqueued++;
                    if (enqueued >= budget)
                        return false;
                }
                // A child that was skipped rather than found existing leaves the cell not fully
                // created, so the producer comes back to it.
                allCreated &= childCreated;
            }
        }
        return true;
    }

    /// <summary>
    /// Stages one creation-only slope-sample target. Existing chunks report created; in-flight chunks, regions with
    /// active demand and targets whose extended dependencies are not cached as complete are skipped.
    /// </summary>
    private bool TryEnqueueSlopeSampleTarget(int chunkX, int chunkZ, ChunkScale scale, out bool created)
    {
        created = false;
        if (!IsChunkInBounds(chunkX, chunkZ, scale))
            return false;

        // An existing chunk is the only case that counts as created; every skip below leaves the
        // cell open for a later scan.
        if (GetChunk(chunkX, chunkZ, scale) is not null)
        {
            created = true;
            return false;
        }

        var target = new WorkItem(chunkX, chunkZ, WorkUnitDefinitions.SlopeSampleWorkUnit(scale));
        // Already being processed by a worker or by another speculative attempt.
        if (_inFlightItems.ContainsKey(new WorkItemKey(target)))
            return false;

        var (regionX, regionZ) = WorkRegion.GetRegionForChunk(chunkX, chunkZ, scale);
        if (workRegionManager.IsRegionDemandActive(regionX, regionZ))
            return false;

        // The producer requires every extended dependency to be cached as complete and never reads
        // the chunks, which keeps the ring scan cheap.
        if (!AreExtendedDependenciesCacheComplete(target))
            return false;

        // Nothing is counted when the list refuses the target.
        return _speculativeWorkList.TryAdd(target);
    }

    /// <summary>
    /// Cache-only variant of <see cref="GetMissingExtendedDependencies"/> used by the producer: true only when
    /// every in-bounds extended dependency is cached as complete. The consumer keeps
    /// GetMissingExtendedDependencies for the pop-time check.
    /// </summary>
    private bool AreExtendedDependenciesCacheComplete(WorkItem item)
    {
        var executor = executorFactory.GetExecutor(item.TargetWorkUnit);
        foreach (var dependency in executor.GetExtendedDependencies(item.ChunkX, item.ChunkZ, item.TargetWorkUnit))
        {
            if (!IsChunkInBounds(dependency.ChunkX, dependency.ChunkZ, dependency.Scale))
                continue;

            int requiredWorkUnit = GateLoweredRequiredWorkUnit(dependency);
            // A dependency absent from the cache counts as incomplete even if its chunk exists, so
            // the producer is stricter than the check made when the target is popped.
            if (!_chunkCompletionCache.TryGetValue((dependency.ChunkX, dependency.ChunkZ, dependency.Scale), out var entry)
                || entry.CompletedWorkUnit < requiredWorkUnit)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Example: 8 processors give 6 workers; 3 or fewer give 1.
    /// </summary>
    private static int TargetWorkerCount => Math.Max(1, Environment.ProcessorCount - 2);

    private void EnsureWorkersStarted()
    {
        int targetWorkers = TargetWorkerCount;
        int activeWorkers = Volatile.Read(ref _activeWorkerCount);
        // Unlocked fast path once workers are running at the full count.
        if (_workersStarted && activeWorkers >= targetWorkers)
            return;

        lock (_startupLock)
        {
            // Double-checked under the lock: the first caller wires the work-added callback and
            // starts the full set, while later callers only top up workers that exited on idle.
            if (!_workersStarted)
            {
                workRegionManager.SetWorkAddedCallback(SignalWorkAvailable);
                // Region diagnostics are routed to the server log at warning level.
                WorkRegion.DiagnosticLog = api.Logger.Warning;
                StartWorkers();
                _workersStarted = true;
                return;
            }

            StartAdditionalWorkersIfNeeded();
        }
    }

    private void StartAdditionalWorkersIfNeeded()
    {
        int activeWorkers = Volatile.Read(ref _activeWorkerCount);
        // Starts as many threads as the target exceeds the current active count, and none when the
        // count is at or above it.
        int missingWorkers = TargetWorkerCount - activeWorkers;
        for (int i = 0; i < missingWorkers; i++)
            StartWorkerThread();
    }

    private void StartWorkers()
    {
        int targetWorkers = TargetWorkerCount;
        for (int i = 0; i < targetWorkers; i++)
            StartWorkerThread();
    }

    private void StartWorkerThread()
    {
        int workerId = GetNextWorkerId();
        // Background threads do not keep the process alive at shutdown, and below-normal priority
        // lets normal-priority threads run ahead of generation.
        var thread = new Thread(() => WorkerLoop(workerId))
        {
            Name = $"WatershedWorker-{workerId}",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        _workerThreads.Add(thread);
        thread.Start();
    }

    private int GetNextWorkerId()
    {
        int workerId = 1;
        // Example: with IDs 1, 2 and 4 in use, a new worker gets 3.
        while (!_usedWorkerIds.TryAdd(workerId, 0))
            workerId++;
        return workerId;
    }

    private void ReturnWorkerId(int workerId)
    {
        _usedWorkerIds.TryRemove(workerId, out _);
    }

    private void TryEnsureWorkerCapacity()
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        // Example: checks at 0 ms and 600 ms both run, one at 300 ms is skipped; the timestamp is
        // per thread.
        if (nowTicks - _lastCapacityCheckTicks >= CapacityCheckIntervalTicks)
        {
            _lastCapacityCheckTicks = nowTicks;
            EnsureWorkersStarted();
        }
    }

    private void WorkerLoop(int workerId)
    {
        Interlocked.Increment(ref _activeWorkerCount);
        try
        {
            int consecutiveSpins = 0;
            int consecutiveSleeps = 0;
            Stopwatch? sustainedIdleTimer = null;

            while (!_shutdownRequested)
            {
                // During suspension or a pause the worker polls every 50 ms without taking work
                // and without counting as idle, so it does not drift toward the idle exit.
                if (IsServerSuspended() || WorldgenPauseCoordination.PauseRequested)
                {
                    Thread.Sleep(50);
                    continue;
                }

                bool processedWork = false;
                // Only a worker holding a slot may pop new work; the slot is released in the
                // finally even when the batch throws.
                if (TryStartTakingNewWork())
                {
                    try
                    {
                        processedWork = TryProcessRegionBatch();
                    }
                    catch (Exception ex)
                    {
                        // Errors that escape a batch are logged and the loop continues after a
                        // short pause; failures of individual items are already handled inside the
                        // batch.
                        api.Logger.Error("[Watersheds] Worker error (continuing): " + ex.Message + "\n" + ex.StackTrace);
                        Thread.Sleep(10);
                    }
                    finally
                    {
                        FinishTakingNewWork();
                    }
                }
                else if (workRegionManager.HasAnyWork())
                {
                    // No slot but work exists: the worker waits briefly and tries again, skipping
                    // speculation and idle escalation, so a held-back worker does no speculative
                    // work either.
                    GlobalMemoryCacheProfiler.RecordWorkStartHeldBack();
                    WaitBeforeTakingNewWork();
                    continue;
                }

                if (processedWork)
                {
                    // Any real progress resets the idle escalation and the sustained-idle timer.
                    consecutiveSpins = 0;
                    consecutiveSleeps = 0;
                    sustainedIdleTimer = null;
                    TrySignalCompletions();
                }
                else if (TryProcessSpeculativeWork())
                {
                    // Speculative progress also counts as activity and resets the escalation.
                    consecutiveSpins = 0;
                    consecutiveSleeps = 0;
                    sustainedIdleTimer = null;
                }
                else
                {
                    consecutiveSpins++;
                    var idleTimer = ThreadStaticStopwatches.GetStarted(0);
                    // The idle step is timed under a per-thread stopwatch slot.
                    if (consecutiveSpins < MaxSpinBeforeSleep)
                    {
                        Thread.SpinWait(10);
                    }
                    else if (consecutiveSleeps < MaxSleepBeforeWait)
                    {
                        consecutiveSleeps++;
                        Thread.Sleep(1);
                    }
                    else if (WaitForWorkOrDecideToExit(ref sustainedIdleTimer))
                    {
                        // After each wait the spin and sleep counters reset, so the worker cycles
                        // through spins again rather than staying asleep.
                        consecutiveSpins = 0;
                        consecutiveSleeps = 0;
                    }
                    else
                    {
                        // The only idle exit: five seconds of a completely empty system, reported
                        // by WaitForWorkOrDecideToExit returning false, or a disposed signal.
                        idleTimer.Stop();
                        return;
                    }
                    idleTimer.Stop();
                }
            }
        }
        finally
        {
            // The active count and the worker ID are released on every exit, including exceptions,
            // so EnsureWorkersStarted sees the missing worker and can replace it.
            Interlocked.Decrement(ref _activeWorkerCount);
            ReturnWorkerId(workerId);
        }
    }

    /// <summary>
    /// Waits for work. Returns false when the worker should exit because the system has stayed completely idle for
    /// <see cref="WorkerIdleExitThresholdMs"/>.
    /// </summary>
    private bool WaitForWorkOrDecideToExit(ref Stopwatch? sustainedIdleTimer)
    {
        bool hasQueuedWork = workRegionManager.HasAnyWork();
        bool hasInFlightWork = !_inFlightItems.IsEmpty;
        bool hasWaitingItems = HasWaitingItems();

        // Any outstanding work resets the idle timer, so a worker never exits while anything is
        // queued, in flight or waiting.
        if (hasQueuedWork || hasInFlightWork || hasWaitingItems)
        {
            sustainedIdleTimer = null;
            // Waiting items with nothing queued or in flight is the stuck pattern hang recovery
            // targets, so recovery is attempted here.
            if (hasWaitingItems && !hasQueuedWork && !hasInFlightWork)
                CheckForHangCondition();
            // Waits 100 ms while work exists somewhere and 250 ms when everything is idle.
            return TryWaitForWorkSignal(100);
        }

        sustainedIdleTimer ??= Stopwatch.StartNew();
        // Example: a worker whose successive checks span 5.2 seconds of an empty system exits; any
        // work seen in between restarts the count.
        if (sustainedIdleTimer.ElapsedMilliseconds >= WorkerIdleExitThresholdMs)
            return false;

        return TryWaitForWorkSignal(250);
    }

    private bool TryWaitForWorkSignal(int timeoutMilliseconds)
    {
        try
        {
            // Returns true whether the signal arrived or the wait timed out; only a disposed event
            // returns false, which makes the worker exit.
            _workAvailableSignal.WaitOne(timeoutMilliseconds);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private void SignalWorkAvailable()
    {
        // No Set after shutdown; a race with disposal is caught below.
        if (_shutdownRequested)
            return;

        try
        {
            _workAvailableSignal.Set();
        }
        catch (ObjectDisposedException)
        {
            // Shutting down.
        }
    }

    private bool IsServerSuspended()
    {
        var runPhase = api.Server.CurrentRunPhase;
        // Only the RunGame and WorldReady phases count as running; any other run phase suspends
        // work.
        return runPhase != EnumServerRunPhase.RunGame && runPhase != EnumServerRunPhase.WorldReady;
    }

    /// <summary>
    /// Pops and processes up to <see cref="MaxBatchSize"/> work items, moving between regions as work runs out or
    /// dependencies point elsewhere. Returns whether anything was processed.
    /// </summary>
    public bool TryProcessRegionBatch()
    {
        var batchTimer = ThreadStaticStopwatches.GetStarted(0);
        // The region comes from the manager's distributed search, and its thread slot is released
        // on every path below, either when switching regions or in the finally.
        WorkRegion? region = FindRegionWithWorkOutsideOverheadTiming();
        if (region == null)
        {
            batchTimer.Stop();
            return false;
        }

        int processedCount = 0;
        try
        {
            while (processedCount < MaxBatchSize)
            {
                // When the current region runs dry its slot is released and another region is
                // sought; the batch ends only when no region has work or the count limit is
                // reached.
                if (!region.TryPop(out var item))
                {
                    region.ReleaseThreadSlot();
                    region = FindRegionWithWorkOutsideOverheadTiming();
                    if (region != null)
                        continue;
                    break;
                }

                var itemKey = new WorkItemKey(item);
                // Another thread already holds this exact item, so it is re-queued for later
                // rather than dropped.
                if (!_inFlightItems.TryAdd(itemKey, InFlightInfo.ForCurrentThread()))
                {
                    RepushToBack(item);
                    continue;
                }

                // An item registered as waiting will be re-pushed when its dependencies complete,
                // so this copy is discarded without being counted.
                if (IsItemWaitingForDependencies(item))
                {
                    _inFlightItems.TryRemove(itemKey, out _);
                    continue;
                }

                Exception? failure = null;
                try
                {
                    // Every path through ProcessWorkItem returns counted as true, so each claimed
                    // item that is not discarded counts toward MaxBatchSize.
                    var (counted, targetRegion) = ProcessWorkItem(item, region);
                    if (counted)
                        processedCount++;
                    if (targetRegion.HasValue)
                        SwitchToDependencyRegionIfAvailable(ref region, targetRegion.Value);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // The in-flight entry is removed before failure handling, so a retry pushed by
                    // HandleWorkItemFailure is not blocked by this thread's own claim.
                    _inFlightItems.TryRemove(itemKey, out _);
                    if (failure != null)
                        HandleWorkItemFailure(item, failure);
                }
            }
        }
        finally
        {
            region?.ReleaseThreadSlot();
        }

        batchTimer.Stop();
        return processedCount > 0;
    }

    private WorkRegion? FindRegionWithWorkOutsideOverheadTiming()
    {
        return FindRegionWithWork();
    }

    private WorkRegion? FindRegionWithWork()
    {
        var timer = ThreadStaticStopwatches.GetStarted(1);
        var region = workRegionManager.FindActiveRegionWithWorkDistributed();
        timer.Stop();
        return region;
    }

    private void SwitchToDependencyRegionIfAvailable(ref WorkRegion region, (int x, int z) targetRegionCoordinate)
    {
        // Moves only when the target region grants a slot; otherwise the thread stays where it is
        // and no extra thread is forced into that region.
        var targetRegion = workRegionManager.GetOrCreateRegion(targetRegionCoordinate.x, targetRegionCoordinate.z);
        if (!targetRegion.TryClaimThreadSlot())
            return;

        region.ReleaseThreadSlot();
        region = targetRegion;
    }

    private (bool processed, (int, int)? targetRegion) ProcessWorkItem(WorkItem item, WorkRegion sourceRegion)
    {
        // A permanently failed item is consumed without running; its waiters were already released
        // by MarkChunkPermanentlyFailed.
        if (IsChunkPermanentlyFailed(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit))
            return (true, null);

        // Slope-sample units create chunks and take the creation path; every other unit needs an
        // existing chunk.
        if (!WorkUnitDefinitions.IsSlopeSampleWorkUnit(item.TargetWorkUnit))
            return ProcessNormalWorkItem(item, sourceRegion);

        return ProcessChunkCreatingWorkItem(item, sourceRegion);
    }

    private (int, int)? PushUncoveredDependenciesCounted(List<WorkItem> dependencies, WorkRegion sourceRegion)
    {
        var (anyPushed, targetRegion) = TryPushUncoveredDependencies(dependencies, sourceRegion);
        return targetRegion;
    }

    private (bool processed, (int, int)? targetRegion) ProcessNormalWorkItem(WorkItem item, WorkRegion sourceRegion)
    {
        var chunk = GetChunk(item.ChunkX, item.ChunkZ, item.Scale);
        if (chunk is null)
        {
            // The chunk has to be created first.
            List<WorkItem> creationDependency =
                [new WorkItem(item.ChunkX, item.ChunkZ, WorkUnitDefinitions.SlopeSampleWorkUnit(item.Scale))];
            // If creation has already failed permanently, this item fails too instead of waiting.
            if (TryPropagatePermanentFailure(item, creationDependency))
                return (true, null);

            // The creation item is pushed before this item registers as waiting, so the registered
            // waiter has something queued that will eventually notify it.
            var creationTargetRegion = TryPushUncoveredDependencies(creationDependency, sourceRegion).targetRegion;
            RegisterWithDependencies(item, creationDependency, sourceRegion);
            return (true, creationTargetRegion);
        }

        if (chunk.CompletedWorkUnit >= item.TargetWorkUnit)
        {
            // Already complete: publishing the notice releases any waiters still registered
            // against this unit.
            NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
            return (true, null);
        }

        var quickDependencies = GetQuickDependencyCheck(item, chunk);
        if (quickDependencies != null && quickDependencies.Count > 0)
        {
            if (TryPropagatePermanentFailure(item, quickDependencies))
                return (true, null);

            var quickTargetRegion = PushUncoveredDependenciesCounted(quickDependencies, sourceRegion);
            RegisterWithDependencies(item, quickDependencies, sourceRegion);
            return (true, quickTargetRegion);
        }

        // Claims the chunk for this unit before running it.
        if (!chunk.TryClaimWorkUnit(item.TargetWorkUnit))
        {
            // Someone else is already running this unit.
            if (chunk.InProgressWorkUnit == item.TargetWorkUnit)
                return (true, null);

            // A different unit holds the chunk, so this item is re-queued and tried again later.
            RepushToBack(item);
            return (true, null);
        }

        try
        {
            // Re-checked after claiming, because another thread may have completed the unit
            // between the first check and the claim.
            if (chunk.CompletedWorkUnit >= item.TargetWorkUnit)
            {
                chunk.ReleaseWorkUnit(item.TargetWorkUnit);
                NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
                return (true, null);
            }

            var prepareTimer = ThreadStaticStopwatches.GetStarted(2);
            // PrepareWorkItem reads the chunk again and gathers parent, child, neighbour and
            // extended dependencies for the target.
            PrepareWorkItem(item, out chunk, out bool processThisLater, out var pushedDependencies);
            prepareTimer.Stop();

            if (processThisLater)
            {
                if (pushedDependencies != null && pushedDependencies.Count > 0)
                {
                    if (TryPropagatePermanentFailure(item, pushedDependencies))
                    {
                        chunk!.ReleaseWorkUnit(item.TargetWorkUnit);
                        return (true, null);
                    }

                    var targetRegion = PushUncoveredDependenciesCounted(pushedDependencies, sourceRegion);
                    // The claim is released before registering, so a dependency that completes
                    // right away can re-push this item and let it claim the chunk again.
                    chunk!.ReleaseWorkUnit(item.TargetWorkUnit);
                    RegisterWithDependencies(item, pushedDependencies, sourceRegion);
                    return (true, targetRegion);
                }

                // Deferred with no dependencies to wait on means the unit was already complete
                // when prepared, so only the claim is released.
                chunk!.ReleaseWorkUnit(item.TargetWorkUnit);
                return (true, null);
            }

            // The chunk and its neighbours are pinned for the duration of the unit so storage
            // keeps them while the executor reads them.
            int pinnedChunks = PinWorkUnitChunks(item);
            try
            {
                return ExecuteClaimedWorkUnit(item, chunk!);
            }
            finally
            {
                UnpinWorkUnitChunks(item, pinnedChunks);
            }
        }
        catch
        {
            // Any exception in preparation releases the claim before rethrowing; the batch loop
            // then passes the item to HandleWorkItemFailure.
            chunk!.ReleaseWorkUnit(item.TargetWorkUnit);
            throw;
        }
    }

    /// <summary>
    /// Pins the item's chunk and its in-bounds cardinal neighbours at the neighbour scale so they stay resident while
    /// the unit runs. Returns a bit mask of what was pinned: bit 0 for the chunk itself, bit i + 1 for the i-th
    /// cardinal offset.
    /// </summary>
    private int PinWorkUnitChunks(WorkItem item)
    {
        if (chunkStorage == null)
            return 0;

        // Example: if the chunk and its east and west neighbours pin, the mask is 1 | 4 | 16 = 21.
        int pinnedChunks = chunkStorage.TryPinChunk((item.ChunkX, item.ChunkZ), item.Scale) ? 1 : 0;
        // Units that read no neighbours pin only the chunk itself.
        if (!TryGetNeighbourPinScale(item, out var neighbourScale))
            return pinnedChunks;

        for (int i = 0; i < CardinalOffsets.Length; i++)
        {
            var (dx, dz) = CardinalOffsets[i];
            var (neighbourX, neighbourZ) = NeighbourCoordinateAtScale(item, dx, dz, neighbourScale);
            // Out-of-map neighbours are never pinned, and a pin that storage refuses is left out
            // of the mask.
            if (IsChunkInBounds(neighbourX, neighbourZ, neighbourScale)
                && chunkStorage.TryPinChunk((neighbourX, neighbourZ), neighbourScale))
                pinnedChunks |= 1 << (i + 1);
        }

        return pinnedChunks;
    }

    private void UnpinWorkUnitChunks(WorkItem item, int pinnedChunks)
    {
        if (chunkStorage == null || pinnedChunks == 0)
            return;

        // Unpins exactly what the mask records, so a refused pin is never unpinned.
        if ((pinnedChunks & 1) != 0)
            chunkStorage.UnpinChunk((item.ChunkX, item.ChunkZ), item.Scale);

        // The neighbour scale is recomputed from the same executor and target unit as at pin time,
        // so the coordinates match those that were pinned.
        if (!TryGetNeighbourPinScale(item, out var neighbourScale))
            return;

        for (int i = 0; i < CardinalOffsets.Length; i++)
        {
            if ((pinnedChunks & (1 << (i + 1))) == 0)
                continue;

            var (dx, dz) = CardinalOffsets[i];
            var (neighbourX, neighbourZ) = NeighbourCoordinateAtScale(item, dx, dz, neighbourScale);
            chunkStorage.UnpinChunk((neighbourX, neighbourZ), neighbourScale);
        }
    }

    private bool TryGetNeighbourPinScale(WorkItem item, out ChunkScale neighbourScale)
    {
        // A negative required unit means the executor reads no neighbours, and then only the chunk
        // itself is pinned.
        int requiredNeighborUnit = executorFactory.GetExecutor(item.TargetWorkUnit).GetRequiredNeighborWorkUnit(item.TargetWorkUnit);
        if (requiredNeighborUnit < 0)
        {
            neighbourScale = item.Scale;
            return false;
        }

        neighbourScale = WorkUnitDefinitions.GetScaleForWorkUnit(requiredNeighborUnit);
        return true;
    }

    /// <summary>
    /// Runs a claimed unit, publishes its completion, notifies waiters for every unit it reached, and releases the
    /// claim. Failures release the claim and go through the retry handling.
    /// </summary>
    private (bool processed, (int, int)? targetRegion) ExecuteClaimedWorkUnit(WorkItem item, WatershedChunk chunk)
    {
        var executeTimer = ThreadStaticStopwatches.GetStarted(3);
        try
        {
            var executor = executorFactory.GetExecutor(item.TargetWorkUnit);
            executor.Execute(chunk, item.TargetWorkUnit, this);
            executeTimer.Stop();

            int completedWorkUnit = chunk.CompletedWorkUnit;
            // An executor may publish completion itself and may even go past the target;
            // completion is published here only when it did not reach the target.
            if (completedWorkUnit < item.TargetWorkUnit)
            {
                chunk.PublishCompletion(item.TargetWorkUnit, chunkStorage);
                completedWorkUnit = item.TargetWorkUnit;
            }

            // Example: a target of 7 with the executor reaching 9 notifies waiters on 7, 8 and 9.
            for (int workUnit = item.TargetWorkUnit; workUnit <= completedWorkUnit; workUnit++)
                NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, workUnit);

            chunk.ReleaseWorkUnit(item.TargetWorkUnit);
            // A success clears the failure count, so earlier failures of this item do not carry
            // over to later ones.
            _retryCount.TryRemove(new WorkItemKey(item), out _);

            // Ensure callers are signalled last, after the claim is released.
            for (int workUnit = item.TargetWorkUnit; workUnit <= completedWorkUnit; workUnit++)
                TrySignalCompletion(item.ChunkX, item.ChunkZ, item.Scale, workUnit);

            return (true, null);
        }
        catch (Exception ex)
        {
            executeTimer.Stop();
            chunk.ReleaseWorkUnit(item.TargetWorkUnit);
            HandleWorkItemFailure(item, ex);
            // A failure still counts as processed for the batch; retry or permanent failure is
            // decided by HandleWorkItemFailure.
            return (true, null);
        }
    }

    private (bool processed, (int, int)? targetRegion) ProcessChunkCreatingWorkItem(WorkItem item, WorkRegion sourceRegion)
    {
        var prepareTimer = ThreadStaticStopwatches.GetStarted(2);
        PrepareWorkItem(item, out var chunk, out bool processThisLater, out var pushedDependencies);
        prepareTimer.Stop();

        if (processThisLater)
        {
            // Another thread created the chunk in the meantime, so the notice is published to
            // release waiters.
            if (chunk != null && chunk.CompletedWorkUnit >= item.TargetWorkUnit)
            {
                NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
                return (true, null);
            }

            if (pushedDependencies != null && pushedDependencies.Count > 0)
            {
                if (TryPropagatePermanentFailure(item, pushedDependencies))
                    return (true, null);

                var targetRegion = PushUncoveredDependenciesCounted(pushedDependencies, sourceRegion);
                RegisterWithDependencies(item, pushedDependencies, sourceRegion);
                return (true, targetRegion);
            }

            // Deferred with nothing to wait on: the item is dropped, and a later request or
            // recovery pass pushes it again if still needed.
            return (true, null);
        }

        // A chunk that exists but has not yet reached the creation unit runs the executor again.
        if (chunk == null || chunk.CompletedWorkUnit < item.TargetWorkUnit)
            ExecuteSlopeSampleCreation(item);
        else
            NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);

        return (true, null);
    }

    /// <summary>
    /// Looks up (or, for a slope-sample unit, tries to create) the item's chunk and collects the dependencies it
    /// still needs. Sets <paramref name="processThisLater"/> when the item cannot run now.
    /// </summary>
    private void PrepareWorkItem(WorkItem item, out WatershedChunk? chunk, out bool processThisLater, out List<WorkItem>? pushedDependencies)
    {
        var dependencies = new List<WorkItem>();
        processThisLater = false;
        pushedDependencies = null;

        var lookupTimer = ThreadStaticStopwatches.GetStarted(4);
        chunk = GetChunk(item.ChunkX, item.ChunkZ, item.Scale);
        lookupTimer.Stop();

        if (chunk == null)
        {
            // A slope-sample item with no chunk tries to create it immediately, which runs the
            // executor during preparation.
            if (WorkUnitDefinitions.IsSlopeSampleWorkUnit(item.TargetWorkUnit))
            {
                var createTimer = ThreadStaticStopwatches.GetStarted(5);
                chunk = TryCreateSlopeSampledWatershedChunk(item, out var extendedDependencies);
                createTimer.Stop();
                if (chunk == null)
                {
                    processThisLater = true;
                    if (extendedDependencies != null && extendedDependencies.Count > 0)
                        pushedDependencies = extendedDependencies;
                }
                return;
            }

            // Any other unit on a missing chunk waits for the chunk's creating unit first.
            pushedDependencies = [new WorkItem(item.ChunkX, item.ChunkZ, WorkUnitDefinitions.SlopeSampleWorkUnit(item.Scale))];
            processThisLater = true;
            return;
        }

        var stateTimer = ThreadStaticStopwatches.GetStarted(5);
        // Three cases: behind the target waits for the next step, possibly on the parent or the
        // children; exactly at the target waits on neighbours and extended dependencies; beyond
        // the target needs nothing.
        int effectiveNextNeeded = GetEffectiveNextWorkUnit(chunk, item.Scale);
        if (effectiveNextNeeded < item.TargetWorkUnit)
        {
            foreach (var dependency in BuildWorkUnitDependencies(item, effectiveNextNeeded))
                dependencies.Add(dependency);
            stateTimer.Stop();
        }
        else if (effectiveNextNeeded == item.TargetWorkUnit)
        {
            stateTimer.Stop();

            var neighborTimer = ThreadStaticStopwatches.GetStarted(6);
            foreach (var dependency in GetMissingNeighborDependencies(item))
                dependencies.Add(dependency);
            neighborTimer.Stop();

            var extendedTimer = ThreadStaticStopwatches.GetStarted(7);
            foreach (var dependency in GetMissingExtendedDependencies(item))
                dependencies.Add(dependency);
            extendedTimer.Stop();
        }
        else
        {
            stateTimer.Stop();
        }

        // Deferred with no dependencies also stands for already done; callers check
        // CompletedWorkUnit to tell the two apart.
        if (chunk.CompletedWorkUnit >= item.TargetWorkUnit)
        {
            processThisLater = true;
            return;
        }

        // Any collected dependency defers the item so the caller can push and register them.
        if (dependencies.Count > 0)
        {
            pushedDependencies = dependencies;
            processThisLater = true;
        }
    }

    private WatershedChunk? TryCreateSlopeSampledWatershedChunk(WorkItem item, out List<WorkItem>? extendedDependencies)
    {
        extendedDependencies = null;
        // Creation runs only when every extended dependency is complete; otherwise the missing
        // ones are returned for the caller to push and wait on.
        var missing = GetMissingExtendedDependencies(item).ToList();
        if (missing.Count > 0)
        {
            extendedDependencies = missing;
            return null;
        }

        return ExecuteSlopeSampleCreation(item);
    }

    private WatershedChunk? ExecuteSlopeSampleCreation(WorkItem item)
    {
        var executor = executorFactory.GetExecutor(item.TargetWorkUnit);
        var executeTimer = ThreadStaticStopwatches.GetStarted(3);
        try
        {
            // Runs with no chunk and explicit coordinates and scale; the created chunk is then
            // read back from storage.
            executor.Execute(null, item.TargetWorkUnit, this, item.ChunkX, item.ChunkZ, item.Scale);
            var chunk = GetChunk(item.ChunkX, item.ChunkZ, item.Scale);
            executeTimer.Stop();
            // Completion is notified and signalled even if the read-back returns null.
            NotifyDependencyComplete(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
            TrySignalCompletion(item.ChunkX, item.ChunkZ, item.Scale, item.TargetWorkUnit);
            return chunk;
        }
        catch
        {
            executeTimer.Stop();
            // Exceptions propagate to the caller: the batch's retry handling, or the catch in
            // TryExecuteSpeculativeTarget.
            throw;
        }
    }

    private WatershedChunk? GetChunk(int chunkX, int chunkZ, ChunkScale scale)
        => scale switch
        {
            ChunkScale.Small => TryGetSmallChunk(chunkX, chunkZ),
            ChunkScale.Large => TryGetLargeChunk(chunkX, chunkZ),
            ChunkScale.Massive => TryGetMassiveChunk(chunkX, chunkZ),
            _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "Unmapped scale")
        };

    /// <summary>
    /// Value stored with each in-flight claim: when it was made and by which managed thread.
    /// </summary>
    private readonly struct InFlightInfo
    {
        public readonly long RegisteredTicks;
        public readonly int ThreadId;

        public InFlightInfo(long registeredTicks, int threadId)
        {
            RegisteredTicks = registeredTicks;
            ThreadId = threadId;
        }

        public static InFlightInfo ForCurrentThread()
            => new InFlightInfo(DateTime.UtcNow.Ticks, Environment.CurrentManagedThreadId);
    }

    /// <summary>
    /// Value equality is what the conditional TryRemove in TrimCompletionCache relies on to remove
    /// an entry only if it still equals the enumerated one.
    /// </summary>
    private readonly struct CompletionCacheEntry : IEquatable<CompletionCacheEntry>
    {
        public readonly int CompletedWorkUnit;
        public readonly long PublishedTicks;

        public CompletionCacheEntry(int completedWorkUnit, long publishedTicks)
        {
            CompletedWorkUnit = completedWorkUnit;
            PublishedTicks = publishedTicks;
        }

        public bool Equals(CompletionCacheEntry other)
            => CompletedWorkUnit == other.CompletedWorkUnit && PublishedTicks == other.PublishedTicks;

        public override bool Equals(object? obj)
            => obj is CompletionCacheEntry other && Equals(other);

        public override int GetHashCode()
            => HashCode.Combine(CompletedWorkUnit, PublishedTicks);
    }

    /// <summary>
    /// Info about what a thread is currently ensuring.
    /// </summary>
    internal readonly struct EnsuringInfo
    {
        public readonly int ChunkX;
        public readonly int ChunkZ;
        public readonly ChunkScale Scale;
        public readonly int TargetWorkUnit;
        public readonly int TargetRegionX;
        public readonly int TargetRegionZ;
        /// <summary>
        /// NestingDepth is 1 for an outermost Ensure on the thread and rises by one for each Ensure
        /// started inside another.
        /// </summary>
        public readonly int NestingDepth;
        /// <summary>
        /// StartTicks holds UTC ticks taken when the Ensure call registered this record.
        /// </summary>
        public readonly long StartTicks;

        public EnsuringInfo(int chunkX, int chunkZ, ChunkScale scale, int targetWorkUnit,
            int targetRegionX, int targetRegionZ, int nestingDepth, long startTicks)
        {
            this.ChunkX = chunkX;
            this.ChunkZ = chunkZ;
            this.Scale = scale;
            this.TargetWorkUnit = targetWorkUnit;
            this.TargetRegionX = targetRegionX;
            this.TargetRegionZ = targetRegionZ;
            this.NestingDepth = nestingDepth;
            this.StartTicks = startTicks;
        }
    }

    /// <summary>
    /// Tallies what one recovery pass did; it is passed by reference through the cycle-breaking
    /// helpers so they add to the same counts.
    /// </summary>
    private struct RecoveryCounts
    {
        public int RenotifiedComplete;
        public int PermanentlyFailed;
        public int OutOfBounds;
        public int PushedSlopeSample;
        public int PushedNextWorkUnit;
        public int ForcePushedNoDeps;
        public int StaleDepNotified;
        public int CyclesBroken;

        public readonly int Total
            => RenotifiedComplete + PermanentlyFailed + OutOfBounds + PushedSlopeSample + PushedNextWorkUnit
               + ForcePushedNoDeps + StaleDepNotified + CyclesBroken;

        public readonly string Describe()
            => $"renotify={RenotifiedComplete}, permFailed={PermanentlyFailed}, oob={OutOfBounds}, " +
               $"pushSlope={PushedSlopeSample}, pushNext={PushedNextWorkUnit}, " +
               $"forcePush={ForcePushedNoDeps}, staleDep={StaleDepNotified}, cycles={CyclesBroken}";
    }

    /// <summary>
    /// Computed once per produce run and passed by in-reference to every ring cell test, so the
    /// drift is fixed for the whole run.
    /// </summary>
    private readonly struct DriftBias
    {
        public readonly bool Active;
        public readonly float DirX, DirZ;
        /// <summary>
        /// MinAlignment is the cosine of the cone half-angle; a cell passes when the cosine between
        /// its offset and the drift direction is at least this value.
        /// </summary>
        public readonly float MinAlignment;

        public DriftBias(bool active, float dirX, float dirZ, float minAlignment)
        {
            Active = active;
            DirX = dirX;
            DirZ = dirZ;
            MinAlignment = minAlignment;
        }

        /// <summary>
        /// No drift: every cell passes the gate.
        /// </summary>
        public static readonly DriftBias None = new DriftBias(false, 0, 0, 0);
    }
}
