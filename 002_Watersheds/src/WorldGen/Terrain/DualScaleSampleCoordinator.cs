/*
 * Builds a two-scale sampling plan for one Large chunk. For each of its four Small-chunk
 * quadrants, GenTerraSampler supplies TERRAIN_SAMPLES_PER_CHUNK local points, which are shifted to
 * world coordinates and kept per quadrant. All points are then pooled, and the same count is
 * picked again for the Large chunk by greedy farthest-point selection using Manhattan distance.
 * The returned plan carries both sets, and SamplePosition equality and hashing govern the set of
 * remaining candidates during selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.Terrain
{
    /// <summary>
    /// Coordinates the selection of sample points across 4 Small Chunk quadrants
    /// that represent the full 2x2 Large Chunk footprint.
    /// Ensures spatial distribution: small chunks get more samples, large chunk
    /// selects a subset that covers the entire footprint evenly.
    /// </summary>
    public class DualScaleSampleCoordinator
    {
        /// <summary>
        /// Calculate the dual-scale sampling plan: samples per small chunk quadrant
        /// and the shared subset for the large chunk.
        /// </summary>
        public static DualScaleSamplePlan CalculateSamplePlan(
            LargeChunkMapCoordinate largeCoordinate,
            int seed)
        {
            var allSamplesByQuadrant = new Dictionary<QuadrantIndex, List<SamplePosition>>();
            var allSamples = new List<SamplePosition>();

            // The loop index is both cast to QuadrantIndex and passed to GetSmallChunkByQuadrant,
            // so both must use the same 0–3 numbering.
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                var quadrantIndex = (QuadrantIndex)quadrant;
                var smallCoord = largeCoordinate.GetSmallChunkByQuadrant(quadrant);

                // Get random sample points within this quadrant (in local chunk space)
                var localCoords = GenTerraSampler.GetCoordinatesToSample(
                    WatershedsConfigAccess.TERRAIN_SAMPLES_PER_CHUNK,
                    seed,
                    smallCoord);

                var samplesInQuadrant = new List<SamplePosition>();
                // localCoords is (int x, int z) relative to chunk — convert to world coords
                var worldBase = smallCoord.ToWorldCoordinate();
                // Local offsets are added to the quadrant's world origin, so an origin of (1024,
                // 2048) and a local point (5, 17) give the world point (1029, 2065).
                foreach (var (localX, localZ) in localCoords)
                {
                    // Convert to world coordinates
                    int worldX = worldBase.X + localX;
                    int worldZ = worldBase.Z + localZ;

                    var pos = new SamplePosition(worldX, worldZ, quadrantIndex);
                    samplesInQuadrant.Add(pos);
                    // Each point goes into its quadrant's list and into the pooled list, so the
                    // Large selection can draw from all four quadrants.
                    allSamples.Add(pos);
                }

                allSamplesByQuadrant[quadrantIndex] = samplesInQuadrant;
            }

            // Now select a subset of all quadrant samples, ensuring spatial distribution
            var selectedForLarge = SelectSpreadOutSamples(
                allSamples,
                WatershedsConfigAccess.TERRAIN_SAMPLES_PER_CHUNK,
                seed);

            return new DualScaleSamplePlan(allSamplesByQuadrant, selectedForLarge);
        }

        /// <summary>
        /// Select 'count' samples from 'all' such that they're maximally distributed
        /// across the footprint. Uses greedy farthest-point sampling.
        /// </summary>
        internal static List<SamplePosition> SelectSpreadOutSamples(
            List<SamplePosition> all,
            int count,
            int seed)
        {
            // With four quadrants each sampled at the same count, the pool is larger than count,
            // so this path only runs when the sampler returns fewer points. Returning a copy keeps
            // the caller's list separate from the result.
            if (all.Count <= count)
                return all.ToList();

            var selected = new List<SamplePosition>();
            var remaining = new HashSet<SamplePosition>(all);
            // Seeded with the same seed, so the starting point is reproducible for identical
            // input.
            var rng = new Random(seed);

            // Start with a random sample
            var firstSample = all[rng.Next(all.Count)];
            selected.Add(firstSample);
            remaining.Remove(firstSample);

            // Greedily add the sample that maximizes minimum distance to any selected sample
            while (selected.Count < count && remaining.Count > 0)
            {
                SamplePosition? best = null;
                // Starting at -1 means the first candidate scanned always becomes the best so far;
                // ties keep the earlier candidate because the comparison is strict.
                int maxMinDist = -1;

                foreach (var candidate in remaining)
                {
                    // Find minimum distance to any selected sample
                    int minDist = int.MaxValue;
                    foreach (var sel in selected)
                    {
                        // Manhattan distance: candidate (10, 4) against selected (7, 8) gives 3 +
                        // 4 = 7. Each round scans every remaining candidate against every selected
                        // one.
                        int dist = Math.Abs(candidate.WorldX - sel.WorldX) +
                                   Math.Abs(candidate.WorldZ - sel.WorldZ);
                        minDist = Math.Min(minDist, dist);
                    }

                    // Example: with A(0,0), B(1,0), C(10,10), a count of 2 and A picked first, C's
                    // minimum distance of 20 beats B's 1, so C is added.
                    if (minDist > maxMinDist)
                    {
                        maxMinDist = minDist;
                        best = candidate;
                    }
                }

                if (best.HasValue)
                {
                    selected.Add(best.Value);
                    remaining.Remove(best.Value);
                }
            }

            return selected;
        }
    }

    /// <summary>
    /// Position of a sample in world coordinates + which quadrant it belongs to.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public readonly record struct SamplePosition : IEquatable<SamplePosition>
    {
        [ProtoBuf.ProtoMember(1)]
        public int WorldX { get; init; }

        [ProtoBuf.ProtoMember(2)]
        public int WorldZ { get; init; }

        [ProtoBuf.ProtoMember(3)]
        public QuadrantIndex Quadrant { get; init; }

        public SamplePosition(int worldX, int worldZ, QuadrantIndex quadrant)
        {
            WorldX = worldX;
            WorldZ = worldZ;
            Quadrant = quadrant;
        }

        /// <summary>
        /// Equality includes the quadrant, so the same world point in two quadrants would count as
        /// two samples; GetHashCode uses the same three fields so HashSet lookups agree with
        /// Equals.
        /// </summary>
        public bool Equals(SamplePosition other)
            => WorldX == other.WorldX && WorldZ == other.WorldZ && Quadrant == other.Quadrant;

        public override int GetHashCode() => HashCode.Combine(WorldX, WorldZ, Quadrant);
    }

    /// <summary>
    /// Result of sample coordination: all samples grouped by quadrant + the spread-optimized
    /// subset for the large chunk.
    /// </summary>
    public readonly record struct DualScaleSamplePlan
    {
        /// <summary>
        /// The constructor stores the given dictionary and list without copying, so the read-only
        /// interfaces limit only the plan's own API.
        /// </summary>
        public IReadOnlyDictionary<QuadrantIndex, List<SamplePosition>> AllByQuadrant { get; init; }

        public IReadOnlyList<SamplePosition> SelectedForLarge { get; init; }

        public DualScaleSamplePlan(
            Dictionary<QuadrantIndex, List<SamplePosition>> allByQuadrant,
            List<SamplePosition> selectedForLarge)
        {
            AllByQuadrant = allByQuadrant;
            SelectedForLarge = selectedForLarge;
        }
    }
}
