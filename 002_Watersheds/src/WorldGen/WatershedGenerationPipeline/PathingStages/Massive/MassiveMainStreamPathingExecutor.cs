/*
 * Runs massive-scale main-stream pathing iterations and declares the slope-sample work that an
 * ocean-drain chunk needs before its drain area can be judged. Execute works like the small-scale
 * executor: it subtracts MASSIVE_MAIN_STREAM_PATH_BASE from the work unit to get the iteration and
 * throws on a Failed result. GetExtendedDependencies asks for neighbour slope samples only while
 * the massive chunk is an ocean drain whose drain-area result is not cached yet.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Massive;

public class MassiveMainStreamPathingExecutor : ScaleStageExecutorBase
{
    protected override ChunkScale Scale => ChunkScale.Massive;
    protected override StageKind Kind => StageKind.Pathing;
    public override bool ConeTerminatesAtDrains => true;

    private readonly MassiveMainStreamPathingStages stage = new MassiveMainStreamPathingStages();

    public override void Execute(
        WatershedChunk chunk,
        int workUnit,
        IWorkCoordinatorContext coordinator)
    {
        var coord = ((MassiveWatershedChunk)chunk).Coordinate;
        var wg = coordinator.GetWatershedGeneration();
        var iteration = workUnit - WorkUnitDefinitions.MASSIVE_MAIN_STREAM_PATH_BASE;
        var result = stage.TryCompleteIteration(coord, wg, iteration);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException(
                $"MassiveMainStreamPathing iteration {iteration} failed for chunk at {coord.X}, {coord.Z}");
        }
    }

    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        var chunkStorage = Watersheds.WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        var chunk = chunkStorage?.GetMassive((chunkX, chunkZ));
        // The check against true also covers missing storage or a missing chunk, so both yield no
        // dependencies.
        if (chunk?.IsOceanDrain != true) yield break;

        // Once the drain-area answer is cached, the neighbour slope samples are no longer needed.
        if (chunkStorage!.GetCachedIsDrainAreaLargeEnough((chunkX, chunkZ), ChunkScale.Massive) != null)
            yield break;

        // Pin the slope samples of every chunk within the drain-area radius.
        var radius = WatershedsConfigAccess.DRAIN_AREA_RADIUS;
        var slopeSampleUnit = WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE;
        for (int dx = -radius; dx <= radius; dx++)
        {
            // Narrowing dz as |dx| grows gives a diamond of Manhattan distance up to radius;
            // radius 2 yields 12 neighbours once the centre is skipped.
            var dzMax = radius - Math.Abs(dx);
            for (int dz = -dzMax; dz <= dzMax; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                yield return new ExtendedDependency(chunkX + dx, chunkZ + dz, slopeSampleUnit);
            }
        }
    }
}
