/*
 * Rasterizes every render path into one stamp window, one width-change section at a time. For each
 * section it rounds the section's distance from the source to a 16-bit progress value, derives the
 * widths from it, fetches or builds a brush for that progress, and stamps the section's points
 * into the caller's pixel buffers. Optional per-section bounds let it skip sections that lie
 * wholly outside the window.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    internal static class StreamRasterStamper
    {
        public static void StampAllPaths<TCoordinate>(
            StreamMapBase<TCoordinate> map,
            List<(Vector2[] Points, float StartDistance, ushort PathIndex)> pathsToRender,
            int numberOfWidthChangeSections,
            StreamLayerCalc.StampWindow window,
            SectionBounds[][]? sectionBounds,
            Dictionary<ushort, StreamLayerCalc.ConsolidatedBrush> brushCache,
            ushort[] winnerKeyPixels,
            ushort[] proximityPixels,
            ushort[] positionRatioPixels,
            ushort[]? pathIndexPixels)
            where TCoordinate : IChunkCoordinate
        {
            for (var pathIdx = 0; pathIdx < pathsToRender.Count; pathIdx++)
            {
                var (points, startDistance, pathIndex) = pathsToRender[pathIdx];
                // When sectionBounds is given, it is indexed in the same order as pathsToRender
                // and holds one entry per section.
                var pathSectionBounds = sectionBounds != null ? sectionBounds[pathIdx] : null;
                for (var sectionIndex = 0; sectionIndex < numberOfWidthChangeSections; sectionIndex++)
                {
                    if (pathSectionBounds != null && !pathSectionBounds[sectionIndex].IntersectsWindow(window))
                        continue;
                    var section = map.GetWidthChangeSection(points.Length, sectionIndex, numberOfWidthChangeSections);
                    var normalizedDistance = map.ChunkPointCount > 0 ? section.DistanceFromSourceInChunks / map.ChunkPointCount : 0f;
                    // Rounding to a ushort first puts the progress, and so the widths, on one of
                    // 65536 steps; e.g. a ratio of 0.25 gives 16383, so progress is 16383/65535.
                    // The bounds builder repeats this derivation so that its padding matches the
                    // stamped width.
                    var progressU16 = (ushort)(Math.Clamp(normalizedDistance, 0f, 1f) * ushort.MaxValue);
                    var progress = progressU16 / (float)ushort.MaxValue;
                    var sectionWidths = map.ComputeSectionWidths(progress);
                    var isLenientFinal = sectionIndex == numberOfWidthChangeSections - 1;
                    // Brushes are keyed by the quantized progress alone, so non-final sections on
                    // the same step reuse one brush; the lenient final section's brush is built
                    // each time and not cached. The cache outlives this call and belongs to the
                    // caller.
                    if (isLenientFinal || !brushCache.TryGetValue(progressU16, out var brush))
                    {
                        brush = StreamMapBase<TCoordinate>.BuildConsolidatedBrush(sectionWidths, isLenientFinal);
                        if (!isLenientFinal)
                            brushCache[progressU16] = brush;
                    }
                    StreamLayerCalc.StampConsolidatedSection(points, section.StartIndex, section.Length, window, brush, progressU16, startDistance, pathIndex, winnerKeyPixels, proximityPixels, positionRatioPixels, pathIndexPixels);
                }
            }
        }

        internal readonly record struct SectionBounds(int MinX, int MinY, int MaxX, int MaxY)
        {
            /// <summary>
            /// Inclusive overlap test on both axes. The window's far edge, X0 + Width, also counts
            /// as overlap, which gives one pixel of slack.
            /// </summary>
            public bool IntersectsWindow(StreamLayerCalc.StampWindow w)
                => MaxX >= w.X0 && MinX <= w.X0 + w.Width && MaxY >= w.Y0 && MinY <= w.Y0 + w.Height;
        }
    }
}
