/*
 * Collects the settings for the add-on's smaller features: the coastal erosion slope, seeping
 * groundwater, extra stream fish, and whether stream water turns waterwheels and how strongly.
 * Each option sits next to a getter-only string that is written under a "<Name>_Description" key,
 * with <br> marking line breaks. The nested classes follow the same pattern. Note the defaults:
 * CoastalErosionSlope is built with new(), which first sets Enabled to true, and then the object
 * initializer sets it to false. So a fresh ExtraFeaturesConfig has the slope off, while a
 * standalone CoastalErosionSlopeConfig has it on. Groundwater is off by default, fish spawning is
 * on, and StreamWaterPowersWheelsLikeRapids defaults to false because it has no initializer.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// Mod Config settings for the Watersheds Mod.
    /// </summary>
    public class ExtraFeaturesConfig
    {
        #region Description
        /// <summary>
        /// Only the description strings get JsonPropertyName attributes, so the settings themselves
        /// are written under their property names. Every description property has no setter, so its
        /// text can only be read.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Various less complicated features.";
        #endregion

        #region CoastalErosionSlope

        /// <summary>
        /// Configuration for the Coastal Erosion Slope.
        /// </summary>
        public CoastalErosionSlopeConfig CoastalErosionSlope { get; set; } = new() { Enabled = false };

        /// <summary>
        /// Coastal Erosion Slope config description string.
        /// </summary>
        [JsonPropertyName("CoastalErosionSlope_Description")]
        public string CoastalErosionSlopeDescription { get; } = "The Coastal Erosion slope creates a large scale slope from the coasts at sealevel to higher elevation inland areas. Makes the world tilted and curvy, helps streams go long with smooth elevation changes, and aims them inland away from the ocean.";
        #endregion

        #region Groundwater
        /// <summary>
        /// Groundwater config.
        /// </summary>
        public GroundwaterConfig Groundwater { get; set; } = new();

        /// <summary>
        /// Groundwater config description string.
        /// </summary>
        [JsonPropertyName("Groundwater_Description")]
        public string GroundwaterDescription { get; } = "The groundwater system creates seeping walls and water spawning when digging in areas with high water flow.";
        #endregion

        #region StreamFishSpawn

        /// <summary>
        /// Configuration for stream fish spawning.
        /// </summary>
        public StreamFishSpawnConfig StreamFishSpawn { get; set; } = new();

        /// <summary>
        /// Stream fish spawn config description string.
        /// </summary>
        [JsonPropertyName("StreamFishSpawn_Description")]
        public string StreamFishSpawnDescription { get; } = "Configuration for spawning extra fish in streams.";
        #endregion

        #region Stream Effects On Terrain

        /// <summary>
        /// Toggle for water wheels to look for stream water blocks as possible power providers.
        /// </summary>
        public bool StreamsMoveWaterWheels { get; set; } = true;

        /// <summary>
        /// StreamsMoveWaterWheels config description string.
        /// </summary>
        [JsonPropertyName("StreamsMoveWaterWheels_Description")]
        public string StreamsMoveWaterWheelsDescription { get; } = "When enabled, stream water blocks count as flowing water for powering waterwheels.";

        /// <summary>
        /// Toggle for stream water blocks to power waterwheels at the same level as rapids.
        /// </summary>
        public bool StreamWaterPowersWheelsLikeRapids { get; set; }

        /// <summary>
        /// StreamWaterPowersWheelsLikeRapids config description string.
        /// </summary>
        [JsonPropertyName("StreamWaterPowersWheelsLikeRapids_Description")]
        public string StreamWaterPowersWheelsLikeRapidsDescription { get; } = "When false, the waterwheels have weak power on the sources/thin areas of streams, and have more power near the stream mouths/wide areas.<br>When this is true, all stream water powers wheels at the same power as rapids.<br>The rapids are still the best, by default they spawn on waterfalls (determined by another config).";
        #endregion

        #region Subclasses
        /// <summary>
        /// Configuration for the Coastal Erosion Slope.
        /// </summary>
        public class CoastalErosionSlopeConfig
        {
            /// <summary>
            /// Toggle for the Coastal Erosion Slope.
            /// </summary>
            public bool Enabled { get; set; } = true;

            /// <summary>
            /// Coastal Erosion Slope config enabled description string.
            /// </summary>
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "When enabled, the Coastal Erosion slope creates a large scale gradual terrain height transition from low coastal areas to higher inland areas.<br>" +
                "This makes terrain near oceans lower, creating realistic coastal lowlands. Then it makes inland terrain higher, creating highlands and a subtle, realistic slope from the coastline towards inland.";

            /// <summary>
            /// Blur radius for the coastal map.
            /// </summary>
            public int BlurRadius { get; set; } = 31;

            /// <summary>
            /// Coastal Erosion Slope config BlurRadius description string.
            /// </summary>
            [JsonPropertyName("BlurRadius_Description")]
            public string BlurRadiusDescription { get; } = "Blur radius for the coastal map.<br>A higher BlurRadius extends the effect further inland, creating smoother coastal-to-inland transitions.<br>The basegame ocean map blur radius is 5.";

            /// <summary>
            /// Maximum height lifting for inland terrain (outside of the coastal influence).
            /// </summary>
            public float InlandMaxRaising { get; set; } = 4.0f;

            /// <summary>
            /// Coastal Erosion Slope config InlandMaxRaising description string.
            /// </summary>
            [JsonPropertyName("InlandMaxRaising_Description")]
            public string InlandMaxRaisingDescription { get; } = "Maximum height lift in blocks for inland terrain, outside of the coastal map's influence (far inland).<br>The lift fades to zero near and past coasts where the coastal map has full influence.";

            /// <summary>
            /// Maximum depth lowering for coastal terrain (near the ocean).
            /// </summary>
            public float CoastalMaxLowering { get; set; } = 1.0f;

            /// <summary>
            /// Coastal Erosion Slope config CoastalMaxLowering description string.
            /// </summary>
            [JsonPropertyName("CoastalMaxLowering_Description")]
            public string CoastalMaxLoweringDescription { get; } = "Maximum height lowering in blocks for coastal terrain near the ocean.<br>Combined with InlandMaxRaising, this creates coastal lowland/beach/marshy areas and higher inland areas.";

            /// <summary>
            /// Opacity percentile (0-1, 1 is heighest) above which coastal terrain lowering starts.
            /// </summary>
            public float CoastlinePercentile { get; set; } = 0.5f;

            /// <summary>
            /// Coastal Erosion Slope config CoastlinePercentile description string.
            /// </summary>
            [JsonPropertyName("CoastlinePercentile_Description")]
            public string CoastlinePercentileDescription { get; } = "The opacity percentile (0-1) where coastal terrain lowering starts lowering.<br>" +
                "Above this percentile is full terrain lowering, below this and the terrain lowering fades to zero.<br>" +
                "Set this higher than InlandLiftPercentile to create a beach/lowland zone with lowering but no lift.";

            /// <summary>
            /// Opacity percentile below which inland terrain lifting begins.
            /// </summary>
            public float InlandLiftPercentile { get; set; } = 0.2f;

            /// <summary>
            /// Coastal Erosion Slope config InlandLiftPercentile description string.
            /// </summary>
            [JsonPropertyName("InlandLiftPercentile_Description")]
            public string InlandLiftPercentileDescription { get; } = "The opacity percentile (0-1) where inland terrain lift begins.<br>" +
                "Above this percentile is no lift, below this the lift fades in towards it's full effect inland.<br>" +
                "Set lower than CoastlinePercentile to create a beach/lowland zone between lowering and lifting.";

            /// <summary>
            /// Percentile above which underwater blocks get sand instead of gravel or mud.
            /// </summary>
            public float SandThreshold { get; set; } = 0.15f;

            /// <summary>
            /// Coastal Erosion Slope config SandThreshold description string.
            /// </summary>
            [JsonPropertyName("SandThreshold_Description")]
            public string SandThresholdDescription { get; } = "The opacity percentile (0-1) above which underwater areas get sand instead of muddy gravel.";
        }

        /// <summary>
        /// Configuration for groundwater.
        /// </summary>
        public class GroundwaterConfig
        {
            /// <summary>
            /// Toggle for the Groundwater.
            /// </summary>
            public bool Enabled { get; set; } = false;

            /// <summary>
            /// Groundwater config enabled description string.
            /// </summary>
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables or disables the groundwater.<br>When disabled, breaking blocks in groundwater zones will not trigger water spawning and dripping walls.<br>Groundwater data is still generated in chunks, so you can enable this later and it will work with existing chunks.";

            /// <summary>
            /// Maximum depth of groundwater below the surface.
            /// </summary>
            public int MaxDepth { get; set; } = 5;

            /// <summary>
            /// Groundwater config MaxDepth description string.
            /// </summary>
            [JsonPropertyName("MaxDepth_Description")]
            public string MaxDepthDescription { get; } = "Maximum depth of groundwater below the surface (excluding the first 3 blocks which never contain groundwater).<br>" +
                "This is the maximum additional depth when flow is at or above the threshold.";

            /// <summary>
            /// Flow value at which groundwater reaches maximum depth.
            /// </summary>
            public double FlowThreshold { get; set; } = 75;

            /// <summary>
            /// Groundwater config FlowThreshold description string.
            /// </summary>
            [JsonPropertyName("FlowThreshold_Description")]
            public string FlowThresholdDescription { get; } = "Flow value at which groundwater reaches maximum depth.<br>" +
                "Areas with flow at or above this value will have full groundwater depth.<br>" +
                "Lower flow values result in proportionally shallower groundwater zones.<br>" +
                "If you change the number of waterflow iterations you'll need to adjust this accordingly";

            /// <summary>
            /// Horizontal radius with taxicab distance to search for connected porous blocks when validating walls.
            /// </summary>
            public int ConnectivityRadius { get; set; } = 6;

            /// <summary>
            /// Groundwater config ConnectivityRadius description string.
            /// </summary>
            [JsonPropertyName("ConnectivityRadius_Description")]
            public string ConnectivityRadiusDescription { get; } = "Horizontal radius with taxicab distance to search for connected porous blocks when validating walls for groundwater.<br>" +
                "Only blocks at the same Y level are considered.";

            /// <summary>
            /// Minimum number of connected porous blocks required for a wall to be valid for groundwater.
            /// </summary>
            public int ConnectivityThreshold { get; set; } = 16;

            /// <summary>
            /// Groundwater config ConnectivityThreshold description string.
            /// </summary>
            [JsonPropertyName("ConnectivityThreshold_Description")]
            public string ConnectivityThresholdDescription { get; } = "Minimum number of connected porous blocks (soil, gravel, or porous stone) required for a wall to be valid for groundwater seepage.<br>" +
                "Walls with fewer connected blocks will not drip or spawn water.";

            /// <summary>
            /// Time in seconds that walls around a broken block seep before full water spawns.
            /// </summary>
            public double DripTimeSeconds { get; set; } = 60;

            /// <summary>
            /// Groundwater config DripTimeSeconds description string.
            /// </summary>
            [JsonPropertyName("DripTimeSeconds_Description")]
            public string DripTimeSecondsDescription { get; } = "Time in seconds that the walls around a broken block within groundwater spends seeping water.<br>" +
                "After this time, a full water block spawns and the seeping stops.";

            /// <summary>
            /// Time in seconds between each finite water spawn after the initial drip time.
            /// </summary>
            public double SeepIntervalSeconds { get; set; } = 5;

            /// <summary>
            /// Groundwater config SeepIntervalSeconds description string.
            /// </summary>
            [JsonPropertyName("SeepIntervalSeconds_Description")]
            public string SeepIntervalSecondsDescription { get; } = "Time in seconds between each finite water spawn at the broken position.<br>" +
                "After the initial drip time completes, water will continue to spawn at this interval.";
        }

        /// <summary>
        /// Configuration for spawning extra fish in streams.
        /// </summary>
        public class StreamFishSpawnConfig
        {
            /// <summary>
            /// Base fish spawn chance per stream water block during world generation.
            /// </summary>
            public float ChunkGenBaseSpawnChance { get; set; } = 0.00075f;

            /// <summary>
            /// Chunk gen BaseSpawnChance description string.
            /// </summary>
            [JsonPropertyName("ChunkGenBaseSpawnChance_Description")]
            public string ChunkGenBaseSpawnChanceDescription { get; } = "Base fish spawn chance per stream water block during world generation.";

            /// <summary>
            /// Additional spawn chance bonus for narrow streams during world generation.
            /// </summary>
            public float ChunkGenNarrowStreamBonus { get; set; } = 0.002f;

            /// <summary>
            /// Chunk gen NarrowStreamBonus description string.
            /// </summary>
            [JsonPropertyName("ChunkGenNarrowStreamBonus_Description")]
            public string ChunkGenNarrowStreamBonusDescription { get; } = "Additional spawn chance bonus for narrow streams during world generation.<br>" +
                "Narrow streams get the full bonus, wide streams get none.";

            /// <summary>
            /// Multiplier for runtime fish spawning in streams compared to normal water.
            /// 1.0 means stream water spawns fish at the same rate as normal water.
            /// </summary>
            public float RuntimeSpawnMultiplier { get; set; } = 3f;

            /// <summary>
            /// Runtime SpawnMultiplier description string.
            /// </summary>
            [JsonPropertyName("RuntimeSpawnMultiplier_Description")]
            public string RuntimeSpawnMultiplierDescription { get; } = "Multiplier for runtime fish spawning in streams compared to normal water.<br>" +
                "1.0 means stream water spawns fish at the same rate as normal water.";

            /// <summary>
            /// Toggle for the spawning extra fish in streams.
            /// </summary>
            public bool Enabled { get; set; } = true;

            /// <summary>
            /// Stream fish spawn config enabled description string.
            /// </summary>
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Toggle for the spawning extra fish in streams.";
        }
        #endregion
    }
}
