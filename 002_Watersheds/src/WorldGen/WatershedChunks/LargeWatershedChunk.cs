/*
 * Large-scale watershed chunk, serialised by protobuf-net with fixed member numbers. It holds its
 * coordinate, its drain or land type, its main-stream pathing data, the drains whose streams
 * influence it, and samples to pass down to small chunks. The constructor fixes the type once:
 * RIVER_DRAIN when the Rivers compatibility layer knows the chunk, otherwise LARGE_DRAIN when the
 * sampled height lies below sea level minus the detection sensitivity, otherwise LAND. That type
 * is also written to the storage's chunk-type cache. The four contained small chunks are loaded
 * lazily at the SmallSlopeSample stage and kept for later calls.
 */
using System;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using ProtoBuf;
using Watersheds.Patches;


namespace Watersheds.WorldGen.WatershedChunks;

[ProtoContract]
public class LargeWatershedChunk : WatershedChunk
{
    /// <summary>
    /// The property is getter-only, so the ProtoMember attribute is placed on its backing field.
    /// This lets protobuf-net fill the container in place.
    /// </summary>
    [field: ProtoMember(25)] public Storage.ProtoBufContainers.StreamsDrainCoordinatesContainer<LargeChunkMapCoordinate> LargeStreamsInfluencingThisChunk { get; } = new();

    /// <summary>
    /// Not serialised, so it is rebuilt on the first GetContainedSmallChunks call after loading.
    /// </summary>
    [ProtoIgnore]
    private SmallWatershedChunk[]? _containedSmallChunks;


    [ProtoMember(22)]
    public LargeChunkMapCoordinate Coordinate { get; init; }
    [ProtoMember(23)]
    public ChunkType Type { get; init; }

    /// <summary>
    /// The field itself is serialised, while assignments through the property go through
    /// SetOnceWithLockHelper.SetOnce.
    /// </summary>
    [ProtoMember(24)]
    public WatershedGenerationPipeline.MainStreamPathingData<LargeChunkMapCoordinate>? largeMainStreamPathingData;
    public WatershedGenerationPipeline.MainStreamPathingData<LargeChunkMapCoordinate>? LargeMainStreamPathingData
    {
        get => largeMainStreamPathingData;
        set => WatershedGenerationPipeline.SetOnceWithLockHelper.SetOnce(this, ref largeMainStreamPathingData, value);
    }

    /// <summary>
    /// Sample data that gets passed down from parent chunks (large -> small hierarchy).
    /// Contains existing flow channel samples from ancestors that should be distributed to derivatives.
    /// </summary>
    [ProtoMember(26)]
    public WatershedGenerationPipeline.InheritableSampleData? InheritableSampleData { get; set; }

    public override (int x, int y) GetCoordinate() => (Coordinate.X, Coordinate.Z);
    public override int GetChunkSize() => 64;
    public override ChunkScale GetScale() => ChunkScale.Large;
    public override ChunkType GetChunkType() => Type;


    /// <summary>
    /// Storage keys chunks by scale, so a large chunk routes to the large-chunk cache and database
    /// methods.
    /// </summary>
    protected override void UpdateInStorageCache(WatershedChunkStorage storage, (int, int) coordinate) => storage.UpdateLargeChunkInCache(coordinate, this);

    protected override void PersistToDatabase(WatershedChunkStorage storage, (int, int) coordinate) => storage.SetLargeChunkToDB(coordinate, this);


    /// <summary>
    /// Gets the 4 small chunks contained within this large chunk.
    /// Ensures each contained chunk has reached the small slope sample stage, and throws if one cannot be loaded.
    /// </summary>
    /// <param name="watershedGeneration">The watershed generation context used for loading the contained chunks</param>
    /// <returns>Array of 4 contained small chunks</returns>
    public SmallWatershedChunk[]? GetContainedSmallChunks(WatershedGeneration watershedGeneration)
    {
        if (_containedSmallChunks == null)
        {
            // The array keeps the order returned by Coordinate.GetContainedSmallChunks. Each chunk
            // is brought to at least SmallSlopeSample before it is stored.
            var smallChunkCoords = Coordinate.GetContainedSmallChunks();
            var containedSmallChunks = new SmallWatershedChunk[4];
            for (int i = 0; i < 4; i++)
            {
                var smallCoord = smallChunkCoords[i];
                var containedSmall = watershedGeneration.EnsureSmallChunkAtStage(
                    smallCoord.X,
                    smallCoord.Z,
                    GenerationStage.SmallSlopeSample);

                if (containedSmall == null)
                {
                    // A null from EnsureSmallChunkAtStage is treated as out of bounds and stops
                    // loading with an exception.
                    throw new Exception($"Failed to load small chunk {smallCoord} for large chunk {Coordinate}. Chunk is null (out of bounds).");
                }

                containedSmallChunks[i] = containedSmall;
            }
            _containedSmallChunks = containedSmallChunks;
        }

        return _containedSmallChunks;
    }

    public bool IsDrain() => Type.IsDrainType();

    public LargeWatershedChunk(LargeChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration, SlopeSampleData slopeSampleData)
    {
        Version = 11;
        Coordinate = chunkCoordinate;
        SlopeSampleData = slopeSampleData;
        // The river check is made only when the Rivers mod is loaded, and it takes precedence over
        // height detection.
        if(WatershedsMod.IsRiversLoaded && RiversCompatibility.IsKnownRiverLargeChunk(chunkCoordinate.X, chunkCoordinate.Z))
        {
            Type = ChunkType.RIVER_DRAIN;
        }
        else
        {
            var height = slopeSampleData.SlopeSampleFlowStage.Slope.Height;
            // Strictly below the threshold counts as a drain. For example, with SeaLevel 110 and
            // sensitivity 5, a height of 104 is LARGE_DRAIN while 105 is LAND.
            var isDetectedAsDrain = height < (WatershedsMod.SeaLevel - Config.WatershedsConfigAccess.DRAIN_CHUNK_DETECTION_SENSITIVITY);
            Type = isDetectedAsDrain ? ChunkType.LARGE_DRAIN : ChunkType.LAND;
        }
    

        // The type is cached under the large scale so other code can read it without loading the
        // chunk. The storage reference is then attached so cache and database updates can be
        // routed to it.
        watershedGeneration.chunkStorage.SetCachedChunkType(chunkCoordinate.AsTuple(), Type, ChunkScale.Large);
        SetWatershedChunkStorage(watershedGeneration.chunkStorage);
    }

    // Parameterless constructor for Protobuf deserialization
    internal LargeWatershedChunk()
    {
        Version = 11; // Default version for newly created chunks
    }
}//end class
