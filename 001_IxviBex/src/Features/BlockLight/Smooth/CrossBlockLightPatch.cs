/*
 * Wraps cross meshing so that only the vertices it appends are relit. The prefix records each
 * pool's vertex count in a per-thread array and passes the pools on as state. The postfix relights
 * every vertex from the recorded count to the new end, using SmoothLight.TryPosition at the
 * vertex's position relative to the block. Vertices whose taps are all opaque keep the engine's
 * colour.
 */
using HarmonyLib;
using IxviBex.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Smooth;

/// <summary>
/// Relights ONLY the geometry cross meshing just appended this call.
/// </summary>
[EngineBinding(ModFeature.BlockLightSmoothCross)]
[HarmonyPatch(typeof(CrossTesselator), nameof(CrossTesselator.DrawCross))]
internal static class CrossBlockLightPatch
{
    private static readonly AccessTools.FieldRef<ChunkTesselator, int[]> _rgbsExt =
        AccessTools.FieldRefAccess<ChunkTesselator, int[]>("currentChunkRgbsExt");

    private static readonly AccessTools.FieldRef<ChunkTesselator, Block[]> _blocksExt =
        AccessTools.FieldRefAccess<ChunkTesselator, Block[]>("currentChunkBlocksExt");

    /// <summary>
    /// Thread-static, so calls on different threads never share counts; the prefix and postfix of
    /// one call read the same array.
    /// </summary>
    [ThreadStatic] private static int[]? _poolCounts;

    private static void Prefix(TCTCache vars, out MeshData[]? __state)
    {
        __state = null;
        // Leaving the state null turns the postfix into a no-op.
        if (!BlockLightGates.SmoothCross || !vars.aoAndSmoothShadows) return;

        try
        {
            MeshData[] pools = vars.tct.GetPoolForPass(vars.block.RenderPass,
                vars.block.DoNotRenderAtLod2 ? 2 : 1);
            // Reused across calls and replaced only when a longer pool array appears, so it can be
            // longer than pools.
            int[] counts = _poolCounts ?? (_poolCounts = new int[pools.Length]);
            if (counts.Length < pools.Length) counts = _poolCounts = new int[pools.Length];

            // Null pools are recorded as zero vertices.
            for (int i = 0; i < pools.Length; i++) counts[i] = pools[i]?.VerticesCount ?? 0;

            __state = pools;
        }
        catch (Exception e)
        {
            EngineCompat.Failed(ModFeature.BlockLightSmoothCross, e);
        }
    }

    private static void Postfix(TCTCache vars, MeshData[]? __state)
    {
        if (__state is null || _poolCounts is null) return;
        try
        {
            ChunkTesselator tct = vars.tct;
            int[] rgbs = _rgbsExt(tct);
            Block[] blocks = _blocksExt(tct);

            for (int p = 0; p < __state.Length; p++)
            {
                MeshData mesh = __state[p];
                // Pools that gained no vertices during this call are left alone.
                if (mesh is null || mesh.VerticesCount <= _poolCounts[p]) continue;
                Relight(mesh, _poolCounts[p], vars, rgbs, blocks);
            }
        }
        catch (Exception e)
        {
            EngineCompat.Failed(ModFeature.BlockLightSmoothCross, e);
        }
    }

    private static void Relight(MeshData mesh, int fromVertex, TCTCache vars, int[] rgbs, Block[] blocks)
    {
        float[] xyz = mesh.xyz;
        byte[] rgba = mesh.Rgba;
        int total = mesh.VerticesCount;
        int extIndex = vars.extIndex3d;
        float ox = vars.finalX, oy = vars.finalY, oz = vars.finalZ;

        for (int v = fromVertex; v < total; v++)
        {
            int i = v * 3;
            // Tall plants reach above the block; the height is capped so the taps stay beside it.
            float ly = xyz[i + 1] - oy;
            // At ly 1.5, by is 1, y0 is 1 and fy is 0, so only the layer directly above the block
            // is sampled; any taller vertex gets that same layer.
            if (ly > 1.5f) ly = 1.5f;

            // Positions are made relative to the block origin finalX/Y/Z, the per-block space
            // TryPosition works in.
            if (!SmoothLight.TryPosition(rgbs, blocks, extIndex, xyz[i] - ox, ly, xyz[i + 2] - oz, out int light)) continue;

            int r = v * 4;
            // Written low byte first, so each vertex's four bytes are the packed int in
            // little-endian order.
            rgba[r] = (byte)light;
            rgba[r + 1] = (byte)(light >> 8);
            rgba[r + 2] = (byte)(light >> 16);
            rgba[r + 3] = (byte)(light >> 24);
        }
    }
}
