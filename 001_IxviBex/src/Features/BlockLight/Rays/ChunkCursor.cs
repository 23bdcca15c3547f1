/*
 * Remembers the last chunk and last map chunk fetched on the current thread, so consecutive ray
 * steps in the same chunk skip the provider lookup. The cache does not track world changes. SunRay
 * resets it at the start and end of each pass, so chunks from an earlier pass are not reused.
 */
using Vintagestory.API.Common;

namespace IxviBex.Features.BlockLight.Rays
{
    internal static class ChunkCursor
    {
        [System.ThreadStatic] private static int lastX;
        [System.ThreadStatic] private static int lastY;
        [System.ThreadStatic] private static int lastZ;
        [System.ThreadStatic] private static IWorldChunk lastChunk;
        [System.ThreadStatic] private static bool valid;
        [System.ThreadStatic] private static int lastMapX;
        [System.ThreadStatic] private static int lastMapZ;
        [System.ThreadStatic] private static IMapChunk lastMapChunk;
        [System.ThreadStatic] private static bool mapValid;

        /// <summary>
        /// A null chunk is remembered like any other, so the same coordinates keep returning null
        /// until Reset runs or a different chunk is asked for.
        /// </summary>
        internal static IWorldChunk Get(in LightContext ctx, int chunkX, int chunkY, int chunkZ)
        {
            if (valid && chunkX == lastX && chunkY == lastY && chunkZ == lastZ)
            {
                return lastChunk;
            }
            IWorldChunk chunk = ctx.Provider.GetUnpackedChunkFast(chunkX, chunkY, chunkZ, true);
            lastX = chunkX;
            lastY = chunkY;
            lastZ = chunkZ;
            lastChunk = chunk;
            valid = true;
            return chunk;
        }

        /// <summary>
        /// Same one-entry scheme as Get, kept separately because map chunks are keyed by column
        /// only.
        /// </summary>
        internal static IMapChunk GetMap(in LightContext ctx, int mapChunkX, int mapChunkZ)
        {
            if (mapValid && mapChunkX == lastMapX && mapChunkZ == lastMapZ) return lastMapChunk;
            IMapChunk chunk = ctx.BlockAccess.GetMapChunk(mapChunkX, mapChunkZ);
            lastMapX = mapChunkX;
            lastMapZ = mapChunkZ;
            lastMapChunk = chunk;
            mapValid = true;
            return chunk;
        }

        /// <summary>
        /// Dropping the references also lets the chunks be collected while the thread is idle.
        /// </summary>
        internal static void Reset()
        {
            valid = false;
            lastChunk = null;
            mapValid = false;
            lastMapChunk = null;
        }
    }
}
