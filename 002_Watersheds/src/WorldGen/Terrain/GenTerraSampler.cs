/*
 * Turns world columns into terrain heights by repeating the terrain height calculation on demand.
 * A context is built once per small chunk through CreateContextForChunk, and each column in that
 * chunk is then passed to SampleHeightWithContextCore, which layers octave noise, distortion,
 * coastal and river effects and a final sea-level adjustment. The single-point, per-chunk
 * statistics and batch entry points differ only in how they group positions by small chunk and
 * whether the base distortion noise is computed up front in one batch call. The erosion pass
 * regroups already sampled heights by chunk the same way and moves each height toward a
 * ridge/gully filter result, scaled by landform weight and river influence. The slope cell cache
 * is the only field that outlives a single call.
 */
using System.Collections.Concurrent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Terrain.Erosion;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;
namespace Watersheds.WorldGen.Terrain
{
    /// <summary>
    /// Samples terrain heights at specified locations.
    /// </summary>
    /// <param name="api">Server API for accessing random numbers and other shared values</param>
    /// <param name="genTerra">Base noise distortion function</param>
    public class GenTerraSampler(
        ICoreServerAPI api,
        WatershedsGenTerra genTerra
    )
    {
        /// <summary>
        /// Read only for the world seed, which fixes the per-chunk sample positions and seeds the
        /// erosion slope sampling.
        /// </summary>
        private readonly ICoreServerAPI api = api;
        /// <summary>
        /// Supplies the landform and region maps, distortion noise, octave sampling and map height
        /// that every context and every column calculation draws on.
        /// </summary>
        private readonly WatershedsGenTerra genTerra = genTerra;
        /// <summary>
        /// Cache of multi-resolution slope results keyed by world position, clump resolution and
        /// whether the request came from a batch. Its size limits come from the two constructor
        /// arguments, and it is internal so other code in the assembly can reach it.
        /// </summary>
        internal readonly BoundedLruDictionary<(int worldX, int worldZ, TerrainChunkSize clumpResolution, bool isBatch), MultiResolutionSlopeResult>
            SlopeCellCache = new(16_384, 32);

        /// <summary>
        /// Samples terrain height at specified coordinates.
        /// </summary>
        /// <param name="worldX">X coordinate in world space</param>
        /// <param name="worldZ">Z coordinate in world space</param>
        /// <returns>Terrain height at specified coordinates</returns>
        public int SampleTerrainHeight(int worldX, int worldZ)
        {
            // Each call builds a fresh context with climate for a single column, so sampling many
            // points this way repeats the per-chunk work that the batch methods do once per chunk.
            WorldMapCoordinate worldMapCoordinate = new(
                worldX,
                worldZ
            );
            // The owning small chunk decides which context is built and how the world position is
            // turned into chunk-local coordinates.
            SmallChunkMapCoordinate sampledChunkCoordinate = worldMapCoordinate.ToSmallChunkCoordinate();

            // Get terrain generation context (includes all shared calculations)
            TerrainGenerationLib.TerrainGenerationContext context = CreateContextForChunk(
                sampledChunkCoordinate, includeClimate: true);

            // Get terrain height using the context
            return SampleHeightWithContextCore(
                worldX, worldZ,
                sampledChunkCoordinate,
                context,
                seaLevel: WatershedsMod.SeaLevel
            );
        }

        /// <summary>
        /// Samples a fixed set of seeded columns in one small chunk and derives the median, a
        /// sea-floor-clamped range, RMSE roughness, a too-rough flag and the position of the lowest
        /// sample. The same seed and chunk always pick the same columns.
        /// </summary>
        public PreWatershedsHeightSamples SamplePreWatershedsChunkHeights(
            SmallChunkMapCoordinate currentChunkCoordinate
        )
        {
            // Keyed by world position. Add below throws if two samples fall on the same column, so
            // the chosen positions must be distinct within the chunk.
            Dictionary<MapCoordinate, int> preWatershedsChunkHeightSamples = [];

            // Min starts at the map height and max at zero, so the first sample sets both. With no
            // samples they keep these values and minCoordinate stays (0, 0).
            int minHeight = genTerra.MapSizeY;
            int maxHeight = 0;
            MapCoordinate minCoordinate = new(0, 0);

            // Built once and shared by every sample in this chunk.
            TerrainGenerationLib.TerrainGenerationContext context = CreateContextForChunk(
                currentChunkCoordinate, includeClimate: true);

            (int limitedX, int limitedZ)[] coordinatesToSample = GetCoordinatesToSample(
                WatershedsConfigAccess.TERRAIN_SAMPLES_PER_CHUNK,
                api.WorldManager.Seed,
                currentChunkCoordinate
            );

            // Pre-compute the WorldMapCoordinate for every sample point in this chunk
            WorldMapCoordinate[] sampleWorldCoords = new WorldMapCoordinate[coordinatesToSample.Length];
            // Each chunk-local offset becomes a world position as chunk index times
            // SMALL_CHUNK_SIZE plus the local offset.
            for (int i = 0; i < coordinatesToSample.Length; i++)
            {
                sampleWorldCoords[i] = new WorldMapCoordinate(
                    currentChunkCoordinate.X * SmallChunkMapCoordinate.CHUNK_SIZE + coordinatesToSample[i].limitedX,
                    currentChunkCoordinate.Z * SmallChunkMapCoordinate.CHUNK_SIZE + coordinatesToSample[i].limitedZ
                );
            }

            // One 64-bit noise pass covers all samples in this chunk
            TerrainGenerationLib.VectorXZ[] precomputedDistortions = new TerrainGenerationLib.VectorXZ[coordinatesToSample.Length];
            // Computing the base distortion for all samples up front lets each
            // SampleHeightWithContextCore call use the precomputed value instead of evaluating the
            // distortion noise per column. Index i here matches coordinatesToSample[i].
            TerrainGenerationLib.ComputeBaseDistortionBatch(
                sampleWorldCoords,
                genTerra.Distort2dx, genTerra.Distort2dz,
                precomputedDistortions
            );

            for (int sampleIndex = 0; sampleIndex < coordinatesToSample.Length; sampleIndex++)
            {
                WorldMapCoordinate worldMapCoordinate = sampleWorldCoords[sampleIndex];

                // Sample i is paired with distortion i from the batch above.
                int sampledHeight = SampleHeightWithContextCore(
                    worldMapCoordinate.X,
                    worldMapCoordinate.Z,
                    currentChunkCoordinate,
                    context,
                    seaLevel: WatershedsMod.SeaLevel,
                    baseDistortion: precomputedDistortions[sampleIndex]
                );

                MapCoordinate chunkMapCoordinate = new(
                    worldMapCoordinate.X,
                    worldMapCoordinate.Z
                );
                preWatershedsChunkHeightSamples.Add(
                    chunkMapCoordinate,
                    sampledHeight
                );

                // Track min and max heights
                if (minHeight > sampledHeight)
                {
                    // The strict comparison keeps the first sample that reaches the lowest height,
                    // so ties resolve to the earlier index.
                    minHeight = sampledHeight;
                    minCoordinate = chunkMapCoordinate;
                }

                if (maxHeight < sampledHeight)
                {
                    maxHeight = sampledHeight;
                }
            }

            // The median and range come from the small slope stage's helpers. The range is clamped
            // against the sea floor rather than being plain max minus min.
            int medianHeight = SmallSlopeSampleStage.MedianHeight(
                preWatershedsChunkHeightSamples.Values
            );
            int heightRange = SmallSlopeSampleStage.SeaFloorClampedHeightRange(
                minHeight,
                maxHeight
            );
            // Roughness is an RMSE over the keyed samples and is then compared with the
            // small-chunk threshold to flag chunks that are too rough.
            float roughness = TerrainRoughnessCalculator.CalculateRoughnessRMSE(
                preWatershedsChunkHeightSamples
            );
            bool isTooRough = TerrainRoughnessCalculator.IsTerrainTooRough(
                roughness,
                WatershedsConfigAccess.SMALL_CHUNK_ROUGHNESS_THRESHOLD
            );

            return new PreWatershedsHeightSamples(
                preWatershedsChunkHeightSamples,
                medianHeight,
                heightRange,
                roughness,
                isTooRough,
                minCoordinate
            );
        }

        /// <summary>
        /// Applies erosion to heights after watersheds generation.
        /// Groups samples by small chunk for efficient context reuse, then applies
        /// spatial interpolation of slope and erodable landform weight per sample.
        /// </summary>
        /// <param name="preErosionHeights">Pre-erosion heights grouped by small chunk.</param>
        /// <returns>Post-erosion heights for all samples.</returns>
        public Dictionary<MapCoordinate, int> ApplyErosionToHeights(
            Dictionary<MapCoordinate, int> preErosionHeights)
            => ApplyErosionToHeights(preErosionHeights,
                position => (position.X, position.Z));

        /// <summary>Generic erosion pass keyed by <see cref="SamplePosition"/>.</summary>
        public Dictionary<SamplePosition, int> ApplyErosionToHeights(
            Dictionary<SamplePosition, int> preErosionHeights)
            => ApplyErosionToHeights(preErosionHeights,
                position => (position.WorldX, position.WorldZ));

        /// <summary>
        /// Shared implementation of erosion post-processing. All public surface
        /// of the generator goes through the <see cref="MultiResolutionSlopeCalculator.CalculateInterpolatedSlope"/>
        /// tent-filter primitive; this just orchestrates the per-chunk grouping.
        /// </summary>
        private Dictionary<TPosition, int> ApplyErosionToHeights<TPosition>(
            Dictionary<TPosition, int> preErosionHeights,
            Func<TPosition, (int worldX, int worldZ)> getWorldCoordinate)
            where TPosition : notnull
        {
            // With erosion disabled, the input dictionary itself is returned rather than a copy,
            // so the caller gets back the same instance.
            if (!WatershedsConfigAccess.EROSION_ENABLED)
            {
                return preErosionHeights;
            }

            // These values are fixed for the whole pass. Sea level and map height are held as
            // floats for the filter.
            float seaLevel = WatershedsMod.SeaLevel;
            float mapSizeY = genTerra.MapSizeY;
            int worldSeed = api.World.Seed;
            // One coarse-level cache per call. It is handed to every CalculateInterpolatedSlope
            // call in this pass and discarded when the method returns.
            ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>
                coarseLevelCache = new();

            // Grouping by owning small chunk means each chunk's context is built only once.
            Dictionary<SmallChunkMapCoordinate, List<KeyValuePair<TPosition, int>>> positionsByChunk =
                GroupByChunk(preErosionHeights, getWorldCoordinate);

            // Every input key gets exactly one entry here, either eroded or unchanged.
            Dictionary<TPosition, int> result = new(preErosionHeights.Count);

            foreach (KeyValuePair<SmallChunkMapCoordinate,
                         List<KeyValuePair<TPosition, int>>> kvp in positionsByChunk)
            {
                SmallChunkMapCoordinate chunkCoordinate = kvp.Key;
                // Built without climate, because this pass reads only landform data from the
                // context.
                TerrainGenerationLib.TerrainGenerationContext context = CreateContextForChunk(chunkCoordinate);

                foreach (KeyValuePair<TPosition, int> position in kvp.Value)
                {
                    (int worldX, int worldZ) = getWorldCoordinate(position.Key);
                    // The erodable landform share at this column, read from the chunk's landform
                    // map.
                    float weight = GetErodableLandformWeight(
                        worldX, worldZ,
                        chunkCoordinate, context);

                    // Skip interpolation entirely when weight is zero — no terrain effect possible.
                    if (weight <= 0f)
                    {
                        // A zero weight would make the height modifier zero anyway, so the slope
                        // and filter work is skipped and the height is copied as is.
                        result[position.Key] = position.Value;
                        continue;
                    }

                    // Slope is interpolated at the configured erosion resolution. The filter
                    // receives the slope result's height, not the pre-erosion height.
                    MultiResolutionSlopeResult slopeResult = MultiResolutionSlopeCalculator.CalculateInterpolatedSlope(
                        worldX, worldZ,
                        WatershedsConfigAccess.EROSION_SLOPE_RESOLUTION,
                        this, worldSeed, coarseLevelCache, true);
                    // The slope is reduced to a cardinal direction vector whose X and Y give the
                    // filter its direction in world X and Z.
                    Vec2d slopeDirection = Mapping.SlopeToCardinalVector(slopeResult.Slope);
                    RidgeGullyErosionFilter.ErosionResult erosionResult = RidgeGullyErosionFilter.Evaluate(
                        worldX, worldZ, slopeResult.Slope.Height,
                        seaLevel, mapSizeY,
                        (float)slopeDirection.X, (float)slopeDirection.Y);
                    // River influence is taken with rivers included. Where RiverLerp is 0, the
                    // modifier is 0 and the height stays unchanged.
                    float riverLerp = TerrainGenerationLib.GetRiverTerrainInfluenceAt(worldX, worldZ, false).RiverLerp;
                    // Moves the height toward the filter's absolute height by strength × weight ×
                    // riverLerp. For example, pre-erosion 100, filter 110, strength 0.5, weight 1
                    // and riverLerp 0.8 give (110 − 100) × 0.4 = 4, so the result is 104.
                    float heightModifier = (erosionResult.AbsoluteHeight - position.Value)
                        * WatershedsConfigAccess.EROSION_STRENGTH * weight * riverLerp;
                    // MathF.Round rounds halves to even, so a modifier of 2.5 adds 2 and a
                    // modifier of 3.5 adds 4.
                    result[position.Key] = position.Value + (int)MathF.Round(heightModifier);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves the landform weight the erosion pass should use at (worldX, worldZ). Works by mapping
        /// the world position back to the owning chunk's local coordinates and sampling the chunk's
        /// pre-loaded landform corners via <see cref="TerrainGenerationLib.SumErodableLandformWeightsAt"/>
        /// — no extra noise work, no context lookup. The caller is expected to have a context for the
        /// hosting small chunk already (we group positions by chunk in the outer method).
        /// </summary>
        private static float GetErodableLandformWeight(
            int worldX, int worldZ,
            SmallChunkMapCoordinate chunkCoordinate,
            TerrainGenerationLib.TerrainGenerationContext context)
        {
            // Block offset of the column within its owning small chunk.
            int localX = worldX - chunkCoordinate.X * SmallChunkMapCoordinate.CHUNK_SIZE;
            int localZ = worldZ - chunkCoordinate.Z * SmallChunkMapCoordinate.CHUNK_SIZE;
            // Scales the local offset by pixel size and block delta and adds the chunk's start in
            // the region map. This gives a fractional position in LandLerpMap, which is then read
            // without extra noise work.
            float landPixelX = context.RegionMapChunkStartCoordinate.X +
                               localX * context.ChunkPixelSize * context.ChunkBlockDelta;
            float landPixelZ = context.RegionMapChunkStartCoordinate.Z +
                               localZ * context.ChunkPixelSize * context.ChunkBlockDelta;
            return TerrainGenerationLib.SumErodableLandformWeightsAt(context.LandLerpMap, landPixelX, landPixelZ);
        }

        /// <summary>
        /// Picks deterministic chunk-local sample positions for a small chunk, seeded by the
        /// world seed and the chunk coordinate.
        /// </summary>
        /// <returns>Chunk-local (limitedX, limitedZ) pairs in 0..31.</returns>
        internal static (int limitedX, int limitedZ)[] GetCoordinatesToSample(
            int samplesPerChunkSlope,
            int seed,
            SmallChunkMapCoordinate chunkCoordinate)
        {
            // The X and Z axes use different multipliers so that the two coordinates do not step
            // together from one sample to the next.
            const double PrimeMultiplierX = 24.156085319894167;
            const double PrimeMultiplierZ = 18.234889311937703;

            // Seeding with the world seed plus the chunk's X and Z makes the starting offset
            // repeatable for a given chunk.
            System.Random random = new(seed + chunkCoordinate.X + chunkCoordinate.Z);
            const int MAX_OFFSET = 31;
            // The upper bound of Next is exclusive, so offset falls in 0..30.
            int offset = random.Next(0, MAX_OFFSET);

            (int limitedX, int limitedZ)[] results = new (int, int)[samplesPerChunkSlope];
            for (int i = 0; i < samplesPerChunkSlope; i++)
            {
                // n starts at 1 + offset, so each chunk's sequence begins at a seed-dependent
                // point.
                int n = 1 + offset + i;
                // 16 + multiplier × n is truncated to int and then reduced mod 32. With offset 0
                // and i = 0, n = 1 gives X = 40 % 32 = 8 and Z = 34 % 32 = 2. Because the values
                // are positive, results stay within 0..31.
                int limitedX = (int)(16.0 + PrimeMultiplierX * n) % 32;
                int limitedZ = (int)(16.0 + PrimeMultiplierZ * n) % 32;
                results[i] = (limitedX, limitedZ);
            }
            return results;
        }

        /// <summary>
        /// Groups erosion samples by their host small chunk while preserving the originating key.
        /// Used by the erosion pass to reuse one chunk context per small chunk.
        /// </summary>
        private static Dictionary<SmallChunkMapCoordinate, List<KeyValuePair<TPosition, int>>> GroupByChunk<TPosition>(
            Dictionary<TPosition, int> heightsByPosition,
            Func<TPosition, (int worldX, int worldZ)> getWorldCoordinate)
            where TPosition : notnull
        {
            // Each original key-value pair is kept intact, so the erosion loop can write its
            // results under the caller's key type.
            Dictionary<SmallChunkMapCoordinate, List<KeyValuePair<TPosition, int>>> result = [];
            foreach (KeyValuePair<TPosition, int> kvp in heightsByPosition)
            {
                (int worldX, int worldZ) = getWorldCoordinate(kvp.Key);
                // Uses the same world-to-small-chunk mapping as the sampling paths, so each group
                // matches the context built for its chunk.
                SmallChunkMapCoordinate chunkCoordinate = new WorldMapCoordinate(worldX, worldZ)
                    .ToSmallChunkCoordinate();
                if (!result.TryGetValue(chunkCoordinate, out List<KeyValuePair<TPosition, int>>? list))
                {
                    list = [];
                    result[chunkCoordinate] = list;
                }
                list.Add(kvp);
            }
            return result;
        }

        /// <summary>
        /// Convenience overload for SamplePosition keys, with river influence always included.
        /// </summary>
        public Dictionary<SamplePosition, int> SampleTerrainHeightsBatch(
            IEnumerable<SamplePosition> samplePositions)
            => SampleTerrainHeightsBatch(
                samplePositions,
                position => (position.WorldX, position.WorldZ),
                ignoreRivers: false);

        /// <summary>
        /// Batch-sample terrain heights at raw world coordinates. Groups by small chunk and
        /// reuses one <see cref="TerrainGenerationLib.TerrainGenerationContext"/> per chunk.
        /// </summary>
        /// <param name="worldCoordinates">World coordinates to sample.</param>
        /// <param name="ignoreRivers">When true, suppresses river terrain influence.</param>
        public Dictionary<(int worldX, int worldZ), int> SampleTerrainHeightsBatch(
            IEnumerable<(int worldX, int worldZ)> worldCoordinates,
            bool ignoreRivers = false)
            => SampleTerrainHeightsBatch(
                worldCoordinates,
                position => position,
                ignoreRivers);

        /// <summary>
        /// Groups positions by small chunk, then for each chunk builds one climate-aware context
        /// and batch-computes the base distortion before sampling each column. Results are keyed by
        /// the caller's position values.
        /// </summary>
        private Dictionary<TPosition, int> SampleTerrainHeightsBatch<TPosition>(
            IEnumerable<TPosition> samplePositions,
            Func<TPosition, (int worldX, int worldZ)> getWorldCoordinate,
            bool ignoreRivers)
            where TPosition : notnull
        {
            Dictionary<TPosition, int> results = [];
            Dictionary<SmallChunkMapCoordinate, List<TPosition>> samplesByChunk = [];

            // Group samples by chunk
            foreach (TPosition samplePosition in samplePositions)
            {
                (int worldX, int worldZ) = getWorldCoordinate(samplePosition);

                WorldMapCoordinate worldMapCoordinate = new(
                    worldX,
                    worldZ
                );
                SmallChunkMapCoordinate chunkCoordinate = worldMapCoordinate.ToSmallChunkCoordinate();

                if (!samplesByChunk.TryGetValue(chunkCoordinate, out List<TPosition>? chunkSamples))
                {
                    chunkSamples = [];
                    samplesByChunk[chunkCoordinate] = chunkSamples;
                }

                chunkSamples.Add(samplePosition);
            }

            // Read once, so every chunk in the batch uses the same sea level.
            int seaLevel = WatershedsMod.SeaLevel;

            // Process each chunk
            foreach (KeyValuePair<SmallChunkMapCoordinate, List<TPosition>> kvp in samplesByChunk)
            {
                SmallChunkMapCoordinate chunkCoordinate = kvp.Key;
                List<TPosition> chunkSamples = kvp.Value;

                // Get terrain generation context once per chunk (includes all shared calculations)
                TerrainGenerationLib.TerrainGenerationContext context = CreateContextForChunk(
                    chunkCoordinate, includeClimate: true);

                // Pre-compute all world coords for this chunk so we can hit the distortion noise
                // with one batch call.
                int sampleCount = chunkSamples.Count;
                // World coordinates are recomputed from the stored positions. Index i here matches
                // chunkSamples[i] and precomputedDistortions[i].
                WorldMapCoordinate[] chunkWorldCoords = new WorldMapCoordinate[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    (int worldX, int worldZ) = getWorldCoordinate(chunkSamples[i]);
                    chunkWorldCoords[i] = new WorldMapCoordinate(worldX, worldZ);
                }
                TerrainGenerationLib.VectorXZ[] precomputedDistortions = new TerrainGenerationLib.VectorXZ[sampleCount];
                TerrainGenerationLib.ComputeBaseDistortionBatch(
                    chunkWorldCoords,
                    genTerra.Distort2dx, genTerra.Distort2dz,
                    precomputedDistortions);

                for (int i = 0; i < sampleCount; i++)
                {
                    // Indexer assignment rather than Add, so a repeated position overwrites its
                    // earlier entry instead of throwing.
                    results[chunkSamples[i]] = SampleHeightWithContext(
                        chunkWorldCoords[i].X, chunkWorldCoords[i].Z,
                        chunkCoordinate, context, seaLevel, ignoreRivers,
                        precomputedDistortions[i]);
                }
            }

            return results;
        }

        /// <summary>
        /// Creates a terrain generation context for a specific position.
        /// This encapsulates all shared calculations for terrain height and climate sampling.
        /// </summary>
        private TerrainGenerationLib.TerrainGenerationContext CreateContextForChunk(
            SmallChunkMapCoordinate chunkCoordinate,
            bool includeClimate = false)
        {
            // Packs genTerra's per-region maps, sizes and octave count into a context for one
            // small chunk. Climate data is included only on request: the height samplers request
            // it and the erosion pass does not.
            return TerrainGenerationLib.CreateTerrainGenerationContext(
                chunkCoordinate,
                genTerra.RegionChunkSize,
                genTerra.RegionSize,
                genTerra.LandformMapByRegion,
                genTerra.RegionMapSize,
                genTerra.landforms,
                genTerra.NumberOfOctaves,
                SmallChunkMapCoordinate.CHUNK_SIZE,
                includeClimate: includeClimate
            );
        }

        /// <summary>
        /// Helper method to sample height using a pre-built terrain context.
        /// </summary>
        private int SampleHeightWithContext(
            int worldX,
            int worldZ,
            SmallChunkMapCoordinate chunkCoordinate,
            TerrainGenerationLib.TerrainGenerationContext context,
            int seaLevel,
            bool ignoreRivers = false,
            TerrainGenerationLib.VectorXZ? baseDistortion = null)
            => SampleHeightWithContextCore(worldX, worldZ, chunkCoordinate, context,
                seaLevel, ignoreRivers, baseDistortion);

        /// <summary>
        /// Single source of truth for per-position terrain height sampling. Given a full terrain
        /// context, builds the per-position columns and delegates to the canonical
        /// <see cref="TerrainGenerationLib"/> calc path.
        /// </summary>
        private int SampleHeightWithContextCore(
            int worldX,
            int worldZ,
            SmallChunkMapCoordinate chunkCoordinate,
            TerrainGenerationLib.TerrainGenerationContext context,
            int seaLevel,
            bool ignoreRivers = false,
            TerrainGenerationLib.VectorXZ? baseDistortion = null)
        {
            // These chunk-local offsets are valid only when chunkCoordinate is the small chunk
            // containing (worldX, worldZ). Every caller here ensures this by deriving the chunk
            // from the same position.
            int limitedX = worldX
                - chunkCoordinate.X * SmallChunkMapCoordinate.CHUNK_SIZE;
            int limitedZ = worldZ
                - chunkCoordinate.Z * SmallChunkMapCoordinate.CHUNK_SIZE;

            MapCoordinate localMapCoordinate = new(limitedX, limitedZ);
            WorldMapCoordinate worldMapCoordinate = new(worldX, worldZ);

            // Octave noise for this column comes from the context's per-chunk octave data.
            TerrainGenerationLib.TerrainOctavesSample terrainOctaves =
                genTerra.SampleTerrainOctavesForColumn(localMapCoordinate, context.TerrainOctaves);

            (TerrainGenerationLib.VectorXZ posDistort, float upheaval, float oceanUplift) =
                baseDistortion.HasValue
                    ? genTerra.CreateDistortionEffectsForColumn(
                        baseDistortion.Value,
                        worldMapCoordinate, localMapCoordinate,
                        context.UpheavalMapCorners,
                        context.OceanMapCorners,
                        streamInfluence: 0f)
                    : genTerra.CreateDistortionEffectsForColumn(
                        worldMapCoordinate, localMapCoordinate,
                        context.UpheavalMapCorners, context.OceanMapCorners,
                        streamInfluence: 0f);

            // Coastal opacity from the chunk's coastal corners can be replaced near story
            // structures. It is then turned into a slope distortion and faded where landforms are
            // blacklisted.
            float coastalOpacity = TerrainGenerationLib.GetCoastalOpacity(
                context.CoastalMapCorners, localMapCoordinate, SmallChunkMapCoordinate.CHUNK_SIZE);
            coastalOpacity = StoryStructureCoastalOverride.GetOverriddenCoastalOpacity(
                worldMapCoordinate.X, worldMapCoordinate.Z, coastalOpacity);
            float coastal = TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(coastalOpacity);
            coastal = TerrainGenerationLib.FadeCoastalDistortionByLandformBlacklist(
                coastal, context, localMapCoordinate);
            // Coastal distortion is folded into upheaval before the river step, and it is also
            // passed separately to the height calculation below.
            upheaval += coastal;

            RiverTerrainInfluence riverInfluence =
                TerrainGenerationLib.GetRiverTerrainInfluenceAt(worldX, worldZ, ignoreRivers);
            // River valleys reduce the upheaval. Ocean uplift plus coastal distortion is passed to
            // this step as a separate term.
            upheaval = TerrainGenerationLib.ReduceUpheavalInRiverValleys(
                upheaval, riverInfluence.RiverLerp, oceanUplift + coastal);

            WatershedsNormalizedSimplexFractalNoise.ColumnNoise columnNoise =
                genTerra.CreateColumnNoise(terrainOctaves, worldMapCoordinate, posDistort);

            // With ignoreRivers set, the river Y thresholds are null, and RiverLerp comes from
            // GetRiverTerrainInfluenceAt called with the same flag.
            int terrainHeight = TerrainGenerationLib.CalculateColumnHeight(
                localMapCoordinate,
                context,
                genTerra.landforms,
                columnNoise,
                upheaval,
                maxHeight: genTerra.MapSizeY,
                heightOffset: 0f,
                roadDepthAddon: 0f,
                riverLerp: riverInfluence.RiverLerp,
                localChangeY: ignoreRivers ? null : RiversCompatibility.RiverTerrainYThresholds,
                coastalErosionSlopeDistortion: coastal);

            // This last step reads climate data from the context, and every path that reaches it
            // builds its context with climate.
            return TerrainGenerationLib.ApplySeaLevelRiseAdjustmentWithClimate(
                localMapCoordinate, context,
                SmallChunkMapCoordinate.CHUNK_SIZE, terrainHeight,
                worldMapCoordinate, genTerra.Distort2dx, genTerra.Distort2dz,
                seaLevel, 0f);
        }

    }
}
