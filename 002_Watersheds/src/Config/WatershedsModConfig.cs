/*
 * Builds the mod's whole configuration from separate JSON files under a Watersheds config folder,
 * one per category, with the per-stream-type dimension and water files kept in Straight,
 * Meandering and Braided subfolders. Load reads each file through LoadOrCreateConfig, which falls
 * back to a default object when the load yields null and then writes the result back, so every
 * file exists on disk after a call. After loading, the two landform lists are deduplicated and
 * their files rewritten only if duplicates were dropped. A readme object is written last. The
 * result is a plain object graph; nothing here keeps or shares it.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace Watersheds.Config
{
    /// <summary>
    /// Aggregated configuration for the Watersheds mod, organized by category.
    /// </summary>
    public class WatershedsModConfig
    {
        /// <summary>
        /// The property initializers give a usable default graph when the class is constructed
        /// directly; Load replaces every one of them with a loaded or freshly created value.
        /// </summary>
        public TerrainAnalysisConfig TerrainAnalysis { get; set; } = new TerrainAnalysisConfig();
        public FlowSimulationConfig FlowSimulation { get; set; } = new FlowSimulationConfig();
        public StreamGenerationConfig StreamGeneration { get; set; } = new StreamGenerationConfig();
        public StreamPathingConfig StreamPathing { get; set; } = new StreamPathingConfig();
        public StreamNoiseAndCarvingConfig StreamNoiseAndCarving { get; set; } = new StreamNoiseAndCarvingConfig();
        public MeanderingConfig Meandering { get; set; } = new MeanderingConfig();
        public BraidedConfig Braided { get; set; } = new BraidedConfig();
        /// <summary>
        /// Each stream type gets its own dimension defaults from StreamTypeSpecificDefaults keyed
        /// by StreamType, so straight, meandering and braided streams do not start from one shared
        /// width and depth; Water keeps StreamTypeConfig's own default here.
        /// </summary>
        public StreamTypeConfig StraightStream { get; set; } = new StreamTypeConfig() { Dimensions = StreamTypeSpecificDefaults.Dimensions(StreamType.Straight) };
        public StreamTypeConfig MeanderingStream { get; set; } = new StreamTypeConfig() { Dimensions = StreamTypeSpecificDefaults.Dimensions(StreamType.Meandering) };
        public StreamTypeConfig BraidedStream { get; set; } = new StreamTypeConfig() { Dimensions = StreamTypeSpecificDefaults.Dimensions(StreamType.Braided) };
        public ExtraFeaturesConfig StreamBedBlockFeatures { get; set; } = new ExtraFeaturesConfig();
        public StreamBankDecorationConfig StreamBankDecoration { get; set; } = new StreamBankDecorationConfig();
        public StreamBedDecorationConfig StreambedDecoration { get; set; } = new StreamBedDecorationConfig();
        public StreamSoundConfig StreamSound { get; set; } = new StreamSoundConfig();
        public RiversCompatibilityConfig RiversCompatibility { get; set; } = new RiversCompatibilityConfig();
        public RidgeGullyErosionFilterConfig RidgeGullyErosionFilter { get; set; } = new RidgeGullyErosionFilterConfig();
        public ErodableLandformsConfig ErodableLandforms { get; set; } = new ErodableLandformsConfig();
        public CoastalErosionSlopeLandformBlacklistConfig CoastalErosionSlopeLandformBlacklist { get; set; } = new CoastalErosionSlopeLandformBlacklistConfig();

        /// <summary>
        /// Loads (or freshly creates) all config files and stores any missing ones so the user can
        /// see and edit them.
        /// </summary>
        public static WatershedsModConfig Load(ICoreAPI api)
        {
            // Each category reads and writes only its own file, so a missing or replaced file for
            // one category never changes the values loaded for another.
            var config = new WatershedsModConfig
            {
                TerrainAnalysis = LoadOrCreateConfig<TerrainAnalysisConfig>(api, "Watersheds/TerrainAnalysisConfig.json"),
                FlowSimulation = LoadOrCreateConfig<FlowSimulationConfig>(api, "Watersheds/FlowSimulationConfig.json"),
                StreamGeneration = LoadOrCreateConfig<StreamGenerationConfig>(api, "Watersheds/StreamGenerationConfig.json"),
                StreamPathing = LoadOrCreateConfig<StreamPathingConfig>(api, "Watersheds/StreamPathingConfig.json"),
                StreamNoiseAndCarving = LoadOrCreateConfig<StreamNoiseAndCarvingConfig>(api, "Watersheds/StreamNoiseAndCarvingConfig.json"),
                Meandering = LoadOrCreateConfig<MeanderingConfig>(api, "Watersheds/Meandering/MeanderingConfig.json"),
                Braided = LoadOrCreateConfig<BraidedConfig>(api, "Watersheds/Braided/BraidedConfig.json"),
                StraightStream = new StreamTypeConfig
                {
                    Dimensions = LoadOrCreateConfig<StreamDimensionsConfig>(api, "Watersheds/Straight/StreamDimensionsConfig.json", () => StreamTypeSpecificDefaults.Dimensions(StreamType.Straight)),
                    Water = LoadOrCreateConfig<StreamWaterConfig>(api, "Watersheds/Straight/StreamWaterConfig.json")
                },
                MeanderingStream = new StreamTypeConfig
                {
                    Dimensions = LoadOrCreateConfig<StreamDimensionsConfig>(api, "Watersheds/Meandering/StreamDimensionsConfig.json", () => StreamTypeSpecificDefaults.Dimensions(StreamType.Meandering)),
                    Water = LoadOrCreateConfig<StreamWaterConfig>(api, "Watersheds/Meandering/StreamWaterConfig.json")
                },
                BraidedStream = new StreamTypeConfig
                {
                    Dimensions = LoadOrCreateConfig<StreamDimensionsConfig>(api, "Watersheds/Braided/StreamDimensionsConfig.json", () => StreamTypeSpecificDefaults.Dimensions(StreamType.Braided)),
                    Water = LoadOrCreateConfig<StreamWaterConfig>(api, "Watersheds/Braided/StreamWaterConfig.json")
                },
                StreamBedBlockFeatures = LoadOrCreateConfig<ExtraFeaturesConfig>(api, "Watersheds/ExtraFeaturesConfig.json"),
                StreamBankDecoration = LoadOrCreateConfig<StreamBankDecorationConfig>(api, "Watersheds/StreamBankDecorationConfig.json"),
                StreambedDecoration = LoadOrCreateConfig<StreamBedDecorationConfig>(api, "Watersheds/StreambedDecorationConfig.json"),
                StreamSound = LoadOrCreateConfig<StreamSoundConfig>(api, "Watersheds/StreamSoundConfig.json"),
                RiversCompatibility = LoadOrCreateConfig<RiversCompatibilityConfig>(api, "Watersheds/RiversCompatibilityConfig.json"),
                RidgeGullyErosionFilter = LoadOrCreateConfig<RidgeGullyErosionFilterConfig>(api, "Watersheds/RidgeGullyErosionFilterConfig.json"),
                ErodableLandforms = LoadOrCreateConfig<ErodableLandformsConfig>(api, "Watersheds/ErodableLandformsConfig.json"),
                CoastalErosionSlopeLandformBlacklist = LoadOrCreateConfig<CoastalErosionSlopeLandformBlacklistConfig>(api, "Watersheds/CoastalErosionSlopeLandformBlacklistConfig.json"),
            };
            // Duplicates are removed after loading because the file may hold repeated entries;
            // Distinct keeps the first occurrence of each in order, so ["a","b","a"] becomes
            // ["a","b"], the count drops from 3 to 2, and the file is stored again.
            int eroBefore = config.ErodableLandforms.ErodableLandforms.Count;
            config.ErodableLandforms.ErodableLandforms = config.ErodableLandforms.ErodableLandforms.Distinct().ToList();
            if (config.ErodableLandforms.ErodableLandforms.Count != eroBefore)
            {
                // The rewrite is needed because LoadOrCreateConfig already stored the list with
                // its duplicates; when nothing was removed, the file stays as that earlier call
                // wrote it.
                api.StoreModConfig(config.ErodableLandforms, "Watersheds/ErodableLandformsConfig.json");
            }
            // Same deduplication for the coastal erosion slope blacklist, with its own
            // before-count so this file is rewritten only when its own list changed.
            int blBefore = config.CoastalErosionSlopeLandformBlacklist.BlacklistedLandforms.Count;
            config.CoastalErosionSlopeLandformBlacklist.BlacklistedLandforms = config.CoastalErosionSlopeLandformBlacklist.BlacklistedLandforms.Distinct().ToList();
            if (config.CoastalErosionSlopeLandformBlacklist.BlacklistedLandforms.Count != blBefore)
            {
                api.StoreModConfig(config.CoastalErosionSlopeLandformBlacklist, "Watersheds/CoastalErosionSlopeLandformBlacklistConfig.json");
            }
            // The readme is built from the class's initial values and stored on every load, so any
            // edits a user makes to README.json are overwritten.
            var readme = new ConfigReadMe();
            api.StoreModConfig(readme, "Watersheds/README.json");

            return config;
        }

        /// <summary>
        /// Overload for types with a parameterless constructor; the default is simply new T().
        /// </summary>
        private static T LoadOrCreateConfig<T>(ICoreAPI api, string filename) where T : new()
        {
            return LoadOrCreateConfig(api, filename, () => new T());
        }

        /// <summary>
        /// Loads the file through the API and substitutes defaultFactory's result only when the
        /// load yields null. It then always stores the object back under the same name, so a
        /// missing file is created and an existing one is rewritten from the loaded object.
        /// Deferring the factory lets callers supply type-specific defaults, such as the per-stream
        /// dimensions.
        /// </summary>
        private static T LoadOrCreateConfig<T>(ICoreAPI api, string filename, Func<T> defaultFactory)
        {
            T? config = api.LoadModConfig<T>(filename);
            config ??= defaultFactory();
            api.StoreModConfig(config, filename);
            return config;
        }
    }
}
