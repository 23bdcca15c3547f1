/*
 * Holds the values that govern how streams join rivers from the separate Rivers add-on: where
 * along the river a stream mouth attaches, how the stream's end fades into the river, and which
 * river stretches are wide enough to take a stream. Each value carries a get-only description that
 * is written to the settings file but not read from it.
 */
using System.Text.Json.Serialization;
using Vintagestory.API.MathTools;

namespace Watersheds.Config
{
    public class RiversCompatibilityConfig
    {
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for Watersheds compatability with the Rivers mod's rivers.";

        /// <summary>
        /// Moving the connection 15 blocks downstream angles the joining stream with the river's
        /// flow.
        /// </summary>
        public float RiverConnectionDownstreamOffset { get; set; } = 15;
        [JsonPropertyName("RiverConnectionDownstreamOffset_Description")]
        public string RiverConnectionDownstreamOffsetDescription { get; } = "How many blocks downstream along the river centerline the stream mouth connection point is moved.<br>This makes the connections streams that join rivers run downstream the river, not against it.";
        
        /// <summary>
        /// With the defaults, the fade circle's centre is 30 blocks from the mouth and its radius
        /// is 40. The circle therefore reaches 10 blocks past the mouth and covers it.
        /// </summary>
        public float RiverDrainFadeOffset { get; set; } = 30;
        [JsonPropertyName("RiverDrainFadeOffset_Description")]
        public string RiverDrainFadeOffsetDescription { get; } = "How far away the fade circle is from the stream mouth at river drain connections.<br>Uses a gradient circle to fade out the stream mouth into the river.";
        
        public float RiverDrainFadeRadius { get; set; } = 40;
        [JsonPropertyName("RiverDrainFadeRadius_Description")]
        public string RiverDrainFadeRadiusDescription { get; } = "How big the fade circle is at river drain connections.<br>Uses a gradient circle to fade out the stream mouth into the river.>";
        
        /// <summary>
        /// A river narrower than 10 blocks at the connection point is passed over as a drain for
        /// streams.
        /// </summary>
        public float MinRiverWidthForStreamDrain { get; set; } = 10;
        [JsonPropertyName("MinRiverWidthForStreamDrain_Description")]
        public string MinRiverWidthForStreamDrainDescription { get; } = "Minimum river channel width in blocks at the connection point for a stream to drain into the river.<br>This makes sure big+wide streams dont flow into thin river sources.";
    }
}
