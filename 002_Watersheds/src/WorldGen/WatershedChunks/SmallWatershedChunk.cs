/*
 * Represents one chunk at the Small scale, typed once at construction as RIVER_DRAIN, DRAIN or
 * LAND and registered in the storage's cross-scale type cache under ChunkScale.Small. It keeps its
 * own main-stream pathing data. Its overrides send cache updates and database writes to the Small
 * routines of WatershedChunkStorage.
 */
using ProtoBuf;
using System;
using Watersheds.Config;
using Watersheds.Profiling;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedChunks
{
    [ProtoContract]
    public class SmallWatershedChunk : WatershedChunk
    {
        // --- Existing ---
        [ProtoMember(20)]
        public SmallChunkMapCoordinate Coordinate { get; init; }

        [ProtoMember(21)]
        public ChunkType Type { get; init; }

        [ProtoMember(22)]
        public MainStreamPathingData<SmallChunkMapCoordinate>? mainStreamPathingData;

        public MainStreamPathingData<SmallChunkMapCoordinate>? MainStreamPathingData
        {
            get => mainStreamPathingData;
            set => this.SetOnce(ref mainStreamPathingData, value);
        }

        public override (int x, int y) GetCoordinate() => (Coordinate.X, Coordinate.Z);

        public override int GetChunkSize() => 32;

        public override ChunkScale GetScale() => ChunkScale.Small;

        public override ChunkType GetChunkType() => Type;

        // ---------------------------------------------------------------
        // Storage routing
        // ---------------------------------------------------------------

        protected override void UpdateInStorageCache(WatershedChunkStorage storage, (int x, int y) coordinate)
            => storage.UpdateSmallChunkInCache(coordinate, this);

        protected override void PersistToDatabase(WatershedChunkStorage storage, (int x, int y) coordinate)
            => storage.SetSmallChunkToDB(coordinate, this);

        public SmallWatershedChunk(
            SmallChunkMapCoordinate chunkCoordinate,
            WatershedGenerationPipeline.SlopeSampleStages.Slope chunkSlope,
            WatershedGeneration watershedGeneration,
            SlopeSampleData slopeSampleData)
        {
            Version = 11;
            Coordinate = chunkCoordinate;

            // Checks run in priority order: a known river chunk becomes RIVER_DRAIN regardless of
            // height. Because of the short-circuit, IsKnownRiverChunk is only called when
            // WatershedsMod.IsRiversLoaded is true.
            if (WatershedsMod.IsRiversLoaded && Patches.RiversCompatibility.IsKnownRiverChunk(chunkCoordinate.X, chunkCoordinate.Z))
            {
                Type = ChunkType.RIVER_DRAIN;
            }
            else if (chunkSlope.Height < WatershedsMod.SeaLevel - WatershedsConfigAccess.DRAIN_CHUNK_DETECTION_SENSITIVITY)
            {
                // The height tested comes from the chunkSlope argument, not from slopeSampleData;
                // a height strictly below sea level minus the sensitivity gives DRAIN, anything
                // else gives LAND.
                Type = ChunkType.DRAIN;
            }
            else
            {
                Type = ChunkType.LAND;
            }

            // Register type in the cross-scale type cache so motif updates
            // (which promote the type to a blocking type before publishing)
            // are visible across scales.
            watershedGeneration.chunkStorage.SetCachedChunkType(
                (chunkCoordinate.X, chunkCoordinate.Z),
                Type,
                ChunkScale.Small);

            // SlopeSampleData is stored after the type is fixed and plays no part in choosing it;
            // attaching storage lets StreamsInfluencingThisChunk load lazily.
            SlopeSampleData = slopeSampleData;
            SetWatershedChunkStorage(watershedGeneration.chunkStorage);
        }

        // Parameterless constructor used ONLY by ProtoBuf deserialization. See
        // MassiveWatershedChunk's internal ctor.
        internal SmallWatershedChunk()
        {
            // Storage is not attached here, so a loaded chunk needs SetWatershedChunkStorage
            // before its lazy lookups can reach storage.
            Version = 11;
        }
    }
}
