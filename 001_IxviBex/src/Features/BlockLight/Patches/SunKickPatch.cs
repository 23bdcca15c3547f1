/*
 * Before the engine updates sunlight for a changed block on the client map, marks the affected sun
 * columns stale so they re-bake. Strongly absorbing changes also drop the cached blocker heights
 * for that x,z.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.Common;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Bake;

namespace IxviBex.Features.BlockLight.Patches;

// placement and edits light through UpdateSunLight while the propagated skylight is also stale
[HarmonyPatch(typeof(ChunkIlluminator), "UpdateSunLight")]
[EngineBinding(ModFeature.BlockLightSun)]
internal static class SunKickPatch
{
    private static readonly AccessTools.FieldRef<ChunkIlluminator, IChunkProvider> ChunkProvider =
        AccessTools.FieldRefAccess<ChunkIlluminator, IChunkProvider>("chunkProvider");

    private static void Prefix(ChunkIlluminator __instance, int posX, int posY, int posZ, int oldAbsorb, int newAbsorb)
    {
        if (!BlockLightGates.DirectionalSun) return;
        try
        {
            BlockLightRuntime runtime = BlockLightRuntime.Current;
            // Only an illuminator whose chunk provider is the runtime's client map is handled; any
            // other returns.
            if (runtime == null || !runtime.IsClientMap(ChunkProvider(__instance))) return;
            SunSchedule.InvalidateColumnsAt(posX, posY, posZ);
            // The larger of old and new absorption is tested, so both placing and removing a block
            // above 32 invalidate blockers.
            if (Math.Max(oldAbsorb, newAbsorb) > 32) runtime.Blockers.InvalidateAt(posX, posZ);
        }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightSun, e); }
    }
}
