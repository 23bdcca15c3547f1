/*
 * Work-queue executor for the small-scale water-flow passes: work unit SMALL_WATER_FLOW_BASE + i runs
 * pass i. The inherited neighbour prerequisite makes pass i wait for the four cardinal neighbours'
 * pass i - 1 (the first pass waits for their drain pressure), so flow spreads one chunk a pass.
 */
using System;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Small;

public class SmallWaterFlowExecutor : ScaleStageExecutorBase
{
    private readonly SmallWaterFlowStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.WaterFlow;

    /// <summary>
    /// A pass that already ran (StageAlreadyCompleted) or a chunk gone out of bounds returns
    /// normally; only Failed becomes an exception.
    /// </summary>
    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var small = (SmallWatershedChunk)chunk;
        WaterFlow.EnsurePassGate(chunk, workUnit);

        int iteration = workUnit - WorkUnitDefinitions.SMALL_WATER_FLOW_BASE;
        var result = stage.TryCompleteIteration(small.Coordinate, coordinator.GetWatershedGeneration(), iteration);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException($"SmallWaterFlow pass {iteration} failed for chunk at {small.Coordinate.X}, {small.Coordinate.Z}");
        }
    }
}
