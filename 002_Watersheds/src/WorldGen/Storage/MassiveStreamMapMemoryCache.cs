/*
 * Supplies the massive-scale loaders to the shared stream map memory cache. LoadFromDisk
 * deserializes a map stored in the stream map database. BuildFreshStreamMap derives a map from the
 * massive watershed chunk's drain stream system and stores it, so it can be reloaded after it
 * leaves memory. Missing or invalid inputs and database failures all end in null or a warning
 * rather than an exception. The database comes from the chunk storage on each call.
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
    public class MassiveStreamMapMemoryCache : StreamMapMemoryCacheBase<MassiveStreamMap>
    {
        private WatershedChunkStorage chunksWeCanReadFrom;
        public MassiveStreamMapMemoryCache(IOptions<MemoryCacheOptions> optionsAccessor,
            WatershedChunkStorage chunkStorage, long perMapBytes, int floorEntries)
            : base(optionsAccessor, perMapBytes, floorEntries)
        {
            this.chunksWeCanReadFrom = chunkStorage;
        }

        protected override string ScaleName => "massive-scale";

        protected override ChunkScale Scale => ChunkScale.Massive;

        protected override MassiveStreamMap LoadFromDisk((int X, int Z) chunkCoordinate)
        {
            StreamMapDatabase sdb = chunksWeCanReadFrom.StreamMapDatabase;
            // With no database available, a load returns null, just as for a map that was never
            // written.
            if (sdb == null) return null;
            try
            {
                byte[] data = sdb.RetrieveMassive(chunkCoordinate);
                // A null payload counts as not stored.
                if (data == null) return null;
                return StreamMapDiskConverter.DeserializeMassive(data);
            }
            catch (Exception ex)
            {
                // Logging sits in its own try so that a broken logger still lets the method return
                // null.
                try
                {
                    WatershedsMod.Instance?.api?.Logger?.Warning("[Watersheds] Failed to get the massive stream map at ({0}, {1}) from the stream map db. Regenerating it instead. {2}", chunkCoordinate.X, chunkCoordinate.Z, ex.Message);
                }
                catch { }
                return null;
            }
        }

        protected override MassiveStreamMap BuildFreshStreamMap((int X, int Z) chunkCoordinate)
        {
            MassiveWatershedChunk watershedChunk = chunksWeCanReadFrom.GetMassive(chunkCoordinate);
            if (watershedChunk == null) return null;
            var wcPathing = watershedChunk.MassiveMainStreamPathingData;
            var drainChunkStream = wcPathing?.DrainChunkStream;
            if (drainChunkStream == null) return null;
            // The map is built only when the stream system is marked Valid and its main stream
            // spans at least two chunk coordinates. A null container counts as zero, so it yields
            // null.
            if (drainChunkStream.Validation.Status != StreamSystems.StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid
                || (drainChunkStream.MainStreamChunkCoordinatesContainer?.Count ?? 0) < 2) return null;
            int blockColumnsPerPixel = WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;
            // No profiling data is gathered for these rebuilds.
            StreamProfilingData? streamPathingProfilingData = null;
            var mainStreamMap = new MainStreamMap<MassiveChunkMapCoordinate>(
                drainChunkStream.DrainCoordinate
                , drainChunkStream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet()
                , streamPathingProfilingData
                , blockColumnsPerPixel
                , false
            );
            MassiveStreamMap streamMap = MassiveStreamMap.FromStreamSystem(drainChunkStream, mainStreamMap);
            // The map is persisted before it is returned. A failed write is logged and the map is
            // still returned, so only the disk copy is missing.
            TryPersistToDisk(chunkCoordinate, streamMap);
            return streamMap;
        }

        private void TryPersistToDisk((int x, int z) chunkCoordinate, MassiveStreamMap streamMap)
        {
            var ssdb = chunksWeCanReadFrom.StreamMapDatabase;
            if (ssdb == null) return;
            if (streamMap == null) return;
            try
            {
                byte[] data = StreamMapDiskConverter.SerializeMassive(streamMap);
                ssdb.StoreMassive(chunkCoordinate, data);
            }
            catch (Exception ex)
            {
                // The logging is wrapped so a failing logger cannot throw away the map that was
                // just built.
                try
                {
                    WatershedsMod.Instance?.api?.Logger?.Warning("[Watersheds] Failed to write the massive stream map at ({0}, {1}) to the stream map db. It'l be regenerated instead of read from the DB if its needed when not in memory. {2}", chunkCoordinate.x, chunkCoordinate.z, ex.Message);
                }
                catch { }
            }
        }
    }
}
