/*
 * Runs the per-frame visibility gates over an already collected light list, writing results into
 * ShadowSlots by light index. MarkOnScreen tests each light's range sphere against the frustum.
 * MarkFluid decides per light whether its render slot also gets fluid layers: first an inner
 * radius around the player, then distance from the eye, a small frustum sphere and a voxel ray
 * walk for occlusion. The ray walk reuses one BlockPos, so every pass on an instance shares that
 * scratch.
 */
using IxviBex.Features.DynamicShadows.Casting;
using IxviBex.Features.DynamicShadows.Scheduling;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Lights;

/// <summary>
/// Which cube slots are worth rendering this frame: marks each light as on screen or not, and
/// decides which slots also pull the fluid-volumetric layers.
/// </summary>
internal sealed class LightVisibility
{
    /// <summary>Frustum radius used for the on-screen test of the fluid visibility gate.</summary>
    private const float LampViewRadius = 2f;

    /// <summary>Reused walker: constructing one per fluid-visibility test would allocate in the
    /// per-frame visibility pass.</summary>
    private readonly BlockPos _occPos = new(0);

    /// <summary>
    /// Marks each light visible when its range sphere intersects the view frustum.
    /// </summary>
    internal void MarkOnScreen(ClientMain game, ShadowLight[] lights, int count, ShadowSlots slots)
    {
        for (int i = 0; i < count; i++)
        {
            ref ShadowLight light = ref lights[i];
            // Slot index equals light index, and the sphere radius is the light's range, so a
            // light whose centre is off screen but whose reach overlaps the view still counts.
            slots.SetVisible(i, InFrustum(game, light.WorldX, light.WorldY, light.WorldZ, light.Range));
        }
    }

    /// <summary>
    /// Which slots also pull the fluid-volumetric layers. Only considered when grass and animated
    /// shadows are both enabled and the slot's tier has foliage layers.
    ///
    /// Within the fluid radius of the player this returns true. Outside it the source has to be
    /// within the fluid view distance of the eye, on screen, and not hidden behind an opaque block.
    /// </summary>
    internal void MarkFluid(ClientMain game, ShadowLight[] lights, int count, Vec3d camPos, DynamicShadowsConfig cfg, ShadowSlots slots, CubeTextures targets)
    {
        // A player entity is required, because EntityPlayer is dereferenced without a check.
        EntityPos own = game.EntityPlayer.Pos;

        // The inner radius is measured from the player position, while the far test measures from
        // the eye: camera position plus the local eye offset.
        double oeX = own.X;
        double oeY = own.Y;
        double oeZ = own.Z;

        Vec3d local = game.EntityPlayer.LocalEyePos;
        double eyeX = camPos.X + (local?.X ?? 0);
        double eyeY = camPos.Y + (local?.Y ?? 0);
        double eyeZ = camPos.Z + (local?.Z ?? 0);

        // Radii are squared once so each light compares without a square root; for example,
        // FluidRadius 8 gives 64.
        double innerSq = cfg.FluidRadius * (double)cfg.FluidRadius;
        double viewFar = cfg.FluidViewDistance;
        double viewSq = viewFar * viewFar;

        bool fluidNear = cfg.GrassShadows && cfg.AnimatedShadows;
        IBlockAccessor blocks = game.BlockAccessor;

        for (int i = 0; i < count; i++)
        {
            ref ShadowLight light = ref lights[i];

            double wx = light.WorldX;
            double wy = light.WorldY;
            double wz = light.WorldZ;

            bool near = false;
            // A negative render slot means the light has no slot this frame, so its fluid flag
            // stays false.
            int slot = slots.RenderSlot(i);

            if (fluidNear && slot >= 0 && targets.HasFoliageLayers(slots.TierOf(slot)))
            {
                double dxe = wx - oeX;
                double dye = wy - oeY;
                double dze = wz - oeZ;

                if (dxe * dxe + dye * dye + dze * dze <= innerSq)
                {
                    near = true;
                }
                // A zero view distance disables everything outside the inner radius.
                else if (viewFar > 0)
                {
                    // Distance first, then the screen test, and the block walk last.
                    double dx = wx - eyeX;
                    double dy = wy - eyeY;
                    double dz = wz - eyeZ;

                    // The frustum test uses a fixed 2-block radius rather than the range, so the
                    // source itself must be on screen, and the ray walk runs only after both
                    // earlier tests pass.
                    near = dx * dx + dy * dy + dz * dz <= viewSq && InFrustum(game, wx, wy, wz, LampViewRadius) && !Occluded(blocks, eyeX, eyeY, eyeZ, wx, wy, wz);
                }
            }

            // Every index below count is written on each call, whether or not the gate was
            // considered.
            slots.SetFluid(i, near);
        }
    }

    /// <summary>
    /// True when the segment runs into a solid block between the eye and the light.
    /// Amanatides-Woo voxel DDA: neighbours in ray order, so the first opaque block met is the
    /// hit and nothing nearer is skipped. Allocation-free: the walker plus three divisions.
    /// Segments shorter than two blocks are never occluded.
    /// </summary>
    private bool Occluded(IBlockAccessor blocks, double ex, double ey, double ez, double lx, double ly, double lz)
    {
        double dx = lx - ex;
        double dy = ly - ey;
        double dz = lz - ez;
        // The squared threshold of 4.0 is a segment length of 2.
        if (dx * dx + dy * dy + dz * dz < 4.0)
        {
            return false;
        }

        // Start and end cells are the floors of the endpoints; the end cell holding the light is
        // never tested.
        int x = (int)Math.Floor(ex);
        int y = (int)Math.Floor(ey);
        int z = (int)Math.Floor(ez);
        int xe = (int)Math.Floor(lx);
        int ye = (int)Math.Floor(ly);
        int ze = (int)Math.Floor(lz);

        int sx = Math.Sign(dx);
        int sy = Math.Sign(dy);
        int sz = Math.Sign(dz);

        // The parameter t runs from 0 at the eye to 1 at the light, so these values are the t step
        // per whole cell; dx of 4 gives 0.25, and an axis with no motion gets infinity and is
        // never chosen.
        double ax = sx != 0 ? 1.0 / Math.Abs(dx) : double.PositiveInfinity;
        double ay = sy != 0 ? 1.0 / Math.Abs(dy) : double.PositiveInfinity;
        double az = sz != 0 ? 1.0 / Math.Abs(dz) : double.PositiveInfinity;

        // Parameter at which the ray crosses the first boundary on each axis.
        double tx = sx > 0 ? (x + 1 - ex) / dx : sx < 0 ? (x - ex) / dx : double.PositiveInfinity;
        double ty = sy > 0 ? (y + 1 - ey) / dy : sy < 0 ? (y - ey) / dy : double.PositiveInfinity;
        double tz = sz > 0 ? (z + 1 - ez) / dz : sz < 0 ? (z - ez) / dz : double.PositiveInfinity;

        while (true)
        {
            // The axis with the nearest next boundary steps, ties favouring x and then y. With eye
            // x 0.5 and dx 4, x boundaries fall at t 0.125, 0.375, 0.625, 0.875, and the next,
            // 1.125, ends the walk clear.
            if (tx <= ty && tx <= tz)
            {
                if (tx > 1.0) return false;
                x += sx; tx += ax;
            }
            else if (ty <= tz)
            {
                if (ty > 1.0) return false;
                y += sy; ty += ay;
            }
            else
            {
                if (tz > 1.0) return false;
                z += sz; tz += az;
            }

            // Reaching the light's own cell ends the walk clear, so a light inside an opaque block
            // is not hidden by that block.
            if (x == xe && y == ye && z == ze)
            {
                return false;
            }

            _occPos.Set(x, y, z);
            Block block = blocks.GetBlock(_occPos);
            // Only blocks opaque on all sides stop the ray; null or partly open blocks let it
            // continue.
            if (block != null && block.AllSidesOpaque)
            {
                return true;
            }
        }
    }

    private static bool InFrustum(ClientMain game, double x, double y, double z, float radius)
    {
        try
        {
            // A NullReferenceException from the culler counts the sphere as visible, so no light
            // is dropped.
            return game.frustumCuller.SphereInFrustum(x, y, z, radius);
        }
        catch (NullReferenceException)
        {
            return true;
        }
    }
}
