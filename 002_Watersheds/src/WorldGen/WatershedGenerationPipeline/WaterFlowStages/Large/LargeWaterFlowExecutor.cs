/*
 * Work-queue executor for the large-scale water-flow passes: work unit LARGE_WATER_FLOW_BASE + i runs
 * pass i. The inherited neighbour prerequisite makes pass i wait for the four cardinal neighbours'
 * pass i - 1 (the first pass waits for their drain pressure), so flow spreads one chunk a pass.
 */
using System;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Large;

public class LargeWaterFlowExecutor : ScaleStageExecutorBase
{
    private readonly LargeWaterFlowStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Large;
    protected override StageKind Kind => StageKind.WaterFlow;

    /// <summary>
    /// A pass that already ran (StageAlreadyCompleted) or a chunk gone out of bounds returns
    /// normally; only Failed becomes an exception.
    /// </summary>
    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var large = (LargeWatershedChunk)chunk;
        WaterFlow.EnsurePassGate(chunk, workUnit);

        int iteration = workUnit - WorkUnitDefinitions.LARGE_WATER_FLOW_BASE;
        var result = stage.TryCompleteIteration(large.Coordinate, coordinator.GetWatershedGeneration(), iteration);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException($"LargeWaterFlow pass {iteration} failed for chunk at {large.Coordinate.X}, {large.Coordinate.Z}");
        }
    }
}
