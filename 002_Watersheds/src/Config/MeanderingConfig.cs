/*
 * Holds the tuning values for meandering streams as a plain object graph that System.Text.Json
 * reads from and writes to the settings file. Each settable value sits beside a read-only
 * description string. Because the description has only a getter, it is written out with its
 * built-in text but ignored when the file is read back. The nested settings groups are created
 * with new() at construction, so a file that leaves out a group, or a key inside one, keeps the
 * defaults here instead of producing null.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Vintagestory.API.MathTools;

namespace Watersheds.Config
{
    /// <summary>
    /// Every value has an initializer, so a new instance is a complete default meandering setup
    /// even before any file is read.
    /// </summary>
    public class MeanderingConfig
    {
        /// <summary>
        /// JsonPropertyName fixes this key as Description whatever naming policy the serializer
        /// options use. Because the property is get-only, the text in the file is always this
        /// literal after a load and save.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for the meandering streams.";

        /// <summary>
        /// At the default 66, read as the description's percent, about two streams in three are
        /// picked to meander. 0 would pick none and 100 would pick every stream.
        /// </summary>
        public int EnabledChance { get; set; } = 66; // Using an int instead of a float for easier configurability, but must be in the range of 0-100
        [JsonPropertyName("EnabledChance_Description")]
        public string EnabledChanceDescription { get; } = "Percent chance for a stream to be a meandering stream.";

        /// <summary>
        /// Each pass builds on the displacements left by the one before, so this count and the
        /// sinuosity values act together, and changing either shifts the final shape.
        /// </summary>
        public int MeanderIterations { get; set; } = 10;
        [JsonPropertyName("MeanderIterations_Description")]
        public string MeanderIterationsDescription { get; } = "Number of iterative passes for the progressive meandering.<br>Each iteration applies small displacements that accumulate over the iterations into larger meanders.<br>Not enough iterations and the streams will be basic, more closely resembling their base bezier curves.<br>After a certain point the iterations becomes meaningless. You can meander the streams forever.";

        /// <summary>
        /// This is one end of a lerp over distance along the stream, with SinuosityAtAnchor as the
        /// other end. With both at the default 1.225 the lerp gives 1.225 at every point, so
        /// sinuosity stays uniform until the two values are set apart.
        /// </summary>
        public float SinuosityAtSource { get; set; } = 1.225f;
        [JsonPropertyName("SinuosityAtSource_Description")]
        public string SinuosityAtSourceDescription { get; } = "Sinuosity at the stream source.<br>Sinuosity scales the amplitude of the meandering sine-based curves per iteration.<br>The sinuosity lerps from the source to the anchor based on the distance along the stream.<br>Super volatile value, completely changes how meandering looks with even a tiny change.";

        /// <summary>
        /// Past the anchor length the line through the two sinuosity values keeps going. Setting
        /// this above SinuosityAtSource therefore pushes the longest streams beyond this value, and
        /// setting it below pulls them toward 1.0, which is no meandering.
        /// </summary>
        public float SinuosityAtAnchor { get; set; } = 1.225f;
        [JsonPropertyName("SinuosityAtAnchor_Description")]
        public string SinuosityAtAnchorDescription { get; } = "Sinuosity at the anchor point.<br>Streams longer than anchor length continue extrapolating linearly.<br>1.0 means a straight line. 1.5+ gives massive meandering.<br>The sinuosity lerps from the source to the anchor based on the distance along the stream.<br>Super volatile value, completely changes how meandering looks with even a tiny change.";

        // Constant belt width to stream width ratio configuration
        [JsonPropertyName("UseConstantBeltWidthRatio_Description")]
        public string UseConstantBeltWidthRatioDescription { get; } = "When true, automatically calculates wavelength multipliers to maintain a constant meander belt width to stream width ratio along all positions in the river.<br>The ratio is set by BeltWidthToStreamWidthRatio.<br>When false, the meandering uses the manually set WavelengthMultiplierAtSource and WavelengthMultiplierAtAnchor values instead.";

        /// <summary>
        /// At 3.0, a stream bed 10 blocks wide would get a meander belt about 30 blocks wide, with
        /// the wavelength multipliers worked out from this ratio and the sinuosity values.
        /// </summary>
        public float BeltWidthToStreamWidthRatio { get; set; } = 3.0f;
        [JsonPropertyName("BeltWidthToStreamWidthRatio_Description")]
        public string BeltWidthToStreamWidthRatioDescription { get; } = "Target ratio of meander belt width to stream bed width. Only used when UseConstantBeltWidthRatio is true.<br>The wavelength multipliers are automatically calculated from this ratio and the sinuosity values.";

        /// <summary>
        /// When the file contains this key, the serializer builds a fresh MeanderFadingConfig and
        /// fills it from the file, so inner keys that are left out still take the class defaults.
        /// </summary>
        public MeanderFadingConfig MeanderFading { get; set; } = new();
        [JsonPropertyName("MeanderFading_Description")]
        public string MeanderFadingDescription { get; } = "Configuration for fading out meandering into a smooth path at the stream source and mouth.";

        /// <summary>
        /// Smoothing runs between meander passes, so it compounds with MeanderIterations: at 10
        /// passes the path is smoothed 10 times.
        /// </summary>
        public CurvePointSmoothingConfig CurvePointSmoothing { get; set; } = new();
        [JsonPropertyName("CurvePointSmoothing_Description")]
        public string CurvePointSmoothingDescription { get; } = "Configuration for smoothing out the stream path (the curve points) inbetween the iterations of meandering.";
        
        /// <summary>
        /// This works against meandering: where the terrain around the path rises sharply, the
        /// meandered path is blended back toward its base bezier curve.
        /// </summary>
        public SteepTerrainStraighteningConfig SteepTerrainStraightening { get; set; } = new();
        [JsonPropertyName("SteepTerrainStraightening_Description")]
        public string SteepTerrainStraighteningDescription { get; } = "Configuration for straightening streams around steep terrain to prevent meandering into cliffs and hills, and to keep mountain streams clean.";
        
        /// <summary>
        /// This only acts where meandering brings a stream back across itself. ProximityThreshold
        /// and MinWavelengthArcLengthFraction decide what counts as such a crossing.
        /// </summary>
        public OxbowCutoffConfig OxbowCutoff { get; set; } = new();
        [JsonPropertyName("OxbowCutoff_Description")]
        public string OxbowCutoffDescription { get; } = "Configuration for cutting off a stream as it intersects with itself via meandering, creating an oxbow lake on braided rivers.";

        /// <summary>
        /// Only streams whose mouths may migrate use these values, moving their drain points along
        /// the coast within DrainMigrateRadius.
        /// </summary>
        public DrainMovementConfig DrainMovement { get; set; } = new();
        [JsonPropertyName("DrainMovement_Description")]
        public string DrainMovementDescription { get; } = "Configs for the moving the stream mouths/drain points along the coast.";

        /// <summary>
        /// Holds two fade lengths in blocks, one for each end of the stream. Both are given for a
        /// stream at the anchor length and scale with the stream's length.
        /// </summary>
        public class MeanderFadingConfig
        {
            /// <summary>
            /// At the default 250, a stream of anchor length fades its meanders over its first 250
            /// blocks. With proportional scaling, a stream half that length fades over about 125.
            /// </summary>
            public float SourceDistanceAtAnchor { get; set; } = 250;
            [JsonPropertyName("SourceDistanceAtAnchor_Description")]
            public string SourceDistanceAtAnchorDescription { get; } = "Distance from the stream source (in blocks) when the stream is at the anchor's stream length, over which to fade meandering back to the original path.<br>This distance scales with stream length: short streams have proportionally shorter fade distances, long streams have proportionally longer fade distances.<br>Basically, its how big the fadeout of meandering is near the stream source.";
            
            /// <summary>
            /// This mirrors SourceDistanceAtAnchor at the mouth end. MouthStraighteningStrength in
            /// DrainMovementConfig acts over this same scaled stretch.
            /// </summary>
            public float MouthDistanceAtAnchor { get; set; } = 250;
            [JsonPropertyName("MouthDistanceAtAnchor_Description")]
            public string MouthDistanceAtAnchorDescription { get; } = "Distance from the stream drain/connection (in blocks) when the stream is at the anchor's stream length, over which to fade meandering back to a straight connection.<br>This distance scales with stream length: short streams have proportionally shorter fade distances, long streams have proportionally longer fade distances.<br>Basically, its how big the fadeout of meandering is near the stream mouth.";
        }

        public class CurvePointSmoothingConfig
        {
            /// <summary>
            /// The window holds 2 × radius + 1 points, so the default 8 averages each point with 8
            /// neighbours on each side, 17 points in all.
            /// </summary>
            public int WindowRadius { get; set; } = 8;
            [JsonPropertyName("WindowRadius_Description")]
            public string WindowRadiusDescription { get; } = "Number of neighboring points on each side to include in smoothing window.<br>Controls spatial extent of smoothing effect. Applied per iteration.<br>1 gives a 3-point window (current + 2 neighbors), 2 gives a 5-point window, 3 gives a 7-point window.";
            
            /// <summary>
            /// 0.8 is just under full smoothing. Nothing in this class caps the value, so settings
            /// above 1.0 pass through and smooth even more.
            /// </summary>
            public float Strength { get; set; } = 0.8f;
            [JsonPropertyName("Strength_Description")]
            public string StrengthDescription { get; } = "Controls the intensity of the smoothing within the smoothing window.<br>0.0 to 1.0 is no smoothing to full smoothing, and 1.0+ is even more smoothing.<br>Adjust together with WindowRadius.";
        }
        
        public class SteepTerrainStraighteningConfig
        {
            /// <summary>
            /// The blend grows with the local height difference. With the defaults 0.5 and 60, a
            /// 30-block difference gives 0.25, and 60 blocks or more gives the 0.5 cap, so the path
            /// keeps at least half its meander even on the steepest ground.
            /// </summary>
            public float BlendStrength { get; set; } = 0.5f;
            [JsonPropertyName("BlendStrength_Description")]
            public string BlendStrengthDescription { get; } = "Maximum strength of blending the meandered path back to original bezier curve path in and around steep terrain.<br>0 means no blending (full meandering everywhere). 1 means a hard switch to the bezier curve when the path gets to an area with the max steepness.<br>This prevents streams from meandering the path into nearby cliffs and hills, and keeps the stream path clean on mountains.<br>Use with HeightThreshold to define the relationship between terrain height and blend strength";
            
            /// <summary>
            /// This is measured as the largest height difference found in the chunks covered by
            /// SearchRadius.
            /// </summary>
            public float HeightThreshold { get; set; } = 60f;
            [JsonPropertyName("HeightThreshold_Description")]
            public string HeightThresholdDescription { get; } = "Height difference (in blocks) at which steep terrain blending reaches full strength.<br>The blending lerps from 0 blending at 0 height difference to the full blending strength (BlendStrength) at this configured threshold.<br>This prevents streams from meandering the path into nearby cliffs and hills, and keeps the stream path clean on mountains.<br>Use with BlendStrength to define the relationship between terrain height and blend strength";
            
            /// <summary>
            /// The chunks within Manhattan radius r number 2r² + 2r + 1: radius 0 covers 1 chunk, 1
            /// covers 5 and 2 covers 13. The number of chunks sampled therefore grows roughly with
            /// the square of this value.
            /// </summary>
            public int SearchRadius { get; set; } = 0;
            [JsonPropertyName("SearchRadius_Description")]
            public string SearchRadiusDescription { get; } = "Manhattan distance radius (in chunks) for searching neighboring terrain when calculating max height difference.<br>0 means only use the current chunk. 1 means include immediate neighbors. 2+ means a larger search area.<br>A larger radius catches steep/rough terrain that is further from the stream path.Increase it if you find streams meandering into rough terrain, otherwise leave at 0";
        }
        
        public class OxbowCutoffConfig
        {
            /// <summary>
            /// At 1.75, two stretches of path closer than 1.75 times the local meander amplitude
            /// count as touching. Since amplitude grows with stream width, the cut distance is
            /// small near the source and large near the mouth.
            /// </summary>
            public float ProximityThreshold { get; set; } = 1.75f;
            [JsonPropertyName("ProximityThreshold_Description")]
            public string ProximityThresholdDescription { get; } = "Minimum distance between meander curves as fraction of the local meander's amplitude.<br>The cutoff distance scales with the stream width, so theres small meanders at the source, large at the mouth.";
            
            /// <summary>
            /// With a local wavelength of 100 blocks, the default 0.6 only compares segments at
            /// least 60 blocks apart along the path. Neighbouring segments on the same bend are
            /// therefore never treated as a loop.
            /// </summary>
            public float MinWavelengthArcLengthFraction { get; set; } = 0.6f;
            [JsonPropertyName("MinWavelengthArcLengthFraction_Description")]
            public string MinWavelengthArcLengthFractionDescription { get; } = "Minimum arc length gap between segments of the stream path, as a fraction of the local wavelength.<br>Only segment pairs separated by at least this fraction of the wavelength are checked for oxbow cutoffs.<br>This prevents cutting normal stream curving, so only true oxbows (where the stream loops back on itself) are cut.<br>0.5 is half a wavelength, 0.75 is three-quarters. Higher values can cut the curve too early, straightening it out.";
            
            /// <summary>
            /// This bounds the cutoff work in each meander pass at 100 attempts.
            /// </summary>
            public int MaxCutAttempts { get; set; } = 100;
            [JsonPropertyName("MaxCutAttempts_Description")]
            public string MaxCutAttemptsDescription { get; } = "Maximum attempts to cut oxbows per iteration.";
        }

        public class DrainMovementConfig
        {
            /// <summary>
            /// This is a radius in blocks around the original drain point, within which a migrating
            /// mouth may end up.
            /// </summary>
            public float DrainMigrateRadius { get; set; } = 64;
            [JsonPropertyName("DrainMigrateRadius_Description")]
            public string DrainMigrateRadiusDescription { get; } = "The stream mouths can migrate this amount of blocks away from it's original drain mouths, if their stream mouths can migrate.<br>At time of writing, this is for meandering and braided streams.";

            /// <summary>
            /// This is multiplied by DrainMigrateRadius: 0.4 × 64 gives 25.6 blocks of free
            /// movement before slowdown, leaving the outer 38.4 blocks as the slowed band.
            /// </summary>
            public float SlowdownInnerMigrateRadiusFraction { get; set; } = 0.4f;
            [JsonPropertyName("SlowdownInnerMigrateRadiusFraction_Description")]
            public string SlowdownInnerMigrateRadiusFractionDescription { get; } = "This is the fraction of DrainMigrateRadius where a strream mouth can migrate before getting slowed down.";
            
            /// <summary>
            /// At 0.2 the mouth approach is pulled only a fifth of the way toward straight, so most
            /// of the meander near the mouth stays.
            /// </summary>
            public float MouthStraighteningStrength { get; set; } = 0.2f;
            [JsonPropertyName("MouthStraighteningStrength_Description")]
            public string MouthStraighteningStrengthDescription { get; } = "To prevent the stream meandering around/on the stream mouth we straighten it up between the stream mouth and (the scaled) mouthFadeAtAnchor.<br>0.0 is no straightening 1.0 is full strength straightening.";
        }
    }
}
