/*
 * Traces the main stream of each large ocean drain basin at massive scale, one iteration per call,
 * by plugging massive chunks into the shared MainStreamPathingStage base.
 * IterateStreamStartingOnThisChunk filters drains by type, progress, border distance and
 * drain-area size. Iteration 0 seeds a StreamSystem holding only the drain section, and later
 * iterations hand the stored pathing data to the base PathMainStream. The base class drives
 * pathing through the overrides below: candidate scoring by height above sea level, flow validity
 * by a downhill tolerance, and storage lookups that never generate chunks. Iterations for one
 * drain must arrive in ascending order, because each records CurrentPathingIterationIndex and uses
 * the stream built so far.
 */
using System;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Massive;

public class MassiveMainStreamPathingGeneration : MainStreamPathingStage<MassiveChunkMapCoordinate, MassiveWatershedChunk, MainStreamPathingData<MassiveChunkMapCoordinate>, StreamSystem<MassiveChunkMapCoordinate>, StreamChunkSection<MassiveChunkMapCoordinate>>
{
    /// <summary>
    /// Returns true on every path, so skipped or filtered drains never count as failures. Only the
    /// drain chunk itself advances its stream; other chunks return at once.
    /// </summary>
    public bool IterateStreamStartingOnThisChunk(int x, int z, int targetIterationIndex, MassiveWatershedChunk watershedChunk)
    {
        // Only chunks that are drains and also ocean drains start a massive stream.
        if (!watershedChunk.IsDrain() || !watershedChunk.IsOceanDrain) return true;
        // If the pathing data is null, the lifted comparison is false and the call goes on. A
        // repeated or stale work unit at or below the recorded index does nothing.
        if (watershedChunk.MassiveMainStreamPathingData?.CurrentPathingIterationIndex >= targetIterationIndex) return true;

        var drainCoordinate = new MassiveChunkMapCoordinate(x, z);

        if (IsDrainTooCloseToWorldBorder(x, z)) return true;

        if (!GetOrCacheDrainAreaLargeEnough(drainCoordinate)) return true;

        // Iteration 0 only seeds the stream. The check against -1 keeps a rerun from replacing an
        // existing StreamSystem, and the index is then set to 0 either way.
        if (targetIterationIndex == 0)
        {
            if (watershedChunk.MassiveMainStreamPathingData.CurrentPathingIterationIndex == -1)
            {
                // The drain section takes the slope sample's height range, or 0 without slope
                // data, and flow 0, matching GetSectionFlow at this scale.
                var drainSection = new StreamChunkSection<MassiveChunkMapCoordinate>(drainCoordinate, watershedChunk.SlopeSampleData?.HeightRange ?? 0, 0);
                watershedChunk.MassiveMainStreamPathingData.DrainChunkStream = new StreamSystem<MassiveChunkMapCoordinate>(drainSection);
                // The drain itself is the first entry in the potential final main stream path.
                watershedChunk.MassiveMainStreamPathingData.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);
            }
            watershedChunk.MassiveMainStreamPathingData.CurrentPathingIterationIndex = 0;
            return true;
        }

        var streamSystem = watershedChunk.MassiveMainStreamPathingData.DrainChunkStream;
        // Pathing goes on only when this chunk owns a stream whose drain coordinate is this chunk.
        // A missing stream means iteration 0 never seeded it.
        if (streamSystem == null || streamSystem.DrainCoordinate.X != x || streamSystem.DrainCoordinate.Z != z) return true;
        // Iterations past the configured length return without pathing and without moving the
        // index, so the stream stops growing there.
        if (targetIterationIndex > WatershedsConfigAccess.MAX_STREAM_LENGTH) return true;

        PathMainStream(watershedChunk.MassiveMainStreamPathingData, targetIterationIndex);
        watershedChunk.MassiveMainStreamPathingData.CurrentPathingIterationIndex = targetIterationIndex;
        return true;
    }

    /// <summary>
    /// Converts the map size into a count of massive chunks per axis and rejects drains within one
    /// and a half stream lengths of any edge. For example, MAX_STREAM_LENGTH 20 gives margin 30
    /// (20*3/2). A map 1,024,000 wide gives maxX 8000, so only x from 31 to 7969 passes. The
    /// comparisons are inclusive at both ends.
    /// </summary>
    private bool IsDrainTooCloseToWorldBorder(int x, int z)
    {
        int margin = WatershedsConfigAccess.MAX_STREAM_LENGTH * 3 / 2;
        int massiveChunksPerRegion = 8 * 16;
        int borderMargin = margin;
        int maxX = watershedGeneration.api.WorldManager.MapSizeX / massiveChunksPerRegion;
        int maxZ = watershedGeneration.api.WorldManager.MapSizeZ / massiveChunksPerRegion;
        return x <= borderMargin || x >= maxX - borderMargin || z <= borderMargin || z >= maxZ - borderMargin;
    }

    protected override bool HasScoreData(MassiveWatershedChunk chunk) => chunk?.SlopeSampleData != null;

    /// <summary>
    /// Scores a candidate by its slope height above sea level, clamped at 0. With sea level 110,
    /// height 150 scores 40, and height 100 scores 0. A chunk missing slope data also scores 0.
    /// </summary>
    protected override double GetCandidateScore(MassiveWatershedChunk chunk)
    {
        if (chunk?.SlopeSampleData?.SlopeSampleFlowStage?.Slope == null) return 0;
        int height = chunk.SlopeSampleData.SlopeSampleFlowStage.Slope.Height;
        return Math.Max(0, height - WatershedsMod.SeaLevel);
    }

    protected override double GetSectionFlow(MassiveWatershedChunk chunk) => 0;
    protected override int DrainAreaChunkThreshold => WatershedsConfigAccess.MASSIVE_NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM;

    /// <summary>
    /// Accepts a step from the current chunk to an adjacent one unless the adjacent chunk is
    /// missing, blocking, too rough or excluded for story structures. It also rejects a step that
    /// drops more than the tolerance. At this scale the step is never limited to lower iterations.
    /// </summary>
    protected override bool IsValidFlow(MassiveWatershedChunk adjacentChunk, MassiveWatershedChunk currentChunk, int angleTowardsCurrentChunksDirection, out int validForIterationsBelowThis)
    {
        validForIterationsBelowThis = int.MaxValue;
        if (adjacentChunk == null || currentChunk == null) return false;
        if (adjacentChunk.Type.IsBlockingType()) return false;
        if (adjacentChunk.SlopeSampleData?.IsTerrainTooRoughForStreams == true) return false;
        if (StoryStructureStreamExclusion.IsExcluded(adjacentChunk.Coordinate.X, adjacentChunk.Coordinate.Z, ChunkScale.Massive)) return false;

        // A missing adjacent height becomes int.MinValue, which always fails the height test
        // below.
        int adjacentHeight = adjacentChunk.SlopeSampleData?.SlopeSampleFlowStage?.Slope?.Height ?? int.MinValue;
        // Drain-type current chunks count as sea level, so the first step away from a drain is
        // measured against the sea. Other chunks fall back to sea level when their height is
        // missing.
        int currentHeight = currentChunk.Type.IsDrainType() ? WatershedsMod.SeaLevel : currentChunk.SlopeSampleData?.SlopeSampleFlowStage?.Slope?.Height ?? WatershedsMod.SeaLevel;
        // With current height 120 and tolerance 5, the adjacent chunk needs height 115 or more.
        // The path may therefore dip slightly while tracing uphill.
        return adjacentHeight >= currentHeight - WatershedsConfigAccess.MASSIVE_PATHING_DOWNHILL_STEP_TOLERANCE;
    }

    /// <summary>
    /// Counts ocean drain chunks inside a diamond of Manhattan radius DRAIN_AREA_RADIUS around the
    /// drain, the centre included. Radius 2 covers 1+3+5+3+1 = 13 cells.
    /// </summary>
    protected override int CountDrainChunksInArea(MassiveChunkMapCoordinate drainChunkCoordinate)
    {
        int radius = WatershedsConfigAccess.DRAIN_AREA_RADIUS;
        int threshold = DrainAreaChunkThreshold;
        var gen = watershedGeneration;
        var storage = gen.chunkStorage;
        int centerX = drainChunkCoordinate.X;
        int centerZ = drainChunkCoordinate.Z;
        int count = 0;
        for (int dx = -radius; dx <= radius; dx++)
        {
            // Narrowing the z span as |dx| grows keeps the scan to the diamond, not the full
            // square.
            int dzRange = radius - Math.Abs(dx);
            int wx = centerX + dx;
            for (int dz = -dzRange; dz <= dzRange; dz++)
            {
                int wz = centerZ + dz;
                var chunkType = storage.GetCachedChunkType((wx, wz), ChunkScale.Massive, gen);
                // The cached type is checked first, so a massive chunk is fetched only for
                // drain-type cells.
                if (!chunkType.IsDrainType()) continue;
                var massiveChunk = storage.GetMassive((wx, wz));
                if (massiveChunk?.IsOceanDrain != true) continue;
                count++;
                // Stops as soon as the threshold is reached, so the count is capped at the
                // threshold. It is only good for comparison against it.
                if (count >= threshold) return count;
            }
        }
        return count;
    }

    /// <summary>
    /// Only looks the chunk up in storage and never generates it. A chunk not in storage is
    /// reported as Failure.
    /// </summary>
    protected override (FindOrGenerateChunkResult, MassiveWatershedChunk) FindOrGenerateChunk(WatershedGeneration gen, GenerationStage stage, MassiveChunkMapCoordinate coordinate, Stopwatch sw)
    {
        var chunk = gen.chunkStorage.GetMassive((coordinate.X, coordinate.Z));
        return (chunk == null ? FindOrGenerateChunkResult.Failure : FindOrGenerateChunkResult.Found, chunk);
    }

    protected override ChunkScale GetChunkScale() => ChunkScale.Massive;

    protected override MainStreamPathingData<MassiveChunkMapCoordinate> GetPathingData(MassiveWatershedChunk chunk) => chunk.MassiveMainStreamPathingData;

    protected override MainStreamPathingData<MassiveChunkMapCoordinate> CreatePathingData() => new MainStreamPathingData<MassiveChunkMapCoordinate>();

    protected override void SetPathingData(MassiveWatershedChunk chunk, MainStreamPathingData<MassiveChunkMapCoordinate> data)
    {
        SetOnceWithLockHelper.TrySetOnce(chunk, ref chunk.massiveMainStreamPathingData, data);
    }

    protected override MassiveChunkMapCoordinate GetChunkCoordinate(MassiveWatershedChunk chunk) => chunk.Coordinate;

    protected override StreamSystem<MassiveChunkMapCoordinate> GetStreamSystem(MainStreamPathingData<MassiveChunkMapCoordinate> data) => data.DrainChunkStream;

    protected override MassiveChunkMapCoordinate GetTopOfMainStream(StreamSystem<MassiveChunkMapCoordinate> streamSystem) => streamSystem.TopOfMainStreamCoordinate;

    protected override MassiveChunkMapCoordinate GetDrainCoordinate(StreamSystem<MassiveChunkMapCoordinate> streamSystem) => streamSystem.DrainCoordinate;

    protected override bool MainStreamContains(StreamSystem<MassiveChunkMapCoordinate> streamSystem, MassiveChunkMapCoordinate coordinate) => streamSystem.MainStreamChunkCoordinatesContainer.Contains(coordinate);

    protected override ParentStreamConnection GetParentConnection(StreamSystem<MassiveChunkMapCoordinate> streamSystem) => streamSystem.ParentConnection;

    protected override StreamChunkSection<MassiveChunkMapCoordinate> CreateStreamSection(MassiveChunkMapCoordinate coordinate, float heightRange, double flow) => new StreamChunkSection<MassiveChunkMapCoordinate>(coordinate, heightRange, flow);

    protected override bool AddMainStreamChunkCoordinate(StreamSystem<MassiveChunkMapCoordinate> streamSystem, StreamChunkSection<MassiveChunkMapCoordinate> section) => streamSystem.AddMainStreamChunkCoord(section);

    protected override bool TryAddStream(MainStreamPathingData<MassiveChunkMapCoordinate> data, int iteration, MassiveChunkMapCoordinate drainCoordinate) => data.TryAddStream(iteration, drainCoordinate);

    protected override bool TryAddToFinalPath(MainStreamPathingData<MassiveChunkMapCoordinate> data, MassiveChunkMapCoordinate drainCoordinate) => data.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);

    /// <summary>
    /// Both the pathing prerequisite and the slope sample stage are the massive slope sample; at
    /// this scale no water-flow stage is required.
    /// </summary>
    protected override GenerationStage GetPathingPrerequisiteStage() => GenerationStage.MassiveSlopeSample;
    protected override GenerationStage GetSlopeSampleStage() => GenerationStage.MassiveSlopeSample;
    public override string GetStreamPathingKeyPrefix() => "MassiveStreamPathing_";
    protected override string GetStreamPathingDataInitKeyPrefix() => "MassiveStreamPathingDataInit";

    protected override void SetIsDrainAreaLargeEnough(MainStreamPathingData<MassiveChunkMapCoordinate> data, bool value)
    {
        data.IsDrainAreaLargeEnoughForStream = value;
    }
}
