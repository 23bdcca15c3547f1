/*
 * Geometry helpers for the light rays: the first cell-boundary crossing of a grid traversal, and
 * segment tests against a block's boxes placed at its position.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.BlockLight.Rays
{
    internal static class RayGeometry
    {
        /// <summary>
        /// Ray distance from start to the first cell boundary along one axis, for a direction
        /// component dir whose sign is step. A zero step never crosses, so it gives infinity.
        /// </summary>
        internal static double FirstVoxelCrossing(double start, float dir, int step)
        {
            if (step == 0) return double.PositiveInfinity;
            double cell = Math.Floor(start);
            return step > 0 ? (cell + 1 - start) / dir : (start - cell) / -dir;
        }

        /// <summary>
        /// Whether the segment from (sx, sy, sz) to (ex, ey, ez) passes through any of the
        /// block-local boxes moved to pos.
        /// </summary>
        internal static bool SegmentHitsBoxes(Cuboidf[] boxes, BlockPos pos, double sx, double sy, double sz, double ex, double ey, double ez)
        {
            for (int i = 0; i < boxes.Length; i++)
            {
                Cuboidf b = boxes[i];
                if (b is null) continue;
                double t0 = 0, t1 = 1;
                if (Slab(sx, ex - sx, pos.X + b.X1, pos.X + b.X2, ref t0, ref t1)
                    && Slab(sy, ey - sy, pos.Y + b.Y1, pos.Y + b.Y2, ref t0, ref t1)
                    && Slab(sz, ez - sz, pos.Z + b.Z1, pos.Z + b.Z2, ref t0, ref t1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The block's collision boxes at pos against the segment; a block without boxes never hits.</summary>
        internal static bool SegmentHitsCollisionBoxes(IBlockAccessor blockAccess, Block block, BlockPos pos, double sx, double sy, double sz, double ex, double ey, double ez)
        {
            Cuboidf[] boxes = block.GetCollisionBoxes(blockAccess, pos);
            return boxes is not null && boxes.Length > 0 && SegmentHitsBoxes(boxes, pos, sx, sy, sz, ex, ey, ez);
        }

        // Narrows [t0, t1] to the part of the segment inside min..max on one axis; false once empty.
        private static bool Slab(double start, double delta, double min, double max, ref double t0, ref double t1)
        {
            if (Math.Abs(delta) < 1e-12) return start >= min && start <= max;
            double a = (min - start) / delta, b = (max - start) / delta;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }
    }
}
