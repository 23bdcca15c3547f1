/*
 * Represents one chunk at the Massive scale. The constructor types the chunk as HIGHLAND_DRAIN or
 * LAND from the sampled slope height, records that type in the storage's cross-scale type cache
 * and attaches the storage. The overrides send cache updates and database writes to the Massive
 * routines of WatershedChunkStorage. Later pipeline stages fill the pathing data, the
 * influencing-stream container and the inheritable sample data, and protobuf-net serializes all of
 * them together with the base-class fields.
 */
using ProtoBuf;
using System;
using Watersheds.Config;
using Watersheds.Profiling;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.WatershedChunks
{
    [ProtoContract]
    public class MassiveWatershedChunk : WatershedChunk
    {
        // --- Existing ---
        [ProtoMember(22)]
        public MassiveChunkMapCoordinate Coordinate { get; init; }

        [ProtoMember(23)]
        public ChunkType Type { get; init; }

        [ProtoMember(24)]
        public bool IsOceanDrain { get; init; }

        // --- Final stages ---
        [ProtoMember(25)]
        public MainStreamPathingData<MassiveChunkMapCoordinate>? massiveMainStreamPathingData;

        /// <summary>
        /// The attribute sits on the property's backing field, so protobuf-net can fill this
        /// getter-only container on load; newly constructed chunks start with an empty one.
        /// </summary>
        [field: ProtoMember(26)]
        public StreamsDrainCoordinatesContainer<MassiveChunkMapCoordinate> MassiveStreamsInfluencingThisChunk { get; } = new();

        public MainStreamPathingData<MassiveChunkMapCoordinate>? MassiveMainStreamPathingData
        {
            get => massiveMainStreamPathingData;
            set => this.SetOnce(ref massiveMainStreamPathingData, value);
        }

        [ProtoMember(27)]
        public InheritableSampleData InheritableSampleData { get; set; }

        /// <summary>
        /// Map X/Z becomes the base class's (x, y) pair, and that pair is the key used for the
        /// cache and database routing below.
        /// </summary>
        public override (int x, int y) GetCoordinate() => (Coordinate.X, Coordinate.Z);

        public override int GetChunkSize() => 128;

        public override ChunkScale GetScale() => ChunkScale.Massive;

        public override ChunkType GetChunkType() => Type;

        // ---------------------------------------------------------------
        // Storage routing
        // ---------------------------------------------------------------

        protected override void UpdateInStorageCache(WatershedChunkStorage storage, (int x, int y) coordinate)
            => storage.UpdateMassiveChunkInCache(coordinate, this);

        protected override void PersistToDatabase(WatershedChunkStorage storage, (int x, int y) coordinate)
            => storage.SetMassiveChunkToDB(coordinate, this);

        /// <summary>
        /// True for any of the four drain types, but the constructor itself only ever assigns
        /// HIGHLAND_DRAIN among them.
        /// </summary>
        public bool IsDrain() => Type.IsDrainType();

        // ---------------------------------------------------------------
        // Constructors
        // ---------------------------------------------------------------

        public MassiveWatershedChunk(
            MassiveChunkMapCoordinate chunkCoordinate,
            WatershedGeneration watershedGeneration,
            SlopeSampleData slopeSampleData,
            bool isOceanDrain)
        {
            // Both constructors set the same Version; when protobuf-net loads a chunk, a stored
            // field 1 value replaces it.
            Version = 11;
            Coordinate = chunkCoordinate;
            SlopeSampleData = slopeSampleData;
            // IsOceanDrain is kept exactly as passed in and is not derived from the height here.
            IsOceanDrain = isOceanDrain;

            int height = slopeSampleData.SlopeSampleFlowStage.Slope.Height;
            // A chunk is a drain only when its height is strictly below the threshold. For
            // example, with sea level 110 and sensitivity 4, height 105 gives HIGHLAND_DRAIN while
            // height 106 gives LAND.
            bool isDrain = height < WatershedsMod.SeaLevel - WatershedsConfigAccess.DRAIN_CHUNK_DETECTION_SENSITIVITY;
            Type = isDrain ? ChunkType.HIGHLAND_DRAIN : ChunkType.LAND;

            // Register type in the cross-scale type cache so motif updates
            // (which promote the type to a blocking type before publishing)
            // are visible to child Small chunks. Without this, `IsNearLake`
            // and `IsNearBlockage` read a stale `DRAIN` for any Massive
            // chunk that became LAKE/HIGHLAND_LAKE/RIVER/HIGHLAND_RIVER via
            // motif, and Small neighbours misclassify as LAND-adjacent.
            watershedGeneration.chunkStorage.SetCachedChunkType(
                (chunkCoordinate.X, chunkCoordinate.Z),
                Type,
                ChunkScale.Massive);

            SetWatershedChunkStorage(watershedGeneration.chunkStorage);
        }

        // Parameterless constructor used ONLY by ProtoBuf deserialization.
        // Callers outside the assembly must use the public parameterized
        // ctor above, which enforces the generation pipeline's required inputs.
        internal MassiveWatershedChunk()
        {
            Version = 11;
        }
    }
}
