/*
 * Holds the mod's loaded configuration as one shared object and turns it into a flat set of static
 * getters that the world-generation code reads. Construction assigns each config section to a
 * property and publishes the object through the volatile Instance field. When built from the game
 * API, it then sizes the caches from the current getter values. A few getters that shape work-unit
 * output prefer values frozen in WorkUnitConfigLock and fall back to the live sections only when
 * nothing is locked, while ReadWorkUnitDefiningFromConfigFiles always reads the sections directly.
 * Many getters return fixed numbers and ignore both config and their StreamType argument, and hash
 * helpers pick each drain's stream type and meander direction from its coordinates alone.
 */
using System;

using Vintagestory.API.Common;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.Config;

/// <summary>
/// Getters that read a section go through Instance and throw InvalidOperationException until a
/// constructor has run. Getters that return fixed numbers never touch Instance. When
/// WorkUnitConfigLock supplies a value, the right side of ?? is not evaluated, so the Instance
/// fallback is never reached. MASSIVE_STREAMS_ENABLED uses InstanceOrNull and so never throws.
/// </summary>
public class WatershedsConfigAccess {

    /// <summary>
    /// Root config that every section property below is taken from. It is public and writable, and
    /// AssignDomainConfigs assigns it together with the sections.
    /// </summary>
    public WatershedsModConfig watershedsModConfig;

    /// <summary>
    /// Used only by STREAM_GENERATION_BUFFER_BETWEEN_STREAMS, and only when WorkUnitConfigLock
    /// supplies no BufferBetweenStreams value. Being private, it is reachable only through that
    /// getter.
    /// </summary>
    private const int BUILD_STREAM_GENERATION_BUFFER_BETWEEN_STREAMS = 2;
    /// <summary>
    /// Added into FINAL_WATERFLOW_STAGE_INDEX and passed into the work-unit defining values. As a
    /// public const, its value is copied into compiled callers, so callers in other assemblies must
    /// be rebuilt after a change.
    /// </summary>
    public const int PRE_FLOW_STAGES = 2;

    /// <summary>
    /// Volatile, so a reference published by one thread's constructor is read fresh by other
    /// threads. It is null before the first constructor runs, or after null is stored through the
    /// Instance setter.
    /// </summary>
    private static volatile WatershedsConfigAccess? _instance;
    public static WatershedsConfigAccess Instance {
        // Throws instead of returning null, so a read before initialization fails at the access
        // and not later as a null dereference. Code for which a missing config is an expected
        // state should read InstanceOrNull.
        get => _instance ?? throw new InvalidOperationException(
            "Config was accessed before WatershedsConfigAccess was initialized or after it was disposed.");
        // The setter is public and has no guard. Any assignment swaps the config behind every
        // static getter at once. Storing null makes later Instance reads throw again.
        set => _instance = value;
    }

    /// <summary>
    /// Read the current active config. Returns null if the config
    /// has not been initialized yet.
    /// </summary>
    public static WatershedsConfigAccess? InstanceOrNull => _instance;

    // `WatershedsModConfig` still publicly references its sections like `WatershedsConfig.TerrainAnalysis.TerrainSamplesPerChunk`,
    // therefore for now the legacy, nested sections need to remain. All the static read helpers in this file bridge any mismatch.
    public TerrainAnalysisConfig TerrainAnalysis { get; private set; }
    /// <summary>
    /// Every section property has a private setter and is written only by AssignDomainConfigs,
    /// which both constructors call. All sections therefore come from the same WatershedsModConfig
    /// and are replaced together.
    /// </summary>
    public FlowSimulationConfig FlowSimulation { get; private set; }
    public StreamGenerationConfig StreamGeneration { get; private set; }
    public StreamPathingConfig StreamPathing { get; private set; }
    public StreamNoiseAndCarvingConfig StreamNoiseAndCarving { get; private set; }
    public MeanderingConfig Meandering { get; private set; }
    public BraidedConfig Braided { get; private set; }
    /// <summary>
    /// The three per-type sections share the StreamTypeConfig shape. ForType chooses among them for
    /// every getter that takes a StreamType.
    /// </summary>
    public StreamTypeConfig StraightStream { get; private set; }
    public StreamTypeConfig MeanderingStream { get; private set; }
    public StreamTypeConfig BraidedStream { get; private set; }
    /// <summary>
    /// StreambedFeatures and StreambankVegetation are filled from the differently named
    /// StreamBedBlockFeatures and StreamBankDecoration sections, and the getters below only use the
    /// local names.
    /// </summary>
    public ExtraFeaturesConfig StreambedFeatures { get; private set; }
    public StreamBankDecorationConfig StreambankVegetation { get; private set; }
    public StreamBedDecorationConfig StreambedDecoration { get; private set; }
    public StreamSoundConfig StreamSound { get; private set; }
    public RiversCompatibilityConfig RiversCompatibility { get; private set; }
    public RidgeGullyErosionFilterConfig RidgeGullyErosionFilter { get; private set; }
    public ErodableLandformsConfig ErodableLandforms { get; private set; }
    public CoastalErosionSlopeLandformBlacklistConfig CoastalErosionSlopeLandformBlacklist { get; private set; }

    /// <summary>
    /// Set by RecalculateCacheSizes, or to its default by the constructor that takes a ready
    /// config. The cache-limit getters read whatever it holds, with no recomputation on access.
    /// </summary>
    public CalculatedCacheSizes CalculatedCacheSizes { get; private set;}

    // Some getters fall back to the value in `WatershedsModConfig` unless `WorkUnitConfigLock` has been
    // frozen, in which case the locked values are used instead.

    public WatershedsConfigAccess(ICoreAPI api) {
        // Sections are assigned before Instance is published. A reader that sees this object
        // through Instance therefore never sees unassigned section properties.
        AssignDomainConfigs(WatershedsModConfig.Load(api));
        // Publishing replaces any earlier instance. It has to come before RecalculateCacheSizes,
        // whose arguments come from static getters that read through Instance; otherwise they
        // would throw or read the previous config.
        Instance = this;
        // Because the inputs go through the lock-aware getters, a frozen WorkUnitConfigLock value
        // for stream length, not the file value, decides the cache sizes computed here.
        RecalculateCacheSizes();
    }

    /// <summary>
    /// Recomputes every cache limit in one call and replaces CalculatedCacheSizes as a whole. The
    /// inputs come from static getters that read Instance, not this object, so calling it on an
    /// object other than the active one uses the active one's settings. The per-pixel column count
    /// fills three parameters. Call it again after stream length or the lock changes; otherwise the
    /// limits keep their old values.
    /// </summary>
    public void RecalculateCacheSizes() =>  
        CalculatedCacheSizes = CacheSizeCalculator.Calculate(
            MAX_STREAM_LENGTH,
            STREAM_MAP_SIZE_MULTIPLIER,
            STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL,
            STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL,
            STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL,
            WorkUnitDefinitions.ValidationDependencyRadius,
            STREAM_MAP_FLOOR_PER_SCALE,
            MEMORY_BUDGET_MB
        );

    /// <summary>
    /// Builds from an already loaded config without using the game API and does not compute cache
    /// sizes. InitializeStandalone calls it with a fresh default WatershedsModConfig and keeps no
    /// reference to the result, relying only on the side effect of becoming Instance.
    /// </summary>
    public WatershedsConfigAccess(WatershedsModConfig config) {
        AssignDomainConfigs(config);
        // Leaves the cache limits at the type's default instead of calculating them.
        // CHUNK_TYPE_CACHE_SIZE_LIMIT and its siblings return values from this default until
        // RecalculateCacheSizes runs.
        CalculatedCacheSizes = default;
        // Replaces any instance already published, including one that has calculated cache sizes.
        // Code holding the old cache limits keeps them, but every later static read switches to
        // this config.
        Instance = this;
    }

    /// <summary>
    /// Assigns each section of the root config to its property. A section added to
    /// WatershedsModConfig needs a property and a line here before any getter can reach it through
    /// Instance.
    /// </summary>
    private void AssignDomainConfigs(WatershedsModConfig config) {
        watershedsModConfig = config;
        TerrainAnalysis = watershedsModConfig.TerrainAnalysis;
        FlowSimulation = watershedsModConfig.FlowSimulation;
        StreamGeneration = watershedsModConfig.StreamGeneration;
        StreamPathing = watershedsModConfig.StreamPathing;
        StreamNoiseAndCarving = watershedsModConfig.StreamNoiseAndCarving;
        Meandering = watershedsModConfig.Meandering;
        Braided = watershedsModConfig.Braided;
        StraightStream = watershedsModConfig.StraightStream;
        MeanderingStream = watershedsModConfig.MeanderingStream;
        BraidedStream = watershedsModConfig.BraidedStream;
        StreambedFeatures = watershedsModConfig.StreamBedBlockFeatures;
        StreambankVegetation = watershedsModConfig.StreamBankDecoration;
        StreambedDecoration = watershedsModConfig.StreambedDecoration;
        StreamSound = watershedsModConfig.StreamSound;
        RiversCompatibility = watershedsModConfig.RiversCompatibility;
        RidgeGullyErosionFilter = watershedsModConfig.RidgeGullyErosionFilter;
        ErodableLandforms = watershedsModConfig.ErodableLandforms;
        CoastalErosionSlopeLandformBlacklist = watershedsModConfig.CoastalErosionSlopeLandformBlacklist;
    }

    /// <summary>
    /// For systems whose StartServerSide does not participate in the ModSystem load lifecycle:
    /// i.e. Load and StartServerSide have finished by the time it accesses anything from the config and dispose is never called.
    /// </summary>
    public static void InitializeStandalone() => new WatershedsConfigAccess(new WatershedsModConfig());

    /// <summary>
    /// Read the values that define work unit output at this moment,
    /// straight from the loaded config sections.
    /// </summary>
    public static WorkUnitDefiningValues ReadWorkUnitDefiningFromConfigFiles() => new(
            Instance.FlowSimulation.FlowStageIterationsPerChunk,
            Instance.StreamGeneration.MaxStreamLength,
            Instance.StreamPathing.StreamConflictChainDepth,
            Instance.FlowSimulation.PressureTowardsDrainRadiusInChunks,
            Instance.StreamGeneration.StreamTerrainInfluenceRadius,
            PRE_FLOW_STAGES,
            Instance.StreamGeneration.MassiveStreamsEnabled
        );

    // TerrainAnalysis

    public static int TERRAIN_SAMPLES_PER_CHUNK => Instance.TerrainAnalysis.TerrainSamplesPerChunk;
    /// <summary>
    /// The small, large and massive roughness thresholds are separate settings. Like the sample
    /// count above, they are read from TerrainAnalysis on every call, with no lock override.
    /// </summary>
    public static float SMALL_CHUNK_ROUGHNESS_THRESHOLD => Instance.TerrainAnalysis.SmallChunkRoughnessThreshold;
    public static float LARGE_CHUNK_ROUGHNESS_THRESHOLD => Instance.TerrainAnalysis.LargeChunkRoughnessThreshold;
    public static float MASSIVE_CHUNK_ROUGHNESS_THRESHOLD => Instance.TerrainAnalysis.MassiveChunkRoughnessThreshold;

    // FlowSimulation
    public static int PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS => WorkUnitConfigLock.Locked?.DrainSearchRadius ?? Instance.FlowSimulation.PressureTowardsDrainRadiusInChunks;
    /// <summary>
    /// Only PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS above takes a locked value, DrainSearchRadius,
    /// first. This and the remaining flow values are read from FlowSimulation on every call, so a
    /// changed section is seen on the next read.
    /// </summary>
    public static double PEAK_ANGLE_PRESSURE_TOWARDS_DRAIN => Instance.FlowSimulation.PeakAnglePressureTowardsDrain;
    public static int DRAIN_CHUNK_DETECTION_SENSITIVITY => Instance.FlowSimulation.DrainChunkDetectionSensitivity;
    public static int DRAIN_AREA_RADIUS => Instance.FlowSimulation.DrainAreaRadius;
    public static int NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM => Instance.FlowSimulation.NumberOfDrainChunksWithinDrainAreaForStream;
    public static int MASSIVE_NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM => Instance.FlowSimulation.MassiveNumberOfDrainChunksWithinDrainAreaForStream;
    /// <summary>
    /// Returns the locked FlowIterations when present. ReadWorkUnitDefiningFromConfigFiles reads
    /// FlowStageIterationsPerChunk directly, so the two can differ while a lock is frozen with
    /// older values.
    /// </summary>
    public static int FLOW_STAGE_ITERATIONS_PER_CHUNK => WorkUnitConfigLock.Locked?.FlowIterations ?? Instance.FlowSimulation.FlowStageIterationsPerChunk;
    public static float MINIMUM_SLOPE_MAGNITUDE_FOR_DIRECTIONAL_INFLOW => Instance.FlowSimulation.MinimumSlopeMagnitudeForDirectionalInflow;

    // StreamGeneration → main stream
    public static bool MASSIVE_STREAMS_ENABLED => WorkUnitConfigLock.Locked?.MassiveStreamsEnabled ?? InstanceOrNull?.StreamGeneration?.MassiveStreamsEnabled ?? true;
    /// <summary>
    /// Returns the locked PathingIterations when present, else MaxStreamLength.
    /// MAIN_STREAM_PATH_ITERATION_DISTANCE and RecalculateCacheSizes both go through this getter
    /// and so inherit the override. MASSIVE_STREAMS_ENABLED above gives true when there is no lock
    /// and either no instance or no StreamGeneration section.
    /// </summary>
    public static int MAX_STREAM_LENGTH => WorkUnitConfigLock.Locked?.PathingIterations ?? Instance.StreamGeneration.MaxStreamLength;
    /// <summary>
    /// The small, large and massive minimums all read the same MinStreamLength setting, so
    /// MinStreamLengthForScale returns one value for every mapped scale.
    /// </summary>
    public static int SMALL_SCALE_MIN_STREAM_LENGTH => Instance.StreamGeneration.MinStreamLength;
    public static int LARGE_SCALE_MIN_STREAM_LENGTH => Instance.StreamGeneration.MinStreamLength;
    public static int MASSIVE_SCALE_MIN_STREAM_LENGTH => Instance.StreamGeneration.MinStreamLength;
    public static int STREAM_SCALING_ANCHOR_LENGTH => Instance.StreamGeneration.StreamScalingAnchorLength;
    /// <summary>
    /// Maps each ChunkScale to its minimum length. Any enum value outside the three cases throws
    /// ArgumentOutOfRangeException instead of falling back to a default.
    /// </summary>
    public static int MinStreamLengthForScale(ChunkScale scale) => scale switch {
        ChunkScale.Small => SMALL_SCALE_MIN_STREAM_LENGTH,
        ChunkScale.Large => LARGE_SCALE_MIN_STREAM_LENGTH,
        ChunkScale.Massive => MASSIVE_SCALE_MIN_STREAM_LENGTH,
        _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "Unmapped scale")
    };

    // StreamGeneration → Tributaries

    public static float Tributary_MERGE_DOWNSTREAM_OFFSET_BLOCKS => Instance.StreamGeneration.Tributary.MergeDownstreamOffset;
    /// <summary>
    /// Tributary values, including the merge offset above, come from the Tributary subsection of
    /// StreamGeneration and are read on every call with no lock override.
    /// </summary>
    public static float TRIBUTARY_PARENT_PROXIMITY_THRESHOLD => Instance.StreamGeneration.Tributary.ParentProximityThreshold;
    public static float TRIBUTARY_MOUTH_FADE_OFFSET => Instance.StreamGeneration.Tributary.MouthFadeOffset;
    public static float TRIBUTARY_MOUTH_FADE_RADIUS => Instance.StreamGeneration.Tributary.MouthFadeRadius;

    // StreamGeneration → main stream pathing

    public static float PATHING_AWAY_FROM_DRAIN_SCALAR => Instance.StreamPathing.PathingAwayFromDrainScalar;
    /// <summary>
    /// Lookahead depth and beam width are separate settings in StreamPathing, read live. The
    /// pathing scalar above reads from the same section.
    /// </summary>
    public static int PATHING_LOOKAHEAD_DEPTH => Instance.StreamPathing.PathingLookaheadDepth;
    public static int PATHING_LOOKAHEAD_BEAM_WIDTH => Instance.StreamPathing.PathingLookaheadBeamWidth;
    /// <summary>
    /// Fixed, not read from any section, so it is unaffected by config files or the lock.
    /// </summary>
    public static float MASSIVE_PATHING_DOWNHILL_STEP_TOLERANCE => 4.0f;
    /// <summary>
    /// Returns the locked ValidationRestarts when present, else StreamConflictChainDepth.
    /// ReadWorkUnitDefiningFromConfigFiles reads StreamConflictChainDepth directly.
    /// </summary>
    public static int STREAM_CONFLICT_CHAIN_DEPTH => WorkUnitConfigLock.Locked?.ValidationRestarts ?? Instance.StreamPathing.StreamConflictChainDepth;
    /// <summary>
    /// Returns the locked StreamTerrainInfluenceRadius when present; the StreamGeneration value is
    /// read only when the lock supplies nothing.
    /// </summary>
    public static int STREAM_TERRAIN_INFLUENCE_RADIUS => WorkUnitConfigLock.Locked?.StreamTerrainInfluenceRadius ?? Instance.StreamGeneration.StreamTerrainInfluenceRadius;
    /// <summary>
    /// The ocean drain search radius is read from StreamGeneration, not StreamPathing, and has no
    /// lock override.
    /// </summary>
    public static int DRAIN_DETECTION_OCEAN_RADIUS_BLOCKS => Instance.StreamGeneration.OceanDrainDetectionRadius;

    // StreamGeneration → terrain influence envelope (anchor + source + carve shape + edge delay)

    public static float STREAM_TERRAIN_INFLUENCE_AT_ANCHOR(StreamType type) => 1.0f;
    public static float STREAM_TERRAIN_INFLUENCE_AT_SOURCE(StreamType type) => 1.0f;
    public static float ENVELOPE_CARVE_UPSTREAM_OFFSET(StreamType type) => 10.0f;
    public static float ENVELOPE_CARVE_EDGE_DELAY(StreamType type) => 10.0f;
    public static float ENVELOPE_CARVE_MAX_TRENCH_DEPTH(StreamType type) => 3.0f;

    // StreamGeneration → stream drain fade

    public static float STREAM_DRAIN_FADE_OFFSET => Instance.StreamGeneration.DrainFade.DrainFadeOffset;
    /// <summary>
    /// The drain fade offset and radius both come from the DrainFade subsection of StreamGeneration
    /// and are read live.
    /// </summary>
    public static float STREAM_DRAIN_FADE_RADIUS => Instance.StreamGeneration.DrainFade.DrainFadeRadius;

    // RiversModCompatibility

    public static float RIVER_CONNECTION_DOWNSTREAM_OFFSET => Instance.RiversCompatibility.RiverConnectionDownstreamOffset;
    /// <summary>
    /// The river fade, connection offset and minimum drain width come from RiversCompatibility and
    /// are read live, with no lock override.
    /// </summary>
    public static float RIVER_DRAIN_FADE_OFFSET => Instance.RiversCompatibility.RiverDrainFadeOffset;
    public static float RIVER_DRAIN_FADE_RADIUS => Instance.RiversCompatibility.RiverDrainFadeRadius;
    public static float MIN_RIVER_WIDTH_FOR_STREAM_DRAIN => Instance.RiversCompatibility.MinRiverWidthForStreamDrain;

    // StreamNoiseAndCarving → granular enables and magnitudes

    public static bool ENABLE_STREAM_MOUND_CANYONING => Instance.StreamNoiseAndCarving.MoundCanyoning.Enabled;
    /// <summary>
    /// Mound and landform canyoning each have their own Enabled flag and settings in a
    /// StreamNoiseAndCarving subsection, so either can be switched off without touching the other.
    /// </summary>
    public static float STREAM_MOUND_CANYONING_STRENGTH => Instance.StreamNoiseAndCarving.MoundCanyoning.Strength;

    /// <summary>
    /// Landform canyoning exposes a strength, a power and a UseExponential switch. These getters
    /// pass them through unchanged, so how the three combine is left to the reader of the values.
    /// </summary>
    public static bool ENABLE_STREAM_LANDFORM_CANYONING => Instance.StreamNoiseAndCarving.LandformCanyoning.Enabled;
    public static float STREAM_LANDFORM_CANYONING_STRENGTH => Instance.StreamNoiseAndCarving.LandformCanyoning.Strength;
    public static float STREAM_LANDFORM_CANYONING_POWER => Instance.StreamNoiseAndCarving.LandformCanyoning.Power;
    public static bool USE_EXPONENTIAL_LANDFORM_CANYONING => Instance.StreamNoiseAndCarving.LandformCanyoning.UseExponential;

    public static bool ENABLE_STREAMBANK_HEIGHT_VARIATION => Instance.StreamNoiseAndCarving.StreambankHeightVariation.Enabled;
    /// <summary>
    /// The source and mouth factor arrays are returned as the config supplies them. Nothing here
    /// checks their length or that the two arrays match.
    /// </summary>
    public static float[] STREAMBANK_HEIGHT_FACTORS_AT_SOURCE => Instance.StreamNoiseAndCarving.StreambankHeightVariation.FactorsAtSource;
    public static float[] STREAMBANK_HEIGHT_FACTORS_AT_MOUTH => Instance.StreamNoiseAndCarving.StreambankHeightVariation.FactorsAtMouth;
    public static float MAX_STREAMBANK_HEIGHT_VARIATION => Instance.StreamNoiseAndCarving.StreambankHeightVariation.MaxVariation;

    /// <summary>
    /// Canyon rockiness follows the bank height pattern: an enable flag, factor arrays for each end
    /// and a maximum, all from the CanyonRockiness subsection.
    /// </summary>
    public static bool ENABLE_CANYON_WALL_ROCKINESS => Instance.StreamNoiseAndCarving.CanyonRockiness.Enabled;
    public static float[] CANYON_ROCKINESS_FACTORS_AT_SOURCE => Instance.StreamNoiseAndCarving.CanyonRockiness.FactorsAtSource;
    public static float[] CANYON_ROCKINESS_FACTORS_AT_MOUTH => Instance.StreamNoiseAndCarving.CanyonRockiness.FactorsAtMouth;
    public static float MAX_CANYON_WALL_ROCKINESS => Instance.StreamNoiseAndCarving.CanyonRockiness.MaxRockiness;

    // StreamNoiseAndCarving → fixed-bed defaults

    public static bool ENABLE_STREAMBED_HEIGHT_SMOOTHING => Instance.StreamNoiseAndCarving.StreambedSmoothing.Enabled;
    /// <summary>
    /// The lookahead and depth scaling come from StreambedSmoothing. STREAMBED_DEPTH_MULTIPLIER
    /// reads the setting named SlopeDepthScaling.
    /// </summary>
    public static int STREAMBED_SMOOTHING_LOOKAHEAD_DISTANCE => Instance.StreamNoiseAndCarving.StreambedSmoothing.LookaheadDistance;
    public static float STREAMBED_DEPTH_MULTIPLIER => Instance.StreamNoiseAndCarving.StreambedSmoothing.SlopeDepthScaling;
    /// <summary>
    /// Curve point spacing is read from StreamGeneration. The massive multiplier next to it is
    /// fixed at 2.0 and not configurable.
    /// </summary>
    public static float CURVE_POINT_SPACING => Instance.StreamGeneration.CurvePointSpacing;
    public static float MASSIVE_CURVE_POINT_SPACING_MULTIPLIER => 2.0f;
    /// <summary>
    /// Read from the SeaLevelBedDepthCap subsection, separate from the smoothing settings above it.
    /// </summary>
    public static float TARGET_BED_DEPTH_BELOW_SEA_LEVEL => Instance.StreamNoiseAndCarving.SeaLevelBedDepthCap.TargetBedDepthBelowSeaLevel;

    // Bend pools and bend widening

    public static bool BEND_POOL_ENABLED(StreamType type) => true;
    /// <summary>
    /// The bend pool and bend widening getters ignore their StreamType argument and return fixed
    /// values. Every type gets the same bend behaviour, and no config change alters it.
    /// </summary>
    public static float BEND_POOL_MAX_DEPTH_BOOST(StreamType type) => 5.0f;
    public static float BEND_POOL_WINDOW_WIDTHS(StreamType type) => 3.0f;
    public static float BEND_POOL_RADIUS_IN_WIDTHS_ONSET(StreamType type) => 5.0f;
    public static float BEND_POOL_RADIUS_IN_WIDTHS_FULL(StreamType type) => 9.0f;
    public static float BEND_POOL_SMOOTHING_WIDTHS(StreamType type) => 3.0f;
    public static bool BEND_WIDENING_ENABLED(StreamType type) => true;
    public static float BEND_WIDENING_MAX_BED_WIDTH_BOOST_RATIO(StreamType type) => 1.0f;

    // Meandering

    public static int MEANDERING_ENABLED_CHANCE => Instance.Meandering.EnabledChance;
    /// <summary>
    /// Both chances are percentages tested by the hash gates below. Values at or above 100, or at
    /// or below 0, short-circuit before hashing, so out-of-range settings act as always and never.
    /// </summary>
    public static int BRAIDED_STREAM_ENABLED_CHANCE => Instance.Braided.EnabledChance;
    /// <summary>
    /// Fixed at 1, not read from config.
    /// </summary>
    public static int STRAIGHT_STREAM_MEANDER_ITERATIONS => 1;

    /// <summary>
    /// Deterministic per-drain gate. The same coordinates and chance always give the same answer,
    /// with no random state, so every caller asking about one drain agrees regardless of call
    /// order.
    /// </summary>
    public static bool IsMeanderingEnabled(int drainX, int drainZ) {
        var percentChance = MEANDERING_ENABLED_CHANCE;
        // Checked before hashing, so settings outside 0–100 give a clean all-or-nothing result
        // instead of depending on the hash range.
        if(percentChance >= 100) { return true; }
        if(percentChance <= 0) { return false; }
        // C# % keeps the sign of the dividend, so the remainder lies in -99..99 and Math.Abs maps
        // it to 0..99. Abs runs after %, so it never sees int.MinValue even when drainX * 31 wraps
        // in an unchecked context. Example: drain (3, 10) gives 103 % 100 = 3, and drain (-2, 5)
        // gives -57, which becomes 57.
        var distVal = Math.Abs((drainX * 31 + drainZ) % 100);
        // Strictly less than, so a chance of 40 admits the forty values 0 to 39. Drain (3, 10),
        // scoring 3, meanders for any chance above 3.
        return distVal < percentChance;
    }

    public static bool IsBraidedStreamEnabled(int drainX, int drainZ) {
        var percentChance = BRAIDED_STREAM_ENABLED_CHANCE;
        if(percentChance >= 100) { return true; }
        if(percentChance <= 0) { return false; }
        // Same gate as IsMeanderingEnabled but with multiplier 37, so a drain lands in a different
        // bucket for each test. Drain (3, 10) scores 3 for meandering but 111 % 100 = 11 here.
        var distVal = Math.Abs((drainX * 37 + drainZ) % 100);
        return distVal < percentChance;
    }

    public static bool IsMeanderDirectionFlipped(int drainX, int drainZ) {
        // Since 41 is odd, the parity of drainX * 41 + drainZ equals that of drainX + drainZ, and
        // Math.Abs turns a remainder of -1 into 1 for negative sums. Example: (3, 10) gives 133,
        // which is odd, so it is flipped; (2, 10) gives 92, even, so it is not.
        var flipVal = Math.Abs((drainX * 41 + drainZ) % 2);
        return flipVal == 1;
    }

    /// <summary>
    /// Deterministic per-drain choice between Straight, Meandering, or Braided. Draws on the globally enabled
    /// chance counts from the relevant stream type config. Braided takes priority over meandering, with the
    /// gate for meandering always checked first.
    /// </summary>
    public static StreamType ResolveStreamType(int drainX, int drainZ) {
        // Meandering is tested first, so a drain that fails it is Straight whatever the braided
        // chance is. Example with chances 60 and 50: drain (3, 10) scores 3 < 60 here, then 11 <
        // 50 in the braided test, so it is Braided.
        if(!IsMeanderingEnabled(drainX, drainZ)) { return StreamType.Straight; }
        // The braided chance only applies to drains that already passed the meandering gate. A
        // braided chance of 100 with a meandering chance of 0 still yields no braided streams.
        if(!IsBraidedStreamEnabled(drainX, drainZ)) { return StreamType.Meandering; }
        return StreamType.Braided;
    }

    /// <summary>
    /// Instance method, unlike the static getters around it. Straight and Braided map to their own
    /// sections, and every other value, including undefined enum values, falls to MeanderingStream
    /// instead of throwing.
    /// </summary>
    public StreamTypeConfig ForType(StreamType type) => type switch {
        StreamType.Straight => StraightStream,
        StreamType.Braided => BraidedStream,
        _ => MeanderingStream,
    };

    /// <summary>
    /// The source and anchor sinuosities are read live and feed the wavelength multiplier getters
    /// below on every call.
    /// </summary>
    public static float MEANDERING_SINUOSITY_AT_SOURCE => Instance.Meandering.SinuosityAtSource;
    public static float MEANDERING_SINUOSITY_AT_ANCHOR => Instance.Meandering.SinuosityAtAnchor;
    /// <summary>
    /// Fixed to true. The braided counterpart reads UseConstantBeltWidthRatio from config instead.
    /// </summary>
    public static bool MEANDERING_USE_CONSTANT_BELT_WIDTH_RATIO => true;
    public static float MEANDERING_BELT_WIDTH_TO_STREAM_WIDTH_RATIO => Instance.Meandering.BeltWidthToStreamWidthRatio;
    /// <summary>
    /// Recomputed on every read from the current sinuosity and belt-width ratio. Example: sinuosity
    /// 1.55 and ratio 2 give an amplitude fraction of (1.55 - 1.07) / 0.48 = 1.0 and a multiplier
    /// of 2π ≈ 6.28.
    /// </summary>
    public static float MEANDERING_WAVELENGTH_MULTIPLIER_AT_SOURCE =>
        MEANDERING_USE_CONSTANT_BELT_WIDTH_RATIO ? CalculateWavelengthMultiplierFromRatio(MEANDERING_SINUOSITY_AT_SOURCE, MEANDERING_BELT_WIDTH_TO_STREAM_WIDTH_RATIO) : 6.6f;
    /// <summary>
    /// Same calculation with the anchor sinuosity. With ratio 2 and sinuosity 1.31, the fraction is
    /// 0.5 and the multiplier is about 12.57, so a lower sinuosity gives a larger multiplier.
    /// </summary>
    public static float MEANDERING_WAVELENGTH_MULTIPLIER_AT_ANCHOR =>
        MEANDERING_USE_CONSTANT_BELT_WIDTH_RATIO ? CalculateWavelengthMultiplierFromRatio(MEANDERING_SINUOSITY_AT_ANCHOR, MEANDERING_BELT_WIDTH_TO_STREAM_WIDTH_RATIO) : 1.39f;
    /// <summary>
    /// Meander iterations and both fade distances come from the Meandering section and are read
    /// live, with no lock override.
    /// </summary>
    public static int MEANDERING_ITERATIONS => Instance.Meandering.MeanderIterations;
    public static float MEANDERING_MOUTH_FADE_DISTANCE_AT_ANCHOR => Instance.Meandering.MeanderFading.MouthDistanceAtAnchor;
    public static float MEANDERING_SOURCE_FADE_DISTANCE_AT_ANCHOR => Instance.Meandering.MeanderFading.SourceDistanceAtAnchor;
    /// <summary>
    /// The oxbow proximity threshold, minimum arc-length fraction and cut attempt limit all come
    /// from the OxbowCutoff subsection, even though the getters are listed apart.
    /// </summary>
    public static float MEANDERING_OXBOW_PROXIMITY_THRESHOLD => Instance.Meandering.OxbowCutoff.ProximityThreshold;
    public static int MEANDERING_SMOOTHING_WINDOW_RADIUS => Instance.Meandering.CurvePointSmoothing.WindowRadius;
    public static float MEANDERING_SMOOTHING_STRENGTH => Instance.Meandering.CurvePointSmoothing.Strength;
    /// <summary>
    /// Steep terrain straightening strength, height threshold and search radius come from the
    /// SteepTerrainStraightening subsection of Meandering.
    /// </summary>
    public static float MEANDERING_STEEP_TERRAIN_STRAIGHTENING_STRENGTH => Instance.Meandering.SteepTerrainStraightening.BlendStrength;
    public static float MEANDERING_STEEP_TERRAIN_STRAIGHTENING_HEIGHT_THRESHOLD => Instance.Meandering.SteepTerrainStraightening.HeightThreshold;
    public static int MEANDERING_STEEP_TERRAIN_STRAIGHTENING_SEARCH_RADIUS => Instance.Meandering.SteepTerrainStraightening.SearchRadius;
    public static float MEANDERING_MIN_WAVELENGTH_ARC_LENGTH_FRACTION_FOR_OXBOW_CUTOFF => Instance.Meandering.OxbowCutoff.MinWavelengthArcLengthFraction;
    public static int MEANDERING_MAX_OXBOW_CUT_ATTEMPTS => Instance.Meandering.OxbowCutoff.MaxCutAttempts;
    /// <summary>
    /// Drain migration radius, inner slowdown fraction and mouth straightening come from the
    /// DrainMovement subsection of Meandering.
    /// </summary>
    public static float MEANDERING_DRAIN_MIGRATE_RADIUS => Instance.Meandering.DrainMovement.DrainMigrateRadius;
    public static float MEANDERING_SLOWDOWN_INNER_MIGRATE_RADIUS_FRACTION => Instance.Meandering.DrainMovement.SlowdownInnerMigrateRadiusFraction;
    public static float MEANDERING_MOUTH_STRAIGHTENING_STRENGTH => Instance.Meandering.DrainMovement.MouthStraighteningStrength;

    // BraidedStream — sibling shape pipeline of meandering

    public static int BRAIDED_STREAM_HISTORICAL_ITERATIONS => Instance.Braided.HistoricalIterations;
    /// <summary>
    /// The braided opacity bounds are two separate settings read from Braided. They are passed
    /// through with no clamping here.
    /// </summary>
    public static float BRAIDED_STREAM_MIN_OPACITY => Instance.Braided.MinOpacity;
    public static float BRAIDED_STREAM_MAX_OPACITY => Instance.Braided.MaxOpacity;
    public static int BRAIDED_STREAM_CAPTURE_GAP => Instance.Braided.CaptureGap;
    public static int BRAIDED_MEANDERING_ITERATIONS => Instance.Braided.MeanderIterations;
    public static float BRAIDED_SINUOSITY_AT_SOURCE => Instance.Braided.SinuosityAtSource;
    public static float BRAIDED_SINUOSITY_AT_ANCHOR => Instance.Braided.SinuosityAtAnchor;
    /// <summary>
    /// Read from config, unlike the meandering switch, so either branch of the braided wavelength
    /// getters can run.
    /// </summary>
    public static bool BRAIDED_USE_CONSTANT_BELT_WIDTH_RATIO => Instance.Braided.UseConstantBeltWidthRatio;
    public static float BRAIDED_BELT_WIDTH_TO_STREAM_WIDTH_RATIO => Instance.Braided.BeltWidthToStreamWidthRatio;
    /// <summary>
    /// With the switch on, it is computed from braided sinuosity and ratio exactly like the
    /// meandering version. With the switch off, the configured WavelengthMultiplierAtSource is
    /// returned unchanged.
    /// </summary>
    public static float BRAIDED_WAVELENGTH_MULTIPLIER_AT_SOURCE =>
        BRAIDED_USE_CONSTANT_BELT_WIDTH_RATIO
            ? CalculateWavelengthMultiplierFromRatio(BRAIDED_SINUOSITY_AT_SOURCE, BRAIDED_BELT_WIDTH_TO_STREAM_WIDTH_RATIO)
            : Instance.Braided.WavelengthMultiplierAtSource;
    /// <summary>
    /// Same choice for the anchor end: either computed through
    /// CalculateWavelengthMultiplierFromRatio or the configured anchor multiplier as stored.
    /// </summary>
    public static float BRAIDED_WAVELENGTH_MULTIPLIER_AT_ANCHOR =>
        BRAIDED_USE_CONSTANT_BELT_WIDTH_RATIO
            ? CalculateWavelengthMultiplierFromRatio(BRAIDED_SINUOSITY_AT_ANCHOR, BRAIDED_BELT_WIDTH_TO_STREAM_WIDTH_RATIO)
            : Instance.Braided.WavelengthMultiplierAtAnchor;
    public static float BRAIDED_MOUTH_FADE_DISTANCE_AT_ANCHOR => Instance.Braided.MeanderFading.MouthDistanceAtAnchor;
    public static float BRAIDED_SOURCE_FADE_DISTANCE_AT_ANCHOR => Instance.Braided.MeanderFading.SourceDistanceAtAnchor;
    public static int BRAIDED_SMOOTHING_WINDOW_RADIUS => Instance.Braided.CurvePointSmoothing.WindowRadius;
    public static float BRAIDED_SMOOTHING_STRENGTH => Instance.Braided.CurvePointSmoothing.Strength;
    public static float BRAIDED_STEEP_TERRAIN_BLEND_STRENGTH => Instance.Braided.SteepTerrainStraightening.BlendStrength;
    public static float BRAIDED_STEEP_TERRAIN_HEIGHT_THRESHOLD => Instance.Braided.SteepTerrainStraightening.HeightThreshold;
    public static int BRAIDED_STEEP_TERRAIN_SEARCH_RADIUS => Instance.Braided.SteepTerrainStraightening.SearchRadius;
    public static float BRAIDED_OXBOW_PROXIMITY_THRESHOLD => Instance.Braided.OxbowCutoff.ProximityThreshold;
    public static float BRAIDED_MIN_WAVELENGTH_ARC_LENGTH_FRACTION_FOR_OXBOW_CUTOFF => Instance.Braided.OxbowCutoff.MinWavelengthArcLengthFraction;
    public static int BRAIDED_MAX_OXBOW_CUT_ATTEMPTS => Instance.Braided.OxbowCutoff.MaxCutAttempts;
    public static float BRAIDED_DRAIN_MIGRATE_RADIUS => Instance.Braided.DrainMovement.DrainMigrateRadius;
    public static float BRAIDED_SLOWDOWN_INNER_MIGRATE_RADIUS_FRACTION => Instance.Braided.DrainMovement.SlowdownInnerMigrateRadiusFraction;
    /// <summary>
    /// Fan strength, fan distance and spread at anchor come from the braided DrainMovement
    /// subsection. The meandering DrainMovement getters above have no counterparts for them.
    /// </summary>
    public static float BRAIDED_DISTRIBUTARY_FAN_STRENGTH => Instance.Braided.DrainMovement.DistributaryFanStrength;
    public static float BRAIDED_DISTRIBUTARY_FAN_DISTANCE => Instance.Braided.DrainMovement.DistributaryFanDistance;
    public static float BRAIDED_DISTRIBUTARY_SPREAD_AT_ANCHOR => Instance.Braided.DrainMovement.DistributarySpreadAtAnchor;
    public static float BRAIDED_MOUTH_STRAIGHTENING_STRENGTH => Instance.Braided.DrainMovement.MouthStraighteningStrength;

    // ---- Per-type getters: these read from the appropriate StreamBed / StreamBoundary / StreamValley config ----

    public static float STREAM_BED_WIDTH_AT_ANCHOR(StreamType type)       => Instance.ForType(type).Dimensions.StreamBedWidthAtAnchor;
    public static float STREAM_BANK_WIDTH_AT_ANCHOR(StreamType type)      => Instance.ForType(type).Dimensions.StreamBankWidthAtAnchor;
    public static float STREAM_VALLEY_WIDTH_AT_ANCHOR(StreamType type)    => Instance.ForType(type).Dimensions.StreamValleyWidthAtAnchor;
    public static float STREAM_MINIMUM_BED_WIDTH(StreamType type)         => Instance.ForType(type).Dimensions.MinimumBedWidth;
    public static float STREAM_MINIMUM_BANK_WIDTH(StreamType type)        => Instance.ForType(type).Dimensions.MinimumBankWidth;
    /// <summary>
    /// The three MAXIMUM_DEPTH getters read settings named BedLowestDepth, BankLowestDepth and
    /// ValleyLowestDepth.
    /// </summary>
    public static float STREAMBED_MAXIMUM_DEPTH(StreamType type)          => Instance.ForType(type).Dimensions.BedLowestDepth;
    public static float STREAMBANK_MAXIMUM_DEPTH(StreamType type)         => Instance.ForType(type).Dimensions.BankLowestDepth;
    public static float STREAMVALLEY_MAXIMUM_DEPTH(StreamType type)       => Instance.ForType(type).Dimensions.ValleyLowestDepth;

    /// <summary>
    /// The water-below and water-above limits ignore their StreamType argument and return the same
    /// fixed counts for every type.
    /// </summary>
    public static int WATER_BELOW_STREAM_BED(StreamType type) => 6;
    public static int WATER_ABOVE_STREAM_BED_MAXIMUM(StreamType type) => 30;
    /// <summary>
    /// The core-area percentage differs by type through ForType, unlike the fixed water limits
    /// around it.
    /// </summary>
    public static float PERCENT_OF_STREAM_BED_AS_CORE_AREA(StreamType type) => Instance.ForType(type).Water.PercentOfStreamBedAsCoreArea;
    /// <summary>
    /// Neither method takes a StreamType. Both return fixed block counts.
    /// </summary>
    public static int CORE_AREA_WATER_ABOVE_WATER_SURFACE() => 2;
    public static int STREAM_SOIL_BLOCKS_ABOVE_WATER_SURFACE() => 4;
    /// <summary>
    /// The water and block placement thresholds are separate per-type settings in each type's Water
    /// subsection.
    /// </summary>
    public static float STREAMBED_WATER_PLACEMENT_THRESHOLD(StreamType type) => Instance.ForType(type).Water.StreamBedWaterPlacementThreshold;
    public static float STREAMBED_BLOCK_PLACEMENT_THRESHOLD(StreamType type) => Instance.ForType(type).Water.StreamBedBlockPlacementThreshold;
    /// <summary>
    /// An integer offset read per type from the Water subsection.
    /// </summary>
    public static int WATER_FORWARD_OFFSET(StreamType type) => Instance.ForType(type).Water.WaterForwardOffset;

    /// <summary>
    /// The rapids settings come from the RapidsAtStreamEdges subsection of each type's Water
    /// config, so types can enable rapids independently.
    /// </summary>
    public static bool USE_RAPIDS_AT_STREAM_EDGES(StreamType type) => Instance.ForType(type).Water.RapidsAtStreamEdges.Enabled;
    public static float RAPIDS_STEEPNESS_THRESHOLD(StreamType type) => Instance.ForType(type).Water.RapidsAtStreamEdges.SteepnessThreshold;
    public static int RAPIDS_STEEPNESS_SEARCH_RADIUS(StreamType type) => Instance.ForType(type).Water.RapidsAtStreamEdges.SteepnessSearchRadius;
    /// <summary>
    /// The water push flag, magnitude, sample distances and bank speed factor come from each type's
    /// StreamWaterPush subsection.
    /// </summary>
    public static bool STREAM_WATER_PUSH_ENABLED(StreamType type) => Instance.ForType(type).Water.StreamWaterPush.Enabled;
    public static float STREAM_WATER_PUSH_MAGNITUDE(StreamType type) => Instance.ForType(type).Water.StreamWaterPush.PushMagnitude;
    public static int STREAM_WATER_PUSH_DOWNSTREAM_SAMPLE_DISTANCE(StreamType type) => Instance.ForType(type).Water.StreamWaterPush.DownstreamSampleDistance;
    public static int STREAM_WATER_PUSH_UPSTREAM_SAMPLE_DISTANCE(StreamType type) => Instance.ForType(type).Water.StreamWaterPush.UpstreamSampleDistance;
    public static float STREAM_WATER_PUSH_BANK_SPEED_FACTOR(StreamType type) => Instance.ForType(type).Water.StreamWaterPush.BankSpeedFactor;
    /// <summary>
    /// Returns a fixed 3 for every type, with the int literal widened to float.
    /// </summary>
    public static float UPSTREAM_BANK_HEIGHT_SAMPLE_INTERVAL_BLOCKS(StreamType type) => 3;
    /// <summary>
    /// The bank-to-surface gap is a per-type integer from the Water subsection.
    /// </summary>
    public static int BANK_TO_WATER_SURFACE_GAP(StreamType type) => Instance.ForType(type).Water.BankToWaterSurfaceGap;

    // ExtraStreamBedFeatures

    public static bool COASTAL_EROSION_SLOPE_ENABLED => Instance.StreambedFeatures.CoastalErosionSlope.Enabled;
    public static int COASTAL_EROSION_SLOPE_BLUR_RADIUS => Instance.StreambedFeatures.CoastalErosionSlope.BlurRadius;
    public static float COASTAL_EROSION_SLOPE_INLAND_MAX_RAISING => Instance.StreambedFeatures.CoastalErosionSlope.InlandMaxRaising;
    public static float COASTAL_EROSION_SLOPE_MAX_LOWERING => Instance.StreambedFeatures.CoastalErosionSlope.CoastalMaxLowering;
    /// <summary>
    /// The coastline and inland lift percentiles are separate settings. Nothing here checks their
    /// order or range.
    /// </summary>
    public static float COASTAL_EROSION_SLOPE_COASTLINE_PERCENTILE => Instance.StreambedFeatures.CoastalErosionSlope.CoastlinePercentile;
    public static float COASTAL_EROSION_SLOPE_INLAND_LIFT_PERCENTILE => Instance.StreambedFeatures.CoastalErosionSlope.InlandLiftPercentile;
    public static float COASTAL_EROSION_SLOPE_SAND_THRESHOLD => Instance.StreambedFeatures.CoastalErosionSlope.SandThreshold;

    /// <summary>
    /// The groundwater flags, depth and connectivity values are read live. The flow threshold and
    /// both timings are doubles, not floats.
    /// </summary>
    public static bool GROUNDWATER_ENABLED => Instance.StreambedFeatures.Groundwater.Enabled;
    public static int GROUNDWATER_MAX_DEPTH => Instance.StreambedFeatures.Groundwater.MaxDepth;
    public static double GROUNDWATER_FLOW_THRESHOLD => Instance.StreambedFeatures.Groundwater.FlowThreshold;
    public static int GROUNDWATER_CONNECTIVITY_RADIUS => Instance.StreambedFeatures.Groundwater.ConnectivityRadius;
    public static int GROUNDWATER_CONNECTIVITY_THRESHOLD => Instance.StreambedFeatures.Groundwater.ConnectivityThreshold;
    public static double GROUNDWATER_DRIP_TIME_SECONDS => Instance.StreambedFeatures.Groundwater.DripTimeSeconds;
    public static double GROUNDWATER_SEEP_INTERVAL_SECONDS => Instance.StreambedFeatures.Groundwater.SeepIntervalSeconds;

    /// <summary>
    /// The fish spawn base chance, narrow stream bonus and runtime multiplier are read from the
    /// StreamFishSpawn subsection.
    /// </summary>
    public static bool STREAM_FISH_SPAWN_ENABLED => Instance.StreambedFeatures.StreamFishSpawn.Enabled;
    public static float STREAM_FISH_CHUNKGEN_BASE_SPAWN_CHANCE => Instance.StreambedFeatures.StreamFishSpawn.ChunkGenBaseSpawnChance;
    public static float STREAM_FISH_CHUNKGEN_NARROW_STREAM_BONUS => Instance.StreambedFeatures.StreamFishSpawn.ChunkGenNarrowStreamBonus;
    public static float STREAM_FISH_RUNTIME_SPAWN_MULTIPLIER => Instance.StreambedFeatures.StreamFishSpawn.RuntimeSpawnMultiplier;

    /// <summary>
    /// The two water wheel flags are independent settings read from StreambedFeatures.
    /// </summary>
    public static bool STREAMS_MOVE_WATER_WHEELS => Instance.StreambedFeatures.StreamsMoveWaterWheels;
    public static bool STREAM_WATER_POWERS_WHEELS_LIKE_RAPIDS => Instance.StreambedFeatures.StreamWaterPowersWheelsLikeRapids;

    // StreamBankDecoration — shared filter knobs

    public static bool STREAMBANK_VEGETATION_ENABLED => Instance.StreambankVegetation.Enabled;
    /// <summary>
    /// The enable flag, height limit and forest boost apply to bank decoration as a whole and sit
    /// beside the per-feature sections below.
    /// </summary>
    public static int STREAMBANK_VEGETATION_MAX_HEIGHT_ABOVE_WATER => Instance.StreambankVegetation.MaxHeightAboveWater;
    public static bool STREAMBANK_FOREST_BOOST_ENABLED => Instance.StreambankVegetation.ForestMapBoostEnabled;
    public static float STREAMBANK_FOREST_BOOST_MULTIPLIER => Instance.StreambankVegetation.ForestMapBoostMultiplier;

    // StreamBankDecoration — per-feature nested sections

    public static bool STREAMBANK_CATTAILS_ENABLED => Instance.StreambankVegetation.CattailsConfig.Enabled;
    /// <summary>
    /// Each bank plant has its own nested section with temperature and rainfall bounds, a weight,
    /// patch sizes, a spread radius and an underwater depth limit. Values pass through unchecked,
    /// so a minimum above its maximum is not corrected here.
    /// </summary>
    public static float STREAMBANK_CATTAILS_MIN_TEMP => Instance.StreambankVegetation.CattailsConfig.MinTemperature;
    public static float STREAMBANK_CATTAILS_MAX_TEMP => Instance.StreambankVegetation.CattailsConfig.MaxTemperature;
    public static float STREAMBANK_CATTAILS_MIN_RAIN => Instance.StreambankVegetation.CattailsConfig.MinRainfall;
    public static float STREAMBANK_CATTAILS_MAX_RAIN => Instance.StreambankVegetation.CattailsConfig.MaxRainfall;
    public static float STREAMBANK_CATTAILS_WEIGHT => Instance.StreambankVegetation.CattailsConfig.SpawnWeight;
    public static int STREAMBANK_CATTAILS_MIN_PATCH_SIZE => Instance.StreambankVegetation.CattailsConfig.MinPatchSize;
    public static int STREAMBANK_CATTAILS_MAX_PATCH_SIZE => Instance.StreambankVegetation.CattailsConfig.MaxPatchSize;
    public static int STREAMBANK_CATTAILS_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.CattailsConfig.PatchSpreadRadius;
    public static int STREAMBANK_CATTAILS_MAX_UNDERWATER_DEPTH => Instance.StreambankVegetation.CattailsConfig.MaxUnderwaterDepth;

    /// <summary>
    /// Same getter set as cattails, read from PapyrusConfig.
    /// </summary>
    public static bool STREAMBANK_PAPYRUS_ENABLED => Instance.StreambankVegetation.PapyrusConfig.Enabled;
    public static float STREAMBANK_PAPYRUS_MIN_TEMP => Instance.StreambankVegetation.PapyrusConfig.MinTemperature;
    public static float STREAMBANK_PAPYRUS_MAX_TEMP => Instance.StreambankVegetation.PapyrusConfig.MaxTemperature;
    public static float STREAMBANK_PAPYRUS_MIN_RAIN => Instance.StreambankVegetation.PapyrusConfig.MinRainfall;
    public static float STREAMBANK_PAPYRUS_MAX_RAIN => Instance.StreambankVegetation.PapyrusConfig.MaxRainfall;
    public static float STREAMBANK_PAPYRUS_WEIGHT => Instance.StreambankVegetation.PapyrusConfig.SpawnWeight;
    public static int STREAMBANK_PAPYRUS_MIN_PATCH_SIZE => Instance.StreambankVegetation.PapyrusConfig.MinPatchSize;
    public static int STREAMBANK_PAPYRUS_MAX_PATCH_SIZE => Instance.StreambankVegetation.PapyrusConfig.MaxPatchSize;
    public static int STREAMBANK_PAPYRUS_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.PapyrusConfig.PatchSpreadRadius;
    public static int STREAMBANK_PAPYRUS_MAX_UNDERWATER_DEPTH => Instance.StreambankVegetation.PapyrusConfig.MaxUnderwaterDepth;

    /// <summary>
    /// Same getter set, read from TuleConfig.
    /// </summary>
    public static bool STREAMBANK_TULE_ENABLED => Instance.StreambankVegetation.TuleConfig.Enabled;
    public static float STREAMBANK_TULE_MIN_TEMP => Instance.StreambankVegetation.TuleConfig.MinTemperature;
    public static float STREAMBANK_TULE_MAX_TEMP => Instance.StreambankVegetation.TuleConfig.MaxTemperature;
    public static float STREAMBANK_TULE_MIN_RAIN => Instance.StreambankVegetation.TuleConfig.MinRainfall;
    public static float STREAMBANK_TULE_MAX_RAIN => Instance.StreambankVegetation.TuleConfig.MaxRainfall;
    public static float STREAMBANK_TULE_WEIGHT => Instance.StreambankVegetation.TuleConfig.SpawnWeight;
    public static int STREAMBANK_TULE_MIN_PATCH_SIZE => Instance.StreambankVegetation.TuleConfig.MinPatchSize;
    public static int STREAMBANK_TULE_MAX_PATCH_SIZE => Instance.StreambankVegetation.TuleConfig.MaxPatchSize;
    public static int STREAMBANK_TULE_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.TuleConfig.PatchSpreadRadius;
    public static int STREAMBANK_TULE_MAX_UNDERWATER_DEPTH => Instance.StreambankVegetation.TuleConfig.MaxUnderwaterDepth;

    /// <summary>
    /// Same getter set, read from BrownSedgeConfig.
    /// </summary>
    public static bool STREAMBANK_BROWNSEDGE_ENABLED => Instance.StreambankVegetation.BrownSedgeConfig.Enabled;
    public static float STREAMBANK_BROWNSEDGE_MIN_TEMP => Instance.StreambankVegetation.BrownSedgeConfig.MinTemperature;
    public static float STREAMBANK_BROWNSEDGE_MAX_TEMP => Instance.StreambankVegetation.BrownSedgeConfig.MaxTemperature;
    public static float STREAMBANK_BROWNSEDGE_MIN_RAIN => Instance.StreambankVegetation.BrownSedgeConfig.MinRainfall;
    public static float STREAMBANK_BROWNSEDGE_MAX_RAIN => Instance.StreambankVegetation.BrownSedgeConfig.MaxRainfall;
    public static float STREAMBANK_BROWNSEDGE_WEIGHT => Instance.StreambankVegetation.BrownSedgeConfig.SpawnWeight;
    public static int STREAMBANK_BROWNSEDGE_MIN_PATCH_SIZE => Instance.StreambankVegetation.BrownSedgeConfig.MinPatchSize;
    public static int STREAMBANK_BROWNSEDGE_MAX_PATCH_SIZE => Instance.StreambankVegetation.BrownSedgeConfig.MaxPatchSize;
    public static int STREAMBANK_BROWNSEDGE_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.BrownSedgeConfig.PatchSpreadRadius;
    public static int STREAMBANK_BROWNSEDGE_MAX_UNDERWATER_DEPTH => Instance.StreambankVegetation.BrownSedgeConfig.MaxUnderwaterDepth;

    public static bool STREAMBANK_DRIFTWOOD_ENABLED => Instance.StreambankVegetation.DriftwoodConfig.Enabled;
    /// <summary>
    /// The driftwood and rotten log sections have no underwater depth getter, unlike the bank
    /// plants above.
    /// </summary>
    public static float STREAMBANK_DRIFTWOOD_WEIGHT => Instance.StreambankVegetation.DriftwoodConfig.SpawnWeight;
    public static int STREAMBANK_DRIFTWOOD_MIN_PATCH_SIZE => Instance.StreambankVegetation.DriftwoodConfig.MinPatchSize;
    public static int STREAMBANK_DRIFTWOOD_MAX_PATCH_SIZE => Instance.StreambankVegetation.DriftwoodConfig.MaxPatchSize;
    public static int STREAMBANK_DRIFTWOOD_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.DriftwoodConfig.PatchSpreadRadius;
    public static float STREAMBANK_DRIFTWOOD_MIN_TEMP => Instance.StreambankVegetation.DriftwoodConfig.MinTemperature;
    public static float STREAMBANK_DRIFTWOOD_MAX_TEMP => Instance.StreambankVegetation.DriftwoodConfig.MaxTemperature;
    public static float STREAMBANK_DRIFTWOOD_MIN_RAIN => Instance.StreambankVegetation.DriftwoodConfig.MinRainfall;
    public static float STREAMBANK_DRIFTWOOD_MAX_RAIN => Instance.StreambankVegetation.DriftwoodConfig.MaxRainfall;

    public static bool STREAMBANK_ROTTENLOG_ENABLED => Instance.StreambankVegetation.RottenLogConfig.Enabled;
    /// <summary>
    /// Same getter set as driftwood, read from RottenLogConfig.
    /// </summary>
    public static float STREAMBANK_ROTTENLOG_WEIGHT => Instance.StreambankVegetation.RottenLogConfig.SpawnWeight;
    public static int STREAMBANK_ROTTENLOG_MIN_PATCH_SIZE => Instance.StreambankVegetation.RottenLogConfig.MinPatchSize;
    public static int STREAMBANK_ROTTENLOG_MAX_PATCH_SIZE => Instance.StreambankVegetation.RottenLogConfig.MaxPatchSize;
    public static int STREAMBANK_ROTTENLOG_PATCH_SPREAD_RADIUS => Instance.StreambankVegetation.RottenLogConfig.PatchSpreadRadius;
    public static float STREAMBANK_ROTTENLOG_MIN_TEMP => Instance.StreambankVegetation.RottenLogConfig.MinTemperature;
    public static float STREAMBANK_ROTTENLOG_MAX_TEMP => Instance.StreambankVegetation.RottenLogConfig.MaxTemperature;
    public static float STREAMBANK_ROTTENLOG_MIN_RAIN => Instance.StreambankVegetation.RottenLogConfig.MinRainfall;
    public static float STREAMBANK_ROTTENLOG_MAX_RAIN => Instance.StreambankVegetation.RottenLogConfig.MaxRainfall;

    // StreambedDecoration — shared filter knobs

    public static bool STREAMBED_DECORATION_ENABLED => Instance.StreambedDecoration.Enabled;
    /// <summary>
    /// The height limit for bed decoration is a separate setting from the bank decoration height
    /// limit above.
    /// </summary>
    public static int STREAMBED_MAX_HEIGHT_ABOVE_WATER => Instance.StreambedDecoration.MaxHeightAboveWater;

    // StreambedDecoration — StreamBedClay

    public static bool STREAMBED_CLAY_ENABLED => Instance.StreambedDecoration.StreamBedClay.Enabled;
    /// <summary>
    /// Clay is sized by radius and thickness ranges instead of the patch sizes the other bed
    /// features use.
    /// </summary>
    public static float STREAMBED_CLAY_SPAWN_WEIGHT => Instance.StreambedDecoration.StreamBedClay.SpawnWeight;
    public static int STREAMBED_CLAY_MIN_RADIUS => Instance.StreambedDecoration.StreamBedClay.MinRadius;
    public static int STREAMBED_CLAY_MAX_RADIUS => Instance.StreambedDecoration.StreamBedClay.MaxRadius;
    public static int STREAMBED_CLAY_MIN_THICKNESS => Instance.StreambedDecoration.StreamBedClay.MinThickness;
    public static int STREAMBED_CLAY_MAX_THICKNESS => Instance.StreambedDecoration.StreamBedClay.MaxThickness;

    // StreambedDecoration — per-feature nested sections

    public static bool STREAMBED_BOULDERS_ENABLED => Instance.StreambedDecoration.BouldersConfig.Enabled;
    /// <summary>
    /// The boulder settings follow the shared pattern of weight, patch sizes, spread radius and
    /// climate bounds.
    /// </summary>
    public static float STREAMBED_BOULDERS_WEIGHT => Instance.StreambedDecoration.BouldersConfig.SpawnWeight;
    public static int STREAMBED_BOULDERS_MIN_PATCH_SIZE => Instance.StreambedDecoration.BouldersConfig.MinPatchSize;
    public static int STREAMBED_BOULDERS_MAX_PATCH_SIZE => Instance.StreambedDecoration.BouldersConfig.MaxPatchSize;
    public static int STREAMBED_BOULDERS_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.BouldersConfig.PatchSpreadRadius;
    public static float STREAMBED_BOULDERS_MIN_TEMP => Instance.StreambedDecoration.BouldersConfig.MinTemperature;
    public static float STREAMBED_BOULDERS_MAX_TEMP => Instance.StreambedDecoration.BouldersConfig.MaxTemperature;
    public static float STREAMBED_BOULDERS_MIN_RAIN => Instance.StreambedDecoration.BouldersConfig.MinRainfall;
    public static float STREAMBED_BOULDERS_MAX_RAIN => Instance.StreambedDecoration.BouldersConfig.MaxRainfall;

    public static bool STREAMBED_STONES_ENABLED => Instance.StreambedDecoration.StonesConfig.Enabled;
    public static float STREAMBED_STONES_WEIGHT => Instance.StreambedDecoration.StonesConfig.SpawnWeight;
    public static int STREAMBED_STONES_MIN_PATCH_SIZE => Instance.StreambedDecoration.StonesConfig.MinPatchSize;
    public static int STREAMBED_STONES_MAX_PATCH_SIZE => Instance.StreambedDecoration.StonesConfig.MaxPatchSize;
    public static int STREAMBED_STONES_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.StonesConfig.PatchSpreadRadius;
    public static float STREAMBED_STONES_MIN_TEMP => Instance.StreambedDecoration.StonesConfig.MinTemperature;
    public static float STREAMBED_STONES_MAX_TEMP => Instance.StreambedDecoration.StonesConfig.MaxTemperature;
    public static float STREAMBED_STONES_MIN_RAIN => Instance.StreambedDecoration.StonesConfig.MinRainfall;
    public static float STREAMBED_STONES_MAX_RAIN => Instance.StreambedDecoration.StonesConfig.MaxRainfall;
    /// <summary>
    /// Only the stones section carries a flint conversion chance.
    /// </summary>
    public static float STREAMBED_STONES_FLINT_CONVERSION_CHANCE => Instance.StreambedDecoration.StonesConfig.FlintConversionChance;

    public static bool STREAMBED_HORNWORT_ENABLED => Instance.StreambedDecoration.HornwortConfig.Enabled;
    /// <summary>
    /// The submerged plant sections add water depth bounds and an average height with variation to
    /// the shared pattern.
    /// </summary>
    public static float STREAMBED_HORNWORT_WEIGHT => Instance.StreambedDecoration.HornwortConfig.SpawnWeight;
    public static int STREAMBED_HORNWORT_MIN_PATCH_SIZE => Instance.StreambedDecoration.HornwortConfig.MinPatchSize;
    public static int STREAMBED_HORNWORT_MAX_PATCH_SIZE => Instance.StreambedDecoration.HornwortConfig.MaxPatchSize;
    public static int STREAMBED_HORNWORT_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.HornwortConfig.PatchSpreadRadius;
    public static float STREAMBED_HORNWORT_MIN_TEMP => Instance.StreambedDecoration.HornwortConfig.MinTemperature;
    public static float STREAMBED_HORNWORT_MAX_TEMP => Instance.StreambedDecoration.HornwortConfig.MaxTemperature;
    public static float STREAMBED_HORNWORT_MIN_RAIN => Instance.StreambedDecoration.HornwortConfig.MinRainfall;
    public static float STREAMBED_HORNWORT_MAX_RAIN => Instance.StreambedDecoration.HornwortConfig.MaxRainfall;
    public static int STREAMBED_HORNWORT_MIN_WATER_DEPTH => Instance.StreambedDecoration.HornwortConfig.MinWaterDepth;
    public static int STREAMBED_HORNWORT_MAX_WATER_DEPTH => Instance.StreambedDecoration.HornwortConfig.MaxWaterDepth;
    public static float STREAMBED_HORNWORT_AVG_HEIGHT => Instance.StreambedDecoration.HornwortConfig.AverageHeight;
    public static float STREAMBED_HORNWORT_HEIGHT_VAR => Instance.StreambedDecoration.HornwortConfig.HeightVariation;

    public static bool STREAMBED_NORTHERN_MILFOIL_ENABLED => Instance.StreambedDecoration.NorthernMilfoilConfig.Enabled;
    /// <summary>
    /// Same getter set as hornwort, read from NorthernMilfoilConfig.
    /// </summary>
    public static float STREAMBED_NORTHERN_MILFOIL_WEIGHT => Instance.StreambedDecoration.NorthernMilfoilConfig.SpawnWeight;
    public static int STREAMBED_NORTHERN_MILFOIL_MIN_PATCH_SIZE => Instance.StreambedDecoration.NorthernMilfoilConfig.MinPatchSize;
    public static int STREAMBED_NORTHERN_MILFOIL_MAX_PATCH_SIZE => Instance.StreambedDecoration.NorthernMilfoilConfig.MaxPatchSize;
    public static int STREAMBED_NORTHERN_MILFOIL_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.NorthernMilfoilConfig.PatchSpreadRadius;
    public static float STREAMBED_NORTHERN_MILFOIL_MIN_TEMP => Instance.StreambedDecoration.NorthernMilfoilConfig.MinTemperature;
    public static float STREAMBED_NORTHERN_MILFOIL_MAX_TEMP => Instance.StreambedDecoration.NorthernMilfoilConfig.MaxTemperature;
    public static float STREAMBED_NORTHERN_MILFOIL_MIN_RAIN => Instance.StreambedDecoration.NorthernMilfoilConfig.MinRainfall;
    public static float STREAMBED_NORTHERN_MILFOIL_MAX_RAIN => Instance.StreambedDecoration.NorthernMilfoilConfig.MaxRainfall;
    public static int STREAMBED_NORTHERN_MILFOIL_MIN_WATER_DEPTH => Instance.StreambedDecoration.NorthernMilfoilConfig.MinWaterDepth;
    public static int STREAMBED_NORTHERN_MILFOIL_MAX_WATER_DEPTH => Instance.StreambedDecoration.NorthernMilfoilConfig.MaxWaterDepth;
    public static float STREAMBED_NORTHERN_MILFOIL_AVG_HEIGHT => Instance.StreambedDecoration.NorthernMilfoilConfig.AverageHeight;
    public static float STREAMBED_NORTHERN_MILFOIL_HEIGHT_VAR => Instance.StreambedDecoration.NorthernMilfoilConfig.HeightVariation;

    public static bool STREAMBED_SPIKED_MILFOIL_ENABLED => Instance.StreambedDecoration.SpikedMilfoilConfig.Enabled;
    /// <summary>
    /// Same getter set, read from SpikedMilfoilConfig.
    /// </summary>
    public static float STREAMBED_SPIKED_MILFOIL_WEIGHT => Instance.StreambedDecoration.SpikedMilfoilConfig.SpawnWeight;
    public static int STREAMBED_SPIKED_MILFOIL_MIN_PATCH_SIZE => Instance.StreambedDecoration.SpikedMilfoilConfig.MinPatchSize;
    public static int STREAMBED_SPIKED_MILFOIL_MAX_PATCH_SIZE => Instance.StreambedDecoration.SpikedMilfoilConfig.MaxPatchSize;
    public static int STREAMBED_SPIKED_MILFOIL_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.SpikedMilfoilConfig.PatchSpreadRadius;
    public static float STREAMBED_SPIKED_MILFOIL_MIN_TEMP => Instance.StreambedDecoration.SpikedMilfoilConfig.MinTemperature;
    public static float STREAMBED_SPIKED_MILFOIL_MAX_TEMP => Instance.StreambedDecoration.SpikedMilfoilConfig.MaxTemperature;
    public static float STREAMBED_SPIKED_MILFOIL_MIN_RAIN => Instance.StreambedDecoration.SpikedMilfoilConfig.MinRainfall;
    public static float STREAMBED_SPIKED_MILFOIL_MAX_RAIN => Instance.StreambedDecoration.SpikedMilfoilConfig.MaxRainfall;
    public static int STREAMBED_SPIKED_MILFOIL_MIN_WATER_DEPTH => Instance.StreambedDecoration.SpikedMilfoilConfig.MinWaterDepth;
    public static int STREAMBED_SPIKED_MILFOIL_MAX_WATER_DEPTH => Instance.StreambedDecoration.SpikedMilfoilConfig.MaxWaterDepth;
    public static float STREAMBED_SPIKED_MILFOIL_AVG_HEIGHT => Instance.StreambedDecoration.SpikedMilfoilConfig.AverageHeight;
    public static float STREAMBED_SPIKED_MILFOIL_HEIGHT_VAR => Instance.StreambedDecoration.SpikedMilfoilConfig.HeightVariation;

    public static bool STREAMBED_MUSKGRASS_ENABLED => Instance.StreambedDecoration.MuskgrassConfig.Enabled;
    /// <summary>
    /// Same getter set, read from MuskgrassConfig.
    /// </summary>
    public static float STREAMBED_MUSKGRASS_WEIGHT => Instance.StreambedDecoration.MuskgrassConfig.SpawnWeight;
    public static int STREAMBED_MUSKGRASS_MIN_PATCH_SIZE => Instance.StreambedDecoration.MuskgrassConfig.MinPatchSize;
    public static int STREAMBED_MUSKGRASS_MAX_PATCH_SIZE => Instance.StreambedDecoration.MuskgrassConfig.MaxPatchSize;
    public static int STREAMBED_MUSKGRASS_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.MuskgrassConfig.PatchSpreadRadius;
    public static float STREAMBED_MUSKGRASS_MIN_TEMP => Instance.StreambedDecoration.MuskgrassConfig.MinTemperature;
    public static float STREAMBED_MUSKGRASS_MAX_TEMP => Instance.StreambedDecoration.MuskgrassConfig.MaxTemperature;
    public static float STREAMBED_MUSKGRASS_MIN_RAIN => Instance.StreambedDecoration.MuskgrassConfig.MinRainfall;
    public static float STREAMBED_MUSKGRASS_MAX_RAIN => Instance.StreambedDecoration.MuskgrassConfig.MaxRainfall;
    public static int STREAMBED_MUSKGRASS_MIN_WATER_DEPTH => Instance.StreambedDecoration.MuskgrassConfig.MinWaterDepth;
    public static int STREAMBED_MUSKGRASS_MAX_WATER_DEPTH => Instance.StreambedDecoration.MuskgrassConfig.MaxWaterDepth;
    public static float STREAMBED_MUSKGRASS_AVG_HEIGHT => Instance.StreambedDecoration.MuskgrassConfig.AverageHeight;
    public static float STREAMBED_MUSKGRASS_HEIGHT_VAR => Instance.StreambedDecoration.MuskgrassConfig.HeightVariation;

    public static bool STREAMBED_FEATHER_MILFOIL_ENABLED => Instance.StreambedDecoration.FeatherMilfoilConfig.Enabled;
    /// <summary>
    /// Same getter set, read from FeatherMilfoilConfig.
    /// </summary>
    public static float STREAMBED_FEATHER_MILFOIL_WEIGHT => Instance.StreambedDecoration.FeatherMilfoilConfig.SpawnWeight;
    public static int STREAMBED_FEATHER_MILFOIL_MIN_PATCH_SIZE => Instance.StreambedDecoration.FeatherMilfoilConfig.MinPatchSize;
    public static int STREAMBED_FEATHER_MILFOIL_MAX_PATCH_SIZE => Instance.StreambedDecoration.FeatherMilfoilConfig.MaxPatchSize;
    public static int STREAMBED_FEATHER_MILFOIL_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.FeatherMilfoilConfig.PatchSpreadRadius;
    public static float STREAMBED_FEATHER_MILFOIL_MIN_TEMP => Instance.StreambedDecoration.FeatherMilfoilConfig.MinTemperature;
    public static float STREAMBED_FEATHER_MILFOIL_MAX_TEMP => Instance.StreambedDecoration.FeatherMilfoilConfig.MaxTemperature;
    public static float STREAMBED_FEATHER_MILFOIL_MIN_RAIN => Instance.StreambedDecoration.FeatherMilfoilConfig.MinRainfall;
    public static float STREAMBED_FEATHER_MILFOIL_MAX_RAIN => Instance.StreambedDecoration.FeatherMilfoilConfig.MaxRainfall;
    public static int STREAMBED_FEATHER_MILFOIL_MIN_WATER_DEPTH => Instance.StreambedDecoration.FeatherMilfoilConfig.MinWaterDepth;
    public static int STREAMBED_FEATHER_MILFOIL_MAX_WATER_DEPTH => Instance.StreambedDecoration.FeatherMilfoilConfig.MaxWaterDepth;
    public static float STREAMBED_FEATHER_MILFOIL_AVG_HEIGHT => Instance.StreambedDecoration.FeatherMilfoilConfig.AverageHeight;
    public static float STREAMBED_FEATHER_MILFOIL_HEIGHT_VAR => Instance.StreambedDecoration.FeatherMilfoilConfig.HeightVariation;

    public static bool STREAMBED_WATER_CROWFOOT_ENABLED => Instance.StreambedDecoration.WaterCrowfootConfig.Enabled;
    /// <summary>
    /// Same getter set, read from WaterCrowfootConfig.
    /// </summary>
    public static float STREAMBED_WATER_CROWFOOT_WEIGHT => Instance.StreambedDecoration.WaterCrowfootConfig.SpawnWeight;
    public static int STREAMBED_WATER_CROWFOOT_MIN_PATCH_SIZE => Instance.StreambedDecoration.WaterCrowfootConfig.MinPatchSize;
    public static int STREAMBED_WATER_CROWFOOT_MAX_PATCH_SIZE => Instance.StreambedDecoration.WaterCrowfootConfig.MaxPatchSize;
    public static int STREAMBED_WATER_CROWFOOT_PATCH_SPREAD_RADIUS => Instance.StreambedDecoration.WaterCrowfootConfig.PatchSpreadRadius;
    public static float STREAMBED_WATER_CROWFOOT_MIN_TEMP => Instance.StreambedDecoration.WaterCrowfootConfig.MinTemperature;
    public static float STREAMBED_WATER_CROWFOOT_MAX_TEMP => Instance.StreambedDecoration.WaterCrowfootConfig.MaxTemperature;
    public static float STREAMBED_WATER_CROWFOOT_MIN_RAIN => Instance.StreambedDecoration.WaterCrowfootConfig.MinRainfall;
    public static float STREAMBED_WATER_CROWFOOT_MAX_RAIN => Instance.StreambedDecoration.WaterCrowfootConfig.MaxRainfall;
    public static int STREAMBED_WATER_CROWFOOT_MIN_WATER_DEPTH => Instance.StreambedDecoration.WaterCrowfootConfig.MinWaterDepth;
    public static int STREAMBED_WATER_CROWFOOT_MAX_WATER_DEPTH => Instance.StreambedDecoration.WaterCrowfootConfig.MaxWaterDepth;
    public static float STREAMBED_WATER_CROWFOOT_AVG_HEIGHT => Instance.StreambedDecoration.WaterCrowfootConfig.AverageHeight;
    public static float STREAMBED_WATER_CROWFOOT_HEIGHT_VAR => Instance.StreambedDecoration.WaterCrowfootConfig.HeightVariation;

    /// <summary>
    /// The maximum volume and custom sound switch are read live from StreamSound.
    /// </summary>
    public static float STREAM_SOUND_MAX_VOLUME => Instance.StreamSound.MaxVolume;
    public static bool STREAM_SOUND_USE_CUSTOM_SOUND => Instance.StreamSound.EnableCustomStreamSound;

    // --- Meta values that could be settings ---

    public static int STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL => 2;

    /// <summary>
    /// Fixed, not read from config or the lock.
    /// </summary>
    public static int DRAIN_DETECTION_OCEAN_OPACITY_THRESHOLD => 254;

    /// <summary>
    /// Counts stages from zero, so the last index is one less than the stage total. Example: 2
    /// pre-flow stages and 5 iterations give 2 + 5 - 1 = 6. It follows the locked FlowIterations
    /// when one is present.
    /// </summary>
    public static int FINAL_WATERFLOW_STAGE_INDEX => PRE_FLOW_STAGES + FLOW_STAGE_ITERATIONS_PER_CHUNK - 1;

    /// <summary>
    /// Always equal to MAX_STREAM_LENGTH, so it inherits that getter's lock override.
    /// </summary>
    public static int MAIN_STREAM_PATH_ITERATION_DISTANCE => MAX_STREAM_LENGTH;
    /// <summary>
    /// Returns the locked BufferBetweenStreams when present, else the private constant of 2. It is
    /// the only getter here whose unlocked fallback is a constant instead of config.
    /// </summary>
    public static int STREAM_GENERATION_BUFFER_BETWEEN_STREAMS => WorkUnitConfigLock.Locked?.BufferBetweenStreams ?? BUILD_STREAM_GENERATION_BUFFER_BETWEEN_STREAMS;
    /// <summary>
    /// Fixed, and passed into CacheSizeCalculator, so changing it changes the computed cache limits
    /// on the next RecalculateCacheSizes.
    /// </summary>
    public static int STREAM_MAP_SIZE_MULTIPLIER => 2;
    /// <summary>
    /// These values are fixed and read no config, so they stay the same across worlds and locks.
    /// </summary>
    public static int STREAM_MOUND_CANYONING_FADE_END => 40;
    public static int DEBUG_MAP_RESOLUTION_IN_PIXELS => 1024;
    public static int DEBUG_MAP_VECTOR_GRID_SIZE => 21;
    public static int STORY_STRUCTURE_COASTAL_SAMPLE_DISTANCE => 37;
    public static int STORY_STRUCTURE_COASTAL_FADE_RADIUS => 40;

    /// <summary>
    /// Both are fixed and passed into CacheSizeCalculator as its last two inputs.
    /// </summary>
    public static int MEMORY_BUDGET_MB => 0;
    public static int STREAM_MAP_FLOOR_PER_SCALE => 8;

    // These stay as public static ints for other code (ModSystems, debug commands) 
    // that reads them directly rather than through a getter
    public static int CHUNK_TYPE_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.ChunkTypeCacheLimit;
    /// <summary>
    /// All cache limits read the CalculatedCacheSizes snapshot on Instance. They reflect the last
    /// RecalculateCacheSizes call, or the default when the config-taking constructor built the
    /// instance.
    /// </summary>
    public static int CHUNK_NEIGHBOUR_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.ChunkNeighbourCacheLimit;
    public static int DRAIN_AREA_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.DrainAreaCacheLimit;
    public static int APRON_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.ApronCacheLimit;
    public static int STREAM_DRAIN_INFO_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.StreamDrainInfoCacheLimit;
    public static int STREAM_INFLUENCE_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.StreamInfluenceCacheLimit;
    public static int STREAM_MAP_SAMPLE_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.StreamMapSampleCacheLimit;
    public static int STREAM_MAP_BANK_POINTS_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.StreamMapBankPointsCacheLimit;
    public static int REGION_MAP_MASTER_CACHE_SIZE_LIMIT => Instance.CalculatedCacheSizes.RegionMapMasterCacheLimit;

    // --- Speculative prewarm knobs ---
    public static int SPECULATIVE_PREWARM_RADIUS_IN_MASSIVE_CHUNKS => 12;
    /// <summary>
    /// The speculative prewarm radius, interval, batch size and cone angle are fixed and not read
    /// from config.
    /// </summary>
    public static int SPECULATIVE_PRODUCE_INTERVAL_MS => 250;
    public static int SPECULATIVE_TARGETS_PER_PRODUCE => 32;
    public static float SPECULATIVE_DRIFT_FORWARD_CONE_DEGREES => 100.0f;

    // --- Eviction knobs ---
    public static int EXTRA_KEEP_RADIUS_IN_MASSIVE_CHUNKS => 2;
    /// <summary>
    /// The eviction periods are fixed, given in milliseconds.
    /// </summary>
    public static int WAVEFRONT_RETIREMENT_PERIOD_MS => 30_000;
    public static int IDLE_FLUSH_AFTER_MS => 120_000;

    // --- Memory pressure knobs ---
    public static bool SLOW_GENERATION_WHEN_MEMORY_IS_TIGHT => true;
    /// <summary>
    /// Fixed thresholds in megabytes, with the tight threshold above the critical one.
    /// </summary>
    public static int MEMORY_TIGHT_HEADROOM_MB => 4_096;
    public static int MEMORY_CRITICAL_HEADROOM_MB => 2_048;
    /// <summary>
    /// Fixed, not read from config.
    /// </summary>
    public static int MIN_WORKERS_WHEN_MEMORY_IS_CRITICAL => -1;

    // --- Distant terrain erosion ---

    public static bool EROSION_ENABLED => Instance.RidgeGullyErosionFilter.Enabled;

    /// <summary>
    /// The erosion values are read live from RidgeGullyErosionFilter, with no lock override.
    /// </summary>
    public static float EROSION_STRENGTH => Instance.RidgeGullyErosionFilter.Strength;
    /// <summary>
    /// Casts the configured integer straight to TerrainChunkSize. An enum cast in C# does not
    /// validate, so a value outside the defined members passes through as an unnamed enum value.
    /// </summary>
    public static TerrainChunkSize EROSION_SLOPE_RESOLUTION => (TerrainChunkSize)Instance.RidgeGullyErosionFilter.SlopeResolution;
    public static float EROSION_CELL_FREQUENCY => Instance.RidgeGullyErosionFilter.CellFrequency;
    public static int EROSION_OCTAVE_COUNT => Instance.RidgeGullyErosionFilter.OctaveCount;
    public static float EROSION_DETAIL => Instance.RidgeGullyErosionFilter.Detail;
    public static float EROSION_LACUNARITY => Instance.RidgeGullyErosionFilter.Lacunarity;
    public static float EROSION_BRANCH_STRENGTH => Instance.RidgeGullyErosionFilter.BranchStrength;

    // Slope sensitivity: how fast r and g respond to slope ∇g.
    // g = 1 - exp(-|∇g| * sensitivity). Sweet spot for visible gullies: 1.5 – 3.0.
    // Anything below ~1.0 produces nearly flat g (no meaningful contribution)
    // WARNING: no upper value checks are done for this config value! It will get out of [0.0, 1.0] range quickly if it becomes high.
    public static float EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE => Instance.RidgeGullyErosionFilter.ErosionSlopeSensitivityInitialOctave;
    /// <summary>
    /// The initial and successive octave sensitivities are separate settings, so the first octave
    /// can be tuned apart from the rest.
    /// </summary>
    public static float EROSION_SLOPE_SENSITIVITY_SUCCESSIVE_OCTAVES => Instance.RidgeGullyErosionFilter.ErosionSlopeSensitivitySuccessiveOctaves;


    /// <summary>
    /// The ridge map sensitivities follow the same split into initial and successive octaves as the
    /// slope sensitivities above.
    /// </summary>
    public static float RIDGE_MAP_SENSITIVITY_INITIAL_OCTAVE => Instance.RidgeGullyErosionFilter.RidgeMapSensitivityInitialOctave;
    public static float RIDGE_MAP_SENSITIVITY_SUCCESSIVE_OCTAVES => Instance.RidgeGullyErosionFilter.RidgeMapSensitivitySuccessiveOctaves;

    // Exponent applied to the summed r and g fields at the end of the
    // per-octave accumulation.
    //
    // 1.0 leaves the field unchanged.
    // - Values in (0.0, 1.0) ease in (more areas are gullied).
    // - Values above 1.0 trace out the low-slope zones (more areas remain flat).
    public static float EROSION_BOUNDARY_ROUNDING_INITIAL_OCTAVE => Instance.RidgeGullyErosionFilter.ErosionBoundaryRoundingInitialOctave;
    /// <summary>
    /// The successive octave rounding exponent is read separately from the initial one above it.
    /// </summary>
    public static float EROSION_BOUNDARY_ROUNDING_SUCCESSIVE_OCTAVES => Instance.RidgeGullyErosionFilter.ErosionBoundaryRoundingSuccessiveOctaves;

    /// <summary>
    /// The minimum wave frequency is read live, with no clamping here.
    /// </summary>
    public static float EROSION_WAVE_MIN_FREQUENCY => Instance.RidgeGullyErosionFilter.ErosionWaveMinFrequency;

    // The wave frequency is not enough to create gullies on flat slopes. Additionally, there are extra frequencies foro each octave.
    // This is to have a number where on average between all octaves, the ridge/gully detection reaches full effect from the overall frequency
    // and the additional, sub-wave frequencies added to it. It is expected to look back and forth between a wave frequency that is too steep
    // before adding the sub-band wave frequency and one that is too flat after, so per octave you can visualize what the average behavior is
    // being applied.
    public static float FULL_EROSION_WAVE_FREQUENCY_AT_THIS_STEEPNESS => Instance.RidgeGullyErosionFilter.FullErosionWaveFrequencyAtThisSteepness;
    // The proportion of the sub-band frequency between successive octaves.
    public static float STEEPNESS_EFFECT_ON_EROSION_WAVE_FREQUENCY => Instance.RidgeGullyErosionFilter.SteepnessEffectOnErosionWaveFrequency;


    // Wave frequency rise is hard to tune because it can't fade to 0.0 when it becomes too steep.
    // This makes it fade to 0.0 when timeo get flat. If the magnitude of change is too steep it might not be completely flat
    // by the time changes are below this value, but deviatons that minor are not something to worry about
    // anyway, so it should be hard to see the effect of it.
    public static float GULLY_FADE_ON_FLAT_SLOPES => Instance.RidgeGullyErosionFilter.GullyFadeOnFlatSlopes;
    /// <summary>
    /// The fade threshold is a separate setting read next to the fade amount above.
    /// </summary>
    public static float GULLY_FADE_SLOPE_THRESHOLD => Instance.RidgeGullyErosionFilter.GullyFadeSlopeThreshold;

    /// <summary>
    /// The steep slope fade start and end are independent settings. Nothing here checks their
    /// order.
    /// </summary>
    public static float STEEP_SLOPE_FADE_START => Instance.RidgeGullyErosionFilter.SteepSlopeFadeStart;
    public static float STEEP_SLOPE_FADE_END => Instance.RidgeGullyErosionFilter.SteepSlopeFadeEnd;

    // Exponents applied to the ridge and gully fields before block-level
    // thresholding/remapping. 1.0 means unchanged; >1.0 makes erosion sparser
    // and more dramatic; <1.0 makes it flatter and more uniform. Ridge and
    // gully roughen/smooth independently.
    public static float EROSION_RIDGE_ROUNDING => Instance.RidgeGullyErosionFilter.RidgeRounding;
    /// <summary>
    /// The gully exponent is read separately from the ridge exponent, which is what lets the two
    /// fields be shaped independently.
    /// </summary>
    public static float EROSION_GULLY_ROUNDING => Instance.RidgeGullyErosionFilter.GullyRounding;

    /// <summary>
    /// Converts a desired (belt width : stream width) ratio target into
    /// the wavelength multiplier needed to achieve it, given the current
    /// sinuosity.
    /// 
    /// Derived from:  AmplitudeM / StreamWidth = ratio
    ///            →  WavelengthMult = ratio * π / ((s-1.07)/0.48)
    ///
    /// Returns 20.0 when the sinuosity leaves no meaningful amplitude.
    /// </summary>
    public static float CalculateWavelengthMultiplierFromRatio(float sinuosity, float targetRatio) {
        // Example: sinuosity 1.31 gives (1.31 - 1.07) / 0.48 = 0.5.
        float amplitudeFraction = (sinuosity - 1.07f) / 0.48f;

        // Keeps the division away from zero and negative fractions. Any sinuosity up to about
        // 1.0705 returns the fixed 20. The fallback is not an upper bound: a fraction just above
        // the guard, such as 0.01 with ratio 2, gives about 628.
        if(amplitudeFraction <= 0.001f)
            return 20f;

        // The result grows linearly with the ratio and falls as the fraction rises. Example: ratio
        // 2 and fraction 0.5 give 2 × π / 0.5 ≈ 12.57.
        return targetRatio * (float)(float)(Math.PI) / amplitudeFraction;
    }
}
