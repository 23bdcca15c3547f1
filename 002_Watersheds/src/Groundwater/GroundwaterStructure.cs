/*
 * Decides where seeps may appear by matching block code paths. IsValidGroundwaterBlock classifies
 * a single block. ValidateWallConnectivity counts qualifying blocks in a diamond around a wall on
 * that wall's Y level. FindValidDrippingWalls applies both checks to the four horizontal
 * neighbours of a position and returns the ones that pass. A radius of r reads up to 2r²+2r+1
 * blocks for each wall.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Watersheds.Config;

namespace Watersheds.Groundwater
{
    /// <summary>
    /// Groundwater structure functions for detecting valid seep walls.
    /// </summary>
    public static class GroundwaterStructure
    {
        private static readonly string[] PorousStoneTypes = new[]
        {
            "sandstone",
            "limestone",
            "chalk",
            "conglomerate",
            "bauxite",
            "dolostone",
            "pumice"
        };

        /// <summary>
        /// True when the block is material groundwater can seep through: soil, gravel,
        /// cracked blocks or one of the porous stone types.
        /// </summary>
        public static bool IsValidGroundwaterBlock(Block block)
        {
            // Unknown or codeless blocks never qualify.
            if (block?.Code?.Path == null)
            {
                return false;
            }

            string path = block.Code.Path;

            // Soil, gravel and cracked blocks
            if (path.StartsWith("soil-") || path.StartsWith("gravel-") || path.Contains("cracked"))
            {
                return true;
            }

            // Porous stone types
            foreach (string porous in PorousStoneTypes)
            {
                // This is a substring test, so any path containing one of these names qualifies,
                // whatever its prefix or suffix.
                if (path.Contains(porous))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check that wall block has enough contiguous same-type neighbors in a cross pattern.
        /// Uses Manhattan distance on horizontal plane at the wall's own Y level.
        /// </summary>
        public static bool ValidateWallConnectivity(
            IWorldAccessor world,
            BlockPos wallPos,
            int? minBlockCount = null,
            int? searchRadius = null)
        {
            // Explicit arguments override the configured values.
            int threshold = minBlockCount ?? WatershedsConfigAccess.GROUNDWATER_CONNECTIVITY_THRESHOLD;
            int radius = searchRadius ?? WatershedsConfigAccess.GROUNDWATER_CONNECTIVITY_RADIUS;

            int connectedCount = 0;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // Manhattan distance filter for cross pattern
                    if (Math.Abs(dx) + Math.Abs(dz) > radius)
                    {
                        continue;
                    }

                    var neighborPos = new BlockPos(
                        wallPos.X + dx,
                        wallPos.Y,
                        wallPos.Z + dz
                    );

                    Block neighbor = world.BlockAccessor.GetBlock(neighborPos);
                    if (IsValidGroundwaterBlock(neighbor))
                    {
                        connectedCount++;
                        // Stops reading blocks once the threshold is reached.
                        if (connectedCount >= threshold)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Get the 4 horizontal adjacent positions (N, E, S, W) for a center point.
        /// </summary>
        public static BlockPos[] GetAdjacentPositions(BlockPos pos)
        {
            // The Copy methods return new positions, so the caller's pos is left unchanged.
            return new[]
            {
                pos.NorthCopy(),
                pos.EastCopy(),
                pos.SouthCopy(),
                pos.WestCopy()
            };
        }

        /// <summary>
        /// Find valid drip block positions in the cross pattern around a center position.
        /// Returns adjacent positions that are valid groundwater blocks with sufficient connectivity.
        /// </summary>
        public static BlockPos[] FindValidDrippingWalls(IWorldAccessor world, BlockPos centerPos)
        {
            var validPositions = new List<BlockPos>();
            var neighbors = GetAdjacentPositions(centerPos);

            // Results keep the north, east, south, west order of GetAdjacentPositions.
            foreach (BlockPos neighborPos in neighbors)
            {
                Block block = world.BlockAccessor.GetBlock(neighborPos);
                if (IsValidGroundwaterBlock(block))
                {
                    if (ValidateWallConnectivity(world, neighborPos))
                    {
                        // Stores a separate copy, so callers can change returned positions without
                        // affecting anything else.
                        validPositions.Add(neighborPos.Copy());
                    }
                }
            }

            return validPositions.ToArray();
        }
    }
}
