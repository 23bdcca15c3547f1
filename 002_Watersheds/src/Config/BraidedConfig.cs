/*
 * Holds the braided-stream settings as plain properties with defaults, read and written through
 * System.Text.Json. Each setting is paired with a get-only string under a Name_Description key.
 * System.Text.Json writes get-only properties out but cannot assign them when reading, so the help
 * text always comes from the initialisers here. Nested classes group related settings and are
 * created by their initialisers, so a file that omits a section keeps that section's defaults.
 * Nothing here checks ranges or relations between values.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// A key missing from a loaded file keeps its initialiser value, so changing a default only
    /// affects files that do not set that key.
    /// </summary>
    public class BraidedConfig
    {
        /// <summary>
        /// Has no matching setting; it is a heading string written into the file with the rest.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for the braided streams.";

        /// <summary>
        /// Percent chance, default 50. The int is kept as read, so values below 0 or above 100 are
        /// not rejected here.
        /// </summary>
        public int EnabledChance { get; set; } = 50;

        [JsonPropertyName("EnabledChance_Description")]
        public string EnabledChanceDescription { get; } = "Percent Chance for a meandering stream to have braided streams.<br>" +
            "Braided streams try to emulate what you see in this video: https://youtu.be/X5mgHu2bMvI";

        /// <summary>
        /// The description's own example, 5 iterations giving 17% to 83%, follows k / (n + 1) for k
        /// = 1..n. With the default 3, that pattern would give 25%, 50% and 75% before the final
        /// path.
        /// </summary>
        public int HistoricalIterations { get; set; } = 3;
        [JsonPropertyName("HistoricalIterations_Description")]
        public string HistoricalIterationsDescription { get; } = "Number of historical meandering iterations to render before the final.<br>" +
            "Each appears at reduced opacity, creating faded historical stream channels.<br>" +
            "For example, with 5 historical iterations, opacities are: 17%, 33%, 50%, 67%, 83%, then 100% for the final path.";

        /// <summary>
        /// Default 0.35 for the oldest path. With MaxOpacity 1 and the linear scale the text
        /// states, a path halfway between them would sit at (1 + 0.35) / 2 = 0.675.
        /// </summary>
        public float MinOpacity { get; set; } = 0.35f;
        [JsonPropertyName("MinOpacity_Description")]
        public string MinOpacityDescription { get; } = "Opacity for the oldest historical path.<br>" +
            "Opacity scales linearly from MaxOpacity for the first historical path to this on the final historical path.<br>" +
            "0.25 means the oldest historical opacity is at 25%, 0.5 means the oldest is at 50%.";

        /// <summary>
        /// Default 1, full opacity; nothing here keeps MaxOpacity at or above MinOpacity.
        /// </summary>
        public float MaxOpacity { get; set; } = 1f;
        [JsonPropertyName("MaxOpacity_Description")]
        public string MaxOpacityDescription { get; } = "Opacity for the historical path.<br>" +
            "Opacity scales linearly from this for the first historical path to MinOpacity on the final historical path.<br>" +
            "0.5 means the newest historical path's opacity is at 50%, 0.75 means the newest is at 75%.";

        /// <summary>
        /// The description's example counts back from the final pass at iteration 28 (29
        /// iterations) in steps of the gap: 24, 20, 16, 12, 8 for a gap of 4.
        /// </summary>
        public int CaptureGap { get; set; } = 2;
        [JsonPropertyName("CaptureGap_Description")]
        public string CaptureGapDescription { get; } = "Number of meandering iterations between each historical path capture.<br>" +
            "A higher CaptureGap means more visual difference between historical paths.<br>" +
            "With 29 iterations, 5 historical captures, and gap of 4: captures at iterations 8, 12, 16, 20, 24, final at 28.";



        /// <summary>
        /// Default 16. With HistoricalIterations 3 and CaptureGap 2, the CaptureGap text's pattern
        /// would place captures at iterations 9, 11 and 13 before the final at 15.
        /// </summary>
        public int MeanderIterations { get; set; } = 16;
        [JsonPropertyName("MeanderIterations_Description")]
        public string MeanderIterationsDescription { get; } = "Number of iterative passes for the progressive meandering on braided streams.<br>" +
            "Each iteration applies small displacements that accumulate over the iterations into larger meanders.<br>" +
            "Not enough iterations and the streams will be basic, more closely resembling their base bezier curves.<br>" +
            "After a certain point the iterations becomes meaningless. You can meander the streams forever.";

        /// <summary>
        /// Source and anchor sinuosity both default to 1.4, so any blend between them gives 1.4
        /// along the whole stream until one of them is changed.
        /// </summary>
        public float SinuosityAtSource { get; set; } = 1.4f;
        [JsonPropertyName("SinuosityAtSource_Description")]
        public string SinuosityAtSourceDescription { get; } = "Sinuosity at the braided stream source.<br>" +
            "Sinuosity scales the amplitude of the meandering sine-based curves per iteration.<br>" +
            "The sinuosity lerps from the source to the anchor based on the distance along the stream.<br>" +
            "Super volatile value, completely changes how meandering works with even a tiny change.";

        /// <summary>
        /// The text treats 1.0 as a straight line, so values between 1.0 and the 1.4 default trade
        /// meander size against straightness.
        /// </summary>
        public float SinuosityAtAnchor { get; set; } = 1.4f;
        [JsonPropertyName("SinuosityAtAnchor_Description")]
        public string SinuosityAtAnchorDescription { get; } = "Sinuosity at the anchor point for braided streams.<br>" +
            "Streams longer than anchor length continue extrapolating linearly.<br>" +
            "1.0 means a straight line. 1.5+ gives massive meandering.<br>" +
            "The sinuosity lerps from the source to the anchor based on the distance along the stream.<br>" +
            "Super volatile value, completely changes how meandering works with even a tiny change.";

        /// <summary>
        /// Default 6.6 at the thin end, against 1.39 at the anchor. By the description's rule, a
        /// 10-block-wide bed gives a 66-block wavelength at the source and a 13.9-block wavelength
        /// at the anchor.
        /// </summary>
        public float WavelengthMultiplierAtSource { get; set; } = 6.6f;
        [JsonPropertyName("WavelengthMultiplierAtSource_Description")]
        public string WavelengthMultiplierAtSourceDescription { get; } = "Wavelength multiplier at the braided stream source (thin end).<br>" +
            "The meander wavelength (meander length down the stream) at each point is the streambed width at that point multiplied by this value.<br>" +
            "Higher wavelength multiplier means longer, more gradual meanders.<br>" +
            "Lower wavelength multiplier means tighter, more frequent bends.<br>" +
            "You can use UseConstantBeltWidthRatio (on by default) instead of this for simpler but less fine tuned meander wavelengths.";

        public float WavelengthMultiplierAtAnchor { get; set; } = 1.39f;
        [JsonPropertyName("WavelengthMultiplierAtAnchor_Description")]
        public string WavelengthMultiplierAtAnchorDescription { get; } = "Wavelength multiplier at the anchor point for braided streams.<br>" +
            "Streams longer than anchor length continue growing the meander wavelength linearly.<br>" +
            "The meander wavelength (meander length down the stream) at each point is the streambed width at that point multiplied by this value.<br>" +
            "Higher wavelength multiplier means longer, more gradual meanders.<br>" +
            "Lower wavelength multiplier means tighter, more frequent bends.<br>" +
            "You can use UseConstantBeltWidthRatio (on by default) instead of this for simpler but less fine tuned meander wavelengths.";

        /// <summary>
        /// On by default, which per the descriptions leaves both wavelength multipliers unused in
        /// favour of BeltWidthToStreamWidthRatio.
        /// </summary>
        public bool UseConstantBeltWidthRatio { get; set; } = true;
        [JsonPropertyName("UseConstantBeltWidthRatio_Description")]
        public string UseConstantBeltWidthRatioDescription { get; } = "When true, automatically calculates wavelength multipliers to maintain a constant meander belt width to stream width ratio along all positions in the braided river.<br>" +
            "The ratio is set by BeltWidthToStreamWidthRatio.<br>" +
            "When false, the meandering uses the manually set WavelengthMultiplierAtSource and WavelengthMultiplierAtAnchor values instead.";

        /// <summary>
        /// Default 6.0 asks for a meander belt six times the bed width, for example 60 blocks of
        /// belt for a 10-block bed. The 0.35 in the text is an example value, not the default.
        /// </summary>
        public float BeltWidthToStreamWidthRatio { get; set; } = 6.0f;
        [JsonPropertyName("BeltWidthToStreamWidthRatio_Description")]
        public string BeltWidthToStreamWidthRatioDescription { get; } = "Target ratio of meander belt width to stream bed width for braided streams. Only used when UseConstantBeltWidthRatio is true.<br>" +
            "0.35 means the meander belt width is 35% of stream width. Higher that than means you get wider meander belts relative to the stream width.<br>" +
            "The wavelength multipliers are automatically calculated from this ratio and the sinuosity values.";

        /// <summary>
        /// The sub-section object is created here, so a file without this key keeps its defaults;
        /// an explicit null in the file replaces the object with null.
        /// </summary>
        public MeanderFadingConfig MeanderFading { get; set; } = new MeanderFadingConfig();

        [JsonPropertyName("MeanderFading_Description")]
        public string MeanderFadingDescription { get; } = "Configuration for fading out meandering into a smooth path at the braided stream source and mouth.";

        /// <summary>
        /// Both fade distances are stated at the anchor length and, per their text, scale in
        /// proportion to stream length.
        /// </summary>
        public class MeanderFadingConfig
        {
            /// <summary>
            /// Default 50 blocks at the source; under proportional scaling, a stream half the
            /// anchor length would get 25.
            /// </summary>
            public float SourceDistanceAtAnchor { get; set; } = 50.0f;
            [JsonPropertyName("SourceDistanceAtAnchor_Description")]
            public string SourceDistanceAtAnchorDescription { get; } = "Distance from the braided stream source (in blocks) when the stream is at the anchor's stream length, over which to fade meandering back to the original path.<br>" +
                "This distance scales with stream length: short streams have proportionally shorter fade distances, long streams have proportionally longer fade distances.<br>" +
                "Basically, its how big the fadeout of meandering is near the stream source.";

            /// <summary>
            /// Default 300 blocks at the mouth, six times the source fade, so smoothing near the
            /// mouth covers a far longer stretch of the stream.
            /// </summary>
            public float MouthDistanceAtAnchor { get; set; } = 300.0f;
            [JsonPropertyName("MouthDistanceAtAnchor_Description")]
            public string MouthDistanceAtAnchorDescription { get; } = "Distance from the braided stream drain/connection (in blocks) when the stream is at the anchor's stream length, over which to fade meandering back to a straight connection.<br>" +
                "This distance scales with stream length: short streams have proportionally shorter fade distances, long streams have proportionally longer fade distances.<br>" +
                "Basically, its how big the fadeout of meandering is near the stream mouth.";
        }




        public CurvePointSmoothingConfig CurvePointSmoothing { get; set; } = new CurvePointSmoothingConfig();

        [JsonPropertyName("CurvePointSmoothing_Description")]
        public string CurvePointSmoothingDescription { get; } = "Configuration for smoothing out the braided stream path (the curve points) inbetween the iterations of meandering.";

        public class CurvePointSmoothingConfig
        {
            /// <summary>
            /// Per the text's examples the window holds 2 * WindowRadius + 1 points, so the default
            /// 8 smooths over 17 points on every iteration.
            /// </summary>
            public int WindowRadius { get; set; } = 8;
            [JsonPropertyName("WindowRadius_Description")]
            public string WindowRadiusDescription { get; } = "Number of neighboring points on each side to include in smoothing window for braided streams.<br>" +
                "Controls spatial extent of smoothing effect. Applied per iteration.<br>" +
                "1 gives a 3-point window (current + 2 neighbors), 2 gives a 5-point window, 3 gives a 7-point window.";

            /// <summary>
            /// Default 1.0 is full smoothing; the text allows values above 1, and nothing here caps
            /// them.
            /// </summary>
            public float Strength { get; set; } = 1.0f;
            [JsonPropertyName("Strength_Description")]
            public string StrengthDescription { get; } = "Controls the intensity of the smoothing within the smoothing window for braided streams.<br>" +
                "0.0 to 1.0 is no smoothing to full smoothing, and 1.0+ is even more smoothing.<br>" +
                "Adjust together with WindowRadius.";
        }



        public SteepTerrainStraighteningConfig SteepTerrainStraightening { get; set; } = new SteepTerrainStraighteningConfig();

        [JsonPropertyName("SteepTerrainStraightening_Description")]
        public string SteepTerrainStraighteningDescription { get; } = "Configuration for straightening streams around steep terrain to prevent meandering into cliffs and hills, and to keep mountain streams clean.";

        public class SteepTerrainStraighteningConfig
        {
            /// <summary>
            /// A Manhattan radius r covers 2r(r + 1) + 1 chunks: 0 is one chunk, 1 is five (the
            /// chunk and its four edge neighbours), and 2 is thirteen.
            /// </summary>
            public int SearchRadius { get; set; } = 0;
            [JsonPropertyName("SearchRadius_Description")]
            public string SearchRadiusDescription { get; } = "Manhattan distance radius (in chunks) for searching neighboring terrain when calculating max height difference.<br>" +
                "0 means only use the current chunk. 1 means include immediate neighbors. 2+ means a larger search area.<br>" +
                "A larger radius catches steep/rough terrain that is further from the stream path.Increase it if you find streams meandering into rough terrain, otherwise leave at 0";

            /// <summary>
            /// Defaults are a strength of 0.5 with a HeightThreshold of 60. Following the stated
            /// lerp, a 30-block height difference blends at 0.25, and 60 blocks blends at the full
            /// 0.5.
            /// </summary>
            public float BlendStrength { get; set; } = 0.5f;
            [JsonPropertyName("BlendStrength_Description")]
            public string BlendStrengthDescription { get; } = "Maximum strength of blending the meandered path back to original bezier curve path in and around steep terrain.<br>" +
                "0 means no blending (full meandering everywhere). 1 means a hard switch to the bezier curve when the path gets to an area with the max steepness.<br>" +
                "This prevents streams from meandering the path into nearby cliffs and hills, and keeps the stream path clean on mountains.<br>" +
                "Use with HeightThreshold to define the relationship between terrain height and blend strength";

            /// <summary>
            /// A float in blocks; the lerp the text states divides the height difference by this
            /// value, so it should stay above zero.
            /// </summary>
            public float HeightThreshold { get; set; } = 60f;
            [JsonPropertyName("HeightThreshold_Description")]
            public string HeightThresholdDescription { get; } = "Height difference (in blocks) at which steep terrain blending reaches full strength.<br>" +
                "The blending lerps from 0 blending at 0 height difference to the full blending strength (BlendStrength) at this configured threshold.<br>" +
                "This prevents streams from meandering the path into nearby cliffs and hills, and keeps the stream path clean on mountains.<br>" +
                "Use with BlendStrength to define the relationship between terrain height and blend strength";
        }



        public OxbowCutoffConfig OxbowCutoff { get; set; } = new OxbowCutoffConfig();

        [JsonPropertyName("OxbowCutoff_Description")]
        public string OxbowCutoffDescription { get; } = "Configuration for cutting off a braided stream as it intersects with itself via meandering, creating an oxbow lake.";

        public class OxbowCutoffConfig
        {
            /// <summary>
            /// Default 0.75 of local amplitude: where the meander amplitude is 20 blocks, the
            /// distance threshold is 15 blocks.
            /// </summary>
            public float ProximityThreshold { get; set; } = 0.75f;
            [JsonPropertyName("ProximityThreshold_Description")]
            public string ProximityThresholdDescription { get; } = "Minimum distance between meander curves as fraction of the local meander's amplitude for braided streams.";

            /// <summary>
            /// Default 0.2: with a local wavelength of 100 blocks, only segment pairs at least 20
            /// blocks apart along the path are tested.
            /// </summary>
            public float MinWavelengthArcLengthFraction { get; set; } = 0.2f;
            [JsonPropertyName("MinWavelengthArcLengthFraction_Description")]
            public string MinWavelengthArcLengthFractionDescription { get; } = "Minimum arc length gap between segments of the braided stream path, as a fraction of the local wavelength.<br>" +
                "Only segment pairs separated by at least this fraction of the wavelength are checked for oxbow cutoffs.";

            /// <summary>
            /// Default 100, a per-iteration cap on cutoff attempts that bounds the work done on
            /// each meandering pass.
            /// </summary>
            public int MaxCutAttempts { get; set; } = 100;
            [JsonPropertyName("MaxCutAttempts_Description")]
            public string MaxCutAttemptsDescription { get; } = "Maximum attempts to cut oxbows per iteration for braided streams.";
        }



        public DrainMovementConfig DrainMovement { get; set; } = new DrainMovementConfig();

        [JsonPropertyName("DrainMovement_Description")]
        public string DrainMovementDescription { get; } = "Configs for the moving the stream mouths/drain points along the coast.";

        public class DrainMovementConfig
        {
            /// <summary>
            /// Radius in blocks, stored as a float; default 128.
            /// </summary>
            public float DrainMigrateRadius { get; set; } = 128;
            [JsonPropertyName("DrainMigrateRadius_Description")]
            public string DrainMigrateRadiusDescription { get; } = "The stream mouths can migrate this amount of blocks away from it's original drain mouths, if their stream mouths can migrate.<br>" +
                "At time of writing, this is for meandering and braided streams.";


            /// <summary>
            /// The default 0.5 of DrainMigrateRadius puts the slowdown edge at 64 blocks when the
            /// radius is the default 128.
            /// </summary>
            public float SlowdownInnerMigrateRadiusFraction { get; set; } = 0.5f;
            [JsonPropertyName("SlowdownInnerMigrateRadiusFraction_Description")]
            public string SlowdownInnerMigrateRadiusFractionDescription { get; } = "This is the fraction of DrainMigrateRadius where a strream mouth can migrate before getting slowed down.";

            /// <summary>
            /// Default 0.1; it works together with DistributaryFanDistance, which sets where the
            /// fanning starts.
            /// </summary>
            public float DistributaryFanStrength { get; set; } = 0.1f;
            [JsonPropertyName("DistributaryFanStrength_Description")]
            public string DistributaryFanStrengthDescription { get; } = "Strength of the fanning out effect on the original braided stream mouth positions.";

            /// <summary>
            /// Distance in blocks from the original mouth, default 150.
            /// </summary>
            public float DistributaryFanDistance { get; set; } = 150;
            [JsonPropertyName("DistributaryFanDistance_Description")]
            public string DistributaryFanDistanceDescription { get; } = "Distributary fanning effect starts this distance away from the original stream mouth.";

            /// <summary>
            /// Spread in blocks at the anchor length, default 45, applied to each distributary
            /// channel's mouth.
            /// </summary>
            public float DistributarySpreadAtAnchor { get; set; } = 45;
            [JsonPropertyName("DistributarySpreadAtAnchor_Description")]
            public string DistributarySpreadAtAnchorDescription { get; } = "How many blocks each braided distributary channel's mouth is fanned left&right along the coastline at the anchor length.";

            /// <summary>
            /// The text gives a 0.0 to 1.0 range, and the default 0.1 is a light straightening;
            /// nothing here clamps the value.
            /// </summary>
            public float MouthStraighteningStrength { get; set; } = 0.1f;
            [JsonPropertyName("MouthStraighteningStrength_Description")]
            public string MouthStraighteningStrengthDescription { get; } = "To prevent the stream meandering around/on the stream mouth we straighten it up between the stream mouth and (the scaled) mouthFadeAtAnchor.<br>" +
                "0.0 is no straightening 1.0 is full strength straightening.";
        }
    }
}
