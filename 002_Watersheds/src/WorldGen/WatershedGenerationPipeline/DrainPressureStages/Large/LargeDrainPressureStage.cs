/*
 * Loads one large chunk and applies DrainPressure.Execute to it. A load failure becomes an
 * exception and an out-of-bounds chunk returns OutOfBounds.
 */
using System;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages.Large;


public class LargeDrainPressureStage : WatershedGenStage<LargeChunkMapCoordinate, LargeWatershedChunk>
{
    public override TryCompleteStageResult TryCompleteStage(LargeChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
    {
        FindOrGenerateChunkResult findChunkResult = LoadChunk(chunkCoordinate, watershedGeneration, out WatershedChunk? watershedChunk);
        switch (findChunkResult)
        {
            case FindOrGenerateChunkResult.Failure:
                throw new Exception("Failed to retrieve chunk");
            case FindOrGenerateChunkResult.OutOfBounds:
                return TryCompleteStageResult.OutOfBounds;
        }

        // The null stopwatch is only forwarded through the search, never read, in the shown code.
        return DrainPressure.Execute(watershedChunk!, chunkCoordinate, watershedGeneration, null);
    }
}
