/*
 * Pregenerates, caches and queues a database write for the map of each massive-scale stream that
 * influences a chunk. TryCompleteStage reads the chunk's set of influencing massive drain
 * coordinates and looks up each drain chunk. PreGenerateStreamMap builds a map only for a
 * validated stream that is long enough and not yet cached, stores it in the cache, then hands
 * serialization to the background writer.
 */
using System;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Massive
{
    public class MassiveFinalPreparationStage : WatershedGenStage<MassiveChunkMapCoordinate, MassiveWatershedChunk>
    {
        /// <summary>
        /// A stream needs at least two chunk coordinates to get a map, so a single-chunk stream is
        /// skipped.
        /// </summary>
        private const int MinimumStreamLength = 2;

        public override TryCompleteStageResult TryCompleteStage(MassiveChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            var result = LoadChunk(chunkCoordinate,
                                   watershedGeneration, out WatershedChunk chunk);

            switch (result)
            {
                // Failure throws and OutOfBounds is reported up. Any other load result goes on.
                case FindOrGenerateChunkResult.Failure:
                    throw new Exception("Failed to retrieve chunk");
                case FindOrGenerateChunkResult.OutOfBounds:
                    return TryCompleteStageResult.OutOfBounds;
            }

            // The cast assumes the loaded chunk is massive, matching the stage's type arguments.
            MassiveWatershedChunk massiveChunk = (MassiveWatershedChunk)chunk;

            ConcurrentHashSet<MassiveChunkMapCoordinate> streamChunkCoordinates = massiveChunk.MassiveStreamsInfluencingThisChunk.Value;
            // A null influence set is treated as having no streams to map, and the stage still
            // completes.
            if (streamChunkCoordinates is null)
            {
                return TryCompleteStageResult.Completed;
            }
            foreach (var streamChunkCoordinate in streamChunkCoordinates)
            {
                // A drain chunk that storage does not return is skipped, so its stream gets no map
                // from this call.
                var streamChunk = watershedGeneration.chunkStorage.GetMassive((streamChunkCoordinate.X, streamChunkCoordinate.Z));
                if (streamChunk is not null)
                {
                    PreGenerateStreamMap(streamChunk, streamChunkCoordinate, watershedGeneration);
                }
            }

            return TryCompleteStageResult.Completed;
        }

        private static void PreGenerateStreamMap(MassiveWatershedChunk drainChunk, MassiveChunkMapCoordinate streamDrainCoordinate, WatershedGeneration watershedGeneration)
        {
            var streamSystem = drainChunk.MassiveMainStreamPathingData?.DrainChunkStream;
            // A missing coordinate container counts as length 0, so it fails the length check
            // instead of throwing. Any status other than Valid is skipped too.
            if (streamSystem is null || streamSystem.Validation.Status is not StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid || (streamSystem.MainStreamChunkCoordinatesContainer?.Count ?? 0) < MinimumStreamLength)
            {
                return;
            }

            // A cached map for this drain ends the work, so a stream shared by several chunks is
            // built once while it stays cached.
            MassiveStreamMap massiveStreamMap = watershedGeneration.chunkStorage.TryGetCachedMassiveStreamMap((streamDrainCoordinate.X, streamDrainCoordinate.Z));
            if (massiveStreamMap is not null)
            {
                return;
            }

            int columnResolutionPerPixel = Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;

            StreamProfilingData streamProfilingData = null;

            MainStreamMap<MassiveChunkMapCoordinate> mainStreamMap = new MainStreamMap<MassiveChunkMapCoordinate>(
                streamSystem.DrainCoordinate,
                streamSystem.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
                streamProfilingData,
                columnResolutionPerPixel);

            // The massive map is assembled from the stream system and its main stream map. The
            // map's resolution comes from the same config value that the small scale uses.
            massiveStreamMap = MassiveStreamMap.FromStreamSystem(streamSystem, mainStreamMap);


            // Keep a live handle so downstream consumers (e.g. micro tributary spawning along
            // this stream) get a same-value hit instead of Deserialize-copying our in-memory map.
            watershedGeneration.chunkStorage.SetCachedMassiveStreamMap(
                (streamDrainCoordinate.X, streamDrainCoordinate.Z),
                massiveStreamMap);

            StreamMapDatabase streamMapDatabase = watershedGeneration.chunkStorage.StreamMapDatabase;
            // With no database the map lives only in the cache. Otherwise the cached instance is
            // the one serialized on the background task.
            if (streamMapDatabase is not null)
            {
                var coord = (streamDrainCoordinate.X, streamDrainCoordinate.Z);
                StreamMapPregenPersistence.WriteToDiskInBackground(coord, "massive",
                    () => StreamMapDiskConverter.SerializeMassive(massiveStreamMap),
                    bytes => streamMapDatabase.StoreMassive(coord, bytes));
            }
        }
    }
}
