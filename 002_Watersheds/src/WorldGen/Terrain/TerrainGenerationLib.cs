/*
 * The terrain maths behind WatershedsGenTerra and GenTerraSampler. A column's solidity works on
 * one convention throughout: every "distortion" or "displacement" is a number of blocks added to
 * the Y at which the landform Y thresholds are read, so a positive value lowers the terrain
 * (ocean, coastal lowering, stream carving) and a negative one raises it (upheaval, inland lift).
 * A block is solid where the column's fractal noise exceeds the blended, displaced threshold.
 * The context gathers what a whole chunk shares: its region, the smoothed landform weights, the
 * region-map corners (upheaval, ocean, climate, coastal) and the landform octaves at its corners.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.Terrain;

public static class TerrainGenerationLib
{
    /// <summary>Ocean map padding, as the other ocean-map readers use.</summary>
    private const int OceanMapPadding = 5;
    /// <summary>Climate and upheaval map padding.</summary>
    private const int ClimateMapPadding = 2;
    /// <summary>Largest lift, in blocks, of a column with full upheaval and full upheaval noise.</summary>
    private const float MaxUpheavalLiftBlocks = 50f;
    /// <summary>Ocean lowering at full oceanicity, as a share of the map height.</summary>
    private const float OceanDepthShareOfMapHeight = 0.15f;
    /// <summary>Height band above sea level that wet climates pull down into shallows.</summary>
    private const int SeaLevelRiseBand = 3;
    private const int MaxContextCacheEntries = 4096;
    /// <summary>World blocks per unit of distortion-noise input.</summary>
    private const double DistortionSampleScale = 400.0;
    /// <summary>Share of the base distortion (blocks) by which climate is read off-centre.</summary>
    private const float ClimateDistortionShare = 0.1f;

    private static readonly ConcurrentDictionary<(int X, int Z, int ChunkSize, bool Climate, int Octaves), TerrainGenerationContext> contextCache = new();

    #region Nested types

    /// <summary>A horizontal offset or vector in blocks.</summary>
    public readonly struct VectorXZ(double x, double z)
    {
        public double X { get; } = x;
        public double Z { get; } = z;
        public double Length => Math.Sqrt((X * X) + (Z * Z));
        public static VectorXZ operator *(VectorXZ v, double factor) => new(v.X * factor, v.Z * factor);
        public override string ToString() => $"X: {X}, Z: {Z}";
    }

    /// <summary>A column's lerped landform octave amplitudes and thresholds (per-thread scratch arrays).</summary>
    public readonly struct TerrainOctavesSample(double[] lerpedAmplitudes, double[] lerpedThresholds)
    {
        public readonly double[] lerpedAmplitudes = lerpedAmplitudes;
        public readonly double[] lerpedThresholds = lerpedThresholds;
    }

    /// <summary>Everything the columns of one small chunk share.</summary>
    public sealed class TerrainGenerationContext
    {
        public SmallChunkMapCoordinate CurrentChunkCoordinate { get; init; }
        public MapCoordinate RegionCoordinate { get; init; }
        public MapCoordinate ChunkInRegionCoordinate { get; init; }
        /// <summary>Where the chunk's upper-left corner falls in the region's landform map, in cells.</summary>
        public Mapping.MapCoordinateFloat RegionMapChunkStartCoordinate { get; init; }
        /// <summary>Landform map cells per chunk side.</summary>
        public float ChunkPixelSize { get; init; }
        /// <summary>One block as a fraction of the chunk side.</summary>
        public float ChunkBlockDelta { get; init; }
        public LerpedWeightedIndex2DMap LandLerpMap { get; init; }
        public Mapping.RegionMapCorners UpheavalMapCorners { get; init; }
        public Mapping.RegionMapCorners OceanMapCorners { get; init; }
        public Mapping.RegionMapCorners ClimateMapCorners { get; init; }
        public Mapping.RegionMapCorners CoastalMapCorners { get; init; }
        public TerrainOctaves TerrainOctaves { get; init; }
    }

    /// <summary>
    /// One column's solid/air threshold per Y: the landform thresholds blended once by the column's
    /// weights, read at the displaced Y, blended toward the river thresholds inside river valleys
    /// and raised by the landform canyoning near streams.
    /// </summary>
    public readonly struct ColumnThresholdSampler
    {
        private readonly float[] blendedRow;
        private readonly float upheaval;
        private readonly int mapSizeY;
        private readonly int taperThreshold;
        private readonly double upheavalAmplitude;
        private readonly bool isInRiverTerrainZone;
        private readonly float riverLerp;
        private readonly float[]? riverThresholds;
        private readonly float alkaDisplacement;
        private readonly float landformCanyoning;

        public ColumnThresholdSampler(
            LandformsWorldProperty landforms,
            int[] weightIndexes, float[] weightValues, int weightCount,
            float upheaval, int mapSizeY, int taperThreshold, double upheavalAmplitude,
            bool isInRiverTerrainZone, float riverLerp, float[]? riverThresholds,
            float alkaDisplacement, float streamInfluence)
        {
            blendedRow = new float[mapSizeY];
            for (int i = 0; i < weightCount; i++)
            {
                float[] thresholds = landforms.LandFormsByIndex[weightIndexes[i]].TerrainYThresholds;
                if (thresholds == null) continue;
                float weight = weightValues[i];
                int count = Math.Min(mapSizeY, thresholds.Length);
                for (int y = 0; y < count; y++) blendedRow[y] += thresholds[y] * weight;
                // Beyond the landform's own thresholds the column counts as open air.
                for (int y = count; y < mapSizeY; y++) blendedRow[y] += weight;
            }

            this.upheaval = upheaval;
            this.mapSizeY = mapSizeY;
            this.taperThreshold = taperThreshold;
            this.upheavalAmplitude = upheavalAmplitude;
            this.isInRiverTerrainZone = isInRiverTerrainZone;
            this.riverLerp = riverLerp;
            this.riverThresholds = riverThresholds;
            this.alkaDisplacement = alkaDisplacement;

            landformCanyoning = 0f;
            if (streamInfluence > 0f && WatershedsConfigAccess.ENABLE_STREAM_LANDFORM_CANYONING)
            {
                float power = WatershedsConfigAccess.STREAM_LANDFORM_CANYONING_POWER;
                float curve = WatershedsConfigAccess.USE_EXPONENTIAL_LANDFORM_CANYONING
                    ? (MathF.Exp(power * streamInfluence) - 1f) / (MathF.Exp(power) - 1f)
                    : MathF.Pow(streamInfluence, power);
                landformCanyoning = WatershedsConfigAccess.STREAM_LANDFORM_CANYONING_STRENGTH * curve;
            }
        }

        public float ThresholdAt(int y)
        {
            // Toward the top of the map the displacement tapers off, so nothing is pushed past it.
            float taper = y < taperThreshold ? 1f : Math.Max(0f, (mapSizeY - y) / (float)Math.Max(1, mapSizeY - taperThreshold));
            float displacement = (float)Math.Clamp(upheaval, -upheavalAmplitude, upheavalAmplitude) * taper;
            float threshold = SampleRow(blendedRow, y + displacement);

            if (isInRiverTerrainZone && riverThresholds != null)
            {
                float river = SampleRow(riverThresholds, y + (alkaDisplacement * taper));
                threshold = river + ((threshold - river) * riverLerp);
            }

            if (landformCanyoning > 0f && y > TerraGenConfig.seaLevel)
            {
                threshold += landformCanyoning;
            }
            return threshold;
        }

        private static float SampleRow(float[] row, float y)
        {
            if (row.Length == 0) return 1f;
            StartSampleDisplacedYThreshold(y, row.Length - 2, out int index, out float remainder);
            return ContinueSampleDisplacedYThreshold(index, remainder, row);
        }
    }

    #endregion

    #region Context

    public static TerrainGenerationContext CreateTerrainGenerationContext(
        SmallChunkMapCoordinate chunkCoordinate,
        int regionChunkSize,
        int regionSize,
        ConcurrentDictionary<int, LerpedWeightedIndex2DMap> landformMapByRegion,
        int regionMapSize,
        LandformsWorldProperty landforms,
        int octaves,
        int chunkSize = 32,
        bool includeClimate = true)
    {
        var regionCoordinate = new MapCoordinate(chunkCoordinate.X / regionChunkSize, chunkCoordinate.Z / regionChunkSize);
        int regionIndex = (regionCoordinate.Z * regionMapSize) + regionCoordinate.X;
        var key = (chunkCoordinate.X, chunkCoordinate.Z, chunkSize, includeClimate, octaves);

        // A cached context is only reused while it still reads the landform map the caller holds,
        // so a new world (which clears that dictionary) never sees the previous world's context.
        if (contextCache.TryGetValue(key, out TerrainGenerationContext cached)
            && landformMapByRegion.TryGetValue(regionIndex, out LerpedWeightedIndex2DMap current)
            && ReferenceEquals(current, cached.LandLerpMap))
        {
            return cached;
        }

        var maps = WatershedsMod.Instance?.watershedsGenMaps
            ?? throw new InvalidOperationException("The map generator is not ready; no terrain context can be built.");

        var chunkInRegion = new MapCoordinate(chunkCoordinate.X % regionChunkSize, chunkCoordinate.Z % regionChunkSize);
        float chunkPixelSize = (regionSize / (float)TerraGenConfig.landformMapScale) / regionChunkSize;
        var chunkStart = new Mapping.MapCoordinateFloat(chunkInRegion.X * chunkPixelSize, chunkInRegion.Z * chunkPixelSize);

        LerpedWeightedIndex2DMap landLerpMap = landformMapByRegion.GetOrAdd(regionIndex, _ =>
        {
            IntDataMap2D landformMap = Mapping.ThreadSafeRegionCache.GetRegionMap(
                regionCoordinate, regionSize, TerraGenConfig.landformMapPadding, TerraGenConfig.landformMapScale, maps.landformsGen, "landform");
            return new LerpedWeightedIndex2DMap(landformMap.Data, landformMap.Size, TerraGenConfig.landFormSmoothingRadius,
                landformMap.TopLeftPadding, landformMap.BottomRightPadding);
        });

        var context = new TerrainGenerationContext
        {
            CurrentChunkCoordinate = chunkCoordinate,
            RegionCoordinate = regionCoordinate,
            ChunkInRegionCoordinate = chunkInRegion,
            RegionMapChunkStartCoordinate = chunkStart,
            ChunkPixelSize = chunkPixelSize,
            ChunkBlockDelta = 1f / chunkSize,
            LandLerpMap = landLerpMap,
            UpheavalMapCorners = Corners(maps.upheavelGen, "upheaval", regionCoordinate, regionSize, ClimateMapPadding, TerraGenConfig.oceanMapScale, regionChunkSize, chunkInRegion),
            OceanMapCorners = Corners(maps.oceanGen, "ocean", regionCoordinate, regionSize, OceanMapPadding, TerraGenConfig.oceanMapScale, regionChunkSize, chunkInRegion),
            ClimateMapCorners = includeClimate
                ? Corners(maps.climateGen, "climate", regionCoordinate, regionSize, ClimateMapPadding, TerraGenConfig.climateMapScale, regionChunkSize, chunkInRegion)
                : default,
            CoastalMapCorners = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED
                ? Corners(maps.coastalGen, "coastal", regionCoordinate, regionSize, WatershedsConfigAccess.COASTAL_EROSION_SLOPE_BLUR_RADIUS, TerraGenConfig.oceanMapScale, regionChunkSize, chunkInRegion)
                : default,
            TerrainOctaves = BlendCornerOctaves(landLerpMap, landforms, chunkStart, chunkPixelSize, octaves),
        };

        if (contextCache.Count >= MaxContextCacheEntries)
        {
            contextCache.Clear();
        }
        contextCache[key] = context;
        return context;
    }

    private static Mapping.RegionMapCorners Corners(MapLayerBase? generator, string mapType, MapCoordinate regionCoordinate, int regionSize, int padding, int scale, int regionChunkSize, MapCoordinate chunkInRegion)
    {
        if (generator == null) return default;
        IntDataMap2D map = Mapping.ThreadSafeRegionCache.GetRegionMap(regionCoordinate, regionSize, padding, scale, generator, mapType);
        return new Mapping.RegionMapCorners(map, regionChunkSize, chunkInRegion);
    }

    /// <summary>The landform octave amplitudes and thresholds, weight-blended at the chunk's four corners.</summary>
    private static TerrainOctaves BlendCornerOctaves(LerpedWeightedIndex2DMap landLerpMap, LandformsWorldProperty landforms, Mapping.MapCoordinateFloat chunkStart, float chunkPixelSize, int octaves)
    {
        var result = new TerrainOctaves(octaves);
        (double[] amps, double[] ths, int dx, int dz)[] corners =
        [
            (result.octNoiseX0, result.octThX0, 0, 0),
            (result.octNoiseX1, result.octThX1, 1, 0),
            (result.octNoiseX2, result.octThX2, 0, 1),
            (result.octNoiseX3, result.octThX3, 1, 1),
        ];

        foreach (var (amps, ths, dx, dz) in corners)
        {
            WeightedIndex[] weights = landLerpMap[chunkStart.X + (dx * chunkPixelSize), chunkStart.Z + (dz * chunkPixelSize)];
            foreach (WeightedIndex weighted in weights)
            {
                if (weighted.Weight <= 0) continue;
                LandformVariant variant = landforms.LandFormsByIndex[weighted.Index];
                for (int i = 0; i < octaves; i++)
                {
                    if (variant.TerrainOctaves != null && i < variant.TerrainOctaves.Length)
                        amps[i] += variant.TerrainOctaves[i] * weighted.Weight;
                    if (variant.TerrainOctaveThresholds != null && i < variant.TerrainOctaveThresholds.Length)
                        ths[i] += variant.TerrainOctaveThresholds[i] * weighted.Weight;
                }
            }
        }
        return result;
    }

    public static void DisposeContextCache() => contextCache.Clear();

    #endregion

    #region Map height and sea level

    /// <summary>The map height the terrain is shaped for: the world height, never below 64.</summary>
    public static int EffectiveMapSizeY(int mapSizeY) => Math.Max(64, mapSizeY);

    /// <summary>Sea level for a map height, at the same share of the height as 110 of 256.</summary>
    public static int DefaultSeaLevelFor(int effectiveMapSizeY) => (int)Math.Round(effectiveMapSizeY * 110 / 256.0);

    /// <summary>How far the world's sea level sits below the default for its height (0 when not lowered).</summary>
    public static int SeaLevelDropFromWorldLowering(int mapSizeY)
        => Math.Max(0, DefaultSeaLevelFor(EffectiveMapSizeY(mapSizeY)) - TerraGenConfig.seaLevel);

    /// <summary>Highest Y a column may make solid; the top layers stay air.</summary>
    public static int MaxTerrainPosY(int mapSizeY) => mapSizeY - 2;

    /// <summary>Highest Y index a threshold row may be read at, keeping index + 1 inside a row of mapSizeY entries.</summary>
    public static int MaxThresholdSampleY(int mapSizeY) => mapSizeY - 2;

    /// <summary>Divides each frequency by the noise scale, so taller maps get wider features.</summary>
    public static double[] ScaleAdjustedFreqs(double[] frequencies, float noiseScale)
    {
        double[] scaled = new double[frequencies.Length];
        for (int i = 0; i < frequencies.Length; i++) scaled[i] = frequencies[i] / noiseScale;
        return scaled;
    }

    #endregion

    #region Distortion

    /// <summary>
    /// The base distortion of a column: the two distortion noises (amplitudes in blocks) read at
    /// the column's position shrunk by DistortionSampleScale, so their octaves (frequencies of
    /// roughly 0.2 to 1.5) bend the terrain over hundreds of blocks rather than from block to block.
    /// </summary>
    public static VectorXZ NewDistortionNoise(WorldMapCoordinate coordinate, SimplexNoise distort2dx, SimplexNoise distort2dz)
        => new(distort2dx.Noise(coordinate.X / DistortionSampleScale, coordinate.Z / DistortionSampleScale),
            distort2dz.Noise(coordinate.X / DistortionSampleScale, coordinate.Z / DistortionSampleScale));

    /// <summary>
    /// The base distortion of many columns at once: through the batched warp sampler when it can
    /// be built for this noise pair, otherwise one column at a time.
    /// </summary>
    public static void ComputeBaseDistortionBatch(WorldMapCoordinate[] coordinates, SimplexNoise distort2dx, SimplexNoise distort2dz, VectorXZ[] distortions)
    {
        WatershedsFairWarpNoise? sampler = WatershedsFairWarpNoise.GetOrCreate(distort2dx, distort2dz);
        if (sampler == null)
        {
            for (int i = 0; i < coordinates.Length; i++)
                distortions[i] = NewDistortionNoise(coordinates[i], distort2dx, distort2dz);
            return;
        }

        double[] xs = new double[coordinates.Length], zs = new double[coordinates.Length];
        double[] outX = new double[coordinates.Length], outZ = new double[coordinates.Length];
        for (int i = 0; i < coordinates.Length; i++)
        {
            xs[i] = coordinates[i].X / DistortionSampleScale;
            zs[i] = coordinates[i].Z / DistortionSampleScale;
        }
        sampler.WarpVectorBatch(xs, zs, outX, outZ);
        for (int i = 0; i < coordinates.Length; i++) distortions[i] = new VectorXZ(outX[i], outZ[i]);
    }

    /// <summary>
    /// Drops the first threshold blocks of a distortion's length, the same in every direction,
    /// and caps what is left at maxLength.
    /// </summary>
    public static VectorXZ ApplyIsotropicDistortionThreshold(VectorXZ distortion, int threshold, double maxLength)
    {
        double length = distortion.Length;
        if (length <= threshold) return new VectorXZ(0, 0);
        double kept = Math.Min(length - threshold, maxLength);
        return distortion * (kept / length);
    }

    /// <summary>
    /// Upheaval lift (negative: raises) where the upheaval map is strong, shaped by the upheaval
    /// noise sampled at the distorted column (on the same shrunk scale as the distortion).
    /// </summary>
    public static float CalcUpheavalDistortion(Mapping.RegionMapCorners upheavalMapCorners, MapCoordinate blockColumnInChunkCoordinate, WorldMapCoordinate worldCoordinate, VectorXZ geoDistortion, NormalizedSimplexNoise geoUpheavalNoise, int chunkSize)
    {
        float strength = BiLerpCorners(upheavalMapCorners, blockColumnInChunkCoordinate, chunkSize) / 255f;
        if (strength <= 0) return 0f;
        double noise = Math.Clamp(geoUpheavalNoise.Noise((worldCoordinate.X + geoDistortion.X) / DistortionSampleScale, (worldCoordinate.Z + geoDistortion.Z) / DistortionSampleScale), 0, 1);
        return -(float)(strength * noise * MaxUpheavalLiftBlocks);
    }

    public static float FadeUpheavalUnderStreams(float upheaval, float streamInfluence)
        => upheaval * (1f - Math.Clamp(streamInfluence, 0f, 1f));

    /// <summary>Lowering toward the ocean: full oceanicity lowers by a share of the map height.</summary>
    public static float CalcOceanDistortion(Mapping.RegionMapCorners oceanMapCorners, MapCoordinate blockColumnInChunkCoordinate, int chunkSize, int mapSizeY)
        => BiLerpCorners(oceanMapCorners, blockColumnInChunkCoordinate, chunkSize) / 255f * mapSizeY * OceanDepthShareOfMapHeight;

    /// <summary>
    /// In river valleys (riverLerp below 1) the upheaval is limited to the size of the column's
    /// other displacements, fully so at the river itself (riverLerp 0).
    /// </summary>
    public static float ReduceUpheavalInRiverValleys(float upheaval, float riverLerp, float otherDisplacements)
    {
        float lerp = Math.Clamp(riverLerp, 0f, 1f);
        float limit = Math.Abs(otherDisplacements);
        float limited = Math.Clamp(upheaval, -limit, limit);
        return limited + ((upheaval - limited) * lerp);
    }

    #endregion

    #region Column noise and thresholds

    /// <summary>
    /// Everything the solidity of one column needs: its octaves, its terrain distortion, the total
    /// height displacement (upheaval, ocean, coastal slope, stream and erosion), the ocean
    /// displacement, the column noise and the coastal slope displacement alone.
    /// </summary>
    public static (TerrainOctavesSample, VectorXZ, float, float, WatershedsNormalizedSimplexFractalNoise.ColumnNoise, float) GenerateTerrainNoiseDataForColumn(
        MapCoordinate blockColumnInChunkCoordinate,
        WorldMapCoordinate worldCoordinate,
        TerrainGenerationContext context,
        WatershedsGenTerra genTerra,
        float streamInfluence,
        float heightDisplacementFromStream,
        float heightDisplacementFromErosion = 0f,
        VectorXZ? terrainDisplacementOverride = null)
    {
        TerrainOctavesSample octaves = genTerra.SampleTerrainOctavesForColumn(blockColumnInChunkCoordinate, context.TerrainOctaves);
        VectorXZ baseDistortion = terrainDisplacementOverride ?? NewDistortionNoise(worldCoordinate, genTerra.Distort2dx, genTerra.Distort2dz);

        var (distortion, totalHeightDisplacement, oceanDisplacement) = genTerra.CreateDistortionEffectsForColumn(
            baseDistortion, worldCoordinate, blockColumnInChunkCoordinate,
            context.UpheavalMapCorners, context.OceanMapCorners, streamInfluence);

        float coastal = 0f;
        if (WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED)
        {
            float opacity = GetCoastalOpacity(context.CoastalMapCorners, blockColumnInChunkCoordinate, Mapping.CHUNK_SIZE);
            opacity = StoryStructureCoastalOverride.GetOverriddenCoastalOpacity(worldCoordinate.X, worldCoordinate.Z, opacity);
            coastal = FadeCoastalDistortionByLandformBlacklist(CalcCoastalErosionSlopeDistortion(opacity), context, blockColumnInChunkCoordinate);
        }

        float geoUp = totalHeightDisplacement + coastal + heightDisplacementFromStream + heightDisplacementFromErosion;
        var columnNoise = genTerra.CreateColumnNoise(octaves, worldCoordinate, distortion);
        return (octaves, distortion, geoUp, oceanDisplacement, columnNoise, coastal);
    }

    [ThreadStatic] private static int[] weightIndexScratch;
    [ThreadStatic] private static float[] weightValueScratch;

    /// <summary>
    /// The column's landform weights with a weight above 0, copied into per-thread arrays that stay
    /// valid until the next call on the thread.
    /// </summary>
    public static int GetColumnLandformWeights(LerpedWeightedIndex2DMap landLerpMap, float x, float z, int landformCount, out int[] indexes, out float[] weights)
    {
        if (weightIndexScratch == null || weightIndexScratch.Length < landformCount)
        {
            weightIndexScratch = new int[landformCount];
            weightValueScratch = new float[landformCount];
        }
        indexes = weightIndexScratch;
        weights = weightValueScratch;

        int count = 0;
        foreach (WeightedIndex weighted in landLerpMap[x, z])
        {
            if (weighted.Weight <= 0 || count >= indexes.Length) continue;
            indexes[count] = weighted.Index;
            weights[count] = weighted.Weight;
            count++;
        }
        return count;
    }

    private static readonly ConditionalWeakTable<float[], object> monotoneRows = new();

    /// <summary>
    /// True when every threshold row the column reads (its landforms', and the river row in a
    /// river valley) never decreases with Y, so the column is solid below one height and air above
    /// another and only the window between needs the noise.
    /// </summary>
    public static bool AreColumnThresholdsMonotone(LandformsWorldProperty landforms, int[] weightIndexes, int weightCount, bool isInRiverTerrainZone, float[]? riverThresholds, int mapSizeY)
    {
        for (int i = 0; i < weightCount; i++)
        {
            if (!IsMonotone(landforms.LandFormsByIndex[weightIndexes[i]].TerrainYThresholds)) return false;
        }
        return !isInRiverTerrainZone || riverThresholds == null || IsMonotone(riverThresholds);
    }

    private static bool IsMonotone(float[]? row)
    {
        if (row == null) return true;
        object verdict = monotoneRows.GetValue(row, r =>
        {
            for (int y = 1; y < r.Length; y++)
            {
                if (r[y] < r[y - 1]) return false;
            }
            return true;
        });
        return (bool)verdict;
    }

    /// <summary>
    /// For monotone thresholds: every Y up to solidTopY is solid whatever the noise (the threshold
    /// lies below the noise's lowest value) and no Y from scanEndY up can be (it lies at or above
    /// the highest).
    /// </summary>
    public static (int solidTopY, int scanEndY) FindColumnThresholdBrackets(in ColumnThresholdSampler sampler, double boundMin, double boundMax, int maxTerrainPosY)
    {
        int solidTopY = 0;
        int y = 1;
        for (; y <= maxTerrainPosY; y++)
        {
            if (WatershedsNormalizedSimplexFractalNoise.NoiseValueCurveInverse(sampler.ThresholdAt(y)) < boundMin) solidTopY = y;
            else break;
        }

        int scanEndY = maxTerrainPosY + 1;
        for (; y <= maxTerrainPosY; y++)
        {
            if (WatershedsNormalizedSimplexFractalNoise.NoiseValueCurveInverse(sampler.ThresholdAt(y)) >= boundMax)
            {
                scanEndY = y;
                break;
            }
        }
        return (solidTopY, scanEndY);
    }

    /// <summary>
    /// Positive when the block at posY is solid. A threshold of 1 or more means nothing can be
    /// solid there, reported as negative infinity so a scan can stop.
    /// </summary>
    public static double FindNoiseSignAtHeight(WatershedsNormalizedSimplexFractalNoise.ColumnNoise columnNoise, int posY, float threshold, float streamInfluence, float canyonNoiseReduction)
    {
        if (threshold >= 1f) return double.NegativeInfinity;
        double offset = -WatershedsNormalizedSimplexFractalNoise.NoiseValueCurveInverse(threshold);
        return columnNoise.NoiseSign(posY, offset, streamInfluence, canyonNoiseReduction);
    }

    /// <summary>Splits a (clamped) displaced Y into a row index and the fraction toward the next entry.</summary>
    public static void StartSampleDisplacedYThreshold(float displacedY, int maxSampleY, out int index, out float remainder)
    {
        float clamped = Math.Clamp(displacedY, 0f, Math.Max(0, maxSampleY));
        index = (int)clamped;
        remainder = clamped - index;
    }

    public static float ContinueSampleDisplacedYThreshold(int index, float remainder, float[] thresholds)
    {
        if (thresholds.Length == 0) return 1f;
        int low = Math.Clamp(index, 0, thresholds.Length - 1);
        int high = Math.Min(low + 1, thresholds.Length - 1);
        return thresholds[low] + ((thresholds[high] - thresholds[low]) * remainder);
    }

    #endregion

    #region Heights and climate

    /// <summary>
    /// The height of the column's top solid block (0 when none), from the same thresholds and
    /// noise the terrain pass classifies blocks with. heightOffset is the stream influence and
    /// roadDepthAddon the canyon noise reduction, as the terrain pass passes them.
    /// </summary>
    public static int CalculateColumnHeight(
        MapCoordinate blockColumnInChunkCoordinate,
        TerrainGenerationContext context,
        LandformsWorldProperty landforms,
        WatershedsNormalizedSimplexFractalNoise.ColumnNoise columnNoise,
        float upheaval,
        int maxHeight,
        float heightOffset,
        float roadDepthAddon,
        float riverLerp,
        float[]? localChangeY,
        float coastalErosionSlopeDistortion)
    {
        float lookupX = context.RegionMapChunkStartCoordinate.X + (blockColumnInChunkCoordinate.X * context.ChunkPixelSize * context.ChunkBlockDelta);
        float lookupZ = context.RegionMapChunkStartCoordinate.Z + (blockColumnInChunkCoordinate.Z * context.ChunkPixelSize * context.ChunkBlockDelta);
        int count = GetColumnLandformWeights(context.LandLerpMap, lookupX, lookupZ, landforms.LandFormsByIndex.Length, out int[] indexes, out float[] weights);

        bool isInRiverTerrainZone = riverLerp < 1 && localChangeY != null;
        var sampler = new ColumnThresholdSampler(landforms, indexes, weights, count, upheaval, maxHeight,
            (int)(maxHeight * 0.9f), 255, isInRiverTerrainZone, riverLerp, localChangeY, coastalErosionSlopeDistortion, heightOffset);

        int top = MaxTerrainPosY(maxHeight);
        int bottom = 1;
        if (heightOffset <= 0f && AreColumnThresholdsMonotone(landforms, indexes, count, isInRiverTerrainZone, localChangeY, maxHeight))
        {
            var (solidTopY, scanEndY) = FindColumnThresholdBrackets(in sampler, columnNoise.BoundMin, columnNoise.BoundMax, top);
            top = scanEndY - 1;
            bottom = solidTopY + 1;
            for (int y = top; y >= bottom; y--)
            {
                if (FindNoiseSignAtHeight(columnNoise, y, sampler.ThresholdAt(y), heightOffset, roadDepthAddon) > 0) return y;
            }
            return solidTopY;
        }

        for (int y = top; y >= bottom; y--)
        {
            if (FindNoiseSignAtHeight(columnNoise, y, sampler.ThresholdAt(y), heightOffset, roadDepthAddon) > 0) return y;
        }
        return 0;
    }

    /// <summary>
    /// Wet climates let the sea creep over the lowest land: a column within a few blocks above sea
    /// level is pulled down toward sea level - 1, the more the wetter and the closer it sits to the
    /// water. Stream beds (bedAlpha) keep their carved height. Off while the sea level rise effect
    /// is disabled.
    /// </summary>
    public static int ApplySeaLevelRiseAdjustment(int height, float rainfall, int seaLevel, float bedAlpha)
    {
        if (WatershedsMod.IsSeaLevelRiseEffectDisabled) return height;
        int above = height - seaLevel;
        if (above < 0 || above >= SeaLevelRiseBand) return height;
        float wetness = Math.Clamp((rainfall - 0.5f) * 2f, 0f, 1f) * (1f - Math.Clamp(bedAlpha, 0f, 1f));
        int drop = (int)MathF.Round(wetness * (SeaLevelRiseBand - above));
        return Math.Max(seaLevel - 1, height - drop);
    }

    public static int ApplySeaLevelRiseAdjustmentWithClimate(MapCoordinate blockColumnInChunkCoordinate, TerrainGenerationContext context, int chunkSize, int height, WorldMapCoordinate worldCoordinate, SimplexNoise distort2dx, SimplexNoise distort2dz, int seaLevel, float bedAlpha)
    {
        float rainfall = CalculateRainfallFromClimate(blockColumnInChunkCoordinate, context, chunkSize, height, worldCoordinate, distort2dx, distort2dz);
        return rainfall < 0f ? height : ApplySeaLevelRiseAdjustment(height, rainfall, seaLevel, bedAlpha);
    }

    /// <summary>
    /// Rainfall 0..1 from the climate map at the distorted column, drier with altitude; -1 when the
    /// context holds no climate.
    /// </summary>
    public static float CalculateRainfallFromClimate(MapCoordinate blockColumnInChunkCoordinate, TerrainGenerationContext context, int chunkSize, int height, WorldMapCoordinate worldCoordinate, SimplexNoise distort2dx, SimplexNoise distort2dz)
    {
        int climate = SampleClimate(context.ClimateMapCorners, blockColumnInChunkCoordinate, chunkSize, worldCoordinate, distort2dx, distort2dz);
        if (climate < 0) return -1f;
        float rain = ((climate >> 8) & 0xFF) / 255f;
        return Math.Clamp(rain - (Math.Max(0, height - TerraGenConfig.seaLevel) / 510f), 0f, 1f);
    }

    /// <summary>Rainfall 0..1 at a block from the region's climate map (0.5 before the map generator is ready).</summary>
    public static float GenerateChunkRainfall(BlockPos position, int regionSize)
    {
        MapLayerBase? climateGen = WatershedsMod.Instance?.watershedsGenMaps?.climateGen;
        if (climateGen == null) return 0.5f;

        var region = new MapCoordinate(position.X / regionSize, position.Z / regionSize);
        IntDataMap2D map = Mapping.ThreadSafeRegionCache.GetRegionMap(region, regionSize, ClimateMapPadding, TerraGenConfig.climateMapScale, climateGen, "climate");
        int cellX = (position.X % regionSize) / TerraGenConfig.climateMapScale;
        int cellZ = (position.Z % regionSize) / TerraGenConfig.climateMapScale;
        return ((map.GetUnpaddedInt(cellX, cellZ) >> 8) & 0xFF) / 255f;
    }

    /// <summary>Bilerped climate color at the distorted column, or -1 when the corners are all unset.</summary>
    private static int SampleClimate(Mapping.RegionMapCorners corners, MapCoordinate local, int chunkSize, WorldMapCoordinate world, SimplexNoise distort2dx, SimplexNoise distort2dz)
    {
        if (corners.UpLeft == 0 && corners.UpRight == 0 && corners.BotLeft == 0 && corners.BotRight == 0) return -1;
        VectorXZ distortion = distort2dx == null || distort2dz == null ? default : NewDistortionNoise(world, distort2dx, distort2dz);
        float fx = Math.Clamp((local.X + ((float)distortion.X * ClimateDistortionShare)) / chunkSize, 0f, 1f);
        float fz = Math.Clamp((local.Z + ((float)distortion.Z * ClimateDistortionShare)) / chunkSize, 0f, 1f);
        return GameMath.BiLerpRgbColor(fx, fz, corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight);
    }

    #endregion

    #region Coast

    /// <summary>Coastal map opacity at the column, 0 inland to 1 at the ocean border.</summary>
    public static float GetCoastalOpacity(Mapping.RegionMapCorners coastalMapCorners, MapCoordinate blockColumnInChunkCoordinate, int chunkSize)
        => Math.Clamp(BiLerpCorners(coastalMapCorners, blockColumnInChunkCoordinate, chunkSize) / 255f, 0f, 1f);

    /// <summary>
    /// The coastal slope from an opacity 0..1: full lowering from the coastline percentile up,
    /// lowering fading in between the lift and coastline percentiles, and inland a lift (negative)
    /// that is full at opacity 0 and fades out toward the lift percentile. 0 when the slope is off.
    /// </summary>
    public static float CalcCoastalErosionSlopeDistortion(float opacity)
    {
        if (!WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED) return 0f;
        float coastline = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_COASTLINE_PERCENTILE;
        float lift = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_LIFT_PERCENTILE;
        float maxLower = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_MAX_LOWERING;
        float maxRaise = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_MAX_RAISING;

        if (opacity >= coastline) return maxLower;
        if (opacity >= lift) return coastline > lift ? maxLower * (opacity - lift) / (coastline - lift) : maxLower;
        if (lift <= 0f) return 0f;
        return -maxRaise * (1f - (Math.Max(0f, opacity) / lift));
    }

    public static float FadeCoastalDistortionByLandformBlacklist(float coastalDistortion, TerrainGenerationContext context, MapCoordinate blockColumnInChunkCoordinate)
        => coastalDistortion * (1f - GetCoastalBlacklistedLandformWeight(context, blockColumnInChunkCoordinate));

    /// <summary>Summed weight of the coastal-slope blacklisted landforms at the column, 0..1.</summary>
    public static float GetCoastalBlacklistedLandformWeight(TerrainGenerationContext context, MapCoordinate blockColumnInChunkCoordinate)
    {
        float x = context.RegionMapChunkStartCoordinate.X + (blockColumnInChunkCoordinate.X * context.ChunkPixelSize * context.ChunkBlockDelta);
        float z = context.RegionMapChunkStartCoordinate.Z + (blockColumnInChunkCoordinate.Z * context.ChunkPixelSize * context.ChunkBlockDelta);
        return SumFlaggedWeights(context.LandLerpMap, x, z, WatershedsConfigAccess.Instance?.CoastalErosionSlopeLandformBlacklist?.BlacklistedLandforms, ref blacklistFlags);
    }

    /// <summary>Summed weight of the erodable landforms (config list) at a landform map position, 0..1.</summary>
    public static float SumErodableLandformWeightsAt(LerpedWeightedIndex2DMap landLerpMap, float x, float z)
        => SumFlaggedWeights(landLerpMap, x, z, WatershedsConfigAccess.Instance?.ErodableLandforms?.ErodableLandforms, ref erodableFlags);

    private sealed record LandformFlags(LandformsWorldProperty Landforms, List<string> Codes, bool[] Flags);
    private static LandformFlags? erodableFlags;
    private static LandformFlags? blacklistFlags;

    private static float SumFlaggedWeights(LerpedWeightedIndex2DMap landLerpMap, float x, float z, List<string>? codes, ref LandformFlags? cache)
    {
        LandformsWorldProperty? landforms = WatershedsMod.Instance?.watershedsGenTerra?.landforms;
        if (landforms == null || codes == null || codes.Count == 0 || landLerpMap == null) return 0f;

        LandformFlags? flags = cache;
        if (flags == null || !ReferenceEquals(flags.Landforms, landforms) || !ReferenceEquals(flags.Codes, codes))
        {
            var set = new HashSet<string>(codes);
            bool[] flagged = new bool[landforms.LandFormsByIndex.Length];
            for (int i = 0; i < flagged.Length; i++)
            {
                var code = landforms.LandFormsByIndex[i].Code;
                flagged[i] = code != null && (set.Contains(code.Path) || set.Contains(code.ToString()));
            }
            flags = new LandformFlags(landforms, codes, flagged);
            cache = flags;
        }

        float sum = 0f;
        foreach (WeightedIndex weighted in landLerpMap[x, z])
        {
            if (weighted.Index >= 0 && weighted.Index < flags.Flags.Length && flags.Flags[weighted.Index]) sum += weighted.Weight;
        }
        return Math.Clamp(sum, 0f, 1f);
    }

    #endregion

    #region Water and streams

    /// <summary>
    /// The topmost water block of a column: ice where the climate is cold enough at that height
    /// (sea water freezes only in colder climate than fresh water), the given water otherwise.
    /// </summary>
    public static int DetermineWaterBlockType(int waterId, int waterY, SmallChunkMapCoordinate chunkCoordinate, MapCoordinate blockColumnInChunkCoordinate, Mapping.RegionMapCorners climateMapCorners, SimplexNoise distort2dx, int chunkSize, int saltWaterId, int iceId)
    {
        var (worldX, worldZ) = CalculateWorldCoordinates(chunkCoordinate, blockColumnInChunkCoordinate);
        int climate = SampleClimate(climateMapCorners, blockColumnInChunkCoordinate, chunkSize, new WorldMapCoordinate(worldX, worldZ), distort2dx, distort2dx);
        if (climate < 0) return waterId;

        // Temperature byte 0..255 spans -20..50 degrees, cooling 1 degree per 10 blocks above sea level.
        float celsius = (((climate >> 16) & 0xFF) / 255f * 70f) - 20f - (Math.Max(0, waterY - TerraGenConfig.seaLevel) / 10f);
        float freezing = waterId == saltWaterId ? -15f : -5f;
        return celsius < freezing ? iceId : waterId;
    }

    public static (int, int) CalculateWorldCoordinates(SmallChunkMapCoordinate chunkCoordinate, MapCoordinate blockColumnInChunkCoordinate)
        => ((chunkCoordinate.X * Mapping.CHUNK_SIZE) + blockColumnInChunkCoordinate.X, (chunkCoordinate.Z * Mapping.CHUNK_SIZE) + blockColumnInChunkCoordinate.Z);

    /// <summary>
    /// How the streams of all three scales that reach this chunk shape the column: the strongest
    /// influence, the carve of the dominant (deepest) stream with bank roughness added, its width
    /// factor and bed alpha, the strongest bank and valley alphas, and the canyon rockiness that
    /// weakens mound canyoning on valley walls. Maps are taken from the pre-resolved sets when
    /// given, otherwise from the chunk storage caches.
    /// </summary>
    public static (float streamInfluence, float heightDisplacement, float streamWidthFactor, float bedAlpha, float bankAlpha, float valleyAlpha, float canyonNoiseReduction) CalculateStreamInfluenceForCoordinate(
        WorldMapCoordinate worldCoordinate,
        bool isChunkInfluencedByAStream,
        SmallWatershedChunk? watershedChunk,
        WatershedGeneration watershedGeneration,
        LargeWatershedChunk? largeWatershedChunk,
        SimplexNoise[]? roughnessOctaves,
        int octaves,
        Dictionary<(int, int), SmallStreamMap>? resolvedSmallStreamMaps = null,
        Dictionary<(int, int), LargeStreamMap>? resolvedLargeStreamMaps = null,
        MassiveWatershedChunk? massiveWatershedChunk = null,
        Dictionary<(int, int), MassiveStreamMap>? resolvedMassiveStreamMaps = null)
    {
        var influence = new StreamInfluenceAccumulator();
        if (!isChunkInfluencedByAStream) return influence.Result(worldCoordinate, roughnessOctaves, octaves);

        var storage = watershedGeneration?.chunkStorage;
        if (resolvedSmallStreamMaps != null)
        {
            foreach (var map in resolvedSmallStreamMaps.Values) influence.Add(map, worldCoordinate);
        }
        else if (storage != null && watershedChunk?.StreamsInfluencingThisChunk?.Value is { } smallDrains)
        {
            foreach (var drain in smallDrains) influence.Add(storage.GetCachedStreamMapAsync((drain.X, drain.Z)).Result, worldCoordinate);
        }

        if (resolvedLargeStreamMaps != null)
        {
            foreach (var map in resolvedLargeStreamMaps.Values) influence.Add(map, worldCoordinate);
        }
        else if (storage != null && largeWatershedChunk?.LargeStreamsInfluencingThisChunk.Value is { } largeDrains)
        {
            foreach (var drain in largeDrains) influence.Add(storage.GetCachedLargeStreamMapAsync((drain.X, drain.Z)).Result, worldCoordinate);
        }

        if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
        {
            if (resolvedMassiveStreamMaps != null)
            {
                foreach (var map in resolvedMassiveStreamMaps.Values) influence.Add(map, worldCoordinate);
            }
            else if (storage != null && massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk.Value is { } massiveDrains)
            {
                foreach (var drain in massiveDrains) influence.Add(storage.GetCachedMassiveStreamMapAsync((drain.X, drain.Z)).Result, worldCoordinate);
            }
        }

        return influence.Result(worldCoordinate, roughnessOctaves, octaves);
    }

    /// <summary>The same as CalculateStreamInfluenceForCoordinate with one stream map alone.</summary>
    public static (float streamInfluence, float heightDisplacement, float streamWidthFactor, float bedAlpha, float bankAlpha, float valleyAlpha, float canyonNoiseReduction) CalculateSingleStreamInfluenceForCoordinate<TCoordinate>(
        StreamMap<TCoordinate> streamMap, WorldMapCoordinate worldCoordinate, SimplexNoise[]? roughnessOctaves, int octaves)
        where TCoordinate : IChunkCoordinate
    {
        var influence = new StreamInfluenceAccumulator();
        influence.Add(streamMap, worldCoordinate);
        return influence.Result(worldCoordinate, roughnessOctaves, octaves);
    }

    private struct StreamInfluenceAccumulator
    {
        private float influence, displacement, widthFactor, bedAlpha, bankAlpha, valleyAlpha, mouthFade;
        private bool hasDominant;

        public void Add<TCoordinate>(StreamMap<TCoordinate>? map, WorldMapCoordinate worldCoordinate) where TCoordinate : IChunkCoordinate
        {
            if (map == null || !map.TrySampleAtWorldPosition(worldCoordinate, out StreamMapSample sample) || sample == null) return;

            influence = Math.Max(influence, sample.streamInfluenceOnTerrain);
            bankAlpha = Math.Max(bankAlpha, sample.bankAlpha);
            valleyAlpha = Math.Max(valleyAlpha, sample.valleyAlpha);
            if (sample.streamLayer == StreamLayerType.unaffected) return;

            // The deepest carve dominates; on a tie the first stream keeps it.
            if (!hasDominant || sample.totalHeightDisplacement > displacement)
            {
                hasDominant = true;
                displacement = sample.totalHeightDisplacement;
                widthFactor = sample.WidthFactor;
                bedAlpha = sample.bedAlpha;
                mouthFade = sample.streamMouthFade;
            }
        }

        public (float, float, float, float, float, float, float) Result(WorldMapCoordinate worldCoordinate, SimplexNoise[]? roughnessOctaves, int octaves)
        {
            float heightDisplacement = displacement;
            float canyonNoiseReduction = 0f;
            if (roughnessOctaves != null && influence > 0f)
            {
                int count = Math.Min(octaves, roughnessOctaves.Length);
                float mouth = Math.Clamp(mouthFade, 0f, 1f);
                for (int i = 0; i < count; i++)
                {
                    double noise = roughnessOctaves[i].Noise(worldCoordinate.X, worldCoordinate.Z);
                    if (WatershedsConfigAccess.ENABLE_STREAMBANK_HEIGHT_VARIATION)
                    {
                        float factor = OctaveFactor(WatershedsConfigAccess.STREAMBANK_HEIGHT_FACTORS_AT_SOURCE, WatershedsConfigAccess.STREAMBANK_HEIGHT_FACTORS_AT_MOUTH, i, mouth);
                        float max = WatershedsConfigAccess.MAX_STREAMBANK_HEIGHT_VARIATION;
                        heightDisplacement += Math.Clamp((float)noise * factor, -max, max) * bankAlpha;
                    }
                    if (WatershedsConfigAccess.ENABLE_CANYON_WALL_ROCKINESS)
                    {
                        float factor = OctaveFactor(WatershedsConfigAccess.CANYON_ROCKINESS_FACTORS_AT_SOURCE, WatershedsConfigAccess.CANYON_ROCKINESS_FACTORS_AT_MOUTH, i, mouth);
                        canyonNoiseReduction += Math.Clamp(Math.Abs((float)noise) * factor, 0f, WatershedsConfigAccess.MAX_CANYON_WALL_ROCKINESS) * valleyAlpha;
                    }
                }
            }
            return (influence, heightDisplacement, widthFactor, bedAlpha, bankAlpha, valleyAlpha, canyonNoiseReduction);
        }

        private static float OctaveFactor(float[]? atSource, float[]? atMouth, int octave, float mouth)
        {
            float source = atSource != null && octave < atSource.Length ? atSource[octave] : 0f;
            float mouthValue = atMouth != null && octave < atMouth.Length ? atMouth[octave] : source;
            return source + ((mouthValue - source) * mouth);
        }
    }

    /// <summary>River influence at a column, none when rivers are ignored or the rivers mod is absent.</summary>
    public static RiverTerrainInfluence GetRiverTerrainInfluenceAt(int worldX, int worldZ, bool ignoreRivers)
        => ignoreRivers || !WatershedsMod.IsRiversLoaded
            ? RiverTerrainInfluence.None
            : RiversCompatibility.GetRiverTerrainInfluenceAtWorldPosition(worldX, worldZ);

    #endregion

    private static float BiLerpCorners(Mapping.RegionMapCorners corners, MapCoordinate local, int chunkSize)
        => GameMath.BiLerp(corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight, local.X / (float)chunkSize, local.Z / (float)chunkSize);
}
