/*
 * Holds the text written to README.json on each config load: a warning about editing values and a
 * one-line description of each category file. It has no behaviour; both properties come from
 * initializers and are serialized as they stand.
 */
namespace Watersheds.Config
{
    /// <summary>
    /// Readme content listing all Watersheds config category files.
    /// </summary>
    public class ConfigReadMe
    {
        /// <summary>
        /// Free-form warning placed at the top of the stored readme; changing this string changes
        /// the file on the next load.
        /// </summary>
        public string ReadMe { get; set; } = "Many of these config values are very volatile, keep in mind you could cause errors, ruin performance, or ruin some edge cases of streams you miss while testing. Don't change things you don't understand and therefore can't test, unless you want to risk playing on a world with hidden issues that could come up halfway through your playthrough.";

        /// <summary>
        /// Each entry is a file name followed by a description. StreamDimensionsConfig.json and
        /// StreamWaterConfig.json are listed once, even though Load writes a copy of each in every
        /// stream-type subfolder.
        /// </summary>
        public string[] ConfigFiles { get; set; } = new string[]
        {
            "TerrainAnalysisConfig.json - Terrain sampling and analysis settings",
            "FlowSimulationConfig.json - Water flow simulation parameters",
            "StreamGenerationConfig.json - Stream generation settings",
            "StreamPathingConfig.json - Stream pathing algorithm settings",
            "StreamNoiseAndCarvingConfig.json - Stream terrain noise and carving settings",
            "MeanderingConfig.json - The settings for the meandering on the streammap's streams",
            "BraidedConfig.json - Independent meandering settings for braided streams",
            "StreamDimensionsConfig.json - Stream width and depth dimensions",
            "StreamWaterConfig.json - Stream water placement, flow push, and upstream sampling",
            "ExtraFeaturesConfig.json - Coastal Erosion slope, groundwater, and fish spawning",
            "StreamBankDecorationConfig.json - Streambank vegetation and debris",
            "StreambedDecorationConfig.json - Streambed decorations and aquatic plants",
            "StreamSoundConfig.json - Stream sound volume and distance settings",
            "RiversCompatibilityConfig.json - Settings for compatability with the Rivers mod",
            "RidgeGullyErosionFilterConfig.json - Ridge Gully Erosion Filter settings"
        };
    }
}
