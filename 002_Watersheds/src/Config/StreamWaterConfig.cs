/*
 * Holds the tunable values for one type of stream's water: how far water fills below the bed and
 * up toward the banks, the opacity cut-offs that decide where water and bed blocks go, and how far
 * water is shifted along the curve. It also holds two nested sections, one for rapids and one for
 * pushing entities. Every tunable is a read-write property with a default initializer, so a JSON
 * file that leaves out a key keeps the default. Each paired description string is get-only under
 * an explicit _Description key, so it is written out but never overwritten when the file is read
 * back.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// Carries only data: nothing here checks ranges or the order between related thresholds, so
    /// values loaded from JSON are used exactly as given.
    /// </summary>
    public class StreamWaterConfig
    {
        /// <summary>
        /// The explicit JSON name keeps this key as Description whatever naming policy the
        /// serializer uses; with no setter it is emitted but ignored on read.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for this type of stream for where water is placed and how entitys are pushed downstream by the stream water.";

        /// <summary>
        /// Counted in whole blocks downward from the bed centre height; with the default 6, a side
        /// dip up to six blocks lower than a raised centre can still be filled.
        /// </summary>
        public int WaterBelowStreamBed { get; set; } = 6;
        [JsonPropertyName("WaterBelowStreamBed_Description")]
        public string WaterBelowStreamBedDescription { get; } = "The distance in blocks below the center of the stream bed, that air blocks turns to water.<br>" +
                                                                "This fills in water when there are indents around the center of the stream. For example if one side of the river is deeper than the center.<br>" +
                                                                "If the center of the river is on a bump and to the side the bed is deeper, this needs to be large enough to make up the difference.";

        /// <summary>
        /// Whole-block gap; with the default 1, the water surface is kept one block below the
        /// sampled bank height.
        /// </summary>
        public int BankToWaterSurfaceGap { get; set; } = 1;
        [JsonPropertyName("BankToWaterSurfaceGap_Description")]
        public string BankToWaterSurfaceGapDescription { get; } = "Block gap between the stream bank height and the stream water surface.<br>" +
                                                                "This is pretty much what WaterAboveStreamBedMaximum used to be before I added bank sampling.";

        /// <summary>
        /// Opacity fraction in 0..1: a bed opacity of 0.95 is above the default 0.925 and counts as
        /// core, so it still gets one block of water where banks are too low, while 0.9 does not.
        /// </summary>
        public float PercentOfStreamBedAsCoreArea { get; set; } = 0.925f;
        [JsonPropertyName("PercentOfStreamBedAsCoreArea_Description")]
        public string PercentOfStreamBedAsCoreAreaDescription { get; } = "Threshold for determining the core streambed area (a stream bed opacity above this is considered core).<br>" +
                                                                         "Used to placing water blocks 1 high on the streambed center/core area even when there isn't enough bank height,<br>" +
                                                                         "ensuring the water stream is continuous, even if the banks are busted up.<br>" +
                                                                         "If you make this too low there will be water on the banks of streams.<br>" +
                                                                         "If you make this too high streams with broken banks will also have a broken stream.";


        /// <summary>
        /// Together with the next threshold this makes three bands at the defaults: below 0.2
        /// nothing is placed, between 0.2 and 0.3 only bed blocks are placed (a dry bar), and above
        /// 0.3 water is placed as well.
        /// </summary>
        public float StreamBedWaterPlacementThreshold { get; set; } = 0.3f;
        [JsonPropertyName("StreamBedWaterPlacementThreshold_Description")]
        public string StreamBedWaterPlacementThresholdDescription { get; } = "Minimum stream bed opacity value required for water block placement.<br>" +
                                                                             "With lower resolution stream maps where blockColumnsPerPixel is over 1, the bilerp blur<br>" +
                                                                             "causes bed opacity to blur onto bank areas. This threshold filters out that blur.<br>" +
                                                                             "This should be higher than StreamBedBlockPlacementThreshold.";
        /// <summary>
        /// The lower of the two opacity cut-offs; raising it to 0.3 or more removes the bed-only
        /// band, so every placed bed block would also be flooded.
        /// </summary>
        public float StreamBedBlockPlacementThreshold { get; set; } = 0.2f;
        [JsonPropertyName("StreamBedBlockPlacementThreshold_Description")]
        public string StreamBedBlockPlacementThresholdDescription { get; } = "Minimum bedAlpha value required for streambed block placement (gravel, sand, clay, etc).<br>" +
                                                                             "Set this lower than StreamBedWaterPlacementThreshold to place streambed blocks on<br>" +
                                                                             "old/weak streambeds (like braided stream channels) without flooding them with water.<br>" +
                                                                             "This allows dry gravel bars and exposed streambed areas in braided stream systems.";

        /// <summary>
        /// Measured in curve points rather than blocks, so the shift in blocks depends on how
        /// closely the points are spaced; 0 keeps the water aligned with the bed.
        /// </summary>
        public int WaterForwardOffset { get; set; } = 3;
        [JsonPropertyName("WaterForwardOffset_Description")]
        public string WaterForwardOffsetDescription { get; } = "Forward offset for water placement along the stream curve.<br>" +
                                                               "Pushes water placement forward by this many curve points to help create the impression that the water is flowing downstream.<br>" +
                                                               "Higher values make water bulge out foward more, lower values keep it closer to the streambed.";

        /// <summary>
        /// The initializer creates this section, so rapids settings exist with their defaults even
        /// when the JSON has no RapidsAtStreamEdges object.
        /// </summary>
        public RapidsAtStreamEdgesConfig RapidsAtStreamEdges { get; set; } = new RapidsAtStreamEdgesConfig();
        [JsonPropertyName("RapidsAtStreamEdges_Description")]
        public string RapidsAtStreamEdgesDescription { get; } = "Configuration for rapids placement near steep stream terrain like waterfalls.";
        /// <summary>
        /// Created eagerly for the same reason, so the push settings keep their defaults when the
        /// section is left out.
        /// </summary>
        public StreamWaterPushConfig StreamWaterPush { get; set; } = new StreamWaterPushConfig();
        [JsonPropertyName("StreamWaterPush_Description")]
        public string StreamWaterPushDescription { get; } = "Configuration for stream water push mechanics that push entities (like players and animals) downstream.";
        /// <summary>
        /// Groups the on/off switch and the two tuning values that turn spreading water near steep
        /// ground into rapids.
        /// </summary>
        public class RapidsAtStreamEdgesConfig
        {
            public bool Enabled { get; set; } = true;
            [JsonPropertyName("Enabled_Description")]
            public string EnabledDescription { get; } = "Turns the spreading normal freshwater blocks near steep terrain(waterfalls) into rapid water blocks.";
            /// <summary>
            /// With the default 0.3, only ground steeper than 0.3 qualifies; lowering it to 0.2
            /// lets gentler slopes produce rapids as well.
            /// </summary>
            public float SteepnessThreshold { get; set; } = 0.3f;
            [JsonPropertyName("SteepnessThreshold_Description")]
            public string SteepnessThresholdDescription { get; } = "The minimum steepness of the terrain around spreading stream water for it to be turned into rapids.<br>" +
                                                                   "Lower means more rapids, higher means less rapids.";
            /// <summary>
            /// With the default 10, a steep drop can affect spreading water up to ten steps away on
            /// each side, which is a span of 21 counting the centre.
            /// </summary>
            public int SteepnessSearchRadius { get; set; } = 10;
            [JsonPropertyName("SteepnessSearchRadius_Description")]
            public string SteepnessSearchRadiusDescription { get; } = "The search radius around a stream area for checking the terrain steepness when deciding to turn spreading stream water into rapids.<br>" +
                                                                      "Lower means rapids are placed closer to the steepest parts of a stream(the drop in a waterfall). Higher means rapids fill up a larger area within and around steep stream areas.";
        }
        /// <summary>
        /// The two sample distances together set the direction of the push, and PushMagnitude sets
        /// its strength.
        /// </summary>
        public class StreamWaterPushConfig
        {
            public bool Enabled { get; set; } = true;
            /// <summary>
            /// The base value is scaled by the stream's width factor, so a factor of 2 turns the
            /// default 0.0008 into 0.0016.
            /// </summary>
            public float PushMagnitude { get; set; } = 0.0008f;
            [JsonPropertyName("PushMagnitude_Description")]
            public string PushMagnitudeDescription { get; } = "The base magnitude of the push vector applied to entities in stream water.<br>" +
                                                              "This is scaled by the stream's width factor (wider streams push harder).";
            /// <summary>
            /// With the defaults, the target is 5 points downstream and the origin 12 points
            /// upstream, so the direction is taken across a 17-point stretch of the curve.
            /// </summary>
            public int DownstreamSampleDistance { get; set; } = 5;
            [JsonPropertyName("DownstreamSampleDistance_Description")]
            public string DownstreamSampleDistanceDescription { get; } = "Number of curve points away downstream to use as the vector target sample when calculating flow direction.<br>" +
                                                                         "The push vector aims from the upstream sample towards the downstream sample.<br>" +
                                                                         "This direction causes entities to drift more towards the outer bank of bends instead of towards the center of the stream (when this is at 0).";
            /// <summary>
            /// If both distances are 0, origin and target fall on the same point, and the resulting
            /// vector has no direction to push along.
            /// </summary>
            public int UpstreamSampleDistance { get; set; } = 12;
            [JsonPropertyName("UpstreamSampleDistance_Description")]
            public string UpstreamSampleDistanceDescription { get; } = "Number of curve points away upstream to use as the vector origin sample for push direction calculation.<br>" +
                                                                      "The push vector aims from the upstream sample towards the downstream sample.<br>" +
                                                                      "This direction causes entities to drift more towards the outer bank of bends instead of towards the center of the stream (when this is at 0).";
            /// <summary>
            /// Has no initializer, so it defaults to 0 and gives no push at the banks unless the
            /// JSON sets it; a value of 0.5 would give half the centre push.
            /// </summary>
            public float BankSpeedFactor { get; set; }
            [JsonPropertyName("BankSpeedFactor_Description")]
            public string BankSpeedFactorDescription { get; } = "How fast the push is near the stream banks compared to the center (0.0 to 1.0). Should be lower than PushMagnitude, the shallow water on the banks shouldn't push you downstream as much as the center of a flowing stream.";

        }
    }
}
