/*
 * Holds how densely terrain is sampled and the smoothness limits, per stream scale, that terrain
 * must meet to carry a stream. Each numeric value has a default that is kept when the JSON leaves
 * it out, paired with a get-only description that is written out but not read back. The roughness
 * limits rise with scale: 2, 3 and 4 blocks of RMSE for 32, 64 and 128 chunk grids.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    public class TerrainAnalysisConfig
    {
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for terrain sampling and analysis of those samples.<br>Foundation of the watershed model.";
        /// <summary>
        /// Sample count per chunk with a default of 7; sampling cost rises as this grows.
        /// </summary>
        public int TerrainSamplesPerChunk { get; set; } = 7;
        [JsonPropertyName("TerrainSamplesPerChunk_Description")]
        public string TerrainSamplesPerChunkDescription { get; } = "Number of sample points used to analyze terrain slope in each chunk. Higher values give more accurate terrain analysis but impact performance. Second most important config for performance after the max stream length. ";

        /// <summary>
        /// A chunk whose terrain deviates from its fitted plane by an RMSE of 2.5 blocks fails this
        /// 2.0 limit for small streams but passes the 3.0 large-scale limit.
        /// </summary>
        public float SmallChunkRoughnessThreshold { get; set; } = 2.0f;
        [JsonPropertyName("SmallChunkRoughnessThreshold_Description")]
        public string SmallChunkRoughnessThresholdDescription { get; } = "RMSE in blocks (Root Mean Squared Error) for small-scale streams (32x32 chunks).<br>" +
            "RMSE measures how much terrain deviates from a smooth plane.<br>" +
            "Steep but consistent slopes have low RMSE, bumpy terrain with many ups and downs have high RMSE.<br>" +
            "Increase this to allow small scale streams on bumpier terrain.";
        public float LargeChunkRoughnessThreshold { get; set; } = 3.0f;
        [JsonPropertyName("LargeChunkRoughnessThreshold_Description")]
        public string LargeChunkRoughnessThresholdDescription { get; } = "RMSE in blocks (Root Mean Squared Error) for large-scale streams (64x64 chunks).<br>" +
            "RMSE measures how much terrain deviates from a smooth plane.<br>" +
            "Steep but consistent slopes have low RMSE, bumpy terrain with many ups and downs have high RMSE.<br>" +
            "Large streams are lower resolution so they need smoother terrain than small streams.<br>" +
            "Increase this to allow large scale streams on bumpier terrain.";
        /// <summary>
        /// At 4.0 this is the loosest of the three limits, so massive streams accept the bumpiest
        /// ground.
        /// </summary>
        public float MassiveChunkRoughnessThreshold { get; set; } = 4.0f;
        [JsonPropertyName("MassiveChunkRoughnessThreshold_Description")]
        public string MassiveChunkRoughnessThresholdDescription { get; } = "Same deal just for the massive scale streams (128x128)";
    }
}
