// The game's stand-in (not the game): the few built-in blocks and the world-generation asset the world generators
// need (rock, mantle, water in its flow directions and levels, salt water, ice, soils; a small landform set), in
// their plainest form. The game's real content is far larger; only what the mods name or look up is here.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.Server;
using Vintagestory.Client.NoObf;

namespace Vintagestory.API.Common
{
    public partial class AssetManager
    {
        /// <summary>Adds an asset held in memory (the built-in game content has no folder).</summary>
        public void AddAsset(AssetLocation location, byte[] data)
        {
            assets[location] = new Asset(location, null, "game") { Data = data };
        }
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>Registers the built-in blocks and world-generation assets before any mod starts.</summary>
    public partial class BuiltInContentStandIn : ModSystem
    {
        public override double ExecuteOrder() => -1;

        public override void StartPre(ICoreAPI api)
        {
            StandInGame game = api switch
            {
                ServerCoreAPI server => ((ServerMain)server.World).Game,
                ClientCoreAPI client => ((ClientMain)client.World).Game,
                _ => null,
            };
            if (game == null || game.Blocks.Any(b => b.Code?.Path == "rock-granite")) return;

            void Add(string code, EnumBlockMaterial material, string liquidCode = null, int liquidLevel = 0, int replaceable = 0)
                => game.RegisterBlock(new Block { Code = new AssetLocation("game", code), BlockMaterial = material, LiquidCode = liquidCode, LiquidLevel = liquidLevel, Replaceable = replaceable, CollisionBoxes = liquidCode == null ? new[] { new Cuboidf(0, 0, 0, 1, 1, 1) } : Array.Empty<Cuboidf>() });

            Add("rock-granite", EnumBlockMaterial.Stone);
            Add("rock-limestone", EnumBlockMaterial.Stone);
            Add("mantle", EnumBlockMaterial.Mantle);
            Add("soil-medium-normal", EnumBlockMaterial.Soil);
            Add("gravel-granite", EnumBlockMaterial.Gravel);
            Add("sand-granite", EnumBlockMaterial.Sand);
            Add("lakeice", EnumBlockMaterial.Ice);
            Add("saltwater-still-7", EnumBlockMaterial.Liquid, "saltwater", 7, 9500);
            foreach (string liquid in new[] { "water", "rapidwater" })
            {
                foreach (string direction in new[] { "still", "n", "e", "s", "w" })
                {
                    for (int level = 1; level <= 7; level++) Add($"{liquid}-{direction}-{level}", EnumBlockMaterial.Liquid, "water", level, 9500);
                }
            }

            game.Assets.AddAsset(new AssetLocation("game", "worldgen/landforms.json"), Encoding.UTF8.GetBytes(LandformsJson));
        }

        /// <summary>Two landforms: lowland plains and rolling hills (key positions and thresholds per relative height).</summary>
        const string LandformsJson = """
        {
          "code": "landforms",
          "variants": [
            { "code": "game:landforms/plains", "weight": 2,
              "terrainYKeyPositions": [0.0, 0.40, 0.45, 0.50, 1.0], "terrainYKeyThresholds": [1.0, 1.0, 0.6, 0.0, 0.0],
              "terrainOctaves": [0, 0, 0, 0.3, 0.2, 0.1, 0.05, 0.02, 0.01], "terrainOctaveThresholds": [0, 0, 0, 0, 0, 0, 0, 0, 0] },
            { "code": "game:landforms/hills", "weight": 1,
              "terrainYKeyPositions": [0.0, 0.40, 0.50, 0.62, 1.0], "terrainYKeyThresholds": [1.0, 1.0, 0.5, 0.0, 0.0],
              "terrainOctaves": [0, 0, 0.5, 0.4, 0.3, 0.2, 0.1, 0.05, 0.02], "terrainOctaveThresholds": [0, 0, 0, 0, 0, 0, 0, 0, 0] }
          ]
        }
        """;
    }
}
