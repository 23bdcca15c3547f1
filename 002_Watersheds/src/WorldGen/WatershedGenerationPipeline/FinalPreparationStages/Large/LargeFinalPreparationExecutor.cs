/*
 * Runs the large-scale final preparation stage for one chunk in the work queue, and declares the
 * earlier validation work across neighbouring chunks that it waits on.
 */
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkUnitDefinitions;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Large;

public class LargeFinalPreparationExecutor : ScaleStageExecutorBase
{
    private readonly LargeFinalPreparationStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Large;
    protected override StageKind Kind => StageKind.FinalPrep;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        // The cast assumes this executor is only given large chunks. A Failed result becomes an
        // InvalidOperationException naming the chunk.
        var coordinate = ((LargeWatershedChunk)chunk).Coordinate;
        var watershedGen = coordinator.GetWatershedGeneration();

        var result = stage.TryCompleteStage(coordinate, watershedGen);
        if (result is TryCompleteStageResult.Failed)
        {
            throw new System.InvalidOperationException(
                $"LargeFinalPreparation failed for chunk at {coordinate.X}, {coordinate.Z}");
        }
    }

    /// <summary>
    /// Large final prep depends on the last large-scale validation restart of the chunks
    /// within the final-prep radius.
    /// </summary>
    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        // Keyed to LARGE_MAIN_STREAM_VALIDATION_BASE. With ValidationRestarts at 2, the dependency
        // is on work unit base + 1 for every chunk in the FinalPrepRadius diamond except this one
        // and its four cardinal neighbours.
        int restartWorkUnit = LARGE_MAIN_STREAM_VALIDATION_BASE + ValidationRestarts - 1;
        return DependencyGeometry.DiamondExcludingSelfAndCardinals(
            chunkX, chunkZ, FinalPrepRadius, restartWorkUnit);
    }
}
