/*
 * Connects the world generator to the Rivers add-on entirely through reflection, so there is no
 * compile-time reference to it. Initialize looks up Rivers types, methods and fields, stops
 * Rivers' own server-side terrain generator, and caches its config. Until that succeeds, every
 * public entry point does nothing or returns a neutral answer. During generation,
 * GetRiverInfluenceForChunk turns Rivers samples into per-column influence arrays, which callers
 * store with CacheChunkRiverInfluence and which the unload event evicts. River queries check that
 * shared cache first and otherwise fall back to live Rivers segment geometry, measured in
 * region-local coordinates; stream length caps come from the width of the nearest segment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.Config;
using Watersheds.WorldGen.Terrain;

namespace Watersheds.Patches
{
    /// <summary>
    /// Compatibility layer for Rivers mod integration.
    /// Uses reflection to access Rivers classes without requiring a direct project reference.
    /// </summary>
    public static class RiversCompatibility
    {
        // Cache types and methods via reflection
        private static Type? _riversApiType;
        /// <summary>
        /// Resolved by name in Initialize; CacheRiverModConfig also uses it to read the static
        /// Loaded config and its fields.
        /// </summary>
        private static Type? _riverConfigType;
        /// <summary>
        /// Read on every call rather than cached, so a null instance at call time makes each entry
        /// point return its neutral result.
        /// </summary>
        private static PropertyInfo? _instanceProperty;
        private static MethodInfo? _setupRiverLandformsMethod;
        private static MethodInfo? _createRiverVariantMethod;
        /// <summary>
        /// A static method: it is invoked with a null target and (chunkX, chunkZ, chunks) to get
        /// the per-column sample array.
        /// </summary>
        private static MethodInfo? _getSamplesMethod;
        /// <summary>
        /// Resolved with an explicit (int, int) signature and invoked on the value of
        /// _valleyNoiseField for each column inside the valley band.
        /// </summary>
        private static MethodInfo? _getNoiseMethod;
        /// <summary>
        /// Optional; the segment queries use it only after _segmentGeometryReadable or
        /// _riverTopologyReadable confirms it was found.
        /// </summary>
        private static MethodInfo? _getSegmentsInRangeMethod;
        private static MethodInfo? _getRiverRegionMethod;
        /// <summary>
        /// Looked up by the exact parameter list (int, int, RiverSegment[], RiverRegion), so it
        /// stays null unless both of those types resolve.
        /// </summary>
        private static MethodInfo? _sampleRiverMethod;
        /// <summary>
        /// RiverSample fields; all four are required, so once _initialized is true a sample read
        /// never meets a null accessor.
        /// </summary>
        private static FieldInfo? _riverDistanceField;
        private static FieldInfo? _bankFactorField;
        private static FieldInfo? _flowVectorXField;
        private static FieldInfo? _flowVectorZField;
        /// <summary>
        /// Segment and node accessors are optional; the readable flags record which combination was
        /// found and gate the code that dereferences them with the null-forgiving operator.
        /// </summary>
        private static FieldInfo? _segmentRiverNodeField;
        private static FieldInfo? _segmentStartPosField;
        private static FieldInfo? _segmentEndPosField;
        private static FieldInfo? _nodeRiverField;
        private static FieldInfo? _nodeParentField;
        private static FieldInfo? _nodeStartSizeField;
        private static FieldInfo? _nodeEndSizeField;
        private static FieldInfo? _nodeStartPosField;
        private static FieldInfo? _nodeEndPosField;
        /// <summary>
        /// Node collection of a River; only its Count is used, by the diagnostics.
        /// </summary>
        private static FieldInfo? _riverNodesField;
        /// <summary>
        /// Static field on RiversApi holding the valley noise object; it is read with a null target
        /// each time a river lerp is computed.
        /// </summary>
        private static FieldInfo? _valleyNoiseField;

        // Asynchronous memory cache: stores pre-calculated river influence by chunk coordinate.
        // Keys are (chunkX, chunkZ) tuples; values are 1024-element influence arrays.
        // ConcurrentDictionary is thread-safe: chunk worker threads write via CacheChunkRiverInfluence
        // while the main thread may read concurrently in IsKnownRiverChunk/GetRiverWidthAtChunk.
        private static readonly ConcurrentDictionary<(int chunkX, int chunkZ), RiverColumnInfluence[]> _riverChunkCache = new();

        // Rivers mod configuration (cached)
        private static double _maxValleyWidth;
        /// <summary>
        /// Chunks per region side, from the region size in blocks divided by 32.
        /// RegionLocalChunkCenter divides by it, so it must be non-zero before any segment query.
        /// </summary>
        private static int _chunksInRegion;
        /// <summary>
        /// Set only as the last step of a fully successful Initialize and cleared by Reset; most
        /// public queries check it first.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True when segments can be fetched and both the segment endpoints and the node sizes and
        /// positions can be read; required before RiverSegmentGeometry is constructed.
        /// </summary>
        private static bool _segmentGeometryReadable;
        /// <summary>
        /// True when the chain from segment to node, to river, to its node list, plus the parent
        /// links, can be read; GetRiverDiagnostics needs this for its node counts.
        /// </summary>
        private static bool _riverTopologyReadable;
        
        // Rivers mod configuration values for segment processing
        private static float _topFactor;
        /// <summary>
        /// The valley strength bounds map rescaled noise onto the valley floor factor in
        /// CalculateRiverLerp; a higher maximum gives a lower floor.
        /// </summary>
        private static float _valleyStrengthMin;
        private static float _valleyStrengthMax;
        /// <summary>
        /// Multiplier applied to raw noise before it is clamped to [-1, 1].
        /// </summary>
        private static float _noiseExpansion;
        /// <summary>
        /// Region edge length in blocks (zoneSize * zonesInRegion), used to convert chunk positions
        /// into region-local coordinates.
        /// </summary>
        private static int _regionSize;
        
        /// <summary>
        /// Rivers mod's HeightBoost - flat area above sea level for river plane.
        /// Cached during initialization.
        /// </summary>
        public static int HeightBoost { get; private set; }
        
        /// <summary>
        /// Rivers mod's river terrain Y thresholds for mountain generation integration.
        /// Cached during initialization.
        /// </summary>
        public static float[]? RiverTerrainYThresholds { get; private set; }
        
        /// <summary>
        /// Check if Rivers mod is available and initialize RiversCompatibility if so.
        /// </summary>
        public static bool Initialize(Harmony harmony)
        {
            // Find Rivers mod types (without direct reference)
            _riversApiType = AccessTools.TypeByName("Rivers.RiversApi");
            // Types are looked up by full name; the ones not checked below may be null and then
            // only switch off the optional paths that need them.
            _riverConfigType = AccessTools.TypeByName("Rivers.RiverConfig");
            var riverSampleType = AccessTools.TypeByName("Rivers.RiverSample");
            var newGenTerraType = AccessTools.TypeByName("Rivers.NewGenTerra");
            var noiseType = AccessTools.TypeByName("Rivers.Noise");
            var riverSegmentType = AccessTools.TypeByName("Rivers.RiverSegment");
            var riverNodeType = AccessTools.TypeByName("Rivers.RiverNode");
            var riverType = AccessTools.TypeByName("Rivers.River");
            var riverRegionType = AccessTools.TypeByName("Rivers.RiverRegion");

            // Check if essential Rivers types exist
            if (_riversApiType == null || newGenTerraType == null || riverSampleType == null || 
                _riverConfigType == null || noiseType == null)
            {
                // Rivers mod not installed - graceful fallback to no compatibility
                return false;
            }

            // Instance, SetupRiverLandforms and the sample method are essential;
            // CreateRiverVariant is optional and only enables the sea-level re-anchoring.
            _instanceProperty = AccessTools.Property(_riversApiType, "Instance");
            _setupRiverLandformsMethod = AccessTools.Method(_riversApiType, "SetupRiverLandforms");
            _createRiverVariantMethod = AccessTools.Method(_riversApiType, "CreateRiverVariant");
            _getSamplesMethod = AccessTools.Method(_riversApiType, "GetRiverSamplesForChunkAndSetChunkRiverData");

            // Essentials: if these fail, the Rivers integration is broken for the installed mod version.
            if (_instanceProperty == null || _setupRiverLandformsMethod == null || _getSamplesMethod == null)
            {
                // Returning before _initialized is set leaves every public entry point inert, even
                // though some accessors are already assigned.
                return false;
            }

            // Get fields
            _riverDistanceField = AccessTools.Field(riverSampleType, "riverDistance");
            _bankFactorField = AccessTools.Field(riverSampleType, "bankFactor");
            _flowVectorXField = AccessTools.Field(riverSampleType, "flowVectorX");
            _flowVectorZField = AccessTools.Field(riverSampleType, "flowVectorZ");
            if (_riverDistanceField == null || _bankFactorField == null || _flowVectorXField == null || _flowVectorZField == null)
            {
                return false;
            }

            // Catch method signature changes that AccessTools.Method cannot disambiguate by name alone.
            _valleyNoiseField = AccessTools.Field(_riversApiType, "valleyNoise");
            // The explicit (int, int) parameter list picks the two-argument overload by signature.
            _getNoiseMethod = AccessTools.Method(noiseType, "GetNoise", new[] { typeof(int), typeof(int) });
            if (_valleyNoiseField == null || _getNoiseMethod == null)
            {
                return false;
            }

            // Non-essential diagnostics/optimization paths; callers below guard each
            // optional method/field before use.
            _getSegmentsInRangeMethod = AccessTools.Method(_riversApiType, "GetSegmentsInRangeOfChunk");
            // GetRiverRegion pairs with SampleRiver for the uncached per-column fallback.
            _getRiverRegionMethod = AccessTools.Method(_riversApiType, "GetRiverRegion");

            // MakeArrayType builds RiverSegment[] so the lookup matches SampleRiver's parameter
            // list exactly.
            if (riverSegmentType != null && riverRegionType != null)
            {
                _sampleRiverMethod = AccessTools.Method(_riversApiType, "SampleRiver", new[]
                {
                    typeof(int),
                    typeof(int),
                    riverSegmentType.MakeArrayType(),
                    riverRegionType
                });
            }

            // Cache River segment geometry accessors.
            if (riverSegmentType != null)
            {
                _segmentRiverNodeField = AccessTools.Field(riverSegmentType, "riverNode");
                _segmentStartPosField = AccessTools.Field(riverSegmentType, "startPos");
                _segmentEndPosField = AccessTools.Field(riverSegmentType, "endPos");
            }
            if (riverNodeType != null)
            {
                _nodeRiverField = AccessTools.Field(riverNodeType, "river");
                _nodeParentField = AccessTools.Field(riverNodeType, "parentNode");
                _nodeStartSizeField = AccessTools.Field(riverNodeType, "startSize");
                _nodeEndSizeField = AccessTools.Field(riverNodeType, "endSize");
                _nodeStartPosField = AccessTools.Field(riverNodeType, "startPos");
                _nodeEndPosField = AccessTools.Field(riverNodeType, "endPos");
            }
            if (riverType != null)
            {
                _riverNodesField = AccessTools.Field(riverType, "nodes");
            }

            // Both flags are computed once here; the query helpers test the flag rather than each
            // accessor.
            _segmentGeometryReadable =
                _getSegmentsInRangeMethod != null &&
                _segmentRiverNodeField != null &&
                _segmentStartPosField != null &&
                _segmentEndPosField != null &&
                _nodeStartSizeField != null &&
                _nodeEndSizeField != null &&
                _nodeStartPosField != null &&
                _nodeEndPosField != null;

            _riverTopologyReadable =
                _getSegmentsInRangeMethod != null &&
                _segmentRiverNodeField != null &&
                _nodeRiverField != null &&
                _nodeParentField != null &&
                _riverNodesField != null;

            // Disable Rivers' terrain generator patch so we can manually integrate it
            DisableRiversTerrainGenerator(harmony, newGenTerraType);

            // Cache Rivers config values.
            CacheRiverModConfig();

            // Set last, so that an exception while patching or caching the config also leaves the
            // layer disabled.
            _initialized = true;
            return true;
        }
        
        /// <summary>
        /// Disable Rivers' terrain generator by skipping its server-side startup.
        /// This allows us to manually integrate Rivers into the correct position in the pipeline.
        /// </summary>
        private static void DisableRiversTerrainGenerator(Harmony harmony, Type newGenTerraType)
        {
            // Patch StartServerSide to prevent Rivers from starting its own generator
            var prefixMethod = AccessTools.Method(newGenTerraType, "StartServerSide");
            // If the method is absent, no patch is applied and only the TurnOffGeneration flag
            // below takes effect.
            if (prefixMethod != null)
            {
                // A prefix that returns false makes Harmony skip the original StartServerSide
                // entirely.
                harmony.Patch(
                    original: prefixMethod,
                    prefix: new HarmonyMethod(typeof(RiversCompatibility), nameof(FalseLambdaToSkipOriginalMethod))
                );
            }
            
            // Also disable Rivers' generator by setting TurnOffGeneration flag
            var turnOffGenProp = AccessTools.Property(_riversApiType, "TurnOffGeneration");
            // Static property, so the target is null; when the property does not exist, nothing is
            // set.
            turnOffGenProp?.SetValue(null, true);
        }

        /// <summary>
        /// Public method for external modules to set the ocean map.
        /// </summary>
        public static void ShareOceanMap(ICoreServerAPI sapi, long oceanSeed, float landcover, float oceanScaleMul, 
            List<XZ> requireLandAt, bool requiresSpawnOffset, int noiseSizeOcean)
        {
            // Ignored until Initialize succeeds; otherwise it replaces the GenMaps ocean map
            // generator and noise size with the values passed in.
            if (!_initialized) return;
            var genmaps = sapi.ModLoader.GetModSystem<GenMaps>(true);
            if (genmaps == null) return;

            genmaps.noiseSizeOcean = noiseSizeOcean;
            // Built with the game's fixed oceanMapScale; only the scale multiplier comes from the
            // caller.
            genmaps.oceanGen = GenMaps.GetOceanMapGen(oceanSeed, landcover, TerraGenConfig.oceanMapScale, oceanScaleMul, requireLandAt, requiresSpawnOffset);
        }
        
        /// <summary>
        /// Harmony prefix that returns false to skip original method execution.
        /// </summary>
        private static bool FalseLambdaToSkipOriginalMethod() => false;

        /// <summary>
        /// Cache Rivers mod configuration values.
        /// </summary>
        private static void CacheRiverModConfig()
        {
            // Loaded is a static property holding the Rivers config; without it every value below
            // keeps its previous value, which is zero on the first run.
            var configProperty = AccessTools.Property(_riverConfigType, "Loaded");
            if (configProperty == null) return;

            var config = configProperty.GetValue(null);
            if (config == null) return;

            // Each field is unboxed to an exact type, so the Rivers config must expose these names
            // with exactly these types; otherwise the read throws out of Initialize before
            // _initialized is set.
            _maxValleyWidth = (double)AccessTools.Field(_riverConfigType, "maxValleyWidth").GetValue(config);
            HeightBoost = (int)AccessTools.Field(_riverConfigType, "heightBoost").GetValue(config);
            _topFactor = (float)AccessTools.Field(_riverConfigType, "topFactor").GetValue(config);
            _valleyStrengthMin = (float)AccessTools.Field(_riverConfigType, "valleyStrengthMin").GetValue(config);
            _valleyStrengthMax = (float)AccessTools.Field(_riverConfigType, "valleyStrengthMax").GetValue(config);
            _noiseExpansion = (float)AccessTools.Field(_riverConfigType, "noiseExpansion").GetValue(config);
            int zoneSize = (int)AccessTools.Field(_riverConfigType, "zoneSize").GetValue(config);
            int zonesInRegion = (int)AccessTools.Field(_riverConfigType, "zonesInRegion").GetValue(config);
            // For example, zoneSize 128 and zonesInRegion 16 give 2048 blocks and 64 chunks per
            // side; integer division drops any remainder smaller than one chunk.
            _regionSize = zoneSize * zonesInRegion; // Region size in blocks
            _chunksInRegion = _regionSize / 32; // Number of chunks per region side (Size / ChunkSize)
        }

        /// <summary>
        /// Compatibility wrapper for Rivers mod's SetupRiverLandforms method.
        /// </summary>
        public static void SetupRiverLandforms(ICoreServerAPI sapi, ref float[][] terrainYThresholds)
        {
            // Does nothing until initialized; otherwise the caller's threshold table is handed to
            // Rivers and may come back replaced.
            if (!_initialized) return;
            var instance = _instanceProperty.GetValue(null);
            
            if (instance == null) return;

            // Call the original SetupRiverLandforms method first
            object[] args = new object[] { terrainYThresholds };
            // Reading back args[0] covers a by-ref parameter, because reflection writes the final
            // value of such an argument into the array; for a by-value parameter it is the same
            // array that was passed in.
            _setupRiverLandformsMethod.Invoke(instance, args);
            terrainYThresholds = (float[][])args[0];
            // Runs after Rivers has filled the table, so the re-anchored river row overwrites the
            // last entry before that entry is cached below.
            ReanchorRiverLandformToSeaLevel(sapi, instance, terrainYThresholds);

            // Cache the river terrain thresholds for mountain generation integration
            if (terrainYThresholds.Length > 0)
            {
                // The river landform's row is taken to be the last one, the same slot that
                // ReanchorRiverLandformToSeaLevel rewrites.
                var riverThresholds = terrainYThresholds[terrainYThresholds.Length - 1];
                RiverTerrainYThresholds = riverThresholds;
            }
        }

        /// <summary>
        /// Rebuilds the river variant with its first four Y key positions pinned at sea level and a
        /// few steps above it, then stores its thresholds as the last row. It is skipped with no
        /// API, no CreateRiverVariant, an empty table or fewer than four key positions; later key
        /// positions keep their values.
        /// </summary>
        private static void ReanchorRiverLandformToSeaLevel(ICoreServerAPI sapi, object apiInstance, float[][] terrainYThresholds)
        {
            if (sapi == null || _createRiverVariantMethod == null || terrainYThresholds.Length == 0) return;

            var variant = _createRiverVariantMethod.Invoke(apiInstance, null) as LandformVariant;
            // The cast yields null if Rivers returns anything other than a LandformVariant, which
            // skips the re-anchoring.
            if (variant == null) return;
            if (variant.TerrainYKeyPositions == null || variant.TerrainYKeyPositions.Length < 4) return;

            int mapSizeY = TerrainGenerationLib.EffectiveMapSizeY(sapi.WorldManager.MapSizeY);
            float seaLevelT = (float)TerraGenConfig.seaLevel / mapSizeY;
            float landformScale = 256f / mapSizeY;
            // The step scales with sea level and map height: for an effective height of 256 and
            // sea level 110, seaLevelT is 110/256 and step is 1/256, so the keys sit 0, 4, 9 and
            // 15 blocks above sea level.
            float step = seaLevelT / 110f * landformScale;

            variant.TerrainYKeyPositions[0] = seaLevelT;
            variant.TerrainYKeyPositions[1] = seaLevelT + step * 4;
            variant.TerrainYKeyPositions[2] = seaLevelT + step * 9;
            variant.TerrainYKeyPositions[3] = seaLevelT + step * 15;
            // Init recomputes TerrainYThresholds from the edited key positions, so it must run
            // before those thresholds are copied out.
            variant.Init(sapi.WorldManager, 0);

            terrainYThresholds[terrainYThresholds.Length - 1] = variant.TerrainYThresholds;
        }

        /// <summary>
        /// Get Rivers mod influence for a chunk with exact distance and bankFactor values.
        /// This provides the actual Rivers mod calculations needed for accurate carving.
        /// Returns array of RiverColumnInfluence structs (1024 elements for 32x32 chunk).
        /// </summary>
        public static RiverColumnInfluence[]? GetRiverInfluenceForChunk(ICoreServerAPI sapi, int chunkX, int chunkZ, IServerChunk[] chunks)
        {
            // Returns null when not initialized, when Rivers has no instance, or when it yields no
            // samples; the result is not cached here, so callers store it with
            // CacheChunkRiverInfluence.
            if (!_initialized) return null;
            var instance = _instanceProperty.GetValue(null);
            
            if (instance == null) return null;

            // Fetch the Rivers samples for this chunk
            object[] args = new object[] { chunkX, chunkZ, chunks };
            // Invoked statically with the chunk coordinates and the column's chunks.
            var samples = _getSamplesMethod.Invoke(null, args) as System.Array;

            if (samples == null || samples.Length == 0) return null;

            // Process samples and create influence structs with Rivers mod values
            var influence = new RiverColumnInfluence[1024];
            // Read once per chunk and shared by every column's lerp calculation.
            var valleyNoiseInstance = _valleyNoiseField.GetValue(null);

            for (int i = 0; i < samples.Length; i++)
            {
                var sample = samples.GetValue(i);

                // RiverDistance (called RawRiverDistance in Rivers mod context)
                double riverDistance = (double)_riverDistanceField.GetValue(sample);
                
                // BankFactor comes from SampleRiver
                double bankFactor = (double)_bankFactorField.GetValue(sample);

                // Calculate world position for noise evaluation
                int worldX = chunkX * 32 + (i % 32);
                // Row-major by Z: index 33 is local (1, 1), which in chunk (2, 0) is world (65,
                // 1).
                int worldZ = chunkZ * 32 + (i / 32);

                // Calculate RiverLerp using single-loop lerp calculation
                float riverLerp = CalculateRiverLerp(riverDistance, worldX, worldZ, valleyNoiseInstance);

                influence[i] = new RiverColumnInfluence
                {
                    RiverDistance = riverDistance,
                    BankFactor = bankFactor,
                    FlowVectorX = (float)_flowVectorXField.GetValue(sample),
                    FlowVectorZ = (float)_flowVectorZField.GetValue(sample),
                    RiverLerp = riverLerp
                };
            }

            return influence;
        }

        /// <summary>
        /// Calculate RiverLerp from RawRiverDistance and Noise using single-loop lerp calculation.
        /// This implements the river lerp calculation in a single-loop manner.
        /// </summary>
        private static float CalculateRiverLerp(double riverDistance, int worldX, int worldZ, object? valleyNoiseInstance)
        {
            // Early out optimization: if riverDistance >= _maxValleyWidth, return 1f
            if (riverDistance >= _maxValleyWidth)
            {
                // Columns at or beyond the valley width skip the noise call; 1 is also what the
                // formula gives at that edge, where the inverse lerp reaches 1.
                return 1f;
            }
            
            // For qualifying columns, get noise value using world coordinates
            float noiseValue = (float)_getNoiseMethod.Invoke(valleyNoiseInstance, new object[] { worldX, worldZ });
            
            double maxValleyWidth = _maxValleyWidth; // Use actual configured value
            
            // Return Rivers mod's exact formula
            double valley = noiseValue;
            valley = Math.Clamp(valley * _noiseExpansion, -1, 1); // Make VS noise look more like Perlin noise
            valley = (valley + 1) / 2; // From [-1,1] to [0,1]
            // Map reverses the range: with strengths 0.2 and 0.8, a valley of 0.8 maps to 0.8 -
            // 0.8*0.6 = 0.32.
            valley = Map(valley, 0, 1, 1 - _valleyStrengthMin, 1 - _valleyStrengthMax);
            
            if (valley < 0.02) valley = 0.02; // Infinitely steep walls would cause problems

            double distanceToSandCenter = riverDistance;
            // Distance blends from the valley floor at the centre (t = 0) to 1 at maxValleyWidth;
            // with a valley of 0.32 and a width of 100, distance 50 gives 0.66.
            float riverLerp = (float)GameMath.Lerp(valley, 1, InverseLerp(distanceToSandCenter, 0, maxValleyWidth));
            // Squaring keeps 0..1 inputs inside 0..1 but pulls middle values down: 0.66 becomes
            // about 0.44, and the 0.32 floor about 0.10.
            return MathF.Pow(riverLerp, 2);
        }

        /// <summary>
        /// Get carve range for a column using Rivers mod's GetCarveRange formula.
        /// Calculates the exact bottom and top Y values where river carving should occur.
        /// </summary>
        public static void GetCarveRange(in RiverColumnInfluence influence, int seaLevel, int mapSizeY, out int carveBottom, out int carveTop)
        {
            int seaLevelDropFromWorldLowering = TerrainGenerationLib.SeaLevelDropFromWorldLowering(mapSizeY);
            // Amplitude is BankFactor times the headroom above sea level. For example, mapSizeY
            // 256, sea level 110, a drop of 0, HeightBoost 2, BankFactor 0.5 and topFactor 0.2
            // give amplitude 73, top 112, carveBottom 39 and carveTop 126.
            int riverAmplitude = (int)(influence.BankFactor * (mapSizeY - seaLevel - seaLevelDropFromWorldLowering));
            int top = seaLevel + HeightBoost;
            carveBottom = top - riverAmplitude;
            // The int cast truncates toward zero, so a small amplitude times topFactor can add
            // nothing above the river plane.
            carveTop = top + (int)(riverAmplitude * _topFactor);
        }

        /// <summary>
        /// Determine if a specific Y coordinate should be carved for a column.
        /// </summary>
        public static bool ShouldBeCarved(in RiverColumnInfluence influence, int posY, int seaLevel, int mapSizeY)
        {
            // No carving where RawRiverDistance is positive (not in river)
            if (influence.RiverDistance > 0) return false;

            GetCarveRange(in influence, seaLevel, mapSizeY, out int carveBottom, out int carveTop);
            // The range is half-open: carveBottom is carved, carveTop is not.
            return posY >= carveBottom && posY < carveTop;
        }

        /// <summary>
        /// Non-null exactly while OnChunkColumnUnloaded is subscribed through it.
        /// </summary>
        private static ICoreServerAPI? _eventApi;

        /// <summary>
        /// Register event handlers for proper cache management.
        /// Called once during mod initialization to set up cleanup handlers.
        /// </summary>
        public static void RegisterEvents(ICoreServerAPI sapi)
        {
            // Registers at most once; later calls and a null API are ignored until Reset
            // unsubscribes and clears _eventApi.
            if (_eventApi != null || sapi == null) return;
            _eventApi = sapi;
            _eventApi.Event.ChunkColumnUnloaded += OnChunkColumnUnloaded;
        }

        /// <summary>
        /// Remove a specific chunk's cached influence data when the column is unloaded from the server.
        /// This prevents the cache from growing forever in a persistent world while keeping
        /// cache coherence with the world state.
        /// </summary>
        private static void OnChunkColumnUnloaded(Vec3i chunkCoordinate)
        {
            // Uses the column's X and Z chunk coordinates, matching the cache key; removing an
            // absent key simply returns false.
            _riverChunkCache.TryRemove((chunkCoordinate.X, chunkCoordinate.Z), out _);
        }

        /// <summary>
        /// Cache river influence data for a chunk asynchronously.
        /// Called by background worker threads during terrain generation.
        /// Thread-safe: ConcurrentDictionary handles concurrent writes from worker threads.
        /// </summary>
        public static void CacheChunkRiverInfluence(int chunkX, int chunkZ, RiverColumnInfluence[] influence)
        {
            // Null arrays are ignored; an existing entry for the same chunk is overwritten, and
            // the array is stored by reference, so later changes by the caller show through.
            if (influence == null) return;
            _riverChunkCache[(chunkX, chunkZ)] = influence;
        }

        /// <summary>
        /// Read cached river influence for a chunk if available.
        /// Thread-safe: ConcurrentDictionary supports lock-free reads during concurrent writes.
        /// </summary>
        public static RiverColumnInfluence[]? GetCachedRiverInfluence(int chunkX, int chunkZ)
        {
            // Returns null on a miss; on a hit the result is the cached array instance itself.
            _riverChunkCache.TryGetValue((chunkX, chunkZ), out var result);
            return result;
        }

        /// <summary>
        /// Query segment geometry for a chunk, falling back to no-river if unavailable.
        /// Returns false if the chunk has no segment data.
        /// </summary>
        private static bool TryGetSegmentsNearChunk(int chunkX, int chunkZ, out System.Array? segments)
        {
            // segments is null on every false path except one: when Rivers returns an empty array.
            segments = null;

            if (!_initialized || !_segmentGeometryReadable)
            {
                return false;
            }

            var instance = _instanceProperty.GetValue(null);
            if (instance == null) return false;

            // Invoked on the instance with the chunk coordinates; a result that is not an array
            // becomes null.
            segments = _getSegmentsInRangeMethod.Invoke(instance, new object[] { chunkX, chunkZ }) as System.Array;
            return segments != null && segments.Length > 0;
        }

        /// <summary>
        /// Read-only probe for decoration gating: returns true iff some river segment's channel
        /// passes through the chunk center (distance to centerline ≤ channel width at that stretch),
        /// i.e. the same thing <see cref="GetRiverWidthAtChunk"/> does at the chunk center.
        /// Geometry is compared in region-local coordinates matching the segment endpoints.
        /// </summary>
        private static bool HasRiverChannelInChunk(int chunkX, int chunkZ)
        {
            if (!TryGetSegmentsNearChunk(chunkX, chunkZ, out var segments))
            {
                return false;
            }

            // The chunk centre is converted into the same region-local frame as the segment
            // endpoints.
            var chunkCenter = new RegionLocalChunkCenter(chunkX, chunkZ);

            foreach (var rawSegment in segments!)
            {
                var segment = new RiverSegmentGeometry(rawSegment);
                // The first segment whose centreline lies within its interpolated channel width
                // ends the search.
                if (segment.DistanceToCenterline(chunkCenter.X, chunkCenter.Z) <= segment.ChannelWidthNear(chunkCenter.X, chunkCenter.Z))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if a chunk is part of the Rivers mod's river network, using cached influence data
        /// when present and otherwise live Rivers segment geometry via HasRiverChannelInChunk.
        /// Returns false for no-river chunks or uninitialized conditions.
        /// </summary>
        public static bool IsKnownRiverChunk(int chunkX, int chunkZ)
        {
            // Primary path: cached per-column influence for this chunk.
            if (_riverChunkCache.TryGetValue((chunkX, chunkZ), out var influence))
            {
                    // On a cache hit, the answer comes only from the cached columns; live geometry
                    // is not consulted even when no cached column is inside a channel.
                    for (int k = 0; k < influence.Length; k++)
                    {
                        // A non-positive RiverDistance marks a column inside a channel.
                        if (influence[k].RiverDistance <= 0) return true;
                    }
                return false;
            }

            // Cache miss: query the live Rivers segment geometry directly.
            return HasRiverChannelInChunk(chunkX, chunkZ);
        }

        /// <summary>
        /// Check if a chunk is part of the Rivers mod's river network using live Rivers data.
        /// Availability depends on init state and river-region geometry.
        /// Returns false for no-river chunks or uninitialized conditions.
        /// </summary>
        public static bool IsKnownRiverLargeChunk(int largeChunkX, int largeChunkZ)
        {
            // A large chunk spans 2x2 chunks: large chunk (2, 3) covers chunks 4-5 by 6-7. The
            // checks stop at the first river chunk.
            int baseX = largeChunkX * 2;
            int baseZ = largeChunkZ * 2;

            return IsKnownRiverChunk(baseX, baseZ) ||
                   IsKnownRiverChunk(baseX + 1, baseZ) ||
                   IsKnownRiverChunk(baseX, baseZ + 1) ||
                   IsKnownRiverChunk(baseX + 1, baseZ + 1);
        }

        /// <summary>
        /// Returns the Rivers-mod channel width (blocks) of the river segment nearest to the
        /// given chunk's center, or 0 if no river segment is found near the chunk.
        /// A return of 0 is treated as "not a river chunk" by the streams and river-based
        /// grass/clutter decorations, so it must NOT be returned as a fallback width.
        /// </summary>
        public static float GetRiverWidthAtChunk(int chunkX, int chunkZ)
        {
            if (!TryGetSegmentsNearChunk(chunkX, chunkZ, out var segments))
            {
                return 0f;
            }

            var chunkCenter = new RegionLocalChunkCenter(chunkX, chunkZ);

            // There is no distance cutoff: whichever returned segment is nearest supplies the
            // width, so 0 comes back only when Rivers returns no segments or the interpolated
            // width is itself 0.
            float bestWidth = 0f;
            double bestDist = double.MaxValue;

            foreach (var rawSegment in segments!)
            {
                var segment = new RiverSegmentGeometry(rawSegment);
                double dist = segment.DistanceToCenterline(chunkCenter.X, chunkCenter.Z);
                // The strict comparison keeps the first segment on ties.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestWidth = segment.ChannelWidthNear(chunkCenter.X, chunkCenter.Z);
                }
            }

            return bestWidth;
        }

        /// <summary>
        /// Returns the world-space coordinate of the nearest river segment centerline point to the
        /// given chunk's center, offset by downstreamOffsetBlocks along the segment direction.
        /// Returns null if no river segment is found near the chunk.
        /// </summary>
        public static (int worldX, int worldZ)? GetNearestRiverCenterlineWorldCoordinate(int chunkX, int chunkZ, float downstreamOffsetBlocks = 0f)
        {
            if (!TryGetSegmentsNearChunk(chunkX, chunkZ, out var segments))
            {
                return null;
            }

            var origin = new RegionLocalChunkCenter(chunkX, chunkZ);

            double bestDist = double.MaxValue;
            // Starts at the chunk centre, but any segment with a finite distance replaces it.
            double bestPosX = origin.X;
            double bestPosZ = origin.Z;
            double flowDirX = 0.0, flowDirZ = 0.0;

            foreach (var rawSegment in segments!)
            {
                var segment = new RiverSegmentGeometry(rawSegment);
                double dist = segment.DistanceToCenterline(origin.X, origin.Z);
                if (dist >= bestDist)
                {
                    continue;
                }

                bestDist = dist;
                // The projection is clamped to the segment, so the anchor never lies past either
                // endpoint.
                var (projX, projZ) = ProjectPointOntoSegment(
                    origin.X,
                    origin.Z,
                    segment.SegmentStart.X,
                    segment.SegmentStart.Y,
                    segment.SegmentEnd.X,
                    segment.SegmentEnd.Y);
                bestPosX = projX;
                bestPosZ = projZ;

                // The direction points from the segment's end toward its start, so a positive
                // offset moves toward startPos. A zero-length nearest segment keeps the direction
                // of an earlier segment, or none.
                double segmentDirX = segment.SegmentStart.X - segment.SegmentEnd.X;
                double segmentDirZ = segment.SegmentStart.Y - segment.SegmentEnd.Y;
                double segmentLength = Math.Sqrt(segmentDirX * segmentDirX + segmentDirZ * segmentDirZ);
                if (segmentLength > double.Epsilon)
                {
                    flowDirX = segmentDirX / segmentLength;
                    flowDirZ = segmentDirZ / segmentLength;
                }
            }

            // For example, anchor (208, 100), direction (0, -1) and offset 16 give (208, 84) in
            // region-local coordinates.
            double destinationX = bestPosX + flowDirX * downstreamOffsetBlocks;
            double destinationZ = bestPosZ + flowDirZ * downstreamOffsetBlocks;

            // Adds the region origin back and truncates toward zero to get world block
            // coordinates.
            int worldX = (int)(destinationX + origin.RegionOriginX);
            int worldZ = (int)(destinationZ + origin.RegionOriginZ);

            return (worldX, worldZ);
        }

        /// <summary>
        /// Maps a river width to a maximum stream path length, using the braided stream
        /// bed-width scaling configuration.
        /// </summary>
        public static int MaxStreamLengthForRiverWidth(float riverWidth)
        {
            // Linear map from width to length: with minimum 2, anchor width 6 and anchor length
            // 40, width 10 gives (10-2)/4*40 = 80, and widths at or below the minimum give 1.
            var minWidth = WatershedsConfigAccess.STREAM_MINIMUM_BED_WIDTH(StreamType.Braided);
            var anchorWidth = WatershedsConfigAccess.STREAM_BED_WIDTH_AT_ANCHOR(StreamType.Braided);
            int anchorLength = WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH;

            float slopeDenom = anchorWidth - minWidth;
            // A non-increasing width range has no usable slope, so the cap falls back to 1.
            if (slopeDenom <= 0f)
            {
                return 1;
            }

            float rawLength = (riverWidth - minWidth) / slopeDenom * anchorLength;

            return Math.Max(1, (int)rawLength);
        }

        /// <summary>
        /// Stream length cap for one chunk; chunks without a river width get the minimum cap of 1.
        /// </summary>
        public static int MaxStreamLengthForRiverDrainChunk(int chunkX, int chunkZ)
        {
            float riverWidth = GetRiverWidthAtChunk(chunkX, chunkZ);

            if (riverWidth <= 0f)
            {
                return 1;
            }

            return MaxStreamLengthForRiverWidth(riverWidth);
        }

        /// <summary>
        /// Takes the widest of the four chunks in the 2x2 block, so one wide river chunk sets the
        /// cap for the whole large chunk.
        /// </summary>
        public static int MaxStreamLengthForRiverDrainLargeChunk(int largeChunkX, int largeChunkZ)
        {
            int baseX = largeChunkX * 2;
            int baseZ = largeChunkZ * 2;
            float riverWidth = 0f;

            for (int dx = 0; dx <= 1; dx++)
            {
                for (int dz = 0; dz <= 1; dz++)
                {
                    float candidateWidth = GetRiverWidthAtChunk(baseX + dx, baseZ + dz);
                    if (candidateWidth > riverWidth)
                    {
                        riverWidth = candidateWidth;
                    }
                }
            }

            if (riverWidth <= 0f)
            {
                return 1;
            }

            // Large chunks use half of the widest sub-chunk's stream length cap.
            return Math.Max(1, MaxStreamLengthForRiverWidth(riverWidth) / 2);
        }

        /// <summary>
        /// Read-only per-column river influence at a world position. Uses the per-chunk influence
        /// array cached for that chunk when present; otherwise derives the influence directly from
        /// live Rivers segment geometry. The segment-derived RiverLerp uses the same Rivers noise
        /// model as <see cref="CalculateRiverLerp"/>, so it agrees with the cached value where both
        /// exist. No Rivers type usage — all reflection.
        /// </summary>
        public static RiverTerrainInfluence GetRiverTerrainInfluenceAtWorldPosition(int worldX, int worldZ)
        {
            // When not initialized there is no river influence at all, whatever the cache holds.
            if (!_initialized) return RiverTerrainInfluence.None;
            // Column-level cache; a positive RiverDistance means the column is outside a channel.
            int cx = worldX / 32, cz = worldZ / 32;
            if (_riverChunkCache.TryGetValue((cx, cz), out var influenceArray))
            {
                // For example, world (70, 40) falls in chunk (2, 1) at local (6, 8), which is
                // cache index 6 + 8*32 = 262.
                int lx = worldX - cx * 32, lz = worldZ - cz * 32;
                int ci = lx + lz * 32;
                // The index is checked against the array length, and an index outside it falls
                // through to the segment path.
                if (ci >= 0 && ci < influenceArray.Length)
                {
                    // InRiver is RiverDistance <= 0, the same rule that ShouldBeCarved and
                    // IsKnownRiverChunk use.
                    return new RiverTerrainInfluence(influenceArray[ci].RiverLerp, influenceArray[ci].RiverDistance <= 0, influenceArray[ci].BankFactor);
                }
            }

            // No cached data for this column: compute influence from live Rivers segments + noise.
            return ComputeRiverTerrainInfluenceFromSegments(worldX, worldZ, cx, cz);
        }

        /// <summary>
        /// Derive per-column river influence at a world position directly from live Rivers segment
        /// geometry, using Rivers' SampleRiver to produce RawRiverDistance/BankFactor. RiverLerp is
        /// computed with the same <see cref="CalculateRiverLerp"/>, so the result is consistent with
        /// the cached path. All Rivers interaction is dynamic reflection — no compile-time Rivers reference.
        /// </summary>
        private static RiverTerrainInfluence ComputeRiverTerrainInfluenceFromSegments(int worldX, int worldZ, int chunkX, int chunkZ)
        {
            // Besides the sample fields, this path needs the region and SampleRiver accessors;
            // without them no influence is reported.
            if (_getRiverRegionMethod == null || _sampleRiverMethod == null || _riverDistanceField == null || _bankFactorField == null)
                return RiverTerrainInfluence.None;

            var instance = _instanceProperty.GetValue(null);
            if (instance == null) return RiverTerrainInfluence.None;

            // A river region must cover this chunk and there must be at least one segment near it.
            // Otherwise no river here → leave terrain alone.
            var riverRegion = _getRiverRegionMethod.Invoke(instance, new object[] { chunkX, chunkZ });
            if (riverRegion == null) return RiverTerrainInfluence.None;

            // Segments are fetched for the column's chunk, as in the per-chunk pipeline.
            var segments = _getSegmentsInRangeMethod.Invoke(instance, new object[] { chunkX, chunkZ }) as System.Array;
            if (segments == null || segments.Length == 0) return RiverTerrainInfluence.None;

            // SampleRiver(x, z, segments, region) produces RawRiverDistance/BankFactor for a column.
            var sample = _sampleRiverMethod.Invoke(null, new object[] { worldX, worldZ, segments, riverRegion });
            if (sample == null) return RiverTerrainInfluence.None;

            double riverDistance = (double)_riverDistanceField.GetValue(sample);
            double bankFactor = (double)_bankFactorField.GetValue(sample);

            // Unlike the cached path, which keeps real values for every column, columns beyond the
            // valley band collapse to None here.
            if (riverDistance >= _maxValleyWidth)
            {
                return RiverTerrainInfluence.None; // beyond the valley influence band
            }

            // RiverLerp needs the Rivers valley noise — exactly like the cached path's
            // CalculateRiverLerp call. Reflection, no compile-time Rivers reference.
            var valleyNoiseInstance = _valleyNoiseField.GetValue(null);
            float riverLerp = CalculateRiverLerp(riverDistance, worldX, worldZ, valleyNoiseInstance);

            bool inRiver = riverDistance <= 0;
            return new RiverTerrainInfluence(riverLerp, inRiver, bankFactor);
        }

        /// <summary>
        /// Per-chunk diagnostic: whether a chunk holds a river, whether Rivers returned segment
        /// geometry for it, and node counts up- and downstream of the node of its first segment.
        /// </summary>
        public struct RiverChunkDiagnostics
        {
            public bool HasRiver;            // channel is in this chunk
            public bool HasSegments;         // Rivers returned segment geometry for this chunk
            public int TotalNodes;           // total river nodes for the enclosing River
            public int DownstreamNodes;      // # of river nodes downstream of the one overlapping this chunk
            public int UpstreamNodes;        // # of river nodes upstream of the one overlapping this chunk
            public int UpstreamChunks;       // UpstreamNodes * 8
            public int DownstreamChunks;     // DownstreamNodes * 8
            public int SegmentCount;         // raw segment array length for this chunk
        }

        /// <summary>
        /// Chunk centre in the frame of its Rivers region: with 2048-block regions of 64 chunks,
        /// chunk 70 lies in region 1 (origin 2048) and its centre is at 70*32+16-2048 = 208. It
        /// depends on the region values cached from the Rivers config.
        /// </summary>
        private readonly struct RegionLocalChunkCenter
        {
            public readonly double X;
            public readonly double Z;
            public readonly double RegionOriginX;
            public readonly double RegionOriginZ;

            public RegionLocalChunkCenter(int chunkX, int chunkZ)
            {
                // Integer division picks the region index before scaling it back to blocks.
                RegionOriginX = (double)(chunkX / _chunksInRegion) * _regionSize;
                RegionOriginZ = (double)(chunkZ / _chunksInRegion) * _regionSize;
                X = chunkX * 32 + 16 - RegionOriginX;
                Z = chunkZ * 32 + 16 - RegionOriginZ;
            }
        }

        /// <summary>
        /// Snapshot of one segment: its own endpoints for distance, and its node's endpoints and
        /// sizes for width. All reads happen in the constructor with the null-forgiving operator,
        /// so it may only be built after _segmentGeometryReadable is checked. Vector2d.Y carries
        /// the world Z axis.
        /// </summary>
        private readonly struct RiverSegmentGeometry
        {
            public readonly Vector2d SegmentStart;
            public readonly Vector2d SegmentEnd;
            private readonly Vector2d _nodeStart;
            private readonly Vector2d _nodeEnd;
            private readonly float _widthAtNodeStart;
            private readonly float _widthAtNodeEnd;

            public RiverSegmentGeometry(object segment)
            {
                SegmentStart = (Vector2d)_segmentStartPosField!.GetValue(segment)!;
                SegmentEnd = (Vector2d)_segmentEndPosField!.GetValue(segment)!;
                var node = _segmentRiverNodeField!.GetValue(segment)!;
                _widthAtNodeStart = (float)_nodeStartSizeField!.GetValue(node)!;
                _widthAtNodeEnd = (float)_nodeEndSizeField!.GetValue(node)!;
                _nodeStart = (Vector2d)_nodeStartPosField!.GetValue(node)!;
                _nodeEnd = (Vector2d)_nodeEndPosField!.GetValue(node)!;
            }

            public double DistanceToCenterline(double px, double pz)
            {
                return DistanceToLineSegment(px, pz, SegmentStart.X, SegmentStart.Y, SegmentEnd.X, SegmentEnd.Y);
            }

            /// <summary>
            /// Width is interpolated along the whole node, not the segment: sizes 4 and 12, with
            /// the point projecting a quarter of the way along the node, give 6.
            /// </summary>
            public float ChannelWidthNear(double px, double pz)
            {
                double t = ProjectionOnLine(px, pz, _nodeStart.X, _nodeStart.Y, _nodeEnd.X, _nodeEnd.Y);
                return _widthAtNodeStart + (_widthAtNodeEnd - _widthAtNodeStart) * (float)t;
            }
        }

        /// <summary>
        /// HasRiver is filled in even when topology cannot be read; the node counts stay 0 unless
        /// the full chain from segment to node to river resolves.
        /// </summary>
        public static RiverChunkDiagnostics GetRiverDiagnostics(int chunkX, int chunkZ)
        {
            var result = new RiverChunkDiagnostics();
            result.HasRiver = IsKnownRiverChunk(chunkX, chunkZ);

            if (!_initialized || !_riverTopologyReadable) return result;

            var instance = _instanceProperty.GetValue(null);
            if (instance == null) return result;

            var segments = _getSegmentsInRangeMethod.Invoke(instance, new object[] { chunkX, chunkZ }) as System.Array;
            if (segments == null || segments.Length == 0) return result; // chunk with no Rivers geometry

            result.HasSegments = true;
            result.SegmentCount = segments.Length;

            // Walk downstream from the node of the first segment; the parent node is the next
            // node downstream.
            var representativeSegment = segments.GetValue(0)!;
            // Only the first segment is used as the representative for the counts.
            var node = _segmentRiverNodeField!.GetValue(representativeSegment);
            if (node == null) return result;

            // Cheap connectivity-basis counts.
            var riverObject = _nodeRiverField!.GetValue(node);
            if (riverObject != null)
            {
                var riverNodes = _riverNodesField!.GetValue(riverObject);
                if (riverNodes is System.Collections.ICollection riverNodeCollection)
                {
                    result.TotalNodes = riverNodeCollection.Count;
                    int downstream = 0;
                    var walk = node;
                    // The count includes the starting node: a node above a chain of two parents
                    // gives 3 (parent, parent, then null). The walk stops after 200 steps.
                    while (walk != null && downstream < 200)
                    {
                        walk = _nodeParentField!.GetValue(walk);
                        downstream++;
                    }
                    result.DownstreamNodes = downstream;
                    // Upstream is the rest of the river's node total, floored at 0; each node
                    // counts as 8 chunks, and UpstreamChunks is floored at 1.
                    result.UpstreamNodes = Math.Max(0, riverNodeCollection.Count - downstream);
                    result.DownstreamChunks = downstream * 8;
                    result.UpstreamChunks = Math.Max(1, result.UpstreamNodes * 8);
                }
            }

            return result;
        }

        #region Private Helpers

        /// <summary>
        /// Distance from point (px,pz) to the closest point on line segment A→B.
        /// </summary>
        private static double DistanceToLineSegment(double px, double pz, double ax, double az, double bx, double bz)
        {
            // Distance to the nearer endpoint when P lies beyond it, otherwise the perpendicular
            // distance; with A(0,0) and B(10,0), P(5,3) gives 3 and P(12,0) gives 2.
            var dirX = bx - ax;
            var dirZ = bz - az;
            var diffStartX = px - ax;
            var diffStartZ = pz - az;
            var diffEndX = px - bx;
            var diffEndZ = pz - bz;

            // Here P lies beyond B, since the vector from B to A points away from P. A zero-length
            // segment also lands here (0 <= 0), so the division below never sees a zero length.
            if ((ax - bx) * diffEndX + (az - bz) * diffEndZ <= 0)
            {
                return Math.Sqrt(diffEndX * diffEndX + diffEndZ * diffEndZ);
            }

            if (dirX * diffStartX + dirZ * diffStartZ <= 0)
            {
                return Math.Sqrt(diffStartX * diffStartX + diffStartZ * diffStartZ);
            }

            // The magnitude of the 2D cross product divided by the segment length is the
            // perpendicular distance.
            return Math.Abs(dirZ * diffStartX - dirX * diffStartZ) / Math.Sqrt(dirX * dirX + dirZ * dirZ);
        }

        /// <summary>
        /// 0..1 projection of (px,pz) onto line A→B, clamped to the segment.
        /// </summary>
        private static float ProjectionOnLine(double px, double pz, double ax, double az, double bx, double bz)
        {
            // For example, A(0,0), B(10,0) and P(4,7) give 0.4; points before A or past B clamp to
            // 0 or 1.
            double dirX = bx - ax;
            double dirZ = bz - az;

            double dot = ((px - ax) * dirX + (pz - az) * dirZ) / (dirX * dirX + dirZ * dirZ);
            return (float)(dot < 0 ? 0 : (dot > 1 ? 1 : dot));
        }

        /// <summary>
        /// Closest point on segment A to B, with a zero-length segment returning A; for example,
        /// A(0,0), B(10,0) and P(15,3) clamp to (10,0).
        /// </summary>
        private static (double X, double Y) ProjectPointOntoSegment(
            double px,
            double pz,
            double ax,
            double az,
            double bx,
            double bz)
        {
            double dirX = bx - ax;
            double dirZ = bz - az;
            double dotDen = dirX * dirX + dirZ * dirZ;
            if (dotDen < double.Epsilon)
            {
                return (ax, az);
            }

            double dot = ((px - ax) * dirX + (pz - az) * dirZ) / dotDen;
            dot = Math.Clamp(dot, 0.0, 1.0);
            return (ax + dot * dirX, az + dot * dirZ);
        }
        /// <summary>
        /// Linear remap without clamping; fromMin must differ from fromMax.
        /// </summary>
        private static double Map(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return toMin + (value - fromMin) / (double)(fromMax - fromMin) * (toMax - toMin);
        }

        /// <summary>
        /// Unclamped, so values outside [min, max] give results below 0 or above 1, such as a
        /// negative t for a negative river distance; equal bounds return 0 instead of dividing by
        /// zero.
        /// </summary>
        private static double InverseLerp(double value, double min, double max)
        {
            if (Math.Abs(max - min) < double.Epsilon) return 0;
            return (value - min) / (max - min);
        }
        /// <summary>
        /// Returns the layer to its uninitialized state: queries go inert, the chunk cache is
        /// emptied and the unload handler is detached. Reflection accessors and config values
        /// remain until the next Initialize overwrites them.
        /// </summary>
        public static void Reset()
        {
            // Clear cached state so Initialize() can be re-run
            RiverTerrainYThresholds = null;
            _initialized = false;
            _segmentGeometryReadable = false;
            _riverTopologyReadable = false;
            _riverChunkCache.Clear();
            // Remove event handler to prevent double-wiring on repeated init calls
            if (_eventApi != null) _eventApi.Event.ChunkColumnUnloaded -= OnChunkColumnUnloaded;
            _eventApi = null;
        }
        #endregion
    }
}
