/*
 * Connects to the companion terrain mod's river coast map, found only through reflection. Init
 * runs InitCore, which finds the CoastMap, mod-system and landform-height types. It then
 * constructs one shared CoastMap, copies sizes, the map and landforms into the mod system's
 * fields, and gives the map its landform thresholds and height noise. Available is set only after
 * all of that succeeds. Afterwards, OnOceanLayersRebuilt swaps the ocean generator inside that
 * instance, and OnMapRegionGen builds and stores each region's coast map. GetCornersForChunk reads
 * four corner values, building the map lazily when a region lacks one. Every call into the shared
 * CoastMap is serialised on _coastLock.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.WorldGen;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches
{
    // Talks to TerraPrety via reflection so it never becomes a hard dependency.
    // Builds a per-region coast map through TerraPrety's CoastMap, fed with the
    // Watersheds ocean generator, and stores it in the region's mod maps.
    internal static class TerraPretyCoastMapBridge
    {
        const string CoastMapModMapKey = "TerraPretyCoastMap";

        /// <summary>
        /// Setting the maps and then generating are two separate calls on one shared instance, so
        /// both must happen under this lock, together with any swap of its ocean generator.
        /// </summary>
        static readonly object _coastLock = new();

        static ILogger _logger;

        /// <summary>
        /// Ocean generator captured at init. It is the fallback when a GenMaps has none.
        /// </summary>
        static MapLayerBase _watershedsOceanGen;

        static object _coastMap;

        static FieldInfo _oceanGenMapField;

        static MethodInfo _setCoastAndLandformMaps;
        static MethodInfo _genLayerAndAddToCache;

        // Coast map cells per region axis.
        static int _noiseSizeCoast;

        public static bool Available { get; private set; }

        /// <summary>
        /// A null genMaps, or one without an ocean generator, falls back to the captured one. This
        /// fallback is null before init.
        /// </summary>
        public static MapLayerBase ResolveOceanGen(GenMaps genMaps)
        {
            return genMaps?.oceanGen ?? _watershedsOceanGen;
        }

        public static void Init(ICoreServerAPI sapi, WatershedsGenMaps genMaps)
        {
            Reset();

            // Runs only in the companion mod's rivers generation mode and only for the standard
            // world type. Otherwise everything stays reset.
            if (!WatershedsMod.IsTerraPretyRiversGen) return;

            if (sapi.WorldManager.SaveGame.WorldType != "standard") return;

            _logger = sapi.Logger;
            try
            {
                InitCore(sapi, genMaps);
            }
            catch (Exception e)
            {
                Reset();
                sapi.Logger.Error(e);
            }
        }

        static void InitCore(ICoreServerAPI sapi, WatershedsGenMaps genMaps)
        {
            var coastMapType = AccessTools.TypeByName("TerraPrety.Rivers.CoastMap");
            var modSystemType = AccessTools.TypeByName("TerraPrety.TerraPretyModSystem");
            var landformHeightType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
            // Any missing type, system, method or constructor ends init quietly with Available
            // still false.
            if (coastMapType == null || modSystemType == null || landformHeightType == null) return;

            var modSystem = sapi.ModLoader.GetModSystem(modSystemType.FullName);
            if (modSystem == null) return;

            var landformMap =
                AccessTools.Field(landformHeightType, "landforms")?.GetValue(null) as LandformsWorldProperty;
            if (landformMap == null) return;

            _setCoastAndLandformMaps =
                AccessTools.Method(coastMapType, "SetCoastAndLandformMaps");

            _genLayerAndAddToCache =
                AccessTools.Method(coastMapType, "GenLayerAndAddToCache");

            var setThresholdAndNoise = AccessTools.Method(coastMapType, "SetThresholdAndNoise");
            var coastMapConstructor = AccessTools.Constructor(coastMapType,
                new[] { typeof(long), typeof(int), typeof(ICoreServerAPI) });
            if (_setCoastAndLandformMaps == null || _genLayerAndAddToCache == null ||
                setThresholdAndNoise == null || coastMapConstructor == null) return;

            // Coast cells per region axis. For example, a 512-block region with a scale of 16
            // gives 32.
            _noiseSizeCoast = sapi.WorldManager.RegionSize / TerraGenConfig.landformMapScale;
            // Regions across the map, rounded up. For example, 1000 / 512 gives 2.
            int regionmapSize = (int)System.Math.Ceiling((double)sapi.WorldManager.MapSizeX / sapi.WorldManager.RegionSize);

            _watershedsOceanGen = genMaps.oceanGen;

            _coastMap = coastMapConstructor
                .Invoke(new object[] { sapi.WorldManager.Seed + 1873L, _noiseSizeCoast, sapi });

            _oceanGenMapField = AccessTools.Field(coastMapType, "OceanGenMap");
            // Stops if the constructed CoastMap has no ocean generator.
            if (_oceanGenMapField?.GetValue(_coastMap) == null) return;

            // Each field write is skipped silently if that field does not exist on the mod system.
            // The rivers noise size gets the same value as the coast size.
            AccessTools.Field(modSystemType, "NoiseSizeCoast")?.SetValue(modSystem, _noiseSizeCoast);
            AccessTools.Field(modSystemType, "NoiseSizeRivers")?.SetValue(modSystem, _noiseSizeCoast);
            AccessTools.Field(modSystemType, "regionMapSize")?.SetValue(modSystem, regionmapSize);
            AccessTools.Field(modSystemType, "CoastMap")?.SetValue(modSystem, _coastMap);
            AccessTools.Field(modSystemType, "landforms")?.SetValue(modSystem, landformMap);

            // Terrain Y thresholds indexed exactly like the landform list, so landform indices
            // stay aligned.
            var worldgenConfigs = new float[landformMap.LandFormsByIndex.Length][];
            for (var i = 0; i < landformMap.LandFormsByIndex.Length; i++)
                worldgenConfigs[i] = landformMap.LandFormsByIndex[i].TerrainYThresholds;

            // The ratio is never below 1. For example, a map height of 576 gives (576 - 64) / 256
            // = 2, which halves the noise frequency, and heights up to 320 keep a ratio of 1.
            float ratio = System.Math.Max(1f, (sapi.WorldManager.MapSizeY - 64) / 256f);
            var heightNoiseGenerator = NewNormalizedSimplexFractalNoise.FromDefaultOctaves(
                9, 0.00030618621784789723 / ratio, 0.9, sapi.WorldManager.Seed);

            setThresholdAndNoise.Invoke(_coastMap, new object[] { worldgenConfigs, heightNoiseGenerator });

            Available = true;
        }

        public static void OnOceanLayersRebuilt(MapLayerBase oceanGen)
        {
            if (!Available) return;

            // Held so the ocean generator cannot be swapped in the middle of a region build.
            lock (_coastLock)
                _oceanGenMapField.SetValue(_coastMap, oceanGen);
        }

        public static void OnMapRegionGen(IMapRegion mapRegion, int regionX, int regionZ)
        {
            if (!Available) return;

            // On failure the region gets no coast map. GetCornersForChunk then tries to build one
            // lazily.
            try
            {
                var coastMap = BuildCoastMapForRegion(mapRegion, regionX, regionZ);

                lock (_coastLock)
                    mapRegion.ModMaps[CoastMapModMapKey] = coastMap;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        // Feeds the region's ocean and smoothed landform maps into the CoastMap and
        // generates one extra row and column past the region border.
        static IntDataMap2D BuildCoastMapForRegion(IMapRegion mapRegion, int regionX, int regionZ)
        {
            var landformMap = mapRegion.LandformMap;
            // Smoothed landform weights built from the region's padded landform map, passed to the
            // CoastMap with the inner size.
            var landformSmoothing = new LerpedWeightedIndex2DMap(landformMap.Data, landformMap.Size,
                TerraGenConfig.landFormSmoothingRadius, landformMap.TopLeftPadding,
                landformMap.BottomRightPadding);

            var landformSize = landformMap.InnerSize;

            // One extra row and column, matching BottomRightPadding = 1. This lets the last chunk
            // read its right and bottom corners from this region's map.
            var size = _noiseSizeCoast + 1;

            int[] colored;
            lock (_coastLock)
            {
                _setCoastAndLandformMaps.Invoke(_coastMap, new object[]
                    { mapRegion.OceanMap, landformSmoothing, landformSize, _noiseSizeCoast });

                // The origin is given in coast cells, so region 3 with 32 cells per axis starts at
                // cell 96.
                colored = (int[])_genLayerAndAddToCache.Invoke(_coastMap, new object[]
                    { regionX * _noiseSizeCoast, regionZ * _noiseSizeCoast, size, size });
            }

            return new IntDataMap2D { Data = colored, Size = size, BottomRightPadding = 1 };
        }

        // The coast map corners for one chunk; builds the region's coast map on demand
        // when it is missing.
        public static TpCoastCorners GetCornersForChunk(IMapRegion mapRegion, int chunkX, int chunkZ,
            int regionChunkSize)
        {
            // The default value has Available false, which tells callers there is no coast data.
            if (!Available || mapRegion == null) return default;

            IntDataMap2D coast;
            bool found;
            lock (_coastLock)
                found = mapRegion.ModMaps.TryGetValue(CoastMapModMapKey, out coast);
            if (!found || coast?.Data == null)
            {
                // The region is found by division, the same way as for the chunk's offset below.
                coast = TryBuildLazily(mapRegion, chunkX / regionChunkSize, chunkZ / regionChunkSize);
                if (coast == null) return default;
            }

            var unscaledX = chunkX % regionChunkSize;
            var unscaledZ = chunkZ % regionChunkSize;

            // Example: an inner size of 32 with 16 chunks per region gives a scale of 2, so chunk
            // 5 reads cells 10 and 12 on each axis.
            var regionMapScale = (float)coast.InnerSize / regionChunkSize;
            return new TpCoastCorners(
                coast.GetUnpaddedInt((int)(unscaledX * regionMapScale), (int)(unscaledZ * regionMapScale)),
                coast.GetUnpaddedInt((int)(unscaledX * regionMapScale + regionMapScale),
                    (int)(unscaledZ * regionMapScale)),
                coast.GetUnpaddedInt((int)(unscaledX * regionMapScale), (int)(unscaledZ * regionMapScale + regionMapScale)),
                coast.GetUnpaddedInt((int)(unscaledX * regionMapScale + regionMapScale),
                    (int)(unscaledZ * regionMapScale + regionMapScale)));
        }

        static IntDataMap2D TryBuildLazily(IMapRegion mapRegion, int regionX, int regionZ)
        {
            try
            {
                lock (_coastLock)
                {
                    // Returns a map that another thread may have stored since the caller's check.
                    // The build itself happens outside this lock.
                    if (mapRegion.ModMaps.TryGetValue(CoastMapModMapKey, out var lazyCoast) &&
                        lazyCoast?.Data != null)
                        return lazyCoast;
                }

                // Without both landform and ocean data no map can be built, so the caller receives
                // default corners.
                if (mapRegion.LandformMap?.Data == null || mapRegion.OceanMap?.Data == null)
                    return null;

                var coast = BuildCoastMapForRegion(mapRegion, regionX, regionZ);

                lock (_coastLock)
                    mapRegion.ModMaps[CoastMapModMapKey] = coast;
                // Marks the region for saving so the lazily built map is persisted with it.
                mapRegion.DirtyForSaving = true;
                return coast;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Clears every resolved handle and the shared CoastMap, so later calls return early until
        /// Init succeeds again.
        /// </summary>
        public static void Reset()
        {
            Available = false;
            _logger = null;
            _watershedsOceanGen = null;
            _coastMap = null;
            _oceanGenMapField = null;
            _setCoastAndLandformMaps = null;
            _genLayerAndAddToCache = null;
            _noiseSizeCoast = 0;
        }
    }
}

namespace Watersheds.Patches
{
    // The four corner coast map samples covering one chunk.
    public readonly struct TpCoastCorners
    {
        /// <summary>
        /// False only in the default value. Every constructed instance has it set to true.
        /// </summary>
        public readonly bool Available;
        public readonly int UpLeft, UpRight, BotLeft, BotRight;

        public TpCoastCorners(int upLeft, int upRight, int botLeft, int botRight)
        {
            Available = true;
            UpLeft = upLeft;
            UpRight = upRight;
            BotLeft = botLeft;
            BotRight = botRight;
        }
    }
}
