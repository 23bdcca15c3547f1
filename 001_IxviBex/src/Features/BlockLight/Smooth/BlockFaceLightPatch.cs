/*
 * Runs after the engine computes a block face's light. When smoothing is on, it replaces the
 * result with SmoothLight.Face's corner average, reading the tesselator's extended light and block
 * arrays through field accessors. The four corner values go into the cache's corner array, and
 * their sum becomes the returned value.
 */
using HarmonyLib;
using IxviBex.Core;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Smooth;

/// <summary>Every block face's corner light recomputed through SmoothLight.</summary>
[EngineBinding(ModFeature.BlockLightSmoothFaces)]
[HarmonyPatch(typeof(TCTCache), nameof(TCTCache.CalcBlockFaceLight))]
internal static class BlockFaceLightPatch
{
    private static readonly AccessTools.FieldRef<ChunkTesselator, int[]> _rgbsExt =
        AccessTools.FieldRefAccess<ChunkTesselator, int[]>("currentChunkRgbsExt");

    private static readonly AccessTools.FieldRef<ChunkTesselator, Block[]> _blocksExt =
        AccessTools.FieldRefAccess<ChunkTesselator, Block[]>("currentChunkBlocksExt");

    private static void Postfix(TCTCache __instance, int tileSide, int extNeibIndex3d, ref long __result)
    {
        // Both the feature gate and the engine's smooth-shadow flag must be on; otherwise the
        // engine's value stands.
        if (!BlockLightGates.SmoothFaces || !__instance.aoAndSmoothShadows) return;

        try
        {
            // Sides the block marks for ambient occlusion keep the engine's own light.
            if (__instance.block.SideAo[tileSide]) return;

            int[] rgbs = _rgbsExt(__instance.tct);
            Block[] blocks = _blocksExt(__instance.tct);
            // The light of the neighbour cell the face looks into becomes the base face light that
            // each corner starts from.
            __result = SmoothLight.Face(rgbs, blocks, __instance.extIndex3d, tileSide,
                rgbs[extNeibIndex3d], __instance.CurrentLightRGBByCorner);
        }
        catch (Exception e)
        {
            // If anything throws before the assignment, the engine's own result is kept.
            EngineCompat.Failed(ModFeature.BlockLightSmoothFaces, e);
        }
    }
}
