/*
 * The water-flow pass over large chunks.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Large;

/// <summary>
/// Large-scale binding of the shared water-flow stage; LargeWaterFlowExecutor calls
/// TryCompleteIteration with the pass index of its work unit.
/// </summary>
public class LargeWaterFlowStage : WaterFlowStage<LargeChunkMapCoordinate, LargeWatershedChunk>
{
}
