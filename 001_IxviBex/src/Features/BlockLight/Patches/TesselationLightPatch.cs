/*
 * After the chunk tesselator begins a chunk and reports success, rewrites the sun byte of its
 * extended light array with baked values through MeshLightOverride.Apply. Failures go to
 * EngineCompat.Failed.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Mesh;

namespace IxviBex.Features.BlockLight.Patches;

// overrides the sun channel in the 34-cube the chunk renders with
[HarmonyPatch(typeof(ChunkTesselator), "BeginProcessChunk")]
[EngineBinding(ModFeature.BlockLightMesh)]
internal static class TesselationLightPatch
{
    /// <summary>
    /// The tesselator's private light array for the chunk plus a one-block border, read on each
    /// call through a field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<ChunkTesselator, int[]> RgbsExt =
        AccessTools.FieldRefAccess<ChunkTesselator, int[]>("currentChunkRgbsExt");

    private static void Postfix(ChunkTesselator __instance, int chunkX, int chunkY, int chunkZ, bool __result)
    {
        if (!__result || !BlockLightGates.DirectionalSun) return;
        BlockLightRuntime runtime = BlockLightRuntime.Current;
        if (runtime == null || runtime.Sun.IsEmpty) return;
        try { MeshLightOverride.Apply(runtime, RgbsExt(__instance), chunkX, chunkY, chunkZ); }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightMesh, e); }
    }
}
