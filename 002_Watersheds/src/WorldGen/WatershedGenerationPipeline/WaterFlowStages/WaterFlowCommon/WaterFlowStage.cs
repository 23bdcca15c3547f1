/*
 * Loads one chunk and runs a water-flow pass on it. TryCompleteStage runs the next pass the chunk
 * lacks; TryCompleteIteration runs a given one, which is what the work-queue executors do.
 */
using System;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

public abstract class WaterFlowStage<TCoordinate, TChunk> : WatershedGenStage<TCoordinate, TChunk>
    where TCoordinate : struct, IChunkCoordinate
    where TChunk : WatershedChunk
{
    public override TryCompleteStageResult TryCompleteStage(TCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
    {
        FindOrGenerateChunkResult findChunkResult = LoadChunk(chunkCoordinate, watershedGeneration, out WatershedChunk? watershedChunk);
        if (findChunkResult == FindOrGenerateChunkResult.OutOfBounds)
        {
            return TryCompleteStageResult.OutOfBounds;
        }

        // The next pass follows from the stored stage count: with the two pre-flow stages, a chunk
        // holding 5 stages gets 5 - 2 = 3, and one without flow data gets 0.
        int iteration = WaterFlow.NextIteration(watershedChunk!);
        // Once every pass has run, the chunk reports already completed rather than failed.
        if (iteration >= WorkUnitDefinitions.FlowIterations)
        {
            return TryCompleteStageResult.StageAlreadyCompleted;
        }
        return WaterFlow.RunIteration(watershedChunk!, chunkCoordinate, iteration, watershedGeneration);
    }

    /// <summary>
    /// Runs the named pass, not the next missing one: a repeat comes back StageAlreadyCompleted,
    /// and a pass whose previous stage is absent comes back Failed.
    /// </summary>
    public TryCompleteStageResult TryCompleteIteration(TCoordinate chunkCoordinate, WatershedGeneration watershedGeneration, int iteration)
    {
        FindOrGenerateChunkResult findChunkResult = LoadChunk(chunkCoordinate, watershedGeneration, out WatershedChunk? watershedChunk);
        switch (findChunkResult)
        {
            // A failed load throws here, while an out-of-bounds chunk returns normally.
            case FindOrGenerateChunkResult.Failure:
                throw new Exception("Failed to retrieve chunk");
            case FindOrGenerateChunkResult.OutOfBounds:
                return TryCompleteStageResult.OutOfBounds;
        }

        return WaterFlow.RunIteration(watershedChunk!, chunkCoordinate, iteration, watershedGeneration);
    }
}
