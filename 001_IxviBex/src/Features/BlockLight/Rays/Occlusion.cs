/*
 * Tests one voxel on a ray. Empty cells never block, and strongly absorbing blocks block when
 * their shape or fluid actually stops the ray. Anything left over is handed to the door and
 * trapdoor rules.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.BlockLight.Rays
{
    internal static class Occlusion
    {
        /// <summary>
        /// Absorption strictly above this counts as opaque; a value of exactly 32 does not.
        /// </summary>
        private const int OpaqueLightAbsorption = 32;

        internal static bool BlocksRay(
            in LightContext ctx,
            IWorldChunk chunk,
            int index3d,
            BlockPos pos,
            double startX,
            double startY,
            double startZ,
            double endX,
            double endY,
            double endZ)
        {
            int block = chunk.Data[index3d];
            if (block == 0) return false;
            if (chunk.GetLightAbsorptionAt(index3d, pos, ctx.BlockTypes) > OpaqueLightAbsorption
                && GeometryStops(ctx, chunk, index3d, block, pos, startX, startY, startZ, endX, endY, endZ))
            {
                return true;
            }
            // Also reached when an opaque block's geometry misses the segment, so a door-flagged
            // block still gets its own test.
            return DoorBlockers.BlocksRay(ctx, block, pos, startX, startY, startZ, endX, endY, endZ);
        }

        private static bool GeometryStops(
            in LightContext ctx,
            IWorldChunk chunk,
            int index3d,
            int blockId,
            BlockPos pos,
            double startX,
            double startY,
            double startZ,
            double endX,
            double endY,
            double endZ)
        {
            LightShape[] shapes = ctx.Profiles.Shapes;
            // Ids outside the profiles, or with no recorded shape, are treated as solid rather
            // than traced.
            if ((uint)blockId >= (uint)shapes.Length || shapes[blockId] == LightShape.None) return true;

            int fluidId = chunk.Data.GetFluid(index3d);
            // A fluid sharing the cell with a different block can block on its own, even when the
            // solid part's boxes miss the ray.
            if (fluidId != 0 && fluidId != blockId && (uint)fluidId < (uint)ctx.BlockTypes.Count)
            {
                Block fluid = ctx.BlockTypes[fluidId];
                if (fluid is not null && fluid.LightAbsorption > OpaqueLightAbsorption) return true;
            }

            Cuboidf[] boxes = ctx.BlockTypes[blockId].GetCollisionBoxes(ctx.BlockAccess, pos);
            // Without collision boxes at this position, the whole cell counts as blocking.
            if (boxes is null || boxes.Length == 0) return true;
            return RayGeometry.SegmentHitsBoxes(boxes, pos, startX, startY, startZ, endX, endY, endZ);
        }
    }
}
