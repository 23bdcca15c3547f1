/*
 * Passes one chunk's small, large and massive stream maps from the producer to the terrain pass
 * through thread-static fields, so only code on the publishing thread sees them. Publish drops
 * whatever this thread held, stores the new set with its chunk coordinates and asks the chunk
 * storage to hold the dictionaries. Clear asks the storage to release them. Every hold is
 * therefore matched by a release, either from the next Publish or from an explicit Clear on the
 * same thread.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    public static class TerrainPassStreamMaps
    {
        [ThreadStatic] private static bool ts_hasMaps;
        [ThreadStatic] private static int ts_chunkX;
        [ThreadStatic] private static int ts_chunkZ;
        [ThreadStatic] private static Dictionary<(int ComponentX, int ComponentZ), SmallStreamMap>? ts_small;
        [ThreadStatic] private static Dictionary<(int ComponentX, int ComponentZ), LargeStreamMap>? ts_large;
        [ThreadStatic] private static Dictionary<(int ComponentX, int ComponentZ), MassiveStreamMap>? ts_massive;

        public static void Publish(
            int chunkX,
            int chunkZ,
            Dictionary<(int ComponentX, int ComponentZ), SmallStreamMap>? smallStreamMaps,
            Dictionary<(int ComponentX, int ComponentZ), LargeStreamMap>? largeStreamMaps,
            Dictionary<(int ComponentX, int ComponentZ), MassiveStreamMap>? massiveStreamMaps)
        {
            // The previous set is released first so that storage sees a release for every earlier
            // hold.
            Clear();
            ts_chunkX = chunkX;
            ts_chunkZ = chunkZ;
            ts_small = smallStreamMaps;
            ts_large = largeStreamMaps;
            ts_massive = massiveStreamMaps;
            ts_hasMaps = true;

            Storage()?.HoldTerrainPassStreamMaps(smallStreamMaps, largeStreamMaps, massiveStreamMaps);
        }

        public static void Clear()
        {
            // Nothing has been published on this thread, so return early and never send storage an
            // unmatched release.
            if (!ts_hasMaps && ts_small == null && ts_large == null && ts_massive == null)
                return;

            Storage()?.ReleaseTerrainPassStreamMaps(ts_small, ts_large, ts_massive);
            ts_hasMaps = false;
            ts_small = null;
            ts_large = null;
            ts_massive = null;
        }

        /// <summary>
        /// Null while the mod or its generation is not set up; hold and release are then skipped.
        /// </summary>
        private static Storage.WatershedChunkStorage? Storage()
            => WatershedsMod.Instance?.watershedGeneration?.chunkStorage;

        public static bool TryGetForChunk(
            int chunkX,
            int chunkZ,
            out Dictionary<(int ComponentX, int ComponentZ), SmallStreamMap>? smallStreamMaps,
            out Dictionary<(int ComponentX, int ComponentZ), LargeStreamMap>? largeStreamMaps,
            out Dictionary<(int ComponentX, int ComponentZ), MassiveStreamMap>? massiveStreamMaps)
        {
            // Maps count only for the exact chunk last published on this thread. Any other
            // coordinates give false with all three outputs null.
            if (ts_hasMaps && ts_chunkX == chunkX && ts_chunkZ == chunkZ)
            {
                smallStreamMaps = ts_small;
                largeStreamMaps = ts_large;
                massiveStreamMaps = ts_massive;
                return true;
            }

            smallStreamMaps = null;
            largeStreamMaps = null;
            massiveStreamMaps = null;
            return false;
        }
    }
}
