/*
 * Precomputes, per block id, whether a block can act as a door or trapdoor blocker and whether its
 * collision shape fills the whole cell. Ray tests then read flat arrays instead of querying
 * behaviors at every step. Profiles are cached per block-list instance in a weak table, and again
 * in a per-thread last-used slot. They are rebuilt when the list has grown past the arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxviBex.Features.BlockLight.Rays
{
    internal sealed class BlockProfiles
    {
        /// <summary>
        /// Both arrays are indexed by block id and are as long as the block list was at build time,
        /// so later ids fall outside them.
        /// </summary>
        internal readonly LightBlockerKind[] BlockerKinds;
        internal readonly LightShape[] Shapes;

        /// <summary>
        /// Per-thread fast path that skips the weak-table lookup when the same list is asked for
        /// again.
        /// </summary>
        [ThreadStatic] private static IList<Block> lastBlockTypes;
        [ThreadStatic] private static BlockProfiles lastProfiles;

        /// <summary>
        /// Keyed by list identity, so a replaced list gets its own entry, and the old entry can be
        /// collected with its list.
        /// </summary>
        private static readonly ConditionalWeakTable<IList<Block>, BlockProfiles> Cache = new();

        private BlockProfiles(LightBlockerKind[] blockerKinds, LightShape[] shapes)
        {
            BlockerKinds = blockerKinds;
            Shapes = shapes;
        }

        internal static BlockProfiles For(IList<Block> blockTypes)
        {
            int liveCount = blockTypes.Count;
            // A longer list means blocks were added after the build, so the stored arrays are too
            // short and the slow path rebuilds them.
            if (ReferenceEquals(lastBlockTypes, blockTypes) && lastProfiles.Shapes.Length >= liveCount)
            {
                return lastProfiles;
            }

            BlockProfiles profiles = Cache.GetValue(blockTypes, Build);
            if (profiles.Shapes.Length < liveCount)
            {
                profiles = Build(blockTypes);
                Cache.AddOrUpdate(blockTypes, profiles);
            }
            lastBlockTypes = blockTypes;
            lastProfiles = profiles;
            return profiles;
        }

        private static BlockProfiles Build(IList<Block> blockTypes)
        {
            int count = blockTypes.Count;
            LightBlockerKind[] blockerKinds = new LightBlockerKind[count];
            LightShape[] shapes = new LightShape[count];
            for (int i = 0; i < count; i++)
            {
                Block block = blockTypes[i];
                if (block is null) continue;
                // Multiblock parts are flagged as doors too. DoorBlockers later resolves them to a
                // controlling door entity or lets them pass.
                if (block.GetBehavior<BlockBehaviorDoor>() is not null || block is BlockMultiblock) blockerKinds[i] |= LightBlockerKind.Door;
                if (block.GetBehavior<BlockBehaviorTrapDoor>() is not null) blockerKinds[i] |= LightBlockerKind.Trapdoor;
                shapes[i] = Classify(block);
            }
            return new BlockProfiles(blockerKinds, shapes);
        }

        private static LightShape Classify(Block block)
        {
            if (block is BlockMicroBlock) return LightShape.Partial;

            Cuboidf[] boxes = block.CollisionBoxes;
            if (boxes is null || boxes.Length == 0) return LightShape.FullCube;
            // Only a single box covering the unit cell from 0 to 1 on every axis counts as full.
            // Several boxes, or any smaller box, make the shape partial.
            if (boxes.Length != 1 || !FillsCell(boxes[0])) return LightShape.Partial;
            return LightShape.FullCube;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool FillsCell(Cuboidf box)
        {
            return box.MinX <= 0f && box.MinY <= 0f && box.MinZ <= 0f
                && box.MaxX >= 1f && box.MaxY >= 1f && box.MaxZ >= 1f;
        }
    }
}
