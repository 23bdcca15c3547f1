/*
 * Answers point queries about stream influence at a world column: whether any stream bed covers
 * it, and how strong the strongest bank influence is. Both queries turn the world position into a
 * 32-block chunk coordinate and gather the small, large and massive stream maps that influence
 * that chunk into per-thread reusable lists. The maps are taken from the terrain pass's per-chunk
 * set when one exists, and otherwise from the influence lists and map caches in chunk storage.
 * Massive streams count only when enabled in config and when their stream system is absent or
 * validated. Each gathered map is then sampled at the exact world position.
 */
using System;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using System.Collections.Generic;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;

namespace Watersheds.Patches;

/// <summary>
/// Running result over any number of samples at one position. Start from the default value, so both
/// alphas begin at 0 and no dominant stream is chosen.
/// </summary>
internal struct StrongestStreamInfluence
{
    /// <summary>
    /// Largest bankAlpha seen in any sample, stream layer or not. It stays 0 when no map covers the
    /// position.
    /// </summary>
    public float BankAlpha;

    public float BedAlpha;

    /// <summary>
    /// Height displacement of the sample that set BedAlpha. It only means something once
    /// hasDominantStream is true.
    /// </summary>
    float dominantHeightDisplacement;

    bool hasDominantStream;

    /// <summary>
    /// Can be called once per map tier on the same value, so the maximum and the dominant stream
    /// carry across all the lists.
    /// </summary>
    public void ConsiderStreamMaps<TCoordinate>(IReadOnlyList<StreamMap<TCoordinate>> streamMaps,
        in WorldMapCoordinate worldCoordinate) where TCoordinate : IChunkCoordinate
    {
        for (var i = 0; i < streamMaps.Count; i++)
        {
            if (!streamMaps[i].TrySampleAtWorldPosition(worldCoordinate, out var sample)) continue;

            if (sample.bankAlpha > BankAlpha) BankAlpha = sample.bankAlpha;

            // Samples without a stream layer can raise the bank alpha but never supply the bed
            // alpha.
            if (sample.streamLayer == StreamLayerType.unaffected) continue;

            // Takes the first layered sample, then any sample with a strictly larger displacement.
            // With displacements 2 then 3, the second wins. With 3 then 3, the first is kept.
            if (!hasDominantStream || !(sample.totalHeightDisplacement <= dominantHeightDisplacement))
            {
                hasDominantStream = true;
                dominantHeightDisplacement = sample.totalHeightDisplacement;
                BedAlpha = sample.bedAlpha;
            }
        }
    }
}

internal static class StreamInfluenceSampling
{
    /// <summary>
    /// Lists reused by every query on one thread, so their contents are only valid until the next
    /// query on that thread. They carry no initialiser, so each thread creates its own lists on
    /// first use.
    /// </summary>
    [ThreadStatic] static List<SmallStreamMap> ts_querySmallStreamMaps;

    [ThreadStatic] static List<LargeStreamMap> ts_queryLargeStreamMaps;

    [ThreadStatic] static List<MassiveStreamMap> ts_queryMassiveStreamMaps;

    /// <summary>
    /// Checks small maps first, then large, then massive, and stops at the first map whose sample
    /// has a bed alpha above zero.
    /// </summary>
    public static bool IsInsideAnyStreamBed(int worldX, int worldZ)
    {
        CollectStreamMapsForQuery(worldX, worldZ,
            out var smallMaps, out var largeMaps, out var massiveMaps);

        var worldCoordinate = new WorldMapCoordinate(worldX, worldZ);
        return AnyStreamBedContains(smallMaps, worldCoordinate) ||
               AnyStreamBedContains(largeMaps, worldCoordinate) ||
               AnyStreamBedContains(massiveMaps, worldCoordinate);
    }

    /// <summary>
    /// Folds all three tiers into one influence value. Returns 0 when no map samples the position.
    /// </summary>
    public static float StrongestBankAlphaAt(int worldX, int worldZ)
    {
        CollectStreamMapsForQuery(worldX, worldZ,
            out var smallMaps, out var largeMaps, out var massiveMaps);

        var worldCoordinate = new WorldMapCoordinate(worldX, worldZ);

        var influence = new StrongestStreamInfluence();
        influence.ConsiderStreamMaps(smallMaps, worldCoordinate);
        influence.ConsiderStreamMaps(largeMaps, worldCoordinate);
        influence.ConsiderStreamMaps(massiveMaps, worldCoordinate);

        return influence.BankAlpha;
    }

    /// <summary>
    /// Fills the three caller-owned lists, clearing them first, so on any early return they are
    /// left empty or partly filled. Nothing is added when the mod instance or its chunk storage is
    /// not ready.
    /// </summary>
    public static void CollectStreamMapsInfluencingChunk(SmallChunkMapCoordinate chunkCoordinate,
        List<SmallStreamMap> smallStreamMaps,
        List<LargeStreamMap> largeStreamMaps,
        List<MassiveStreamMap> massiveStreamMaps)
    {
        smallStreamMaps.Clear();
        largeStreamMaps.Clear();
        massiveStreamMaps.Clear();

        var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        if (chunkStorage == null) return;

        // A terrain-pass set for this chunk takes precedence. When one exists, only its maps are
        // used and chunk storage is never consulted.
        if (TerrainPassStreamMaps.TryGetForChunk(chunkCoordinate.X, chunkCoordinate.Z,
                out var terrainSmallMaps, out var terrainLargeMaps, out var terrainMassiveMaps))
        {
            if (terrainSmallMaps != null)
            {
                smallStreamMaps.AddRange(terrainSmallMaps.Values);
            }

            if (terrainLargeMaps != null)
            {
                largeStreamMaps.AddRange(terrainLargeMaps.Values);
            }

            if (terrainMassiveMaps != null && WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                foreach (var item in terrainMassiveMaps)
                {
                    if (WillGenerateInTerrain(chunkStorage,
                            new MassiveChunkMapCoordinate(item.Key.Item1, item.Key.Item2)))
                    {
                        massiveStreamMaps.Add(item.Value);
                    }
                }
            }

            // The terrain-pass set is complete, so the fallback below must not add duplicate maps.
            return;
        }

        // Fallback path: each tier's chunk lists its influencing stream drains. Drains whose map
        // is not in the cache are skipped silently.
        var smallChunk = chunkStorage.GetSmall(chunkCoordinate);
        var smallInfluences = smallChunk?.StreamsInfluencingThisChunk?.Value;
        if (smallInfluences is { Count: > 0 })
        {
            foreach (var streamDrainCoordinate in smallInfluences)
            {
                var streamMap = chunkStorage.TryGetCachedStreamMap(streamDrainCoordinate);
                if (streamMap != null) smallStreamMaps.Add(streamMap);
            }
        }

        // Large and massive lookups go through the coarser chunk that contains this small chunk.
        var largeCoordinate = chunkCoordinate.ToLargeChunkCoordinate();
        var largeChunk = chunkStorage.GetLarge(largeCoordinate);
        var largeInfluences = largeChunk?.LargeStreamsInfluencingThisChunk?.Value;
        if (largeInfluences is { Count: > 0 })
        {
            foreach (var largeStreamDrainCoordinate in largeInfluences)
            {
                var streamMap = chunkStorage.TryGetCachedLargeStreamMap(largeStreamDrainCoordinate);
                if (streamMap != null) largeStreamMaps.Add(streamMap);
            }
        }

        if (!WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED) return;

        var massiveChunkCoordinate = largeCoordinate.ToMassiveChunkCoordinate();
        var massiveChunk = chunkStorage.GetMassive((massiveChunkCoordinate.X, massiveChunkCoordinate.Z));
        var massiveInfluences = massiveChunk?.MassiveStreamsInfluencingThisChunk?.Value;
        if (massiveInfluences is not { Count: > 0 }) return;

        foreach (var massiveStreamDrainCoordinate in massiveInfluences)
        {
            // Same validation filter as on the terrain-pass path, so both paths give the same
            // massive set.
            if (!WillGenerateInTerrain(chunkStorage, massiveStreamDrainCoordinate)) continue;

            var streamMap = chunkStorage.TryGetCachedMassiveStreamMap((massiveStreamDrainCoordinate.X,
                massiveStreamDrainCoordinate.Z));
            if (streamMap != null) massiveStreamMaps.Add(streamMap);
        }
    }

    static void CollectStreamMapsForQuery(int worldX, int worldZ,
        out List<SmallStreamMap> smallStreamMaps,
        out List<LargeStreamMap> largeStreamMaps,
        out List<MassiveStreamMap> massiveStreamMaps)
    {
        smallStreamMaps = ts_querySmallStreamMaps ??= new List<SmallStreamMap>(8);
        largeStreamMaps = ts_queryLargeStreamMaps ??= new List<LargeStreamMap>(8);
        massiveStreamMaps = ts_queryMassiveStreamMaps ??= new List<MassiveStreamMap>(8);

        // The arithmetic shift floors toward negative infinity. For example, 70 >> 5 is 2 and -1
        // >> 5 is -1, so a negative position never folds onto chunk 0.
        var chunkCoordinate = new SmallChunkMapCoordinate(worldX >> 5, worldZ >> 5);
        CollectStreamMapsInfluencingChunk(chunkCoordinate,
            smallStreamMaps, largeStreamMaps, massiveStreamMaps);
    }

    static bool AnyStreamBedContains<TCoordinate>(IReadOnlyList<StreamMap<TCoordinate>> streamMaps,
        WorldMapCoordinate worldCoordinate) where TCoordinate : IChunkCoordinate
    {
        for (var i = 0; i < streamMaps.Count; i++)
        {
            if (!streamMaps[i].TrySampleAtWorldPosition(worldCoordinate, out var sample)) continue;

            if (sample.bedAlpha > 0f) return true;
        }

        return false;
    }

    /// <summary>
    /// A drain with no stored stream system counts as generating. A stored system counts only when
    /// its validation status is Valid.
    /// </summary>
    static bool WillGenerateInTerrain(WatershedChunkStorage chunkStorage,
        MassiveChunkMapCoordinate massiveStreamDrainCoordinate)
    {
        var validation = chunkStorage.GetMassiveStreamSystem(massiveStreamDrainCoordinate);

        return validation == null ||
               validation.Validation.Status ==
               StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid;
    }
}
