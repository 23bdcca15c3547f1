/*
 * Holds settings for plants and debris placed along stream banks. It starts with global switches
 * and limits, then gives one entry per plant or debris kind, each with its spawn weight, patch
 * size and spread, and the temperature and rainfall window it needs. Unlike the other settings
 * groups it has no description strings, so each property is stored under its own C# name. Two
 * small classes define the per-kind shape, and each named kind is built from one of them with its
 * own values.
 */
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    public class StreamBankDecorationConfig
    {
        [JsonPropertyName("Description")]
        public string Description { get; } = "Streambank vegetation and debris.";

        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Decoration is limited to at most 7 blocks above the water surface.
        /// </summary>
        public int MaxHeightAboveWater { get; set; } = 7;
        public bool ForestMapBoostEnabled { get; set; } = true;
        public float ForestMapBoostMultiplier { get; set; } = 0.55f;
        
        /// <summary>
        /// This is the base shape for plant kinds. Temperature, rainfall and underwater depth have
        /// no initializers and start at 0, so an instance that sets none of them has a window of 0
        /// to 0. Every named plant below sets all of them.
        /// </summary>
        public class PlantTypeConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; } = 0.1f;
            public int PatchSpreadRadius { get; set; } = 6;
            public int MinPatchSize { get; set; } = 3;
            public int MaxPatchSize { get; set; } = 8;
            public float MinTemperature { get; set; }
            public float MaxTemperature { get; set; }
            public float MinRainfall { get; set; }
            public float MaxRainfall { get; set; }
            public int MaxUnderwaterDepth { get; set; }
        }
        
        /// <summary>
        /// Unlike plant kinds, debris kinds get a default climate window of 0 to 35 for temperature
        /// and 0.25 to 1 for rainfall, and they have no underwater depth setting.
        /// </summary>
        public class DebrisTypeConfig
        {
            public bool Enabled { get; set; } = true;
            public float SpawnWeight { get; set; } = 0.1f;
            public int MinPatchSize { get; set; } = 2;
            public int MaxPatchSize { get; set; } = 5;
            public int PatchSpreadRadius { get; set; } = 8;
            public float MinTemperature { get; set; }
            public float MaxTemperature { get; set; } = 35;
            public float MinRainfall { get; set; } = 0.25f;
            public float MaxRainfall { get; set; } = 1f;
        }
        
        /// <summary>
        /// Cattails and papyrus meet at a temperature of 25: cattails cover -10 to 25 and papyrus
        /// 25 to 40, so together they span -10 to 40.
        /// </summary>
        public PlantTypeConfig CattailsConfig { get; set; } = new()
        {
            Enabled = true,
            MinTemperature = -10,
            MaxTemperature = 25,
            MinRainfall = 0.3f,
            MaxRainfall = 1f,
            SpawnWeight = 0.0015f,
            MinPatchSize = 6,
            MaxPatchSize = 16,
            PatchSpreadRadius = 9,
            MaxUnderwaterDepth = 1
        };
        
        public PlantTypeConfig PapyrusConfig { get; set; } = new()
        {
            Enabled = true,
            MinTemperature = 25,
            MaxTemperature = 40,
            MinRainfall = 0.4f,
            MaxRainfall = 1f,
            SpawnWeight = 0.0015f,
            MinPatchSize = 6,
            MaxPatchSize = 16,
            PatchSpreadRadius = 9,
            MaxUnderwaterDepth = 1
        };
        
        /// <summary>
        /// Tule's spawn weight of 0.0045 is three times that of cattails or papyrus, the highest
        /// weight among the plants.
        /// </summary>
        public PlantTypeConfig TuleConfig { get; set; } = new()
        {
            Enabled = true,
            MinTemperature = 0,
            MaxTemperature = 35,
            MinRainfall = 0.25f,
            MaxRainfall = 1f,
            SpawnWeight = 0.0045f,
            MinPatchSize = 6,
            MaxPatchSize = 16,
            PatchSpreadRadius = 9,
            MaxUnderwaterDepth = 1
        };
        
        /// <summary>
        /// Brown sedge is the only plant with MaxUnderwaterDepth 0, against 1 for the others. It
        /// also spreads its patches over the widest radius, 16.
        /// </summary>
        public PlantTypeConfig BrownSedgeConfig { get; set; } = new()
        {
            Enabled = true,
            MinTemperature = -15,
            MaxTemperature = 35,
            MinRainfall = 0.2f,
            MaxRainfall = 1f,
            SpawnWeight = 0.0035f,
            MinPatchSize = 4,
            MaxPatchSize = 10,
            PatchSpreadRadius = 16,
            MaxUnderwaterDepth = 0
        };
        
        /// <summary>
        /// Driftwood's weight of 0.0009 is a little over twice the rotten log's 0.0004, but its
        /// patches hold only 1 to 2 pieces against 2 to 4 logs.
        /// </summary>
        public DebrisTypeConfig DriftwoodConfig { get; set; } = new()
        {
            Enabled = true,
            SpawnWeight = 0.0009f,
            MinPatchSize = 1,
            MaxPatchSize = 2,
            PatchSpreadRadius = 6,
            MinTemperature = -10,
            MaxTemperature = 40,
            MinRainfall = 0.25f,
            MaxRainfall = 1f
        };

        /// <summary>
        /// Rotten logs cluster tightly, with a spread radius of 3 against 6 for driftwood.
        /// </summary>
        public DebrisTypeConfig RottenLogConfig { get; set; } = new()
        {
            Enabled = true,
            SpawnWeight = 0.0004f,
            MinPatchSize = 2,
            MaxPatchSize = 4,
            PatchSpreadRadius = 3,
            MinTemperature = -10,
            MaxTemperature = 40,
            MinRainfall = 0.25f,
            MaxRainfall = 1f
        };
    }
}
