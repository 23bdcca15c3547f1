/*
 * Factory helpers that build the saved stage records through object initializers, so every
 * required member is filled at creation. Arrays passed in are stored as given, not copied.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline;

public static class ImmutableUnitCreator
{
    public static SlopeSampleData CreateSlopeSampleData(
        MapCoordinate lowestSampledPoint,
        FlowStage slopeSampleFlowStage,
        bool isTerrainTooRough,
        int heightRange,
        int[] sampleHeights,
        MapCoordinate[] sampleWorldCoordinates) => new()
    {
        LowestSampledPointOnChunk = lowestSampledPoint,
        SlopeSampleFlowStage = slopeSampleFlowStage,
        IsTerrainTooRoughForStreams = isTerrainTooRough,
        HeightRange = heightRange,
        SampleHeights = sampleHeights,
        SampleWorldCoordinates = sampleWorldCoordinates
    };
    
    public static DrainPressureData CreateDrainPressureData(
        FlowStage drainPressureFlowStage,
        DrainPressureStages.ClosestDrainChunk? closestDrainChunk,
        int chunkDistanceSearched) => new()
    {
        DrainchunkPressureFlowStage = drainPressureFlowStage,
        ClosestDrainChunk = closestDrainChunk,
        ChunkDistanceSearchedForNearbyDrain = chunkDistanceSearched
    };
    
    /// <summary>
    /// The record starts with no flow stages, so FlowStageCount is 0 and CurrentLastFlowStage is
    /// null until the first AddFlowStage.
    /// </summary>
    public static WaterFlowData CreateWaterFlowData() => new(true);
}
