/*
 * Extension helpers for ChunkScale. They assume the numeric order runs from coarsest at 0 to
 * finest: a parent is one value lower, a child is one value higher, and block size halves with
 * each step. The database names and the stable ids are written out explicitly by case rather than
 * derived from the enum's numbers. Because of that, stored names and values sent in packets stay
 * fixed even if the enum is reordered. An unmapped scale or an unknown id throws
 * ArgumentOutOfRangeException. SmallChunksPerAxis divides the block size by the 32-block small
 * chunk width.
 */
using System;
using Watersheds.WorldGen.Storage;

namespace Watersheds.WorldGen
{
    /// <summary>
    /// Extension utilities for the <see cref="ChunkScale"/> scale types: block footprint,
    /// parent/child level navigation, and database-name mapping.
    /// </summary>
    public static class ChunkScaleExtensions
    {
        /// <summary>
        /// Number of scale levels.
        /// </summary>
        public const int Count = 3;

        /// <summary>
        /// Compile-time block width/depth of a small chunk.
        /// </summary>
        private const int SmallChunkBlockSize = 32;

        /// <summary>
        /// Block width/depth of this scale's cell, halving with each finer scale.
        /// </summary>
        public static int BlockSize(this ChunkScale scale)
        {
            // Right shift by the numeric value: 0 gives 128, 1 gives 64, 2 gives 32. Divided by
            // 32, that is 4, 2 and 1 small chunks per axis.
            return 128 >> (int)scale;
        }

        /// <summary>
        /// How many small chunks fit along one axis of this cell
        /// </summary>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static int SmallChunksPerAxis(this ChunkScale scale)
            => scale.BlockSize() / SmallChunkBlockSize;

        /// <summary>
        /// Gets the next less-small scale up, or <c>null</c> for <see cref="ChunkScale.Massive"/>.
        /// </summary>
        public static ChunkScale? ParentScale(this ChunkScale scale)
            => scale == 0 ? null : (ChunkScale?)(scale - 1);

        /// <summary>
        /// Gets the next denser scale down, or <c>null</c> for
        /// <see cref="ChunkScale.Small"/>.
        /// </summary>
        public static ChunkScale? ChildScale(this ChunkScale scale)
            => scale == ChunkScale.Small ? null : (ChunkScale?)(scale + 1);

        /// <summary>
        /// Maps to the lower-case database name used by <see cref="WatershedChunkDatabase"/>.
        /// </summary>
        public static string DbName(this ChunkScale scale) => scale switch
        {
            ChunkScale.Massive => "massive",
            ChunkScale.Large => "large",
            ChunkScale.Small => "small",
            _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "Unmapped scale"),
        };

        /// <summary>
        /// Maps to a stable integer id for network packets and other serialized data. 
        /// 1=Small, 2=Large, 3=Massive.
        /// </summary>
        public static int StableId(this ChunkScale scale) => scale switch
        {
            ChunkScale.Small => 1,
            ChunkScale.Large => 2,
            ChunkScale.Massive => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "Unmapped scale"),
        };

        /// <summary>
        /// Maps a stable integer id back to a <see cref="ChunkScale"/> value.
        /// </summary>
        public static ChunkScale FromStableId(int stableId) => stableId switch
        {
            1 => ChunkScale.Small,
            2 => ChunkScale.Large,
            3 => ChunkScale.Massive,
            _ => throw new ArgumentOutOfRangeException(nameof(stableId), stableId, "Unknown scale id"),
        };
    }
}
