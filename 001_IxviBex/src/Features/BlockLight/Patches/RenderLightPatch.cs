/*
 * Replaces the sun component (A) of the light vector the world map returns for a block position
 * with the baked sun fraction; this vector is what entity rendering receives.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Storage;

namespace IxviBex.Features.BlockLight.Patches;

// overrides the sun channel the client gave entity renders, the 3D skin path goes through this not the patched block level
[HarmonyPatch(typeof(WorldMap), nameof(WorldMap.GetLightRGBSVec4f))]
[EngineBinding(ModFeature.BlockLightEntities)]
internal static class RenderLightPatch
{
    private const int ChunkSize = GlobalConstants.ChunkSize;
    private const int Mask = ChunkSize - 1;
    private const byte NotBaked = 255;

    private static void Postfix(WorldMap __instance, int posX, int posY, int posZ, Vec4f __result)
    {
        if (__result == null || !BlockLightGates.DirectionalSun) return;
        BlockLightRuntime runtime = BlockLightRuntime.Current;
        if (runtime == null || runtime.Sun.IsEmpty) return;
        // Only the client map the runtime tracks is overridden, and positions must be
        // non-negative, inside the map size, and below 32768 on Y (any bit above the low 15
        // rejects).
        if (__instance != runtime.Map || (posY & ~short.MaxValue) != 0 || (posX | posY | posZ) < 0
            || posX >= __instance.MapSizeX || posY >= __instance.MapSizeY || posZ >= __instance.MapSizeZ) return;

        LightTables tables = runtime.Tables;
        if (tables == null) return;
        try
        {
            long index = __instance.ChunkIndex3D(posX / ChunkSize, posY / ChunkSize, posZ / ChunkSize);
            byte[] values = runtime.Sun.Get(index);
            if (values == null) return;
            // Index within the chunk's sun array runs Y, then Z, then X, the same layout SunBake
            // publishes.
            int local = ((posY & Mask) * ChunkSize + (posZ & Mask)) * ChunkSize + (posX & Mask);
            byte raw = values[local];
            // NotBaked cells keep the vanilla value.
            if (raw != NotBaked) __result.A = tables.SunFraction(raw);
        }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightEntities, e); }
    }
}
