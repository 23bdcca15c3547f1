/*
 * Holds the stream-bed decoration settings as a tree of plain objects for System.Text.Json: a
 * master switch and a height limit, one clay-patch block, one boulder block, one stone block, and
 * six water-plant blocks that share the AquaticPlantConfig shape. Each rock and plant kind is its
 * own property, so each is saved under its own key and can be tuned on its own. The class only
 * holds values. It runs no logic and does not check that any Min/Max pair is in order.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    /// <summary>
    /// Settings for blocks in the stream bed and aquatic plants on the stream bed
    /// </summary>
    public class StreamBedDecorationConfig
    {
        /// <summary>
        /// Get-only, so System.Text.Json writes this text into the saved file but has no setter to
        /// fill on load. An edited description in the file is dropped, and this text is what a
        /// loaded config holds.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "Settings for blocks in the stream bed and aquatic plants on the stream bed.";
        public bool Enabled { get; set; } = true;
        public int MaxHeightAboveWater { get; set; } = 10;

        /// <summary>
        /// Clay defaults sit in the class itself, unlike the rock and plant classes. A clay block
        /// read from the file with fields missing therefore still gets these values for them:
        /// radius 3 to 7 and thickness 2 to 4.
        /// </summary>
        public class StreamBedClayConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; } = 0.00225f;
            public int MinRadius { get; set; } = 3;
            public int MaxRadius { get; set; } = 7;
            public int MinThickness { get; set; } = 2;
            public int MaxThickness { get; set; } = 4;
        }
        /// <summary>
        /// Only Enabled has a default here; every other field starts at zero, and the real defaults
        /// live in the BouldersConfig initializer below. With default serializer options, a boulder
        /// object read from the file replaces that whole instance, so any field left out of the
        /// file becomes zero rather than the initializer value.
        /// </summary>
        public class BoulderTypeConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; }
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            public int PatchSpreadRadius { get; set; }
            public float MinTemperature { get; set; }
            public float MaxTemperature { get; set; }
            public float MinRainfall { get; set; }
            public float MaxRainfall { get; set; }
        }

        /// <summary>
        /// Same fields as BoulderTypeConfig plus FlintConversionChance. Its 0.2 default is repeated
        /// in the StonesConfig initializer, so it holds whether the object is built here or there.
        /// </summary>
        public class StoneTypeConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; }
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            public int PatchSpreadRadius { get; set; }
            public float MinTemperature { get; set; }
            public float MaxTemperature { get; set; }
            public float MinRainfall { get; set; }
            public float MaxRainfall { get; set; }
            public float FlintConversionChance { get; set; } = 0.2f;
        }

        /// <summary>
        /// Shared shape for all six plants. As with the rock classes, only Enabled defaults here,
        /// and the numbers come from each plant's initializer, so a plant object in the file that
        /// omits a field gets zero for it.
        /// </summary>
        public class AquaticPlantConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; }
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            public int PatchSpreadRadius { get; set; }

            // Environmental Constraints
            public float MinTemperature { get; set; }
            public float MaxTemperature { get; set; }
            public float MinRainfall { get; set; }
            public float MaxRainfall { get; set; }

            // Water depth of plant spawning, bottom of the plant must be >= MinWaterDepth and <= MaxWaterDepth.
            public int MinWaterDepth { get; set; }
            public int MaxWaterDepth { get; set; }

            // The height of how plants will converge on. Can be set higher or lower or even negative,
            // but it won't spawn the plants if they'll just be growing upside down.
            // Variation is how much over and under it can be randomly, so height of ~2 and variation of ~2 would be a random grow height from 0-4.
            public float AverageHeight { get; set; }
            public float HeightVariation { get; set; }
        }

        public StreamBedClayConfig StreamBedClay { get; set; } = new StreamBedClayConfig();

        /// <summary>
        /// Boulders accept temperatures from -80 to 80 and rainfall from 0.1 to 1, and stones below
        /// use the same climate window. The two differ in weight and spread instead: the stone
        /// weight of 0.072 is eight times the boulder weight of 0.009, while boulder patches spread
        /// over radius 6 against 3 for stones.
        /// </summary>
        public BoulderTypeConfig BouldersConfig { get; set; } = new BoulderTypeConfig
        {
            Enabled = true,
            SpawnWeight = 0.009f,
            MinPatchSize = 1,
            MaxPatchSize = 3,
            PatchSpreadRadius = 6,
            MinTemperature = -80f,
            MaxTemperature = 80f,
            MinRainfall = 0.1f,
            MaxRainfall = 1f
        };

        public StoneTypeConfig StonesConfig { get; set; } = new StoneTypeConfig
        {
            Enabled = true,
            SpawnWeight = 0.072f,
            MinPatchSize = 1,
            MaxPatchSize = 3,
            PatchSpreadRadius = 3,
            MinTemperature = -80f,
            MaxTemperature = 80f,
            MinRainfall = 0.1f,
            MaxRainfall = 1f,
            FlintConversionChance = 0.2f
        };

        /// <summary>
        /// Hornwort and Muskgrass carry identical defaults (depth 2 to 8), as do Northern and
        /// Spiked Milfoil (depth 1 to 6). Each still gets its own object, so changing one in the
        /// file leaves its twin alone.
        /// </summary>
        public AquaticPlantConfig HornwortConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.00275f,
            MinPatchSize = 5,
            MaxPatchSize = 10,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0f,
            MaxRainfall = 1f,
            MinWaterDepth = 2,
            MaxWaterDepth = 8,
            AverageHeight = 2f,
            HeightVariation = 2f
        };

        public AquaticPlantConfig NorthernMilfoilConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.00275f,
            MinPatchSize = 5,
            MaxPatchSize = 10,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0f,
            MaxRainfall = 1f,
            MinWaterDepth = 1,
            MaxWaterDepth = 6,
            AverageHeight = 2f,
            HeightVariation = 2f
        };

        public AquaticPlantConfig SpikedMilfoilConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.00275f,
            MinPatchSize = 5,
            MaxPatchSize = 10,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0f,
            MaxRainfall = 1f,
            MinWaterDepth = 1,
            MaxWaterDepth = 6,
            AverageHeight = 2f,
            HeightVariation = 2f
        };

        public AquaticPlantConfig MuskgrassConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.00275f,
            MinPatchSize = 5,
            MaxPatchSize = 10,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0f,
            MaxRainfall = 1f,
            MinWaterDepth = 2,
            MaxWaterDepth = 8,
            AverageHeight = 2f,
            HeightVariation = 2f
        };

        /// <summary>
        /// Feather Milfoil asks for rainfall of at least 0.3 and depth 3 to 7. With average height
        /// 3 and variation 1, its heights fall between 2 and 4, a narrower band than the 2±2 plants
        /// above. Its weight of 0.00375 is the highest of the six plants.
        /// </summary>
        public AquaticPlantConfig FeatherMilfoilConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.00375f,
            MinPatchSize = 4,
            MaxPatchSize = 8,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0.3f,
            MaxRainfall = 1f,
            MinWaterDepth = 3,
            MaxWaterDepth = 7,
            AverageHeight = 3f,
            HeightVariation = 1f
        };

        /// <summary>
        /// Water Crowfoot needs the wettest climate of the plants, rainfall of 0.5 or more. With
        /// height 3 and variation 2, its heights range from 1 to 5.
        /// </summary>
        public AquaticPlantConfig WaterCrowfootConfig { get; set; } = new AquaticPlantConfig
        {
            Enabled = true,
            SpawnWeight = 0.0035f,
            MinPatchSize = 5,
            MaxPatchSize = 10,
            PatchSpreadRadius = 8,
            MinTemperature = -10f,
            MaxTemperature = 40f,
            MinRainfall = 0.5f,
            MaxRainfall = 1f,
            MinWaterDepth = 2,
            MaxWaterDepth = 6,
            AverageHeight = 3f,
            HeightVariation = 2f
        };
    }
}
