/*
 * Produces slope-sample data for one large chunk and publishes the chunk at the LARGE_SLOPE_SAMPLE
 * work unit. TryCompleteStage stores the coordinate and generation in fields that every private
 * helper reads, so it must run first. A chunk that already exists is only advanced to this unit.
 * Otherwise, a chunk that reads as ocean at its corners and centre, with no land in its covering
 * massive chunk, becomes a flat drain at height 1. Any other chunk samples the plan's selected
 * positions, reusing heights from the covering massive chunk, then measures them, flags roughness
 * and fits a clamped slope. A static variant computes a raw slope with no storage, inheritance or
 * ocean handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Large
{
    public class LargeSlopeSampleStage : WatershedGenStage<LargeChunkMapCoordinate, LargeWatershedChunk>
    {
        GenTerraSampler terrainSampler;
        int worldSeed;
        /// <summary>
        /// Upper bound for the steepness stored in the FlowStage; the fitted slope's magnitude is
        /// clamped to 0..15 when the sample is built.
        /// </summary>
        const double MAX_SLOPE_STEEPNESS = 15;

        WatershedGeneration watershedGeneration;

        LargeChunkMapCoordinate chunkCoordinate;

        public LargeSlopeSampleStage(GenTerraSampler terrainSampler, int worldSeed)
        {
            this.terrainSampler = terrainSampler;
            this.worldSeed = worldSeed;
        }

        /// <summary>
        /// Attempts to create and complete a large watershed chunk with summary data and sampled heights.
        /// The stage first checks for already completed chunks, then processes sampling and publishes results.
        /// </summary>
        /// <param name="chunkCoordinate">Coordinate of the chunk to generate in map coordinates</param>
        /// <param name="watershedGeneration">The watershed generation context for chunk storage and lookup</param>
        /// <returns>Result indicating completion status</returns>
        public override TryCompleteStageResult TryCompleteStage(LargeChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            this.watershedGeneration = watershedGeneration;
            this.chunkCoordinate = chunkCoordinate;

            // An existing chunk counts as completed and is never re-sampled.
            if (HasChunkAlreadyCompleted())
            {
                return TryCompleteStageResult.Completed;
            }

            try
            {
                return CreateAndProcessLargeChunk();
            }
            catch (Exception ex)
            {
                // Any exception from sampling, measuring or publishing is rethrown as a new
                // Exception carrying the chunk coordinate, with the original kept as its inner
                // exception.
                throw CreateDetailedException(ex);
            }
        }

        /// <summary>
        /// Checks whether a large chunk with the specified coordinates
        /// has already been created and processed by at least this stage.
        /// </summary>
        /// <returns>True if an existing chunk has been found, false otherwise.</returns>
        private bool HasChunkAlreadyCompleted()
        {
            if (watershedGeneration.TryFindLargeChunkWithCoordinates(chunkCoordinate, out var existingChunk) != TryFindChunkResult.Found)
            {
                return false;
            }

            // The found chunk is advanced to LARGE_SLOPE_SAMPLE in storage rather than being
            // rebuilt.
            existingChunk.SkipToWorkUnit(WorkUnitDefinitions.LARGE_SLOPE_SAMPLE, watershedGeneration.chunkStorage);
            return true;
        }

        /// <summary>
        /// Creates the large chunk and processes it by measuring the terrain summary and fitting a slope.
        /// Handles roughness check and clamps the slope steepness.
        /// </summary>
        /// <returns>Completion result for large chunk creation and processing</returns>
        private TryCompleteStageResult CreateAndProcessLargeChunk()
        {
            // The ocean path is taken only when the Wilderlands sea level is not loaded. The cheap
            // opacity test runs before CoveringMassiveChunkIsLand, so the covering massive chunk
            // is requested only for chunks that already look like ocean. With massive streams
            // disabled, CoveringMassiveChunkIsLand is false, so opacity alone decides.
            if (!WatershedsMod.IsWilderlandsSeaLevelLoaded && IsLargeOceanChunk() && !CoveringMassiveChunkIsLand())
            {
                return CreateOceanDrainChunk();
            }

            // The plan is computed from the coordinate and world seed alone; the ocean path and
            // the static method compute it the same way.
            DualScaleSamplePlan plan =
                DualScaleSampleCoordinator.CalculateSamplePlan(chunkCoordinate, worldSeed);

            // Heights are gathered only for SelectedForLarge, while the full AllByQuadrant set is
            // what gets stored for inheritance below.
            Dictionary<SamplePosition, int> sampledHeights =
                SampleSelectedHeightsWithInheritance(plan.SelectedForLarge);

            SampledTerrainSummary terrainSummary = SampledTerrainSummary.Measure(sampledHeights);
            bool isTooRough = terrainSummary.IsTooRough(
                WatershedsConfigAccess.LARGE_CHUNK_ROUGHNESS_THRESHOLD);
            // The slope is fitted about the chunk's centre world coordinate.
            Slope fittedSlope = terrainSummary.FitChunkSlope(chunkCoordinate.GetCenterWorldCoordinate());
            // For example, a fitted magnitude of 22.4 is stored as 15 and 6.2 stays 6.2; the
            // fitted slope itself goes into the FlowStage unclamped, next to this value.
            float slopeMagnitude = Math.Clamp((float)fittedSlope.Magnitude, 0f, (float)MAX_SLOPE_STEEPNESS);

            // The sample is located at the lowest sampled point, not at the chunk centre.
            SlopeSampleData sample = ImmutableUnitCreator.CreateSlopeSampleData(
                terrainSummary.LowestPoint,
                new FlowStage(fittedSlope, 0, slopeMagnitude),
                isTerrainTooRough: isTooRough,
                heightRange: terrainSummary.HeightRange,
                sampleHeights: terrainSummary.SampleHeights,
                sampleWorldCoordinates: terrainSummary.SampleWorldCoordinates);

            // The quadrant dictionary is copied, but its position lists are shared with the plan;
            // SampledHeights is the same dictionary instance the summary was measured from.
            InheritableSampleData inheritableSampleData = new InheritableSampleData
            {
                AllPositionsByQuadrant = new Dictionary<QuadrantIndex, List<SamplePosition>>(plan.AllByQuadrant),
                SampledHeights = sampledHeights,
            };

            LargeWatershedChunk largeChunk = new LargeWatershedChunk(chunkCoordinate, watershedGeneration, sample)
            {
                InheritableSampleData = inheritableSampleData,
            };

            // Publishing is the last step, so the chunk reaches storage only once its sample and
            // inheritable data are both set.
            largeChunk.PublishNewChunk(WorkUnitDefinitions.LARGE_SLOPE_SAMPLE, watershedGeneration.chunkStorage);
            return TryCompleteStageResult.Completed;
        }

        /// <summary>
        /// Samples terrain heights for the selected positions, applies edge-
        /// condition erosion, and returns the complete set of inherited +
        /// newly sampled heights for this large chunk. Inherited heights are
        /// reused as-is from the massive chunk's completed sample grid instead
        /// of being re-sampled, which would duplicate work and also compute
        /// the wrong erosion-edge context since those outer large chunks are
        /// outside the covering massive's interior.
        /// </summary>
        private Dictionary<SamplePosition, int> SampleSelectedHeightsWithInheritance(IReadOnlyList<SamplePosition> positions)
        {
            // Null when massive streams are disabled or the covering massive chunk or its data is
            // absent; every position is then sampled fresh.
            Dictionary<SamplePosition, int> inherited = GetInheritableMassiveHeights();

            Dictionary<SamplePosition, int> sampledHeights = new Dictionary<SamplePosition, int>(positions.Count);
            List<SamplePosition> needsSampling = new List<SamplePosition>();

            foreach (SamplePosition position in positions)
            {
                // Inherited heights are copied as stored and get no further erosion here.
                if (inherited != null && inherited.TryGetValue(position, out int inheritedHeight))
                {
                    sampledHeights[position] = inheritedHeight;
                }
                else
                {
                    needsSampling.Add(position);
                }
            }

            if (needsSampling.Count > 0)
            {
                // Only positions missing from the massive grid are sampled, as one batch, and
                // erosion is then applied to these new heights only. When every position is
                // inherited, the sampler is never called.
                Dictionary<SamplePosition, int> newSamples = terrainSampler.SampleTerrainHeightsBatch(needsSampling);

                // Self-shade deposit is intentionally NOT applied here; the demand
                // solver computes it itself from the eroded grid, and running both
                // would double-apply deposit at any shaded point.
                newSamples = terrainSampler.ApplyErosionToHeights(newSamples);

                foreach (KeyValuePair<SamplePosition, int> kvp in newSamples)
                {
                    // No key is written twice, because needsSampling excludes every inherited
                    // position.
                    sampledHeights[kvp.Key] = kvp.Value;
                }
            }

            return sampledHeights;
        }

        /// <summary>
        /// Returns the sampled heights of the massive chunk that covers this large chunk's area
        /// if that chunk is present in storage and carries inheritable sample data.
        /// Returns null when massive streams are disabled or no such data is available.
        /// </summary>
        private Dictionary<SamplePosition, int> GetInheritableMassiveHeights()
        {
            if (!WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                return null;
            }

            MassiveChunkMapCoordinate covering = chunkCoordinate.ToMassiveChunkCoordinate();
            // This only reads storage. Unlike CoveringMassiveChunkIsLand, it does not request the
            // massive chunk at a stage, so a massive chunk not yet stored yields no inheritance.
            MassiveWatershedChunk covering_massive = watershedGeneration.chunkStorage
                .GetMassive((covering.X, covering.Z));
            return covering_massive?.InheritableSampleData?.SampledHeights;
        }

        private bool CoveringMassiveChunkIsLand()
        {
            if (!WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                return false;
            }

            MassiveChunkMapCoordinate covering = chunkCoordinate.ToMassiveChunkCoordinate();
            // A null result counts as not land, so the large chunk can still become an ocean
            // drain.
            MassiveWatershedChunk covering_massive = watershedGeneration.EnsureMassiveChunkAtStage(
                covering.X,
                covering.Z,
                GenerationStage.MassiveSlopeSample);

            return covering_massive != null && !covering_massive.IsDrain();
        }

        private bool IsLargeOceanChunk()
        {
            int threshold = WatershedsConfigAccess.DRAIN_DETECTION_OCEAN_OPACITY_THRESHOLD;
            // A large chunk spans 64 world units per side. For chunk (2, -1), corners run from x
            // 128..191 and z -64..-1, and the centre probe is at (160, -32).
            int scale = 64;
            int worldX = chunkCoordinate.X * scale;
            int worldZ = chunkCoordinate.Z * scale;
            int endX = worldX + scale - 1;
            int endZ = worldZ + scale - 1;
            int sampleX = worldX + scale / 2;
            int sampleZ = worldZ + scale / 2;

            // All five probes, the four corners and the centre, must reach the threshold;
            // evaluation stops at the first probe below it.
            return Mapping.SampleOceanOpacity(worldX, worldZ) >= threshold
                && Mapping.SampleOceanOpacity(endX, worldZ) >= threshold
                && Mapping.SampleOceanOpacity(worldX, endZ) >= threshold
                && Mapping.SampleOceanOpacity(endX, endZ) >= threshold
                && Mapping.SampleOceanOpacity(sampleX, sampleZ) >= threshold;
        }

        private TryCompleteStageResult CreateOceanDrainChunk()
        {
            DualScaleSamplePlan plan =
                DualScaleSampleCoordinator.CalculateSamplePlan(chunkCoordinate, worldSeed);
            // Every stored height and the slope use this same value, so the drain is perfectly
            // flat.
            const int seaLevel = 1;

            WorldMapCoordinate center = chunkCoordinate.GetCenterWorldCoordinate();
            MapCoordinate coordinate = new(center.X, center.Z);
            Slope zeroSlope = new(0, 0, seaLevel);
            SlopeSampleData sample = ImmutableUnitCreator.CreateSlopeSampleData(
                coordinate,
                new FlowStage(zeroSlope, 0, 0),
                isTerrainTooRough: false,
                heightRange: 0,
                sampleHeights: null,
                sampleWorldCoordinates: null);

            Dictionary<SamplePosition, int> sampledHeights = new Dictionary<SamplePosition, int>();
            // Unlike the land path, every position in every quadrant of the plan gets a height,
            // not only the selected ones.
            foreach (KeyValuePair<QuadrantIndex, List<SamplePosition>> quadrant in plan.AllByQuadrant)
            {
                foreach (SamplePosition position in quadrant.Value)
                {
                    sampledHeights[position] = seaLevel;
                }
            }

            InheritableSampleData inheritableSampleData = new InheritableSampleData
            {
                AllPositionsByQuadrant = new Dictionary<QuadrantIndex, List<SamplePosition>>(plan.AllByQuadrant),
                SampledHeights = sampledHeights,
            };

            LargeWatershedChunk largeChunk = new LargeWatershedChunk(chunkCoordinate, watershedGeneration, sample)
            {
                InheritableSampleData = inheritableSampleData,
            };

            largeChunk.PublishNewChunk(WorkUnitDefinitions.LARGE_SLOPE_SAMPLE, watershedGeneration.chunkStorage);
            return TryCompleteStageResult.Completed;
        }

        /// <summary>
        /// Wraps original exceptions with additional context.
        /// Ensures all exceptions thrown include enough info to debug failures in the field.
        /// </summary>
        private Exception CreateDetailedException(Exception originalException)
        {
            var detailedMessage = new StringBuilder();
            detailedMessage
                .AppendLine($"Failed to complete large slope sampling stage for chunk at X:{chunkCoordinate.X}, Z:{chunkCoordinate.Z}")
                .AppendLine($"Error: {originalException.Message}")
                .AppendLine($"Stack trace: {originalException.StackTrace}");

            // Only one level of inner exception is written into the message; deeper ones remain
            // reachable through the wrapped original.
            if (originalException.InnerException != null)
            {
                detailedMessage
                    .AppendLine($"Inner exception: {originalException.InnerException.Message}")
                    .AppendLine($"Inner stack trace: {originalException.InnerException.StackTrace}");
            }

            return new Exception(detailedMessage.ToString(), originalException);
        }

        /// <summary>
        /// Samples every selected position fresh and erodes them, with no inheritance, ocean check,
        /// storage access or magnitude clamp. The result comes straight from ToRawSlopeResult, and
        /// nothing shown here returns null.
        /// </summary>
        public static RawSlopeGenerationResult? TryGenerateRawLargeChunkSlope(
            LargeChunkMapCoordinate chunkCoordinate,
            GenTerraSampler terrainSampler,
            int worldSeed)
        {
            ArgumentNullException.ThrowIfNull(terrainSampler);

            DualScaleSamplePlan plan =
                DualScaleSampleCoordinator.CalculateSamplePlan(chunkCoordinate, worldSeed);

            Dictionary<SamplePosition, int> sampledHeights =
                terrainSampler.SampleTerrainHeightsBatch(plan.SelectedForLarge);
            sampledHeights = terrainSampler.ApplyErosionToHeights(sampledHeights);

            SampledTerrainSummary terrainSummary = SampledTerrainSummary.Measure(sampledHeights);
            bool isTooRough = terrainSummary.IsTooRough(
                WatershedsConfigAccess.LARGE_CHUNK_ROUGHNESS_THRESHOLD);
            Slope fittedSlope = terrainSummary.FitChunkSlope(chunkCoordinate.GetCenterWorldCoordinate());

            return terrainSummary.ToRawSlopeResult(fittedSlope, isTooRough);
        }
    }
}
