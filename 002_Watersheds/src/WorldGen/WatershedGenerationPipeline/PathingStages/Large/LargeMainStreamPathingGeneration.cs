/*
 * Traces large-scale main streams from three kinds of drain: plain drains, river drains flagged
 * RIVER_DRAIN, and stream drains that branch from a coarser parent stream. Each call runs one
 * iteration. Iteration 0 seeds a StreamSystem with the drain section, and later iterations call
 * the base PathMainStream until a length limit set by the drain kind is reached. River drains are
 * filtered by river width and a length budget, stream drains by the child length their parent
 * allows, and plain drains by drain-area size. Storage lookups never generate chunks, and pathing
 * requires the large water-flow stage.
 */
using System;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Large;

public class LargeMainStreamPathingGeneration : MainStreamPathingStage<LargeChunkMapCoordinate, LargeWatershedChunk,
    MainStreamPathingData<LargeChunkMapCoordinate>,
    StreamSystem<LargeChunkMapCoordinate>,
    StreamChunkSection<LargeChunkMapCoordinate>>
{
    public bool IterateStreamStartingOnThisChunk(int x, int z, int targetIterationIndex,
        LargeWatershedChunk watershedChunk)
    {
        // The raw type is read before the cross-scale lookup, so a river drain keeps its river
        // rules even if its effective type is STREAM_DRAIN.
        bool wasMassiveType = watershedChunk.Type == ChunkType.RIVER_DRAIN;
        var effectiveType = CrossScaleStreamDrains.GetEffectiveType(
            watershedChunk.Type, x, z, ChunkScale.Large, watershedGeneration.chunkStorage);
        bool isStreamDrain = effectiveType == ChunkType.STREAM_DRAIN;
        if (!effectiveType.IsDrainType()) return true;
        var drainCoordinate = new LargeChunkMapCoordinate(x, z);

        if (IsDrainTooCloseToWorldBorder(x, z))
        {
            return true;
        }

        // A stale or repeated iteration at or below the recorded index does nothing. Null pathing
        // data lets the call go on.
        if (watershedChunk.LargeMainStreamPathingData?.CurrentPathingIterationIndex >= targetIterationIndex) return true;

        if (wasMassiveType)
        {
            // River width is sampled at the chunk coordinates doubled. Narrow rivers or a length
            // budget under 2 start no stream.
            float drainWidth = RiversCompatibility.GetRiverWidthAtChunk(x * 2, z * 2);
            if (drainWidth < WatershedsConfigAccess.MIN_RIVER_WIDTH_FOR_STREAM_DRAIN) return true;
            int lengthBudget = RiversCompatibility.MaxStreamLengthForRiverDrainLargeChunk(x, z);
            if (lengthBudget < 2) return true;
        }
        StreamDrainInfo streamDrainInfo = default;
        if (isStreamDrain)
        {
            var info = CrossScaleStreamDrains.GetStreamDrainInfo(x, z, ChunkScale.Large, watershedGeneration.chunkStorage);
            // A stream drain without parent info, or with a child budget under 2, starts no
            // stream.
            if (!info.HasValue) return true;
            streamDrainInfo = info.Value;
            int childBudget = CrossScaleStreamDrains.MaxChildStreamLength(in streamDrainInfo, ChunkScale.Large);
            if (childBudget < 2) return true;
        }

        // Only plain drains must pass the drain-area test. River and stream drains skip it and
        // instead get pathing data created here if it is missing.
        if (!wasMassiveType && !isStreamDrain)
        {
            if (!GetOrCacheDrainAreaLargeEnough(drainCoordinate)) return true;
        }
        else if (watershedChunk.LargeMainStreamPathingData == null)
        {
            var data = CreatePathingData();
            SetPathingData(watershedChunk, data);
        }

        if (targetIterationIndex == 0)
        {
            if (watershedChunk.LargeMainStreamPathingData.CurrentPathingIterationIndex == -1)
            {
                // STREAM_DRAIN drains use zero flow; other drains use their
                // water flow when it is available.
                double flow = 0;
                // A drain without water-flow data keeps flow 0.
                if (!isStreamDrain && watershedChunk.WaterFlowData != null)
                    flow = watershedChunk.WaterFlowData.CurrentLastFlowStage.Magnitude;
                var drainSection = new StreamChunkSection<LargeChunkMapCoordinate>(drainCoordinate,
                    watershedChunk.SlopeSampleData?.HeightRange ?? 0, flow);
                // A stream drain's system records its parent scale and parent drain as its
                // ParentConnection. Other drains have none.
                watershedChunk.LargeMainStreamPathingData.DrainChunkStream =
                    new StreamSystem<LargeChunkMapCoordinate>(drainSection)
                    {
                        ParentConnection = isStreamDrain
                            ? new ParentStreamConnection(streamDrainInfo.ParentScale, streamDrainInfo.ParentDrain)
                            : null
                    };
                watershedChunk.LargeMainStreamPathingData.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);
            }

            watershedChunk.LargeMainStreamPathingData.CurrentPathingIterationIndex = 0;
            return true;
        }

        var streamSystem = watershedChunk.LargeMainStreamPathingData.DrainChunkStream;

        // Only the chunk whose stream drains at this coordinate advances it, and a stream never
        // seeded at iteration 0 is skipped.
        if (streamSystem == null || streamSystem.DrainCoordinate.X != x ||
            streamSystem.DrainCoordinate.Z != z)
        {
            return true;
        }

        // The length limit follows the drain kind: the river budget, the parent's child budget, or
        // the configured maximum. Iterations beyond it return without moving the index.
        int maxLength;
        if (wasMassiveType)
            maxLength = RiversCompatibility.MaxStreamLengthForRiverDrainLargeChunk(x, z);
        else if (isStreamDrain)
            maxLength = CrossScaleStreamDrains.MaxChildStreamLength(in streamDrainInfo, ChunkScale.Large);
        else
            maxLength = WatershedsConfigAccess.MAX_STREAM_LENGTH;
        if (targetIterationIndex > maxLength) return true;

        PathMainStream(watershedChunk.LargeMainStreamPathingData, targetIterationIndex);
        watershedChunk.LargeMainStreamPathingData.CurrentPathingIterationIndex = targetIterationIndex;
        return true;
    }

    /// <summary>
    /// The same border rule as at massive scale, with 64 large chunks per region. For example,
    /// MAX_STREAM_LENGTH 20 gives margin 30, so a map 1,024,000 wide has maxX 16000 and x must lie
    /// from 31 to 15969.
    /// </summary>
    private bool IsDrainTooCloseToWorldBorder(int x, int z)
    {
        int margin = WatershedsConfigAccess.MAX_STREAM_LENGTH * 3 / 2;
        int largeChunksPerRegion = 64;
        int borderMargin = margin;
        int maxX = watershedGeneration.api.WorldManager.MapSizeX / largeChunksPerRegion;
        int maxZ = watershedGeneration.api.WorldManager.MapSizeZ / largeChunksPerRegion;
        return x <= borderMargin || x >= maxX - borderMargin ||
               z <= borderMargin || z >= maxZ - borderMargin;
    }

    /// <summary>
    /// Only looks the chunk up in storage. A missing chunk is reported as Failure, never generated.
    /// </summary>
    protected override (FindOrGenerateChunkResult, LargeWatershedChunk) FindOrGenerateChunk(
        WatershedGeneration gen, GenerationStage stage, LargeChunkMapCoordinate coordinate, Stopwatch sw)
    {
        var chunk = gen.chunkStorage.GetLarge((coordinate.X, coordinate.Z));
        return (chunk == null ? FindOrGenerateChunkResult.Failure : FindOrGenerateChunkResult.Found, chunk);
    }

    protected override ChunkScale GetChunkScale() => ChunkScale.Large;

    protected override MainStreamPathingData<LargeChunkMapCoordinate> GetPathingData(LargeWatershedChunk chunk) => chunk.LargeMainStreamPathingData;

    protected override MainStreamPathingData<LargeChunkMapCoordinate> CreatePathingData() => new MainStreamPathingData<LargeChunkMapCoordinate>();

    protected override void SetPathingData(LargeWatershedChunk chunk, MainStreamPathingData<LargeChunkMapCoordinate> data)
    {
        SetOnceWithLockHelper.TrySetOnce(chunk, ref chunk.largeMainStreamPathingData, data);
    }

    protected override LargeChunkMapCoordinate GetChunkCoordinate(LargeWatershedChunk chunk) => chunk.Coordinate;

    protected override StreamSystem<LargeChunkMapCoordinate> GetStreamSystem(MainStreamPathingData<LargeChunkMapCoordinate> data) => data.DrainChunkStream;

    protected override LargeChunkMapCoordinate GetTopOfMainStream(StreamSystem<LargeChunkMapCoordinate> streamSystem) => streamSystem.TopOfMainStreamCoordinate;

    protected override LargeChunkMapCoordinate GetDrainCoordinate(StreamSystem<LargeChunkMapCoordinate> streamSystem) => streamSystem.DrainCoordinate;

    protected override bool MainStreamContains(StreamSystem<LargeChunkMapCoordinate> streamSystem, LargeChunkMapCoordinate coordinate) =>
        streamSystem.MainStreamChunkCoordinatesContainer.Contains(coordinate);

    protected override ParentStreamConnection GetParentConnection(StreamSystem<LargeChunkMapCoordinate> streamSystem) => streamSystem.ParentConnection;

    protected override StreamChunkSection<LargeChunkMapCoordinate> CreateStreamSection(LargeChunkMapCoordinate coordinate, float heightRange, double flow) => new StreamChunkSection<LargeChunkMapCoordinate>(coordinate, heightRange, flow);

    protected override bool AddMainStreamChunkCoordinate(StreamSystem<LargeChunkMapCoordinate> streamSystem, StreamChunkSection<LargeChunkMapCoordinate> section) => streamSystem.AddMainStreamChunkCoord(section);

    protected override bool TryAddStream(MainStreamPathingData<LargeChunkMapCoordinate> data, int iteration, LargeChunkMapCoordinate drainCoordinate) => data.TryAddStream(iteration, drainCoordinate);

    protected override bool TryAddToFinalPath(MainStreamPathingData<LargeChunkMapCoordinate> data, LargeChunkMapCoordinate drainCoordinate) => data.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);

    /// <summary>
    /// Pathing waits for the large water-flow stage, while candidate height data comes from the
    /// large slope sample stage.
    /// </summary>
    protected override GenerationStage GetPathingPrerequisiteStage() => GenerationStage.LargeWaterFlow;
    protected override GenerationStage GetSlopeSampleStage() => GenerationStage.LargeSlopeSample;
    public override string GetStreamPathingKeyPrefix() => "LargeStreamPathing_";
    protected override string GetStreamPathingDataInitKeyPrefix() => "LargeStreamPathingDataInit";

    protected override void SetIsDrainAreaLargeEnough(MainStreamPathingData<LargeChunkMapCoordinate> data, bool value)
    {
        data.IsDrainAreaLargeEnoughForStream = value;
    }
}
