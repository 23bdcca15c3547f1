/*
 * Runs one small-scale main-stream pathing iteration per work unit and tells the scheduler which
 * parent-scale chunks must be ready first. Execute turns the work-unit number into an iteration
 * index and passes it to one reused SmallMainStreamPathingStages, throwing if the result is
 * Failed. GetExtendedDependencies acts only on the first iteration, where it asks for the 3x3
 * block of Large chunks, and of Massive chunks when massive branching is available, around the
 * small chunk's parents.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Small;

public class SmallMainStreamPathingExecutor : ScaleStageExecutorBase
{
    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.Pathing;

    private readonly SmallMainStreamPathingStages stage = new SmallMainStreamPathingStages();

    public override void Execute(
        WatershedChunk chunk,
        int workUnit,
        IWorkCoordinatorContext coordinator)
    {
        var coord = ((SmallWatershedChunk)chunk).Coordinate;
        var wg = coordinator.GetWatershedGeneration();
        // Work units are numbered upward from SMALL_MAIN_STREAM_PATH_BASE, so base+3 becomes
        // iteration 3.
        var iteration = workUnit - WorkUnitDefinitions.SMALL_MAIN_STREAM_PATH_BASE;
        var result = stage.TryCompleteIteration(coord, wg, iteration);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException(
                $"SmallMainStreamPathing iteration {iteration} failed for chunk at {coord.X}, {coord.Z}");
        }
    }

    private const int ParentHaloRadius = 1;

    /// <summary>
    /// The first iteration needs the 3x3 around the parent Large chunk at
    /// LARGE_FINAL_PREPARATION and, when massive branching is available, the 3x3
    /// around the parent Massive chunk at MASSIVE_FINAL_PREPARATION.
    /// </summary>
    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        // Only iteration 0 declares cross-scale dependencies; every later iteration yields
        // nothing.
        if (targetWorkUnit != WorkUnitDefinitions.SMALL_MAIN_STREAM_PATH_BASE)
            yield break;

        var massiveAvailable = CrossScaleStreamDrains.MassiveBranchingAvailable;
        var largeFinalPrep = WorkUnitDefinitions.LARGE_FINAL_PREPARATION;
        var massiveFinalPrep = WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION;

        // Integer division maps a small chunk to its parents, e.g. small (5,7) gives Large (2,3)
        // and Massive (1,1).
        var largeX = chunkX / 2;
        var largeZ = chunkZ / 2;
        var massiveX = chunkX / 4;
        var massiveZ = chunkZ / 4;

        for (int dx = -ParentHaloRadius; dx <= ParentHaloRadius; dx++)
        for (int dz = -ParentHaloRadius; dz <= ParentHaloRadius; dz++)
        {
            yield return new ExtendedDependency(largeX + dx, largeZ + dz, largeFinalPrep);
            if (massiveAvailable)
                yield return new ExtendedDependency(massiveX + dx, massiveZ + dz, massiveFinalPrep);
        }
    }
}
