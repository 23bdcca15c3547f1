/*
 * Holds deserialized chunks keyed by (X, Z) in a fixed set of shards, each with its own
 * dictionary, most-recent-first linked list and lock, and reports an estimated managed cost to a
 * shared ChunkResidencyPool. GetOrLoad and Put insert entries and then request a background drain
 * when the pool is over budget. The drain, RetireWhere and FlushAndRemove claim entries by setting
 * Evicting, serialize them under a per-coordinate lock, store them, and remove only entries that
 * are still the same unrevived object. An access, a Put, a Persist, a pin or an in-progress work
 * unit revives a claimed entry so it stays resident.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Watersheds.Profiling;
using Watersheds.WorldGen.WatershedChunks;
using Vintagestory.API.Util;

namespace Watersheds.WorldGen.Storage;

/// <summary>
/// TChunk is bound to WatershedChunk because the busy checks read its InProgressWorkUnit.
/// </summary>
internal sealed class ChunkMemoryCache<TChunk> : IRetirableChunkCache, IMemoryGovernedCache
    where TChunk : WatershedChunk
{
    // Tunables
    private const int FlushBatchSize = 256;
    /// <summary>
    /// Used only to trigger a one-time warning; nothing here refuses inserts at this count.
    /// </summary>
    private const int EntryCountSanityCeiling = 500_000;
    /// <summary>
    /// Average size reported when no serialized sample exists and the constructor gave no seed.
    /// </summary>
    private const int SeedSerializedBytes = 30_000;
    /// <summary>
    /// Inflation ratio used until the first valid load sample is recorded.
    /// </summary>
    private const double SeedInflationRatio = 2.5;
    /// <summary>
    /// ShouldSampleInflation measures load 64, 128, 192 and so on, by counter modulo.
    /// </summary>
    private const int InflationSampleInterval = 64;

    private readonly Shard[] shards;
    /// <summary>
    /// Valid as a mask only because the constructor requires a power-of-two shard count; hash &amp;
    /// 31 picks one of 32 shards.
    /// </summary>
    private readonly int shardMask;

    private readonly ChunkScale scale;
    private readonly ChunkResidencyPool pool;

    /// <summary>
    /// Returns the stored bytes for a coordinate; a null result means nothing is stored and
    /// GetOrLoad returns null.
    /// </summary>
    private readonly Func<(int X, int Z), byte[]> retrieveChunkData;
    /// <summary>
    /// Stores a whole eviction batch in one call; an exception cancels every claim in that batch.
    /// </summary>
    private readonly Action<IReadOnlyList<((int X, int Z) Coordinate, byte[] Data)>> storeChunkBatch;
    private readonly Action<(int X, int Z), byte[]> storeChunkData;
    private readonly Action<TChunk> onChunkLoaded;
    private readonly Action<(int X, int Z)> onCoordinateRemoved;

    /// <summary>
    /// Both totals span shards, so they are changed with Interlocked rather than under any one
    /// shard lock.
    /// </summary>
    private int totalCount;
    /// <summary>
    /// Sum of every resident entry's SerializedBytes, which for Put entries is an estimate until
    /// Persist or eviction corrects it.
    /// </summary>
    private long residentSerializedBytes;

    /// <summary>
    /// 1 while a background drain task owns the loop, so at most one runs per cache.
    /// </summary>
    private int drainRunning;
    /// <summary>
    /// Set by every over-budget request and consumed by the drain loop, so requests arriving
    /// mid-drain cause another pass.
    /// </summary>
    private int drainPending;
    /// <summary>
    /// Set by Clear; eviction, retire and drain paths check it and stop.
    /// </summary>
    private volatile bool disposed;
    private int sanityCeilingWarned;

    /// <summary>
    /// Running sums for AverageSerializedBytes; a constructor seed counts as one sample.
    /// </summary>
    private long serializedSampleCount;
    private long serializedSampleBytes;

    /// <summary>
    /// Sums of serialized and managed bytes from the same sampled loads; their quotient is the
    /// inflation ratio.
    /// </summary>
    private long inflationSampleCount;
    private long inflationSampleSerializedBytes;
    private long inflationSampleManagedBytes;
    private int loadsSinceInflationSample;
    private const double MaxInflationRatio = 8.0;

    /// <summary>
    /// One lock object per coordinate so that loading, Persist and victim serialization of the same
    /// coordinate never overlap; removed when the entry is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), object> instanceLocks =
        new();

    public ChunkMemoryCache(
        ChunkResidencyPool pool,
        ChunkScale scale,
        Func<(int X, int Z), byte[]> retrieveChunkData,
        Action<IReadOnlyList<((int X, int Z) Coordinate, byte[] Data)>> storeChunkBatch,
        Action<(int X, int Z), byte[]> storeChunkData,
        Action<TChunk> onChunkLoaded,
        Action<(int X, int Z)>? onCoordinateRemoved = null,
        int seedSerializedBytes = 0,
        int shardCount = 32)
    {
        ArgumentNullException.ThrowIfNull(pool);

        // Power-of-two test: 32 & 31 is 0 and passes, 24 & 23 is 16 and is rejected.
        if (shardCount <= 0 || (shardCount & (shardCount - 1)) != 0)
            throw new ArgumentException("Shard count must be a positive power of two.", nameof(shardCount));

        shards = new Shard[shardCount];
        shardMask = shardCount - 1;

        this.scale = scale;
        this.pool = pool;

        this.retrieveChunkData = retrieveChunkData;
        this.storeChunkBatch = storeChunkBatch;
        this.storeChunkData = storeChunkData;
        this.onChunkLoaded = onChunkLoaded;
        this.onCoordinateRemoved = onCoordinateRemoved;

        // The seed weighs as one sample: seed 40,000 plus one measured 20,000 gives an average of
        // 30,000.
        if (seedSerializedBytes > 0)
        {
            serializedSampleCount = 1;
            serializedSampleBytes = seedSerializedBytes;
        }

        for (int i = 0; i < shardCount; i++)
            shards[i] = new Shard();

        // The pool calls MeasuredBytes every time it sums, so the registered figure is always
        // live.
        pool.AddContributor(() => MeasuredBytes);
    }

    public int Count => Volatile.Read(ref totalCount);
    int IMemoryGovernedCache.EntryCount => Count;

    public string Name => scale.DbName() + " chunks";
    public ChunkScale Scale => scale;

    /// <summary>
    /// True cost = (resident serialized bytes) × (measured inflation ratio).
    /// Reports what the chunks actually cost on the managed heap.
    /// </summary>
    public long MeasuredBytes
    {
        get
        {
            // The clamp keeps a transiently negative sum from producing a negative cost.
            long resident = Math.Max(0L, Volatile.Read(ref residentSerializedBytes));
            // For example 10,000,000 resident serialized bytes at ratio 2.5 report 25,000,000.
            return (long)(resident * InflationRatio);
        }
    }

    /// <summary>
    /// This cache's share of the single shared residency pool, for the displays and the tooltip. The limit
    /// applies to the whole Watersheds chunk footprint across both scales, not to each cache separately.
    /// </summary>
    public long BudgetBytes => pool.ShareOfBudget(MeasuredBytes);

    /// <summary>
    /// How far over its share this cache is, for the tooltip's "which of my caches is the heavy one" display.
    /// </summary>
    public long OverBudgetBytes => Math.Max(0L, MeasuredBytes - BudgetBytes);

    /// <summary>
    /// The managed target this cache should sink to when <see cref="pool"/> is over its combined budget,
    /// apportioned by this cache's share of the footprint. The displays and the tooltip use
    /// <see cref="BudgetBytes"/> for the relative figure instead.
    /// </summary>
    private long DrainTargetBytes => pool.TargetFor(MeasuredBytes);

    public int AverageSerializedBytes
    {
        get
        {
            long samples = Volatile.Read(ref serializedSampleCount);
            if (samples > 0)
            {
                long bytes = Volatile.Read(ref serializedSampleBytes);
                // Integer division of the running totals; 90,001 bytes over 3 samples gives
                // 30,000.
                return (int)(bytes / samples);
            }

            return SeedSerializedBytes;
        }
    }

    public double InflationRatio
    {
        get
        {
            double sampled = SampledInflationRatio;
            if (sampled > 0)
                return Math.Clamp(sampled, 1.0, MaxInflationRatio);

            return SeedInflationRatio;
        }
    }

    private double SampledInflationRatio
    {
        get
        {
            long serializedBytes = Volatile.Read(ref inflationSampleSerializedBytes);
            long managedBytes = Volatile.Read(ref inflationSampleManagedBytes);
            long samples = Volatile.Read(ref inflationSampleCount);

            // Zero signals "no valid sample", which InflationRatio turns into the seed ratio.
            if (samples <= 0 || serializedBytes <= 0 || managedBytes <= 0)
                return 0;

            // A ratio of sums rather than an average of ratios, so larger chunks weigh more.
            return (double)managedBytes / serializedBytes;
        }
    }

    /// <summary>
    /// Compares the unclamped sample, so this is true exactly when the clamp lowered the reported
    /// ratio.
    /// </summary>
    public bool InflationRatioAtCap => SampledInflationRatio > MaxInflationRatio;

    /// <summary>
    /// One-line per-class figure for the memory report and in-game tooltip: pinned counts/size, average serialized
    /// object size, and inflation ratio (with a note when it is at its cap, meaning the true cost is hidden).
    /// </summary>
    public string ReportDetail
    {
        get
        {
            var (pinned, pinnedBytes) = CountPins();
            int avgBytes = AverageSerializedBytes;
            // Integer division: 30,000 bytes shows as "29 KiB".
            string avgText = avgBytes >= 1024 ? $"{avgBytes / 1024:N0} KiB" : $"{avgBytes:N0} B";
            string ratioText = InflationRatioAtCap
                ? $"x{InflationRatio:F1} in memory (AT CAP, real cost is higher and unmeasured)"
                : $"x{InflationRatio:F1} in memory";
            // Pinned serialized bytes are scaled by the ratio and divided by 1,048,576 to give
            // MiB.
            return $"{pinned:N0} pinned (~{pinnedBytes * InflationRatio / 1_048_576.0:F1} MiB), " +
                   $"~{avgText} each on disk {ratioText}, shared pool";
        }
    }

    /// <summary>
    /// Returns the managed bytes shed, as computed by EvictDownToBytes.
    /// </summary>
    long IMemoryGovernedCache.ShedTo(long targetBytes)
    {
        return EvictDownToBytes(targetBytes);
    }

    private Shard GetShard(
        (int X, int Z) coordinate)
    {
        // unchecked keeps a negative hash code as a large uint so masking still yields a valid
        // index.
        uint hash = unchecked((uint)coordinate.GetHashCode());
        return shards[(int)(hash & (uint)shardMask)];
    }

    #region Read / write

    public TChunk? GetOrLoad((int X, int Z) coordinate)
    {
        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            // An entry claimed for eviction is skipped here so the slow path below can revive it
            // under the coordinate lock.
            if (shard.Map.TryGetValue(coordinate, out var hit)
                && !hit.Evicting)
            {
                TouchLocked(shard, hit);
                return hit.Chunk;
            }
        }

        // Only one thread retrieves and deserializes a given coordinate at a time; later callers
        // wait and then find the entry.
        object instanceLock = instanceLocks.GetOrAdd(
            coordinate,
            static _ => new object());

        lock (instanceLock)
        {
            // Lock order is always coordinate lock then shard lock, the same as in
            // TrySerializeVictim, so the two cannot deadlock.
            lock (shard.Gate)
            {
                if (shard.Map.TryGetValue(coordinate, out var raced))
                {
                    // Clearing Evicting revives a claimed entry: TrySerializeVictim and
                    // TryDropEvictedEntry both leave an unclaimed entry in place.
                    raced.Evicting = false;
                    TouchLocked(shard, raced);
                    return raced.Chunk;
                }
            }

            // Retrieval and deserialization run outside the shard lock so other coordinates in
            // this shard are not blocked meanwhile.
            byte[]? data = retrieveChunkData(coordinate);
            if (data is null)
                return null;

            /* Inflation ratio needs serialized bytes and managed bytes measured for the same object.
               Sample every Nth load: the allocation counter must never become per-load overhead. */
            bool sampleInflation = ShouldSampleInflation();
            // The per-thread allocation counter only works because deserialization runs on this
            // same thread between the two reads.
            long allocatedBefore = sampleInflation
                ? GC.GetAllocatedBytesForCurrentThread()
                : 0;

            TChunk chunk = SerializerUtil.Deserialize<TChunk>(data);

            if (sampleInflation)
            {
                // Everything this thread allocated while deserializing, taken as the chunk's
                // managed cost for this sample.
                long managedBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedBefore;
                RecordInflationSample(data.Length, managedBytes);
            }
            GlobalMemoryCacheProfiler.RecordChunkDbReload(scale);
            // Runs before the chunk is inserted, while still holding the coordinate lock.
            onChunkLoaded?.Invoke(chunk);

            lock (shard.Gate)
            {
                // Put does not take the coordinate lock, so it may have inserted meanwhile; that
                // entry wins and the freshly loaded chunk is discarded.
                if (shard.Map.TryGetValue(coordinate, out var raced))
                {
                    raced.Evicting = false;
                    TouchLocked(shard, raced);
                    return raced.Chunk;
                }

                // Priced at its real stored length, unlike Put's estimate.
                InsertLocked(shard, coordinate, chunk, data.Length);
            }

            /* Cheap no-op unless the shared pool is over its budget, in which case a background
               drain brings it back under */
            RequestCapacityDrainIfOverfull();
            return chunk;
        }
    }

    /// <summary>
    /// Replaces the chunk object on an existing entry and keeps its recorded size; a new entry is
    /// priced at the current average until Persist or eviction measures it.
    /// </summary>
    public void Put(
        (int X, int Z) coordinate,
        TChunk chunk)
    {
        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            if (shard.Map.TryGetValue(coordinate, out var existing))
            {
                existing.Chunk = chunk;
                // Revives an entry claimed by an in-flight eviction, so its stale image is not
                // followed by a drop.
                existing.Evicting = false;
                TouchLocked(shard, existing);
            }
            else
            {
                InsertLocked(
                    shard,
                    coordinate,
                    chunk,
                    AverageSerializedBytes);
            }
        }

        RequestCapacityDrainIfOverfull();
    }

    /// <summary>
    /// Serializes under the coordinate lock so it cannot overlap a load or a victim serialization
    /// of the same coordinate; the store happens after all locks are released.
    /// </summary>
    public void Persist(
        (int X, int Z) coordinate,
        TChunk chunk)
    {
        object instanceLock = instanceLocks.GetOrAdd(
            coordinate,
            static _ => new object());

        byte[] data;

        lock (instanceLock)
        {
            data = SerializerUtil.Serialize(chunk);
        }

        RecordSerializedSample(data.Length);

        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            if (shard.Map.TryGetValue(coordinate, out var entry))
            {
                // A Persist cancels any pending eviction claim on this entry, and its measured
                // length replaces the recorded size.
                entry.Evicting = false;
                CorrectEntrySizeLocked(entry, data.Length);
            }
        }

        storeChunkData(coordinate, data);
    }

    #endregion

    #region Shard internals

    /// <summary>
    /// O(1) move to the head using the node stored on the entry, with no list search.
    /// </summary>
    private static void TouchLocked(Shard shard, Entry entry)
    {
        shard.Recency.Remove(entry.RecencyNode);
        shard.Recency.AddFirst(entry.RecencyNode);
    }

    private void InsertLocked(
        Shard shard,
        (int X, int Z) coordinate,
        TChunk chunk,
        int serializedBytes)
    {
        // A non-positive size falls back to the current average so every entry adds a positive
        // cost.
        int sized = serializedBytes > 0
            ? serializedBytes
            : AverageSerializedBytes;

        var entry = new Entry
        {
            Chunk = chunk,
            SerializedBytes = sized,
            RecencyNode = shard.Recency.AddFirst(coordinate)
        };

        // Callers reach this only after a TryGetValue miss under the same shard lock, so no
        // existing entry is overwritten.
        shard.Map[coordinate] = entry;

        Interlocked.Increment(ref totalCount);
        AddResidentBytes(sized);
    }

    private void RemoveLocked(
        Shard shard,
        (int X, int Z) coordinate,
        Entry entry)
    {
        shard.Recency.Remove(entry.RecencyNode);
        shard.Map.Remove(coordinate);

        Interlocked.Decrement(ref totalCount);
        // Subtracts exactly what was added or later corrected, keeping residentSerializedBytes
        // equal to the sum over entries.
        AddResidentBytes(-entry.SerializedBytes);
    }

    private void CorrectEntrySizeLocked(Entry entry, int serializedBytes)
    {
        // For example an estimate of 30,000 corrected to 42,000 adds 12,000 to the resident total.
        if (serializedBytes <= 0 || serializedBytes == entry.SerializedBytes)
            return;

        AddResidentBytes(serializedBytes - entry.SerializedBytes);
        entry.SerializedBytes = serializedBytes;
    }

    private void AddResidentBytes(long deltaBytes)
    {
        if (deltaBytes != 0)
            Interlocked.Add(ref residentSerializedBytes, deltaBytes);
    }

    private bool ShouldSampleInflation()
    {
        return Interlocked.Increment(ref loadsSinceInflationSample)
               % InflationSampleInterval == 0;
    }

    private void RecordInflationSample(
        int serializedBytes,
        long managedBytes)
    {
        // Samples without a positive measurement on both sides are discarded so they cannot pull
        // the ratio toward zero.
        if (serializedBytes <= 0 || managedBytes <= 0)
            return;

        Interlocked.Increment(ref inflationSampleCount);
        Interlocked.Add(ref inflationSampleSerializedBytes, serializedBytes);
        Interlocked.Add(ref inflationSampleManagedBytes, managedBytes);

        // Sampled loads also feed the average serialized size.
        RecordSerializedSample(serializedBytes);
    }

    private void RecordSerializedSample(int serializedBytes)
    {
        if (serializedBytes <= 0)
            return;

        Interlocked.Increment(ref serializedSampleCount);
        Interlocked.Add(ref serializedSampleBytes, serializedBytes);
    }

    /// <summary>
    /// Counts the pinned entries across all shards and sums their serialized sizes.
    /// </summary>
    private (int Pinned, long Bytes) CountPins()
    {
        int count = 0;
        long bytes = 0;
        // Shards are locked one at a time, so the totals are not a single consistent snapshot
        // across shards.
        for (int s = 0; s < shards.Length; s++)
        {
            var shard = shards[s];
            lock (shard.Gate)
            {
                foreach (var kvp in shard.Map)
                {
                    if (kvp.Value.PinCount > 0)
                    {
                        count++;
                        bytes += kvp.Value.SerializedBytes;
                    }
                }
            }
        }

        return (count, bytes);
    }

    /// <summary>
    /// Pins a resident chunk so that neither the drain nor a retire can evict it until it is unpinned.
    /// False means the chunk is not resident here or the drain has already claimed it.
    /// </summary>
    public bool TryPin((int X, int Z) coordinate)
    {
        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            // An entry already claimed for eviction cannot be pinned; PinResident handles that
            // case by reloading.
            if (!shard.Map.TryGetValue(coordinate, out var entry) || entry.Evicting)
                return false;

            // Only the first pin sets the time, so nested pins keep the earliest start for
            // stale-pin reporting.
            if (entry.PinCount == 0)
                entry.PinnedSinceUtc = DateTime.UtcNow;
            entry.PinCount++;
            return true;
        }
    }

    /// <summary>
    /// <see cref="TryPin"/> with a load behind it: a chunk evicted between listing and pinning is reloaded from
    /// the stored row and then pinned.
    /// </summary>
    public bool PinResident((int X, int Z) coordinate)
    {
        if (TryPin(coordinate))
            return true;
        // GetOrLoad revives a claimed entry or reloads a dropped one, which lets the second TryPin
        // succeed unless another claim intervenes.
        if (GetOrLoad(coordinate) == null)
            return false;
        return TryPin(coordinate);
    }

    public void Unpin((int X, int Z) coordinate)
    {
        var shard = GetShard(coordinate);
        lock (shard.Gate)
        {
            // Extra unpins and unpins of absent coordinates are ignored, so the count never goes
            // below zero.
            if (shard.Map.TryGetValue(coordinate, out var entry) && entry.PinCount > 0)
                entry.PinCount--;
        }
    }

    /// <summary>
    /// A pin held longer than <paramref name="olderThan"/>: almost always a reset whose completion callback never
    /// ran, not a job still working. An empty match is reported as healthy.
    /// </summary>
    public string? DescribeStalePins(TimeSpan olderThan, int maxReported = 3)
    {
        var cutoff = DateTime.UtcNow - olderThan;
        List<string>? stale = null;
        int totalStale = 0;
        for (int s = 0; s < shards.Length; s++)
        {
            var shard = shards[s];
            lock (shard.Gate)
            {
                foreach (var kvp in shard.Map)
                {
                    var entry = kvp.Value;
                    // Counts pins started at or before the cutoff; unpinned entries are skipped.
                    if (entry.PinCount == 0 || entry.PinnedSinceUtc > cutoff)
                        continue;

                    totalStale++;
                    // Only the first maxReported are formatted; with 5 stale and a limit of 3 the
                    // text ends "and 2 more".
                    if (totalStale <= maxReported)
                    {
                        stale ??= new List<string>();
                        stale.Add($"({kvp.Key.X},{kvp.Key.Z}) held by {entry.PinCount} for " +
                                  $"{(DateTime.UtcNow - entry.PinnedSinceUtc).TotalMinutes:F0} min");
                    }
                }
            }
        }

        // Null means no stale pin was found.
        if (stale is null)
            return null;

        string more = totalStale > maxReported ? $" and {totalStale - maxReported} more" : "";
        return $"{scale.DbName()} chunks in use for a very long time: {string.Join(", ", stale)}{more}";
    }

    #endregion

    #region Byte-targeted shedding

    /// <summary>
    /// Converts the measured overrun into serialized bytes to write: measured 50,000,000, target
    /// 40,000,000 and ratio 2.5 give 4,000,000 serialized bytes to drain.
    /// </summary>
    public long EvictDownToBytes(long targetBytes)
    {
        if (disposed)
            return 0;

        // The ratio is read once so the target and the returned figure use the same value.
        double ratio = InflationRatio;
        long measuredTarget = Math.Max(0L, targetBytes);
        long serializedTargetBytes = (long)((MeasuredBytes - measuredTarget) / ratio);

        if (serializedTargetBytes <= 0)
            return 0;

        long serializedDrained = 0;
        /* Victims are written in batches, so no more than one batch of serialized victims
           is held in memory at once */
        int batchLimit = FlushBatchSize;
        var pendingRows = new List<((int X, int Z) Coordinate, byte[] Data)>(batchLimit);
        var pendingEntries = new List<Entry>(batchLimit);

        for (int s = 0;
             s < shards.Length && !disposed && serializedDrained < serializedTargetBytes;
             s++)
        {
            var shard = shards[s];

            int attempts;
            // Caps iterations at entry count plus one batch, because a victim that turns out
            // revived becomes selectable again and would otherwise loop forever.
            lock (shard.Gate) attempts = shard.Map.Count + batchLimit;

            while (attempts-- > 0 && serializedDrained < serializedTargetBytes)
            {
                (int X, int Z) coordinate;
                Entry victim;

                lock (shard.Gate)
                {
                    // Stops this shard when every remaining entry is busy.
                    if (!TrySelectVictimLocked(shard, out coordinate, out victim))
                        break;

                    // The claim is set under the shard lock so concurrent drains, retires and pins
                    // see the entry as busy.
                    victim.Evicting = true;
                }

                byte[]? data = TrySerializeVictim(coordinate, victim);
                if (data is null)
                    continue;

                pendingRows.Add((coordinate, data));
                pendingEntries.Add(victim);
                serializedDrained += data.Length;

                // Writes in batches of 256 so at most one batch of serialized images is held at
                // once.
                if (pendingRows.Count >= batchLimit)
                    CommitEvictionBatch(pendingRows, pendingEntries, ChunkDropReason.Capacity);
            }
        }

        CommitEvictionBatch(pendingRows, pendingEntries, ChunkDropReason.Capacity);
        // Based on the serialized bytes queued, scaled back to managed bytes with the same ratio.
        return (long)(serializedDrained * ratio);
    }

    /// <summary>
    /// Retires up to <paramref name="maxToRetire"/> loaded, unbusy chunks the predicate accepts (all of them when it
    /// is null), saving each before it is dropped. Returns how many were actually dropped.
    /// </summary>
    public int RetireWhere(
        Func<(int X, int Z), bool> shouldRetire,
        int maxToRetire,
        ChunkDropReason reason)
    {
        if (disposed || maxToRetire <= 0)
            return 0;

        int retired = 0;
        int claimed = 0;

        var pendingRows = new List<((int X, int Z) Coordinate, byte[] Data)>(FlushBatchSize);
        var pendingEntries = new List<Entry>(FlushBatchSize);
        // Coordinates are copied per shard so the predicate and serialization run without holding
        // the shard lock.
        var pendingCoordinates = new List<(int X, int Z)>();

        for (int s = 0; s < shards.Length && !disposed && claimed < maxToRetire; s++)
        {
            var shard = shards[s];

            pendingCoordinates.Clear();

            lock (shard.Gate)
            {
                foreach (var kvp in shard.Map)
                {
                    if (!IsBusyLocked(kvp.Value))
                        pendingCoordinates.Add(kvp.Key);
                }
            }

            foreach (var coordinate in pendingCoordinates)
            {
                if (claimed >= maxToRetire)
                    break;

                if (disposed)
                    break;

                // The predicate runs outside any lock; a null predicate accepts every coordinate.
                if (shouldRetire != null && !shouldRetire(coordinate))
                    continue;

                Entry victim;

                lock (shard.Gate)
                {
                    // Rechecked under the lock because the entry may have been removed, pinned or
                    // claimed since the snapshot.
                    if (!shard.Map.TryGetValue(coordinate, out victim!) || IsBusyLocked(victim))
                        continue;

                    victim.Evicting = true;
                }

                byte[]? data = TrySerializeVictim(coordinate, victim);
                if (data is null)
                    continue;

                pendingRows.Add((coordinate, data));
                pendingEntries.Add(victim);
                // claimed counts queued victims and caps the work at maxToRetire; the return value
                // counts only those actually dropped.
                claimed++;

                if (pendingRows.Count >= FlushBatchSize)
                    retired += CommitEvictionBatch(pendingRows, pendingEntries, reason);
            }
        }

        retired += CommitEvictionBatch(pendingRows, pendingEntries, reason);
        return retired;
    }

    private static bool IsBusyLocked(Entry entry)
    {
        // A non-negative InProgressWorkUnit counts as busy, as do pins and an existing eviction
        // claim.
        return entry.PinCount > 0
            || entry.Evicting
            || entry.Chunk.InProgressWorkUnit >= 0;
    }

    private static bool TrySelectVictimLocked(
        Shard shard,
        out (int X, int Z) coordinate,
        out Entry entry)
    {
        // Walks from the least recently used tail toward the head and takes the first entry that
        // is not busy.
        var recencyNode = shard.Recency.Last;

        while (recencyNode != null)
        {
            (int X, int Z) candidate = recencyNode.Value;

            if (shard.Map.TryGetValue(candidate, out var candidateEntry)
                && !IsBusyLocked(candidateEntry))
            {
                coordinate = candidate;
                entry = candidateEntry;
                return true;
            }

            recencyNode = recencyNode.Previous;
        }

        coordinate = default;
        entry = null!;
        return false;
    }

    /// <summary>
    /// Serializes a claimed victim under its per-instance lock and reseeds the size model from the object that is
    /// actually going to disk. Returns the bytes to queue for the batched write, or null when the victim must not
    /// be evicted after all: the chunk was revived while the claim was held, or serialization failed (in which
    /// case the claim is released so the entry is not stranded).
    /// </summary>
    private byte[]? TrySerializeVictim((int X, int Z) coordinate, Entry victim)
    {
        // Runs under the coordinate lock so a load or Persist of this coordinate waits until the
        // image is taken.
        object instanceLock = instanceLocks.GetOrAdd(
            coordinate,
            static _ => new object());

        lock (instanceLock)
        {
            var shard = GetShard(coordinate);

            TChunk chunk;
            lock (shard.Gate)
            {
                /* Revalidate: between claim and now a Persist or a load may have revived
                   or replaced this exact entry, in which case this claim evaporates and is skipped */
                if (!shard.Map.TryGetValue(coordinate, out var current)
                    || !ReferenceEquals(current, victim))
                {
                    return null;
                }

                // Any revival since the claim releases it, and the entry stays resident.
                bool revived = !victim.Evicting
                               || victim.PinCount > 0
                               || victim.Chunk.InProgressWorkUnit >= 0;

                if (revived)
                {
                    victim.Evicting = false;
                    return null;
                }

                chunk = victim.Chunk;
            }

            try
            {
                // Serialized outside the shard lock so other coordinates in the shard stay
                // available during the work.
                byte[] data = SerializerUtil.Serialize(chunk);
                RecordSerializedSample(data.Length);

                lock (shard.Gate)
                {
                    // The size is corrected only if the entry is still this object, keeping the
                    // resident total consistent.
                    if (shard.Map.TryGetValue(coordinate, out var current)
                        && ReferenceEquals(current, victim))
                    {
                        CorrectEntrySizeLocked(victim, data.Length);
                    }
                }

                return data;
            }
            catch
            {
                // Any serialization exception releases the claim so the entry is not left
                // permanently busy.
                CancelEviction(coordinate, victim);
                return null;
            }
        }
    }

    /// <summary>
    /// One batched store followed by removal of exactly the entries that committed. A victim re-used while the
    /// batch was waiting on the store is left in memory rather than unloaded behind its back, because its serialized
    /// image is already stale. If the whole batch fails, its provisional evictions are cancelled as well.
    /// </summary>
    private int CommitEvictionBatch(
        List<((int X, int Z) Coordinate, byte[] Data)> pendingRows,
        List<Entry> pendingEntries,
        ChunkDropReason reason)
    {
        if (pendingRows.Count == 0)
            return 0;

        int attempted = pendingRows.Count;

        try
        {
            // One store call for the whole batch; a failure leaves every claimed entry resident.
            storeChunkBatch(pendingRows);
        }
        catch
        {
            for (int i = 0; i < attempted; i++)
                CancelEviction(pendingRows[i].Coordinate, pendingEntries[i]);

            pendingRows.Clear();
            pendingEntries.Clear();
            return 0;
        }

        GlobalMemoryCacheProfiler.RecordChunkFlushBatch(attempted);

        int committed = 0;
        for (int i = 0; i < attempted; i++)
        {
            // Each row is dropped only if still unrevived; revived rows were stored but stay in
            // memory.
            if (TryDropEvictedEntry(pendingRows[i].Coordinate, pendingEntries[i], reason))
                committed++;
            else
                GlobalMemoryCacheProfiler.RecordChunkFlushRowStillResident();
        }

        // The lists are emptied for reuse by the calling loop.
        pendingRows.Clear();
        pendingEntries.Clear();
        return committed;
    }

    /// <summary>
    /// Removes an entry only if it is still the object that was evicted. If the chunk was revived between the batch
    /// and the drop, it stays resident and its eviction claim is released.
    /// </summary>
    private bool TryDropEvictedEntry(
        (int X, int Z) coordinate,
        Entry victim,
        ChunkDropReason reason)
    {
        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            // Dropping by reference protects a newer entry that replaced the claimed one.
            if (!shard.Map.TryGetValue(coordinate, out var currentEntry)
                || !ReferenceEquals(currentEntry, victim))
            {
                return false;
            }

            bool revived = !victim.Evicting
                           || victim.PinCount > 0
                           || victim.Chunk.InProgressWorkUnit >= 0;

            if (revived)
            {
                victim.Evicting = false;
                return false;
            }

            RemoveLocked(shard, coordinate, victim);
        }

        // Removed after releasing the shard lock; a later access creates a fresh lock object.
        instanceLocks.TryRemove(coordinate, out _);
        onCoordinateRemoved?.Invoke(coordinate);
        GlobalMemoryCacheProfiler.RecordChunkDrop(scale, reason);
        return true;
    }

    private void CancelEviction(
        (int X, int Z) coordinate,
        Entry victim)
    {
        var shard = GetShard(coordinate);

        lock (shard.Gate)
        {
            // Only the claimed object is released; a replacement entry is left untouched.
            if (shard.Map.TryGetValue(coordinate, out var currentEntry)
                && ReferenceEquals(currentEntry, victim))
            {
                victim.Evicting = false;
            }
        }
    }

    /// <summary>
    /// Saves and drops one chunk directly; a busy entry is left as it is, and an absent coordinate
    /// still has its lock cleared and removal reported.
    /// </summary>
    public void FlushAndRemove((int X, int Z) coordinate)
    {
        var shard = GetShard(coordinate);

        Entry victim;

        lock (shard.Gate)
        {
            if (!shard.Map.TryGetValue(coordinate, out var rawVictim))
            {
                instanceLocks.TryRemove(coordinate, out _);
                onCoordinateRemoved?.Invoke(coordinate);
                return;
            }

            victim = rawVictim;

            if (IsBusyLocked(victim))
                return;

            victim.Evicting = true;
        }

        byte[]? data = TrySerializeVictim(coordinate, victim);
        if (data is null)
            return;

        /* Direct persistence, not batched: a single drop does not wait for a batch to fill */
        try
        {
            // A single chunk is stored directly instead of waiting for a batch to fill.
            storeChunkData(coordinate, data);
        }
        catch
        {
            CancelEviction(coordinate, victim);
            return;
        }

        // If the chunk was revived after the store, it simply stays resident.
        TryDropEvictedEntry(coordinate, victim, ChunkDropReason.Capacity);
    }

    #endregion
    #region Background capacity drain

    /// <summary>
    /// Checked after every load or put: only when the shared pool is over budget does a single background drain
    /// run, evicting this cache down to its share of the pool's target and repeating while further requests arrive.
    /// </summary>
    private void RequestCapacityDrainIfOverfull()
    {
        if (disposed)
            return;

        // The entry-count check runs on every call, before the budget test.
        WarnIfEntryCeilingReached();

        if (!pool.IsOverBudget)
            return;

        // Pending is set before trying to become the runner, so a request that arrives while a
        // drain runs is picked up by that drain's loop.
        Interlocked.Exchange(ref drainPending, 1);

        // Only the caller that flips drainRunning from 0 starts a task.
        if (Interlocked.Exchange(ref drainRunning, 1) == 1)
            return;

        Task.Run(() =>
        {
            try
            {
                while (!disposed && Interlocked.Exchange(ref drainPending, 0) == 1)
                {
                    // The target is recomputed each pass from the pool's current totals.
                    EvictDownToBytes(DrainTargetBytes);
                }
            }
            catch
            {
                /* Eviction/serialization may run after dispose or during teardown. */
            }
            finally
            {
                Interlocked.Exchange(ref drainRunning, 0);
            }

            // Covers a request that set pending after the loop's last check but found drainRunning
            // still 1; re-entering also re-tests the budget.
            if (!disposed && Volatile.Read(ref drainPending) == 1)
                RequestCapacityDrainIfOverfull();
        });
    }

    /// <summary>
    /// The byte budget is supposed to make holding this many entries impossible, so reaching the ceiling means the
    /// size model is underestimating. Said once per cache per session, with the numbers an operator needs to see
    /// the model is off.
    /// </summary>
    private void WarnIfEntryCeilingReached()
    {
        // The warning fires once, on the first call that finds Count at or above 500,000.
        if (Count < EntryCountSanityCeiling)
            return;

        if (Interlocked.Exchange(ref sanityCeilingWarned, 1) == 1)
            return;

        try
        {
            WatershedsMod.Instance?.api?.Logger?.Warning(
                "[Watersheds] The {0} chunk cache is holding {1:N0} chunks, which it should never reach - the " +
                "byte budget is meant to stop it long before. Chunks are being priced at about {2:N0} bytes each, " +
                "which must be far too low. Memory use will be higher than the settings ask for this session.",
                scale.DbName(),
                Count,
                AverageSerializedBytes);
        }
        catch
        {
            /* diagnostics must never throw into the load path */
        }
    }

    #endregion

    #region Clearing

    /// <summary>
    /// Drops every entry without storing it and sets disposed, which stops eviction, retire and
    /// drain paths.
    /// </summary>
    public void Clear()
    {
        disposed = true;

        for (int s = 0; s < shards.Length; s++)
        {
            var shard = shards[s];
            lock (shard.Gate)
            {
                shard.Map.Clear();
                shard.Recency.Clear();
            }
        }

        instanceLocks.Clear();

        // Counters are reset directly since entries were discarded without RemoveLocked.
        Interlocked.Exchange(ref totalCount, 0);
        Interlocked.Exchange(ref residentSerializedBytes, 0);
    }

    #endregion

    #region Inner types

    /// <summary>
    /// Per-coordinate cache record; Evicting is the claim flag every eviction path sets and every
    /// revival clears.
    /// </summary>
    private sealed class Entry
    {
        public TChunk Chunk = null!;
        /// <summary>
        /// Counted, so every TryPin needs a matching Unpin before the entry can be evicted or
        /// retired.
        /// </summary>
        public int PinCount;
        /// <summary>
        /// Last known serialized length, measured or estimated, which is what
        /// residentSerializedBytes sums.
        /// </summary>
        public int SerializedBytes;
        public bool Evicting;
        public DateTime PinnedSinceUtc;

        /* Direct reference to this entry's node in its shard's LRU list: eviction pops the
           recency tail and an access moves its node to the head, all O(1) with no key lookups */
        public LinkedListNode<(int X, int Z)> RecencyNode = null!;
    }

    /// <summary>
    /// One independent slice of the cache: its own map, recency list and lock. A coordinate
    /// only ever lives in the shard its hash selects, so all bookkeeping for it is local to
    /// that shard and requests for chunks in different shards touch disjoint locks
    /// </summary>
    private sealed class Shard
    {
        /// <summary>
        /// Only touched under Gate.
        /// </summary>
        public readonly Dictionary<(int X, int Z), Entry> Map = new();

        /* MRU at the head, LRU at the tail */
        public readonly LinkedList<(int X, int Z)> Recency = new();

        public readonly object Gate = new();
    }

    #endregion
}
