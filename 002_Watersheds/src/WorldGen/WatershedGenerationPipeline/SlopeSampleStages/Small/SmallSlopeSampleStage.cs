/*
 * Builds the slope sample for one small chunk in the watershed pipeline. TryCompleteStage stores
 * the chunk coordinate and generation in fields that every helper reads, so an instance works on
 * one chunk at a time. It checks bounds and skips work if the chunk is already stored. Otherwise
 * it either publishes a flat ocean drain or gathers heights, reusing the parent large chunk's
 * samples for this quadrant and sampling only missing positions. The heights yield a median
 * height, roughness, a downhill vector turned into a polar Slope and a rainfall-weighted flow
 * magnitude, which are packed into SlopeSampleData and published.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;

using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

public class SmallSlopeSampleStage : WatershedGenStage<SmallChunkMapCoordinate, SmallWatershedChunk> {
    /// <summary>
    /// Collects heights keyed by map coordinate and tracks the extremes as they arrive. A repeated
    /// coordinate overwrites its dictionary entry, but the extremes still reflect every recorded
    /// value. The lowest test is strict, so on ties the first point to reach the minimum stays
    /// LowestPoint; until anything is recorded, LowestPoint is (0, 0).
    /// </summary>
    private sealed class HeightSampleAccumulator {
        public Dictionary<MapCoordinate, int> Heights { get; } = new();
        public int LowestHeight { get; private set; } = int.MaxValue;
        public int HighestHeight { get; private set; } = int.MinValue;
        public MapCoordinate LowestPoint { get; private set; } = new(0, 0);
        public int HeightRange => HighestHeight - LowestHeight;

        public void Record(MapCoordinate coordinate, int height) {
            Heights[coordinate] = height;
            if (height < LowestHeight) {
                LowestHeight = height;
                LowestPoint = coordinate;
            }

            if (height > HighestHeight) {
                HighestHeight = height;
            }
        }
    }

    /// <summary>
    /// Upper clamp for the slope magnitude before CalculateSlopeMagnitude scales it by rainfall.
    /// </summary>
    private const double MAX_SLOPE_STEEPNESS = 15.0;
    /// <summary>
    /// Added to the chunk index times 32 so the climate lookup falls inside the chunk rather than
    /// on its corner.
    /// </summary>
    private const int CHUNK_CENTER_OFFSET = 16;

    private readonly ICoreServerAPI api;
    private readonly int RegionSize;
    private readonly GenTerraSampler terrainSampler;

    private WatershedGeneration? watershedGeneration;
    private SmallChunkMapCoordinate chunkCoordinate;

    public SmallSlopeSampleStage(ICoreServerAPI api, int regionSize, GenTerraSampler terrainSampler) {
        this.api = api;
        RegionSize = regionSize;
        this.terrainSampler = terrainSampler;
    }

    /// <summary>
    /// Order matters: the bounds check runs first, then an already stored chunk short-circuits to
    /// Completed, and only then is new work done. Any failure during the work is rethrown with the
    /// chunk coordinate attached.
    /// </summary>
    public override TryCompleteStageResult TryCompleteStage(SmallChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration) {
        // Every helper below reads these fields, so they must be set before anything else runs.
        this.watershedGeneration = watershedGeneration;
        this.chunkCoordinate = chunkCoordinate;

        if (!IsChunkInBounds()) {
            return TryCompleteStageResult.OutOfBounds;
        }

        if (HasChunkAlreadyCompleted()) {
            return TryCompleteStageResult.Completed;
        }

        try {
            return CreateAndProcessChunkSlope();
        } catch (Exception exception) {
            throw CreateDetailedException(exception);
        }
    }

    private bool IsChunkInBounds() {
        // Valid chunk indices on each axis run from 0 up to, but not including, the map size
        // divided by 32; for example, MapSizeX 1024 allows X from 0 to 31.
        int maxChunksX = api.WorldManager.MapSizeX / 32;
        int maxChunksZ = api.WorldManager.MapSizeZ / 32;
        return chunkCoordinate.X >= 0 && chunkCoordinate.X < maxChunksX &&
               chunkCoordinate.Z >= 0 && chunkCoordinate.Z < maxChunksZ;
    }

    private bool HasChunkAlreadyCompleted() {
        // A stored chunk is advanced to the small slope sample work unit instead of being sampled
        // again, and the stage then reports Completed.
        if (watershedGeneration!.TryFindChunkWithCoordinates(chunkCoordinate, out var smallWatershedChunk) != TryFindChunkResult.Found) {
            return false;
        }

        smallWatershedChunk!.SkipToWorkUnit(WorkUnitDefinitions.SMALL_SLOPE_SAMPLE, watershedGeneration!.chunkStorage);
        return true;
    }

    // MAIN WORK METHOD
    private TryCompleteStageResult CreateAndProcessChunkSlope() {
        // Heights for this chunk come from the enclosing large chunk, so that chunk must already
        // exist; if it is absent, the method throws instead of retrying.
        LargeChunkMapCoordinate parentChunkCoord = chunkCoordinate.ToLargeChunkCoordinate();

        TryFindChunkResult result = watershedGeneration!.TryFindLargeChunkWithCoordinates(parentChunkCoord, out LargeWatershedChunk? largeChunk);

        if (result != TryFindChunkResult.Found || largeChunk == null) {
            throw new InvalidOperationException($"Parent large chunk at {parentChunkCoord} not found for small chunk {chunkCoordinate}");
        }

        // Only synthesize Ocean Drain Chunks when Wilderlands is not available.
        if (!WatershedsMod.IsWilderlandsSeaLevelLoaded && IsSmallOceanChunk() && !CoveringLargeChunkIsLand(largeChunk)) {
            return CreateOceanDrainChunk(largeChunk);
        }

        // Picks which of the parent's per-quadrant position lists belongs to this chunk.
        QuadrantIndex quadrant = (QuadrantIndex)chunkCoordinate.GetQuadrantInLargeChunk();

        if (largeChunk.InheritableSampleData == null ||
            !largeChunk.InheritableSampleData.AllPositionsByQuadrant.TryGetValue(quadrant, out var quadrantPositions)) {
            throw new InvalidOperationException($"No inheritable sample data found for quadrant {quadrant} in large chunk {parentChunkCoord}");
        }

        HeightSampleAccumulator samples = new();
        List<SamplePosition> positionsNeedingSampling = new();

        // Heights the parent already sampled are reused as they are; only positions the parent
        // lacks are queued for fresh sampling.
        foreach (SamplePosition position in quadrantPositions) {
            if (largeChunk.InheritableSampleData.SampledHeights.TryGetValue(position, out int sampledHeight)) {
                samples.Record(new MapCoordinate(position.WorldX, position.WorldZ), sampledHeight);
            } else {
                positionsNeedingSampling.Add(position);
            }
        }

        // Fresh samples pass through the same erosion step before being recorded, so reused and
        // new heights share one accumulator.
        SampleAndRecordHeights(positionsNeedingSampling, samples);

        // Calculate chunk slope based on valid samples
        int chunkHeight = MedianHeight(samples.Heights.Values);
        float terrainRoughness = TerrainRoughnessCalculator.CalculateRoughnessRMSE(samples.Heights);
        bool terrainTooRough = TerrainRoughnessCalculator.IsTerrainTooRough(terrainRoughness, WatershedsConfigAccess.SMALL_CHUNK_ROUGHNESS_THRESHOLD);

        WorldMapCoordinate centerCoordinate = chunkCoordinate.GetCenterWorldCoordinate();
        // Y carries the median height, while X and Z are the chunk center in world coordinates.
        Vec3i centreOriginVec = new Vec3i(centerCoordinate.X, chunkHeight, centerCoordinate.Z);

        Vec2d cardinalSlopeVector = HeightSamplesToCardinalSlopeVector(samples.Heights, centreOriginVec);
        PolarVector slopeAsPolar = Mapping.CardinalVectorToDegreesPolarVector(cardinalSlopeVector);
        Slope chunkSlope = new Slope(slopeAsPolar.Length, slopeAsPolar.Angle, chunkHeight);

        // Flow weight for the first flow stage: rainfall times the clamped slope magnitude.
        float chunkSlopeMagnitude = CalculateSlopeMagnitude(chunkSlope);

        (int[] sampledHeights, MapCoordinate[] sampledCoordinates) = ToSampleArrays(samples.Heights);

        // Here the height range is the raw highest minus lowest sample, with no sea-floor clamp.
        SlopeSampleData slopeSampleData = ImmutableUnitCreator.CreateSlopeSampleData(
            samples.LowestPoint,
            new FlowStage(chunkSlope, 0, chunkSlopeMagnitude),
            terrainTooRough,
            samples.HeightRange,
            sampledHeights,
            sampledCoordinates
        );

        SmallWatershedChunk finalSmallChunk = new SmallWatershedChunk(chunkCoordinate, chunkSlope, watershedGeneration!, slopeSampleData);

        // Publishing at the small slope sample work unit lets later stages find this chunk, and
        // HasChunkAlreadyCompleted relies on that on a later visit.
        finalSmallChunk.PublishNewChunk(WorkUnitDefinitions.SMALL_SLOPE_SAMPLE, watershedGeneration!.chunkStorage);

        return TryCompleteStageResult.Completed;
    }

    private void SampleAndRecordHeights(List<SamplePosition> positionsNeedingSampling, HeightSampleAccumulator samples) {
        // When the parent covered every position, the batch sampler is never called.
        if (positionsNeedingSampling.Count == 0) {
            return;
        }

        Dictionary<SamplePosition, int> newHeights = terrainSampler.SampleTerrainHeightsBatch(positionsNeedingSampling);
        newHeights = terrainSampler.ApplyErosionToHeights(newHeights);
        foreach (KeyValuePair<SamplePosition, int> sample in newHeights) {
            samples.Record(new MapCoordinate(sample.Key.WorldX, sample.Key.WorldZ), sample.Value);
        }
    }

    /// <summary>
    /// Splits the dictionary into two parallel arrays in which index i of each refers to the same
    /// sample, in the dictionary's enumeration order.
    /// </summary>
    private static (int[] sampledHeights, MapCoordinate[] sampledCoordinates) ToSampleArrays(Dictionary<MapCoordinate, int> heightsByCoordinate) {
        int[] sampledHeights = new int[heightsByCoordinate.Count];
        MapCoordinate[] sampledCoordinates = new MapCoordinate[heightsByCoordinate.Count];
        int index = 0;
        foreach (KeyValuePair<MapCoordinate, int> sample in heightsByCoordinate) {
            sampledHeights[index] = sample.Value;
            sampledCoordinates[index] = sample.Key;
            index++;
        }

        return (sampledHeights, sampledCoordinates);
    }

    private static bool CoveringLargeChunkIsLand(LargeWatershedChunk largeChunk) {
        // A missing large chunk counts as not land, which leaves the ocean-drain path open.
        return largeChunk != null && !largeChunk.IsDrain();
    }

    private bool IsSmallOceanChunk() {
        WorldMapCoordinate centerCoordinate = chunkCoordinate.GetCenterWorldCoordinate();
        // Only the chunk center is tested, so a single point decides whether the whole chunk is
        // ocean.
        float oceanOpacity = Mapping.SampleOceanOpacity(centerCoordinate.X, centerCoordinate.Z);
        return oceanOpacity >= WatershedsConfigAccess.DRAIN_DETECTION_OCEAN_OPACITY_THRESHOLD;
    }

    // SPECIAL CASES; USED TO A PRIORI DECLARE OCEAN CHUNKS BEFORE WATERFLOW MAPPING
    // ONLY APPLIED WHEN WILDERLANDS IS NOT LOADED.
    private TryCompleteStageResult CreateOceanDrainChunk(LargeWatershedChunk largeChunk) {
        // Falls back to an empty list when the parent has no inheritable data or no entry for this
        // quadrant, which yields empty sample arrays.
        QuadrantIndex quadrant = (QuadrantIndex)chunkCoordinate.GetQuadrantInLargeChunk();
        List<SamplePosition> quadrantPositions = largeChunk.InheritableSampleData?.AllPositionsByQuadrant
            ?.GetValueOrDefault(quadrant)
            ?? new List<SamplePosition>();

        // Ocean drains are flat at height 1 with zero slope, use the chunk center as the lowest
        // point, have a range of 0, are never too rough and carry zero flow weight.
        int oceanHeight = 1;
        WorldMapCoordinate centerCoordinate = chunkCoordinate.GetCenterWorldCoordinate();
        MapCoordinate centerMapCoord = new MapCoordinate(centerCoordinate.X, centerCoordinate.Z);
        Slope oceanSlope = new Slope(0, 0, oceanHeight);

        int[] sampledHeights = new int[quadrantPositions.Count];
        MapCoordinate[] sampledCoordinates = new MapCoordinate[quadrantPositions.Count];
        for (int i = 0; i < quadrantPositions.Count; i++) {
            sampledHeights[i] = oceanHeight;
            sampledCoordinates[i] = new MapCoordinate(quadrantPositions[i].WorldX, quadrantPositions[i].WorldZ);
        }

        SlopeSampleData slopeSampleData = ImmutableUnitCreator.CreateSlopeSampleData(
            centerMapCoord,
            new FlowStage(oceanSlope, 0, 0.0),
            false,
            0,
            sampledHeights,
            sampledCoordinates
        );

        SmallWatershedChunk finalSmallChunk = new SmallWatershedChunk(chunkCoordinate, oceanSlope, watershedGeneration!, slopeSampleData);
        finalSmallChunk.PublishNewChunk(WorkUnitDefinitions.SMALL_SLOPE_SAMPLE, watershedGeneration!.chunkStorage);

        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Builds a message with the chunk coordinate plus the failure's message and stack trace, and
    /// those of its inner exception when there is one; the original stays attached as
    /// InnerException.
    /// </summary>
    private Exception CreateDetailedException(Exception originalException) {
        StringBuilder exceptionDetails = new();
        exceptionDetails
            .AppendLine($"Failed to complete slope sampling stage for chunk at X:{chunkCoordinate.X}, Z:{chunkCoordinate.Z}")
            .AppendLine($"Error: {originalException.Message}")
            .AppendLine($"Stack trace: {originalException.StackTrace}");

        if (originalException.InnerException != null) {
            exceptionDetails
                .AppendLine($"Inner exception: {originalException.InnerException.Message}")
                .AppendLine($"Inner stack trace: {originalException.InnerException.StackTrace}");
        }

        return new Exception(exceptionDetails.ToString(), originalException);
    }

    private float CalculateSlopeMagnitude(Slope chunkSlope) {
        // Climate is read at the chunk's centered block position, at the slope height, which is
        // the median sample.
        BlockPos blockPosition = new BlockPos(
            (chunkCoordinate.X * 32) + CHUNK_CENTER_OFFSET, chunkSlope.Height, (chunkCoordinate.Z * 32) + CHUNK_CENTER_OFFSET);

        ClimateCondition chunkClimate = api.World.BlockAccessor.GetClimateAt(blockPosition, EnumGetClimateMode.ForSuppliedDate_TemperatureRainfallOnly, 0.0);
        // When no climate data comes back, rainfall is generated from the block position and the
        // region size instead.
        float chunkRainfall = chunkClimate != null ? chunkClimate.WorldgenRainfall : TerrainGenerationLib.GenerateChunkRainfall(blockPosition, RegionSize);

        // Example: rainfall 0.5 with slope magnitude 20 clamps to 15 and gives 7.5; a magnitude of
        // 4 would give 2.0.
        float slopeInFlowUnits = Math.Clamp((float)chunkSlope.Magnitude, 0, (float)MAX_SLOPE_STEEPNESS);
        return chunkRainfall * slopeInFlowUnits;
    }

    /// <summary>
    /// Uses the coordinate left by the last TryCompleteStage call, so it only gives meaningful
    /// results after that call.
    /// </summary>
    public RawSlopeGenerationResult? TryGenerateRawChunkSlope() {
        return TryGenerateRawChunkSlope(chunkCoordinate, terrainSampler);
    }

    /// <summary>
    /// Standalone slope computation that samples its own heights rather than borrowing the
    /// parent's, applies erosion, and repeats the median, downhill-vector and roughness steps. It
    /// computes no rainfall or flow weight, and its height range is clamped at the sea floor.
    /// </summary>
    public static RawSlopeGenerationResult? TryGenerateRawChunkSlope(SmallChunkMapCoordinate chunkCoordinate, GenTerraSampler genTerraSampling) {
        ArgumentNullException.ThrowIfNull(genTerraSampling);

        PreWatershedsHeightSamples preWatershedsHeightSamples = genTerraSampling.SamplePreWatershedsChunkHeights(chunkCoordinate);
        Dictionary<MapCoordinate, int> sampledHeightsByCoordinate = genTerraSampling.ApplyErosionToHeights(preWatershedsHeightSamples.HeightSamples);

        int chunkHeight = MedianHeight(sampledHeightsByCoordinate.Values);

        WorldMapCoordinate centerCoordinate = chunkCoordinate.GetCenterWorldCoordinate();
        Vec3i centreOriginVec = new Vec3i(centerCoordinate.X, chunkHeight, centerCoordinate.Z);

        Vec2d cardinalSlopeVector = HeightSamplesToCardinalSlopeVector(sampledHeightsByCoordinate, centreOriginVec);
        PolarVector slopeAsPolar = Mapping.CardinalVectorToDegreesPolarVector(cardinalSlopeVector);
        Slope chunkSlope = new Slope(slopeAsPolar.Length, slopeAsPolar.Angle, chunkHeight);

        (int[] sampledHeights, MapCoordinate[] sampledCoordinates) = ToSampleArrays(sampledHeightsByCoordinate);

        // Inline version of the accumulator's extreme tracking; on ties the first lowest point
        // found is kept.
        int lowestHeight = int.MaxValue;
        int highestHeight = int.MinValue;
        MapCoordinate lowestPoint = new MapCoordinate(0, 0);
        foreach (KeyValuePair<MapCoordinate, int> sample in sampledHeightsByCoordinate) {
            if (sample.Value < lowestHeight) {
                lowestHeight = sample.Value;
                lowestPoint = sample.Key;
            }

            if (sample.Value > highestHeight) {
                highestHeight = sample.Value;
            }
        }

        int heightRange = SeaFloorClampedHeightRange(lowestHeight, highestHeight);

        float terrainRoughness = TerrainRoughnessCalculator.CalculateRoughnessRMSE(sampledHeightsByCoordinate);
        bool terrainTooRough = TerrainRoughnessCalculator.IsTerrainTooRough(terrainRoughness, WatershedsConfigAccess.SMALL_CHUNK_ROUGHNESS_THRESHOLD);

        return new RawSlopeGenerationResult(
            chunkSlope,
            heightRange,
            terrainRoughness,
            terrainTooRough,
            lowestPoint,
            sampledHeights,
            sampledCoordinates);
    }

    /// <summary>
    /// Sorts a copy and takes the middle value; for an even count the two middle values are
    /// averaged with integer division, so 10 and 13 give 11, while 3, 7, 9 gives 7. An empty
    /// collection reaches sorted[-1] and throws IndexOutOfRangeException.
    /// </summary>
    public static int MedianHeight(ICollection<int> heights) {
        int[] sorted = heights.ToArray();
        Array.Sort(sorted);
        int count = sorted.Length;
        int middle = count / 2;
        return count % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2 : sorted[middle];
    }

    /// <summary>
    /// Heights below one block under sea level are raised to that floor before subtracting, so
    /// underwater terrain does not enlarge the range. Example with sea level 110: the floor is 109,
    /// and lowest 90 with highest 130 gives 130 - 109 = 21; if both are below 109, the range is 0.
    /// </summary>
    public static int SeaFloorClampedHeightRange(int lowestHeight, int highestHeight) {
        int localSeaFloorLevel = WatershedsMod.SeaLevel - 1;
        int lowest = Math.Max(lowestHeight, localSeaFloorLevel);
        int highest = Math.Max(highestHeight, localSeaFloorLevel);
        return highest - lowest;
    }

    /// <summary>
    /// Each sample adds the center height minus its own height, times the unit direction from the
    /// center to that sample. Lower samples pull the vector toward themselves and higher ones push
    /// it away, so the result points downhill. Contributions are not divided by distance, and the
    /// sum is averaged over the sample count. Example: center height 100, a sample 10 east at 90
    /// adds (10, 0), and one 10 west at 110 adds -10 times (-1, 0) = (10, 0); the average (10, 0)
    /// points east, toward the lower side.
    /// </summary>
    public static Vec2d HeightSamplesToCardinalSlopeVector(Dictionary<MapCoordinate, int> sampledHeights, Vec3i centreOriginVec) {
        ArgumentNullException.ThrowIfNull(sampledHeights);
        ArgumentNullException.ThrowIfNull(centreOriginVec);

        if (sampledHeights.Count == 0) {
            throw new ArgumentException("Height samples dictionary cannot be empty", nameof(sampledHeights));
        }

        Vec2d resultantVector = new Vec2d();
        foreach (KeyValuePair<MapCoordinate, int> entry in sampledHeights) {
            double deltaH = centreOriginVec.Y - entry.Value;

            // Atan2 is in the form Atan2(Y to X)
            double angle = Math.Atan2(entry.Key.Z - centreOriginVec.Z, entry.Key.X - centreOriginVec.X);

            resultantVector.X += deltaH * Math.Cos(angle);
            // The vector's Y component holds the Z direction.
            resultantVector.Y += deltaH * Math.Sin(angle);
        }

        return resultantVector / sampledHeights.Count;
    }
}
