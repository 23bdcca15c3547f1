/*
 * After BeforeRender, overwrites the renderer's lightrgbs vector in place with a trilinear blend
 * of the eight block cells around a point taken from the entity's selection box. Opaque or missing
 * cells are skipped and the remaining weights are renormalized. If no tap is usable, or a needed
 * field or box is absent, the engine's sample stays.
 */
using HarmonyLib;
using IxviBex.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxviBex.Features.BlockLight.Smooth;

/// <summary>Smooths an entity's two sampled light values instead of changing how they are sampled.</summary>
[EngineBinding(ModFeature.BlockLightSmoothEntities)]
[HarmonyPatch(typeof(EntityShapeRenderer), nameof(EntityShapeRenderer.BeforeRender))]
internal static class EntityLightPatch
{
    private static readonly AccessTools.FieldRef<EntityShapeRenderer, Vec4f> _lightRgbs =
        AccessTools.FieldRefAccess<EntityShapeRenderer, Vec4f>("lightrgbs");

    // One reusable tap position per thread.
    [ThreadStatic] private static BlockPos? _tapPos;

    private static void Postfix(EntityShapeRenderer __instance)
    {
        if (!BlockLightGates.SmoothEntities) return;

        try
        {
            Entity entity = __instance.entity;
            Vec4f lightRgbs = _lightRgbs(__instance);
            if (entity is null || lightRgbs is null) return;
            // Both boxes are required; an entity without them keeps the engine's light.
            if (entity.SelectionBox is not Cuboidf box || entity.OriginSelectionBox is not Cuboidf origin) return;

            // Center of the selection box, taken relative to the entity position.
            EntityPos pos = entity.Pos;
            // X and Z are shifted by how far the selection box's X1/Z1 lie from the origin box's;
            // Y is the midpoint of the box's Y1..Y2 above the entity.
            double cx = pos.X + (box.X1 - origin.X1);
            double cz = pos.Z + (box.Z1 - origin.Z1);
            double cy = pos.Y + (box.Y1 + box.Y2) * 0.5f;

            // The vector is the renderer's own object, so Sample writes straight into the values
            // it will render with.
            Sample(__instance.capi.World.BlockAccessor, cx, cy, cz, pos.Dimension, lightRgbs);
        }
        catch (Exception e)
        {
            EngineCompat.Failed(ModFeature.BlockLightSmoothEntities, e);
        }
    }

    private static void Sample(IBlockAccessor accessor, double px, double py, double pz, int dimension, Vec4f into)
    {
        // The cell centers below sit at i+0.5.
        double qx = px - 0.5, qy = py - 0.5, qz = pz - 0.5;
        // For example, px 10.5 gives qx 10, x0 10 and fx 0, so only cells at x 10 carry weight; px
        // 10.8 gives weight 0.7 to x 10 and 0.3 to x 11.
        int x0 = (int)Math.Floor(qx);
        int y0 = (int)Math.Floor(qy);
        int z0 = (int)Math.Floor(qz);
        float fx = (float)(qx - x0), fy = (float)(qy - y0), fz = (float)(qz - z0);
        float cx = 1f - fx, cy = 1f - fy, cz = 1f - fz;

        float r = 0f, g = 0f, b = 0f, a = 0f, weight = 0f;
        // Created once per thread and reused, so sampling allocates no position.
        BlockPos tapPos = _tapPos ??= new BlockPos(0);
        // Reset on every call, because the reused position may still carry another entity's
        // dimension.
        tapPos.SetDimension(dimension);
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks the x corner, bit 1 the y corner and bit 2 the z corner.
            int dx = i & 1, dy = (i >> 1) & 1, dz = (i >> 2) & 1;
            // Every non-opaque corner takes weight, air included; the sum is renormalized below.
            float wt = (dx == 0 ? cx : fx) * (dy == 0 ? cy : fy) * (dz == 0 ? cz : fz);
            if (wt <= 0f) continue;

            tapPos.Set(x0 + dx, y0 + dy, z0 + dz);
            Block? block = accessor.GetBlock(tapPos);
            if (block is null || block.AllSidesOpaque) continue;
            Vec4f q = accessor.GetLightRGBs(tapPos);
            r += q.R * wt; g += q.G * wt; b += q.B * wt; a += q.A * wt;
            weight += wt;
        }
        // No usable tap: the engine's own sample stays.
        if (weight <= 0f) return;

        float norm = 1f / weight;
        // Dividing by the kept weight makes the surviving taps sum to one; two taps of 0.25 each
        // become 0.5 each.
        into.R = r * norm; into.G = g * norm; into.B = b * norm; into.A = a * norm;
    }
}
