/*
 * Runs the massive-scale final preparation stage for one chunk in the work queue.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkUnitDefinitions;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Massive;

public class MassiveFinalPreparationExecutor : ScaleStageExecutorBase
{
    private readonly MassiveFinalPreparationStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Massive;
    protected override StageKind Kind => StageKind.FinalPrep;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        // The chunk is cast to a massive chunk. A Failed result becomes an
        // InvalidOperationException, while OutOfBounds and Completed return quietly. No extended
        // dependencies are declared in this executor.
        var coordinate = ((MassiveWatershedChunk)chunk).Coordinate;
        var watershedGen = coordinator.GetWatershedGeneration();

        var result = stage.TryCompleteStage(coordinate, watershedGen);
        if (result is TryCompleteStageResult.Failed)
        {
            throw new System.InvalidOperationException(
                $"MassiveFinalPreparationStage failed for the chunk at {coordinate.X}, {coordinate.Z}");
        }
    }
}
