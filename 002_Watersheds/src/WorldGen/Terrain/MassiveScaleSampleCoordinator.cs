/*
 * Builds a sampling plan for a massive chunk. It collects each of its four large chunks' selected
 * samples from DualScaleSampleCoordinator, keeps those per quadrant, and then picks a further
 * spread-out subset from the combined list. The same seed is passed to both the large-chunk plans
 * and the final selection.
 */
using Watersheds.Config;

using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.Terrain
{
    /// <summary>
    /// Coordinates sampling across multiple large chunks within a massive chunk.
    /// Orchestrates sampling of 4 large chunks (2×2 arrangement in quadrants) 
    /// and selects additional samples that are spread out across the entire massive chunk area.
    /// The large chunks are arranged as quadrants (upper-left, upper-right, lower-left, lower-right).
    /// </summary>
    public class MassiveScaleSampleCoordinator
    {
        /// <summary>
        /// Calculates the sampling plan for a massive chunk.
        /// First gathers samples from each of the 4 large chunks (quadrants),
        /// then selects additional spread-out samples across the massive chunk.
        /// </summary>
        /// <param name="massiveCoordinate">The massive chunk coordinate</param>
        /// <param name="seed">World seed for deterministic sampling</param>
        /// <returns>Sampling plan with query points organized by large chunk and additional selected samples</returns>
        public static MassiveSamplePlan CalculateSamplePlan(
            MassiveChunkMapCoordinate massiveCoordinate,
            int seed)
        {
            Dictionary<QuadrantIndex, List<SamplePosition>> samplesByQuadrant = [];

            // First, gather samples from each of the 4 large chunks (2×2 arrangement)
            List<SamplePosition> allSamples = [];
            // Quadrants 0 to 3 are visited in order, so allSamples lists quadrant 0's samples
            // first and quadrant 3's last. This is the order the spread-out selection receives.
            for (int quadrantIndex = 0; quadrantIndex < 4; quadrantIndex++)
            {
                QuadrantIndex quadrant = (QuadrantIndex)quadrantIndex;
                LargeChunkMapCoordinate largeChunkCoordinate = massiveCoordinate.GetLargeChunkByQuadrant(quadrantIndex);
                System.Collections.Generic.IReadOnlyList<SamplePosition> largeSamples = DualScaleSampleCoordinator
                    .CalculateSamplePlan(largeChunkCoordinate, seed)
                    .SelectedForLarge;

                // Copied into a new list, so the plan holds its own per-quadrant lists.
                List<SamplePosition> quadrantSamples = [.. largeSamples];

                samplesByQuadrant[quadrant] = quadrantSamples;
                allSamples.AddRange(quadrantSamples);
            }

            // Select additional spread-out samples from all large chunk samples
            // This picks from pixels across all 4 large chunks
            List<SamplePosition> additionalSamples = DualScaleSampleCoordinator.SelectSpreadOutSamples(
                all: allSamples,
                count: WatershedsConfigAccess.TERRAIN_SAMPLES_PER_CHUNK,
                seed: seed);

            // The per-quadrant lists and the extra subset are stored as given and exposed only
            // through read-only interfaces.
            return new MassiveSamplePlan(samplesByQuadrant, additionalSamples);
        }
    }

    /// <summary>
    /// Represents the sampling plan for a massive chunk.
    /// Contains samples organized by quadrant (corresponding to the 4 large chunks) and 
    /// additional selected spread-out samples across the entire massive chunk area.
    /// </summary>
    public readonly record struct MassiveSamplePlan
    {
        /// <summary>
        /// All samples from each of the 4 large chunks (2×2 arrangement), organized by quadrant.
        /// Each quadrant contains the selected samples from one of the four large chunks.
        /// </summary>
        public IReadOnlyDictionary<QuadrantIndex, List<SamplePosition>> AllByQuadrant { get; init; }

        /// <summary>
        /// Additional spread-out samples that are distributed across the entire massive chunk.
        /// These samples pick from pixels within the four large chunks to get better spatial coverage.
        /// </summary>
        public IReadOnlyList<SamplePosition> SelectedForMassive { get; init; }

        /// <summary>
        /// Takes the concrete collections and stores them behind the read-only interface
        /// properties.
        /// </summary>
        public MassiveSamplePlan(
            Dictionary<QuadrantIndex, List<SamplePosition>> allByQuadrant,
            List<SamplePosition> selectedForMassive)
        {
            AllByQuadrant = allByQuadrant;
            SelectedForMassive = selectedForMassive;
        }
    }
}
