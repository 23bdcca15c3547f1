/*
 * Builds a small-scale stream map from a stream system. FromStreamSystem first resolves the
 * meander and wide flags for the drain coordinate and combines them into a braided flag. When no
 * main-stream map is supplied, it builds one from the system's main-stream chunk coordinates at a
 * resolution of one. A supplied map is used as given. The returned map carries the drain
 * coordinate and the number of main-stream chunks.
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
/// Small-per-pixel stream map (generic base <see cref="StreamMap{T}"/>).
/// </summary>
public class SmallStreamMap : StreamMap<SmallChunkMapCoordinate>
{
    public SmallStreamMap(SmallChunkMapCoordinate drainCoordinate, MainStreamMap<SmallChunkMapCoordinate> mainStreamMap, int? mainStreamChunkCount = null)
        : base(drainCoordinate, mainStreamMap, mainStreamChunkCount) { }

    public SmallStreamMap(MainStreamMap<SmallChunkMapCoordinate> mainStreamMap) : base(mainStreamMap) { }

    public static SmallStreamMap FromStreamSystem(StreamSystem<SmallChunkMapCoordinate> stream, MainStreamMap<SmallChunkMapCoordinate> mainStreamMap = null)
    {
        // Ensure map-level isWide/meander flags are computed before constructing.
        (bool isWide, bool meander) = StreamMap<SmallChunkMapCoordinate>.ResolveMeanderAndBraidFlags(stream.DrainCoordinate);
        // Braiding needs both flags, so a channel with meander true and isWide false gives braided
        // false.
        bool braided = meander && isWide;

        // The braided flag only reaches a map built here, because a caller-supplied map is passed
        // on unchanged.
        if (mainStreamMap == null)
        {
            int mainStreamRasterResolution = 1; // block columns per pixel for this map type
            mainStreamMap = new MainStreamMap<SmallChunkMapCoordinate>(
                mainStreamDrainChunkCoordinate: stream.DrainCoordinate,
                streamChunkCoordinates: stream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
                profilingData: null,
                blockColumnsPerPixel: mainStreamRasterResolution,
                deferMeandering: braided);
        }

        // A null chunk container gives a null count here, not zero.
        return new SmallStreamMap(
            drainCoordinate: stream.DrainCoordinate,
            mainStreamMap: mainStreamMap,
            mainStreamChunkCount: stream.MainStreamChunkCoordinatesContainer?.Count);
    }
}
