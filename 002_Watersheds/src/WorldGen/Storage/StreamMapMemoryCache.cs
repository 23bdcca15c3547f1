/*
 * Keeps one stream map per chunk coordinate in a size-limited MemoryCache. A miss lets exactly one
 * caller claim a GenerationInfo, try LoadFromDisk, then BuildFreshStreamMap, and release every
 * waiter through a shared TaskCompletionSource before the map is cached. CacheStreamMap gives each
 * entry the same assumed size and an eviction callback that keeps residentKeys in step and
 * disposes evicted maps unless a terrain pass has pinned them. Pin and Unpin keep a per-chunk pass
 * count; a map evicted while pinned is put back when the count reaches zero. RetireWhere removes
 * matching maps found through residentKeys, and ShedTo compacts by whole entries without going
 * below floorEntries. The small-scale subclass reads and writes maps through the stream map
 * database and builds new ones from the chunk's drain stream.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Watersheds.Config;
using Watersheds.Profiling;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;

namespace Watersheds.WorldGen.Storage
{
    /// <summary>
    /// An in memory cache that manages generating or loading from disk (and controls how long these are stored in memory) small scale stream mapped chunks (<see cref="SmallStreamMap"/>).
    /// These are necissary for generating this chunk, and adjecent chunks terrain.
    /// If they are not cached in memory they will be loaded from the stream map database or regenerated.
    /// </summary>
    public class StreamMapMemoryCache : StreamMapMemoryCacheBase<SmallStreamMap>
    {
        /// <summary>
        /// Supplies both the stream map database and the small chunks whose drain stream data a
        /// fresh map is built from.
        /// </summary>
        private WatershedChunkStorage chunkStorage;

        /// <inheritdoc cref="StreamMapMemoryCacheBase{TStreamMap}.StreamMapMemoryCacheBase(IOptions{MemoryCacheOptions}, long, int)" />
        public StreamMapMemoryCache(IOptions<MemoryCacheOptions> optionsAccessor, WatershedChunkStorage chunkStorage, long perMapBytes, int floorEntries)
            : base(optionsAccessor, perMapBytes, floorEntries)
        {
            this.chunkStorage = chunkStorage;
        }

        /// <summary>
        /// ScaleName only appears in the base class's build-failure log, while Scale tags profiler
        /// records and the public Name.
        /// </summary>
        protected override string ScaleName => "small-scale";
        protected override ChunkScale Scale => ChunkScale.Small;

        /// <summary>
        /// Nothing extra happens on capacity eviction here; the base eviction callback still
        /// records the drop in the profiler.
        /// </summary>
        protected override void OnCapacityEviction() { }

        /// <summary>
        /// Returns null when there is no database, no stored record, or any read or decode failure;
        /// GenerateStreamMap treats every null the same way and rebuilds, so a record that cannot
        /// be read is regenerated and then overwritten by TryPersistToDisk.
        /// </summary>
        protected override SmallStreamMap LoadFromDisk((int X, int Z) chunkCoordinate)
        {
            StreamMapDatabase db = chunkStorage.StreamMapDatabase;
            if (db == null)
                return null;

            try
            {
                var bytes = db.RetrieveSmall(chunkCoordinate);
                if (bytes == null)
                    return null;

                return StreamMapDiskConverter.DeserializeSmall(bytes);
            }
            catch (Exception ex)
            {
                // Logging sits in its own try so a logger failure cannot escape; the null return
                // still sends the caller on to regeneration.
                try 
                { 
                    WatershedsMod.Instance?.api?.Logger?.Warning(
                        "[Watersheds] Failed to get the small stream map at ({0}, {1}) from the stream map db. Regenerating it instead. {2}",
                        chunkCoordinate.Item1, chunkCoordinate.Item2, ex.Message);
                } 
                catch { }

                return null;
            }
        }

        protected override SmallStreamMap BuildFreshStreamMap((int X, int Z) chunkCoordinate)
        {
            // A missing chunk, pathing data or drain stream yields null, which waiters receive but
            // which is never cached, so the next request for this chunk tries again.
            var chunk = chunkStorage.GetSmall(chunkCoordinate);
            if (chunk == null)
                return null;

            var stream = chunk.MainStreamPathingData?.DrainChunkStream;
            if (stream == null)
                return null;

            // Other terrain passes depend on StreamDefnition, which only exists for valid drains
            if (stream.Validation.Status != StreamSystem<SmallChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid
                || (stream.MainStreamChunkCoordinatesContainer?.Count ?? 0) < 2)
                return null;

            // Block columns per map pixel, read from config on every build.
            int perPixel = WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;

            // Stays null, so no profiling object is handed to MainStreamMap for these builds.
            StreamProfilingData profilingData = null;
            // The main stream's chunk coordinates are handed over as a concurrent hash set built
            // with ToConcurrentHashSet, and meandering runs inline.
            var streamMap = new MainStreamMap<SmallChunkMapCoordinate>(
                            stream.DrainCoordinate,
                            stream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
                            profilingData,
                            perPixel,
                            deferMeandering: false);

            var smap = new SmallStreamMap(stream.DrainCoordinate, streamMap, stream.MainStreamChunkCoordinatesContainer?.Count);
            // The database write runs before this method returns, so on the small scale every
            // waiter's result is delayed by the serialize-and-store time, and that time is also
            // counted in the rebuild duration the base class records.
            TryPersistToDisk(chunkCoordinate, smap);
            return smap;
        }

        /// <summary>
        /// Failures are logged and swallowed: the map is still returned and cached, and if it is
        /// later evicted a miss will rebuild it instead of reading it back.
        /// </summary>
        private void TryPersistToDisk((int, int) chunkCoordinate, SmallStreamMap streamMap)
        {
            StreamMapDatabase db = chunkStorage.StreamMapDatabase;
            if (db == null || streamMap == null)
                return;

            try
            {
                var bytes = StreamMapDiskConverter.SerializeSmall(streamMap);
                db.StoreSmall(chunkCoordinate, bytes);
            }
            catch (Exception ex)
            {
                try
                {
                    WatershedsMod.Instance?.api?.Logger?.Warning(
                        "[Watersheds] Failed to write the small stream map at ({0}, {1}) to the stream map db. It'l be regenerated instead of read from the DB if its needed when not in memory. {2}",
                        chunkCoordinate.Item1, chunkCoordinate.Item2, ex.Message);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// An in memory cache that manages generating or loading from disk (and controls how long these are stored in memory) small <b>or</b> large scale stream mapped chunks.
    /// These are generated/stored/loaded in the exact same way <see cref="StreamMapMemoryCache"/> is for small scale chunks.
    /// </summary>
    public abstract class StreamMapMemoryCacheBase<TStreamMap> : MemoryCache, IRetirableStreamMapCache, IMemoryGovernedCache
        where TStreamMap : class
    {
        /// <summary>
        /// Tracks a stream map generation in progress for one mapchunk, so concurrent
        /// callers share the one result instead of each generating it.
        /// </summary>
        private sealed class GenerationInfo
        {
            /// <summary>
            /// Used to implement a lock so only one thread will complete the
            /// generation of the stream map at a time
            /// </summary>
            private int generationStarted;

            /// <summary>
            /// Completed once something decides to claim this generation via TryClaimGeneration
            /// and eventually finishes generating or loading the streammap from disk.
            /// </summary>
            public TaskCompletionSource<TStreamMap> CompletionSource { get; } =
                new TaskCompletionSource<TStreamMap>(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <returns> If this generation sentinel has been claimed or not </returns>
            public bool TryClaimGeneration()
            {
                // CompareExchange writes 1 only while the field is still 0, so exactly one caller
                // ever gets true; every other caller for the same GenerationInfo only awaits
                // CompletionSource.
                return Interlocked.CompareExchange(ref generationStarted, 1, 0) == 0;
            }
        }

        /// <summary>
        /// One stream map pinned by terrain passes for its chunk: its own lock, the pass count,
        /// and whether capacity pressure evicted it while pinned, in which case it is reinstated
        /// into the cache once the last pass unpins.
        /// </summary>
        private sealed class PinnedMap
        {
            /// <summary>
            /// Map, Count and EvictedWhilePinned are only read or written while holding a lock on
            /// this PinnedMap instance.
            /// </summary>
            public TStreamMap Map;
            public int Count;
            public bool EvictedWhilePinned;
        }

        /// <summary>
        /// An entry that await another thread to generate/load a stream map and once its done, the other threads read their one shared instance
        /// </summary>
        private readonly ConcurrentDictionary<(int, int), GenerationInfo> pendingGenerations = new ConcurrentDictionary<(int, int), GenerationInfo>();

        /// <summary>
        /// The chunk coordinates currently held in the cache (with TStreamMap represeting a MapChunk's resolved (or maybe not)
        /// intrachunk sub-stream map). Used to enumerate the cache for
        /// targeted per-chunk retirement without sweeping the whole cache on a timer.
        /// </summary>
        private readonly ConcurrentDictionary<(int, int), byte> residentKeys = new ConcurrentDictionary<(int, int), byte>();

        /// <summary>
        /// Stream maps pinned for a terrain pass, keyed by chunk, each with its own lock and a
        /// pass count (several passes can be active at once the terrain prepass runs on its own
        /// thread next to chunk column generation). Explicit retirement skips pinned chunks, and a
        /// capacity eviction of a pinned map does not dispose it. When the pass count reaches
        /// zero the key is removed, and a map evicted by capacity while pinned is reinstated
        /// into the cache then, if nothing has since regenerated and stored one for
        /// the chunk.
        /// </summary>
        private readonly ConcurrentDictionary<(int, int), PinnedMap> pinnedMaps = new ConcurrentDictionary<(int, int), PinnedMap>();

        private readonly long perMapBytes;   // assumed average measured size of a TStreamMap, for budget estimates
        private readonly int floorEntries;   // entries the capacity shedding never sheds below
        private readonly long budgetBytes;   // the options SizeLimit; 0 = unbounded

        /// <summary>
        /// Sets parameters of managemnt of this cache, inlcuding size and how many stream maps this cache shouldnt shed below
        /// </summary>
        protected StreamMapMemoryCacheBase(IOptions<MemoryCacheOptions> optionsAccessor, long perMapBytes, int floorEntries)
            : base(optionsAccessor)
        {
            // perMapBytes is clamped to at least 1 so ShedTo's division and round-up never divide
            // by zero; a negative floor becomes 0 and a missing options value or SizeLimit becomes
            // 0.
            this.perMapBytes = Math.Max(1L, perMapBytes);
            this.floorEntries = Math.Max(0, floorEntries);
            this.budgetBytes = optionsAccessor?.Value?.SizeLimit ?? 0L;
        }

        /// <inheritdoc/>
        ChunkScale IRetirableStreamMapCache.MapScale => Scale;

        /// <summary>
        /// Gets the IMemoryGovernedCache.Name.
        /// </summary>
        public string Name => Scale.DbName() + " stream maps";

        /// <summary>
        /// Gets the IMemoryGovernedCache.MeasuredBytes.
        /// </summary>
        public long MeasuredBytes => Count * perMapBytes;

        /// <summary>
        /// Gets the IMemoryGovernedCache.BudgetBytes. 
        /// </summary>
        public long BudgetBytes => budgetBytes;

        /// <summary>
        /// Gets the IMemoryGovernedCache.EntryCount.
        /// </summary>
        public int EntryCount => Count;

        /// <summary>
        /// Gets the IMemoryGovernedCache.FloorEntries.
        /// </summary>
        public int FloorEntries => floorEntries;

        /// <summary>
        /// Gets the IMemoryGovernedCache.ReportDetail.
        /// </summary>
        public string ReportDetail => $"floor {floorEntries}, {pinnedMaps.Count:N0} pinned by terrain passes, " +
                                      $"~{perMapBytes / (1024.0 * 1024.0):F1} MiB each";

        /// <summary>
        /// Called on every capacity based eviction, see <see cref="CacheStreamMap"/> and its eviction callback
        /// </summary>
        protected virtual void OnCapacityEviction()
        {
        }

        /// <summary>
        /// Gets a stream map from cache, generating it if needed, or loading it from disk if it exists on disk.
        /// </summary>
        /// <param name="chunkCoordinate">The X and Z coordinate of the watershed/MapChunk</param>
        /// <param name="cancellationToken">Currently not observed</param>
        public Task<TStreamMap> GetFromCacheOrChunkStorageAsync((int X, int Z) chunkCoordinate, CancellationToken cancellationToken = default)
        {
            // is it already in cache?
            if (this.TryGetValue(chunkCoordinate, out TStreamMap streamMap))
                return Task.FromResult(streamMap);

            // otherwise lets see if another thread is currently generating it and we can just wait on their task completion source to complete once they store it
            // in the case there wasnt one, start an entry for this
            var genInfo = pendingGenerations.GetOrAdd(chunkCoordinate, _ => new GenerationInfo());
            // Generation runs synchronously on the claiming thread, so that caller's task is
            // already complete when returned; only callers arriving while it runs actually wait,
            // and the cancellation token is never passed on.
            if (genInfo.TryClaimGeneration())
                // this thread just claimed it, so generate this stream map on it
                GenerateStreamMap(chunkCoordinate, genInfo);

            // return this task completion source's task, GenerateStreamMap sets its result
            return genInfo.CompletionSource.Task;
        }

        /// <summary>
        /// Sets the shared result before caching, so waiters are released as soon as a map exists;
        /// a null result is delivered but never cached.
        /// </summary>
        private void GenerateStreamMap((int X, int Z) chunkCoordinate, GenerationInfo genInfo)
        {
            try
            {
                // if this stream map chunk is in the DB, preffer that for faster load and to preserve stream intensity that's been applied to it.
                TStreamMap loadedFromDisk = LoadFromDisk(chunkCoordinate);
                // A disk load is counted separately from a rebuild and is cached without being
                // written back.
                if (loadedFromDisk != null)
                {
                    GlobalMemoryCacheProfiler.RecordStreamMapDiskLoad(Scale);
                    genInfo.CompletionSource.TrySetResult(loadedFromDisk);
                    CacheStreamMap(chunkCoordinate, loadedFromDisk);
                    return;
                }

                // otherwise we have to generate it
                long start = Stopwatch.GetTimestamp();
                TStreamMap streamMap = BuildFreshStreamMap(chunkCoordinate);
                // A null build records no rebuild time and leaves the cache untouched.
                if (streamMap == null)
                {
                    genInfo.CompletionSource.TrySetResult(null);
                    return;
                }
                // The timestamp difference times 1000 over Frequency gives milliseconds; for
                // example 2,500,000 ticks at a frequency of 10,000,000 records 250 ms.
                GlobalMemoryCacheProfiler.RecordStreamMapRebuild(Scale, (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);

                // The result is set before CacheStreamMap, which swallows its own errors, so
                // waiters get the map even if storing it fails.
                genInfo.CompletionSource.TrySetResult(streamMap);
                CacheStreamMap(chunkCoordinate, streamMap);
            }
            catch (Exception ex)
            {
                // The full exception is logged, and every waiter then gets null, meaning no stream
                // influence for this chunk.
                try { WatershedsMod.Instance?.api?.Logger?.Warning("[Watersheds] Failed to build {0} stream map for chunk ({1}, {2}); falling back to no influence. {3}",
                                                                    ScaleName, chunkCoordinate.X, chunkCoordinate.Z, ex); }
                catch { }
                // TrySetResult does nothing if a result was already set before the failure, so
                // waiters never see an exception from this method.
                genInfo.CompletionSource.TrySetResult(null);
            }
            finally
            {
                // remove the pending state regardless 
                pendingGenerations.TryRemove(chunkCoordinate, out _);
            }
        }

        /// <summary>
        /// Stores a stream map in the cache for this chunk.
        /// </summary>
        /// <param name="chunkCoordinate">The chunk the map belongs to.</param>
        /// <param name="streamMap">The map to store.</param>
        public void Store((int X, int Z) chunkCoordinate, TStreamMap streamMap)
        {
            // Goes through the same path as generated maps, so stored maps get the uniform size,
            // resident tracking and the disposing eviction callback; a value already cached under
            // the key is evicted as Replaced and disposed by that callback if it is IDisposable.
            CacheStreamMap(chunkCoordinate, streamMap);
        }

        /// <summary>
        /// Pins a resolved stream map for the duration of a terrain pass so explicit retirement
        /// (<see cref="RetireWhere"/>) skips it and a capacity eviction does not dispose it while the pass is using it.
        /// The first pin for a chunk keeps its map, later pins for the same chunk only add to the pass count.
        /// Passes that can be started repetedly must issue one Pin and exactly one
        /// Unpin per pass (not per MapChunk); a null <paramref name="streamMap"/> is ignored, so
        /// such passes can skip calling Pin on that chunk (and the matching Unpin) entirely.
        /// </summary>
        /// <param name="chunkCoordinate">The chunk the map belongs to.</param>
        /// <param name="streamMap">The map the pass resolved, or null when the chunk has none.</param>
        public void Pin((int X, int Z) chunkCoordinate, TStreamMap streamMap)
        {
            // No pin entry is made for null, so the caller must also skip the matching Unpin; a
            // stray Unpin would otherwise lower the count another pass on the same chunk holds.
            if (streamMap == null)
                return;

            while (true)
            {
                var pin = pinnedMaps.GetOrAdd(chunkCoordinate, _ => new PinnedMap());
                lock (pin)
                {
                    // A last Unpin may have removed this entry before the lock was taken; start
                    // over with the entry the dictionary holds now.
                    if (!pinnedMaps.TryGetValue(chunkCoordinate, out var current) || !ReferenceEquals(current, pin))
                        continue;

                    // Only the first pass's map is kept, so a later pass pinning a different instance
                    // adds to the count, but the first map is the one reinstated.
                    if (pin.Map == null)
                    {
                        pin.Map = streamMap;
                    }

                    pin.Count++;
                    return;
                }
            }
        }

        /// <summary>
        /// Releases one <see cref="Pin"/> for a terrain pass over this chunk the pinned map
        /// returns to regular capacity residency once the last concurrent pass on the chunk
        /// unpins, and only if capacity pressure removed it in the meantime.
        /// </summary>
        /// <param name="chunkCoordinate">The chunk the map belongs to.</param>
        public void Unpin((int X, int Z) chunkCoordinate)
        {
            // Unpin for a chunk with no pin entry does nothing.
            if (!pinnedMaps.TryGetValue(chunkCoordinate, out var pin))
                return;

            TStreamMap reinstate = null;
            lock (pin)
            {
                // For example, two passes pin a chunk, giving 2; the first Unpin leaves 1 and
                // returns, and the second reaches 0 and removes the entry.
                pin.Count--;
                if (pin.Count > 0)
                    return;

                // Last pass out: remove the pin entry first (so a later Pin starts fresh), then decide reinstatement.
                pinnedMaps.TryRemove(chunkCoordinate, out _);
                if (pin.EvictedWhilePinned)
                    reinstate = pin.Map;
            }

            // If anything regenerated/stored this chunk while the map was pinned that map is what the cache holds now and reinstating the stale pinned map would clobber it
            // and trigger its eviction
            if (reinstate != null && !TryGetValue(chunkCoordinate, out var _))
                CacheStreamMap(chunkCoordinate, reinstate);
        }

        /// <summary>
        /// Removes up to maxToRetire resident stream maps whose chunk coords match the shouldRetire 
        /// predicate by precollecting the resident keys instead of sweeping the whole cache
        /// on a timer. <paramref name="maxToRetire"/> is the caller's primary cap on how
        /// many stream maps should be retired.
        /// </summary>
        /// <param name="shouldRetire">Matching the chunks whose stream maps should be retired.</param>
        /// <param name="maxToRetire">Indirect cap on how many should be retired per call, see argument description.</param>
        /// <returns>The Count of retired stream maps</returns>
        public int RetireWhere(Func<(int, int), bool> shouldRetire, int maxToRetire)
        {
            // A zero or negative cap retires nothing, even when the predicate would match.
            if (maxToRetire <= 0)
                return 0;

            List<(int X, int Z)> retireCoords = null;

            // ConcurrentDictionary.Keys returns a snapshot, so keys pruned or added during the
            // loop do not disturb it.
            foreach (var resident in residentKeys.Keys)
            {
                // A key can outlive its cache entry, for example before the eviction callback has
                // run; such keys are pruned here and never counted.
                if (!TryGetValue(resident, out _))
                {
                    residentKeys.TryRemove(resident, out _);
                    continue;
                }

                // The cap governs how many maps one call retires; a call that must immediately recreate whatever it retires is self defeating, so maps a live pass has pinned are left resident.
                if (pendingGenerations.ContainsKey(resident) || pinnedMaps.ContainsKey(resident))
                    continue;
                // A null predicate makes every eligible unpinned, non-pending resident match.
                if (shouldRetire != null && !shouldRetire(resident))
                    continue;

                // The list is only allocated once something matches, with capacity capped at 64
                // however large maxToRetire is.
                retireCoords ??= new List<(int X, int Z)>(Math.Min(maxToRetire, 64));
                retireCoords.Add(resident);
                if (retireCoords.Count >= maxToRetire)
                    break;
            }

            if (retireCoords == null)
                return 0;

            // Each Remove evicts with reason Removed, so the callback drops the resident key and
            // disposes the map; the count returned is the number of keys chosen, even if one was
            // already gone by then.
            foreach (var coord in retireCoords)
                Remove(coord);

            return retireCoords.Count;
        }

        /// <summary>
        /// Compacts toward targetBytes at entry - granularity and reports the bytes
        /// actually removed (entries removed times the per map size). Protects the floor; a
        /// no-op at or below it.
        /// </summary>
        /// <param name="targetBytes">The target bytes to compact toward</param>
        /// <returns>How many bytes were removed</returns>
        public long ShedTo(long targetBytes)
        {
            // For example, with 10 MiB per map, 50 entries and a floor of 20, 30 are sheddable; at
            // 500 MiB measured and a 320 MiB target the excess is 180 MiB, so 18 entries are
            // wanted and Compact gets 18/50 = 0.36.
            int beforeCount = Count;
            int shedable = beforeCount - floorEntries;
            if (shedable <= 0)
                return 0L;

            // A negative target is treated as 0, which asks to shed down to the floor.
            long excess = MeasuredBytes - Math.Max(0L, targetBytes);
            if (excess <= 0)
                return 0L;

            // Entry granularity need not be byte exact and MemoryCache gives no accurate live byte view compacting by entry factor actually removes entries
            long entriesWanted = Math.Min((long)shedable, (excess + perMapBytes - 1) / perMapBytes);
            // The round-up division means any positive excess asks for at least one entry, and the
            // floor cap keeps the request within shedable.
            if (entriesWanted <= 0)
                return 0;

            // MemoryCache chooses which entries go and evicts them with reason Capacity, so pinned
            // maps among them are flagged for reinstatement rather than disposed.
            Compact(Math.Min(1.0, (double)entriesWanted / beforeCount));
            // The count is read again after compaction; Max keeps the result from going negative
            // if other threads add entries meanwhile.
            int removed = Math.Max(0, beforeCount - Count);
            return removed * perMapBytes;
        }

        /// <summary>
        /// Drops all pending generations and every cached stream map.
        /// </summary>
        public void ClearCache()
        {
            // Clearing pending entries does not stop generations already running: their waiters
            // still get results and their maps are still cached afterwards.
            pendingGenerations.Clear();
            // Compacting everything evicts with reason Capacity, so this also records capacity
            // drops and flags pinned maps for reinstatement on their last Unpin.
            Compact(1.0);
            residentKeys.Clear();
        }

        /// <summary>
        /// Stores a stream map in the memory cache with the uniform per map size, tracks its chunk as resident,
        /// and disposes the map when it is evicted unless a terrain pass still has it pinned.
        /// </summary>
        /// <param name="chunkCoordinate">The chunk the map belongs to.</param>
        /// <param name="streamMap">The map to cache.</param>
        private void CacheStreamMap((int X, int Z) chunkCoordinate, TStreamMap streamMap)
        {
            // Any failure in building options or storing is swallowed, leaving the chunk uncached
            // and not marked resident.
            try
            {
                // Entries have a uniform per defined size taken as input from ctor parameter
                var options = new MemoryCacheEntryOptions
                {
                    Size = perMapBytes,
                };

                // Runs once for every way an entry leaves the cache: removal, replacement,
                // compaction or capacity.
                options.RegisterPostEvictionCallback((key, value, reason, state) =>
                {
                    // Capacity is the one eviction that signals a genuinely too big cache that the rest of memory needs back, so it is the cue to shed more/earlier
                    if (reason == EvictionReason.Capacity)
                    {
                        GlobalMemoryCacheProfiler.RecordStreamMapCapacityDrop(Scale);
                        OnCapacityEviction();
                    }

                    // Only a key of exactly (int, int) is matched, which is the type every caller
                    // in this class uses.
                    if (reason != EvictionReason.Replaced && key is ValueTuple<int, int> coord)
                    {
                        residentKeys.TryRemove(coord, out _);

                        // An eviction that hits a map a terrain pass holds pinned must not dispose it while the pass is still running;
                        // the last Unpin reinstates it instead.
                        // Replaced entries skip this because their chunk stays resident under the new value.
                        if (pinnedMaps.TryGetValue(coord, out var pin))
                        {
                            lock (pin)
                            {
                                // If the last Unpin already ran, the count is 0 here and the map
                                // is disposed as usual, since that Unpin saw no eviction flag and
                                // will not reinstate it.
                                if (pin.Count > 0)
                                {
                                    pin.EvictedWhilePinned = true;
                                    return;
                                }
                            }
                        }
                    }

                    // Only maps that implement IDisposable are disposed; any other value is just
                    // dropped.
                    if (value is IDisposable d)
                        d.Dispose();
                });

                // Set comes first, so a failure here leaves no resident key for a map that was
                // never stored.
                this.Set(chunkCoordinate, streamMap, options);
                residentKeys[chunkCoordinate] = 0;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Used to load something from disk I/O or however this cache stores to load from.
        /// </summary>
        protected abstract TStreamMap LoadFromDisk((int X, int Z) chunkCoordinate);

        /// <summary>
        /// Used to carry out the logic to generate a new stream map for this chunk via whatever logic is needed
        /// </summary>
        protected abstract TStreamMap BuildFreshStreamMap((int X, int Z) chunkCoordinate);

        /// <summary>
        /// The scale's name used in log messages.
        /// </summary>
        protected abstract string ScaleName { get; }

        /// <summary>
        /// The chunk scale of the stream maps this cache holds.
        /// </summary>
        protected abstract ChunkScale Scale { get; }
    }
}
