/*
 * Supplies the large-scale loaders to the shared stream map memory cache. LoadFromDisk reads a
 * stored map from the stream map database. BuildFreshStreamMap rebuilds a map from the large
 * watershed chunk's drain stream system and writes it back, so a later load can find it on disk.
 * Both methods return null instead of throwing when the database, chunk or stream data is missing
 * or unusable, and database failures only log a warning. The database is fetched from the chunk
 * storage on every call rather than kept in a field.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.Storage
{
    public class LargeStreamMapMemoryCache : StreamMapMemoryCacheBase<LargeStreamMap>
    {
        private WatershedChunkStorage chunksWeCanReadFrom;
        public LargeStreamMapMemoryCache(IOptions<MemoryCacheOptions> optionsAccessor,
            WatershedChunkStorage chunkStorage, long perMapBytes, int floorEntries)
            : base(optionsAccessor, perMapBytes, floorEntries)
        {
            this.chunksWeCanReadFrom = chunkStorage;
        }

        protected override string ScaleName => "large-scale";

        protected override ChunkScale Scale => ChunkScale.Large;

        protected override LargeStreamMap LoadFromDisk((int X, int Z) chunkCoordinate)
        {
            StreamMapDatabase sdb = chunksWeCanReadFrom.StreamMapDatabase;
            // Without a database there is no stored copy, so the result is null, the same as a map
            // that was never saved.
            if (sdb == null) return null;
            try
            {
                byte[] data = sdb.RetrieveLarge(chunkCoordinate);
                // A null payload is treated as not stored.
                if (data == null) return null;
                return StreamMapDiskConverter.DeserializeLarge(data);
            }
            catch (Exception ex)
            {
                // The logging is wrapped on its own, so a missing or failing logger cannot turn a
                // read failure into an exception. The caller still gets null.
                try
                {
                    WatershedsMod.Instance?.api?.Logger?.Warning("[Watersheds] Failed to get the large stream map at ({0}, {1}) from the stream map db. Regenerating it instead. {2}", chunkCoordinate.X, chunkCoordinate.Z, ex.Message);
                }
                catch { }
                return null;
            }
        }

        protected override LargeStreamMap BuildFreshStreamMap((int X, int Z) chunkCoordinate)
        {
            LargeWatershedChunk watershedChunk = chunksWeCanReadFrom.GetLarge(chunkCoordinate);
            if (watershedChunk == null) return null;
            var wcPathing = watershedChunk.LargeMainStreamPathingData;
            var drainChunkStream = wcPathing?.DrainChunkStream;
            if (drainChunkStream == null) return null;
            // Only a stream system whose status is Valid and whose main stream has at least two
            // chunk coordinates produces a map. A null coordinate container counts as 0, so it
            // also gives null.
            if (drainChunkStream.Validation.Status != StreamSystems.StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid
                || (drainChunkStream.MainStreamChunkCoordinatesContainer?.Count ?? 0) < 2) return null;
            int blockColumnsPerPixel = WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;
            // Rebuilds run without profiling: a null profiling record is passed in.
            StreamProfilingData? streamPathingProfilingData = null;
            var mainStreamMap = new MainStreamMap<LargeChunkMapCoordinate>(
                drainChunkStream.DrainCoordinate
                , drainChunkStream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet()
                , streamPathingProfilingData
                , blockColumnsPerPixel
                , false
            );
            LargeStreamMap streamMap = LargeStreamMap.FromStreamSystem(drainChunkStream, mainStreamMap);
            // The map is written back before it is returned. A failed write still returns the map,
            // so generation goes on and only the disk copy is lost.
            TryPersistToDisk(chunkCoordinate, streamMap);
            return streamMap;
        }

        private void TryPersistToDisk((int x, int z) chunkCoordinate, LargeStreamMap streamMap)
        {
            var ssdb = chunksWeCanReadFrom.StreamMapDatabase;
            if (ssdb == null) return;
            if (streamMap == null) return;
            try
            {
                byte[] data = StreamMapDiskConverter.SerializeLarge(streamMap);
                ssdb.StoreLarge(chunkCoordinate, data);
            }
            catch (Exception ex)
            {
                // As with reads, a failing logger must not turn a lost write into an exception
                // that would drop the freshly built map.
                try
                {
                    WatershedsMod.Instance?.api?.Logger?.Warning("[Watersheds] Failed to write the large stream map at ({0}, {1}) to the stream map db. It'l be regenerated instead of read from the DB if its needed when not in memory.{2}", chunkCoordinate.x, chunkCoordinate.z, ex.Message);
                }
                catch { }
            }
        }
    }
}
