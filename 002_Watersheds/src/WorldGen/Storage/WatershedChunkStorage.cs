/*
 * Holds all generated watershed data for the three chunk scales and serves each lookup from memory
 * before going to SQLite. Whole chunks live in byte-budgeted ChunkMemoryCache tiers that share one
 * ChunkResidencyPool. Stream maps live in three size-limited caches. Per-chunk types, neighbours,
 * flags, apron masks, drain rollups and small-scale stream influence sit in bounded LRU
 * dictionaries grouped under a metadata budget. The constructor builds every cache and registers
 * each with a MemoryGovernor, and only then starts the heap-pressure and wavefront-retirement
 * monitors, the unload hook and the five-minute tick listeners. Dispose unhooks events, saves
 * measured chunk sizes and stops the monitors, then clears the caches and closes the databases.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.Profiling;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Microsoft.Extensions.Caching.Memory;

#pragma warning disable CS9113 // Parameter is unread.

namespace Watersheds.WorldGen.Storage
{
    /// <summary>
    /// Manages storage of watershed chunks using a tiered cache system with SQLite persistence.
    /// </summary>
    public class WatershedChunkStorage
    {
        public const int PROTOBUF_SCHEMA_VERSION = 11;

        /// <summary>
        /// Server API used for logging, for the map size in bounds checks, and for event and tick
        /// registration.
        /// </summary>
        private readonly ICoreServerAPI api;
        /// <summary>
        /// Holds only small-scale stream influence; large and massive influence is stored inside
        /// the chunks themselves and reaches disk through the chunk caches' Persist.
        /// </summary>
        private StreamInfluenceDatabase streamInfluenceDatabase;
        /// <summary>
        /// Backs all three chunk caches through the loader and writer callbacks given in the
        /// constructor, and also keeps the per-scale average chunk sizes carried from one session
        /// to the next.
        /// </summary>
        private WatershedChunkDatabase chunkDatabase;
        /// <summary>
        /// Set to null for the whole session if opening the file fails, so every use of it goes
        /// through a null check.
        /// </summary>
        private StreamMapDatabase streamMapDatabase;

        // Caffeine-style bounded chunk caches bounded by a byte budget
        private ChunkMemoryCache<SmallWatershedChunk> smallChunkMemoryCache;
        private ChunkMemoryCache<LargeWatershedChunk> largeChunkMemoryCache;
        private ChunkMemoryCache<MassiveWatershedChunk> massiveChunkMemoryCache;

        // One LRU per chunk scale; indexed by ChunkScale as an int
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), ChunkType>> chunkTypeCache;
        /// <summary>
        /// Values are stored as object so one cache can hold whichever neighbour type a caller
        /// uses; GetCachedNeighbours converts them back with as.
        /// </summary>
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), object>> chunkNeighbourCache;
        /// <summary>
        /// The getter reports a miss as null, so callers can tell an unknown chunk from one whose
        /// answer is false.
        /// </summary>
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), bool>> drainAreaLargeEnoughChunkCache;

        // Per-chunk "can any stream exist here at all?" gate, bounded like the other
        // per-chunk metadata caches to keep memory in check.
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), bool>> isStreamPossibleChunkCache;
        // Per-chunk reachable-apron mask for grid climbing. Bounded like the possible cache above.
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), byte[]>> reachableApronCache;

        // Per-chunk "where does a stream reaching this chunk end up?" rollup (StreamDrainInfo), bounded like the two caches above.
        private readonly ScaleIndexed<BoundedLruDictionary<(int x, int z), WatershedGenerationPipeline.StreamDrainInfo?>> streamDrainInfoCache;

        // Stream-influence sparse lists as LRU, for the small and large scales.
        private BoundedLruDictionary<(int x, int z), ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>> smallStreamInfluenceCache;
        private BoundedLruDictionary<(int x, int z), ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>> largeStreamInfluenceCache;
        /// <summary>
        /// One lock object per chunk coordinate, created on demand by GetOrAdd; the chunk caches
        /// receive a callback in the constructor that removes a coordinate's entry from these
        /// dictionaries.
        /// </summary>
        private readonly ConcurrentDictionary<(int x, int z), object> smallStreamInfluenceLocks = new();
        /// <summary>
        /// Serializes AddLargeStreamInfluence and RemoveLargeStreamInfluence on the same coordinate
        /// through MutateStreamInfluence.
        /// </summary>
        private readonly ConcurrentDictionary<(int x, int z), object> largeStreamInfluenceLocks = new();
        /// <summary>
        /// Serializes the massive-scale add and remove calls in the same way as the large locks
        /// above.
        /// </summary>
        private readonly ConcurrentDictionary<(int x, int z), object> massiveStreamInfluenceLocks = new();

        // Bounded LRU caches for stream maps (small, large and massive)
        private StreamMapMemoryCache streamMapCache;
        private LargeStreamMapMemoryCache largeStreamMapCache;
        private MassiveStreamMapMemoryCache massiveStreamMapCache;

        /// <summary>
        /// Responds to runtime heap trouble by walking budgets down via MemoryGovernor.
        /// Created after the MemoryGovernor and every cache it coordinates — the
        /// finalizer observation channel must only ever see a fully wired instance.
        /// </summary>
        private ManagedHeapPressureMonitor managedHeapPressureMonitor;

        /// <summary>
        /// Retires out-of-band loads once nothing current on the wavefront requires them.
        /// Created last, for the same reason as the pressure monitor above: it reads caches
        /// and the coordinator, and the coordinator is attached only after startup construction.
        /// </summary>
        private WavefrontRetirementMonitor wavefrontRetirementMonitor;

        /// <summary>
        /// Central byte-budget authority for the metadata caches, the chunk caches and
        /// the stream-map caches.
        /// </summary>
        private readonly MemoryGovernor memoryGovernor;

        /// <summary>
        /// Byte governor shared by all three scale-specific chunk residency tiers.
        /// </summary>
        private readonly ChunkResidencyPool chunkResidencyPool;

        /// <summary>
        /// The byte-priced metadata caches, grouped under the metadata pool budget.
        /// </summary>
        private readonly MetadataCacheGroup metadataCaches;
        
        /// <summary>
        /// Handle returned by RegisterGameTickListener; Dispose unregisters it and resets it to 0,
        /// and 0 means no listener is registered.
        /// </summary>
        private long chunkCacheJanitorListenerId;

        /// <summary>
        /// Housekeeping cadence for the chunk residency pool.
        /// </summary>
        private const int ChunkCacheJanitorPeriodMs = 300 * 1000; // 5 min

        /// <summary>
        /// Returns null for the session when StreamMaps.sqlite could not be opened in the
        /// constructor.
        /// </summary>
        public StreamMapDatabase StreamMapDatabase => streamMapDatabase;

        /// <summary>
        /// Each figure is handed to MetadataCacheGroup in BuildMetadataCacheGroup as the byte
        /// figure for every entry of the matching cache.
        /// </summary>
        private const int MetadataChunkTypeEntryBytes = 64;
        private const int MetadataFlagEntryBytes = 64;
        private const int MetadataNeighbourEntryBytes = 128;
        private const int MetadataStreamDrainEntryBytes = 128;
        private const int MetadataStreamInfluenceEntryBytes = 256;

        /// <summary>
        /// Order matters here: the caches are built first, the governor then registers them, the
        /// monitors start after that, and the server event hooks come last.
        /// </summary>
        public WatershedChunkStorage(
            WatershedChunkDatabase watershedChunkDatabase,
            WatershedGeneration watershedGeneration)
        {
            api = watershedGeneration.api;
            chunkDatabase = watershedChunkDatabase;
            // Opened with no fallback, unlike the stream map database below, so a failure here
            // ends construction with an exception.
            streamInfluenceDatabase = new(watershedGeneration.api, "StreamInfluenceDatabase.sqlite");

            // One snapshot of derived budgets sets every byte limit below.
            CalculatedCacheSizes budget = WatershedsConfigAccess.Instance.CalculatedCacheSizes;

            memoryGovernor = new MemoryGovernor(budget);
            // Passed to all three chunk caches, so their combined resident bytes are measured
            // against the single ChunkPoolBudgetBytes.
            chunkResidencyPool = new ChunkResidencyPool(budget.ChunkPoolBudgetBytes);

            // Math.Max ensures a configured 0 or negative value still passes 1 to the stream map
            // caches.
            int streamMapFloor = Math.Max(1, WatershedsConfigAccess.STREAM_MAP_FLOOR_PER_SCALE);

            // One budget per scale, so large and massive key-set pressure doesn't starve
            // the small cache. The governor still bounds them together.
            MemoryCacheOptions smallStreamMapOptions = new()
            {
                SizeLimit = budget.StreamMapBudgetBytesPerScale,
                CompactionPercentage = 0.25,
            };
            // In Microsoft.Extensions.Caching.Memory, SizeLimit is compared against the sizes of
            // the entries, and a CompactionPercentage of 0.25 removes a quarter of the cache when
            // that limit is exceeded.
            MemoryCacheOptions largeStreamMapOptions = new()
            {
                SizeLimit = budget.StreamMapBudgetBytesPerScale,
                CompactionPercentage = 0.25,
            };
            MemoryCacheOptions massiveStreamMapOptions = new()
            {
                SizeLimit = budget.StreamMapBudgetBytesPerScale,
                CompactionPercentage = 0.25,
            };

            // The arguments, in order, are the shared pool, the scale, a database loader, a batch
            // writer and a single writer. Next come a hook that gives each chunk its
            // back-reference to this storage and a callback that drops the coordinate's
            // stream-influence lock. The last is the starting estimate, taken from the average
            // that StoreMeasuredChunkSizes wrote in an earlier session.
            smallChunkMemoryCache = new ChunkMemoryCache<SmallWatershedChunk>(
                chunkResidencyPool,
                ChunkScale.Small,
                coordinate => chunkDatabase.RetrieveChunkData(coordinate),
                rows => chunkDatabase.StoreChunkDataBatch(ChunkScale.Small, rows),
                (coordinate, data) => chunkDatabase.StoreChunkData(coordinate, data),
                chunk => chunk.SetWatershedChunkStorage(this),
                coordinate => smallStreamInfluenceLocks.TryRemove(coordinate, out _),
                seedSerializedBytes: chunkDatabase.RetrieveAverageChunkSizeBytes(ChunkScale.Small));

            // Same wiring as the small tier, using the large-scale database methods and the large
            // influence locks.
            largeChunkMemoryCache = new ChunkMemoryCache<LargeWatershedChunk>(
                chunkResidencyPool,
                ChunkScale.Large,
                coordinate => chunkDatabase.RetrieveLargeChunkData(coordinate),
                rows => chunkDatabase.StoreChunkDataBatch(ChunkScale.Large, rows),
                (coordinate, data) => chunkDatabase.StoreLargeChunkData(coordinate, data),
                chunk => chunk.SetWatershedChunkStorage(this),
                coordinate => largeStreamInfluenceLocks.TryRemove(coordinate, out _),
                seedSerializedBytes: chunkDatabase.RetrieveAverageChunkSizeBytes(ChunkScale.Large));

            // Same wiring again for the massive scale, with the massive database methods and the
            // massive influence locks.
            massiveChunkMemoryCache = new ChunkMemoryCache<MassiveWatershedChunk>(
                chunkResidencyPool,
                ChunkScale.Massive,
                coordinate => chunkDatabase.RetrieveMassiveChunkData(coordinate),
                rows => chunkDatabase.StoreChunkDataBatch(ChunkScale.Massive, rows),
                (coordinate, data) => chunkDatabase.StoreMassiveChunkData(coordinate, data),
                chunk => chunk.SetWatershedChunkStorage(this),
                coordinate => massiveStreamInfluenceLocks.TryRemove(coordinate, out _),
                seedSerializedBytes: chunkDatabase.RetrieveAverageChunkSizeBytes(ChunkScale.Massive));

            // The factory ignores its scale argument, so every scale gets a cache with the same
            // entry limit.
            chunkTypeCache = new(_ => new BoundedLruDictionary<(int x, int z), ChunkType>(
                WatershedsConfigAccess.CHUNK_TYPE_CACHE_SIZE_LIMIT));

            chunkNeighbourCache = new(_ => new BoundedLruDictionary<(int x, int z), object>(
                WatershedsConfigAccess.CHUNK_NEIGHBOUR_CACHE_SIZE_LIMIT));

            drainAreaLargeEnoughChunkCache = new(_ => new BoundedLruDictionary<(int x, int z), bool>(
                WatershedsConfigAccess.DRAIN_AREA_CACHE_SIZE_LIMIT));

            isStreamPossibleChunkCache = new(_ => new BoundedLruDictionary<(int x, int z), bool>(
                WatershedsConfigAccess.DRAIN_AREA_CACHE_SIZE_LIMIT));

            reachableApronCache = new(_ => new BoundedLruDictionary<(int x, int z), byte[]>(
                WatershedsConfigAccess.APRON_CACHE_SIZE_LIMIT));

            streamDrainInfoCache = new(_ => new BoundedLruDictionary<(int x, int z), WatershedGenerationPipeline.StreamDrainInfo?>(
                WatershedsConfigAccess.STREAM_DRAIN_INFO_CACHE_SIZE_LIMIT));

            // These LRUs are bounded by entry count here; BuildMetadataCacheGroup attaches their
            // byte price later.
            smallStreamInfluenceCache = new(WatershedsConfigAccess.STREAM_INFLUENCE_CACHE_SIZE_LIMIT);
            largeStreamInfluenceCache = new(WatershedsConfigAccess.STREAM_INFLUENCE_CACHE_SIZE_LIMIT);

            // Must run after every LRU above exists, because the group takes references to them.
            metadataCaches = BuildMetadataCacheGroup(budget);

            // A failure here is tolerated: for the rest of the session stream maps are kept only
            // in memory.
            try
            {
                streamMapDatabase = new(api, "StreamMaps.sqlite");
            }
            catch (Exception ex)
            {
                api?.Logger?.Warning("WatershedsMod: failed to open StreamMaps.db ({0}). We wont store stream maps in the database this session.", ex.Message);
                streamMapDatabase = null;
            }

            // Each stream map cache gets this storage instance and prices each map at
            // budget.EstimatedStreamMapBytes.
            streamMapCache = new StreamMapMemoryCache(smallStreamMapOptions, this, perMapBytes: budget.EstimatedStreamMapBytes, floorEntries: streamMapFloor);
            largeStreamMapCache = new LargeStreamMapMemoryCache(largeStreamMapOptions, this, perMapBytes: budget.EstimatedStreamMapBytes, floorEntries: streamMapFloor);
            massiveStreamMapCache = new MassiveStreamMapMemoryCache(massiveStreamMapOptions, this, perMapBytes: budget.EstimatedStreamMapBytes, floorEntries: streamMapFloor);

            // All seven budgeted caches are registered here, before the pressure monitor below can
            // walk the governor.
            memoryGovernor.Register(metadataCaches);
            memoryGovernor.Register(streamMapCache);
            memoryGovernor.Register(smallChunkMemoryCache);
            memoryGovernor.Register(largeChunkMemoryCache);
            memoryGovernor.Register(massiveChunkMemoryCache);
            memoryGovernor.Register(largeStreamMapCache);
            memoryGovernor.Register(massiveStreamMapCache);

            // Created last: the first tick may walk the governor, so every cache it
            // coordinates must already be registered above.
            managedHeapPressureMonitor = new ManagedHeapPressureMonitor(memoryGovernor, api?.Logger);
            managedHeapPressureMonitor.Start();

            // Created last: its first tick may walk the caches, so they must all be wired above.
            wavefrontRetirementMonitor = new WavefrontRetirementMonitor(
                api,
                () => watershedGeneration.WorkCoordinatorIfStarted,
                [smallChunkMemoryCache, largeChunkMemoryCache, massiveChunkMemoryCache],
                [streamMapCache, largeStreamMapCache, massiveStreamMapCache]);
            wavefrontRetirementMonitor.Start();

            // Whenever the server unloads a chunk column, the small watershed chunk for that
            // column is written out and dropped; see OnChunkColumnUnloaded.
            api.Event.ChunkColumnUnloaded += OnChunkColumnUnloaded;

            // Both listeners fire every five minutes. The initial delay equals the interval, so
            // each first runs one full period after startup.
            chunkCacheJanitorListenerId = api.Event.RegisterGameTickListener(CheckChunkCaches, ChunkCacheJanitorPeriodMs, ChunkCacheJanitorPeriodMs);
            cacheThrashListenerId = api.Event.RegisterGameTickListener(CheckForCacheThrash, CacheThrashCheckPeriodMs, CacheThrashCheckPeriodMs);
        }

        /// <summary>
        /// Same five-minute cadence as the chunk cache janitor.
        /// </summary>
        private const int CacheThrashCheckPeriodMs = 300 * 1000;
        private long cacheThrashListenerId;

        /// <summary>
        /// Runs on the game tick. It reports each tier, then stores the measured average sizes, so
        /// the database holds a recent average even if Dispose never runs.
        /// </summary>
        private void CheckChunkCaches(float dt)
        {
            ReportChunkCacheState(smallChunkMemoryCache, ChunkScale.Small);
            ReportChunkCacheState(largeChunkMemoryCache, ChunkScale.Large);
            ReportChunkCacheState(massiveChunkMemoryCache, ChunkScale.Massive);
            StoreMeasuredChunkSizes();
        }

        /// <summary>
        /// Pins held longer than this are reported as stale by the periodic cache check.
        /// </summary>
        private static readonly TimeSpan StalePinAge = TimeSpan.FromMinutes(10);

        /// <summary>
        /// A null cache is skipped, so this does nothing after Dispose has nulled the tiers.
        /// </summary>
        private void ReportChunkCacheState<TChunk>(ChunkMemoryCache<TChunk>? cache, ChunkScale scale)
            where TChunk : WatershedChunk
        {
            if (cache == null)
            {
                return;
            }

            // Over-budget bytes are sent in whole KB. For example, 5,242,880 bytes over becomes
            // 5120, and the int cast drops any remainder.
            GlobalMemoryCacheProfiler.RecordChunkCacheOverCapacity(scale, (int)(cache.OverBudgetBytes / 1024));

            // A null result means no pin is older than StalePinAge, and nothing is logged.
            string? staleDescription = cache.DescribeStalePins(StalePinAge, 3);
            if (staleDescription != null)
            {
                api?.Logger?.Warning("[Watersheds] " + staleDescription + " - nothing can write them out and free them while they are in use");
            }
        }

        /// <summary>
        /// Writes the running average serialized size of each chunk scale through to its
        /// database, so the next session's size estimate is seeded from it.
        /// </summary>
        private void StoreMeasuredChunkSizes()
        {
            // Each scale is written separately, and a missing cache records 0. Any exception is
            // swallowed, so this write never breaks a tick or Dispose.
            try
            {
                chunkDatabase?.StoreAverageChunkSizeBytes(ChunkScale.Small, smallChunkMemoryCache?.AverageSerializedBytes ?? 0);
                chunkDatabase?.StoreAverageChunkSizeBytes(ChunkScale.Large, largeChunkMemoryCache?.AverageSerializedBytes ?? 0);
                chunkDatabase?.StoreAverageChunkSizeBytes(ChunkScale.Massive, massiveChunkMemoryCache?.AverageSerializedBytes ?? 0);
            }
            catch
            {
                // best-effort telemetry
            }
        }

        /// <summary>
        /// Groups together the byte-based caches whose combined ceiling should fit within the
        /// configured metadata pool budget.
        /// </summary>
        private MetadataCacheGroup BuildMetadataCacheGroup(CalculatedCacheSizes budget)
        {
            // The loop casts 0, 1 and 2 to ChunkScale, so it covers exactly the three scales with
            // those enum values.
            MetadataCacheGroup group = new(budget.MetadataPoolBudgetBytes);
            for (int index = 0; index < 3; index++)
            {
                ChunkScale scale = (ChunkScale)index;
                string scaleName = scale.DbName();
                // Six caches are added per scale, each named for reports. Apron masks take their
                // price from budget.ApronEntryBytes rather than from a constant.
                group.Add<(int x, int z), ChunkType>(scaleName + " chunk type", chunkTypeCache[scale], MetadataChunkTypeEntryBytes);
                group.Add<(int x, int z), object>(scaleName + " neighbours", chunkNeighbourCache[scale], MetadataNeighbourEntryBytes);
                group.Add<(int x, int z), bool>(scaleName + " drain area", drainAreaLargeEnoughChunkCache[scale], MetadataFlagEntryBytes);
                group.Add<(int x, int z), bool>(scaleName + " stream possible", isStreamPossibleChunkCache[scale], MetadataFlagEntryBytes);
                group.Add<(int x, int z), byte[]>(scaleName + " apron masks", reachableApronCache[scale], budget.ApronEntryBytes);
                group.Add<(int x, int z), WatershedGenerationPipeline.StreamDrainInfo?>(scaleName + " stream drains", streamDrainInfoCache[scale], MetadataStreamDrainEntryBytes);
            }
            // The two stream-influence LRUs are not per scale, so they are added once outside the
            // loop, giving 20 caches in the group.
            group.Add<(int x, int z), ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>>("small stream influence", smallStreamInfluenceCache, MetadataStreamInfluenceEntryBytes);
            group.Add<(int x, int z), ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>>("large stream influence", largeStreamInfluenceCache, MetadataStreamInfluenceEntryBytes);
            return group;
        }

        /// <summary>
        /// Calls to a Conditional("DEBUG") method are removed at compile time unless DEBUG is
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogMemoryBudgetAtStartup(CalculatedCacheSizes budget)
        {
            // Diagnostic only: a notification log failure must not escape construction.
            try
            {
                // The second argument reports whether the budget came from the config
                // (MEMORY_BUDGET_MB above zero) or was derived from available memory. Byte figures
                // are divided down to MB or KB with integer division.
                api?.Logger?.Notification(
                    "[Watersheds] Cached watershed data may use up to {0:N0} MB ({1}). " +
                    "Chunks measured {2:N0}/{3:N0}/{4:N0} KB each (small/large/massive) last time " +
                    "this world was open; stream maps are priced at {5:N0} MB each and never drop " +
                    "below {6} of each size.",
                    budget.MemoryBudgetBytes / (1024 * 1024),
                    WatershedsConfigAccess.MEMORY_BUDGET_MB > 0
                        ? "set in the config"
                        : $"a tenth of the {budget.AvailableMemoryMB:N0} MB available",
                    (smallChunkMemoryCache?.AverageSerializedBytes ?? 0) / 1024,
                    (largeChunkMemoryCache?.AverageSerializedBytes ?? 0) / 1024,
                    (massiveChunkMemoryCache?.AverageSerializedBytes ?? 0) / 1024,
                    budget.EstimatedStreamMapBytes / (1024 * 1024),
                    WatershedsConfigAccess.STREAM_MAP_FLOOR_PER_SCALE);
                // Logs one line per budget component, as supplied by CalculatedCacheSizes.
                foreach (string line in budget.DescribeBreakdown())
                {
                    api?.Logger?.Notification(line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The profiler returns null when there is nothing to report, so quiet periods log nothing.
        /// </summary>
        private void CheckForCacheThrash(float dt)
        {
            string? warning = GlobalMemoryCacheProfiler.TryBuildThrashWarning();
            if (warning != null)
            {
                api?.Logger?.Warning(warning);
            }
        }

        /// <summary>
        /// Writes out and drops the small watershed chunk of a server chunk column that was unloaded.
        /// </summary>
        private void OnChunkColumnUnloaded(Vec3i chunkCoordinate)
        {
            // The column's X and Z are used directly as the small watershed chunk key, and Y is
            // ignored. Large and massive tiers are not touched. Exceptions are swallowed so they
            // do not escape into the server's event dispatch.
            try
            {
                smallChunkMemoryCache?.FlushAndRemove((chunkCoordinate.X, chunkCoordinate.Z));
            }
            catch
            {
                // defensive cleanup
            }
        }

        /// <summary>
        /// Example: a 400 MB budget with 100 MB over gives AnyOverCapacity true and a ratio of
        /// 0.25. With no pool or a zero budget, the ratio is 0.
        /// </summary>
        public ChunkCacheFillReport GetChunkCacheFill()
        {
            long budgetBytes = chunkResidencyPool?.BudgetBytes ?? 0L;
            long overBudgetBytes = chunkResidencyPool?.OverBudgetBytes ?? 0L;
            return new ChunkCacheFillReport
            {
                AnyOverCapacity = overBudgetBytes > 0,
                WorstOverCapacityRatio = budgetBytes > 0 ? (double)overBudgetBytes / budgetBytes : 0d,
            };
        }

        /// <summary>
        /// Estimated in-memory bytes per chunk of one scale; an unknown scale returns 0.
        /// </summary>
        public long MeasuredChunkBytes(ChunkScale scale)
        {
            return scale switch
            {
                ChunkScale.Small => ScaledChunkBytes(smallChunkMemoryCache),
                ChunkScale.Large => ScaledChunkBytes(largeChunkMemoryCache),
                ChunkScale.Massive => ScaledChunkBytes(massiveChunkMemoryCache),
                _ => 0L,
            };
        }

        private static long ScaledChunkBytes<TChunk>(ChunkMemoryCache<TChunk>? cache)
            where TChunk : WatershedChunk
        {
            if (cache == null)
            {
                return 0L;
            }
            // Average serialized size times the cache's inflation ratio. For example, 40,000 bytes
            // at ratio 2.5 gives 100,000, and the cast truncates any fraction.
            return (long)(cache.AverageSerializedBytes * cache.InflationRatio);
        }

        /// <summary>
        /// Diagnostic snapshot, with each value read at a slightly different moment. Pressure
        /// fields fall back to zero and DateTime.MinValue when the monitor is missing.
        /// </summary>
        public CacheSizesReport GetCacheSizesReport()
        {
            return new CacheSizesReport
            {
                Governor = memoryGovernor,
                MetadataCaches = metadataCaches,
                ChunkPoolBudgetBytes = chunkResidencyPool?.BudgetBytes ?? 0L,
                ChunkPoolHeldBytes = chunkResidencyPool?.TotalBytes ?? 0L,
                SmallStreamInfluenceLockCount = smallStreamInfluenceLocks.Count,
                LargeStreamInfluenceLockCount = largeStreamInfluenceLocks.Count,
                MassiveStreamInfluenceLockCount = massiveStreamInfluenceLocks.Count,
                PressureTriggerCount = managedHeapPressureMonitor?.TriggerCount ?? 0L,
                PressureBytesShed = managedHeapPressureMonitor?.BytesShed ?? 0L,
                PressureLastLoadRatio = managedHeapPressureMonitor?.LastLoadRatio ?? 0d,
                PressureLastTriggerUtc = managedHeapPressureMonitor?.LastTriggerUtc ?? DateTime.MinValue,
            };
        }

        /// <summary>
        /// Returns the resident chunk or loads it through the database callback given in the
        /// constructor; returns null after Dispose.
        /// </summary>
        public SmallWatershedChunk? GetSmall((int x, int z) chunkCoordinate)
        {
            return smallChunkMemoryCache?.GetOrLoad(chunkCoordinate);
        }

        public LargeWatershedChunk? GetLarge((int x, int z) chunkCoordinate)
        {
            return largeChunkMemoryCache?.GetOrLoad(chunkCoordinate);
        }

        /// <summary>
        /// The back-reference is set before Put, so the chunk can reach this storage from the
        /// moment it is in the cache. Put changes memory only; SetSmallChunkToDB is the path that
        /// writes.
        /// </summary>
        public void UpdateSmallChunkInCache((int x, int z) chunkCoordinate, SmallWatershedChunk watershedChunk)
        {
            watershedChunk.SetWatershedChunkStorage(this);
            smallChunkMemoryCache?.Put(chunkCoordinate, watershedChunk);
        }

        /// <summary>
        /// Writes through the cache's Persist rather than calling the database directly.
        /// </summary>
        public void SetSmallChunkToDB((int x, int z) chunkCoordinate, SmallWatershedChunk watershedChunk)
        {
            smallChunkMemoryCache?.Persist(chunkCoordinate, watershedChunk);
        }

        /// <summary>
        /// Same as the small variant: the back-reference is set first, then the chunk is put into
        /// the large tier in memory only.
        /// </summary>
        public void UpdateLargeChunkInCache((int x, int z) chunkCoordinate, LargeWatershedChunk watershedChunk)
        {
            watershedChunk.SetWatershedChunkStorage(this);
            largeChunkMemoryCache?.Put(chunkCoordinate, watershedChunk);
        }

        public void SetLargeChunkToDB((int x, int z) chunkCoordinate, LargeWatershedChunk watershedChunk)
        {
            largeChunkMemoryCache?.Persist(chunkCoordinate, watershedChunk);
        }

        public MassiveWatershedChunk? GetMassive((int x, int z) chunkCoordinate)
        {
            return massiveChunkMemoryCache?.GetOrLoad(chunkCoordinate);
        }

        /// <summary>
        /// Same pattern for the massive tier.
        /// </summary>
        public void UpdateMassiveChunkInCache((int x, int z) chunkCoordinate, MassiveWatershedChunk watershedChunk)
        {
            watershedChunk.SetWatershedChunkStorage(this);
            massiveChunkMemoryCache?.Put(chunkCoordinate, watershedChunk);
        }

        public void SetMassiveChunkToDB((int x, int z) chunkCoordinate, MassiveWatershedChunk watershedChunk)
        {
            massiveChunkMemoryCache?.Persist(chunkCoordinate, watershedChunk);
        }

        /// <summary>
        /// Returns false for an unknown scale, after Dispose, or when PinResident refuses. Each
        /// true result should be balanced by UnpinChunk with the same coordinate and scale.
        /// </summary>
        public bool TryPinChunk((int x, int z) chunkCoordinate, ChunkScale scale)
        {
            return scale switch
            {
                ChunkScale.Small => smallChunkMemoryCache?.PinResident(chunkCoordinate) ?? false,
                ChunkScale.Large => largeChunkMemoryCache?.PinResident(chunkCoordinate) ?? false,
                ChunkScale.Massive => massiveChunkMemoryCache?.PinResident(chunkCoordinate) ?? false,
                _ => false,
            };
        }

        /// <summary>
        /// Unknown scales are ignored.
        /// </summary>
        public void UnpinChunk((int x, int z) chunkCoordinate, ChunkScale scale)
        {
            switch (scale)
            {
                case ChunkScale.Small:
                    smallChunkMemoryCache?.Unpin(chunkCoordinate);
                    break;
                case ChunkScale.Large:
                    largeChunkMemoryCache?.Unpin(chunkCoordinate);
                    break;
                case ChunkScale.Massive:
                    massiveChunkMemoryCache?.Unpin(chunkCoordinate);
                    break;
            }
        }

        /// <summary>
        /// Lookup order is the LRU first, then the map bounds check, then generation up to the
        /// scale's slope-sample stage. Out-of-bounds and unavailable results are returned without
        /// being cached, so a later call checks again.
        /// </summary>
        public ChunkType GetCachedChunkType((int x, int z) chunkCoordinate, ChunkScale scale, WatershedGeneration watershedGeneration)
        {
            BoundedLruDictionary<(int x, int z), ChunkType> cache = chunkTypeCache[scale];
            if (cache.TryGetValue(chunkCoordinate, out ChunkType cachedType))
            {
                return cachedType;
            }

            if (IsChunkOutOfBounds(chunkCoordinate, scale, watershedGeneration))
            {
                return ChunkType.OUT_OF_BOUNDS;
            }

            if (scale == ChunkScale.Small)
            {
                // Asks generation for the chunk at GenerationStage.SmallSlopeSample; a null result
                // means it could not be produced now.
                SmallWatershedChunk? smallChunk = watershedGeneration.EnsureSmallChunkAtStage(chunkCoordinate.x, chunkCoordinate.z, GenerationStage.SmallSlopeSample);
                if (smallChunk == null)
                {
                    return FallbackTypeForUnavailableChunk();
                }
                // Only a type read from a real chunk enters the cache.
                cache.Set(chunkCoordinate, smallChunk.Type);
                return smallChunk.Type;
            }

            if (scale == ChunkScale.Large)
            {
                LargeWatershedChunk? largeChunk = watershedGeneration.EnsureLargeChunkAtStage(chunkCoordinate.x, chunkCoordinate.z, GenerationStage.LargeSlopeSample);
                if (largeChunk == null)
                {
                    return FallbackTypeForUnavailableChunk();
                }
                cache.Set(chunkCoordinate, largeChunk.Type);
                return largeChunk.Type;
            }

            if (scale == ChunkScale.Massive)
            {
                MassiveWatershedChunk? massiveChunk = watershedGeneration.EnsureMassiveChunkAtStage(chunkCoordinate.x, chunkCoordinate.z, GenerationStage.MassiveSlopeSample);
                if (massiveChunk == null)
                {
                    return FallbackTypeForUnavailableChunk();
                }
                cache.Set(chunkCoordinate, massiveChunk.Type);
                return massiveChunk.Type;
            }

            // Reached only for a ChunkScale value other than the three handled above.
            throw new Exception("Unimplemented scale given.");
        }

        /// <summary>
        /// During a worldgen pause, a missing chunk throws instead of returning OUT_OF_BOUNDS.
        /// Callers then unwind rather than treating the chunk as lying outside the map.
        /// </summary>
        private static ChunkType FallbackTypeForUnavailableChunk()
        {
            if (WorldgenPauseCoordination.ShouldBailForPause)
            {
                throw new InvalidOperationException("Watershed chunk unavailable during worldgen pause");
            }
            return ChunkType.OUT_OF_BOUNDS;
        }

        /// <summary>
        /// A pure cache read: on a miss the out value is PRE_GENERATION and the result is false,
        /// with nothing loaded or generated.
        /// </summary>
        public bool TryGetCachedChunkType((int x, int z) chunkCoordinate, ChunkScale scale, out ChunkType chunkType)
        {
            BoundedLruDictionary<(int x, int z), ChunkType> cache = chunkTypeCache[scale];
            if (cache != null && cache.TryGetValue(chunkCoordinate, out chunkType))
            {
                return true;
            }
            chunkType = ChunkType.PRE_GENERATION;
            return false;
        }

        public void SetCachedChunkType((int x, int z) chunkCoordinate, ChunkType chunkType, ChunkScale scale)
        {
            chunkTypeCache[scale].Set(chunkCoordinate, chunkType);
        }

        /// <summary>
        /// Falls back from the LRU to loading through GetSmall, GetLarge or GetMassive, unlike
        /// GetCachedChunkType, which calls generation. If no chunk comes back, the out value stays
        /// PRE_GENERATION from the failed cache read.
        /// </summary>
        public bool TryGetChunkType((int x, int z) chunkCoordinate, ChunkScale scale, out ChunkType chunkType)
        {
            if (TryGetCachedChunkType(chunkCoordinate, scale, out chunkType))
            {
                return true;
            }

            WatershedChunk? chunk = scale switch
            {
                ChunkScale.Small => GetSmall(chunkCoordinate),
                ChunkScale.Large => GetLarge(chunkCoordinate),
                ChunkScale.Massive => GetMassive(chunkCoordinate),
                _ => null,
            };
            if (chunk == null)
            {
                return false;
            }

            // The loaded type is cached, so the next TryGetCachedChunkType call hits.
            chunkType = chunk.GetChunkType();
            SetCachedChunkType(chunkCoordinate, chunkType, scale);
            return true;
        }

        /// <summary>
        /// A cached value of a different type comes back as null through as, so a type mismatch
        /// looks the same as a miss.
        /// </summary>
        public T? GetCachedNeighbours<T>((int x, int z) chunkCoordinate, ChunkScale scale) where T : class
        {
            BoundedLruDictionary<(int x, int z), object> cache = chunkNeighbourCache[scale];
            if (!cache.TryGetValue(chunkCoordinate, out object? neighbours))
            {
                return null;
            }
            return neighbours as T;
        }

        public void SetCachedNeighbours<T>((int x, int z) chunkCoordinate, T chunkNeighbours, ChunkScale scale) where T : class
        {
            chunkNeighbourCache[scale].Set(chunkCoordinate, chunkNeighbours);
        }

        /// <summary>
        /// null means not cached; true and false are both real answers.
        /// </summary>
        public bool? GetCachedIsDrainAreaLargeEnough((int x, int z) chunkCoordinate, ChunkScale scale)
        {
            BoundedLruDictionary<(int x, int z), bool> cache = drainAreaLargeEnoughChunkCache[scale];
            if (cache.TryGetValue(chunkCoordinate, out bool isDrainAreaLargeEnough))
            {
                return isDrainAreaLargeEnough;
            }
            return null;
        }

        public void SetCachedIsDrainAreaLargeEnough((int x, int z) chunkCoordinate, bool isDrainAreaLargeEnough, ChunkScale scale)
        {
            drainAreaLargeEnoughChunkCache[scale].Set(chunkCoordinate, isDrainAreaLargeEnough);
        }

        /// <summary>
        /// Same three-way answer as the drain-area getter: null for a miss, otherwise the stored
        /// flag.
        /// </summary>
        public bool? GetCachedIsStreamPossible((int x, int z) chunkCoordinate, ChunkScale scale)
        {
            BoundedLruDictionary<(int x, int z), bool> cache = isStreamPossibleChunkCache[scale];
            if (cache != null && cache.TryGetValue(chunkCoordinate, out bool isStreamPossible))
            {
                return isStreamPossible;
            }
            return null;
        }

        public void SetCachedIsStreamPossible((int x, int z) chunkCoordinate, bool isStreamPossible, ChunkScale scale)
        {
            isStreamPossibleChunkCache[scale]?.Set(chunkCoordinate, isStreamPossible);
        }

        /// <summary>
        /// null means no mask is cached for this chunk at this scale.
        /// </summary>
        public byte[]? GetCachedReachableApron((int x, int z) chunkCoordinate, ChunkScale scale)
        {
            BoundedLruDictionary<(int x, int z), byte[]> cache = reachableApronCache[scale];
            if (cache != null && cache.TryGetValue(chunkCoordinate, out byte[]? mask))
            {
                return mask;
            }
            return null;
        }

        public void SetCachedReachableApron((int x, int z) chunkCoordinate, byte[] mask, ChunkScale scale)
        {
            reachableApronCache[scale]?.Set(chunkCoordinate, mask);
        }

        /// <summary>
        /// A stored null is a real answer: it returns true with info null. A miss, by contrast,
        /// returns false.
        /// </summary>
        public bool TryGetCachedStreamDrainInfo((int x, int z) chunkCoordinate, ChunkScale scale, out WatershedGenerationPipeline.StreamDrainInfo? info)
        {
            BoundedLruDictionary<(int x, int z), WatershedGenerationPipeline.StreamDrainInfo?> cache = streamDrainInfoCache[scale];
            if (cache != null && cache.TryGetValue(chunkCoordinate, out info))
            {
                return true;
            }
            info = null;
            return false;
        }

        public void SetCachedStreamDrainInfo((int x, int z) chunkCoordinate, ChunkScale scale, WatershedGenerationPipeline.StreamDrainInfo? info)
        {
            streamDrainInfoCache[scale]?.Set(chunkCoordinate, info);
        }

        /// <summary>
        /// Converts the watershed coordinate into its span of map chunks, and reports it out of
        /// bounds unless the whole span lies inside the map. Map size in blocks divided by 32 gives
        /// map chunks per axis. Example with a 1024-block map (32 chunks) and 4 chunks per axis: x
        /// = 7 covers 28..31 and is inside, x = 8 covers 32..35 and is out, and any negative x is
        /// out.
        /// </summary>
        private static bool IsChunkOutOfBounds((int x, int z) coordinate, ChunkScale scale, WatershedGeneration watershedGeneration)
        {
            int mapChunksX = watershedGeneration.api.WorldManager.MapSizeX / 32;
            int mapChunksZ = watershedGeneration.api.WorldManager.MapSizeZ / 32;
            int chunksPerAxis = scale.SmallChunksPerAxis();
            int firstChunkX = coordinate.x * chunksPerAxis;
            int firstChunkZ = coordinate.z * chunksPerAxis;
            return firstChunkX < 0
                || firstChunkX + chunksPerAxis - 1 >= mapChunksX
                || firstChunkZ < 0
                || firstChunkZ + chunksPerAxis - 1 >= mapChunksZ;
        }

        /// <summary>
        /// Memory-only lookups: no load task is started.
        /// </summary>
        private bool TryGetFromCacheOnly((int x, int z) coordinate, out SmallStreamMap? streamMap)
        {
            return streamMapCache.TryGetValue<SmallStreamMap>(coordinate, out streamMap);
        }

        public bool TryGetLargeFromCacheOnly((int x, int z) coordinate, out LargeStreamMap? streamMap)
        {
            return largeStreamMapCache.TryGetValue<LargeStreamMap>(coordinate, out streamMap);
        }

        public bool TryGetMassiveFromCacheOnly((int x, int z) coordinate, out MassiveStreamMap? streamMap)
        {
            return massiveStreamMapCache.TryGetValue<MassiveStreamMap>(coordinate, out streamMap);
        }

        /// <summary>
        /// Blocks the calling thread on the load with GetAwaiter().GetResult(), which rethrows the
        /// original exception rather than an AggregateException. A null task gives null.
        /// </summary>
        public SmallStreamMap? TryGetCachedStreamMap((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetFromCacheOnly(streamMapDrainChunkCoordinate, out SmallStreamMap? cached))
            {
                return cached;
            }
            var loadTask = streamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            return loadTask?.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same blocking pattern as TryGetCachedStreamMap, for large maps.
        /// </summary>
        public LargeStreamMap? TryGetCachedLargeStreamMap((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetLargeFromCacheOnly(streamMapDrainChunkCoordinate, out LargeStreamMap? cached))
            {
                return cached;
            }
            var loadTask = largeStreamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            return loadTask?.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same blocking pattern, for massive maps.
        /// </summary>
        public MassiveStreamMap? TryGetCachedMassiveStreamMap((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetMassiveFromCacheOnly(streamMapDrainChunkCoordinate, out MassiveStreamMap? cached))
            {
                return cached;
            }
            var loadTask = massiveStreamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            return loadTask?.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Async counterpart: memory is checked first, then the cache's load is awaited. A null
        /// task and a null result both give null.
        /// </summary>
        public async Task<SmallStreamMap?> GetCachedStreamMapAsync((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetFromCacheOnly(streamMapDrainChunkCoordinate, out SmallStreamMap? cached))
            {
                return cached;
            }
            var loadTask = streamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            if (loadTask != null)
            {
                SmallStreamMap? loaded = await loadTask;
                if (loaded != null)
                {
                    return loaded;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands the map to the small stream map cache's Store.
        /// </summary>
        public void SetCachedStreamMap((int x, int z) chunkCoordinate, SmallStreamMap streamMap)
        {
            streamMapCache.Store(chunkCoordinate, streamMap);
        }

        public async Task<LargeStreamMap?> GetCachedLargeStreamMapAsync((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetLargeFromCacheOnly(streamMapDrainChunkCoordinate, out LargeStreamMap? cached))
            {
                return cached;
            }
            var loadTask = largeStreamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            if (loadTask != null)
            {
                LargeStreamMap? loaded = await loadTask;
                if (loaded != null)
                {
                    return loaded;
                }
            }
            return null;
        }

        public void SetCachedLargeStreamMap((int x, int z) chunkCoordinate, LargeStreamMap streamMap)
        {
            largeStreamMapCache.Store(chunkCoordinate, streamMap);
        }

        public async Task<MassiveStreamMap?> GetCachedMassiveStreamMapAsync((int x, int z) streamMapDrainChunkCoordinate)
        {
            if (TryGetMassiveFromCacheOnly(streamMapDrainChunkCoordinate, out MassiveStreamMap? cached))
            {
                return cached;
            }
            var loadTask = massiveStreamMapCache.GetFromCacheOrChunkStorageAsync(streamMapDrainChunkCoordinate, CancellationToken.None);
            if (loadTask != null)
            {
                MassiveStreamMap? loaded = await loadTask;
                if (loaded != null)
                {
                    return loaded;
                }
            }
            return null;
        }

        public void SetCachedMassiveStreamMap((int x, int z) chunkCoordinate, MassiveStreamMap streamMap)
        {
            massiveStreamMapCache.Store(chunkCoordinate, streamMap);
        }

        /// <summary>
        /// Pins every map in each dictionary under its key; null dictionaries are skipped. Pair
        /// each call with ReleaseTerrainPassStreamMaps using the same dictionaries.
        /// </summary>
        public void HoldTerrainPassStreamMaps(
            Dictionary<(int x, int z), SmallStreamMap>? smallStreamMaps,
            Dictionary<(int x, int z), LargeStreamMap>? largeStreamMaps,
            Dictionary<(int x, int z), MassiveStreamMap>? massiveStreamMaps)
        {
            if (smallStreamMaps != null)
            {
                foreach (KeyValuePair<(int x, int z), SmallStreamMap> entry in smallStreamMaps)
                {
                    streamMapCache?.Pin(entry.Key, entry.Value);
                }
            }
            if (largeStreamMaps != null)
            {
                foreach (KeyValuePair<(int x, int z), LargeStreamMap> entry in largeStreamMaps)
                {
                    largeStreamMapCache?.Pin(entry.Key, entry.Value);
                }
            }
            if (massiveStreamMaps != null)
            {
                foreach (KeyValuePair<(int x, int z), MassiveStreamMap> entry in massiveStreamMaps)
                {
                    massiveStreamMapCache?.Pin(entry.Key, entry.Value);
                }
            }
        }

        /// <summary>
        /// Unpins exactly the keys of the given dictionaries, so passing dictionaries other than
        /// those given to HoldTerrainPassStreamMaps leaves some maps pinned.
        /// </summary>
        public void ReleaseTerrainPassStreamMaps(
            Dictionary<(int x, int z), SmallStreamMap>? smallStreamMaps,
            Dictionary<(int x, int z), LargeStreamMap>? largeStreamMaps,
            Dictionary<(int x, int z), MassiveStreamMap>? massiveStreamMaps)
        {
            if (smallStreamMaps != null)
            {
                foreach ((int x, int z) coordinate in smallStreamMaps.Keys)
                {
                    streamMapCache?.Unpin(coordinate);
                }
            }
            if (largeStreamMaps != null)
            {
                foreach ((int x, int z) coordinate in largeStreamMaps.Keys)
                {
                    largeStreamMapCache?.Unpin(coordinate);
                }
            }
            if (massiveStreamMaps != null)
            {
                foreach ((int x, int z) coordinate in massiveStreamMaps.Keys)
                {
                    massiveStreamMapCache?.Unpin(coordinate);
                }
            }
        }

        /// <summary>
        /// Loads the small drain chunk if needed. Returns null when the chunk or its pathing data
        /// is missing.
        /// </summary>
        public StreamSystem<SmallChunkMapCoordinate>? GetDrainChunksStream((int x, int z) drainChunkCoordinate)
        {
            SmallWatershedChunk? drainChunk = GetSmall(drainChunkCoordinate);
            return drainChunk?.MainStreamPathingData?.DrainChunkStream;
        }

        public StreamSystem<LargeChunkMapCoordinate>? GetLargeStreamSystem((int x, int z) drainChunkCoordinate)
        {
            LargeWatershedChunk? drainChunk = GetLarge(drainChunkCoordinate);
            return drainChunk?.LargeMainStreamPathingData?.DrainChunkStream;
        }

        /// <summary>
        /// Overload taking a map coordinate; it forwards the coordinate's X and Z.
        /// </summary>
        public StreamSystem<LargeChunkMapCoordinate>? GetLargeStreamSystem(LargeChunkMapCoordinate drainChunkCoordinate)
        {
            return GetLargeStreamSystem((drainChunkCoordinate.X, drainChunkCoordinate.Z));
        }

        public StreamSystem<MassiveChunkMapCoordinate>? GetMassiveStreamSystem((int x, int z) drainChunkCoordinate)
        {
            MassiveWatershedChunk? drainChunk = GetMassive(drainChunkCoordinate);
            return drainChunk?.MassiveMainStreamPathingData?.DrainChunkStream;
        }

        /// <summary>
        /// Overload taking a map coordinate; it forwards the coordinate's X and Z.
        /// </summary>
        public StreamSystem<MassiveChunkMapCoordinate>? GetMassiveStreamSystem(MassiveChunkMapCoordinate drainChunkCoordinate)
        {
            return GetMassiveStreamSystem((drainChunkCoordinate.X, drainChunkCoordinate.Z));
        }

        /// <summary>
        /// Follows parent stream connections upward (at most 8 steps) and returns the drain
        /// coordinate of the topmost stream reached.
        /// </summary>
        public (int x, int z) ResolveStreamTypeSourceDrain(int drainX, int drainZ, ChunkScale scale)
        {
            // Trace: start at a small drain whose stream has a large parent, and that large stream
            // has a massive parent. The first hop moves to the large drain, the second to the
            // massive drain, and the walk stops when the massive stream has no parent. With no
            // parent at all, the input coordinate is returned unchanged.
            int currentX = drainX;
            int currentZ = drainZ;
            ParentStreamConnection? parent = ParentConnectionForDrain(currentX, currentZ, scale);
            // Each hop switches to the parent's scale and may load that chunk. The 8-step cap also
            // ends the walk if parent links lead in a circle.
            for (int step = 0; parent != null && step < 8; step++)
            {
                currentX = parent.ParentDrainX;
                currentZ = parent.ParentDrainZ;
                parent = ParentConnectionForDrain(currentX, currentZ, parent.ParentScale);
            }
            return (currentX, currentZ);
        }

        /// <summary>
        /// Unknown scales have no parent connection, which ends the walk.
        /// </summary>
        private ParentStreamConnection? ParentConnectionForDrain(int drainX, int drainZ, ChunkScale scale)
        {
            return scale switch
            {
                ChunkScale.Small => GetDrainChunksStream((drainX, drainZ))?.ParentConnection,
                ChunkScale.Large => GetLargeStreamSystem((drainX, drainZ))?.ParentConnection,
                ChunkScale.Massive => GetMassiveStreamSystem((drainX, drainZ))?.ParentConnection,
                _ => null,
            };
        }

        /// <summary>
        /// Double-checked read: a lock-free LRU hit first, then the per-coordinate lock and a
        /// second check, so only one thread reads the database for a given coordinate.
        /// </summary>
        public ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate> GetSmallStreamInfluence((int x, int z) chunkCoordinate)
        {
            if (smallStreamInfluenceCache.TryGetValue(chunkCoordinate, out ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>? cached))
            {
                return cached;
            }

            object influenceLock = smallStreamInfluenceLocks.GetOrAdd(chunkCoordinate, _ => new object());
            lock (influenceLock)
            {
                if (smallStreamInfluenceCache.TryGetValue(chunkCoordinate, out cached))
                {
                    return cached;
                }

                // A missing row becomes an empty container. It is cached but is not written to the
                // database until an add stores it.
                byte[]? data = streamInfluenceDatabase.RetrieveStreamInfluence(chunkCoordinate);
                ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate> influence = data == null
                    ? new ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>()
                    : SerializerUtil.Deserialize<ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>>(data);
                smallStreamInfluenceCache.Set(chunkCoordinate, influence);
                return influence;
            }
        }

        /// <summary>
        /// GetSmallStreamInfluence enters the same lock again; C# lock is re-entrant on the owning
        /// thread, so this nesting does not deadlock. A duplicate coordinate returns false and
        /// writes nothing.
        /// </summary>
        public bool AddSmallStreamInfluence((int x, int z) chunkCoordinate, SmallChunkMapCoordinate streamDrainCoordinate)
        {
            object influenceLock = smallStreamInfluenceLocks.GetOrAdd(chunkCoordinate, _ => new object());
            lock (influenceLock)
            {
                ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate> influence = GetSmallStreamInfluence(chunkCoordinate);
                bool added = influence.Value.TryAdd(streamDrainCoordinate);
                if (added)
                {
                    // The whole container is re-serialized and written on each change. Set then
                    // puts it back in the LRU in case it was evicted after the read.
                    streamInfluenceDatabase.StoreStreamInfluence(chunkCoordinate, SerializerUtil.Serialize(influence));
                    smallStreamInfluenceCache.Set(chunkCoordinate, influence);
                }
                return added;
            }
        }

        /// <summary>
        /// Mirror of AddSmallStreamInfluence: a coordinate that was not present returns false and
        /// writes nothing.
        /// </summary>
        public bool RemoveSmallStreamInfluence((int x, int z) chunkCoordinate, SmallChunkMapCoordinate streamDrainCoordinate)
        {
            object influenceLock = smallStreamInfluenceLocks.GetOrAdd(chunkCoordinate, _ => new object());
            lock (influenceLock)
            {
                ProtoBufContainers.StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate> influence = GetSmallStreamInfluence(chunkCoordinate);
                bool removed = influence.Value.Remove(streamDrainCoordinate);
                if (removed)
                {
                    streamInfluenceDatabase.StoreStreamInfluence(chunkCoordinate, SerializerUtil.Serialize(influence));
                    smallStreamInfluenceCache.Set(chunkCoordinate, influence);
                }
                return removed;
            }
        }

        /// <summary>
        /// Large influence is kept in the large chunk itself, so the change goes through
        /// MutateStreamInfluence and is saved with the chunk.
        /// </summary>
        public bool AddLargeStreamInfluence((int x, int z) chunkCoordinate, LargeChunkMapCoordinate streamDrainCoordinate)
        {
            return MutateStreamInfluence(chunkCoordinate, largeStreamInfluenceLocks, largeChunkMemoryCache,
                chunk => chunk.LargeStreamsInfluencingThisChunk.Value.TryAdd(streamDrainCoordinate));
        }

        public bool RemoveLargeStreamInfluence((int x, int z) chunkCoordinate, LargeChunkMapCoordinate streamDrainCoordinate)
        {
            return MutateStreamInfluence(chunkCoordinate, largeStreamInfluenceLocks, largeChunkMemoryCache,
                chunk => chunk.LargeStreamsInfluencingThisChunk.Value.Remove(streamDrainCoordinate));
        }

        /// <summary>
        /// Massive influence is kept in the massive chunk in the same way.
        /// </summary>
        public bool AddMassiveStreamInfluence((int x, int z) chunkCoordinate, MassiveChunkMapCoordinate streamDrainCoordinate)
        {
            return MutateStreamInfluence(chunkCoordinate, massiveStreamInfluenceLocks, massiveChunkMemoryCache,
                chunk => chunk.MassiveStreamsInfluencingThisChunk.Value.TryAdd(streamDrainCoordinate));
        }

        public bool RemoveMassiveStreamInfluence((int x, int z) chunkCoordinate, MassiveChunkMapCoordinate streamDrainCoordinate)
        {
            return MutateStreamInfluence(chunkCoordinate, massiveStreamInfluenceLocks, massiveChunkMemoryCache,
                chunk => chunk.MassiveStreamsInfluencingThisChunk.Value.Remove(streamDrainCoordinate));
        }

        /// <summary>
        /// Pins the chunk, applies the change and, when it changed anything, persists the chunk
        /// and puts it back into the cache.
        /// </summary>
        private bool MutateStreamInfluence<TChunk>(
            (int x, int z) chunkCoordinate,
            ConcurrentDictionary<(int x, int z), object> streamInfluenceLocks,
            ChunkMemoryCache<TChunk>? chunkCache,
            Func<TChunk, bool> changeInfluences)
            where TChunk : WatershedChunk
        {
            // After Dispose there is nothing to change.
            if (chunkCache == null)
            {
                return false;
            }

            object influenceLock = streamInfluenceLocks.GetOrAdd(chunkCoordinate, _ => new object());
            lock (influenceLock)
            {
                // Pinning stops the chunk from being written out and dropped in the middle of the
                // change. If it cannot be pinned, nothing changes and false is returned.
                if (!chunkCache.PinResident(chunkCoordinate))
                {
                    return false;
                }

                try
                {
                    TChunk? chunk = chunkCache.GetOrLoad(chunkCoordinate);
                    // A missing chunk, or a change that reports false, leaves the chunk unsaved; a
                    // duplicate add or an absent remove therefore costs no write.
                    if (chunk == null || !changeInfluences(chunk))
                    {
                        return false;
                    }
                    // Persist runs before Put, so the stored copy already has the change when the
                    // chunk is put back. The finally block unpins even when the change or the
                    // write throws.
                    chunkCache.Persist(chunkCoordinate, chunk);
                    chunkCache.Put(chunkCoordinate, chunk);
                    return true;
                }
                finally
                {
                    chunkCache.Unpin(chunkCoordinate);
                }
            }
        }

        /// <summary>
        /// Empties all three stream map caches and the whole stream map database, plus the two
        /// stream-influence LRUs. Stream influence rows on disk are kept, so the next
        /// GetSmallStreamInfluence reloads them.
        /// </summary>
        public void ClearStreamMapCache()
        {
            streamMapCache?.ClearCache();
            largeStreamMapCache?.ClearCache();
            massiveStreamMapCache?.ClearCache();
            streamMapDatabase?.ClearAll();
            smallStreamInfluenceCache?.Clear();
            largeStreamInfluenceCache?.Clear();
            api.Logger.Notification("WatershedsMod: Stream map caches and streammap db cleared");
        }

        /// <summary>
        /// Clears every per-scale LRU in a ScaleIndexed set; null entries are skipped.
        /// </summary>
        private static void ClearScaleIndexed<TKey, TValue>(ScaleIndexed<BoundedLruDictionary<TKey, TValue>> caches)
            where TKey : IEquatable<TKey>
        {
            foreach (BoundedLruDictionary<TKey, TValue> cache in caches.All)
            {
                cache?.Clear();
            }
        }

        /// <summary>
        /// Teardown order: events are unhooked first, so no tick or unload handler runs during
        /// teardown. Chunk sizes are saved while the caches can still report them, and the monitors
        /// stop before the caches they walk are cleared. Listener ids are reset to 0, so a second
        /// call skips the unregister calls.
        /// </summary>
        public void Dispose()
        {
            if (api?.Event != null)
            {
                api.Event.ChunkColumnUnloaded -= OnChunkColumnUnloaded;
                if (chunkCacheJanitorListenerId != 0)
                {
                    api.Event.UnregisterGameTickListener(chunkCacheJanitorListenerId);
                    chunkCacheJanitorListenerId = 0;
                }
                if (cacheThrashListenerId != 0)
                {
                    api.Event.UnregisterGameTickListener(cacheThrashListenerId);
                    cacheThrashListenerId = 0;
                }
            }

            StoreMeasuredChunkSizes();

            managedHeapPressureMonitor?.Dispose();
            wavefrontRetirementMonitor?.Dispose();
            wavefrontRetirementMonitor = null;

            // The chunk tiers are cleared before chunkDatabase is disposed below.
            smallChunkMemoryCache?.Clear();
            largeChunkMemoryCache?.Clear();
            massiveChunkMemoryCache?.Clear();

            ClearScaleIndexed(chunkTypeCache);
            ClearScaleIndexed(chunkNeighbourCache);
            ClearScaleIndexed(drainAreaLargeEnoughChunkCache);
            ClearScaleIndexed(isStreamPossibleChunkCache);
            ClearScaleIndexed(reachableApronCache);
            ClearScaleIndexed(streamDrainInfoCache);

            smallStreamInfluenceCache?.Clear();
            largeStreamInfluenceCache?.Clear();

            streamMapCache?.Dispose();
            largeStreamMapCache?.Dispose();
            massiveStreamMapCache?.Dispose();

            smallStreamInfluenceLocks?.Clear();
            largeStreamInfluenceLocks?.Clear();
            massiveStreamInfluenceLocks?.Clear();

            // The databases are closed only after every cache that uses them has been cleared or
            // disposed.
            chunkDatabase?.Dispose();
            streamMapDatabase?.Dispose();

            // With the fields nulled, the ?.-guarded accessors return null or do nothing
            // afterwards.
            smallChunkMemoryCache = null;
            largeChunkMemoryCache = null;
            massiveChunkMemoryCache = null;
            smallStreamInfluenceCache = null;
            largeStreamInfluenceCache = null;
            streamMapCache = null;
            largeStreamMapCache = null;
            massiveStreamMapCache = null;
            chunkDatabase = null;
            streamInfluenceDatabase = null;
            streamMapDatabase = null;
        }
    }
}
