/*
 * Builds a large-scale stream map from a stream system, in the same steps as the small and massive
 * variants. The meander and wide flags for the drain coordinate are resolved and combined into a
 * braided flag. That flag is used only if no main-stream map was passed in. In that case a new map
 * is built from the main-stream chunk coordinates at a resolution of one. The final map is built
 * from the drain coordinate, the main-stream map and the chunk count.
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
/// Large-per-pixel stream map (generic base <see cref="StreamMap{T}"/>).
/// </summary>
public class LargeStreamMap : StreamMap<LargeChunkMapCoordinate>
{
    public LargeStreamMap(LargeChunkMapCoordinate drainCoordinate, MainStreamMap<LargeChunkMapCoordinate> mainStreamMap, int? mainStreamChunkCount = null)
        : base(drainCoordinate, mainStreamMap, mainStreamChunkCount) { }

    public LargeStreamMap(MainStreamMap<LargeChunkMapCoordinate> mainStreamMap) : base(mainStreamMap) { }

    public static LargeStreamMap FromStreamSystem(StreamSystem<LargeChunkMapCoordinate> stream, MainStreamMap<LargeChunkMapCoordinate> mainStreamMap = null)
    {
        // Ensure map-level isWide/meander flags are computed before constructing.
        (bool isWide, bool meander) = StreamMap<LargeChunkMapCoordinate>.ResolveMeanderAndBraidFlags(stream.DrainCoordinate);
        // Only a channel that both meanders and is wide counts as braided. For example, isWide
        // true and meander false gives false.
        bool braided = meander && isWide;

        // The flags are resolved even when a map is supplied, but they are not applied to it.
        if (mainStreamMap == null)
        {
            int mainStreamRasterResolution = 1; // block columns per pixel for this map type
            mainStreamMap = new MainStreamMap<LargeChunkMapCoordinate>(
                mainStreamDrainChunkCoordinate: stream.DrainCoordinate,
                streamChunkCoordinates: stream.MainStreamChunkCoordinatesContainer.ToConcurrentHashSet(),
                profilingData: null,
                blockColumnsPerPixel: mainStreamRasterResolution,
                deferMeandering: braided);
        }

        // The chunk count comes from the same container as the coordinates. A null container
        // passes null instead of zero.
        return new LargeStreamMap(
            drainCoordinate: stream.DrainCoordinate,
            mainStreamMap: mainStreamMap,
            mainStreamChunkCount: stream.MainStreamChunkCoordinatesContainer?.Count);
    }
}
