/*
 * Produces the slope sample for a massive chunk. The executor turns each work-queue call into a
 * fresh MassiveSlopeSampleStage. The stage reuses a stored chunk if one exists. Otherwise it takes
 * sample positions from a coordinator plan or a seeded quasirandom sequence, samples and erodes
 * their heights, summarizes them, checks the ocean layer, and publishes a MassiveWatershedChunk
 * with a flat slope at the median height. When a plan exists, its positions by quadrant and the
 * sampled heights are kept on the chunk as inheritable data.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Massive;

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
using Vintagestory.ServerMods;

/// <summary>
/// Executor for the Massive slope sample stage.
/// Samples terrain heights across the massive chunk using spacefill-derived positions.
/// </summary>
public class MassiveSlopeSampleExecutor : ScaleStageExecutorBase {
    private readonly GenTerraSampler terrainSampler;
    private readonly int worldSeed;

    public MassiveSlopeSampleExecutor(GenTerraSampler terrainSampler, int worldSeed) {
        this.terrainSampler = terrainSampler;
        this.worldSeed = worldSeed;
    }

    protected override ChunkScale Scale => ChunkScale.Massive;
    protected override StageKind Kind => StageKind.SlopeSample;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator) {
        // Throws InvalidCastException for any chunk that is not a MassiveWatershedChunk.
        MassiveChunkMapCoordinate coordinate = ((MassiveWatershedChunk)chunk).Coordinate;
        ExecuteInternal(coordinate, coordinator);
    }

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator, int chunkX, int chunkZ, ChunkScale scale) {
        // The chunk and scale arguments are not read; only chunkX and chunkZ select the chunk.
        MassiveChunkMapCoordinate coordinate = new(chunkX, chunkZ);
        ExecuteInternal(coordinate, coordinator);
    }

    private void ExecuteInternal(MassiveChunkMapCoordinate coordinate, IWorkCoordinatorContext coordinator) {
        WatershedGeneration generation = coordinator.GetWatershedGeneration();
        // A new stage is built per call because the stage keeps the coordinate and generation in
        // fields while it works.
        MassiveSlopeSampleStage stage = new(terrainSampler, worldSeed);
        TryCompleteStageResult result = stage.TryCompleteStage(coordinate, generation);

        // Only Failed becomes an exception; every other result ends the call quietly.
        if (result == TryCompleteStageResult.Failed) {
            throw new InvalidOperationException($"MassiveSlopeSample failed for chunk at {coordinate.X}, {coordinate.Z}");
        }
    }

    public override int GetRequiredNeighborWorkUnit(int targetWorkUnit) => -1;
}

/// <summary>
/// Samples the requested number of spacefill-derived terrain heights within a massive chunk.
/// Creates a MassiveWatershedChunk from the sampled heights.
/// </summary>
public class MassiveSlopeSampleStage : WatershedGenStage<MassiveChunkMapCoordinate, MassiveWatershedChunk> {
    // spacefill quasirandom ratio (plastic number)
    private const double QuasirandomRatio = 1.32471795724474602596;
    private GenTerraSampler terrainSampler;
    private int worldSeed;

    private WatershedGeneration? watershedGeneration;
    private MassiveChunkMapCoordinate chunkCoordinate;

    public MassiveSlopeSampleStage(GenTerraSampler terrainSampler, int worldSeed) {
        this.terrainSampler = terrainSampler;
        this.worldSeed = worldSeed;
    }

    /// <summary>
    /// No bounds check is made here; a chunk already in storage is advanced to the massive slope
    /// sample work unit and reported Completed.
    /// </summary>
    public override TryCompleteStageResult TryCompleteStage(MassiveChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration) {
        this.watershedGeneration = watershedGeneration;
        this.chunkCoordinate = chunkCoordinate;

        MassiveWatershedChunk? existingChunk = watershedGeneration.chunkStorage.GetMassive((chunkCoordinate.X, chunkCoordinate.Z));
        if (existingChunk != null) {
            existingChunk.SkipToWorkUnit(WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE, watershedGeneration.chunkStorage);
            return TryCompleteStageResult.Completed;
        }

        try {
            return CreateAndProcessMassiveChunk();
        } catch (Exception exception) {
            throw CreateDetailedException(exception);
        }
    }

    // MAIN WORK METHOD
    #region WORK

    private TryCompleteStageResult CreateAndProcessMassiveChunk() {
        // The coordinator's plan takes priority; the quasirandom fallback is used only when there
        // is no plan, and in that case no inheritable data is attached.
        MassiveSamplePlan? plan = MassiveScaleSampleCoordinator.CalculateSamplePlan(chunkCoordinate, worldSeed);
        List<SamplePosition> selectedPositions = plan.HasValue
            ? plan.Value.SelectedForMassive.ToList()
            : GenerateMassiveSamplePositions(chunkCoordinate, worldSeed);

        Dictionary<SamplePosition, int> sampledHeights = terrainSampler.SampleTerrainHeightsBatch(selectedPositions);
        sampledHeights = terrainSampler.ApplyErosionToHeights(sampledHeights);

        SampledTerrainSummary terrain = SampledTerrainSummary.Measure(sampledHeights);

        bool terrainTooRough = terrain.IsTooRough(WatershedsConfigAccess.MASSIVE_CHUNK_ROUGHNESS_THRESHOLD);
        bool isDrainInOcean = IsDrainInOcean(chunkCoordinate);

        // The pipeline stores a flat slope with magnitude and angle 0 at the median height, and
        // zero flow weight.
        Slope massiveChunkSlope = new(0, 0, terrain.MedianHeight);

        // Per-sample arrays are passed as null here.
        SlopeSampleData sampleData = ImmutableUnitCreator.CreateSlopeSampleData(
            terrain.LowestPoint,
            new FlowStage(massiveChunkSlope, 0, 0.0),
            terrainTooRough,
            terrain.HeightRange,
            null,
            null
        );

        MassiveWatershedChunk newChunk = new(chunkCoordinate, watershedGeneration!, sampleData, isDrainInOcean);

        if (plan.HasValue) {
            // The quadrant dictionary is copied into a new one, but its lists are still the plan's
            // own; the sampled heights are the eroded values, keyed by SamplePosition.
            newChunk.InheritableSampleData = new InheritableSampleData {
                AllPositionsByQuadrant = new Dictionary<QuadrantIndex, List<SamplePosition>>(plan.Value.AllByQuadrant),
                SampledHeights = sampledHeights
            };
        }

        newChunk.PublishNewChunk(WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE, watershedGeneration!.chunkStorage);

        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Additive recurrence: sample i sits at 64 plus i times each stride, truncated and wrapped
    /// into 0 to 127 on each axis, which spreads points evenly. Example for i = 1: stride1 ≈ 96.62
    /// gives u = 160 % 128 = 32, and stride2 ≈ 72.94 gives v = 136 % 128 = 8.
    /// </summary>
    private static List<SamplePosition> GenerateMassiveSamplePositions(MassiveChunkMapCoordinate coordinate, int seed) {
        const int chunkLength = 128;
        double stride1 = chunkLength / QuasirandomRatio;
        double stride2 = chunkLength / (QuasirandomRatio * QuasirandomRatio);
        int numSamplePoints = WatershedsConfigAccess.TERRAIN_SAMPLES_PER_CHUNK;
        // Seeding from the world seed and chunk coordinates makes the positions repeatable for a
        // chunk; the offset, from 0 to 126, starts the sequence at a chunk-specific index.
        Random rng = new(seed + coordinate.X + coordinate.Z);
        int randomOffset = rng.Next(0, chunkLength - 1);

        WorldMapCoordinate chunkWorldCoordinate = coordinate.ToWorldCoordinate();
        List<SamplePosition> sampleCoordinates = new(numSamplePoints);

        // Yields exactly TERRAIN_SAMPLES_PER_CHUNK positions, all tagged NW because no quadrant
        // split is made here.
        for (int i = 1 + randomOffset; i <= numSamplePoints + randomOffset; i++) {
            int u = (int)(chunkLength / 2 + (stride1 * i)) % chunkLength;
            int v = (int)(chunkLength / 2 + (stride2 * i)) % chunkLength;
            sampleCoordinates.Add(new SamplePosition(chunkWorldCoordinate.X + u, chunkWorldCoordinate.Z + v, QuadrantIndex.NW));
        }

        return sampleCoordinates;
    }

    private static bool IsDrainInOcean(MassiveChunkMapCoordinate coordinate) {
        WatershedsMod? mod = WatershedsMod.Instance;
        MapLayerBase? oceanLayer = mod?.OceanDepthGenerator;
        // Without an ocean depth generator, the chunk is never treated as an ocean drain.
        if (oceanLayer == null) return false;

        int oceanMapScale = TerraGenConfig.oceanMapScale;
        int chunkLength = 128;
        // Maps the chunk to ocean-map cells by integer division; the sampled square is at least 1
        // by 1 even when the scale exceeds the chunk length.
        int oceanX = coordinate.X * chunkLength / oceanMapScale;
        int oceanZ = coordinate.Z * chunkLength / oceanMapScale;
        int oceanSampleSize = Math.Max(1, chunkLength / oceanMapScale);

        int[] oceanMap;
        // Locking on the shared layer stops concurrent chunk stages from generating through it at
        // the same time.
        lock (oceanLayer) {
            oceanMap = oceanLayer.GenLayer(oceanX, oceanZ, oceanSampleSize, oceanSampleSize);
        }

        if (oceanMap.Length == 0) return false;

        // Any cell with a value of 1 or more marks the whole chunk as an ocean drain.
        for (int i = 0; i < oceanMap.Length; i++) {
            if (oceanMap[i] >= 1) return true;
        }

        return false;
    }

    #endregion

    #region STATIC HELPER METHODS

    /// <summary>
    /// Always uses the seeded positions, never a coordinator plan, and fits a real slope around the
    /// chunk center instead of storing a flat one.
    /// </summary>
    public static RawSlopeGenerationResult? TryGenerateRawMassiveChunkSlope(MassiveChunkMapCoordinate chunkCoordinate, GenTerraSampler terrainSampler, int worldSeed) {
        ArgumentNullException.ThrowIfNull(terrainSampler);

        List<SamplePosition> samplePositions = GenerateMassiveSamplePositions(chunkCoordinate, worldSeed);

        Dictionary<SamplePosition, int> sampledHeights = terrainSampler.SampleTerrainHeightsBatch(samplePositions);
        sampledHeights = terrainSampler.ApplyErosionToHeights(sampledHeights);

        SampledTerrainSummary terrain = SampledTerrainSummary.Measure(sampledHeights);
        bool terrainTooRough = terrain.IsTooRough(WatershedsConfigAccess.MASSIVE_CHUNK_ROUGHNESS_THRESHOLD);

        Slope massiveChunkSlope = terrain.FitChunkSlope(chunkCoordinate.GetCenterWorldCoordinate());
        return terrain.ToRawSlopeResult(massiveChunkSlope, terrainTooRough);
    }

    #endregion

    /// <summary>
    /// Inner-exception details are not added to this message, though the original stays attached as
    /// InnerException.
    /// </summary>
    private Exception CreateDetailedException(Exception originalException) {
        StringBuilder exceptionDetails = new();
        exceptionDetails
            .AppendLine($"Failed to complete massive slope sampling stage for chunk at X:{chunkCoordinate.X}, Z:{chunkCoordinate.Z}")
            .AppendLine($"Error: {originalException.Message}")
            .AppendLine($"Stack trace: {originalException.StackTrace}");

        return new Exception(exceptionDetails.ToString(), originalException);
    }
}
