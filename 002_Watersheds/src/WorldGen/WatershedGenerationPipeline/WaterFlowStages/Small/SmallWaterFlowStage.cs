/*
 * The water-flow pass over small chunks.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Small;

/// <summary>
/// Small-scale binding of the shared water-flow stage; SmallWaterFlowExecutor calls
/// TryCompleteIteration with the pass index of its work unit.
/// </summary>
public class SmallWaterFlowStage : WaterFlowStage<SmallChunkMapCoordinate, SmallWatershedChunk>
{
}
