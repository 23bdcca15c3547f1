/*
 * Reads an already generated chunk at one of three scales for stage logic that advances chunks one
 * coordinate at a time. Subclasses implement TryCompleteStage against the shared
 * WatershedGeneration context and call LoadChunk to read from its chunkStorage. LoadChunk only
 * reads and never creates a chunk; a null from storage becomes OutOfBounds.
 */
using System;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
namespace Watersheds.WorldGen.WatershedGenerationPipeline;

public abstract class WatershedGenStage<TCoordinate, TChunk>
    where TCoordinate : struct, IChunkCoordinate
    where TChunk : WatershedChunk
{
    /// <summary>
    /// Implemented once per stage; each call receives the chunk coordinate and the shared
    /// generation context rather than keeping its own.
    /// </summary>
    public abstract TryCompleteStageResult TryCompleteStage(
        TCoordinate chunkCoordinate,
        WatershedGeneration watershedGeneration
    );

    /// <summary>
    /// Runs iterations 0 to iterationCount - 1 in order and stops at the first that does not
    /// complete, returning its result; a stage whose work is iterated completes as a whole this way.
    /// </summary>
    protected static TryCompleteStageResult CompleteIterationsInOrder(
        int iterationCount,
        Func<int, TryCompleteStageResult> tryCompleteIteration
    )
    {
        for (int iterationIndex = 0; iterationIndex < iterationCount; iterationIndex++)
        {
            TryCompleteStageResult result = tryCompleteIteration(iterationIndex);
            if (result != TryCompleteStageResult.Completed)
                return result;
        }
        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Picks the storage getter that matches the coordinate's scale; the out chunk is always
    /// assigned, and it is null exactly when the result is OutOfBounds.
    /// </summary>
    protected FindOrGenerateChunkResult LoadChunk(
        TCoordinate chunkCoordinate,
        WatershedGeneration watershedGeneration,
        out WatershedChunk watershedChunk
    )
    {
        int xCoordinate = chunkCoordinate.X;
        int actualxCoordinate;
        int zCoordinate = chunkCoordinate.Z;

        // The storage key is the coordinate's X and Z, unchanged.
        actualxCoordinate = xCoordinate;

        if (chunkCoordinate.Scale == ChunkScale.Small)
        {
            SmallWatershedChunk chunk = watershedGeneration.chunkStorage.GetSmall(
                (actualxCoordinate, zCoordinate)
            );

            watershedChunk = chunk;

            if (chunk == null)
            {
                return FindOrGenerateChunkResult.OutOfBounds;
            }
            else
            {
                return FindOrGenerateChunkResult.Found;
            }
        }
        else if (chunkCoordinate.Scale == ChunkScale.Large)
        {
            LargeWatershedChunk chunk = watershedGeneration.chunkStorage.GetLarge(
                (actualxCoordinate, zCoordinate)
            );

            watershedChunk = chunk;

            if (chunk == null)
            {
                return FindOrGenerateChunkResult.OutOfBounds;
            }
            else
            {
                return FindOrGenerateChunkResult.Found;
            }
        }
        else if (chunkCoordinate.Scale == ChunkScale.Massive)
        {
            MassiveWatershedChunk chunk = watershedGeneration.chunkStorage.GetMassive(
                (actualxCoordinate, zCoordinate)
            );

            watershedChunk = chunk;

            if (chunk == null)
            {
                return FindOrGenerateChunkResult.OutOfBounds;
            }
            else
            {
                return FindOrGenerateChunkResult.Found;
            }
        }

        // Reached only when Scale is none of Small, Large or Massive, so a new scale needs its own
        // branch above.
        throw new NotImplementedException(
            $"Unimplemented chunk scale: {chunkCoordinate.Scale}"
        );
    }
}
