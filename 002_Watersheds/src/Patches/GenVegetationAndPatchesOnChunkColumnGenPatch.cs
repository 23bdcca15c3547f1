/*
 * Before the vanilla vegetation pass runs for a chunk, this raises the region's forest map to at
 * least the stream-bank strength at the chunk's four corner pixels, so later forest sampling sees denser
 * forest near banks. Bank strength is sampled at the chunk corners and scaled by the configured
 * multiplier, and nothing is written if every corner is zero or less. The prefix always returns
 * true, so vanilla generation still runs.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;

namespace Watersheds.Patches;

/// <summary>
/// Boosts forest density near stream banks before forest trees and undergrowth
/// are placed in this chunk, so near-stream vegetation gets thicker.
/// </summary>
[HarmonyPatch(typeof(GenVegetationAndPatches), "OnChunkColumnGen")]
public class GenVegetationAndPatchesOnChunkColumnGenPatch
{
    public static bool Prefix(GenVegetationAndPatches __instance, IChunkColumnGenerateRequest request)
    {
        if (WatershedsConfigAccess.InstanceOrNull == null)
        {
            return true;
        }

        if (WatershedsConfigAccess.STREAMBANK_FOREST_BOOST_ENABLED)
        {
            BoostForestDensityAlongStreamBanks(request);
        }

        return true;
    }

    private static void BoostForestDensityAlongStreamBanks(IChunkColumnGenerateRequest request)
    {
        IMapChunk mapChunk = request.Chunks[0].MapChunk;
        IntDataMap2D forestMap = mapChunk?.MapRegion?.ForestMap;
        if (forestMap == null)
        {
            return;
        }

        if (WatershedsMod.Instance?.api is not ICoreServerAPI api)
        {
            return;
        }

        // Corners are sampled at world block positions on the chunk edges; the east and south
        // corners lie on the next chunk's first column.
        float northWest = ForestBoostAtWorldPosition(request.ChunkX * 32, request.ChunkZ * 32);
        float northEast = ForestBoostAtWorldPosition((request.ChunkX + 1) * 32, request.ChunkZ * 32);
        float southWest = ForestBoostAtWorldPosition(request.ChunkX * 32, (request.ChunkZ + 1) * 32);
        float southEast = ForestBoostAtWorldPosition((request.ChunkX + 1) * 32, (request.ChunkZ + 1) * 32);
        // When no corner is near a stream bank, the forest map is left untouched.
        if (northWest <= 0f && northEast <= 0f && southWest <= 0f && southEast <= 0f)
        {
            return;
        }

        int regionChunkSize = api.WorldManager.RegionSize / 32;
        int chunkXInRegion = request.ChunkX % regionChunkSize;
        int chunkZInRegion = request.ChunkZ % regionChunkSize;
        // For example, an InnerSize of 32 over 16 chunks gives 2 pixels per chunk, so a chunk at 5
        // in its region writes pixels 10 and 12 on each axis.
        float forestPixelsPerChunk = forestMap.InnerSize / (float)regionChunkSize;
        int westPixel = (int)(chunkXInRegion * forestPixelsPerChunk);
        int northPixel = (int)(chunkZInRegion * forestPixelsPerChunk);
        int eastPixel = (int)(chunkXInRegion * forestPixelsPerChunk + forestPixelsPerChunk);
        int southPixel = (int)(chunkZInRegion * forestPixelsPerChunk + forestPixelsPerChunk);

        AddForestMapBoost(forestMap, westPixel, northPixel, northWest);
        AddForestMapBoost(forestMap, eastPixel, northPixel, northEast);
        AddForestMapBoost(forestMap, westPixel, southPixel, southWest);
        AddForestMapBoost(forestMap, eastPixel, southPixel, southEast);
    }

    private static float ForestBoostAtWorldPosition(int worldX, int worldZ)
    {
        return StreamInfluenceSampling.StrongestBankAlphaAt(worldX, worldZ) * WatershedsConfigAccess.STREAMBANK_FOREST_BOOST_MULTIPLIER;
    }

    /// <summary>
    /// Changes the region's map data in place. Neighbouring chunks share edge pixels, so each of
    /// them can write the same pixel; the result does not depend on order or repeats.
    /// </summary>
    private static void AddForestMapBoost(IntDataMap2D forestMap, int pixelX, int pixelZ, float boost)
    {
        int pixelIndex = pixelZ * forestMap.Size + pixelX;
        // The boost is scaled to the map's 0..255 range and clamped. For example, an alpha of 0.2
        // raises the pixel to at least 51.
        forestMap.Data[pixelIndex] = Math.Max(forestMap.Data[pixelIndex], (int)Math.Clamp(boost * 255f, 0f, 255f));
    }
}
