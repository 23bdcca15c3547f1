/*
 * Runs large-scale main stream pathing as work units, one per iteration index, offset from
 * LARGE_MAIN_STREAM_PATH_BASE. Each unit delegates to a single shared LargeMainStreamPathingStages
 * instance. Before the first pathing unit of a large chunk can run, it declares dependencies on
 * the final preparation of the surrounding massive chunks, when massive branching is available.
 */
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Large;

// One work unit per iteration. They MUST execute in ascending order for a given
// chunk because PathMainStream depends on the prior iteration's stream positions.
public class LargeMainStreamPathingExecutor : ScaleStageExecutorBase
{
    /// <summary>
    /// One stage instance is reused for every chunk and work unit this executor handles.
    /// </summary>
    private readonly LargeMainStreamPathingStages stage = new LargeMainStreamPathingStages();
    protected override ChunkScale Scale => ChunkScale.Large;
    protected override StageKind Kind => StageKind.Pathing;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var coord = ((LargeWatershedChunk)chunk).Coordinate;
        var gen = coordinator.GetWatershedGeneration();
        // The work unit maps directly to an iteration, so unit LARGE_MAIN_STREAM_PATH_BASE + 3
        // runs iteration 3.
        int iterationIndex = workUnit - WorkUnitDefinitions.LARGE_MAIN_STREAM_PATH_BASE;
        var result = stage.TryCompleteIteration(coord, gen, iterationIndex);
        // Only a Failed result throws. OutOfBounds and Completed both return normally.
        if (result == TryCompleteStageResult.Failed)
            throw new System.InvalidOperationException(
                $"LargeMainStreamPathing iteration {iterationIndex} failed for chunk at {coord.X}, {coord.Z}");
    }

    /// <summary>
    /// A radius of 1 makes the dependency halo a 3 by 3 block of massive chunks.
    /// </summary>
    private const int ParentHaloRadius = 1;

    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(int chunkX, int chunkZ, int targetWorkUnit)
    {
        // Only when massive branching is available and this is the initial
        // pathing work unit: the surrounding massive chunks must have finished
        // their final preparation before any Large stream path generation runs.
        if (!CrossScaleStreamDrains.MassiveBranchingAvailable) yield break;
        if (targetWorkUnit != WorkUnitDefinitions.LARGE_MAIN_STREAM_PATH_BASE) yield break;

        int massiveFinalPrep = WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION;
        // Halving maps a large chunk to its massive chunk. Large (5, 7) becomes massive (2, 3) and
        // waits on massive x 1 to 3 and z 2 to 4.
        int massiveX = chunkX / 2;
        int massiveZ = chunkZ / 2;
        for (int dx = -ParentHaloRadius; dx <= ParentHaloRadius; dx++)
        for (int dz = -ParentHaloRadius; dz <= ParentHaloRadius; dz++)
            yield return new ExtendedDependency(massiveX + dx, massiveZ + dz, massiveFinalPrep);
    }
}
