/*
 * Replaces the vanilla per-column block layering with a copy that adds stream and coastal
 * behaviour. The Harmony prefix first collects the stream maps that reach the chunk into
 * per-thread lists. It then walks all 32×32 columns and computes climate, forest and beach values
 * for each one. For stone or liquid rock surfaces it finds the strongest stream influence and
 * raises arid rock below sea level. It then publishes the column's coastal lowland value to the
 * LoadBlockLayers prefix and calls the private vanilla PutLayers, GenBeach and PlaceTallGrass
 * through cached delegates. The per-thread lists and TerrainPassStreamMaps are emptied after every
 * chunk, even when generation throws.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using static Watersheds.WorldGen.Mapping;
using Watersheds.WorldGen.StreamSystems.StreamMapping;

namespace Watersheds.Patches; 

[HarmonyPatch(typeof(GenBlockLayers), "OnChunkColumnGeneration")]
public class GenBlockLayersOnChunkColumnGenerationReplacementPatch 
{
    #region Reflection Cache

    // Thread-local storage
    [ThreadStatic] private static List<SmallStreamMap> ts_smallStreamMaps;
    /// <summary>
    /// A [ThreadStatic] field's initializer runs on only one thread, so these lists start null on
    /// every other thread and are created lazily on first use. They are reused for later chunks on
    /// the same thread, which is why they are cleared after each chunk.
    /// </summary>
    [ThreadStatic] private static List<LargeStreamMap> ts_largeStreamMaps;
    [ThreadStatic] private static List<MassiveStreamMap> ts_massiveStreamMaps;

    /// <summary>
    /// River distances from 1 to this radius scale the seabed raise linearly; distance 0 cancels
    /// it.
    /// </summary>
    private const int RiverRaiseSuppressionRadiusBlocks = 10;

    /// <summary>
    /// These getters read private GenBlockLayers state each time a chunk is generated, so the
    /// vanilla instance's random source, noise and config are used unchanged.
    /// </summary>
    private static readonly Func<GenBlockLayers, LCGRandom> s_getRnd = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, LCGRandom>("rnd", true);
    
    private static readonly Func<GenBlockLayers, ICoreServerAPI> s_getApi = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, ICoreServerAPI>("api", true);
    
    private static readonly Func<GenBlockLayers, int> s_getMapheight = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, int>("mapheight", true);
    
    private static readonly Func<GenBlockLayers, object> s_getBlockLayerConfig = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, object>("blockLayerConfig", false);
    
    private static readonly Func<GenBlockLayers, SimplexNoise> s_getDistort2dx = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, SimplexNoise>("distort2dx", false);
    
    private static readonly Func<GenBlockLayers, SimplexNoise> s_getDistort2dz = 
        CompiledReflection.InstanceFieldGetter<GenBlockLayers, SimplexNoise>("distort2dz", false);

    /// <summary>
    /// The config field's type is resolved once, at class initialization. If no getter can be
    /// built, the transition size falls back to 0, which makes posRand 0 for every column.
    /// </summary>
    private static readonly Func<object, float> s_getTransitionSize =
        CompiledReflection.ObjectFieldGetter<float>(
            typeof(GenBlockLayers).GetField("blockLayerConfig", CompiledReflection.Public)?.FieldType,
            "blockLayerTransitionSize") ?? (_ => 0f);


    // Delegate types
    private delegate int PutLayersDelegate(
        GenBlockLayers instance,
        double posRand, 
        int lx, 
        int lz, 
        int posyoffs, 
        BlockPos pos,
        IServerChunk[] chunks, 
        float rainRel, 
        float temp, 
        int unscaledTemp, 
        ushort[] heightMap, 
        int biome);

    /// <summary>
    /// Like PutLayersDelegate, these signatures take the GenBlockLayers instance as their first
    /// parameter so that Delegate.CreateDelegate can bind them as open instance delegates over the
    /// private methods. A parameter mismatch makes CreateDelegate throw during class
    /// initialization.
    /// </summary>
    private delegate void GenBeachDelegate(
        GenBlockLayers instance,
        int x, 
        int posY, 
        int z, 
        IServerChunk[] chunks, 
        float rainRel, 
        float temp, 
        float beachRel, 
        int topRockId);

    private delegate void PlaceTallGrassDelegate(
        GenBlockLayers instance,
        int x, int posY, int z,
        IServerChunk[] chunks, 
        float rainRel, 
        float tempRel, 
        float temp, 
        float forestRel, 
        int biome
    );

    // Cached compiled delegates
    private static readonly PutLayersDelegate s_putLayers = 
        (PutLayersDelegate)Delegate.CreateDelegate(
            typeof(PutLayersDelegate), 
            typeof(GenBlockLayers).GetMethod("PutLayers", CompiledReflection.Private));
    
    /// <summary>
    /// If GetMethod finds no match, CreateDelegate throws while this class initializes, so the
    /// patch fails as a whole rather than column by column.
    /// </summary>
    private static readonly GenBeachDelegate s_genBeach = 
        (GenBeachDelegate)Delegate.CreateDelegate(
            typeof(GenBeachDelegate), 
            typeof(GenBlockLayers).GetMethod("GenBeach",CompiledReflection.Private)!);

    private static readonly PlaceTallGrassDelegate s_placeTallGrass =
        (PlaceTallGrassDelegate)Delegate.CreateDelegate(
            typeof(PlaceTallGrassDelegate),
            typeof(GenBlockLayers).GetMethod("PlaceTallGrass", CompiledReflection.Public)!);

    #endregion

    /// <summary>
    /// Returning false skips the vanilla method completely, so all layering for the chunk happens
    /// in OnChunkColumnGenerationCopy. Returning true leaves vanilla untouched while the mod config
    /// is not loaded.
    /// </summary>
    [Obsolete]
    public static bool Prefix(GenBlockLayers __instance, IChunkColumnGenerateRequest request)
    {
        if (WatershedsConfigAccess.InstanceOrNull == null) //Don't apply if no configs
        {
            return true;
        }

        OnChunkColumnGenerationCopy(__instance, request);
        return false;
    }

    [Obsolete]
    public static void OnChunkColumnGenerationCopy(
        GenBlockLayers instance, 
        IChunkColumnGenerateRequest request
    ) {
        IServerChunk[] chunks = request.Chunks;
        int chunkX = request.ChunkX;
        int chunkZ = request.ChunkZ;
        
        List<SmallStreamMap>  smallStreamMapsForChunk  = ts_smallStreamMaps  ??= new List<SmallStreamMap>(8);
        List<LargeStreamMap>  largeStreamMapsForChunk  = ts_largeStreamMaps  ??= new List<LargeStreamMap>(8);
        List<MassiveStreamMap> massiveStreamMapsForChunk = ts_massiveStreamMaps ??= new List<MassiveStreamMap>(8);

        // Fills the three lists with the small, large and massive stream maps whose influence
        // reaches this chunk; each column then samples them.
        StreamInfluenceSampling.CollectStreamMapsInfluencingChunk(
            new SmallChunkMapCoordinate(chunkX, chunkZ),
            smallStreamMapsForChunk,
            largeStreamMapsForChunk,
            massiveStreamMapsForChunk);

        // The finally block ensures that stream maps gathered for this chunk never leak into the
        // next chunk generated on the same thread, even if a column throws.
        try
        {
            GenerateBlockLayerColumns(
                instance,
                chunks,
                chunkX,
                chunkZ,
                smallStreamMapsForChunk,
                largeStreamMapsForChunk,
                massiveStreamMapsForChunk);
        }
        finally
        {
            Watersheds.WorldGen.StreamSystems.StreamMapping.TerrainPassStreamMaps.Clear();
            smallStreamMapsForChunk.Clear();
            largeStreamMapsForChunk.Clear();
            massiveStreamMapsForChunk.Clear();
        }
    }

    [Obsolete]
    private static void GenerateBlockLayerColumns(
        GenBlockLayers instance,
        IServerChunk[] chunks,
        int chunkX,
        int chunkZ,
        List<SmallStreamMap> smallStreamMapsForChunk,
        List<LargeStreamMap> largeStreamMapsForChunk,
        List<MassiveStreamMap> massiveStreamMapsForChunk)
    {
        LCGRandom rnd = s_getRnd.Invoke(instance);
        ICoreServerAPI api = s_getApi.Invoke(instance);
        int mapheight = s_getMapheight.Invoke(instance);
        object blockLayerConfig = s_getBlockLayerConfig.Invoke(instance);
        SimplexNoise distort2dx = s_getDistort2dx.Invoke(instance);
        SimplexNoise distort2dz = s_getDistort2dz.Invoke(instance);

        // Seeding from the chunk coordinates makes the random draws that vanilla makes during this
        // chunk repeat for the same chunk.
        rnd.InitPositionSeed(chunkX, chunkZ);

        float transition_size = s_getTransitionSize(blockLayerConfig);

        // Get map data
        IMapChunk mapchunk = chunks[0].MapChunk;
        IMapRegion mapregion = mapchunk.MapRegion;
        IntDataMap2D climateMap = mapregion.ClimateMap;
        IntDataMap2D biomeMap = mapregion.BiomeMap;
        ushort[] columnRainRelativeHeightMap = mapchunk.RainHeightMap;
        ushort[] worldGenTerrainHeightMap = mapchunk.WorldGenTerrainHeightMap;

        // This is the number of chunks per region side. For example, RegionSize 512 gives 16, and
        // chunkX 37 then gives chunkXMod 5.
        int regionChunkSize = api.WorldManager.RegionSize / 32;
        int chunkXMod = chunkX % regionChunkSize;
        int chunkZMod = chunkZ % regionChunkSize;

        // This is the number of climate-map pixels per chunk. For example, an InnerSize of 32 over
        // 16 chunks gives 2.0, so each column advances 2/32 of a pixel.
        float climateDataToGenDataRatio = (float)climateMap.InnerSize / regionChunkSize;

        // BEACH MAP
        MapCoordinate chunkInRegionCoordinate = new MapCoordinate(chunkXMod, chunkZMod);
        
        RegionMapCorners corners = new RegionMapCorners(
            mapregion.ForestMap, regionChunkSize, chunkInRegionCoordinate);
        
        RegionMapCorners beachCorners = new RegionMapCorners(
            mapregion.BeachMap, regionChunkSize, chunkInRegionCoordinate);

        // WATERSHEDS: Get coastal lowland map (or defaults if disabled)
        RegionMapCorners coastalLowlandCorners = SampleCoastalLowlandCorners(
            api, chunkX, chunkZ, regionChunkSize, chunkInRegionCoordinate);

        // The river distance data is only read when the rivers mod is loaded. When it is null,
        // river suppression is skipped and the raise is not scaled down.
        ushort[] riverDistance = WatershedsMod.IsRiversLoaded 
            ? mapchunk.GetModdata<ushort[]>("riverDistance", null) 
            : null;

        BlockPos tmpPos = new BlockPos(0);

        for (int lX = 0; lX < 32; lX++)
        {
            for (int lZ = 0; lZ < 32; lZ++)
            {
                tmpPos.Set(chunkX * 32 + lX, 1, chunkZ * 32 + lZ);

                int biome = 0;
                if (biomeMap != null)
                {
                    // Maps the column to a biome pixel. For example, a scale of 2, chunkXMod 5 and
                    // lX 16 give (int)(10 + 1) = 11.
                    float biomeScale = (float)biomeMap.InnerSize / regionChunkSize;
                    biome = biomeMap.GetUnpaddedInt(
                        (int)(chunkXMod * biomeScale + lX / 32f * biomeScale), 
                        (int)(chunkZMod * biomeScale + lZ / 32f * biomeScale));
                }

                double distort = distort2dx.Noise(tmpPos.X, tmpPos.Z); 
                double distort2 = distort2dz.Noise(tmpPos.X, tmpPos.Z);

                // distX shifts the height passed to the temperature and rain functions, so noise
                // varies the climate between neighbouring columns of the same height.
                int distX = (int)(distort / 5);
                double posRand = (GameMath.MurmurHash3(tmpPos.X, 1, tmpPos.Z) / 2147483647.0 + 1.0) * transition_size; 

                // Row-major index into the 32×32 height maps: z × 32 + x.
                int index2d = lZ * 32 + lX;

                // Bounds check to prevent array index out of range
                if (index2d < 0 || index2d >= columnRainRelativeHeightMap.Length || 
                    index2d >= worldGenTerrainHeightMap.Length)
                {
                    api.Logger.Error($"[Watersheds] Array bounds violation: index {index2d} out of range [0, {columnRainRelativeHeightMap.Length})");
                    continue;
                }

                int surfaceY = columnRainRelativeHeightMap[index2d];

                // Columns at or above map height get no layers, stream effects or plants.
                if (surfaceY >= mapheight)
                {
                    continue;
                }

                // WATERSHEDS: normal blocklayer placement process
                int climate = climateMap.GetUnpaddedColorLerped(
                    chunkXMod * climateDataToGenDataRatio + climateDataToGenDataRatio * (lX + (float)distort) / 32,
                    chunkZMod * climateDataToGenDataRatio + climateDataToGenDataRatio * (lZ + (float)distort2) / 32
                );

                // The byte at bits 16 to 23 is passed as the temperature input, and bits 8 to 15
                // as the rainfall input. Temperature is given the height relative to sea level,
                // while rainfall is given the absolute height.
                int climateY = climate >> 16 & 0xff;
                float temp = Climate.GetScaledAdjustedTemperatureFloat(climateY, surfaceY - WatershedsMod.SeaLevel + distX);
                float tempRel = Climate.GetAdjustedTemperature(climateY, surfaceY - WatershedsMod.SeaLevel + distX) / 255f;
                float rainRel = Climate.GetRainFall((climate >> 8) & 0xff, surfaceY + distX) / 255f;
                // Bilinear blend of the chunk's four forest-map corners, scaled from 0..255 down
                // to 0..1.
                float forestRel = GameMath.BiLerp(corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight, lX / 32f, lZ / 32f) / 255f;
                
                // Keeps the rain-height surface, because surfaceY is replaced by PutLayers' return
                // value; the beach test and tall grass use this kept value.
                int unscaledRockSurfaceY = surfaceY;
                int rockSurfaceY = worldGenTerrainHeightMap[lZ * 32 + lX];
                int rockblockID = chunks[rockSurfaceY / 32].Data.GetBlockIdUnsafe(GenBlockLayers.ChunkIndex3d(lX, rockSurfaceY % 32, lZ));
                Block rockblock = api.World.Blocks[rockblockID];

                // Only columns topped by stone or liquid rock are layered. All other columns are
                // left exactly as the terrain pass made them.
                if (rockblock.BlockMaterial == EnumBlockMaterial.Stone || rockblock.BlockMaterial == EnumBlockMaterial.Liquid)
                {
                    // Calculate the strongest stream influence
                    WorldMapCoordinate tmpPos2d = new WorldMapCoordinate(tmpPos.X, tmpPos.Z);
                    // Starts from the default value and keeps the strongest influence found across
                    // all three map sizes at this block.
                    StrongestStreamInfluence streamInfluence = default;
                    streamInfluence.ConsiderStreamMaps(smallStreamMapsForChunk,  in tmpPos2d);
                    streamInfluence.ConsiderStreamMaps(largeStreamMapsForChunk,  in tmpPos2d);
                    streamInfluence.ConsiderStreamMaps(massiveStreamMapsForChunk,in tmpPos2d);

                    // The raise can rewrite this column's entry in worldGenTerrainHeightMap and
                    // place rock before PutLayers runs. rockSurfaceY is passed by value, so it is
                    // unchanged here.
                    if (!WatershedsMod.IsSeaLevelRiseEffectDisabled && rockSurfaceY < WatershedsMod.SeaLevel)
                    {
                        // If the current rock surface is lower than sea level, we want to "rise" up the sea floor, but only if it's arid
                        RaiseAridTerrainTowardSeaLevel(
                            chunks, 
                            lX, 
                            lZ, 
                            lZ * 32 + lX, 
                            worldGenTerrainHeightMap, 
                            riverDistance, 
                            rainRel, 
                            rockSurfaceY, 
                            rockblockID,
                            streamInfluence);
                    }
                    
                    // End of changes
                    tmpPos.Y = surfaceY;

                    // Noise at the mirrored coordinates gives an offset independent of distort; it
                    // is passed as PutLayers' posyoffs argument.
                    int sub = (int)(distort2dx.Noise(-tmpPos.X, -tmpPos.Z) / 4);

                    // This must be assigned before s_putLayers. The LoadBlockLayers prefix reads
                    // this thread-static value, so a stale value would come from the previous
                    // column on this thread.
                    GenBlockLayersLoadBlockLayersPatch.CurrentCoastalLowlandValue = GameMath.BiLerp(
                        coastalLowlandCorners.UpLeft, 
                        coastalLowlandCorners.UpRight, 
                        coastalLowlandCorners.BotLeft, 
                        coastalLowlandCorners.BotRight, 
                        lX / 32f, lZ / 32f);

                    surfaceY = s_putLayers(
                        instance,
                        posRand, 
                        lX, 
                        lZ, 
                        sub, 
                        tmpPos, 
                        chunks, 
                        rainRel, 
                        temp, 
                        climateY, 
                        columnRainRelativeHeightMap, 
                        biome
                    );

                    // Beaches are generated only when the kept surface sits exactly one block
                    // below sea level; for example, sea level 110 means a surface at 109.
                    if (unscaledRockSurfaceY == WatershedsMod.SeaLevel - 1)
                    {
                        float beachRel = GameMath.BiLerp(
                            beachCorners.UpLeft, 
                            beachCorners.UpRight, 
                            beachCorners.BotLeft, 
                            beachCorners.BotRight, 
                            lX / 32f, lZ / 32f) / 255f;

                        s_genBeach(instance, lX, unscaledRockSurfaceY, lZ, chunks, rainRel, temp, beachRel, rockblockID);
                    }

                    // Any nonzero stream-bed weight suppresses tall grass, including at the faded
                    // edge of a bed.
                    bool supressTallGrass = streamInfluence.BedAlpha > 0;
                    if (!supressTallGrass)
                    {
                        s_placeTallGrass(instance, lX, unscaledRockSurfaceY, lZ, chunks, rainRel, tempRel, temp, forestRel, biome);
                    }

                    // avoid destroying a tree trunk at the sea level
                    int air = 0;
                    while (surfaceY >= WatershedsMod.SeaLevel - 1)
                    {
                        int blockIndex = GenBlockLayers.ChunkIndex3d(lX, surfaceY % 32, lZ);
                        int belowID = chunks[surfaceY / 32].Data.GetBlockIdUnsafe(blockIndex);

                        if (belowID == 0) // air
                        {
                            air++;
                        }
                        else
                        {
                            if (air >= 8) break;
                            air = 0;
                        }

                        surfaceY--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds per-chunk corner values from a blurred, cached coastal map for the chunk's region. It
    /// returns default when the slope feature is off or there is no coastal generator.
    /// </summary>
    private static RegionMapCorners SampleCoastalLowlandCorners(
        ICoreServerAPI api, 
        int chunkX, 
        int chunkZ, 
        int regionChunkSize, 
        MapCoordinate chunkInRegionCoordinate)
    {
        if (!WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED || 
            WatershedsMod.Instance?.CoastalGenerator == null)
        {
            return default;
        }

        MapCoordinate region = new MapCoordinate(
            chunkX / regionChunkSize, 
            chunkZ / regionChunkSize);
        
        // The cache is keyed by region and the "coastal" name, with the configured blur radius and
        // the ocean map scale, so chunks in the same region share one map.
        IntDataMap2D coastalMap = ThreadSafeRegionCache.GetRegionMap(
            region, 
            api.WorldManager.RegionSize, 
            WatershedsConfigAccess.COASTAL_EROSION_SLOPE_BLUR_RADIUS, 
            TerraGenConfig.oceanMapScale, 
            WatershedsMod.Instance.CoastalGenerator, 
            "coastal");

        return new RegionMapCorners(coastalMap, regionChunkSize, chunkInRegionCoordinate);
    }

    /// <summary>
    /// Adds rock above a below-sea-level rock surface in dry columns and raises the height map to
    /// match. Worked example: rainRel 0.2 gives (0.5 − 0.2) × 40 = 12; a river distance of 5 halves
    /// that to 6; rock at 100 with sea level 110 caps it at min(6, 10) = 6; a bed alpha of 0.5
    /// leaves 3. Blocks are then placed at 100, 101 and 102, and the height map becomes max(102,
    /// original).
    /// </summary>
    private static void RaiseAridTerrainTowardSeaLevel(
        IServerChunk[] chunks,
        int x,
        int z,
        int columnIndex,
        ushort[] worldGenTerrainHeightMap,
        ushort[] riverDistances,
        float rainRel,
        int rockySurfaceY,
        int rockblockID,
        in StrongestStreamInfluence streamInfluence)
    {
        // Columns with rainRel of 0.5 or more get a deficit of 0 and are not raised.
        float deficit = Math.Max(0f, (0.5f - rainRel) * 40f);
        deficit *= RiverProximityRaiseSuppression(riverDistances, columnIndex);
        // Capping at the gap to sea level keeps the fill from rising above sea level. The int
        // casts here and below truncate the value.
        deficit = (int)Math.Min(deficit, WatershedsMod.SeaLevel - rockySurfaceY);
        float streamBedAlpha = streamInfluence.BedAlpha;
        deficit = (int)(deficit * (1 - streamBedAlpha));

        int original = worldGenTerrainHeightMap[columnIndex];
        // Math.Max means the height map is never lowered by this method.
        worldGenTerrainHeightMap[columnIndex] = (ushort)Math.Max(rockySurfaceY + deficit - 1, original);

        // Filling starts at the rock surface block itself and moves upward. Clearing the fluid on
        // each block keeps water out of the placed rock.
        while(deficit-- > 0) {
            int blockIndex = GenBlockLayers.ChunkIndex3d(x, rockySurfaceY % 32, z);
            IChunkBlocks chunkBlocks = chunks[rockySurfaceY / 32].Data;
            chunkBlocks.SetBlockUnsafe(blockIndex, rockblockID);
            chunkBlocks.SetFluid(blockIndex, 0);
            rockySurfaceY++;
        }
    } 
    
    /// <summary>
    /// Returns a multiplier for the raise: 1 with no river data, 0 on a river, distance/10 for
    /// distances 1 to 10 (for example, 4 gives 0.4), and 1 beyond that.
    /// </summary>
    private static float RiverProximityRaiseSuppression(ushort[] riverDistances, int columnIndex)
    {
        if (riverDistances == null)
        {
            return 1f;
        }

        ushort normalizedDistance = riverDistances[columnIndex];
        if (normalizedDistance == 0)
        {
            return 0f;
        }

        if (normalizedDistance <= RiverRaiseSuppressionRadiusBlocks)
        {
            return normalizedDistance / (float)RiverRaiseSuppressionRadiusBlocks;
        }

        return 1f;
    }
}
