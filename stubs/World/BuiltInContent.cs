// The game's stand-in (not the game): the few built-in blocks and the world-generation asset the world generators
// need (rock, mantle, water in its flow directions and levels, salt water, ice, soils; a small landform set; a door,
// a trapdoor and a torch), in
// their plainest form (the landforms are stubs/assets/game/worldgen/landforms.json). The game's real content is far
// larger; only what the mods name or look up is here.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Reads a block type: code, class, entityClass, entityBehaviors (names), blockmaterial, textures (their base
    /// paths) and variantgroups, one block per combination of variant states (code-state1-state2...).
    /// </summary>
    public static partial class BlockTypeLoader
    {
        public static List<Block> Load(IAsset asset, ClassRegistry registry)
        {
            var json = Newtonsoft.Json.Linq.JObject.Parse(asset.ToText());
            string code = (string)json["code"];
            var codes = new List<(string code, Dictionary<string, string> variant)> { (code, new Dictionary<string, string>()) };
            foreach (var group in json["variantgroups"] ?? new Newtonsoft.Json.Linq.JArray())
            {
                string groupCode = (string)group["code"];
                codes = codes.SelectMany(c => group["states"].Select(state => (c.code + "-" + (string)state, new Dictionary<string, string>(c.variant) { [groupCode] = (string)state }))).ToList();
            }

            Type type = json["class"] != null && registry.BlockClasses.TryGetValue((string)json["class"], out var registered) ? registered : typeof(Block);
            var material = Enum.TryParse<EnumBlockMaterial>((string)json["blockmaterial"] ?? "Stone", true, out var m) ? m : EnumBlockMaterial.Stone;
            var behaviors = (json["entityBehaviors"] ?? new Newtonsoft.Json.Linq.JArray())
                .Select(b => new BlockEntityBehaviorType { Name = (string)b["name"], properties = new API.Datastructures.JsonObject(b["properties"]) }).ToArray();

            return codes.Select(c =>
            {
                var block = (Block)Activator.CreateInstance(type);
                block.Code = new AssetLocation(asset.Location.Domain, c.code);
                block.Variant = c.variant;
                block.EntityClass = (string)json["entityClass"];
                block.BlockEntityBehaviors = behaviors;
                block.BlockMaterial = material;
                block.Textures = ((Newtonsoft.Json.Linq.JObject)json["textures"])?.Properties()
                    .ToDictionary(t => t.Name, t => new AssetLocation((string)t.Value["base"])) ?? new Dictionary<string, AssetLocation>();
                return block;
            }).ToList();
        }
    }

    /// <summary>Registers the built-in blocks and items before any mod starts, and loads the mods' block types.</summary>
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
                => game.RegisterBlock(new Block { Code = new AssetLocation("game", code), BlockMaterial = material, LiquidCode = liquidCode, LiquidLevel = liquidLevel, Replaceable = replaceable, LightAbsorption = liquidCode == null ? 99 : 0, CollisionBoxes = liquidCode == null ? new[] { new Cuboidf(0, 0, 0, 1, 1, 1) } : Array.Empty<Cuboidf>() });

            Add("rock-granite", EnumBlockMaterial.Stone);
            Add("rock-limestone", EnumBlockMaterial.Stone);
            Add("mantle", EnumBlockMaterial.Mantle);
            Add("soil-medium-normal", EnumBlockMaterial.Soil);
            Add("gravel-granite", EnumBlockMaterial.Gravel);
            Add("sand-granite", EnumBlockMaterial.Sand);
            Add("lakeice", EnumBlockMaterial.Ice);
            Add("saltwater-still-7", EnumBlockMaterial.Liquid, "saltwater", 7, 9500);
            // What the stream bank and bed decoration look up by code: tall plants, driftwood, rotten logs, loose stones,
            // flints and boulders, aquatic plants.
            foreach (string plant in new[] { "coopersreed", "papyrus", "tule", "brownsedge" }) Add($"tallplant-{plant}-land-normal-free", EnumBlockMaterial.Plant);
            for (int i = 1; i <= 4; i++) Add("flotsam-driftwood-" + i, EnumBlockMaterial.Wood);
            foreach (string part in new[] { "east", "mid", "west" }) Add("rottenlog-" + part, EnumBlockMaterial.Wood);
            foreach (string loose in new[] { "loosestones", "looseflints", "looseboulders" })
            {
                foreach (string rock in new[] { "granite", "limestone" }) Add($"{loose}-{rock}-free", EnumBlockMaterial.Stone);
            }
            foreach (string aquatic in new[] { "hornwort", "milfoilnorthern", "milfoilspiked", "muskgrass", "watercrowfoot" })
            {
                foreach (string part in new[] { "section", "top" }) Add($"aquatic-{aquatic}-{part}", EnumBlockMaterial.Plant);
            }
            Add("aquaticplant-milfoilfeather", EnumBlockMaterial.Plant);
            // What the vegetation pass grows: an oak, bamboo, a fern tree, tall grass and seaweed.
            Add("log-oak", EnumBlockMaterial.Wood);
            Add("leaves-oak", EnumBlockMaterial.Leaves);
            Add("tallgrass", EnumBlockMaterial.Plant);
            Add("seaweed", EnumBlockMaterial.Plant);
            game.RegisterBlock(new BlockBamboo { Code = new AssetLocation("game", "bamboo"), BlockMaterial = EnumBlockMaterial.Plant });
            game.RegisterBlock(new BlockFernTree { Code = new AssetLocation("game", "ferntree"), BlockMaterial = EnumBlockMaterial.Plant });
            foreach (string liquid in new[] { "water", "rapidwater" })
            {
                foreach (string direction in new[] { "still", "n", "e", "s", "w" })
                {
                    for (int level = 1; level <= 7; level++) Add($"{liquid}-{direction}-{level}", EnumBlockMaterial.Liquid, "water", level, 9500);
                }
            }


            game.RegisterBlock(new BlockLiquidContainerBase { Code = new AssetLocation("game", "woodbucket"), BlockMaterial = EnumBlockMaterial.Wood, CapacityLitres = 10 });
            foreach (string code in new[] { "waterportion", "saltwaterportion" }) game.RegisterItem(new Item { Code = new AssetLocation("game", code) });
            game.RegisterItem(new ItemRope { Code = new AssetLocation("game", "rope") });
            game.RegisterBlock(new Block { Code = new AssetLocation("game", "supportrope-one-new"), BlockMaterial = EnumBlockMaterial.Cloth });
            game.ClassRegistry.BlockEntityClasses["Generic"] = typeof(BlockEntityGeneric);
            game.ClassRegistry.BlockEntityBehaviorClasses["MPWaterWheel"] = typeof(Mechanics.BEBehaviorMPWaterWheel);
            foreach (var facing in BlockFacing.HORIZONTALS)
            {
                game.RegisterBlock(new Block
                {
                    Code = new AssetLocation("game", "waterwheel-" + facing.Code), BlockMaterial = EnumBlockMaterial.Wood, EntityClass = "Generic",
                    BlockEntityBehaviors = new[] { new BlockEntityBehaviorType { Name = "MPWaterWheel" } },
                });
            }
            // A door and a trapdoor (used, they open or close), and a torch that gives off light.
            game.ClassRegistry.BlockEntityBehaviorClasses["Door"] = typeof(BEBehaviorDoor);
            game.ClassRegistry.BlockEntityBehaviorClasses["TrapDoor"] = typeof(BEBehaviorTrapDoor);
            var door = new BlockBaseDoor { Code = new AssetLocation("game", "door"), BlockMaterial = EnumBlockMaterial.Wood, EntityClass = "Generic", DrawType = EnumDrawType.JSON, LightAbsorption = 99,
                BlockEntityBehaviors = new[] { new BlockEntityBehaviorType { Name = "Door" } }, CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 1, 0.125f) } };
            door.BlockBehaviors = new BlockBehavior[] { new BlockBehaviorDoor(door) };
            game.RegisterBlock(door);
            var trapdoor = new BlockBaseDoor { Code = new AssetLocation("game", "trapdoor"), BlockMaterial = EnumBlockMaterial.Wood, EntityClass = "Generic", DrawType = EnumDrawType.JSON, LightAbsorption = 99,
                BlockEntityBehaviors = new[] { new BlockEntityBehaviorType { Name = "TrapDoor" } }, CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 0.1875f, 1) } };
            trapdoor.BlockBehaviors = new BlockBehavior[] { new BlockBehaviorTrapDoor(trapdoor) };
            game.RegisterBlock(trapdoor);
            game.RegisterBlock(new Block { Code = new AssetLocation("game", "torch"), BlockMaterial = EnumBlockMaterial.Wood, DrawType = EnumDrawType.JSON, LightHsv = new byte[] { 4, 2, 14 }, CollisionBoxes = new[] { new Cuboidf(0.4375f, 0, 0.4375f, 0.5625f, 0.625f, 0.5625f) } });
            // Each built-in block names its texture (a blank tile of the block atlas: the stand-in ships no art).
            foreach (var block in game.Blocks.Where(b => b is { BlockId: > 0, Textures.Count: 0 })) block.Textures["all"] = new AssetLocation("game", "block/" + block.Code.Path);
            loadedBlockTypes = false;
            this.game = game;
        }

        StandInGame game;
        bool loadedBlockTypes;

        /// <summary>Once the mods have registered their block classes: every mod's blocktypes/*.json become blocks.</summary>
        public override void AssetsLoaded(ICoreAPI api)
        {
            if (game == null || loadedBlockTypes || api.Side != EnumAppSide.Server) return;
            loadedBlockTypes = true;
            foreach (IAsset asset in game.Assets.GetMany("blocktypes/"))
            {
                foreach (Block block in BlockTypeLoader.Load(asset, game.ClassRegistry)) game.RegisterBlock(block);
            }
        }

    }
}
