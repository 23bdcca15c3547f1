/*
 * Groups the terrain-shaping settings used when carving streams: two canyoning modes for cutting
 * through bumps, per-octave noise factor arrays for bank height and canyon-wall roughness,
 * streambed smoothing, and a cap on bed depth below sea level. Each mode is its own nested class,
 * created with the outer object, with an Enabled switch where it has one and a description string
 * for each value. The factor arrays come in source and mouth pairs.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// Noise and carving settings for all stream types
    /// </summary>
    public class StreamNoiseAndCarvingConfig
    {
        [JsonPropertyName("Description")]
        public string Description { get; } = "Noise and carving settings for all stream types.";

        public class MoundCanyoningConfig
        {
            /// <summary>
            /// There is no initializer, so this is false by default and mound canyoning is off
            /// unless the file turns it on, even though Strength already has a value of 12.
            /// </summary>
            public bool Enabled { get; set; }
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables canyoning of terrain mounds/hills within stream areas.<br>This is an asymmetrical noise reduction specifically set up to target small mounds that get in the way of rivers.<br>The terrain sampling on the watershed model helps to avoid most rough terrain and bumps, but rarely some get through so this is used to carve through them.<br>It carves canyons into the terrain a little bit, but its worth it to prevent streams from being split apart by a mound.";
            public float Strength { get; set; } = 12f;
            [JsonPropertyName("Strength_Description")]
            public string StrengthDescription { get; } = "Strength of mound canyoning in stream areas.";
        }

        public MoundCanyoningConfig MoundCanyoning { get; set; } = new MoundCanyoningConfig();

        [JsonPropertyName("MoundCanyoning_Description")]
        public string MoundCanyoningDescription { get; } = "Configuration for canyoning terrain mounds/hills within stream areas.";

        public class LandformCanyoningConfig
        {
            /// <summary>
            /// Likewise false by default. Strength, Power and UseExponential keep their values
            /// while it is off.
            /// </summary>
            public bool Enabled { get; set; }
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables canyoning of landform features (hills/mounds) in stream areas.<br>This is the older landform component of the mound canyoning.<br>While the more general asymmetric noise canyoning does a better job of carving down mounds, it seems landform noise still gets in the way a little bit.<br>Haven't touched this much since I got the asymmetric noise canyoning working, it needs another look at some point.";
            public float Strength { get; set; } = 0.02f;
            [JsonPropertyName("Strength_Description")]
            public string StrengthDescription { get; } = "Strength of landform canyoning in stream areas.";
            public float Power { get; set; } = 2f;
            [JsonPropertyName("Power_Description")]
            public string PowerDescription { get; } = "Power curve for landform canyoning scaling.";
            public bool UseExponential { get; set; } = true;
            [JsonPropertyName("UseExponential_Description")]
            public string UseExponentialDescription { get; } = "Use exponential scaling for landform canyoning instead of linear.";
        }

        public LandformCanyoningConfig LandformCanyoning { get; set; } = new LandformCanyoningConfig();

        [JsonPropertyName("LandformCanyoning_Description")]
        public string LandformCanyoningDescription { get; } = "Configuration for canyoning down landform hills/mounds in stream areas.";

        public class StreambankHeightVariationConfig
        {
            public bool Enabled { get; set; } = true;

            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables natural height variation along streambanks via adding extra noise.";

            /// <summary>
            /// Ten entries, index 0 first, and only indices 3 to 5 are non-zero (1, 0.75, 0.5).
            /// Source and mouth defaults match. Each initializer builds its own array, so two
            /// config instances never share one. An array read from the file replaces it whole and
            /// sets its length.
            /// </summary>
            public float[] FactorsAtSource { get; set; } = new[] { 0f, 0f, 0f, 1f, 0.75f, 0.5f, 0f, 0f, 0f, 0f };
            [JsonPropertyName("FactorsAtSource_Description")]
            public string FactorsAtSourceDescription { get; } = "Per-octave streambank height variation factors at stream sources.";

            public float[] FactorsAtMouth { get; set; } = new[] { 0f, 0f, 0f, 1f, 0.75f, 0.5f, 0f, 0f, 0f, 0f };
            [JsonPropertyName("FactorsAtMouth_Description")]
            public string FactorsAtMouthDescription { get; } = "Per-octave streambank height variation factors at stream mouths.";

            public float MaxVariation { get; set; } = 3f;
            [JsonPropertyName("MaxVariation_Description")]
            public string MaxVariationDescription { get; } = "Maximum streambank height variation for each octave.";
        }

        public StreambankHeightVariationConfig StreambankHeightVariation { get; set; } = new StreambankHeightVariationConfig();

        [JsonPropertyName("StreambankHeightVariation_Description")]
        public string StreambankHeightVariationDescription { get; } = "Configuration for natural height variation along streambanks via adding extra noise.";

        public class CanyonRockinessConfig
        {
            public bool Enabled { get; set; } = true;

            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables rocky/cliffy variation on canyon walls via adding extra noise.";

            /// <summary>
            /// Rockiness weights the later entries instead. Indices 0 to 4 are zero and 5 to 9 run
            /// 3.5, 3, 2.5, 2, 0.75, so by default it shares only index 5 with the bank-variation
            /// octaves.
            /// </summary>
            public float[] FactorsAtSource { get; set; } = new[] { 0f, 0f, 0f, 0f, 0f, 3.5f, 3f, 2.5f, 2f, 0.75f };
            [JsonPropertyName("FactorsAtSource_Description")]
            public string FactorsAtSourceDescription { get; } = "Per-octave canyon wall rockiness factors at stream sources.";

            public float[] FactorsAtMouth { get; set; } = new[] { 0f, 0f, 0f, 0f, 0f, 3.5f, 3f, 2.5f, 2f, 0.75f };
            [JsonPropertyName("FactorsAtMouth_Description")]
            public string FactorsAtMouthDescription { get; } = "Per-octave canyon wall rockiness factors at stream mouths.";

            /// <summary>
            /// MaxRockiness of 0.8 is smaller than most default factors (up to 3.5). Bank variation
            /// is the other way round: its MaxVariation of 3 exceeds every one of its factors.
            /// </summary>
            public float MaxRockiness { get; set; } = 0.8f;
            [JsonPropertyName("MaxRockiness_Description")]
            public string MaxRockinessDescription { get; } = "Maximum canyon wall rockiness for each octave.";
        }

        public CanyonRockinessConfig CanyonRockiness { get; set; } = new CanyonRockinessConfig();

        [JsonPropertyName("CanyonRockiness_Description")]
        public string CanyonRockinessDescription { get; } = "Configuration for rocky/cliffy variation on canyon walls via adding extra noise.";

        public class StreambedSmoothingConfig
        {
            public bool Enabled { get; set; } = true;

            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Enables smoothing of streambed height transitions.";

            /// <summary>
            /// Counted in curve points, not blocks. With CurvePointSpacing 1, the default 20 points
            /// cover about 20 blocks; with spacing 2, about 40.
            /// </summary>
            public int LookaheadDistance { get; set; } = 20;
            [JsonPropertyName("LookaheadDistance_Description")]
            public string LookaheadDistanceDescription { get; } = "Distance (in curve points) to look ahead when smoothing streambed heights.";

            /// <summary>
            /// The default of 9 is a multiplier, not a block count.
            /// </summary>
            public float SlopeDepthScaling { get; set; } = 9f;
            [JsonPropertyName("SlopeDepthScaling_Description")]
            public string SlopeDepthScalingDescription { get; } = "Multiplier that scales how much terrain slope affects streambed depth.<br>Higher values carve deeper streambeds where the terrain drops.";
        }

        public StreambedSmoothingConfig StreambedSmoothing { get; set; } = new StreambedSmoothingConfig();

        [JsonPropertyName("StreambedSmoothing_Description")]
        public string StreambedSmoothingDescription { get; } = "Configuration for smoothing streambed height transitions.<br>Creates a smooth streambed.";

        public class SeaLevelBedDepthCapConfig
        {
            /// <summary>
            /// This is the only field in its class, and its default is set there, so a
            /// SeaLevelBedDepthCap block in the file that omits it still gets 9.
            /// </summary>
            public float TargetBedDepthBelowSeaLevel { get; set; } = 9f;
            [JsonPropertyName("TargetBedDepthBelowSeaLevel_Description")]
            public string TargetBedDepthBelowSeaLevelDescription { get; } = "Deepest the carved streambed is allowed to sit below sea level, in blocks.<br>Stream carving is scaled down just enough that the bed bottoms out at this depth,<br>so streams of any depth reach the same mouth depth instead of trenching into the sea floor.<br>Set very high (e.g. 9999) to disable the cap entirely.";
        }

        public SeaLevelBedDepthCapConfig SeaLevelBedDepthCap { get; set; } = new SeaLevelBedDepthCapConfig();

        [JsonPropertyName("SeaLevelBedDepthCap_Description")]
        public string SeaLevelBedDepthCapDescription { get; } = "Caps how deep streambeds may carve below sea level near stream mouths.<br>Prevents deep streams from trenching through the sea floor.";
    }
}
