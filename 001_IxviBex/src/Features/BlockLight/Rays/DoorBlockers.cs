/*
 * Decides whether doors, door multiblock parts and trapdoors stop a light ray, and tells the light
 * caches when such a block changes. A block blocks only if its profile marks it, its entity says
 * it is airtight, and the ray segment crosses its current collision boxes. The kick methods
 * collect every affected cell of a door or trapdoor and invalidate the sun columns and blocker
 * data there. Failures are reported to the feature rather than thrown.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Bake;

namespace IxviBex.Features.BlockLight.Rays
{
    internal static class DoorBlockers
    {
        internal static bool BlocksRay(
            in LightContext ctx,
            int blockId,
            BlockPos pos,
            double startX,
            double startY,
            double startZ,
            double endX,
            double endY,
            double endZ)
        {
            LightBlockerKind[] kinds = ctx.Profiles.BlockerKinds;
            // The unsigned compare also rejects negative ids, and ids newer than the profile
            // arrays count as not blocking.
            if ((uint)blockId >= (uint)kinds.Length) return false;

            LightBlockerKind kind = kinds[blockId];
            if (kind == LightBlockerKind.None) return false;

            Block block = ctx.BlockTypes[blockId];
            // Either flag can qualify the block, but in both cases the segment must also cross the
            // block's collision boxes at this position.
            return ((kind & LightBlockerKind.Door) != 0 && DoorBlocks(ctx.BlockAccess, block, pos)
                    || (kind & LightBlockerKind.Trapdoor) != 0 && TrapdoorBlocks(block, ctx.BlockAccess, pos))
                && RayGeometry.SegmentHitsCollisionBoxes(ctx.BlockAccess, block, pos, startX, startY, startZ, endX, endY, endZ);
        }

        private static bool DoorBlocks(IBlockAccessor blockAccess, Block block, BlockPos pos)
        {
            return TryGetDoor(blockAccess, block, pos, out BEBehaviorDoor door) && CanBlock(door, pos);
        }

        private static bool TrapdoorBlocks(Block block, IBlockAccessor blockAccess, BlockPos pos)
        {
            // A trapdoor counts only when its block behavior is airtight and an entity with the
            // trapdoor behavior exists at the cell.
            return block.GetBehavior<BlockBehaviorTrapDoor>()?.airtight == true
                && blockAccess.GetBlockEntity(pos)?.GetBehavior<BEBehaviorTrapDoor>() is not null;
        }

        private static bool TryGetDoor(
            IBlockAccessor blockAccess,
            Block block,
            BlockPos pos,
            out BEBehaviorDoor door)
        {
            door = blockAccess.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDoor>();
            if (door is not null) return true;

            // A multiblock part has no door entity of its own. OffsetInv leads from the part back
            // to the cell holding the controlling entity.
            if (block is not BlockMultiblock multi) return false;
            door = blockAccess.GetBlockEntity(pos.AddCopy(multi.OffsetInv))?.GetBehavior<BEBehaviorDoor>();
            return door is not null;
        }

        private static bool CanBlock(BEBehaviorDoor door, BlockPos pos)
        {
            if (door.doorBh?.airtight != true) return false;

            RelaxedReadOnlyDictionary<string, string> variant = door.Block.Variant;
            // A windowed door blocks only in cells at or below the door entity's Y, so cells above
            // it let light pass. A null variant, a null style or any other style blocks in every
            // cell.
            return variant is null
                || variant["style"]?.Contains("windowed") != true
                || pos.InternalY - door.Pos.InternalY <= 0;
        }

        internal static void KickDoor(BEBehaviorDoor door)
        {
            try
            {
                if (door?.Api is null)
                {
                    return;
                }

                // The set merges cells reached through both the door and its paired neighbours.
                HashSet<BlockPos> positions = new HashSet<BlockPos>();
                CollectPieces(door, positions);

                BEBehaviorDoor left = door.LeftDoor;
                // The reference checks keep a door that is its own neighbour, or one door paired
                // on both sides, from being walked twice.
                if (!ReferenceEquals(left, door)) CollectPieces(left, positions);
                BEBehaviorDoor right = door.RightDoor;
                if (!ReferenceEquals(right, door) && !ReferenceEquals(right, left)) CollectPieces(right, positions);

                foreach (BlockPos pos in positions) Kick(pos);
            }
            catch (Exception error)
            {
                EngineCompat.Failed(ModFeature.BlockLightDoors, error);
            }
        }

        internal static void KickTrapdoor(BEBehaviorTrapDoor trapdoor)
        {
            try
            {
                // Non-airtight trapdoors never block in TrapdoorBlocks, so changing them needs no
                // invalidation.
                if (trapdoor?.Api is null
                    || trapdoor.Blockentity.Block.GetBehavior<BlockBehaviorTrapDoor>()?.airtight != true) return;
                Kick(trapdoor.Pos);
            }
            catch (Exception error)
            {
                EngineCompat.Failed(ModFeature.BlockLightDoors, error);
            }
        }

        private static void CollectPieces(BEBehaviorDoor door, HashSet<BlockPos> positions)
        {
            if (door?.Api is null || door.doorBh is null) return;

            door.doorBh.IterateOverEach(
                door.Pos,
                door.RotateYRad,
                door.InvertHandles,
                (pos) =>
                {
                    // Cells that CanBlock rejects, such as the upper cells of a windowed door, are
                    // left out because they never blocked.
                    if (CanBlock(door, pos))
                    {
                        // Copies the position so the stored entries don't depend on the instance
                        // the callback receives.
                        positions.Add(pos.Copy());
                    }
                    return true;
                });
        }

        private static void Kick(BlockPos pos)
        {
            SunSchedule.InvalidateColumnsAt(pos.X, pos.InternalY, pos.Z);
            // Sun columns are always invalidated; blocker data is invalidated only below this Y.
            if (pos.InternalY < 32768)
            {
                BlockLightRuntime.Current?.Blockers.InvalidateAt(pos.X, pos.Z);
            }
        }
    }
}
