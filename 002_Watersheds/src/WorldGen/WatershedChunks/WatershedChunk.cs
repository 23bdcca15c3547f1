/*
 * Holds the state that every watershed chunk shares: persisted per-stage outputs, a completed
 * work-unit counter and a transient claim slot, with both ints read and written only through
 * Interlocked or Volatile. A worker claims a chunk for a work unit with TryClaimWorkUnit and runs
 * that unit. It then calls PublishCompletion, which refreshes the storage cache and writes to the
 * database only when the unit moves the chunk into a different GenerationStage. ReleaseWorkUnit
 * frees the claim for peers. Subclasses supply the coordinate, scale, type and storage calls, and
 * protobuf-net rebuilds the right subclass from the ProtoInclude tags.
 */
using ProtoBuf;
using System.Collections.Concurrent;
using System.Threading;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
namespace Watersheds.WorldGen.WatershedChunks
{
    /// <summary>
    /// Stored chunks record their subtype by tags 100–102, so these tags must stay stable and must
    /// not clash with any member tag of this class.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(SmallWatershedChunk))]
    [ProtoInclude(101, typeof(LargeWatershedChunk))]
    [ProtoInclude(102, typeof(MassiveWatershedChunk))]
    public abstract class WatershedChunk : LockAble<WatershedChunk>
    {
        // --- Persisted state ---

        [ProtoMember(1)]
        public int Version { get; set; }

        /// <summary>
        /// Backing field for CompletedWorkUnit — serialized as the int field number 13.
        /// Using the int directly (instead of an enum) lets us use fine-grained
        /// work unit numbers (WorkUnitDefinitions.WorkUnit.*) for resume, while
        /// preserving forward/backward serialization compatibility with the
        /// original GenerationStageGroups enum.
        /// </summary>
        [ProtoMember(13, IsRequired = true)]
        private int _completedWorkUnitInt = -1;

        /// <summary>
        /// Work-claim field for the wave-front parallel scheduler. Owning worker
        /// stamps a work unit number here (-1 = unclaimed) to prevent duplicate
        /// work. Not serialized — at load time all chunks are set back to -1
        /// because a resumed session has no in-flight workers.
        /// </summary>
        private int _inProgressWorkUnit = -1;

        /// <summary>
        /// Recomputed from CompletedWorkUnit on every read, so it follows each publish without
        /// extra state. A completed unit of 0 still round-trips because field 13 is marked
        /// IsRequired; otherwise protobuf-net skips the zero, and a load would leave the -1
        /// initializer in place.
        /// </summary>
        public GenerationStage LastCompletedStageGroup
            => WorkUnitDefinitions.GetStageForWorkUnit(CompletedWorkUnit);

        [ProtoMember(5)]
        public SlopeSampleData? SlopeSampleData { get; internal set; }

        [ProtoMember(6)]
        public DrainPressureData? DrainPressureData { get; internal set; }

        [ProtoMember(7)]
        public WaterFlowData? WaterFlowData { get; internal set; }

        [ProtoMember(9)]
        public FinalPreparationData? _finalPreparationData;

        public FinalPreparationData? FinalPreparationData
        {
            get => _finalPreparationData;
            set => this.SetOnce(ref _finalPreparationData, value);
        }

        // --- Scale-specific helpers ---

        private WatershedChunkStorage? _watershedChunkStorage;

        /// <summary>
        /// Never returns null despite the nullable type, because either storage or the fallback
        /// supplies a container.
        /// </summary>
        public StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>? StreamsInfluencingThisChunk
        {
            get
            {
                // Use local variable for thread safety
                var comp = _streamsInfluencingThisChunk;
                // The field is read once into a local, so the null check and the return see the
                // same value even if another thread assigns it meanwhile. Two racing first reads
                // may both fetch, and the later write wins.
                if (comp == null)
                {
                    if (_watershedChunkStorage != null)
                    {
                        // Asks storage for the container keyed by this chunk's coordinate and
                        // caches whatever comes back.
                        comp = _watershedChunkStorage.GetSmallStreamInfluence(GetCoordinate());
                        _streamsInfluencingThisChunk = comp;
                    }
                    else
                    {
                        // Fallback - create empty container
                        comp = new StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>();
                        // The empty fallback is cached too, so later reads return it even if
                        // storage is attached afterward.
                        _streamsInfluencingThisChunk = comp;
                    }
                }
                return comp;
            }
        }


        // ---------------------------------------------------------------
        // Wave-front scheduling primitives
        //
        // Fine-grained work unit tracking — each chunk records the integer
        // work unit that produced its most recent output. See
        // WorkUnitDefinitions for the named slots.
        // ---------------------------------------------------------------

        /// <summary>
        /// The work unit whose output is the chunk's most recent finalized data.
        /// Use this as the "oldest" neighbor check — the neighbor stage producing
        /// data in this chunk needs to have finished before we can run our pass.
        /// </summary>
        public int CompletedWorkUnit => Interlocked.CompareExchange(ref _completedWorkUnitInt, 0, 0);

        /// <summary>
        /// Atomically claim a specific work unit for this chunk. Returns true if
        /// we won the claim (no other worker had this chunk claimed). The parallel
        /// scheduler uses this to prevent two workers from processing the same
        /// chunk through the same work unit.
        /// </summary>
        public bool TryClaimWorkUnit(int workUnit)
        {
            // Succeeds only when the slot holds -1. For example, if worker A claims unit 7 first,
            // worker B's call sees 7 and returns false until the claim is released.
            return Interlocked.CompareExchange(ref _inProgressWorkUnit, workUnit, -1) == -1;
        }

        /// <summary>
        /// Release the claim for a work unit, leaving the chunk claimable again.
        /// Called when a worker is about to persist a local-only stage slice
        /// (e.g. WaterFlow pass N stored in WorkingDataStore) — the chunk's
        /// completion point is unchanged, but we want peers to be able to pick
        /// it up again since its output has already been flushed.
        /// </summary>
        public void ReleaseWorkUnit(int workUnit)
        {
            // Clears the slot only if it still holds this exact unit, so releasing unit 7 while
            // unit 9 is claimed leaves the claim in place.
            Interlocked.CompareExchange(ref _inProgressWorkUnit, -1, workUnit);
        }

        /// <summary>
        /// Snapshot of the currently-claimed work unit. Used by the W4 per-chunk
        /// pass gate — a worker must verify a chunk's in-progress work unit
        /// matches its own before running a WaterFlow pass, otherwise a peer
        /// spiral could be mid-pass and a double-pass would corrupt output.
        /// </summary>
        public int InProgressWorkUnit => Volatile.Read(ref _inProgressWorkUnit);

        /// <summary>
        /// Publish that this chunk has completed a work unit. Updates the storage
        /// cache so readers pick up the new value. Also persists to the DB when
        /// we cross a BIG stage boundary (e.g. WaterFlow → FinalPreparation) so
        /// a crash mid-generation doesn't lose all the cross-scale work.
        /// </summary>
        public void PublishCompletion(int workUnit, WatershedChunkStorage? storage)
        {
            // Exchange returns the prior value atomically, so the stage comparison below uses
            // exactly the unit this call replaced, even when publishers run concurrently.
            int previousWorkUnit = Interlocked.Exchange(ref _completedWorkUnitInt, workUnit);
            // The coordinate is fetched once and reused for both the cache call and the database
            // call.
            var coord = GetCoordinate();

            // Update the in-memory cache so concurrent readers see the new int.
            // Chunk objects are mutable in the cache; the VALUE in the dictionary
            // is this same reference, so writing to the field above already
            // propagates — but if the caller is about to replace rather than
            // mutate, we want the reference explicitly updated.
            if (storage != null)
                UpdateInStorageCache(storage, coord);

            // DB write at BIG stage boundaries only. We compare the resulting
            // stage of the previous and new work units: when it crosses into a
            // new stage, persist so a crash after that point can't lose the
            // cross-scale aggregations we just produced.
            GenerationStage previousStage = WorkUnitDefinitions.GetStageForWorkUnit(previousWorkUnit);
            GenerationStage newStage = WorkUnitDefinitions.GetStageForWorkUnit(workUnit);
            // For example, a move from a WaterFlow work unit to a FinalPreparation one persists,
            // while two units in the same stage only touch the cache. With null storage neither
            // the cache nor the database is updated, though the counter still advances. The claim
            // slot is not touched here.
            if (previousStage != newStage && storage != null)
                PersistToDatabase(storage, coord);
        }

        /// <summary>
        /// Fast-forward this chunk's completion counter to at least the given
        /// work unit without running intermediate passes. Used by the W4 pass
        /// gate when a neighbor's WaterFlow passes have been pre-skipped — we
        /// can jump straight to the post-WaterFlow work unit instead of
        /// stepping through each pass index one at a time.
        ///
        /// Routes through <see cref="PublishCompletion"/> so the in-memory
        /// cache and the DB are both updated consistently. No-op when the
        /// chunk is already at or past the target.
        /// </summary>
        public void SkipToWorkUnit(int workUnit, WatershedChunkStorage? storage)
        {
            // Only forward moves publish. With the counter at 12, a target of 20 publishes 20
            // through the usual cache and stage-boundary path, while a target of 12 or lower
            // changes nothing.
            int current = CompletedWorkUnit;
            if (workUnit > current)
                PublishCompletion(workUnit, storage);
        }

        /// <summary>
        /// Publish the initial work unit when a chunk is first created: sets the
        /// completion counter and writes the chunk to the storage cache.
        /// </summary>
        public void PublishNewChunk(int workUnit, WatershedChunkStorage storage)
        {
            // Sets the counter and caches the chunk but never writes to the database, so the first
            // persist waits for a later stage crossing in PublishCompletion. Unlike
            // PublishCompletion, this requires storage and makes no stage comparison.
            Interlocked.Exchange(ref _completedWorkUnitInt, workUnit);
            UpdateInStorageCache(storage, GetCoordinate());
        }

        // ---------------------------------------------------------------
        // Scale-specific abstract methods (implemented in SmallWatershedChunk / MassiveWatershedChunk)
        // ---------------------------------------------------------------

        /// <summary>
        /// Update the storage cache with this chunk's updated state.
        /// Small chunks update SmallChunks; Massive chunks update MassiveChunks.
        /// </summary>
        protected abstract void UpdateInStorageCache(WatershedChunkStorage storage, (int x, int y) coordinate);

        /// <summary>
        /// Persist this chunk to the database (BIG stage boundary only).
        /// Small chunks write SmallChunks table; Massive chunks write MassiveChunks table.
        /// </summary>
        protected abstract void PersistToDatabase(WatershedChunkStorage storage, (int x, int y) coordinate);

        // ---------------------------------------------------------------
        // Profiling accessors
        // ---------------------------------------------------------------

        /// <summary>The map coordinate of this chunk (flat x/z integer space).</summary>
        public abstract (int x, int y) GetCoordinate();

        /// <summary>Spatial size of this chunk in world-space chunk units.</summary>
        public abstract int GetChunkSize();

        /// <summary>Scale classification of this chunk (Small, Large, or Massive).</summary>
        public abstract ChunkScale GetScale();

        /// <summary>The terrain type of this chunk (Land, Lake, River, or Drain).</summary>
        public abstract ChunkType GetChunkType();

        // ---------------------------------------------------------------
        // Convenience properties
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns the slope sample flow stage, or null if SlopeSampleData has not yet
        /// been populated (chunk has not yet reached SlopeSampling stage).
        /// </summary>
        public FlowStage? TerrainSampleStage => SlopeSampleData?.SlopeSampleFlowStage;

        // ---------------------------------------------------------------
        // Storage reference
        // ---------------------------------------------------------------

        /// <summary>
        /// Backing field for <see cref="StreamsInfluencingThisChunk"/>. Lazily
        /// populated on first access.
        /// </summary>
        private StreamsDrainCoordinatesContainer<SmallChunkMapCoordinate>? _streamsInfluencingThisChunk;

        /// <summary>
        /// Set the reference to WatershedChunkStorage for lazy loading additional data.
        /// Called by storage when reconstructing chunk from serialized state.
        /// </summary>
        public void SetWatershedChunkStorage(WatershedChunkStorage storage)
        {
            // This reference is not serialized; without it, StreamsInfluencingThisChunk falls back
            // to an empty container.
            _watershedChunkStorage = storage;
        }

        /// <summary>
        /// Returns true if this chunk has a reference to WatershedChunkStorage for lazy loading.
        /// </summary>
        public bool HasWatershedChunkStorageReference()
        {
            return _watershedChunkStorage != null;
        }

        /// <summary>
        /// Timing profile for this chunk across all generation phases.
        /// </summary>
        public WatershedChunkProfile Profile { get; init; } = new();
    }

}
