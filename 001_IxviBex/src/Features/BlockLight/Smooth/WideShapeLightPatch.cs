/*
 * Wraps JSON model meshing so that shapes reaching well outside their block are relit where they
 * stick out. The prefix decides whether the source mesh is wide and caches that verdict per mesh.
 * For a wide mesh, it records every pool of every render pass at that LOD with its vertex count.
 * The postfix walks only the vertices appended during the call. For each one outside the unit
 * cube, it adds the per-channel difference between the smooth light at the vertex and at the
 * nearest point on the block. Vertices inside the block, and those where either sample finds only
 * opaque cells, keep the engine's colour.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using IxviBex.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Smooth;

/// <summary>
/// Relights shape geometry that leaves the block. Each vertex past the block is shifted by the
/// difference between the light at its own position and at the nearest point on the block.
/// CrossBlockLightPatch handles cross meshes.
/// </summary>
[EngineBinding(ModFeature.BlockLightSmoothWideShapes)]
[HarmonyPatch(typeof(JsonTesselator), nameof(JsonTesselator.AddJsonModelDataToMesh),
    new[] { typeof(MeshData), typeof(int), typeof(TCTCache), typeof(IMeshPoolSupplier),
        typeof(float[]), typeof(IJsonTesselatorHooks), typeof(int) })]
internal static class WideShapeLightPatch
{
    // How far past the block a shape may reach before it counts as wide.
    private const float Slack = 0.5f;

    private static readonly AccessTools.FieldRef<ChunkTesselator, int[]> _rgbsExt =
        AccessTools.FieldRefAccess<ChunkTesselator, int[]>("currentChunkRgbsExt");

    private static readonly AccessTools.FieldRef<ChunkTesselator, Block[]> _blocksExt =
        AccessTools.FieldRefAccess<ChunkTesselator, Block[]>("currentChunkBlocksExt");

    // The same source mesh tends to arrive several times in a row; the last verdict is kept.
    [ThreadStatic] private static MeshData? _lastMesh;
    // Meaningful only together with _lastMesh; both are per thread, so threads never read each
    // other's verdict.
    [ThreadStatic] private static bool _lastWide;

    // Geometry may land in any render pass's pools, so all of them are snapshotted.
    private static readonly int _renderPassCount = Enum.GetValues<EnumChunkRenderPass>().Length;

    private static void Prefix(MeshData sourceMesh, int lodlevel, TCTCache vars, out Snapshot? __state)
    {
        __state = null;
        // The gate, smooth shadows and a non-empty source mesh are all required; a null state
        // turns the postfix into a no-op.
        if (!BlockLightGates.SmoothWideShapes || !vars.aoAndSmoothShadows ||
            sourceMesh is null || sourceMesh.VerticesCount == 0) return;

        try
        {
            if (!ReachesBeyondBlock(sourceMesh)) return;

            ChunkTesselator tct = vars.tct;
            MeshData[] first = tct.GetPoolForPass(EnumChunkRenderPass.Opaque, lodlevel);
            // With no opaque pools at this LOD, no snapshot is taken at all.
            if (first.Length == 0) return;

            // Sized for every pass upfront.
            Snapshot snapshot = new(_renderPassCount * first.Length);
            // n counts the slots filled across all passes; its bound stops recording once the
            // arrays sized from the opaque pass are full.
            int n = 0;
            for (int p = 0; p < _renderPassCount; p++)
            {
                // Pass 0 reuses the array already fetched above.
                MeshData[] pools = p == 0 ? first : tct.GetPoolForPass((EnumChunkRenderPass)p, lodlevel);
                for (int j = 0; j < pools.Length && n < snapshot.Pools.Length; n++, j++)
                {
                    MeshData m = pools[j];
                    snapshot.Pools[n] = m;
                    // Null pool slots record zero and are skipped by the postfix.
                    snapshot.Counts[n] = m?.VerticesCount ?? 0;
                }
            }
            // Length can be smaller than the arrays when passes have fewer pools.
            snapshot.Length = n;
            __state = snapshot;
        }
        catch (Exception e)
        {
            EngineCompat.Failed(ModFeature.BlockLightSmoothWideShapes, e);
        }
    }

    private static void Postfix(TCTCache vars, Snapshot? __state)
    {
        if (__state is null) return;
        try
        {
            ChunkTesselator tct = vars.tct;
            int[] rgbs = _rgbsExt(tct);
            Block[] blocks = _blocksExt(tct);

            for (int p = 0; p < __state.Length; p++)
            {
                MeshData mesh = __state.Pools[p];
                int fromVertex = __state.Counts[p];
                // Null or unchanged pools are skipped; fromVertex is where this call's geometry
                // begins.
                if (mesh is null || mesh.VerticesCount <= fromVertex) continue;
                Relight(mesh, fromVertex, vars, rgbs, blocks);
            }
        }
        catch (Exception e)
        {
            EngineCompat.Failed(ModFeature.BlockLightSmoothWideShapes, e);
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
            float lx = xyz[i] - ox, ly = xyz[i + 1] - oy, lz = xyz[i + 2] - oz;

            // Vertices inside the block keep the engine's light.
            if (lx is >= 0f and <= 1.0f && ly is >= 0f and <= 1.0f && lz is >= 0f and <= 1.0f) continue;

            // The nearest point on the block is the vertex clamped into 0..1 on each axis.
            float tx = Math.Clamp(lx, 0f, 1f), ty = Math.Clamp(ly, 0f, 1f), tz = Math.Clamp(lz, 0f, 1f);
            // Neither sample position is capped; TryPosition's base clamp keeps distant vertices
            // inside the padded arrays.
            if (!SmoothLight.TryPosition(rgbs, blocks, extIndex, lx, ly, lz, out int here)) continue;
            if (!SmoothLight.TryPosition(rgbs, blocks, extIndex, tx, ty, tz, out int atEdge)) continue;

            // For example, red 180 at the vertex and 120 at the edge adds 60, turning an engine
            // byte of 150 into 210; a byte of 230 clamps to 255.
            Shift(rgba, v * 4, here, atEdge);
        }
    }

    // Only the delta moves, so light that is uniform around the block passes through untouched.
    private static void Shift(byte[] rgba, int rgbaIndex, int here, int atEdge)
    {
        // All four bytes, alpha included.
        for (int channel = 0; channel < 4; channel++)
        {
            int shift = channel * 8;
            // Channel k reads bits 8k to 8k+7 of both ints and adjusts rgba byte k, following the
            // same low-byte-first order.
            int delta = (here >> shift & 0xFF) - (atEdge >> shift & 0xFF);
            if (delta != 0) rgba[rgbaIndex + channel] = (byte)Math.Clamp(rgba[rgbaIndex + channel] + delta, 0, 255);
        }
    }

    /// <summary>The engine's pools exactly, with how many vertices each held before the patch ran.</summary>
    private sealed class Snapshot(int size)
    {
        internal readonly MeshData[] Pools = new MeshData[size];
        internal readonly int[] Counts = new int[size];
        internal int Length;
    }

    // Holds one verdict per source mesh; an entry goes away when its mesh is collected, so the
    // table never keeps meshes alive.
    private static readonly ConditionalWeakTable<MeshData, StrongBox<bool>> _wideMeshes = new();

    // A shape counts as wide when any coordinate lies more than half a block outside the unit cube.
    private static bool ReachesBeyondBlock(MeshData sourceMesh)
    {
        // A repeated call with the same mesh skips the table lookup.
        if (ReferenceEquals(_lastMesh, sourceMesh)) return _lastWide;

        // Measure runs only the first time a mesh is seen; later lookups reuse the boxed verdict.
        bool wide = _wideMeshes.GetValue(sourceMesh, Measure).Value;
        _lastMesh = sourceMesh;
        _lastWide = wide;
        return wide;
    }

    private static StrongBox<bool> Measure(MeshData mesh)
    {
        float[] xyz = mesh.xyz;
        int total = mesh.VerticesCount * 3;
        // Missing coordinates, or fewer floats than the vertex count needs, count as not wide.
        if (xyz is null || total > xyz.Length) return new StrongBox<bool>(false);

        for (int i = 0; i < total; i++)
        {
            float v = xyz[i];
            // A single coordinate below −0.5 or above 1.5 is enough; a vertex at y 1.6 marks the
            // whole mesh wide.
            if (v is < -0.5f or > 1.5f) return new StrongBox<bool>(true);
        }
        return new StrongBox<bool>(false);
    }
}
