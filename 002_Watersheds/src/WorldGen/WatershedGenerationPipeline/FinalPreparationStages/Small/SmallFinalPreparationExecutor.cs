/*
 * Runs the small-scale final preparation stage for one chunk in the work queue, and declares which
 * earlier work units across neighbouring chunks it must wait for.
 */
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkUnitDefinitions;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Small;

public class SmallFinalPreparationExecutor : ScaleStageExecutorBase
{
    private readonly SmallFinalPreparationStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.FinalPrep;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        // The cast assumes this executor is only given small chunks. A Failed result becomes an
        // InvalidOperationException naming the chunk, while OutOfBounds and Completed return
        // quietly.
        var coordinate = ((SmallWatershedChunk)chunk).Coordinate;
        var watershedGen = coordinator.GetWatershedGeneration();

        var result = stage.TryCompleteStage(coordinate, watershedGen);
        if (result is TryCompleteStageResult.Failed)
        {
            throw new System.InvalidOperationException(
                $"SmallFinalPreparation failed for chunk at {coordinate.X}, {coordinate.Z}");
        }
    }

    /// <summary>
    /// Small final prep builds maps from validated stream systems, so it depends on the last
    /// small-scale validation restart of the chunks within the final-prep radius.
    /// </summary>
    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        // Picks the last small validation restart unit. With ValidationRestarts at 3, that is
        // SMALL_MAIN_STREAM_VALIDATION_BASE + 2. The dependency covers chunks in a FinalPrepRadius
        // diamond, leaving out this chunk and its four direct neighbours.
        int restartWorkUnit = SMALL_MAIN_STREAM_VALIDATION_BASE + ValidationRestarts - 1;
        return DependencyGeometry.DiamondExcludingSelfAndCardinals(
            chunkX, chunkZ, FinalPrepRadius, restartWorkUnit);
    }
}
