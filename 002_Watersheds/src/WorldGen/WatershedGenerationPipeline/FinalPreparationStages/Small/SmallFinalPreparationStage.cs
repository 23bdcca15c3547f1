/*
 * Pregenerates and caches the stream map of every small-scale stream that influences a chunk, then
 * queues a background database write. TryCompleteStage loads the chunk and walks its set of
 * influencing drain coordinates. It fetches each drain chunk and calls PreGenerateStreamMap, which
 * builds a map only for a validated stream that has no cached map yet.
 */
using System;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Small
{
    public class SmallFinalPreparationStage : WatershedGenStage<SmallChunkMapCoordinate, SmallWatershedChunk>
    {
        public override TryCompleteStageResult TryCompleteStage(SmallChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            var result = LoadChunk(chunkCoordinate,
                                   watershedGeneration, out WatershedChunk chunk);

            // Failure throws and OutOfBounds is reported up. Any other load result goes on to
            // pregeneration.
            switch(result)
            {
                case FindOrGenerateChunkResult.Failure:
                    throw new Exception("Failed to retrieve chunk");
                case FindOrGenerateChunkResult.OutOfBounds:
                    return TryCompleteStageResult.OutOfBounds;
            }

            ConcurrentHashSet<SmallChunkMapCoordinate> streamChunkCoordinates = chunk.StreamsInfluencingThisChunk.Value;
            foreach (var streamChunkCoordinate in streamChunkCoordinates)
            {
                // A drain chunk that storage does not return is skipped, so its stream gets no map
                // from this call.
                var streamChunk = watershedGeneration.chunkStorage.GetSmall((streamChunkCoordinate.X, streamChunkCoordinate.Z));
                if (streamChunk is not null)
                {
                    PreGenerateStreamMap(streamChunk, streamChunkCoordinate, watershedGeneration);
                }
            }

            return TryCompleteStageResult.Completed;
        }

        private static void PreGenerateStreamMap(SmallWatershedChunk drainChunk, SmallChunkMapCoordinate streamDrainCoordinate, WatershedGeneration watershedGeneration)
        {
            var streamSystem = drainChunk.MainStreamPathingData?.DrainChunkStream;
            // Only a stream whose status is exactly Valid gets a map. A missing stream or any
            // other status ends the work here.
            if (streamSystem is null || streamSystem.Validation.Status is not StreamSystem<SmallChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
            {
                return;
            }

            // A cached map for this drain ends the work, so chunks influenced by the same stream
            // do not rebuild it while it stays cached.
            SmallStreamMap SmallStreamMap = watershedGeneration.chunkStorage.TryGetCachedStreamMap((streamDrainCoordinate.X, streamDrainCoordinate.Z));
            if (SmallStreamMap is not null)
            {
                return;
            }

            int columnResolutionPerPixel = Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;

            // No profiling data is collected. The map is built from the drain coordinate, the
            // stream's chunk coordinates and the configured block columns per pixel.
            StreamProfilingData streamProfilingData = null;

            MainStreamMap<SmallChunkMapCoordinate> mainStreamMap = new MainStreamMap<SmallChunkMapCoordinate>(
                streamSystem.DrainCoordinate,
                streamSystem.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(), 
                streamProfilingData,
                columnResolutionPerPixel);

            SmallStreamMap streamMap = new SmallStreamMap(
                streamSystem.DrainCoordinate,
                mainStreamMap,
                streamSystem.MainStreamChunkCoordinatesContainer?.Count);


            // Keep a live handle so downstream consumers (e.g. micro tributary spawning along
            // this stream) get a same-value hit instead of Deserialize-copying our in-memory map.
            watershedGeneration.chunkStorage.SetCachedStreamMap(
                (streamDrainCoordinate.X, streamDrainCoordinate.Z),
                streamMap);

            StreamMapDatabase streamMapDatabase = watershedGeneration.chunkStorage.StreamMapDatabase;
            // With no database the map lives only in the cache.
            if (streamMapDatabase is not null)
            {
                var coord = (streamDrainCoordinate.X, streamDrainCoordinate.Z);
                StreamMapPregenPersistence.WriteToDiskInBackground(coord, "small",
                    () => StreamMapDiskConverter.SerializeSmall(streamMap),
                    bytes => streamMapDatabase.StoreSmall(coord, bytes));
            }
        }
    }
}
