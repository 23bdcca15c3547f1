/*
 * For one large chunk, makes sure a stream map exists in the shared cache for every large drain
 * whose stream influences it. TryCompleteStage loads the chunk, walks its
 * LargeStreamsInfluencingThisChunk set and passes each drain chunk found in storage to
 * PreGenerateStreamMap. PreGenerateStreamMap builds a map only for a drain whose stream system
 * validated as Valid and that has no cached map yet. The map is placed in the cache before its
 * serialisation and database write are queued in the background, so lookups can use it while the
 * write is still pending.
 */
using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Large;

/// <summary>
/// Pregenerates stream maps for each large chunk's drain system and writes to database.
/// This runs after all large chunks are generated, moving stream map computation
/// off the main thread during world loading.
/// </summary>
public class LargeFinalPreparationStage : WatershedGenStage<LargeChunkMapCoordinate, LargeWatershedChunk>
{
    /// <summary>
    /// Throws when the chunk cannot be loaded, returns OutOfBounds for chunks outside the world,
    /// and otherwise returns Completed even when no drain map was built.
    /// </summary>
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

        // The cast relies on LoadChunk producing a LargeWatershedChunk for a large coordinate. The
        // null-forgiving operator holds because the Failure and OutOfBounds cases have already
        // thrown or returned.
        LargeWatershedChunk largeWatershedChunk = (LargeWatershedChunk)watershedChunk!;

        var drainsInfluence = largeWatershedChunk.LargeStreamsInfluencingThisChunk.Value;
        
        foreach (var drainCoordinate in drainsInfluence)
        {
            // Drains that are not in chunk storage are skipped rather than generated here.
            var drainChunk = watershedGeneration.chunkStorage.GetLarge(drainCoordinate.AsTuple());
            if(drainChunk != null)
            {
                PreGenerateStreamMap(drainChunk, drainCoordinate, watershedGeneration);
            }
        }

        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Builds, caches and queues persistence of the stream map for one drain, keyed by the drain's
    /// own coordinate. Many chunks can share one drain, so repeated calls for it stop at the cache
    /// check.
    /// </summary>
    private static void PreGenerateStreamMap(
        LargeWatershedChunk drainChunk,
        LargeChunkMapCoordinate streamDrainCoordinate,
        WatershedGeneration watershedGeneration)
    {
        var pathingData = drainChunk.LargeMainStreamPathingData;
        var streamSystem = pathingData?.DrainChunkStream;

        // Returns without effect when the drain has no pathing data, no stream system, or a
        // validation status other than Valid.
        if (streamSystem == null || streamSystem.Validation.Status != StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
        {
            return;
        }
        
        // Check if stream map already exists in cache
        var existingMap = watershedGeneration.chunkStorage.TryGetCachedLargeStreamMap(streamDrainCoordinate.AsTuple());
        if (existingMap != null)
        {
            return;
        }
        
        int columnsPerPixel = WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;
        // Stays null, so this path never collects profiling data.
        StreamProfilingData? profilingData = null;

        //cannot skip as this is a drain
        MainStreamMap<LargeChunkMapCoordinate> mainStreamMap = new(
            streamSystem.DrainCoordinate,
            streamSystem.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
            profilingData,
            columnsPerPixel,
            deferMeandering: false);

        // Generate stream map for only this specific drain node
        LargeStreamMap streamMap = new(
            streamSystem.DrainCoordinate,
            mainStreamMap,
            streamSystem.MainStreamChunkCoordinatesContainer?.Count);
        
        // Store in cache
        watershedGeneration.chunkStorage.SetCachedLargeStreamMap(streamDrainCoordinate.AsTuple(), streamMap);
        
        // Write to disk in background thread
        var db = watershedGeneration.chunkStorage.StreamMapDatabase;
        // Without a stream map database the map lives only in the cache.
        if (db != null)
        {
            // The coordinate tuple is taken once so both background callbacks store under the same
            // key.
            var coord = streamDrainCoordinate.AsTuple();
            StreamMapPregenPersistence.WriteToDiskInBackground(
                coord,
                "large",
                () => StreamMapDiskConverter.SerializeLarge(streamMap),
                bytes => db.StoreLarge(coord, bytes));
        }
    }
    
}
