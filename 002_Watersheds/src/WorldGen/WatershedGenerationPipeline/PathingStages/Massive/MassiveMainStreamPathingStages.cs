/*
 * Massive-scale counterpart of the small pathing stage: it loads a massive chunk and runs one
 * pathing iteration through a single reused MassiveMainStreamPathingGeneration. TryCompleteStage
 * runs every iteration index in order, while TryCompleteIteration serves the executor's
 * per-work-unit calls.
 */
using System;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Massive
{
    public class MassiveMainStreamPathingStages : WatershedGenStage<MassiveChunkMapCoordinate, MassiveWatershedChunk>
    {
        private readonly MassiveMainStreamPathingGeneration massiveMainStreamPathingGeneration = new MassiveMainStreamPathingGeneration();

        public override TryCompleteStageResult TryCompleteStage(MassiveChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            // Every iteration from 0 to MAIN_STREAM_PATH_ITERATION_DISTANCE - 1 is run in order.
            return CompleteIterationsInOrder(WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE,
                target => TryCompleteIteration(chunkCoordinate, watershedGeneration, target));
        }

        public TryCompleteStageResult TryCompleteIteration(
            MassiveChunkMapCoordinate chunkCoordinate,
            WatershedGeneration watershedGeneration,
            int iterationIndex)
        {
            var result = LoadChunk(chunkCoordinate, watershedGeneration, out var genericChunk);

            switch (result)
            {
                case FindOrGenerateChunkResult.Failure:
                    // Only a loading Failure throws; OutOfBounds is passed back unchanged.
                    throw new Exception("Failed to retrieve chunk");
                case FindOrGenerateChunkResult.OutOfBounds:
                    return TryCompleteStageResult.OutOfBounds;
                case FindOrGenerateChunkResult.Found:
                default:
                    // The shared generation object is pointed at the current WatershedGeneration
                    // before every iteration, since it keeps no other way to reach storage.
                    massiveMainStreamPathingGeneration.watershedGeneration = watershedGeneration;
                    massiveMainStreamPathingGeneration.IterateStreamStartingOnThisChunk(
                        chunkCoordinate.X,
                        chunkCoordinate.Z,
                        iterationIndex,
                        (MassiveWatershedChunk)genericChunk);
                    break;
            }

            // Completed is returned once the chunk was found, whether or not the iteration changed
            // anything.
            return TryCompleteStageResult.Completed;
        }
    }
}
