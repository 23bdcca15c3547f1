/*
 * Holds the tuning values for the waterflow stage, which lays out flow paths that streams and
 * groundwater later use. The values cover how drain chunks are found near water, how many drains
 * must lie nearby before a stream may start (with a lower count at the massive scale), how far and
 * how strongly slope vectors are bent towards drains, how many flow iterations run per chunk, and
 * below which slope strength a chunk counts as flat. The iteration count changes flow values,
 * which is why GroundwaterConfig.FlowThreshold has to be adjusted along with it.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// Mod Config settings for the Watersheds Mod.
    /// </summary>
    public class FlowSimulationConfig
    {
        #region Description
        /// <summary>
        /// As in the other config classes, only this string and the "_Description" strings carry
        /// JSON names; each setting is saved under its own property name, and the getter-only
        /// descriptions cannot be set.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for the waterflow part of the watershed model.<br>Gets the waterflow paths ready for potential streams and groundwater.";
        #endregion

        #region Configuration Properties

        /// <summary>
        /// Distance in chunks that a chunk will check for drain points.
        /// </summary>
        public int PressureTowardsDrainRadiusInChunks { get; set; } = 2;

        /// <summary>
        /// Pressure Towards Drains Radius In Chunks config description string.
        /// </summary>
        [JsonPropertyName("PressureTowardsDrainRadiusInChunks_Description")]
        public string PressureTowardsDrainRadiusInChunksDescription { get; } = "Distance (in chunks) that a chunk will check for nearby drain points.<br>" +
            "Affects how far terrain slope vectors search for nearby drain/water chunks to shift their slope vector angle towards.<br>" +
            "Higher values create a stronger pull towards drains for the flow pathing.<br>" +
            "This enables more streams to generate but lowers the impact of terrain slopes, lowering the quality of flow (and therefore stream) pathing near the water.<br>";

        /// <summary>
        /// Maximum vector angle in degrees that drain points can shift terrain slope vectors by.
        /// </summary>
        public double PeakAnglePressureTowardsDrain { get; set; } = 180;

        /// <summary>
        /// Peak Angle Pressure Towards Drain config description string.
        /// </summary>
        [JsonPropertyName("PeakAnglePressureTowardsDrain_Description")]
        public string PeakAnglePressureTowardsDrainDescription { get; } = "Maximum vector angle degrees that drain points can shift terrain slope vectors by.";

        /// <summary>
        /// Sensitivity of drain chunk detection (different average heightmaps than sea level).
        /// </summary>
        public int DrainChunkDetectionSensitivity { get; set; } = 2;

        /// <summary>
        /// Chunk gen DrainChunkDetectionSensitivity description string.
        /// </summary>
        [JsonPropertyName("DrainChunkDetectionSensitivity_Description")]
        public string DrainChunkDetectionSensitivityDescription { get; } = "How many blocks a chunk's average sample height can be below sea level (or above if negative) to consider the chunk a possible drain for a stream.<br>" +
            "Higher values mean less drain chunks, so streams only start in deeper water, but streams will start further into a basin which can look terrible.<br>" +
            "Lower or negative values mean more drain chunks, so streams will start closer to shore, but rivers could also drain to shallows or even into flat ground, which also looks terrible.<br>" +
            "If you adjust this, make sure you also adjust the stream mouth fade configs to match.";


        /// <summary>
        /// The radius of chunks around a drain chunk that are checked to determine if it is part of a larger drain area, used to prevent streams draining to tiny isolated lakes or marshy areas.
        /// </summary>
        public int DrainAreaRadius { get; set; } = 5;

        /// <summary>
        /// Chunk gen DrainAreaRadius description string.
        /// </summary>
        [JsonPropertyName("DrainAreaRadius_Description")]
        public string DrainAreaRadiusDescription { get; } = "For a drainchunk on a lake/ocean's bank/coast to create a stream pathing out of it (and draining into it), it needs a minimum amount of chunks around it to be drains as well.<br>" +
            "The DrainAreaRadius is the radius of chunks around that drainchunk that are checked for this minimum amount.<br>" +
            "Adjust this alongside NumberOfDrainChunksWithinDrainAreaForStream.<br>" +
            "Increase if you don't want streams draining to small lakes, decrease it if you want streams with smaller lakes.";


        /// <summary>
        /// The minimum number of drain chunks required within the drain area radius for a stream to form from a drain chunk.
        /// Should be the area of circle with DrainAreaRadius as its radius.
        /// </summary>
        public int NumberOfDrainChunksWithinDrainAreaForStream { get; set; } = 20;

        /// <summary>
        /// NumberOfDrainChunksWithinDrainAreaForStream config description string.
        /// </summary>
        [JsonPropertyName("NumberOfDrainChunksWithinDrainAreaForStream_Description")]
        public string NumberOfDrainChunksWithinDrainAreaForStreamDescription { get; } = "For a drainchunk on a lake/ocean's bank/coast to create a stream pathing out of it (and draining into it), it needs a minimum amount of chunks around it to be drains as well.<br>" +
            "The NumberOfDrainChunksWithinDrainAreaForStream is the number of drainchunks needed to be within a radius of a stream's drainchunk for it to be considered for a potential stream.<br>" +
            "Adjust this alongside DrainAreaRadius.<br>" +
            "If this is too low you could get unnatural streams draining to spotty/marshy/shallow areas or tiny lakes.";

        /// <summary>
        /// For massive scale streammaps, the required drain chunks for another drain to be considered part of a drain aree.
        /// </summary>
        public int MassiveNumberOfDrainChunksWithinDrainAreaForStream { get; set; } = 4;

        /// <summary>
        /// Number of drain chunks within drain area for stream config massive description string.
        /// </summary>
        [JsonPropertyName("MassiveNumberOfDrainChunksWithinDrainAreaForStream_Description")]
        public string MassiveNumberOfDrainChunksWithinDrainAreaForStreamDescription { get; } = "NumberOfDrainChunksWithinDrainAreaForStream except for massive-scale streams (128x128 size chunks).";

        /// <summary>
        /// Number of water flow simulation iterations per chunk.
        /// </summary>
        public int FlowStageIterationsPerChunk { get; set; } = 4;

        /// <summary>
        /// Flow Stage Iterations Per Chunk config description string.
        /// </summary>
        [JsonPropertyName("FlowStageIterationsPerChunk_Description")]
        public string FlowStageIterationsPerChunkDescription { get; } = "Controls how many iterations the water flow simulation performs per chunk.<br>" +
            "Higher values create water flow where rainfall on slopes travel further in the watershed model, but it exponentially increases generation time.<br>" +
            "Basically determines how far away you want flow to go.<br>" +
            "If you change this and you use groundwater, you'll have to adjust up the minimum flow needed for groundwater (check the actual flow values, don't do it blind).";

        /// <summary>
        /// Minimum slope magnitude threshold for inflow to consider slope vector direction.
        /// </summary>
        public float MinimumSlopeMagnitudeForDirectionalInflow { get; set; } = 1.75f;

        /// <summary>
        /// Minimum Slope Magnitude For Directional Inflow config description string.
        /// </summary>
        [JsonPropertyName("MinimumSlopeMagnitudeForDirectionalInflow_Description")]
        public string MinimumSlopeMagnitudeForDirectionalInflowDescription { get; } = "Minimum slope magnitude threshold for inflow to consider the slope vector's direction.<br>" +
            "Chunk slope vectors under this value are treated as flat and streams pathing through it can move to any adjacent direction.<br>" +
            "Too low means that less streams form on flat areas, too high means that streams ignore terrain and more often path over terrain that slopes the wrong way.";

        #endregion
    }
}
