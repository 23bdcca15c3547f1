/*
 * Builds a massive-scale stream map from a stream system. Unlike the small and large variants, it
 * builds any missing main-stream map at the configured resolution rather than one. The meander and
 * wide flags for the drain coordinate are resolved first, and both must be true for the new map to
 * be braided. A caller-supplied main-stream map skips that construction and is passed on
 * unchanged. The drain coordinate and main-stream chunk count go to the base constructor along
 * with the map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.Config;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Massive-per-pixel stream map (generic base <see cref="StreamMap{T}"/>).
/// </summary>
public class MassiveStreamMap : StreamMap<MassiveChunkMapCoordinate>
{
    public MassiveStreamMap(MassiveChunkMapCoordinate drainCoordinate, MainStreamMap<MassiveChunkMapCoordinate> mainStreamMap, int? mainStreamChunkCount = null)
        : base(drainCoordinate, mainStreamMap, mainStreamChunkCount) { }

    public MassiveStreamMap(MainStreamMap<MassiveChunkMapCoordinate> mainStreamMap) : base(mainStreamMap) { }

    public static MassiveStreamMap FromStreamSystem(StreamSystem<MassiveChunkMapCoordinate> stream, MainStreamMap<MassiveChunkMapCoordinate> mainStreamMap = null)
    {
        // Ensure map-level isWide/meander flags are computed before constructing.
        (bool isWide, bool meander) = StreamMap<MassiveChunkMapCoordinate>.ResolveMeanderAndBraidFlags(stream.DrainCoordinate);
        // For example, meander true with isWide true gives braided true, and any false input gives
        // false.
        bool braided = meander && isWide;

        if (mainStreamMap == null)
        {
            // This value is read from configuration each time a map is built here, so changing the
            // setting affects only maps built afterwards.
            int mainStreamRasterResolution = WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL; // block columns per pixel for this map type
            mainStreamMap = new MainStreamMap<MassiveChunkMapCoordinate>(
                mainStreamDrainChunkCoordinate: stream.DrainCoordinate,
                streamChunkCoordinates: stream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
                profilingData: null,
                blockColumnsPerPixel: mainStreamRasterResolution,
                deferMeandering: braided);
        }

        // If the chunk container is null, the count is passed as null rather than zero.
        return new MassiveStreamMap(
            drainCoordinate: stream.DrainCoordinate,
            mainStreamMap: mainStreamMap,
            mainStreamChunkCount: stream.MainStreamChunkCoordinatesContainer?.Count);
    }
}
