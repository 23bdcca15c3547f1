/*
 * Turns a set of river tiles (chunk sections) into an ordered list of map-pixel points.
 * OrderChunkSections walks from a start tile through cardinal neighbours to build a single path.
 * TransformToChunkPoints then projects each section into output pixels through the supplied
 * functions, adds a fixed per-tile offset from ApplyChunkPointWobble and, when a lowest point is
 * given, replaces the path head with that point. The wobble is seeded only by tile coordinates, so
 * within one runtime the same tile, base pixel and limit always give the same point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    /// <summary>
    /// Utility methods for stream map browsing and pathing operations
    /// </summary>
    public static partial class StreamPathUtility
    {
        /// <summary>
        /// Applies a deterministic per-chunk wobble to a pixel target (supplied by the coordinate transformer —
        /// world projection and downscaling compose so curve pixels carry proper map-pixel magnitudes). Seeded by
        /// chunk coordinate so the same chunk always yields the same result. Magnitude scales with map resolution
        /// via maxOffsetPixels.
        /// </summary>
        public static PixelMapCoordinate ApplyChunkPointWobble(PixelMapCoordinate baseCoordinate, IChunkCoordinate chunkCoordinate, int maxOffsetPixels)
        {
            // The seed mixes X and Z linearly, so different tiles can share a seed and thus an
            // offset: (0, 31) and (1, 0) both give 31.
            int seed = chunkCoordinate.X * 31 + chunkCoordinate.Z;
            var rnd = new Random(seed);
            // The angle is uniform over a full turn and the radius uniform in [0,
            // maxOffsetPixels), so the offset never reaches maxOffsetPixels; with 0 the point
            // comes back unmoved.
            double angle = rnd.NextDouble() * 2.0 * Math.PI;
            double r = rnd.NextDouble() * maxOffsetPixels;
            float offsetX = (float)(Math.Cos(angle) * r);
            float offsetZ = (float)(Math.Sin(angle) * r);
            return new PixelMapCoordinate(baseCoordinate.X + offsetX, baseCoordinate.Z + offsetZ);
        }
        /// <summary>
        /// Order chunk sections into a linear path starting from a specific chunk
        /// </summary>
        /// <param name="startCoordinate">Chunk coordinate to start from</param>
        /// <param name="streamChunkCoordinates">All available chunk sections</param>
        /// <returns>Array of chunk sections in order from start coordinate</returns>
        public static StreamChunkSection<TCoordinate>[] OrderChunkSections<TCoordinate>(TCoordinate startCoordinate, ConcurrentHashSet<StreamChunkSection<TCoordinate>> streamChunkCoordinates)
        where TCoordinate : IChunkCoordinate
        {
            // Structure: x,y coordinates mapping to sections
            Dictionary<TCoordinate, StreamChunkSection<TCoordinate>> coordToSection =
                new Dictionary<TCoordinate, StreamChunkSection<TCoordinate>>();
            // Insert all sections
            foreach (var section in streamChunkCoordinates)
            {
                // For duplicate coordinates the first section the set enumerates is kept; equality
                // of TCoordinate decides what counts as a duplicate.
                if (!coordToSection.ContainsKey(section.worldChunkCoordinate))
                {
                    coordToSection[section.worldChunkCoordinate] = section;
                }
            }

            // Start list with the starting section
            if (!coordToSection.TryGetValue(startCoordinate, out StreamChunkSection<TCoordinate> startSection))
                return Array.Empty<StreamChunkSection<TCoordinate>>();

            // The start tile is marked visited from the outset so the walk can never step back
            // onto it.
            List<StreamChunkSection<TCoordinate>> ordered = [startSection];
            HashSet<TCoordinate> visited = [startCoordinate];
            TCoordinate currentCoordinate = startCoordinate;

            // Greedily follow neighbors (cardinal)
            bool foundAny;
            do
            {
                foundAny = false;
                // Neighbours are tried in the order +X, -X, +Z, -Z and the first unvisited one
                // that exists is taken, so at a fork the other branch is never entered, and the
                // walk stops at the first tile with no unvisited neighbour; sections off this
                // single line are left out of the result.
                var neighbors = new[]
                {
                    OffsetCoordinate(currentCoordinate, 1, 0),
                    OffsetCoordinate(currentCoordinate, -1, 0),
                    OffsetCoordinate(currentCoordinate, 0, 1),
                    OffsetCoordinate(currentCoordinate, 0, -1),
                };

                foreach (var n in neighbors)
                {
                    if (!visited.Contains(n) && coordToSection.TryGetValue(n, out var s))
                    {
                        ordered.Add(s);
                        visited.Add(n);
                        currentCoordinate = n;
                        foundAny = true;
                        break;
                    }
                }
            } while (foundAny);
            return ordered.ToArray();
        }

        /// <summary>
        /// Transform a path of chunk sections from world coordinates to stream map coordinates.
        /// Same-transformer pipeline: every stage is a relative transform into the OUTPUT chunk's scale.
        ///
        /// Invariants (enforced here):
        /// - Point 0 is the lowest-branch origin expressed directly in output-chunk pixels (passed through
        ///   a downscale when output resolution < 1/chunk).
        /// - Points 1..n each project one LOWER-resolution chunk into the output scale
        ///   (worldChunkToStreamMapCoordinate cross-projects, e.g. a small trunk into large output).
        ///
        /// Deliberately NOT applied: GetMapPixelCoordinate’s drain/min-max chunk adjustments — they
        /// operate in the output chunk’s 1/chunk grid and double-scale when output resolution is
        /// already below 1/chunk (Full/Working presets).
        /// </summary>
        /// <param name="orderedSections">Ordered chunk sections from OrderChunkSections</param>
        /// <param name="lowestPointWorldCoordinate">Optional world coordinate of the lowest branch point; anchors the path head when present</param>
        /// <param name="worldChunkToStreamMapCoordinate">Projects a world chunk coordinate into output-scale pixel space (floats)</param>
        /// <param name="worldToPixelCoordinate">Projects a world map coordinate into output-chunk pixel coordinates (anchors the path head at the lowest branch)</param>
        /// <param name="blockColumnsPerPixel">Block columns covered by one output pixel (scales the wobble down)</param>
        /// <returns>Array of chunk sections with transformed coordinates</returns>
        public static StreamChunkSection<TCoordinate>[] TransformToChunkPoints<TCoordinate>(StreamChunkSection<TCoordinate>[] orderedSections, WorldMapCoordinate? lowestPointWorldCoordinate, Func<TCoordinate, PixelMapCoordinate> worldChunkToStreamMapCoordinate, Func<WorldMapCoordinate, PixelMapCoordinate?> worldToPixelCoordinate, int blockColumnsPerPixel = 1)
        where TCoordinate : IChunkCoordinate
        {
            // An empty input returns before the scale lookup below, which reads section 0.
            if (orderedSections.Length == 0)
            {
                return Array.Empty<StreamChunkSection<TCoordinate>>();
            }

            TCoordinate referenceCoordinate = orderedSections[0].worldChunkCoordinate;
            // Tile width in blocks follows the first section's scale, with unknown scales treated
            // as 64. Integer division then sizes the wobble: Large gives 64 / 3 = 21, which is 10
            // px at 2 block columns per pixel; above 21 columns per pixel it drops to 0, and 0
            // columns per pixel throws DivideByZeroException.
            int chunkBlockWidth = referenceCoordinate.Scale switch
            {
                ChunkScale.Small => 32,
                ChunkScale.Large => 64,
                ChunkScale.Massive => 128,
                _ => 64,
            };
            // up to a third of a chunk — map maker and game render the 1/chunk path with a jitter of
            // several pixels, and the downscale averages that mismatch into "trap points" straight bends
            int maxWobblePixels = chunkBlockWidth / 3 / blockColumnsPerPixel;

            // The projection may itself return null, and then the unanchored branch below runs
            // just as when no world coordinate is given.
            PixelMapCoordinate? lowestPoint = lowestPointWorldCoordinate == null
                ? null
                : worldToPixelCoordinate(lowestPointWorldCoordinate.Value);

            List<StreamChunkSection<TCoordinate>> chunkPoints;
            // With an anchor, sections 0 and 1 are dropped and the rest projected and jittered,
            // and a node with section 0's tile, height range and flow but the anchor's pixel goes
            // first: 5 sections become 4 points, and 1 or 2 sections become the anchor node alone.
            if (lowestPoint != null)
            {
                // Path continues under the resampling curve: from the first chunk point down to the lowest point
                chunkPoints = orderedSections
                    .Skip(2)
                    .Select(s =>
                    {
                        PixelMapCoordinate raw = worldChunkToStreamMapCoordinate(s.worldChunkCoordinate);
                        PixelMapCoordinate jittered = ApplyChunkPointWobble(raw, s.worldChunkCoordinate, maxWobblePixels);
                        return new StreamChunkSection<TCoordinate>(s.worldChunkCoordinate, s.heightRange, s.flow, jittered);
                    })
                    .ToList();
                StreamChunkSection<TCoordinate> lowestNodeSection = new StreamChunkSection<TCoordinate>(
                    orderedSections[0].worldChunkCoordinate,
                    orderedSections[0].heightRange,
                    orderedSections[0].flow,
                    lowestPoint.Value);
                // The anchor node gets no jitter, so the path head sits exactly on the lowest
                // point.
                chunkPoints.Insert(0, lowestNodeSection);
            }
            else
            {
                // No explicit branch origin (unit-test/fallback): every sample via the world projection,
                // jitter matches the anchored arm
                chunkPoints = new List<StreamChunkSection<TCoordinate>>();
                // Without an anchor every section is kept; point 0 keeps its raw projection and
                // every later point gets the same per-tile jitter as in the anchored branch.
                for (int i = 0; i < orderedSections.Length; i++)
                {
                    StreamChunkSection<TCoordinate> section = orderedSections[i];
                    PixelMapCoordinate pixel = worldChunkToStreamMapCoordinate(section.worldChunkCoordinate);
                    PixelMapCoordinate jittered = i == 0
                        ? pixel
                        : ApplyChunkPointWobble(pixel, section.worldChunkCoordinate, maxWobblePixels);
                    chunkPoints.Add(new StreamChunkSection<TCoordinate>(section.worldChunkCoordinate, section.heightRange, section.flow, jittered));
                }
            }

            return chunkPoints.ToArray();
        }

        /// <summary>
        /// Convert a chunk section to scaled stream map pixel coordinates
        /// </summary>
        /// <param name="coordinateTransformer">The coordinate transformer</param>
        /// <param name="streamMapChunkSection">Chunk section to transform</param>
        /// <returns>Scaled stream map pixel coordinates</returns>
        public static PixelMapCoordinate ChunkSectionToStreamMapPixelCoordinate(SmallStreamCoordinateTransformer coordinateTransformer, StreamChunkSection<SmallChunkMapCoordinate> streamMapChunkSection)
        {
            // Convert to small chunk map coordinates (includes scale adjustment to match drain chunk's scale)
            var coordinate = coordinateTransformer.WorldChunkToStreamMapCoordinate(streamMapChunkSection.worldChunkCoordinate);

            // Returns the transformer's projection unchanged; the section's height range and flow
            // play no part.
            return coordinate;
        }
    }
}
