/*
 * Wraps LargeMainStreamPathingGeneration as a pipeline stage for large chunks. It loads the chunk,
 * reports out-of-bounds coordinates and runs one pathing iteration on it, or, as a whole stage, each
 * iteration in order.
 */
using System;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Large;

public class LargeMainStreamPathingStages : WatershedGenStage<LargeChunkMapCoordinate, LargeWatershedChunk>
{
    private readonly LargeMainStreamPathingGeneration largeMainStreamPathingGeneration = new LargeMainStreamPathingGeneration();

    public override TryCompleteStageResult TryCompleteStage(LargeChunkMapCoordinate chunkCoordinate,
        WatershedGeneration watershedGeneration)
    {
        // Running the stage as a whole runs every iteration index in order. A distance of 8 runs
        // iterations 0 to 7.
        return CompleteIterationsInOrder(WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE,
            iterationIndex => TryCompleteIteration(chunkCoordinate, watershedGeneration, iterationIndex));
    }

    public TryCompleteStageResult TryCompleteIteration(LargeChunkMapCoordinate chunkCoordinate,
        WatershedGeneration watershedGeneration, int iterationIndex)
    {
        // A chunk that cannot be found or generated throws. Out-of-bounds returns before any
        // pathing.
        var result = LoadChunk(chunkCoordinate, watershedGeneration, out WatershedChunk watershedChunk);
        switch (result)
        {
            case FindOrGenerateChunkResult.Failure:
                throw new Exception("Failed to retrieve chunk");
            case FindOrGenerateChunkResult.OutOfBounds:
                return TryCompleteStageResult.OutOfBounds;
        }

        // The generator is shared across calls, so it gets the current WatershedGeneration before
        // every iteration; its border check and storage lookups read it.
        largeMainStreamPathingGeneration.watershedGeneration = watershedGeneration;
        largeMainStreamPathingGeneration.IterateStreamStartingOnThisChunk(chunkCoordinate.X, chunkCoordinate.Z,
            iterationIndex,
            (LargeWatershedChunk)watershedChunk);
        return TryCompleteStageResult.Completed;
    }
}
