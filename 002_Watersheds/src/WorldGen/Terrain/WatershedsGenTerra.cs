/*
 * Generates the terrain pass for each 32x32 chunk column. It resolves the small, large and massive
 * stream systems that touch the chunk, then classifies every block of every column as solid or air
 * from landform-weighted fractal noise, bent by stream carving, erosion, upheaval and river
 * influence. Columns are computed in parallel into the shared columnResults buffer, and only after
 * that pass are stream water surfaces resolved and rock, sea water, stream water and rapids
 * written, so that order must hold. Bank heights come from the same noise path run outside the
 * chunk, behind per-chunk and bounded shared caches. Flow and groundwater data then go into chunk
 * moddata, and public samplers rebuild column heights and climate for debugging.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.API.Datastructures;
using Vintagestory.ServerMods.NoObf;
using static Vintagestory.ServerMods.TerraGenConfig;
using System.Collections.Concurrent;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.GenMapsReplacement;
using Watersheds.WorldGen.Water;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;
using Watersheds.WorldGen.Terrain.Erosion;
using Watersheds.Patches;
using Watersheds.Groundwater;
using Vintagestory.API.Util;
using Watersheds.WorldGen.Storage;
using WatershedsNormalizedSimplexFractalNoise = Watersheds.WorldGen.Terrain.WatershedsNormalizedSimplexFractalNoise;

// ReSharper disable SuggestBaseTypeForParameter

namespace Watersheds.WorldGen.Terrain;

/// <summary>
/// Server-only world generation system registered for the "standard" world type. It drives the
/// terrain pass for every chunk column and also offers height and climate sampling entry points
/// that reuse the same noise objects and landform maps.
/// </summary>
public class WatershedsGenTerra : ModStdWorldGen
{
    /// <summary>
    /// Flow magnitude reported for any drain-type chunk instead of its stored flow stage. Unless
    /// the configured groundwater flow threshold is larger, CalculateGroundwaterDepth clamps flow
    /// divided by that threshold to 1, so drain chunks get the full groundwater depth.
    /// </summary>
    private const double DrainChunkFlowMagnitude = 99999;
    
    private ICoreServerAPI api;
    /// <summary>
    /// Upper bound on the Parallel.For degree in GenerateTerrainColumns; set once in InitWorldGen
    /// from core count and server settings.
    /// </summary>
    private int maxThreads;
    public LandformsWorldProperty landforms;
    /// <summary>
    /// One threshold array per landform index. InitWorldGen allocates the outer array with null
    /// slots; RiversCompatibility.SetupRiverLandforms may fill it by ref, and otherwise
    /// EnsureLandformsAndThresholdsInitialized copies each landform's TerrainYThresholds on the
    /// first chunk.
    /// </summary>
    private float[][] terrainYThresholds;
    /// <summary>
    /// Interpolated landform weight maps keyed by region, passed into every
    /// CreateTerrainGenerationContext call from both chunk generation and the sampling methods.
    /// Cleared in InitWorldGen so a new world never reads maps from the previous one.
    /// </summary>
    public ConcurrentDictionary<int, LerpedWeightedIndex2DMap> LandformMapByRegion = new();
    /// <summary>
    /// Forest and shrub maps per region index, built lazily by GetOrCreateClimateDerivedMap and
    /// read only by SamplePreWatershedsColumn.
    /// </summary>
    private readonly ConcurrentDictionary<int, IntDataMap2D> forestMapByRegion = new();
    private readonly ConcurrentDictionary<int, IntDataMap2D> shrubMapByRegion = new();
    /// <summary>
    /// Column heights from GetPostStreamBlockColumnHeight, shared across all chunks and bounded to
    /// 32768 entries. GetCachedBlockColumnHeight consults it after the per-chunk dictionary misses,
    /// so a neighbouring chunk's bank samples can reuse heights computed for this one.
    /// </summary>
    private readonly BoundedLruDictionary<WorldMapCoordinate, int> postStreamHeightCache = new(32768);
    /// <summary>
    /// Heights of a column as seen by one stream system alone. The key holds the drain scale and
    /// drain coordinates as well as the column, because the same column has a different height when
    /// only one stream's carving is applied.
    /// </summary>
    private readonly BoundedLruDictionary<SingleStreamHeightKey, int> singleStreamHeightCache = new(32768);
    /// <summary>
    /// Set by the worldgen block accessor event; used only to schedule block updates for placed
    /// stream water and rapids so those fluids get ticked once the chunk is live.
    /// </summary>
    private IWorldGenBlockAccessor blockAccessor;
    
    /// <summary>
    /// Throws OperationCanceledException once the mod instance is gone. OnChunkColumnGen catches
    /// exactly that exception while Instance is null, so a shutdown during generation ends the
    /// chunk quietly instead of surfacing an error.
    /// </summary>
    public static WatershedGeneration WatershedGeneration =>
        (WatershedsMod.Instance
         ?? throw new OperationCanceledException("WatershedsMod disposed during terrain sampling."))
        .watershedGeneration;

    public int MapSizeY => api.WorldManager.MapSizeY;
    public int RegionSize => api.WorldManager.RegionSize;
    /// <summary>
    /// Chunks per region side, e.g. a 512-block region gives 16. Used to split a chunk coordinate
    /// into region and in-region parts.
    /// </summary>
    public int RegionChunkSize { get; private set; }
    /// <summary>
    /// At least 1; effective map height divided by 256. A 512-high map gives 2, which halves the
    /// terrain noise frequency and, through ScaleAdjustedFreqs, the distortion and upheaval
    /// frequencies.
    /// </summary>
    public float NoiseScale { get; private set; } 
    public int NumberOfOctaves { get; private set; }
    public int RegionMapSize { get; private set; }
    /// <summary>
    /// Drives every column's solidity through CreateColumnNoise, sampled at distorted world
    /// coordinates.
    /// </summary>
    public WatershedsNormalizedSimplexFractalNoise TerrainNoise { get; private set; }
    public WatershedsNormalizedSimplexFractalNoise TerrainDepthCappedNoise { get; private set; }
    /// <summary>
    /// Paired distortion noises whose seeds differ by 2. They warp the terrain lookup through the
    /// base distortion tile, the climate color sample and the water block type choice.
    /// </summary>
    public SimplexNoise Distort2dx { get; private set; }
    public SimplexNoise Distort2dz { get; private set; }
    /// <summary>
    /// Seed offset 1 from the distortion seeds; CreateDistortionEffectsForColumn feeds it into the
    /// upheaval displacement.
    /// </summary>
    public NormalizedSimplexNoise GeoUpheavalNoise { get; private set; }
    
    // Stream roughness noise - sampled at per-column level with high frequency
    // These create fine-detailed perpendicular noise in the stream bed and banks
    public SimplexNoise[] StreamRoughnessOctaves { get; private set; }
    
    /// <summary>
    /// Gives each worker thread its own amplitude and threshold arrays of NumberOfOctaves entries,
    /// so parallel columns never write into each other's buffers. The factory reads NumberOfOctaves
    /// at first access on each thread, so it must already be set. Dispose disposes and nulls it.
    /// </summary>
    public ThreadLocal<Mapping.ThreadLocalTempData> TempDataThreadLocal { get; private set; }
    
    /// <summary>
    /// 1024 per-column results indexed by z * 32 + x, each holding a BitArray of MapSizeY solid
    /// bits and the column's base water block. The array is allocated once in InitWorldGen and
    /// reused for every chunk; GenerateTerrainColumns fills it, then ProcessStreamWaterPlacement
    /// and SetBlocksToChunks read it.
    /// </summary>
    private ColumnResult[] columnResults;
    
    /// <summary>
    /// Eight slots indexed by Cardinal, with only the diagonals set to corner column indices of a z
    /// * 32 + x layout: 992 is x 0, z 31; 0 is x 0, z 0; 31 is x 31, z 0; 1023 is x 31, z 31.
    /// </summary>
    private int[] borderIndicesByCardinal;
    
    // Per-thread scratch buffers for ComputeChunkBaseDistortionTile, reused across chunks
    // generated on the same thread.
    [ThreadStatic] private static WorldMapCoordinate[] tileCoordinatesScratch;
    /// <summary>
    /// Both scratch arrays belong to the thread that runs Generate; ComputeChunkBaseDistortionTile
    /// refills them and returns the distortion array, so that array must not be held past the
    /// current chunk.
    /// </summary>
    [ThreadStatic] private static TerrainGenerationLib.VectorXZ[] tileDistortionsScratch;

    /// <summary>
    /// The terrain and water logic exists only on the server; clients never load this system.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
    public override double ExecuteOrder() => 0;
    
    public override void StartServerSide(ICoreServerAPI api)
    {
        // Publishes this instance on the mod singleton before any generation event can run.
        WatershedsMod.Instance.watershedsGenTerra = this;
        
        this.api = api;
        
        // Sea level is checked again at WorldReady because the save game, and with it the world
        // type and any stored sea level, is in place by then.
        api.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, LoadGamePre);
        
        api.Event.InitWorldGenerator(InitWorldGen, "standard");
        // Terrain pass for the "standard" world type only; other world types never reach Generate.
        api.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.Terrain, "standard");
        api.Event.GetWorldgenBlockAccessor(OnWorldGenBlockAccessor);
    }
    
    private void OnWorldGenBlockAccessor(IChunkProviderThread chunkProvider)
    {
        blockAccessor = chunkProvider.GetBlockAccessor(true);
    }

    /// <summary>
    /// Runs on both sides; only the server adjusts sea level.
    /// </summary>
    public override void AssetsFinalize(ICoreAPI coreApi)
    {
        if (coreApi.Side != EnumAppSide.Server)
        {
            return;
        }

        api = (ICoreServerAPI)coreApi;
        EnsureSeaLevelSet();
    }

    private void LoadGamePre()
    {
        EnsureSeaLevelSet();
    }

    /// <summary>
    /// Safe to call more than once: the level is replaced only while it still equals 110, and the
    /// final value is always copied into TerraGenConfig.seaLevel and Climate.Sealevel so the game's
    /// own generation code and this class read the same sea level.
    /// </summary>
    private void EnsureSeaLevelSet()
    {
        // Only standard worlds get the map-height dependent sea level.
        if (api.WorldManager.SaveGame.WorldType != "standard")
        {
            return;
        }
        
        if (api.World.SeaLevel == 110)
        {
            // Still the default sea level: replace it with one that fits the map height.
            int seaLevel = TerrainGenerationLib.DefaultSeaLevelFor(TerrainGenerationLib.EffectiveMapSizeY(api.WorldManager.MapSizeY));
            api.WorldManager.SetSeaLevel(seaLevel);
        }

        TerraGenConfig.seaLevel = api.World.SeaLevel;
        Climate.Sealevel = api.World.SeaLevel;
    }
    
    /// <summary>
    /// Order matters: landforms and thresholds first, then thread count, then region sizes, then
    /// NoiseScale and NumberOfOctaves, which every noise object and scratch buffer below depends
    /// on.
    /// </summary>
    public void InitWorldGen()
    {
        LoadGlobalConfig(api);
        // Region-keyed caches are refilled on demand, so drop anything left over from a previous world.
        LandformMapByRegion.Clear();
        forestMapByRegion.Clear();
        shrubMapByRegion.Clear();
        postStreamHeightCache.Clear();
        singleStreamHeightCache.Clear();
        WatershedsNoiseLandforms.LoadLandforms(api);
        landforms = WatershedsNoiseLandforms.Landforms;
        // Slots stay null here; see terrainYThresholds for who fills them.
        terrainYThresholds = new float[landforms.LandFormsByIndex.Length][];
        
        if (WatershedsMod.IsRiversLoaded)
        {
            RiversCompatibility.SetupRiverLandforms(api, ref terrainYThresholds);
        }
        
        
        // E.g. 16 cores gives 10 threads, or 4 in hosted mode; reduced server threads then drops
        // anything above 1 to 2.
        maxThreads = Math.Min(Environment.ProcessorCount, api.Server.Config.HostedMode ? 4 : 10);
        if (api.Server.ReducedServerThreads && maxThreads > 1)
        {
            maxThreads = 2;
        }
        
        // Rounded up so a partial region still gets a key: 1000 blocks wide with 512-block regions
        // gives 2. GetOrCreateClimateDerivedMap uses it as the row stride of its region index.
        RegionMapSize = (int) Math.Ceiling(((double)api.WorldManager.MapSizeX / api.WorldManager.RegionSize));
        RegionChunkSize = api.WorldManager.RegionSize / 32;
        
        // Uses the effective map height rather than the raw MapSizeY, the same value used for the
        // default sea level.
        NoiseScale = Math.Max(1, TerrainGenerationLib.EffectiveMapSizeY(api.WorldManager.MapSizeY) / 256f);
        NumberOfOctaves = GetTerrainOctaveCount(TerrainGenerationLib.EffectiveMapSizeY(api.WorldManager.MapSizeY));
        
        // Base frequency is divided by NoiseScale directly, so larger maps get proportionally
        // wider terrain features.
        TerrainNoise = WatershedsNormalizedSimplexFractalNoise.FromDefaultOctaves(NumberOfOctaves, 0.00030618621784789723 / NoiseScale, 0.9, api.WorldManager.Seed);
        TerrainDepthCappedNoise =
            WatershedsNormalizedSimplexFractalNoise.FromDefaultOctaves(NumberOfOctaves,
                0.00030618621784789723 / NoiseScale, 0.9, api.WorldManager.Seed);

        Distort2dx = new SimplexNoise(new[] { 55.0, 40.0, 30.0, 10.0 }, TerrainGenerationLib.ScaleAdjustedFreqs(new[] { 0.2, 0.4, 0.8, 1.5384615384615383 }, NoiseScale), api.World.Seed + 9876);
        Distort2dz = new SimplexNoise(new[] { 55.0, 40.0, 30.0, 10.0 }, TerrainGenerationLib.ScaleAdjustedFreqs(new[] { 0.2, 0.4, 0.8, 1.5384615384615383 }, NoiseScale), api.World.Seed + 9876 + 2);
         
        GeoUpheavalNoise = new NormalizedSimplexNoise(new[] { 55.0, 40.0, 30.0, 15.0, 7.0, 4.0 }, TerrainGenerationLib.ScaleAdjustedFreqs(new[] { 10.0 / 55.0, 0.4, 48.0 / 55.0, 1.6783216783216783, 16.0 / 6.0, 24.0 / 5.0 }, NoiseScale), api.World.Seed + 9876 + 1);
        
        // Initialize stream roughness noise with high frequency for fine-detailed perpendicular noise
        StreamRoughnessOctaves = CreateStreamRoughnessOctaves();
            
        // Arrays are created per thread on first Value access; see TempDataThreadLocal.
        TempDataThreadLocal = new ThreadLocal<Mapping.ThreadLocalTempData>(() => new Mapping.ThreadLocalTempData
        {
            LerpedAmplitudes = new double[NumberOfOctaves],
            LerpedThresholds = new double[NumberOfOctaves]
        });
        
        // 32 * 32 columns, each with one bit per world Y; allocated once and cleared per column in
        // GenerateWorldGenTerrainForColumn.
        columnResults = new ColumnResult[32 * 32];
        for (int i = 0; i < 32 * 32; i++)
        {
            columnResults[i] = new ColumnResult
            {
                ColumnBlockSolidities = new BitArray(api.WorldManager.MapSizeY)
            };
        }

        borderIndicesByCardinal = new int[8];
        // Corner indices follow the z * 32 + x layout used by Mapping.ChunkIndex2d.
        borderIndicesByCardinal[(int)Cardinal.NorthEast] = 32 * 32 - 32;
        borderIndicesByCardinal[(int)Cardinal.SouthEast] = 0;
        borderIndicesByCardinal[(int)Cardinal.SouthWest] = 31;
        borderIndicesByCardinal[(int)Cardinal.NorthWest] = 32 * 32 - 1;
    }
    
    /// <summary>
    /// Builds one single-amplitude simplex layer per octave with doubling frequency and a seed
    /// offset by the octave index so layers are uncorrelated. With NoiseScale 1 and three octaves
    /// the frequencies are 0.01, 0.02 and 0.04; NoiseScale 2 halves each.
    /// </summary>
    private SimplexNoise[] CreateStreamRoughnessOctaves()
    {
        var octaves = new SimplexNoise[NumberOfOctaves];
        var baseFrequency = 0.01 / NoiseScale;  // High base frequency for fine detail; the noise scale is applied here for the smaller map sizes.
        
        for (var i = 0; i < NumberOfOctaves; i++)
        {
            var frequency = baseFrequency * Math.Pow(2.0, i);
            octaves[i] = new SimplexNoise(
                new double[] { 1.0 },
                new[] { frequency },
                api.World.Seed + 54321 + i);
        }
        
        return octaves;
    }

    /// <summary>
    /// Entry point for each chunk column in the terrain pass. A missing mod instance skips the
    /// column; other exceptions pass through the try unhandled.
    /// </summary>
    private void OnChunkColumnGen(IChunkColumnGenerateRequest request)
    {
        var watersheds = WatershedsMod.Instance;
        if (watersheds is null)
        {
            return;
        }

        try
        {
            // Called for every chunk before terrain work; Dispose resets both.
            StoryStructureCoastalOverride.EnsureInitialized(api);
            StoryStructureStreamExclusion.EnsureInitialized(api);

            // Guards against a chunk arriving while landforms or thresholds are still unset.
            EnsureLandformsAndThresholdsInitialized();

            RiverColumnInfluence[] riverInfluence = null;
            if (WatershedsMod.IsRiversLoaded)
            {
                // River influence is computed once per chunk, cached by chunk coordinates and
                // passed down as an array indexed z * 32 + x. When Rivers is absent it stays null,
                // and every consumer below treats null as a river lerp of 1 and no carving.
                riverInfluence = RiversCompatibility.GetRiverInfluenceForChunk(api, request.ChunkX, request.ChunkZ, request.Chunks);
                RiversCompatibility.CacheChunkRiverInfluence(request.ChunkX, request.ChunkZ, riverInfluence);
            }

            // The watershed event is raised before Generate.
            WatershedGeneration.AddWatershedChunkEvent(request);
            Generate(request.Chunks, request.ChunkX, request.ChunkZ, riverInfluence);
        }
        catch (OperationCanceledException) when (WatershedsMod.Instance is null)
        {
        }
    }

    /// <summary>
    /// Loads landforms only if InitWorldGen has not, then fills thresholds from the landform data
    /// when slot 0 is still null, which marks an unfilled array; if Rivers already filled it, the
    /// loop is skipped.
    /// </summary>
    private void EnsureLandformsAndThresholdsInitialized()
    {
        if (landforms is null)
        {
            if (WatershedsNoiseLandforms.Landforms is null)
            {
                WatershedsNoiseLandforms.LoadLandforms(api);
            }
            landforms = WatershedsNoiseLandforms.Landforms;
            terrainYThresholds = new float[landforms.LandFormsByIndex.Length][];
        }

        if (terrainYThresholds[0] is null)
        {
            for (var i = 0; i < landforms.LandFormsByIndex.Length; i++)
            {
                terrainYThresholds[i] = landforms.LandFormsByIndex[i].TerrainYThresholds;
            }
        }
    }
    
    /// <summary>
    /// Runs the chunk in a fixed order: stream setup and map pre-resolution, parallel column
    /// solidity, stream water resolution, block writing with rapids and river carving, then handoff
    /// of stream work and moddata. Each step reads results of the previous one, chiefly
    /// columnResults and the final rain height map.
    /// </summary>
    private void Generate(IServerChunk[] chunks, int chunkX, int chunkZ, RiverColumnInfluence[] riverInfluence)
    {
        var chunkCoordinate = new SmallChunkMapCoordinate(chunkX, chunkZ);
        var context = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoordinate,
            RegionChunkSize,
            RegionSize,
            LandformMapByRegion,
            RegionMapSize,
            landforms,
            NumberOfOctaves);
        
        // Both height maps belong to the map chunk shared by the whole column, reached through
        // chunk 0.
        ushort[] rainHeightMap = chunks[0].MapChunk.RainHeightMap;
        ushort[] terrainHeightMap = chunks[0].MapChunk.WorldGenTerrainHeightMap;

        int mapsizeY = api.WorldManager.MapSizeY;
        // Passed to the threshold sampler, e.g. a 256-high map gives 230 (256 * 0.9 = 230.4,
        // truncated).
        int taperThreshold = (int)(mapsizeY * 0.9f);
        // Upheaval amplitude in blocks handed to the threshold sampler for every column.
        const double geoUpheavalAmplitude = 255;

        // Coast map corners for this chunk, used to pick salt or fresh water per column.
        Patches.TpCoastCorners tpCoast = Patches.TerraPretyCoastMapBridge.GetCornersForChunk(
            chunks[0].MapChunk.MapRegion, chunkX, chunkZ, RegionChunkSize);

        // Find out whether the current chunk is influenced by a stream and set up the water work for it.
        var (blockColumnsNeedingWater, streamColumnWork, streamBankBlockTracker, isChunkInfluencedByAStream, watershedChunk, largeWatershedChunk, massiveWatershedChunk) = SetupStreamInfluence(chunkCoordinate);

        // Pre-resolve drain ancestors to avoid per-column async cache contention.
        // Amortized cost is handled here before multithreading.
        var (resolvedSmallStreamMaps, resolvedLargeStreamMaps, resolvedMassiveStreamMaps) = PreResolveStreamMaps(watershedChunk, largeWatershedChunk, massiveWatershedChunk);

        // Expose pre-resolved stream maps for downstream systems in the same worldgen pipeline (e.g. tree gen).
        TerrainPassStreamMaps.Publish(chunkX, chunkZ, resolvedSmallStreamMaps, resolvedLargeStreamMaps, resolvedMassiveStreamMaps);
        
        // Per-chunk height caches filled by many columns at once inside the parallel loop; they
        // sit in front of the bounded shared caches.
        var waterBlockColumnHeightCache = new ConcurrentDictionary<WorldMapCoordinate, int>();
        var singleStreamBankHeightCache = new ConcurrentDictionary<SingleStreamHeightKey, int>();

        // Set up the erosion stuff
        var erosionEnabled = WatershedsConfigAccess.EROSION_ENABLED;
        // Erosion filter altitude range: sea level is the valley end, map height the peak end.
        var erosionValleyAltitude = (float)WatershedsMod.SeaLevel;
        var erosionPeakAltitude = (float)api.WorldManager.MapSizeY;
        var terrainSampler = WatershedsMod.Instance?.terrainSampler;
        var worldSeed = api.World.Seed;
        // Slope results keyed by x, z and sample size; only allocated when erosion is enabled,
        // since no column samples slopes otherwise.
        var erosionSlopeCache = erosionEnabled
            ? new ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>()
            : null;
        
        // When this returns every entry of columnResults holds its column's solidity and base
        // water block; the water placement and block writing below depend on that.
        GenerateTerrainColumns(context, mapsizeY, taperThreshold, geoUpheavalAmplitude,
            blockColumnsNeedingWater, isChunkInfluencedByAStream, watershedChunk, largeWatershedChunk, massiveWatershedChunk,
            resolvedSmallStreamMaps, resolvedLargeStreamMaps, resolvedMassiveStreamMaps,
            waterBlockColumnHeightCache, singleStreamBankHeightCache, riverInfluence,
            erosionEnabled, erosionValleyAltitude, erosionPeakAltitude, terrainSampler, worldSeed, erosionSlopeCache,
            tpCoast);
        
        // Several streams can ask for water in the same block column; the dominant stream per column decides the water surface.
        var streamWaterInAChunkYPositionWithBlockId = ProcessStreamWaterPlacement(context, blockColumnsNeedingWater, streamBankBlockTracker, riverInfluence);
        
        // NOW add the water.
        // Updates rainHeightMap (used by e.g. trees) with placed water positions
        SetBlocksToChunks(chunks, context, streamWaterInAChunkYPositionWithBlockId, terrainHeightMap, rainHeightMap, mapsizeY, streamColumnWork, riverInfluence);

        // Hand the per-chunk stream column work off to the global registry so the cross-chunk
        // water-flow pass can look it up by chunk coordinate.
        WatershedsMod.Instance?.watershedGeneration?.StreamColumnHandoff?.Publish(chunkX, chunkZ, streamColumnWork);

        // Store watershed flow data in chunk modata for the microclimate endpoint
        StoreWatershedFlowInChunkModdata(chunks[0], watershedChunk);

        // Store groundwater saturation data for surface sub-block noise
        StoreGroundwaterDataInChunkModdata(chunks[0], watershedChunk, rainHeightMap, chunkCoordinate);
    }

    /// <summary>
    /// Ensures watershed data of each scale is generated to its ceiling for this chunk and reports
    /// whether any scale lists streams touching it. streamColumnWork exists whenever the small
    /// watershed chunk exists, while streamBankBlockTracker is only set when that small chunk has
    /// its own stream list. The massive scale is consulted only when massive streams are enabled.
    /// </summary>
    private static (
        ConcurrentQueue<BlockColumnWaterInfo>,
        StreamColumnWork,
        StreamBankBlockTracker,
        bool,
        SmallWatershedChunk,
        LargeWatershedChunk,
        MassiveWatershedChunk) SetupStreamInfluence(SmallChunkMapCoordinate chunkCoordinate)
    {
        var blockColumnsNeedingWater = new ConcurrentQueue<BlockColumnWaterInfo>();
        StreamColumnWork streamColumnWork = null;
        StreamBankBlockTracker streamBankBlockTracker = null;
        var isChunkInfluencedByAStream = false;
        MassiveWatershedChunk? massiveWatershedChunk = null;

        if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
        {
            var massive = chunkCoordinate.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
            // The massive coordinate is reached through the large coordinate, so small, large and
            // massive chunks nest.
            massiveWatershedChunk = WatershedGeneration.EnsureMassiveChunkToCeiling(massive.X, massive.Z);
            if (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk.Value is not null)
            {
                isChunkInfluencedByAStream = true;
            }
        }

        // Ensure calls can generate missing watershed data, unlike the TryFind calls used for
        // sampling in GetPostStreamBlockColumnHeight.
        var watershedChunk = WatershedGeneration.EnsureSmallChunkToCeiling(chunkCoordinate.X, chunkCoordinate.Z);
        if (watershedChunk is not null)
        {
            streamColumnWork = new StreamColumnWork();
            if (watershedChunk.StreamsInfluencingThisChunk.Value is not null)
            {
                isChunkInfluencedByAStream = true;
                streamBankBlockTracker = streamColumnWork.BankBlocks;
            }
        }

        var largeChunkCoordinate = chunkCoordinate.ToLargeChunkCoordinate();
        var largeWatershedChunk = WatershedGeneration.EnsureLargeChunkToCeiling(
            largeChunkCoordinate.X, largeChunkCoordinate.Z);

        if (largeWatershedChunk?.LargeStreamsInfluencingThisChunk.Value is not null)
        {
            isChunkInfluencedByAStream = true;
        }

        return (
            blockColumnsNeedingWater,
            streamColumnWork,
            streamBankBlockTracker,
            isChunkInfluencedByAStream,
            watershedChunk,
            largeWatershedChunk,
            massiveWatershedChunk);
    }

    /// <summary>
    /// Blocks once per influencing drain on the async cache before the parallel loop, so columns do
    /// not each wait on the same lookups. Each scale yields null when its chunk or stream list is
    /// null.
    /// </summary>
    private static (
        Dictionary<(int, int), SmallStreamMap>,
        Dictionary<(int, int), LargeStreamMap>,
        Dictionary<(int, int), MassiveStreamMap>) PreResolveStreamMaps(
        SmallWatershedChunk? watershedChunk,
        LargeWatershedChunk? largeWatershedChunk,
        MassiveWatershedChunk? massiveWatershedChunk)
    {
        var resolvedSmallStreamMaps = ResolveInfluencingStreamMaps(
            watershedChunk?.StreamsInfluencingThisChunk.Value,
            drainKey => WatershedGeneration.chunkStorage.GetCachedStreamMapAsync(drainKey).Result);

        var resolvedLargeStreamMaps = ResolveInfluencingStreamMaps(
            largeWatershedChunk?.LargeStreamsInfluencingThisChunk.Value,
            drainKey => WatershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync(drainKey).Result);

        var resolvedMassiveStreamMaps = ResolveInfluencingStreamMaps(
            massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk.Value,
            drainKey => WatershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync(drainKey).Result);

        return (resolvedSmallStreamMaps, resolvedLargeStreamMaps, resolvedMassiveStreamMaps);
    }

    /// <summary>
    /// Returns null rather than an empty dictionary when there is no stream list;
    /// ResolveStreamMapForColumn reads null as "look it up in the cache" and a non-null dictionary
    /// as final. Drains whose map is missing are left out, and a drain listed twice keeps one
    /// entry.
    /// </summary>
    private static Dictionary<(int, int), TStreamMap>? ResolveInfluencingStreamMaps<
        TCoordinate,
        TStreamMap>(
        IEnumerable<TCoordinate>? influencingStreamDrainCoordinates,
        Func<(int, int), TStreamMap> getCachedStreamMap)
        where TCoordinate : IChunkCoordinate
        where TStreamMap : class
    {
        if (influencingStreamDrainCoordinates is null)
        {
            return null;
        }

        var resolvedStreamMaps = new Dictionary<(int, int), TStreamMap>();
        foreach (var influencingStreamDrainCoordinate in influencingStreamDrainCoordinates)
        {
            var drainKey = (influencingStreamDrainCoordinate.X, influencingStreamDrainCoordinate.Z);
            var streamMap = getCachedStreamMap(drainKey);
            if (streamMap is not null)
            {
                resolvedStreamMaps[drainKey] = streamMap;
            }
        }

        return resolvedStreamMaps;
    }

    /// <summary>
    /// Fills columnResults for all 1024 columns in parallel, combining stream influence, erosion
    /// and river attenuation for each column before classifying its blocks.
    /// </summary>
    private void GenerateTerrainColumns(
        TerrainGenerationLib.TerrainGenerationContext context,
        int mapsizeY, int taperThreshold, double geoUpheavalAmplitude,
        ConcurrentQueue<BlockColumnWaterInfo> blockColumnsNeedingWater,
        bool isChunkInfluencedByAStream,
        SmallWatershedChunk? watershedChunk,
        LargeWatershedChunk? largeWatershedChunk,
        MassiveWatershedChunk? massiveWatershedChunk,
        Dictionary<(int, int), SmallStreamMap>? resolvedSmallStreamMaps,
        Dictionary<(int, int), LargeStreamMap>? resolvedLargeStreamMaps,
        Dictionary<(int, int), MassiveStreamMap>? resolvedMassiveStreamMaps,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache,
        RiverColumnInfluence[] riverInfluence,
        bool erosionEnabled,
        float erosionValleyAltitude,
        float erosionPeakAltitude,
        GenTerraSampler terrainSampler,
        int worldSeed,
        ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>? erosionSlopeCache,
        Patches.TpCoastCorners tpCoastCorners)
    {
        // Compute the base distortion for all columns of the chunk in one batch.
        var baseDistortionTile = ComputeChunkBaseDistortionTile(context);

        // Each iteration writes only its own columnResults slot and the concurrent queue and
        // dictionaries, so iterations need no ordering among themselves.
        Parallel.For(0, 32 * 32, new ParallelOptions { MaxDegreeOfParallelism = maxThreads },
            chunkIndex2d =>
            {
                // Index to in-chunk position: 37 becomes x 5, z 1.
                var blockColumnInChunkCoordinate = new MapCoordinate(chunkIndex2d % 32, chunkIndex2d / 32);
                var blockColumnWorldCoordinate = TerrainGenerationLib.CalculateWorldCoordinates(context.CurrentChunkCoordinate, new MapCoordinate(blockColumnInChunkCoordinate.X, blockColumnInChunkCoordinate.Z));
                var (worldX, worldZ) = blockColumnWorldCoordinate;
                
                var columnCoordinate = new WorldMapCoordinate(worldX, worldZ);
                
                // Uses the pre-resolved maps; of the returned tuple only the first, second and
                // last elements are passed on below.
                var (streamInfluence, bedAlpha, heightDisplacementFromStream, streamKmAtNearestCurvePoint, totalHeightDisplacement, streamChannelDepth, totalRepulsion) =
                    TerrainGenerationLib.CalculateStreamInfluenceForCoordinate(columnCoordinate, isChunkInfluencedByAStream, watershedChunk, WatershedGeneration, largeWatershedChunk, StreamRoughnessOctaves, NumberOfOctaves, resolvedSmallStreamMaps, resolvedLargeStreamMaps, massiveWatershedChunk, resolvedMassiveStreamMaps);

                // Queue water placement for columns on a stream bank.
                HandleWaterPlacementForColumn(columnCoordinate, blockColumnInChunkCoordinate, isChunkInfluencedByAStream,
                    watershedChunk, largeWatershedChunk, massiveWatershedChunk,
                    resolvedSmallStreamMaps, resolvedLargeStreamMaps, resolvedMassiveStreamMaps,
                    blockColumnsNeedingWater, blockColumnHeightCache, singleStreamBankHeightCache);

                // Erosion carve, weighted by the erodable landforms at this column and folded
                // into the terrain noise below.
                float erosionDisplacement = 0f;
                // Position in the region landform map: chunk start plus the column offset times
                // pixel size and block delta. The same position is the landform lookup for the
                // threshold sampler.
                var sampleRegionPixelX = context.RegionMapChunkStartCoordinate.X +
                    (blockColumnInChunkCoordinate.X * context.ChunkPixelSize * context.ChunkBlockDelta);
                var sampleRegionPixelZ = context.RegionMapChunkStartCoordinate.Z +
                    (blockColumnInChunkCoordinate.Z * context.ChunkPixelSize * context.ChunkBlockDelta);
                // Zero weight when erosion is off, which also skips the slope sampling below.
                var erodableWeight = erosionEnabled
                    ? TerrainGenerationLib.SumErodableLandformWeightsAt(context.LandLerpMap, sampleRegionPixelX, sampleRegionPixelZ)
                    : 0f;

                // Without a terrain sampler no slope can be computed, so the carve stays zero.
                if (erodableWeight > 0f && terrainSampler != null)
                {
                    erosionDisplacement = CalculateWeightedErosionDisplacement(
                        worldX,
                        worldZ,
                        erodableWeight,
                        terrainSampler,
                        worldSeed,
                        erosionValleyAltitude,
                        erosionPeakAltitude,
                        erosionSlopeCache);
                }

                // River carve attenuation: erosion fades out towards the river channel.
                float columnRiverLerp = riverInfluence?[chunkIndex2d].RiverLerp ?? 1f;
                // A lerp of 1 leaves the carve unchanged; at 0.25 a displacement of -4 becomes -1.
                erosionDisplacement *= columnRiverLerp;

                GenerateWorldGenTerrainForColumn(chunkIndex2d, blockColumnInChunkCoordinate, columnCoordinate,
                    context, sampleRegionPixelX, sampleRegionPixelZ, streamInfluence, bedAlpha,
                    erosionDisplacement, totalRepulsion, mapsizeY, taperThreshold, geoUpheavalAmplitude,
                    columnRiverLerp, tpCoastCorners, baseDistortionTile[chunkIndex2d]);
            });
    }

    /// <summary>
    /// Collects the world coordinates of all columns and computes their base distortion in one
    /// batch call. Both arrays are thread-static scratch owned by the calling thread and
    /// overwritten by the next chunk it generates.
    /// </summary>
    private TerrainGenerationLib.VectorXZ[] ComputeChunkBaseDistortionTile(TerrainGenerationLib.TerrainGenerationContext context)
    {
        var coordinates = tileCoordinatesScratch
            ?? (tileCoordinatesScratch = new WorldMapCoordinate[32 * 32]);
        var distortions = tileDistortionsScratch
            ?? (tileDistortionsScratch = new TerrainGenerationLib.VectorXZ[32 * 32]);

        for (var chunkIndex2d = 0; chunkIndex2d < coordinates.Length; chunkIndex2d++)
        {
            var blockColumnInChunkCoordinate = new MapCoordinate(chunkIndex2d % 32, chunkIndex2d / 32);
            var blockColumnWorldCoordinate = TerrainGenerationLib.CalculateWorldCoordinates(context.CurrentChunkCoordinate, new MapCoordinate(blockColumnInChunkCoordinate.X, blockColumnInChunkCoordinate.Z));
            var (worldX, worldZ) = blockColumnWorldCoordinate;
            coordinates[chunkIndex2d] = new WorldMapCoordinate(worldX, worldZ);
        }

        // Fills distortions in the same index order as coordinates, so the tile lines up with
        // chunkIndex2d.
        TerrainGenerationLib.ComputeBaseDistortionBatch(coordinates, Distort2dx, Distort2dz, distortions);

        return distortions;
    }

    /// <summary>
    /// Queues water work for a column from each stream that has it on its bank: massive streams
    /// first, then small, then large. A column can be queued once per stream;
    /// ProcessStreamWaterPlacement later picks one surface per column.
    /// </summary>
    private void HandleWaterPlacementForColumn(
        WorldMapCoordinate worldCoordinate,
        MapCoordinate blockColumnInChunkCoordinate,
        bool isChunkInfluencedByAStream,
        SmallWatershedChunk? watershedChunk,
        LargeWatershedChunk? largeWatershedChunk,
        MassiveWatershedChunk? massiveWatershedChunk,
        Dictionary<(int, int), SmallStreamMap>? resolvedSmallStreamMaps,
        Dictionary<(int, int), LargeStreamMap>? resolvedLargeStreamMaps,
        Dictionary<(int, int), MassiveStreamMap>? resolvedMassiveStreamMaps,
        ConcurrentQueue<BlockColumnWaterInfo> blockColumnsNeedingWater,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
    {
        // Chunks without any stream skip all map lookups.
        if (!isChunkInfluencedByAStream) return;

        HandleMassiveWaterPlacementForColumn(
            worldCoordinate,
            blockColumnInChunkCoordinate,
            massiveWatershedChunk,
            resolvedMassiveStreamMaps,
            blockColumnsNeedingWater,
            blockColumnHeightCache,
            singleStreamBankHeightCache);

        // With no small stream list the loop is skipped and the large streams below still run.
        foreach (var streamDrainCoordinate in watershedChunk?.StreamsInfluencingThisChunk.Value ?? Enumerable.Empty<SmallChunkMapCoordinate>())
        {
            var streamSystem = WatershedGeneration.chunkStorage
                .GetDrainChunksStream((streamDrainCoordinate.X, streamDrainCoordinate.Z));
            // Streams whose validation overrode them are not given water.
            if (StreamWasOverriddenDuringValidation(streamSystem))
            {
                continue;
            }

            var (drainX, drainZ) = streamDrainCoordinate;
            var drainKey = (drainX, drainZ);
            // Falls back to a blocking cache lookup only when nothing was pre-resolved for this
            // scale.
            var streamMap = ResolveStreamMapForColumn(
                resolvedSmallStreamMaps, drainKey,
                drainKey => WatershedGeneration.chunkStorage.GetCachedStreamMapAsync(drainKey).Result);

            if (streamMap is null)
            {
                continue;
            }

            QueueWaterPlacementIfColumnIsOnStreamBank(streamMap, worldCoordinate, blockColumnInChunkCoordinate, blockColumnsNeedingWater, blockColumnHeightCache, singleStreamBankHeightCache);
        }
        
        if (largeWatershedChunk?.LargeStreamsInfluencingThisChunk.Value != null)
        {
            foreach (var largeStreamDrainCoordinate in largeWatershedChunk.LargeStreamsInfluencingThisChunk.Value)
            {
                var streamSystem = WatershedGeneration.chunkStorage.GetLargeStreamSystem(largeStreamDrainCoordinate);
                if (StreamWasOverriddenDuringValidation(streamSystem))
                {
                    continue;
                }

                var (drainX, drainZ) = largeStreamDrainCoordinate;
                var drainKey = (drainX, drainZ);
                var streamMap = ResolveStreamMapForColumn(
                    resolvedLargeStreamMaps, drainKey,
                    drainKey => WatershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync(drainKey).Result);

                if (streamMap is null)
                {
                    continue;
                }

                QueueWaterPlacementIfColumnIsOnStreamBank(
                    streamMap,
                    worldCoordinate,
                    blockColumnInChunkCoordinate,
                    blockColumnsNeedingWater,
                    blockColumnHeightCache,
                    singleStreamBankHeightCache);
            }
        }
    }

    /// <summary>
    /// Massive-scale counterpart of the small and large loops in HandleWaterPlacementForColumn,
    /// using the massive stream system and map lookups.
    /// </summary>
    private void HandleMassiveWaterPlacementForColumn(
        WorldMapCoordinate worldCoordinate,
        MapCoordinate blockColumnInChunkCoordinate,
        MassiveWatershedChunk? massiveWatershedChunk,
        Dictionary<(int, int), MassiveStreamMap>? resolvedMassiveStreamMaps,
        ConcurrentQueue<BlockColumnWaterInfo> blockColumnsNeedingWater,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
    {
        if (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk.Value == null)
        {
            return;
        }

        foreach (var massiveStreamDrainCoordinate in massiveWatershedChunk.MassiveStreamsInfluencingThisChunk.Value)
        {
            var streamSystem = WatershedGeneration.chunkStorage.GetMassiveStreamSystem(massiveStreamDrainCoordinate);
            if (StreamWasOverriddenDuringValidation(streamSystem))
            {
                continue;
            }

            var (drainX, drainZ) = massiveStreamDrainCoordinate;
            var drainKey = (drainX, drainZ);
            var streamMap = ResolveStreamMapForColumn(
                resolvedMassiveStreamMaps,
                drainKey,
                drainKey => WatershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync(drainKey).Result);

            if (streamMap is null)
            {
                continue;
            }

            QueueWaterPlacementIfColumnIsOnStreamBank(
                streamMap,
                worldCoordinate,
                blockColumnInChunkCoordinate,
                blockColumnsNeedingWater,
                blockColumnHeightCache,
                singleStreamBankHeightCache);
        }
    }

    /// <summary>
    /// True only for an existing stream system whose validation status is not Valid; a missing
    /// system is not treated as overridden.
    /// </summary>
    private static bool StreamWasOverriddenDuringValidation<TCoordinate>(StreamSystem<TCoordinate> streamSystem)
        where TCoordinate : struct, IChunkCoordinate
    {
        return streamSystem is not null
               && streamSystem.Validation.Status != StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.Valid;
    }

    /// <summary>
    /// Null dictionary means ask the cache; a dictionary without the key means the map was not
    /// found during pre-resolution and yields null.
    /// </summary>
    private static TStreamMap? ResolveStreamMapForColumn<TStreamMap>(
        Dictionary<(int, int), TStreamMap>? preResolvedStreamMaps,
        (int, int) drainKey,
        Func<(int, int), TStreamMap> getCachedStreamMap)
        where TStreamMap : class
    {
        return preResolvedStreamMaps is null
            ? getCachedStreamMap(drainKey)
            : preResolvedStreamMaps.TryGetValue(drainKey, out var streamMap)
                ? streamMap
                : null;
    }

    /// <summary>
    /// Turns one stream's sample at this column into a queued BlockColumnWaterInfo when the column
    /// lies on that stream's bank. The center height uses all streams, the left and right bank
    /// heights use this stream system alone, and the all-streams bank heights are only sampled at a
    /// tributary mouth.
    /// </summary>
    private void QueueWaterPlacementIfColumnIsOnStreamBank<TCoordinate>(
        StreamMap<TCoordinate> streamMap,
        WorldMapCoordinate worldCoordinate,
        MapCoordinate blockColumnInChunkCoordinate,
        ConcurrentQueue<BlockColumnWaterInfo> blockColumnsNeedingWater,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
        where TCoordinate : IChunkCoordinate
    {
        var pixelCoordinate = streamMap.coordinateTransformer.WorldToPixelCoordinate(worldCoordinate);
        // No pixel coordinate means the column lies outside this stream map.
        if (!pixelCoordinate.HasValue)
        {
            return;
        }

        var sampleWithStream = streamMap.SampleAtPoint(pixelCoordinate.Value);
        // A bank alpha of zero or less means the column is outside the stream's banks, so it needs
        // no water.
        if (sampleWithStream.bankAlpha <= 0f)
        {
            return;
        }

        var blockColumnWaterInfo = new BlockColumnWaterInfo
        {
            BlockColumnInChunkCoordinate = blockColumnInChunkCoordinate,
            WorldCoordinate = worldCoordinate,
            StreamSample = sampleWithStream,
            BlockColumnCenterHeight = GetCachedBlockColumnHeight(worldCoordinate, blockColumnHeightCache),
            UpstreamBankCeiling = GetUpstreamBankCeiling(
                streamMap,
                sampleWithStream,
                blockColumnHeightCache,
                singleStreamBankHeightCache),
            NearestLeftBankHeight = GetBankPointHeight(
                sampleWithStream.nearestLeftBankPoint,
                streamMap,
                blockColumnHeightCache,
                singleStreamBankHeightCache),
            NearestRightBankHeight = GetBankPointHeight(
                sampleWithStream.nearestRightBankPoint,
                streamMap,
                blockColumnHeightCache,
                singleStreamBankHeightCache),
            // Cross-stream (all-streams variant): raw nearest-point height. The water height
            // calculation sinks the bank toward this at a tributary mouth (streamMouthFade > 0).
            NearestLeftBankHeightAllStreams = sampleWithStream.streamMouthFade > 0
                && sampleWithStream.nearestLeftBankPoint.HasValue
                ? GetCachedBlockColumnHeight(sampleWithStream.nearestLeftBankPoint.Value, blockColumnHeightCache)
                : null,
            NearestRightBankHeightAllStreams = sampleWithStream.streamMouthFade > 0
                && sampleWithStream.nearestRightBankPoint.HasValue
                ? GetCachedBlockColumnHeight(sampleWithStream.nearestRightBankPoint.Value, blockColumnHeightCache)
                : null,
        };

        // Several threads enqueue at once; the queue's order depends on scheduling.
        blockColumnsNeedingWater.Enqueue(blockColumnWaterInfo);
    }

    /// <summary>
    /// Null bank point gives null height; otherwise the single-stream height of that point.
    /// </summary>
    private int? GetBankPointHeight<TCoordinate>(
        WorldMapCoordinate? bankPoint,
        StreamMap<TCoordinate> streamMap,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
        where TCoordinate : IChunkCoordinate
    {
        return bankPoint is null
            ? null
            : GetCachedBankHeightForStream(
                bankPoint.Value,
                streamMap,
                blockColumnHeightCache,
                singleStreamBankHeightCache);
    }

    /// <summary>
    /// Three-level lookup: per-chunk dictionary, then the bounded shared cache, then computing the
    /// height for this stream system alone. Results are written back to both caches. Keying on the
    /// main stream's drain makes every branch of one system share entries.
    /// </summary>
    private int GetCachedBankHeightForStream<TCoordinate>(
        WorldMapCoordinate coordinate,
        StreamMap<TCoordinate> streamMap,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
        where TCoordinate : IChunkCoordinate
    {
        var mainStream = streamMap.MainStreamOfStreamSystem;
        var drainCoordinate = mainStream.MainStreamDrainChunkCoordinate;
        var singleStreamKey = new SingleStreamHeightKey(
            drainCoordinate.Scale,
            drainCoordinate.X,
            drainCoordinate.Z,
            coordinate);

        if (singleStreamBankHeightCache.TryGetValue(singleStreamKey, out var cachedSingleStreamHeight))
        {
            return cachedSingleStreamHeight;
        }

        if (singleStreamHeightCache.TryGetValue(singleStreamKey, out var cachedSingleStreamHeightShared))
        {
            singleStreamBankHeightCache[singleStreamKey] = cachedSingleStreamHeightShared;
            return cachedSingleStreamHeightShared;
        }

        var blockColumnHeight = GetSingleStreamBlockColumnHeight(coordinate, streamMap);
        singleStreamHeightCache.Set(singleStreamKey, blockColumnHeight);
        singleStreamBankHeightCache[singleStreamKey] = blockColumnHeight;
        return blockColumnHeight;
    }

    /// <summary>
    /// Stored by value in columnResults. Copying an element into a local still shares its BitArray,
    /// so solidity writes land in the array, but WaterBlockID must be assigned through the array
    /// element, as GenerateWorldGenTerrainForColumn does.
    /// </summary>
    private struct ColumnResult
    {
        public BitArray ColumnBlockSolidities;  // Y axis encodes solid/air state
        public int WaterBlockID;                 // salt or fresh water block used for this column
    }

    // Upstream bank height ceiling: for each curve index, the lowest bank-point height of the
    // sampled stream from the downstream end up through that index (inclusive). Bank points are
    // sampled every few curve points, as configured per stream type.
    //
    // Cached per sampled stream as a per-curve-index array, built once on first access under
    // UpstreamBankHeightCeilingLock.
    private int[]? BuildUpstreamBankHeightCeiling<TCoordinate>(
        StreamMap<TCoordinate> streamMap,
        StreamMapBase<TCoordinate> sampledStream,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
        where TCoordinate : IChunkCoordinate
    {
        // One ceiling value per curve point, filled from the last index downward.
        var curvePointCount = sampledStream.CurvePoints.Length;
        var upstreamBankHeightCeiling = new int[curvePointCount];

        var sampleIntervalBlocks = WatershedsConfigAccess.UPSTREAM_BANK_HEIGHT_SAMPLE_INTERVAL_BLOCKS(sampledStream.StreamType);
        var curvePointSpacing = WatershedsConfigAccess.CURVE_POINT_SPACING;
        // Curve points between samples, at least 1. A 12-block interval with 4-block spacing gives
        // 3; a 2-block interval rounds 0.5 to even, which is 0, and becomes 1.
        var sampleStride = Math.Max(1, (int)MathF.Round(sampleIntervalBlocks / curvePointSpacing));

        var lastIndex = curvePointCount - 1;
        var lowestBankHeight = int.MaxValue;
        // Running minimum toward index 0. With 7 points and stride 3, indices 6, 3 and 0 are
        // sampled; if their lowest banks are 80, 78 and 90, the array is 78, 78, 78, 78, 80, 80,
        // 80. Indices before any bank point was found keep int.MaxValue.
        for (var i = lastIndex; i >= 0; i--)
        {
            if ((lastIndex - i) % sampleStride == 0)
            {
                var (leftBankPoint, rightBankPoint) = streamMap.GetBankPointsForCurveIndex(i, sampledStream);
                if (leftBankPoint.HasValue)
                {
                    var leftHeight = GetCachedBankHeightForStream(
                        leftBankPoint.Value, streamMap, blockColumnHeightCache, singleStreamBankHeightCache);
                    if (leftHeight < lowestBankHeight)
                    {
                        lowestBankHeight = leftHeight;
                    }
                }

                if (rightBankPoint.HasValue)
                {
                    var rightHeight = GetCachedBankHeightForStream(
                        rightBankPoint.Value, streamMap, blockColumnHeightCache, singleStreamBankHeightCache);
                    if (rightHeight < lowestBankHeight)
                    {
                        lowestBankHeight = rightHeight;
                    }
                }
            }

            upstreamBankHeightCeiling[i] = lowestBankHeight;
        }

        return upstreamBankHeightCeiling;
    }
    
    /// <summary>
    /// Builds the stream's ceiling array on first use with a double-checked lock, so only one
    /// thread runs the costly bank sampling per stream, then reads the entry at the column's
    /// nearest curve point. Null means no curve points, an index out of range, or no bank sampled
    /// at or beyond that index.
    /// </summary>
    private int? GetUpstreamBankCeiling<TCoordinate>(
        StreamMap<TCoordinate> streamMap,
        StreamMapSampleWithStream<TCoordinate> sampleWithStream,
        ConcurrentDictionary<WorldMapCoordinate, int> blockColumnHeightCache,
        ConcurrentDictionary<SingleStreamHeightKey, int> singleStreamBankHeightCache)
        where TCoordinate : IChunkCoordinate
    {
        var sampledStream = sampleWithStream.SampledStream;
        if (sampledStream?.CurvePoints is null || sampledStream.CurvePoints.Length == 0)
        {
            return null;
        }

        var ceiling = sampledStream.UpstreamBankHeightCeiling;
        if (ceiling is null)
        {
            // The lock object lives on the sampled stream, so different streams can build their
            // arrays concurrently.
            lock (sampledStream.UpstreamBankHeightCeilingLock)
            {
                ceiling = sampledStream.UpstreamBankHeightCeiling;
                if (ceiling is null)
                {
                    ceiling = BuildUpstreamBankHeightCeiling(
                        streamMap,
                        sampledStream,
                        blockColumnHeightCache,
                        singleStreamBankHeightCache);
                    sampledStream.UpstreamBankHeightCeiling = ceiling;
                }
            }
        }

        var idx = sampleWithStream.nearestCurvePointIndex;
        if (idx < 0 || idx >= ceiling.Length)
        {
            return null;
        }

        var sentinel = ceiling[idx];
        return sentinel == int.MaxValue ? (int?)null : sentinel;
    }

    /// <summary>
    /// Classifies every Y of one column as solid or air into its BitArray and picks the column's
    /// salt or fresh water block. It takes a fast path limited to the noise bracket when the
    /// thresholds allow it, and otherwise scans Y upward from 1.
    /// </summary>
    private void GenerateWorldGenTerrainForColumn(
        int chunkIndex2d,
        MapCoordinate blockColumnInChunkCoordinate,
        WorldMapCoordinate worldCoordinate,
        TerrainGenerationLib.TerrainGenerationContext context,
        float landformLookupX, float landformLookupZ,
        float streamInfluence, float heightDisplacementFromStream, float heightDisplacementFromErosion, float canyonNoiseReduction,
        int mapsizeY, int taperThreshold, double geoUpheavalAmplitude, float riverLerp,
        Patches.TpCoastCorners tpCoastCorners,
        TerrainGenerationLib.VectorXZ baseDistortion)
    {
        // BitArray reference from the shared buffer; writing through it updates columnResults
        // directly.
        var columnBlockSolidities = columnResults[chunkIndex2d].ColumnBlockSolidities;

        var (_, _, geoUp, oceanMapDistortion, columnNoise, alkaDisplacement)
            = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
                blockColumnInChunkCoordinate, worldCoordinate, context, this,
                streamInfluence, heightDisplacementFromStream, heightDisplacementFromErosion, baseDistortion);

        // Assigned through the array element because ColumnResult is a struct.
        columnResults[chunkIndex2d].WaterBlockID = SelectSaltOrFreshWaterBlockId(
            blockColumnInChunkCoordinate,
            worldCoordinate,
            oceanMapDistortion,
            tpCoastCorners);

        var extractedTerrainYThresholds = RiversCompatibility.RiverTerrainYThresholds;

        // is in the river terrain zone when under 1
        var isInRiverTerrainZone = riverLerp < 1 && extractedTerrainYThresholds != null;

        // Upheaval is only reduced inside the river terrain zone.
        var upheavalForThisColumn = geoUp;

        if (isInRiverTerrainZone)
        {
            // The reduction takes the sum of all height displacements for the column.
            upheavalForThisColumn = TerrainGenerationLib.ReduceUpheavalInRiverValleys(upheavalForThisColumn, riverLerp, oceanMapDistortion + alkaDisplacement + heightDisplacementFromStream + heightDisplacementFromErosion);
        }

        // Highest Y the column classification may make solid.
        var maxTerrainPosY = TerrainGenerationLib.MaxTerrainPosY(mapsizeY);

        // The BitArray still holds the previous chunk's column, so it must be cleared first.
        columnBlockSolidities.SetAll(false);

        // Single landform-weights lookup for this column, reused by the threshold sampler below.
        var numWeightEntries = TerrainGenerationLib.GetColumnLandformWeights(
            context.LandLerpMap, landformLookupX, landformLookupZ,
            landforms.LandFormsByIndex.Length,
            out var colWeightIndexes, out var colWeightValues);

        // Column-scoped solid/air threshold sampler: the weights are blended once and every Y
        // is classified against the blended row.
        var thresholdSampler = new TerrainGenerationLib.ColumnThresholdSampler(
            landforms,
            colWeightIndexes, colWeightValues, numWeightEntries,
            upheavalForThisColumn, mapsizeY, taperThreshold, geoUpheavalAmplitude,
            isInRiverTerrainZone, riverLerp, extractedTerrainYThresholds,
            alkaDisplacement, streamInfluence);

        // Fast path: without stream influence and with monotone thresholds, everything up to the
        // lower bracket is solid and only the bracket window needs per-Y noise evaluation.
        var wedgePathProvenValid =
            streamInfluence <= 0f &&
            TerrainGenerationLib.AreColumnThresholdsMonotone(
                landforms, colWeightIndexes, numWeightEntries,
                isInRiverTerrainZone, extractedTerrainYThresholds, mapsizeY);
        // Y 0 is never marked here; SetBlocksToChunks fills that layer with mantle regardless.
        if (wedgePathProvenValid)
        {
            // Bracket from the noise bounds: everything up to solidTopY is solid for any noise
            // value, and nothing at or above scanEndY can be.
            var (solidTopY, scanEndY) = TerrainGenerationLib.FindColumnThresholdBrackets(
                in thresholdSampler, columnNoise.BoundMin, columnNoise.BoundMax, maxTerrainPosY);

            for (var posY = 1; posY <= solidTopY; posY++)
            {
                columnBlockSolidities[posY] = true;
            }

            for (var posY = solidTopY + 1; posY < scanEndY; posY++)
            {
                var terrainThreshold = thresholdSampler.ThresholdAt(posY);
                var noiseSign = TerrainGenerationLib.FindNoiseSignAtHeight(
                    columnNoise, posY, terrainThreshold, streamInfluence, canyonNoiseReduction);
                if (noiseSign > 0) columnBlockSolidities[posY] = true;
            }

            return;
        }

        // Slow path for stream-influenced or non-monotone columns: every Y is tested until the
        // noise sign reports negative infinity, after which the rest of the column stays air.
        for (var posY = 1; posY <= maxTerrainPosY; posY++)
        {
            var terrainThreshold = thresholdSampler.ThresholdAt(posY);
            var noiseSign = TerrainGenerationLib.FindNoiseSignAtHeight(
                columnNoise, posY, terrainThreshold, streamInfluence, canyonNoiseReduction);
            if (double.IsNegativeInfinity(noiseSign))
            {
                break;
            }

            if (noiseSign > 0) columnBlockSolidities[posY] = true;
        }
    }

    /// <summary>
    /// With coast corners available, the four values are bilerped at the column's chunk fraction
    /// and rounded, and 1 or more means salt. Corners 0 and 2 across X give 1 at x 16, which is
    /// salt, and 0.5 at x 8, which rounds to even 0 and is fresh. Otherwise the ocean distortion is
    /// compared with a per-position oceanicity threshold.
    /// </summary>
    private int SelectSaltOrFreshWaterBlockId(
        MapCoordinate blockColumnInChunkCoordinate,
        WorldMapCoordinate worldCoordinate,
        float oceanDistortion,
        Patches.TpCoastCorners tpCoastCorners)
    {
        if (tpCoastCorners.Available)
        {
            const float blockColumnCoordScale = 1.0f / 32.0f;
            var coastValue = GameMath.BiLerp(
                (float)tpCoastCorners.UpLeft, (float)tpCoastCorners.UpRight,
                (float)tpCoastCorners.BotLeft, (float)tpCoastCorners.BotRight,
                blockColumnInChunkCoordinate.X * blockColumnCoordScale, blockColumnInChunkCoordinate.Z * blockColumnCoordScale);

            return Math.Round((double)coastValue) >= 1 ? gcfg.saltWaterBlockId : gcfg.waterBlockId;
        }

        var oceanicityThreshold = TerraPretyThreadSafeState.GetOceanicityComparisonThreshold(
            worldCoordinate.X, worldCoordinate.Z, oceanDistortion);
        return oceanDistortion > oceanicityThreshold ? gcfg.saltWaterBlockId : gcfg.waterBlockId;
    }

    /// <summary>
    /// Drains the queue, fixes one water surface per column, then handles every queued entry. Each
    /// entry may add bank blocks and, if its bed alpha is high enough, water from its top Y down to
    /// its bottom Y. Placements are grouped by chunk Y slice for SetBlocksToChunks.
    /// </summary>
    private Dictionary<int, List<(BlockPos, int, StreamMapSample)>> ProcessStreamWaterPlacement(
        TerrainGenerationLib.TerrainGenerationContext context,
        ConcurrentQueue<BlockColumnWaterInfo> blockColumnsNeedingWater,
        StreamBankBlockTracker streamBankBlockTracker,
        RiverColumnInfluence[] riverInfluence = null)
    {
        var streamWaterByChunkY = new Dictionary<int, List<(BlockPos, int, StreamMapSample)>>();

        var waterColumns = new List<BlockColumnWaterInfo>();
        while (blockColumnsNeedingWater.TryDequeue(out var queuedWaterInfo))
        {
            waterColumns.Add(queuedWaterInfo);
        }

        var waterSurfaceByColumn = BuildDominantWaterSurfaceByColumn(waterColumns);

        foreach (var waterInfo in waterColumns)
        {
            var streamType = waterInfo.StreamSample.streamType;
            // Below the bed placement threshold the entry adds neither water nor bank blocks.
            if (waterInfo.StreamSample.bedAlpha < WatershedsConfigAccess.STREAMBED_BLOCK_PLACEMENT_THRESHOLD(streamType))
            {
                continue;
            }

            // Between the two bed thresholds only bank blocks are tracked and no water is placed.
            var placeWater = waterInfo.StreamSample.bedAlpha >= WatershedsConfigAccess.STREAMBED_WATER_PLACEMENT_THRESHOLD(streamType);
            // The bottom depends on this entry's stream type, while the surface is shared per
            // column.
            var waterBottomY = waterInfo.BlockColumnCenterHeight - WatershedsConfigAccess.WATER_BELOW_STREAM_BED(streamType);
            var blockX = waterInfo.BlockColumnInChunkCoordinate.X;
            var blockZ = waterInfo.BlockColumnInChunkCoordinate.Z;
            var columnIndex = Mapping.ChunkIndex2d(blockX, blockZ);
            var waterSurface = waterSurfaceByColumn[columnIndex];
            var hasTopmostWaterBlockBeenSet = false;

            // The search starts from the average bank height, or from the water surface when
            // neither bank height exists, clamped to the map.
            var searchStart = Math.Clamp(EstimateSurfaceSearchStart(in waterInfo, waterSurface), 0, MapSizeY - 1);

            var columnHasRiverCarving = false;
            RiverColumnInfluence columnRiverInfluence = default;
            if (riverInfluence != null)
            {
                columnRiverInfluence = riverInfluence[columnIndex];
                // A river distance of 0 or less marks a carved river column, so the surface search
                // treats carved blocks as air.
                columnHasRiverCarving = columnRiverInfluence.RiverDistance <= 0;
            }

            var columnResult = columnResults[columnIndex];
            var surfaceHeight = FindColumnSurfaceHeight(columnResult, searchStart, columnHasRiverCarving, columnRiverInfluence);

            var coreAreaThreshold = (float)WatershedsConfigAccess.PERCENT_OF_STREAM_BED_AS_CORE_AREA(streamType);
            var isCoreArea = waterInfo.StreamSample.bedAlpha > coreAreaThreshold;
            // The surface reaches the water when it was found and lies at or above the water
            // surface.
            var surfaceReachesWater = surfaceHeight >= 0 && waterSurface <= surfaceHeight;
            var coreAreaWaterAboveSurface = WatershedsConfigAccess.CORE_AREA_WATER_ABOVE_WATER_SURFACE();
            // Example: surface 120, terrain 125, core area with 2 blocks allowed above: top
            // becomes 126, then the cap cuts it to 122. Outside the core area the top stays 120.
            var waterTopCap = isCoreArea ? waterSurface + coreAreaWaterAboveSurface : waterSurface;

            var waterTopY = waterSurface;
            if (isCoreArea && surfaceReachesWater)
            {
                waterTopY = surfaceHeight + 1;
            }

            waterTopY = Math.Min(waterTopY, waterTopCap);
            // A top below sea level is raised to sea level minus 1: with sea level 110 a top of
            // 105 becomes 109.
            if (waterTopY < WatershedsMod.SeaLevel)
            {
                waterTopY = WatershedsMod.SeaLevel - 1;
            }

            if (surfaceHeight >= 0)
            {
                var soilBlocksAboveWater = WatershedsConfigAccess.STREAM_SOIL_BLOCKS_ABOVE_WATER_SURFACE();
                var bankTopY = Math.Min(surfaceHeight, waterTopY + soilBlocksAboveWater);
                // Bank blocks are only recorded where the terrain sits within the soil allowance
                // above the water surface.
                if (surfaceHeight - waterSurface <= soilBlocksAboveWater)
                {
                    streamBankBlockTracker?.AddStreamBankBlocksFromColumn(waterInfo, surfaceHeight, bankTopY);
                }
            }

            if (!placeWater)
            {
                continue;
            }

            // Walking down from the top lets DetermineWaterBlockType treat the first block as the
            // topmost one.
            for (var waterY = waterTopY; waterY >= waterBottomY; waterY--)
            {
                // E.g. Y 70 is slice 2, in-slice Y 6. A negative Y gives a negative remainder and
                // is skipped.
                var chunkY = waterY / 32;
                var yInChunk = waterY % 32;
                if (yInChunk < 0 || yInChunk >= 32)
                {
                    continue;
                }

                var waterBlockId = DetermineWaterBlockType(
                    columnResult.WaterBlockID, waterY, context.CurrentChunkCoordinate,
                    blockX, blockZ, context.ClimateMapCorners, ref hasTopmostWaterBlockBeenSet);
                var placement = (new BlockPos(blockX, yInChunk, blockZ), waterBlockId, waterInfo.StreamSample);

                if (streamWaterByChunkY.TryGetValue(chunkY, out var placements))
                {
                    placements.Add(placement);
                }
                else
                {
                    streamWaterByChunkY.TryAdd(chunkY, new List<(BlockPos, int, StreamMapSample)> { placement });
                }
            }
        }

        return streamWaterByChunkY;
    }

    /// <summary>
    /// Integer average of whichever bank heights exist: 101 and 104 give 102. With none, the
    /// fallback is returned.
    /// </summary>
    private static int EstimateSurfaceSearchStart(in BlockColumnWaterInfo waterInfo, int fallbackEstimate)
    {
        var heightSum = 0;
        var heightCount = 0;

        if (waterInfo.NearestLeftBankHeight.HasValue)
        {
            heightSum += waterInfo.NearestLeftBankHeight.Value;
            heightCount++;
        }

        if (waterInfo.NearestRightBankHeight.HasValue)
        {
            heightSum += waterInfo.NearestRightBankHeight.Value;
            heightCount++;
        }

        return heightCount <= 0 ? fallbackEstimate : heightSum / heightCount;
    }

    /// <summary>
    /// Finds the top solid Y near searchStart within MapSizeY / 4 blocks (64 on a 256-high map).
    /// From a solid start it climbs to the last solid Y, returning the start itself if the whole
    /// range is solid; from an air start it descends to the first solid Y. Returns -1 when nothing
    /// solid lies in range below.
    /// </summary>
    private int FindColumnSurfaceHeight(
        ColumnResult columnResult,
        int searchStart,
        bool columnHasRiverCarving,
        RiverColumnInfluence columnRiverInfluence)
    {
        var searchRange = MapSizeY / 4;
        var seaLevel = WatershedsMod.SeaLevel;

        // River-carved blocks count as air, matching what CarveRiverChannelsAndStoreRiverDistance
        // removes later.
        bool IsEffectivelySolid(int y)
        {
            if (!columnResult.ColumnBlockSolidities[y])
            {
                return false;
            }

            return !(columnHasRiverCarving
                     && RiversCompatibility.ShouldBeCarved(in columnRiverInfluence, y, seaLevel, MapSizeY));
        }

        if (IsEffectivelySolid(searchStart))
        {
            for (var y = searchStart + 1; y <= Math.Min(searchStart + searchRange, MapSizeY - 1); y++)
            {
                if (!IsEffectivelySolid(y))
                {
                    return y - 1;
                }
            }

            return searchStart;
        }

        for (var y = searchStart - 1; y >= Math.Max(searchStart - searchRange, 0); y--)
        {
            if (IsEffectivelySolid(y))
            {
                return y;
            }
        }

        return -1;
    }

    /// <summary>
    /// Picks per column the entry with the largest total height displacement and computes its water
    /// height. The test replaces the kept entry unless it is greater or equal, so on a tie the
    /// entry dequeued first stays.
    /// </summary>
    private Dictionary<int, int> BuildDominantWaterSurfaceByColumn(List<BlockColumnWaterInfo> waterColumns)
    {
        // Per column, the stream with the largest height displacement decides the water surface.
        var dominantWaterInfoByColumn = new Dictionary<int, BlockColumnWaterInfo>();
        foreach (var waterInfo in waterColumns)
        {
            var columnIndex = Mapping.ChunkIndex2d(waterInfo.BlockColumnInChunkCoordinate.X, waterInfo.BlockColumnInChunkCoordinate.Z);
            if (!dominantWaterInfoByColumn.TryGetValue(columnIndex, out var dominant)
                || !(dominant.StreamSample.totalHeightDisplacement >= waterInfo.StreamSample.totalHeightDisplacement))
            {
                dominantWaterInfoByColumn[columnIndex] = waterInfo;
            }
        }

        var waterSurfaceByColumn = new Dictionary<int, int>(dominantWaterInfoByColumn.Count);
        foreach (var (columnIndex, waterInfo) in dominantWaterInfoByColumn)
        {
            // Ceiling for the surface: center height plus the stream type's maximum water depth
            // above the bed.
            var waterTopMax = waterInfo.BlockColumnCenterHeight
                + WatershedsConfigAccess.WATER_ABOVE_STREAM_BED_MAXIMUM(waterInfo.StreamSample.streamType);
            waterSurfaceByColumn[columnIndex] = CalculateWaterHeight(waterInfo, waterTopMax);
        }

        return waterSurfaceByColumn;
    }

    /// <summary>
    /// Starts at waterTopMax, blends toward sea level near a mouth, caps at the lowest bank minus
    /// the bank gap, adds any backfill boost and floors at sea level minus 1. Example: sea 110, top
    /// 120, bed alpha 0.5 at a mouth gives 115; a bank of 114 with gap 1 caps it at 113. The boost
    /// is added after the cap, so it can lift water above that limit.
    /// </summary>
    private int CalculateWaterHeight(BlockColumnWaterInfo waterInfo, int waterTopMax)
    {
        var waterHeight = waterTopMax;

        // Near a stream mouth the water surface blends toward sea level.
        if (waterInfo.StreamSample.streamMouthFade > 0.3f)
        {
            waterHeight = (int)GameMath.Lerp((float)WatershedsMod.SeaLevel, (float)waterTopMax, waterInfo.StreamSample.bedAlpha);
        }

        var bankHeightConstraint = CalculateBankHeightConstraint(waterInfo);
        if (bankHeightConstraint != int.MaxValue)
        {
            var bankHeight = SinkBankHeightTowardReceivingParentAtTribuatryMouth(in waterInfo, bankHeightConstraint);
            waterHeight = Math.Min(waterHeight, bankHeight - WatershedsConfigAccess.BANK_TO_WATER_SURFACE_GAP(waterInfo.StreamSample.streamType));
        }

        var backfillWaterBoost = (int)Math.Round((double)waterInfo.StreamSample.backfillWaterBoost);
        if (backfillWaterBoost > 0)
        {
            waterHeight += backfillWaterBoost;
        }

        return Math.Max(waterHeight, TerraGenConfig.seaLevel - 1);
    }

    /// <summary>
    /// Lowest of the left bank, right bank and upstream ceiling that exist; int.MaxValue means no
    /// bank constrains the water.
    /// </summary>
    private static int CalculateBankHeightConstraint(BlockColumnWaterInfo waterInfo)
    {
        var lowestBankHeight = int.MaxValue;

        if (waterInfo.NearestLeftBankHeight.HasValue)
        {
            lowestBankHeight = Math.Min(lowestBankHeight, waterInfo.NearestLeftBankHeight.Value);
        }

        if (waterInfo.NearestRightBankHeight.HasValue)
        {
            lowestBankHeight = Math.Min(lowestBankHeight, waterInfo.NearestRightBankHeight.Value);
        }

        if (!waterInfo.UpstreamBankCeiling.HasValue)
        {
            return lowestBankHeight;
        }

        return lowestBankHeight == int.MaxValue
            ? waterInfo.UpstreamBankCeiling.Value
            : Math.Min(lowestBankHeight, waterInfo.UpstreamBankCeiling.Value);
    }

    /// <summary>
    /// Only lowers the bank: at a tributary mouth it lerps from the single-stream bank toward the
    /// lower all-streams bank by the mouth fade. Single 120, all-streams 112, fade 0.5 gives 116.
    /// No fade, no all-streams height, or a higher one returns the input.
    /// </summary>
    private static int SinkBankHeightTowardReceivingParentAtTribuatryMouth(in BlockColumnWaterInfo waterInfo, int singleStreamBankHeight)
    {
        var streamMouthFade = waterInfo.StreamSample.streamMouthFade;
        if (streamMouthFade <= 0f)
        {
            return singleStreamBankHeight;
        }

        var lowestAllStreamsBankHeight = int.MaxValue;
        if (waterInfo.NearestLeftBankHeightAllStreams.HasValue)
        {
            lowestAllStreamsBankHeight = Math.Min(lowestAllStreamsBankHeight, waterInfo.NearestLeftBankHeightAllStreams.Value);
        }

        if (waterInfo.NearestRightBankHeightAllStreams.HasValue)
        {
            lowestAllStreamsBankHeight = Math.Min(lowestAllStreamsBankHeight, waterInfo.NearestRightBankHeightAllStreams.Value);
        }

        if (lowestAllStreamsBankHeight == int.MaxValue || lowestAllStreamsBankHeight >= singleStreamBankHeight)
        {
            return singleStreamBankHeight;
        }

        return (int)GameMath.Lerp((float)singleStreamBankHeight, (float)lowestAllStreamsBankHeight, Math.Clamp(streamMouthFade, 0f, 1f));
    }

    /// <summary>
    /// The first call per column runs the climate-based choice and sets the flag; later calls
    /// return the base block unchanged.
    /// </summary>
    private int DetermineWaterBlockType(
        int waterID,
        int waterY,
        SmallChunkMapCoordinate chunkCoordinate,
        int blockInChunkX,
        int blockInChunkZ,
        Mapping.RegionMapCorners climateMapCorners,
        ref bool hasTopmostWaterBlockBeenSet)
    {
        // Only the topmost water block of a column may turn into salt water or ice.
        if (hasTopmostWaterBlockBeenSet)
        {
            return waterID;
        }

        var blockColumnInChunkCoordinate = new MapCoordinate(blockInChunkX, blockInChunkZ);
        var waterBlockId = TerrainGenerationLib.DetermineWaterBlockType(
            waterID, waterY, chunkCoordinate, blockColumnInChunkCoordinate, climateMapCorners,
            Distort2dx, 32, gcfg.saltWaterBlockId, gcfg.lakeIceBlockId);
        hasTopmostWaterBlockBeenSet = true;
        return waterBlockId;
    }

    /// <summary>
    /// Writes the chunk column bottom up: mantle at Y 0, rock where the column is solid, and sea
    /// water in air below sea level unless a stream already placed water there. Stream water for a
    /// slice is applied when the walk enters that slice, before its layers are written. Rapids and
    /// river carving follow, and YMax is taken from the rain height map.
    /// </summary>
    private void SetBlocksToChunks(
        IServerChunk[] chunks,
        TerrainGenerationLib.TerrainGenerationContext context,
        Dictionary<int, List<(BlockPos, int, StreamMapSample)>> streamWaterInAChunkYPositionWithBlockId,
        ushort[] terrainHeightMap,
        ushort[] rainHeightMap,
        int mapsizeY,
        StreamColumnWork columnWork,
        RiverColumnInfluence[] riverInfluence)
    {
        var chunkCoordinate = context.CurrentChunkCoordinate;
        var climateMapCorners = context.ClimateMapCorners;
        var rockBlockId = gcfg.defaultRockId;
        var chunkY = 0;
        var yInChunk = 1;

        var chunkBlocks = chunks[0].Data;
        // Fills layer Y 0 of the bottom chunk, which the loop below never visits.
        chunkBlocks.SetBlockBulk(0, 32, 32, gcfg.mantleBlockId);

        var streamPlacedOnTheseBlockIndicesByChunkY = new Dictionary<int, HashSet<int>>();
        // RaiseRainHeight only ever raises, so the map must start at zero for this chunk.
        Array.Clear(rainHeightMap, 0, rainHeightMap.Length);

        // E.g. a 256-high map with 8 chunks gives 255, so Y 254 is the last layer written.
        var topY = Math.Min(mapsizeY - 1, chunks.Length * 32);
        for (var posY = 1; posY < topY; posY++)
        {
            for (var z = 0; z < 32; z++)
            {
                for (var x = 0; x < 32; x++)
                {
                    var mapIndex = Mapping.ChunkIndex2d(x, z);
                    var blockIndex = Mapping.ChunkIndex3d(x, yInChunk, z);
                    var columnResult = columnResults[mapIndex];

                    if (columnResult.ColumnBlockSolidities[posY])
                    {
                        terrainHeightMap[mapIndex] = (ushort)posY;
                        RaiseRainHeight(rainHeightMap, mapIndex, posY);
                        chunkBlocks[blockIndex] = rockBlockId;
                    }
                    else if (posY < WatershedsMod.SeaLevel)
                    {
                        RaiseRainHeight(rainHeightMap, mapIndex, posY);

                        // Don't overwrite water already placed by a stream.
                        if (!streamPlacedOnTheseBlockIndicesByChunkY.TryGetValue(chunkY, out var streamPlacedIndices)
                            || !streamPlacedIndices.Contains(blockIndex))
                        {
                            // Only the sea surface layer may become ice or salt water through the
                            // climate check; deeper layers use the column's base water block.
                            var waterBlockId = posY == WatershedsMod.SeaLevel - 1
                                ? TerrainGenerationLib.DetermineWaterBlockType(
                                    columnResult.WaterBlockID, posY, chunkCoordinate, new MapCoordinate(x, z),
                                    climateMapCorners, Distort2dx, 32, gcfg.saltWaterBlockId, gcfg.lakeIceBlockId)
                                : columnResult.WaterBlockID;
                            chunkBlocks.SetFluid(blockIndex, waterBlockId);
                        }
                    }
                }
            }

            yInChunk++;
            if (yInChunk == 32)
            {
                yInChunk = 0;
                chunkY++;
                if (chunkY >= chunks.Length)
                {
                    break;
                }

                chunkBlocks = chunks[chunkY].Data;
                if (streamWaterInAChunkYPositionWithBlockId.TryGetValue(chunkY, out var streamWaterInSlice))
                {
                    ApplyStreamWaterToChunkYSlice(chunks, chunkY, chunkCoordinate, columnWork, streamWaterInSlice, streamPlacedOnTheseBlockIndicesByChunkY);
                }
            }
        }

        // Rapids run after all slices are written so the empty-block test sees the final terrain.
        PlaceRapidsAtSteepStreamEdges(chunks, chunkCoordinate, streamWaterInAChunkYPositionWithBlockId);

        if (riverInfluence != null)
        {
            // Carving runs last, overriding rock and water written above, and lowering the height
            // maps.
            CarveRiverChannelsAndStoreRiverDistance(chunks, riverInfluence, terrainHeightMap, rainHeightMap, mapsizeY);
        }

        ushort yMax = 0;
        for (var i = 0; i < rainHeightMap.Length; i++)
        {
            yMax = Math.Max(yMax, rainHeightMap[i]);
        }

        // Highest rain height over all columns.
        chunks[0].MapChunk.YMax = yMax;
    }

    private static void RaiseRainHeight(ushort[] rainHeightMap, int mapIndex, int posY)
    {
        if (rainHeightMap[mapIndex] < (ushort)posY)
        {
            rainHeightMap[mapIndex] = (ushort)posY;
        }
    }

    /// <summary>
    /// Sets each stream fluid, remembers its index so sea fill skips it, raises the rain height at
    /// its world Y and schedules a block update. It also records a push vector in the column work
    /// and queues spreading where the block sits on a chunk edge.
    /// </summary>
    private void ApplyStreamWaterToChunkYSlice(
        IServerChunk[] chunks,
        int chunkY,
        SmallChunkMapCoordinate chunkCoordinate,
        StreamColumnWork columnWork,
        List<(BlockPos, int, StreamMapSample)> streamWaterInSlice,
        Dictionary<int, HashSet<int>> streamPlacedOnTheseBlockIndicesByChunkY)
    {
        var chunkBlocks = chunks[chunkY].Data;
        if (!streamPlacedOnTheseBlockIndicesByChunkY.TryGetValue(chunkY, out var streamPlacedIndices))
        {
            streamPlacedIndices = new HashSet<int>();
            streamPlacedOnTheseBlockIndicesByChunkY.Add(chunkY, streamPlacedIndices);
        }

        foreach (var (positionInChunk, waterBlockId, streamSample) in streamWaterInSlice)
        {
            var blockIndex = Mapping.ChunkIndex3d(positionInChunk.X, positionInChunk.Y, positionInChunk.Z);
            chunkBlocks.SetFluid(blockIndex, waterBlockId);
            streamPlacedIndices.Add(blockIndex);

            // Same z * 32 + x layout as Mapping.ChunkIndex2d.
            var mapIndex = positionInChunk.Z * 32 + positionInChunk.X;
            var worldY = chunkY * 32 + positionInChunk.Y;
            RaiseRainHeight(chunks[0].MapChunk.RainHeightMap, mapIndex, worldY);

            var (worldX, worldZ) = TerrainGenerationLib.CalculateWorldCoordinates(
                chunkCoordinate, new MapCoordinate(positionInChunk.X, positionInChunk.Z));
            blockAccessor.ScheduleBlockUpdate(new BlockPos(worldX, worldY, worldZ));

            columnWork?.WaterPositions.Add(new StreamWaterBlockInfo(
                new BlockPos(positionInChunk.X, positionInChunk.Y, positionInChunk.Z),
                chunkY,
                CalculateStreamPushVector(streamSample),
                streamSample.WidthFactor));

            var spreading = WatershedGeneration?.CrossChunkWaterSpreading;
            if (spreading != null)
            {
                QueueWaterSpreadIntoNeighbourChunks(spreading, chunkCoordinate, positionInChunk, worldX, worldY, worldZ, chunkY, streamSample);
            }
        }
    }

    /// <summary>
    /// Queues one spread per chunk edge the block touches, so a corner block queues two. The rapids
    /// flag follows the same test as PlaceRapidsAtSteepStreamEdges; these spreads carry 6, the
    /// rapids-edge spreads 7.
    /// </summary>
    private static void QueueWaterSpreadIntoNeighbourChunks(
        CrossChunkWaterSpreadingSystem spreading,
        SmallChunkMapCoordinate chunkCoordinate,
        BlockPos waterPositionInChunk,
        int worldX,
        int worldY,
        int worldZ,
        int chunkY,
        StreamMapSample streamSample)
    {
        var isRapids = WatershedsConfigAccess.USE_RAPIDS_AT_STREAM_EDGES(streamSample.streamType)
            && streamSample.maxSteepnessNearby >= WatershedsConfigAccess.RAPIDS_STEEPNESS_THRESHOLD(streamSample.streamType);

        if (waterPositionInChunk.X == 0)
        {
            spreading.AddPendingSpread(chunkCoordinate.X - 1, chunkCoordinate.Z,
                new WaterSpreadPosition(new BlockPos(worldX - 1, worldY, worldZ), 6, chunkY) { IsRapids = isRapids });
        }

        if (waterPositionInChunk.X == 31)
        {
            spreading.AddPendingSpread(chunkCoordinate.X + 1, chunkCoordinate.Z,
                new WaterSpreadPosition(new BlockPos(worldX + 1, worldY, worldZ), 6, chunkY) { IsRapids = isRapids });
        }

        if (waterPositionInChunk.Z == 0)
        {
            spreading.AddPendingSpread(chunkCoordinate.X, chunkCoordinate.Z - 1,
                new WaterSpreadPosition(new BlockPos(worldX, worldY, worldZ - 1), 6, chunkY) { IsRapids = isRapids });
        }

        if (waterPositionInChunk.Z == 31)
        {
            spreading.AddPendingSpread(chunkCoordinate.X, chunkCoordinate.Z + 1,
                new WaterSpreadPosition(new BlockPos(worldX, worldY, worldZ + 1), 6, chunkY) { IsRapids = isRapids });
        }
    }

    /// <summary>
    /// For stream water where the nearby steepness meets the rapids threshold, places rapids in the
    /// four horizontal neighbours at the same Y. Inside the chunk only blocks with neither block
    /// nor fluid get it; outside, a spread is queued for the neighbouring chunk. Skipped entirely
    /// when no rapids block id is set.
    /// </summary>
    private void PlaceRapidsAtSteepStreamEdges(
        IServerChunk[] chunks,
        SmallChunkMapCoordinate chunkCoordinate,
        Dictionary<int, List<(BlockPos, int, StreamMapSample)>> streamWaterInAChunkYPositionWithBlockId)
    {
        var rapidsBlockId = gcfg.waterRapidsBlockId;
        if (rapidsBlockId == 0)
        {
            return;
        }

        var spreading = WatershedGeneration?.CrossChunkWaterSpreading;
        // Offsets in (x, z) order: z-1, x+1, z+1, x-1.
        int[][] neighbourOffsets = { new[] { 0, -1 }, new[] { 1, 0 }, new[] { 0, 1 }, new[] { -1, 0 } };

        foreach (var (chunkY, streamWaterInSlice) in streamWaterInAChunkYPositionWithBlockId)
        {
            var chunkBlocks = chunks[chunkY].Data;
            foreach (var (positionInChunk, _, streamSample) in streamWaterInSlice)
            {
                var useRapids = WatershedsConfigAccess.USE_RAPIDS_AT_STREAM_EDGES(streamSample.streamType)
                    && streamSample.maxSteepnessNearby >= WatershedsConfigAccess.RAPIDS_STEEPNESS_THRESHOLD(streamSample.streamType);
                if (!useRapids)
                {
                    continue;
                }

                for (var i = 0; i < 4; i++)
                {
                    var neighbourX = positionInChunk.X + neighbourOffsets[i][0];
                    var neighbourZ = positionInChunk.Z + neighbourOffsets[i][1];
                    var isInsideChunk = neighbourX >= 0 && neighbourX < 32 && neighbourZ >= 0 && neighbourZ < 32;

                    if (isInsideChunk)
                    {
                        var blockIndex = Mapping.ChunkIndex3d(neighbourX, positionInChunk.Y, neighbourZ);
                        if (chunkBlocks[blockIndex] == 0 && chunkBlocks.GetFluid(blockIndex) == 0)
                        {
                            chunkBlocks.SetFluid(blockIndex, rapidsBlockId);
                            var (worldX, worldZ) = TerrainGenerationLib.CalculateWorldCoordinates(
                                chunkCoordinate, new MapCoordinate(neighbourX, neighbourZ));
                            var worldY = chunkY * 32 + positionInChunk.Y;
                            blockAccessor.ScheduleBlockUpdate(new BlockPos(worldX, worldY, worldZ));
                        }
                    }
                    else if (spreading != null)
                    {
                        var (worldX, worldZ) = TerrainGenerationLib.CalculateWorldCoordinates(
                            chunkCoordinate, new MapCoordinate(positionInChunk.X, positionInChunk.Z));
                        var worldY = chunkY * 32 + positionInChunk.Y;
                        var targetX = worldX + neighbourOffsets[i][0];
                        var targetZ = worldZ + neighbourOffsets[i][1];
                        // Shifting by 5 floors division by 32 for negative coordinates too, giving
                        // the target chunk.
                        spreading.AddPendingSpread(targetX >> 5, targetZ >> 5,
                            new WaterSpreadPosition(new BlockPos(targetX, worldY, targetZ), 7, chunkY) { IsRapids = true });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stores per-column river distances in map chunk moddata, clamped to 0..65535 with carved
    /// columns as 0, then clears carved blocks in columns with distance 0 or less. Below sea level
    /// they become water, above it empty. Height maps are lowered only where the terrain top lies
    /// inside the carve range.
    /// </summary>
    private void CarveRiverChannelsAndStoreRiverDistance(
        IServerChunk[] chunks,
        RiverColumnInfluence[] riverInfluence,
        ushort[] terrainHeightMap,
        ushort[] rainHeightMap,
        int mapsizeY)
    {
        var seaLevel = WatershedsMod.SeaLevel;
        var waterBlockId = gcfg.waterBlockId;

        var riverDistances = new ushort[32 * 32];
        for (var i = 0; i < riverInfluence.Length; i++)
        {
            var riverDistance = riverInfluence[i].RiverDistance;
            riverDistances[i] = riverDistance <= 0 ? (ushort)0 : (ushort)Math.Min(riverDistance, 65535);
        }

        chunks[0].MapChunk.SetModdata("riverDistance", riverDistances);

        var topY = Math.Min(mapsizeY - 1, chunks.Length * 32);
        for (var z = 0; z < 32; z++)
        {
            for (var x = 0; x < 32; x++)
            {
                var mapIndex = Mapping.ChunkIndex2d(x, z);
                var columnInfluence = riverInfluence[mapIndex];
                if (columnInfluence.RiverDistance <= 0)
                {
                    for (var posY = 1; posY < topY; posY++)
                    {
                        if (RiversCompatibility.ShouldBeCarved(in columnInfluence, posY, seaLevel, mapsizeY))
                        {
                            var blockIndex = Mapping.ChunkIndex3d(x, posY % 32, z);
                            // Slice from Y / 32; in-slice Y from Y % 32.
                            var chunkBlocks = chunks[posY / 32].Data;
                            chunkBlocks[blockIndex] = 0;
                            chunkBlocks.SetFluid(blockIndex, posY < seaLevel ? waterBlockId : 0);
                        }
                    }

                    RiversCompatibility.GetCarveRange(in columnInfluence, seaLevel, mapsizeY, out var carveBottom, out var carveTop);
                    var reachesCarveTop = terrainHeightMap[mapIndex] >= carveTop;
                    var reachesCarveBottom = terrainHeightMap[mapIndex] >= carveBottom;
                    // Example: carve 100 to 130 and terrain at 120 gives height 99 and rain height
                    // max(99, sea 110 - 1) = 109. Terrain at or above 130 keeps its height.
                    if (!reachesCarveTop && reachesCarveBottom)
                    {
                        var carvedHeight = Math.Max(carveBottom - 1, 0);
                        terrainHeightMap[mapIndex] = (ushort)carvedHeight;
                        rainHeightMap[mapIndex] = (ushort)Math.Max(carvedHeight, seaLevel - 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bilerps each octave's amplitude and threshold from the four chunk corners at the column's
    /// fraction, x / 32 and z / 32, into this thread's scratch arrays and wraps them in the
    /// returned sample.
    /// </summary>
    public TerrainGenerationLib.TerrainOctavesSample SampleTerrainOctavesForColumn(MapCoordinate blockColumnInChunkCoord, TerrainOctaves terrainOctaves)
    {
        var blockColumnCoordScale = 1.0f / 32.0f;

        var lerpedAmplitudes = TempDataThreadLocal.Value.LerpedAmplitudes;
        var lerpedThresholds = TempDataThreadLocal.Value.LerpedThresholds;

        for (var i = 0; i < NumberOfOctaves; i++)
        {
            lerpedAmplitudes[i] = GameMath.BiLerp(
                terrainOctaves.octNoiseX0[i], terrainOctaves.octNoiseX1[i],
                terrainOctaves.octNoiseX2[i], terrainOctaves.octNoiseX3[i],
                blockColumnInChunkCoord.X * blockColumnCoordScale, blockColumnInChunkCoord.Z * blockColumnCoordScale);

            lerpedThresholds[i] = GameMath.BiLerp(
                terrainOctaves.octThX0[i], terrainOctaves.octThX1[i],
                terrainOctaves.octThX2[i], terrainOctaves.octThX3[i],
                blockColumnInChunkCoord.X * blockColumnCoordScale, blockColumnInChunkCoord.Z * blockColumnCoordScale);
        }

        return new TerrainGenerationLib.TerrainOctavesSample(lerpedAmplitudes, lerpedThresholds);
    }

    /// <summary>
    /// Computes the base distortion for one column on demand, for callers without a precomputed
    /// tile.
    /// </summary>
    public (TerrainGenerationLib.VectorXZ distortion, float totalHeightDisplacement, float alkaHeightDisplacement)
        CreateDistortionEffectsForColumn(
            WorldMapCoordinate worldCoordinate, MapCoordinate blockColumnInChunkCoordinate,
            Mapping.RegionMapCorners upheavalMapCorners, Mapping.RegionMapCorners oceanMapCorners,
            float streamInfluence = 0f)
    {
        var baseDistortion = TerrainGenerationLib.NewDistortionNoise(worldCoordinate, Distort2dx, Distort2dz);
        return CreateDistortionEffectsForColumn(baseDistortion, worldCoordinate, blockColumnInChunkCoordinate,
            upheavalMapCorners, oceanMapCorners, streamInfluence);
    }

    public (TerrainGenerationLib.VectorXZ distortion, float totalHeightDisplacement, float alkaHeightDisplacement)
        CreateDistortionEffectsForColumn(
            TerrainGenerationLib.VectorXZ baseDistortion,
            WorldMapCoordinate worldCoordinate, MapCoordinate blockColumnInChunkCoordinate,
            Mapping.RegionMapCorners upheavalMapCorners, Mapping.RegionMapCorners oceanMapCorners,
            float streamInfluence = 0f)
    {
        // Terrain distortion uses the base scaled by 4, the geo distortion for upheaval the base
        // scaled by 10, each through its own isotropic threshold.
        var distortion = TerrainGenerationLib.ApplyIsotropicDistortionThreshold(
            baseDistortion * 4.0, 40, 763.6753236814714);
        var geoDistortion = TerrainGenerationLib.ApplyIsotropicDistortionThreshold(
            baseDistortion * 10.0, 10, 1909.1883092036783);

        var upheavalDistortion = TerrainGenerationLib.CalcUpheavalDistortion(
            upheavalMapCorners, blockColumnInChunkCoordinate, worldCoordinate, geoDistortion, GeoUpheavalNoise, 32);

        // Upheaval is faded by stream influence before it joins the ocean displacement.
        upheavalDistortion = TerrainGenerationLib.FadeUpheavalUnderStreams(upheavalDistortion, streamInfluence);

        var displacedOceanMapLerp = TerrainGenerationLib.CalcOceanDistortion(
            oceanMapCorners, blockColumnInChunkCoordinate, 32, MapSizeY);

        // Total is ocean plus upheaval; the third result is the ocean displacement alone.
        var totalHeightDisplacement = displacedOceanMapLerp + upheavalDistortion;

        return (distortion, totalHeightDisplacement, displacedOceanMapLerp);
    }

    /// <summary>
    /// Column noise is sampled at the world column shifted by the terrain distortion, with
    /// threshold scale 0.5 over the vertical noise scale.
    /// </summary>
    public WatershedsNormalizedSimplexFractalNoise.ColumnNoise CreateColumnNoise(
        TerrainGenerationLib.TerrainOctavesSample terrainOctavesSample,
        WorldMapCoordinate columnWorldCoordinate,
        TerrainGenerationLib.VectorXZ terrainDistortion)
    {
        var thresholdNoiseScale = 0.5 / TerraGenConfig.terrainNoiseVerticalScale;

        return TerrainNoise.ForColumn(
            thresholdNoiseScale,
            terrainOctavesSample.lerpedAmplitudes, terrainOctavesSample.lerpedThresholds,
            columnWorldCoordinate.X + terrainDistortion.X, columnWorldCoordinate.Z + terrainDistortion.Z);
    }

    /// <summary>
    /// Height without streams or erosion but with river valley reduction and the climate sea-level
    /// adjustment, built on a fresh context for the containing chunk.
    /// </summary>
    public int GetPreWatershedsBlockColumnHeight(WorldMapCoordinate playerWorldCoordinate)
    {
        if (WatershedsMod.Instance is null)
            throw new OperationCanceledException("WatershedsMod disposed during terrain sampling.");

        var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerWorldCoordinate.X, playerWorldCoordinate.Z);
        var context = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoordinate,
            RegionChunkSize,
            RegionSize,
            LandformMapByRegion,
            RegionMapSize,
            landforms,
            NumberOfOctaves);

        var blockColumnInChunkCoordinate = new MapCoordinate(
            playerWorldCoordinate.X % 32, playerWorldCoordinate.Z % 32);

        var (_, _, geoUp, oceanMapDistortion, columnNoise, alkaDisplacement) = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
            blockColumnInChunkCoordinate, playerWorldCoordinate, context, this,
            0f, 0f, 0f, null);

        var riverTerrainInfluence = TerrainGenerationLib.GetRiverTerrainInfluenceAt(
            playerWorldCoordinate.X, playerWorldCoordinate.Z, false);

        // The same valley reduction the chunk pass applies, here with only ocean and ocean-derived
        // displacement.
        geoUp = TerrainGenerationLib.ReduceUpheavalInRiverValleys(
            geoUp, riverTerrainInfluence.RiverLerp, oceanMapDistortion + alkaDisplacement);

        var columnHeight = TerrainGenerationLib.CalculateColumnHeight(
            blockColumnInChunkCoordinate, context, landforms, columnNoise, geoUp, MapSizeY, 0f, 0f,
            riverTerrainInfluence.RiverLerp, RiversCompatibility.RiverTerrainYThresholds, alkaDisplacement);

        columnHeight = TerrainGenerationLib.ApplySeaLevelRiseAdjustmentWithClimate(
            blockColumnInChunkCoordinate, context, 32, columnHeight,
            playerWorldCoordinate, Distort2dx, Distort2dz, WatershedsMod.SeaLevel, 0f);

        return columnHeight;
    }

    /// <summary>
    /// Sample height, climate color, rainfall, temperature, forest density and shrub density
    /// at a world coordinate without the watershed overlay (no stream influence, no erosion).
    /// Used by the microclimate debug endpoint to compare against the post-watershed values.
    /// </summary>
    public WatershedsTerrainColumnSample SamplePreWatershedsColumn(WorldMapCoordinate playerWorldCoordinate)
    {
        if (WatershedsMod.Instance is null)
            throw new OperationCanceledException("WatershedsMod disposed during terrain sampling.");

        // Stream influence fixed at zero so the sample shows terrain before watershed effects.
        const float streamInfluence = 0f;

        var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerWorldCoordinate.X, playerWorldCoordinate.Z);
        var context = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoordinate,
            RegionChunkSize,
            RegionSize,
            LandformMapByRegion,
            RegionMapSize,
            landforms,
            NumberOfOctaves);

        var blockColumnInChunkCoordinate = new MapCoordinate(
            playerWorldCoordinate.X % 32, playerWorldCoordinate.Z % 32);

        var (_, _, geoUp, oceanMapDistortion, columnNoise, alkaDisplacement) = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
            blockColumnInChunkCoordinate, playerWorldCoordinate, context, this,
            streamInfluence, 0f, 0f, null);

        var riverTerrainInfluence = TerrainGenerationLib.GetRiverTerrainInfluenceAt(
            playerWorldCoordinate.X, playerWorldCoordinate.Z, false);

        geoUp = TerrainGenerationLib.ReduceUpheavalInRiverValleys(
            geoUp, riverTerrainInfluence.RiverLerp, oceanMapDistortion + alkaDisplacement);

        var columnHeight = TerrainGenerationLib.CalculateColumnHeight(
            blockColumnInChunkCoordinate, context, landforms, columnNoise, geoUp, MapSizeY, streamInfluence, 0f,
            riverTerrainInfluence.RiverLerp, RiversCompatibility.RiverTerrainYThresholds, alkaDisplacement);

        var sampleTerrainYThreshold = WatershedsMod.SeaLevel;
        var rainfall = TerrainGenerationLib.CalculateRainfallFromClimate(
            blockColumnInChunkCoordinate, context, 32, columnHeight,
            playerWorldCoordinate, Distort2dx, Distort2dz);

        // The sea-level adjustment is applied only for a rainfall of 0 or more; the stored
        // Rainfall is clamped to 0..1 regardless.
        if (rainfall >= 0f)
        {
            columnHeight = TerrainGenerationLib.ApplySeaLevelRiseAdjustment(
                columnHeight, rainfall, sampleTerrainYThreshold, 0f);
        }

        var climateColor = SampleClimateColor(blockColumnInChunkCoordinate, context, chunkSize: 32,
            playerWorldCoordinate, Distort2dx, Distort2dz);

        SampleForestAndShrubDensity(
            chunkCoordinate, blockColumnInChunkCoordinate, out var forestDensity, out var shrubDensity);

        return new WatershedsTerrainColumnSample
        {
            Height = columnHeight,
            ClimateColor = climateColor,
            Rainfall = Math.Clamp(rainfall, 0f, 1f),
            // Bits 16-23 of the climate color hold the temperature.
            Temperature = ((climateColor >> 16) & 0xFF) / 255f,
            ForestDensity = forestDensity,
            ShrubDensity = shrubDensity,
        };
    }

    /// <summary>
    /// Sample the bilerped climate corner color at a world coordinate, warped by the
    /// distortion noise. Returns 0 when the climate corners are not available yet.
    /// </summary>
    private static int SampleClimateColor(
        MapCoordinate blockColumnInChunkCoordinate,
        TerrainGenerationLib.TerrainGenerationContext context,
        int chunkSize,
        WorldMapCoordinate worldCoordinate,
        SimplexNoise distort2dx,
        SimplexNoise distort2dz)
    {
        // All four corners being zero is read as climate data not loaded.
        if (context.ClimateMapCorners.UpLeft == 0 && context.ClimateMapCorners.UpRight == 0
            && context.ClimateMapCorners.BotLeft == 0 && context.ClimateMapCorners.BotRight == 0)
            return 0;

        var dx = distort2dx.Noise(worldCoordinate.X, worldCoordinate.Z);
        var dz = distort2dz.Noise(worldCoordinate.X, worldCoordinate.Z);

        var chunkBlockDeltaConvert = 1.0f / chunkSize;
        // Fraction plus distortion over chunk size: column 16 with distortion 8 gives 0.5 + 0.25 =
        // 0.75.
        var climateDeltaX = blockColumnInChunkCoordinate.X * chunkBlockDeltaConvert + (float)dx / chunkSize;
        var climateDeltaZ = blockColumnInChunkCoordinate.Z * chunkBlockDeltaConvert + (float)dz / chunkSize;

        return GameMath.BiLerpRgbColor(
            climateDeltaX, climateDeltaZ,
            context.ClimateMapCorners.UpLeft, context.ClimateMapCorners.UpRight,
            context.ClimateMapCorners.BotLeft, context.ClimateMapCorners.BotRight);
    }

    /// <summary>
    /// Sample the bilerped forest / shrub density at a block column. The climate-derived
    /// maps are generated once per region and cached in <c>forestMapByRegion</c> /
    /// <c>shrubMapByRegion</c>. Returns (0, 0) when the map generators are not available.
    /// </summary>
    private void SampleForestAndShrubDensity(
        SmallChunkMapCoordinate chunkCoordinate,
        MapCoordinate blockColumnInChunkCoordinate,
        out float forestDensity,
        out float shrubDensity)
    {
        forestDensity = 0f;
        shrubDensity = 0f;

        // Any missing generator leaves both densities at 0.
        var maps = WatershedsMod.Instance?.watershedsGenMaps;
        if (maps?.climateGen is null || maps.forestGen is null || maps.bushGen is null)
            return;

        // E.g. chunk 37 with 16 chunks per region lies in region 2 at in-region chunk 5.
        var chunkCoordinateInsideRegion = new MapCoordinate(
            chunkCoordinate.X % RegionChunkSize, chunkCoordinate.Z % RegionChunkSize);
        var chunkCoordinatesOfRegion = new MapCoordinate(
            chunkCoordinate.X / RegionChunkSize, chunkCoordinate.Z / RegionChunkSize);

        // Climate map for the region with padding 2, used as input to both derived maps.
        var climateCached = Mapping.ThreadSafeRegionCache.GetRegionMap(
            chunkCoordinatesOfRegion, RegionSize, 2,
            TerraGenConfig.climateMapScale, maps.climateGen, "climate");

        var forestMap = GetOrCreateClimateDerivedMap(
            forestMapByRegion, chunkCoordinatesOfRegion, climateCached,
            maps.forestGen, TerraGenConfig.forestMapScale);

        var shrubMap = GetOrCreateClimateDerivedMap(
            shrubMapByRegion, chunkCoordinatesOfRegion, climateCached,
            maps.bushGen, TerraGenConfig.shrubMapScale);

        forestDensity = SampleDensityMap(forestMap, chunkCoordinateInsideRegion, blockColumnInChunkCoordinate);
        shrubDensity = SampleDensityMap(shrubMap, chunkCoordinateInsideRegion, blockColumnInChunkCoordinate);
    }

    /// <summary>
    /// Builds a forest or shrub map for a region once and caches it under the region index z *
    /// RegionMapSize + x. With a 512 region and scale 32 the side is 16 and the map is 17 by 17
    /// starting at region times 16. ConcurrentDictionary.GetOrAdd may run the factory twice under
    /// contention but keeps one result.
    /// </summary>
    private IntDataMap2D GetOrCreateClimateDerivedMap(
        ConcurrentDictionary<int, IntDataMap2D> cache,
        MapCoordinate regionCoordinate,
        IntDataMap2D climateMap,
        Vintagestory.ServerMods.MapLayerBase generator,
        int scale)
    {
        // Cache key is the region index.
        var key = regionCoordinate.Z * RegionMapSize + regionCoordinate.X;
        return cache.GetOrAdd(key, _ =>
        {
            var map = new IntDataMap2D();
            var sideLength = RegionSize / scale;
            map.Size = sideLength + 1;
            map.BottomRightPadding = 1;

            // Map layers are not thread-safe, so generation is serialized per generator.
            lock (generator)
            {
                // The generator takes its input map as state, so setting input and generating must
                // happen under the same lock.
                generator.SetInputMap(climateMap, map);
                map.Data = generator.GenLayer(
                    regionCoordinate.X * sideLength, regionCoordinate.Z * sideLength,
                    sideLength + 1, sideLength + 1);
            }

            return map;
        });
    }

    /// <summary>
    /// Bilerps the four map pixels around this chunk and divides by 255. With an inner size of 16
    /// and 16 chunks per region the scale is 1, so chunk 5 samples pixels 5 and 6.
    /// </summary>
    private float SampleDensityMap(
        IntDataMap2D map,
        MapCoordinate chunkInRegionCoordinate,
        MapCoordinate blockColumnInChunkCoordinate)
    {
        var regionCoordinateScale = map.InnerSize / (float)RegionChunkSize;

        var tl = map.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * regionCoordinateScale),
            (int)(chunkInRegionCoordinate.Z * regionCoordinateScale));
        var tr = map.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * regionCoordinateScale + regionCoordinateScale),
            (int)(chunkInRegionCoordinate.Z * regionCoordinateScale));
        var bl = map.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * regionCoordinateScale),
            (int)(chunkInRegionCoordinate.Z * regionCoordinateScale + regionCoordinateScale));
        var br = map.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * regionCoordinateScale + regionCoordinateScale),
            (int)(chunkInRegionCoordinate.Z * regionCoordinateScale + regionCoordinateScale));

        return GameMath.BiLerp(tl, tr, bl, br,
            blockColumnInChunkCoordinate.X / 32.0f, blockColumnInChunkCoordinate.Z / 32.0f) / 255;
    }

    /// <summary>
    /// Sample the post-erosion surface height at a world coordinate, for debug tooling.
    /// </summary>
    public int GetPostErosionBlockColumnHeight(WorldMapCoordinate playerWorldCoordinate, float streamInfluence = 0f)
    {
        if (WatershedsMod.Instance is null)
            throw new OperationCanceledException("WatershedsMod disposed during terrain sampling.");

        var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerWorldCoordinate.X, playerWorldCoordinate.Z);
        var context = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoordinate,
            RegionChunkSize,
            RegionSize,
            LandformMapByRegion,
            RegionMapSize,
            landforms,
            NumberOfOctaves);

        var blockColumnInChunkCoordinate = new MapCoordinate(
            playerWorldCoordinate.X % 32, playerWorldCoordinate.Z % 32);

        // Same erosion weighting and river attenuation as chunk generation; returns 0 when erosion
        // is off.
        var erosionDisplacement = CalculateErosionDisplacement(
            playerWorldCoordinate.X,
            playerWorldCoordinate.Z,
            context,
            blockColumnInChunkCoordinate);

        var (_, _, geoUp, oceanMapDistortion, columnNoise, alkaDisplacement) = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
            blockColumnInChunkCoordinate, playerWorldCoordinate, context, this,
            streamInfluence, 0f, erosionDisplacement, null);

        var riverTerrainInfluence = TerrainGenerationLib.GetRiverTerrainInfluenceAt(
            playerWorldCoordinate.X, playerWorldCoordinate.Z, false);

        // The erosion carve joins the displacement sum for the valley reduction, as in the chunk
        // pass.
        geoUp = TerrainGenerationLib.ReduceUpheavalInRiverValleys(
            geoUp, riverTerrainInfluence.RiverLerp, oceanMapDistortion + alkaDisplacement + erosionDisplacement);
        
        var columnHeight = TerrainGenerationLib.CalculateColumnHeight(
            blockColumnInChunkCoordinate, 
            context, 
            landforms, 
            columnNoise, 
            geoUp,
            MapSizeY,
            streamInfluence,
            0f,
            riverTerrainInfluence.RiverLerp,
            RiversCompatibility.RiverTerrainYThresholds,
            alkaDisplacement);

        columnHeight = TerrainGenerationLib.ApplySeaLevelRiseAdjustmentWithClimate(
            blockColumnInChunkCoordinate, context, 32, columnHeight,
            playerWorldCoordinate, Distort2dx, Distort2dz, WatershedsMod.SeaLevel,
            streamInfluence);

        return columnHeight;
    }

    /// <summary>
    /// Erosion contribution for a world column outside of chunk generation: returns the signed
    /// displacement (negative = lower, positive = raise) weighted by the erodable landforms at
    /// the column and attenuated inside river corridors.
    /// </summary>
    private float CalculateErosionDisplacement(
        int worldX,
        int worldZ,
        TerrainGenerationLib.TerrainGenerationContext context,
        MapCoordinate blockColumnInChunkCoordinate)
    {
        if (!WatershedsConfigAccess.EROSION_ENABLED)
            return 0f;

        // Only erodable landforms contribute to the carve.
        var sampleRegionPixelX = context.RegionMapChunkStartCoordinate.X + (blockColumnInChunkCoordinate.X * context.ChunkPixelSize * context.ChunkBlockDelta);
        var sampleRegionPixelZ = context.RegionMapChunkStartCoordinate.Z + (blockColumnInChunkCoordinate.Z * context.ChunkPixelSize * context.ChunkBlockDelta);
        var erodableWeight = TerrainGenerationLib.SumErodableLandformWeightsAt(
            context.LandLerpMap, sampleRegionPixelX, sampleRegionPixelZ);
        if (erodableWeight <= 0f)
            return 0f;

        var terrainSampler = WatershedsMod.Instance?.terrainSampler;
        if (terrainSampler == null)
            return 0f;

        var worldSeed = api.World.Seed;
        var valleyAltitude = (float)WatershedsMod.SeaLevel;
        var peakAltitude = (float)api.WorldManager.MapSizeY;

        float erosionDisplacement = CalculateWeightedErosionDisplacement(
            worldX, worldZ, erodableWeight, terrainSampler, worldSeed,
            valleyAltitude, peakAltitude, slopeCache: null);

        // River-carve attenuation mirrors the chunk-gen path so the preview matches
        // generated terrain inside river corridors.
        var columnRiverLerp = 1f;
        // Without Rivers the lerp stays 1 and the carve is unchanged.
        if (WatershedsMod.IsRiversLoaded)
        {
            columnRiverLerp = RiversCompatibility.GetRiverTerrainInfluenceAtWorldPosition(worldX, worldZ).RiverLerp;
        }
        return erosionDisplacement * columnRiverLerp;
    }

    /// <summary>
    /// Samples the slope, derives a downhill direction and runs the ridge and gully filter at the
    /// pre-erosion height. Example: height 150, filtered 146, strength 0.5, weight 0.8 gives (146 -
    /// 150) * 0.5 * 0.8 = -1.6. A null slope cache passes null on to the slope calculator.
    /// </summary>
    private static float CalculateWeightedErosionDisplacement(
        int worldX,
        int worldZ,
        float erodableWeight,
        GenTerraSampler terrainSampler,
        int worldSeed,
        float valleyAltitude,
        float peakAltitude,
        ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>? slopeCache)
    {
        var slopeResult = MultiResolutionSlopeCalculator.CalculateInterpolatedSlope(
            worldX, worldZ,
            WatershedsConfigAccess.EROSION_SLOPE_RESOLUTION,
            terrainSampler,
            worldSeed,
            slopeCache);

        // Downhill direction derived from the slope.
        var directionVector = Mapping.SlopeToCardinalVector(slopeResult.Slope);

        var erosionResults = RidgeGullyErosionFilter.Evaluate(
            worldX, worldZ, slopeResult.Slope.Height,
            valleyAltitude, peakAltitude,
            (float)directionVector.X, (float)directionVector.Y);

        // The filter yields the post-erosion absolute height; the difference to the
        // pre-erosion height is the carve, scaled by strength and erodable weight.
        return (erosionResults.AbsoluteHeight - slopeResult.Slope.Height) * WatershedsConfigAccess.EROSION_STRENGTH * erodableWeight;
    }

    /// <summary>
    /// Same three-level lookup as GetCachedBankHeightForStream but keyed by column only, using the
    /// all-streams height from GetPostStreamBlockColumnHeight.
    /// </summary>
    private int GetCachedBlockColumnHeight(
        WorldMapCoordinate coordinate,
        ConcurrentDictionary<WorldMapCoordinate, int> heightCache)
    {
        if (heightCache.TryGetValue(coordinate, out var cachedHeight))
        {
            return cachedHeight;
        }

        if (postStreamHeightCache.TryGetValue(coordinate, out var sharedHeight))
        {
            heightCache[coordinate] = sharedHeight;
            return sharedHeight;
        }

        var height = GetPostStreamBlockColumnHeight(coordinate, WatershedGeneration);
        postStreamHeightCache.Set(coordinate, height);
        heightCache[coordinate] = height;

        return height;
    }

    /// <summary>
    /// Height of a column with all streams applied. It only uses watershed chunks that TryFind
    /// reports present, never generating any, and passes no pre-resolved maps, so stream maps come
    /// from per-lookup cache calls.
    /// </summary>
    public int GetPostStreamBlockColumnHeight(WorldMapCoordinate playerWorldCoordinate, WatershedGeneration watershedGeneration)
    {
        var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerWorldCoordinate.X, playerWorldCoordinate.Z);
        
        var isChunkInfluencedByAStream = false;
        if (watershedGeneration.TryFindChunkWithCoordinates(
                    chunkCoordinate, 
                    out var watershedChunk
                ) == TryFindChunkResult.Found
                && watershedChunk.StreamsInfluencingThisChunk.Value != null)
        {
            isChunkInfluencedByAStream = true;
        }

        var largeChunkCoordinate = chunkCoordinate.ToLargeChunkCoordinate();
        if (watershedGeneration.TryFindLargeChunkWithCoordinates(
                    largeChunkCoordinate, 
                    out var largeWatershedChunk
                ) == TryFindChunkResult.Found)
        {
            if (largeWatershedChunk?.LargeStreamsInfluencingThisChunk.Value != null)
            {
                isChunkInfluencedByAStream = true;
            }
        }

        MassiveWatershedChunk? massiveWatershedChunk = null;
        if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
        {
            var massiveChunkCoordinate = largeChunkCoordinate.ToMassiveChunkCoordinate();
            if (watershedGeneration.TryFindMassiveChunkWithCoordinates(
                        massiveChunkCoordinate,
                        out massiveWatershedChunk
                    ) == TryFindChunkResult.Found)
            {
                if (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk.Value != null)
                {
                    isChunkInfluencedByAStream = true;
                }
            }
        }

        var (streamInfluence,
             heightDisplacementFromStream,
             _,
             bedAlpha,
             _,
             _,
             canyonNoiseReduction) = TerrainGenerationLib.CalculateStreamInfluenceForCoordinate(
             playerWorldCoordinate,
             isChunkInfluencedByAStream,
             watershedChunk,
             watershedGeneration,
             largeWatershedChunk,
             StreamRoughnessOctaves,
             NumberOfOctaves,
             resolvedSmallStreamMaps: null, resolvedLargeStreamMaps: null,
             massiveWatershedChunk: massiveWatershedChunk,
             resolvedMassiveStreamMaps: null);

        // Same composition the watershed pipeline uses — see CalculateColumnHeightWithStreamEffects.
        var columnHeight = CalculateColumnHeightWithStreamEffects(
            playerWorldCoordinate,
            streamInfluence,
            heightDisplacementFromStream,
            canyonNoiseReduction,
            bedAlpha);

        return columnHeight;
    }

    /// <summary>
    /// Height of a column with only one stream system's carving applied, used for bank heights so
    /// other streams' channels do not lower them.
    /// </summary>
    private int GetSingleStreamBlockColumnHeight<TCoordinate> (
        WorldMapCoordinate coordinate,
        StreamMap<TCoordinate> streamMap)
        where TCoordinate : IChunkCoordinate
    {
        var (streamInfluence, heightDisplacementFromStream, _, bedAlpha, _, _, canyonNoiseReduction) =
            TerrainGenerationLib.CalculateSingleStreamInfluenceForCoordinate(
                streamMap, coordinate, StreamRoughnessOctaves, NumberOfOctaves);

        return CalculateColumnHeightWithStreamEffects(
            coordinate,
            streamInfluence,
            heightDisplacementFromStream,
            canyonNoiseReduction,
            bedAlpha);
    }

    /// <summary>
    /// Rebuilds context, erosion, noise and river reduction for one column, applies the climate
    /// sea-level adjustment with bed alpha, and caps columns inside a river channel. Example for
    /// the cap: bank factor 0.1, map 256, sea 110 gives a depth of 14 and a target of 95.
    /// </summary>
    private int CalculateColumnHeightWithStreamEffects(
        WorldMapCoordinate playerWorldCoordinate,
        float streamInfluence,
        float heightDisplacementFromStream,
        float canyonNoiseReduction,
        float bedAlpha)
    {
        var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerWorldCoordinate.X, playerWorldCoordinate.Z);

        var blockColumnInChunkCoordinate = new MapCoordinate(
            playerWorldCoordinate.X % 32, playerWorldCoordinate.Z % 32);

        var context = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoordinate,
            RegionChunkSize,
            RegionSize,
            LandformMapByRegion,
            RegionMapSize,
            landforms,
            NumberOfOctaves);

        // Eroded terrain height with sea-level adjustment, as produced by the worldgen pipeline.
        var erosionDisplacement = CalculateErosionDisplacement(
            playerWorldCoordinate.X,
            playerWorldCoordinate.Z,
            context,
            blockColumnInChunkCoordinate);

        var (_, _, geoUp, oceanMapDistortion, columnNoise, alkaDisplacement) = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
            blockColumnInChunkCoordinate, playerWorldCoordinate, context, this,
            streamInfluence, heightDisplacementFromStream, erosionDisplacement, null);

        var riverTerrainInfluence = TerrainGenerationLib.GetRiverTerrainInfluenceAt(
            playerWorldCoordinate.X, playerWorldCoordinate.Z, false);

        geoUp = TerrainGenerationLib.ReduceUpheavalInRiverValleys(
            geoUp, riverTerrainInfluence.RiverLerp,
            oceanMapDistortion + alkaDisplacement + heightDisplacementFromStream + erosionDisplacement);
        
        var columnHeight = TerrainGenerationLib.CalculateColumnHeight(
            blockColumnInChunkCoordinate, 
            context, 
            landforms, 
            columnNoise, 
            geoUp,
            MapSizeY,
            streamInfluence,
            canyonNoiseReduction,
            riverTerrainInfluence.RiverLerp, 
            RiversCompatibility.RiverTerrainYThresholds,
            alkaDisplacement);

        var sampleTerrainYThreshold = WatershedsMod.SeaLevel;
        columnHeight = TerrainGenerationLib.ApplySeaLevelRiseAdjustmentWithClimate(
            blockColumnInChunkCoordinate, context, 32, columnHeight,
            playerWorldCoordinate, Distort2dx, Distort2dz, sampleTerrainYThreshold,
            bedAlpha);

        // Inside a river channel the column is capped at the carved bank target.
        if (riverTerrainInfluence.IsInsideChannel)
        {
            var bankDepth = (int)(riverTerrainInfluence.BankFactor * (MapSizeY - sampleTerrainYThreshold));
            var bankTarget = sampleTerrainYThreshold - bankDepth - 1;
            columnHeight = Math.Min(columnHeight, bankTarget);
        }

        return columnHeight;
    }

    /// <summary>
    /// Push velocity for a stream water block: zero when there is no sample, no flow direction or
    /// push is disabled. Example: magnitude 0.02, width factor 1, bank factor 0.25, bed alpha 0.5
    /// gives a multiplier of 0.625 and 0.0125; a stored direction of (707, 707) yields about
    /// (0.0088, 0, 0.0088).
    /// </summary>
    public static Vec3d CalculateStreamPushVector(StreamMapSample? streamSample)
    {
        // Early return if no stream influence
        if (streamSample == null || !streamSample.flowDirection.HasValue)
        {
            return new Vec3d(0, 0, 0);
        }

        // Check if push is enabled for this stream type
        var streamType = streamSample.streamType;
        if (!WatershedsConfigAccess.STREAM_WATER_PUSH_ENABLED(streamType))
        {
            return new Vec3d(0, 0, 0);
        }

        // Get configured magnitude and scale by flow width factor
        // At center of wide streams: WidthFactor ≈ 1.0 (full magnitude)
        // At edges of wide streams: WidthFactor ≈ 0.0 (minimal push)
        // For narrow streams: WidthFactor ≈ 1.0 everywhere
        var baseMagnitude = WatershedsConfigAccess.STREAM_WATER_PUSH_MAGNITUDE(streamType);
        var widthFactor = streamSample.WidthFactor;
        var magnitude = baseMagnitude * widthFactor;

        // Scale push by lateral position (bedAlpha): deepest flow at channel center pushes
        // hard; sides/banks pushes much less. The configurable speed factor at the bank sets
        // the minimum fraction of push retained there.
        var bankPushSpeedFactor = WatershedsConfigAccess.STREAM_WATER_PUSH_BANK_SPEED_FACTOR(streamType);
        // Bed alpha 0 keeps only the bank factor; bed alpha 1 keeps the full magnitude.
        var bedPushMultiplier = bankPushSpeedFactor + streamSample.bedAlpha * (1f - bankPushSpeedFactor);
        magnitude *= bedPushMultiplier;

        // Convert flow direction (scaled by 1000) to normalized unit vector
        var flowDirX = streamSample.flowDirection.Value.X / 1000.0f;
        var flowDirZ = streamSample.flowDirection.Value.Z / 1000.0f;

        // Apply magnitude to the unit direction vector
        // Result is a velocity vector pointing in the flow direction with configured magnitude
        return new Vec3d(flowDirX * magnitude, 0, flowDirZ * magnitude);
    }

    /// <summary>
    /// Serializes this chunk's flow magnitude as a double under "watershedFlowMagnitude"; nothing
    /// is stored without a watershed chunk.
    /// </summary>
    private static void StoreWatershedFlowInChunkModdata(
        IServerChunk chunk,
        SmallWatershedChunk? watershedChunk)
    {
        if (chunk == null || watershedChunk == null)
        {
            return;
        }

        var flowMagnitude = GetChunkFlowMagnitude(watershedChunk);
        var moddataBytes = SerializerUtil.Serialize(flowMagnitude);
        chunk.SetModdata("watershedFlowMagnitude", moddataBytes);
    }

    /// <summary>
    /// Stores each column's surface Y from the final rain height map and a groundwater depth
    /// bilerped from the flow magnitudes of this chunk and its +X, +Z and +X+Z neighbours. With
    /// groundwater enabled the neighbours are first generated to the small water flow stage;
    /// otherwise missing neighbours count as 0.
    /// </summary>
    private static void StoreGroundwaterDataInChunkModdata(
        IServerChunk chunk,
        SmallWatershedChunk? watershedChunk,
        ushort[] rainHeightMap,
        SmallChunkMapCoordinate currentChunkCoordinate)
    {
        if (chunk == null || rainHeightMap == null)
        {
            return;
        }

        var groundwaterData = new GroundwaterColumnData(32);
        var currentFlowMagnitude = GetChunkFlowMagnitude(watershedChunk);

        var flowMagnitudeNextX = 0d;
        var flowMagnitudeNextZ = 0d;
        var flowMagnitudeNextXZ = 0d;
        var watershedGeneration = WatershedsMod.Instance?.watershedGeneration;
        if (watershedGeneration != null)
        {
            if (WatershedsConfigAccess.GROUNDWATER_ENABLED)
            {
                watershedGeneration.EnsureSmallChunkAtStage(
                    currentChunkCoordinate.X + 1,
                    currentChunkCoordinate.Z,
                    GenerationStage.SmallWaterFlow);
                watershedGeneration.EnsureSmallChunkAtStage(
                    currentChunkCoordinate.X + 1,
                    currentChunkCoordinate.Z + 1,
                    GenerationStage.SmallWaterFlow);
                watershedGeneration.EnsureSmallChunkAtStage(
                    currentChunkCoordinate.X,
                    currentChunkCoordinate.Z + 1,
                    GenerationStage.SmallWaterFlow);
            }

            flowMagnitudeNextX = GetNeighborFlowMagnitude(currentChunkCoordinate.X + 1, currentChunkCoordinate.Z);
            flowMagnitudeNextXZ = GetNeighborFlowMagnitude(currentChunkCoordinate.X + 1, currentChunkCoordinate.Z + 1);
            flowMagnitudeNextZ = GetNeighborFlowMagnitude(currentChunkCoordinate.X, currentChunkCoordinate.Z + 1);
        }
        
        for (var z = 0; z < 32; z++)
        {
            for (var x = 0; x < 32; x++)
            {
                var index = z * 32 + x;
                // Store surface height (end of each column)
                groundwaterData.SurfaceY[index] = rainHeightMap[index];

                // Dividing by 31 makes column 31 take the neighbour's value exactly, so depths
                // line up across the chunk edge.
                var alphaX = x / 31.0f;
                var alphaZ = z / 31.0f;

                // Bilerp: with current 0 and +X at 100, column x 31, z 0 gets 100.
                var lerpX = Lerp(currentFlowMagnitude, flowMagnitudeNextX, alphaX);
                var lerpZ = Lerp(flowMagnitudeNextZ, flowMagnitudeNextXZ, alphaX);

                var lerpXZ = Lerp(lerpX, lerpZ, alphaZ);

                var depth = CalculateGroundwaterDepth(lerpXZ);
                groundwaterData.GroundwaterDepth[index] = (byte)Math.Clamp(depth, 0, 255);
            }
        }

        var moddataBytes = SerializerUtil.Serialize(groundwaterData);
        chunk.SetModdata("watershedGroundwater", moddataBytes);
    }

    /// <summary>
    /// No chunk gives 0, a drain chunk the fixed drain magnitude, otherwise the last flow stage
    /// magnitude or 0.
    /// </summary>
    private static double GetChunkFlowMagnitude(SmallWatershedChunk? watershedChunk)
    {
        if (watershedChunk == null)
        {
            return 0;
        }

        if (watershedChunk.Type.IsDrainType())
        {
            return DrainChunkFlowMagnitude;
        }

        return watershedChunk.WaterFlowData?.CurrentLastFlowStage?.Magnitude ?? 0;
    }

    /// <summary>
    /// Looks up an existing neighbour without generating it; not found gives 0.
    /// </summary>
    private static double GetNeighborFlowMagnitude(int chunkX, int chunkZ)
    {
        var chunkCoordinate = new SmallChunkMapCoordinate(chunkX, chunkZ);
        var result = WatershedGeneration.TryFindChunkWithCoordinates(chunkCoordinate, out var neighborChunk);
        if (result != TryFindChunkResult.Found)
        {
            return 0;
        }

        return GetChunkFlowMagnitude(neighborChunk);
    }

    private static double Lerp(double a, double b, double t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Linear up to the threshold, then capped. Threshold 200, maximum 10, flow 50 gives 0.25 * 10
    /// = 2.5, truncated to 2.
    /// </summary>
    private static int CalculateGroundwaterDepth(double flow)
    {
        if (flow <= 0)
        {
            return 0;
        }

        var normalized = Math.Min(flow / WatershedsConfigAccess.GROUNDWATER_FLOW_THRESHOLD, 1.0);
        return (int)(normalized * WatershedsConfigAccess.GROUNDWATER_MAX_DEPTH);
    }

    /// <summary>
    /// Resets the coastal and exclusion state set up during chunk generation and releases the
    /// per-thread buffers.
    /// </summary>
    public override void Dispose()
    {
        StoryStructureCoastalOverride.Reset();
        StoryStructureStreamExclusion.Reset();
        
        TempDataThreadLocal?.Dispose();
        TempDataThreadLocal = null;
        
        base.Dispose();
    }

    /// <summary>
    /// Record struct equality compares all four parts, so it works as a dictionary key for
    /// per-stream heights.
    /// </summary>
    private readonly record struct SingleStreamHeightKey(
        ChunkScale Scale,
        int DrainX,
        int DrainZ,
        WorldMapCoordinate Coordinate);

    /// <summary>
    /// Everything water placement needs for one column from one stream, captured during the
    /// parallel pass so the sequential placement does no further sampling.
    /// </summary>
    public readonly record struct BlockColumnWaterInfo
    {
        public MapCoordinate BlockColumnInChunkCoordinate { get; init; }
        public WorldMapCoordinate WorldCoordinate { get; init; }
        public StreamMapSample StreamSample { get; init; }
        /// <summary>
        /// All-streams post-stream height of the column itself.
        /// </summary>
        public int BlockColumnCenterHeight { get; init; }
        /// <summary>
        /// Lowest sampled bank at or downstream of the nearest curve point; null when none exists.
        /// </summary>
        public int? UpstreamBankCeiling { get; init; }
        /// <summary>
        /// Bank heights with only this stream system applied; null when the sample has no bank
        /// point on that side.
        /// </summary>
        public int? NearestLeftBankHeight { get; init; }
        public int? NearestRightBankHeight { get; init; }
        /// <summary>
        /// All-streams bank heights, set only at a tributary mouth;
        /// SinkBankHeightTowardReceivingParentAtTribuatryMouth lowers the bank toward them.
        /// </summary>
        public int? NearestLeftBankHeightAllStreams { get; init; }
        public int? NearestRightBankHeightAllStreams { get; init; }
    }
}
