/*
 * Decides which map columns count as near the player. It turns a block range into whole 32-block
 * chunks, reads the player's column, and compares squared chunk distances, so no square roots are
 * needed. Gather turns the loaded-column list into in-range entries ordered nearest first.
 * ColumnDecoder tests chunk indices against a wider release radius, so columns just past the
 * gather range are not yet released.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using IxviBex.Core.Utils;

namespace IxviBex.Features.BlockLight.Scheduling
{
    internal static class CoverageScan
    {
        /// <summary>
        /// Rounds up: 100 blocks gives (100 + 31) / 32 = 4 chunks, so a partly covered chunk still
        /// counts.
        /// </summary>
        internal static int RangeInChunks(int rangeBlocks)
        {
            int chunkSize = 32;
            return (rangeBlocks + chunkSize - 1) / chunkSize;
        }

        /// <summary>
        /// The margin widens the range before squaring: 100 blocks with a margin of 2 gives (4 +
        /// 2)² = 36.
        /// </summary>
        internal static long ReleaseRadiusSquared(int rangeBlocks, int marginChunks)
        {
            long r = RangeInChunks(rangeBlocks) + marginChunks;
            return r * r;
        }

        internal readonly struct ColumnDecoder
        {
            private readonly int _mulX;
            private readonly int _mulZ;

            private ColumnDecoder(int mulX, int mulZ)
            {
                _mulX = mulX;
                _mulZ = mulZ;
            }

            /// <summary>
            /// The decoder is always assigned, but callers should use it only when this returns
            /// true, because IsOutside divides by the multipliers and a zero would throw.
            /// </summary>
            internal static bool TryCreate(ClientWorldMap worldMap, out ColumnDecoder decoder)
            {
                decoder = new ColumnDecoder(worldMap.index3dMulX, worldMap.index3dMulZ);
                return worldMap.index3dMulX > 0 && worldMap.index3dMulZ > 0;
            }

            /// <summary>
            /// Chunk X is the index modulo the X multiplier, and chunk Z is the quotient modulo the
            /// Z multiplier. A column exactly on the radius is not outside.
            /// </summary>
            internal bool IsOutside(long chunkIndex, int playerChunkX, int playerChunkZ, long releaseSq)
            {
                long cdx = chunkIndex % _mulX - playerChunkX;
                long cdz = chunkIndex / _mulX % _mulZ - playerChunkZ;
                return cdx * cdx + cdz * cdz > releaseSq;
            }
        }

        /// <summary>
        /// Integer division truncates the entity position into a chunk column. Without a client
        /// player, both outputs are zero and the result is false.
        /// </summary>
        internal static bool TryGetPlayerColumn(IWorldAccessor world, out int chunkX, out int chunkZ)
        {
            if (world is IClientWorldAccessor client
                && client.Player?.Entity is { } player)
            {
                int chunkSize = 32;
                chunkX = (int)player.Pos.X / chunkSize;
                chunkZ = (int)player.Pos.Z / chunkSize;
                return true;
            }
            chunkX = chunkZ = 0;
            return false;
        }

        internal static long DistanceSquared(int chunkX, int chunkZ, int playerChunkX, int playerChunkZ)
        {
            long dx = chunkX - playerChunkX;
            long dz = chunkZ - playerChunkZ;
            return dx * dx + dz * dz;
        }

        internal static void Gather(
            IWorldAccessor world,
            int playerChunkX,
            int playerChunkZ,
            int rangeChunks,
            List<ColumnInRange> into)
        {
            into.Clear();
            long rangeSq = (long)rangeChunks * rangeChunks;
            int mapChunksX = world.BlockAccessor.MapSizeX / 32;
            // A map narrower than one chunk would make the modulo below divide by zero, so the
            // list stays empty.
            if (mapChunksX <= 0) return;

            foreach (long packed in LoadedColumns.Read(world))
            {
                // Packed values are z times the map width in chunks plus x: with 1024 chunks
                // across, 2050 decodes to column (2, 2).
                int chunkX = (int)(packed % mapChunksX);
                int chunkZ = (int)(packed / mapChunksX);
                long distanceSq = DistanceSquared(chunkX, chunkZ, playerChunkX, playerChunkZ);
                // The range test is inclusive, so a column exactly at rangeChunks is gathered.
                if (distanceSq <= rangeSq) into.Add(new ColumnInRange(distanceSq, chunkX, chunkZ));
            }
            // Nearest columns come first. List.Sort is unstable, so equal distances keep no fixed
            // order.
            into.Sort((a, b) => a.DistanceSq.CompareTo(b.DistanceSq));
        }
    }
}
