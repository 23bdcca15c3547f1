/*
 * Searches massive-scale chunk storage for a validated stream whose main stream comes within the
 * buffer radius of a given massive coordinate. It gathers candidate drains from the potential main
 * stream paths cached on the parent and on its diamond-offset neighbours. Each candidate is
 * checked once, and the first match returns its drain coordinate.
 */
using System;
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages;

/// <summary>
/// Stateless static queries against the chunk storage that look for stream systems whose
/// main stream actually reaches into a given parent massive's buffer zone (within
/// STREAM_GENERATION_BUFFER_BETWEEN_STREAMS of the parent massive coordinate).
/// </summary>
public static class MassiveBufferZoneScan
{
    /// <summary>
    /// Finds a stream whose validated main stream actually reaches into the parent massive's buffer zone.
    /// Uses cached potential final main stream path entries on the parent and its diamond-offset
    /// neighbours, and returns the drain coordinate of the first valid stream with a main stream
    /// coordinate within Manhattan distance
    /// <see cref="WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS"/> of the parent.
    /// </summary>
    /// <param name="excludedDrain">
    /// When non-null, a candidate stream whose drain coordinate matches is skipped.
    /// </param>
    public static MassiveChunkMapCoordinate? FindBufferingMassiveStream(
        WatershedChunkStorage chunkStorage,
        MassiveChunkMapCoordinate parentMassive,
        MassiveChunkMapCoordinate? excludedDrain = null)
    {
        int bufferRadius = WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS;

        // Drains already checked are tracked, so candidates cached on several neighbours are
        // checked only once.
        var seen = new HashSet<MassiveChunkMapCoordinate>();

        // Check the parent massive first, then its diamond-offset neighbours.
        for (int offsetIdx = -1; offsetIdx < WorkQueue.InfluenceGeometry.DiamondOffsets.Length; offsetIdx++)
        {
            int checkX, checkZ;
            if (offsetIdx < 0)
            {
                checkX = parentMassive.X;
                checkZ = parentMassive.Z;
            }
            else
            {
                checkX = parentMassive.X + WorkQueue.InfluenceGeometry.DiamondOffsets[offsetIdx].X;
                checkZ = parentMassive.Z + WorkQueue.InfluenceGeometry.DiamondOffsets[offsetIdx].Z;
            }

            // Missing massives and massives without cached path data are skipped rather than
            // generated.
            var checkedMassive = chunkStorage.GetMassive((checkX, checkZ));
            if (checkedMassive == null) continue;

            var potentialPath = checkedMassive.MassiveMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
            if (potentialPath == null) continue;

            foreach (var pathCoord in potentialPath)
            {
                if (!seen.Add(pathCoord)) continue;

                // Skip any stream that drains into the excluded massive (typically the parent
                // massive's own drain, to avoid false self-overlap).
                if (excludedDrain.HasValue && pathCoord.X == excludedDrain.Value.X && pathCoord.Z == excludedDrain.Value.Z)
                    continue;

                var confirmed = chunkStorage.GetMassiveStreamSystem(pathCoord);
                // Only streams with status Valid count. Overridden, too-short or missing streams
                // are passed over.
                if (confirmed == null || confirmed.Validation.Status != StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
                    continue;

                // Look for any coordinate along the confirmed main stream that lies within the
                // Manhattan-distance buffer zone of the parent massive.
                foreach (var coord in confirmed.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates())
                {
                    // Example: parent (10,10) and a main stream coordinate (12,9) give a distance
                    // of 2 + 1 = 3, which matches when the buffer radius is at least 3. The drain
                    // key is returned, not the matching coordinate.
                    int dist = Math.Abs(coord.X - parentMassive.X) + Math.Abs(coord.Z - parentMassive.Z);
                    if (dist <= bufferRadius)
                        return pathCoord;
                }
            }
        }

        // Null when no candidate in the parent or its neighbours reaches the buffer zone.
        return null;
    }
}
