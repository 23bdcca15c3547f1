// The game's stand-in (not the game): the built-in content classes the mods use, reflect on or patch (liquid
// containers, ropes, story structures, bamboo and fern trees, water wheels), and the client mesh types the well
// pulley builds. Nothing is drawn: meshes are vertex lists the code can move and copy.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

namespace Vintagestory.API.Client
{
    public partial class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public partial interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    public partial interface ITextureAtlasAPI : ITexPositionSource { }

    public partial class CustomMeshDataPartInt
    {
        public int[] Values;
        public int Count;
        public CustomMeshDataPartInt(int size) { Values = new int[size]; }
    }

    public partial class CustomMeshDataPartFloat
    {
        public float[] Values;
        public int Count;
        public CustomMeshDataPartFloat(int size) { Values = new float[size]; }
    }

    /// <summary>Vertices (xyz triples) with one flag per vertex.</summary>
    public partial class MeshData
    {
        public float[] xyz = Array.Empty<float>();
        public int[] Flags = Array.Empty<int>();
        public int VerticesCount;
        public CustomMeshDataPartInt CustomInts;
        public CustomMeshDataPartFloat CustomFloats;
        public int FlagsCount => VerticesCount;

        public MeshData() { }
        public MeshData(int capacityVertices) { xyz = new float[capacityVertices * 3]; Flags = new int[capacityVertices]; }

        public void AddVertex(float x, float y, float z)
        {
            if ((VerticesCount + 1) * 3 > xyz.Length) { Array.Resize(ref xyz, Math.Max(12, xyz.Length * 2)); Array.Resize(ref Flags, xyz.Length / 3); }
            xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
            VerticesCount++;
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
        }

        public MeshData Clone() => new()
        {
            xyz = (float[])xyz.Clone(),
            Flags = (int[])Flags.Clone(),
            VerticesCount = VerticesCount,
            CustomInts = CustomInts,
            CustomFloats = CustomFloats,
        };

        public void AddMeshData(MeshData other)
        {
            for (int i = 0; i < other.VerticesCount; i++) AddVertex(other.xyz[i * 3], other.xyz[i * 3 + 1], other.xyz[i * 3 + 2]);
        }
    }

    public partial interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public partial interface ITesselatorAPI
    {
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null);
    }

    public partial interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
    }

    public partial interface ICoreClientAPI
    {
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>A model: its elements are boxes given by from/to corners.</summary>
    public partial class Shape
    {
        public ShapeElement[] Elements = Array.Empty<ShapeElement>();

        /// <summary>Loads shapes/….json from the assets; null when it is not there.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var loc = shapePath.Path.EndsWith(".json") ? shapePath : shapePath.Clone().WithPathAppendixOnce(".json");
            if (!loc.Path.StartsWith("shapes/")) loc = loc.Clone().WithPathPrefixOnce("shapes/");
            return api.Assets.TryGet(loc)?.ToObject<Shape>();
        }
    }

    public partial class ShapeElement
    {
        public string Name;
        public double[] From, To;
    }
}

namespace Vintagestory.GameContent
{
    public delegate ItemStack OnStackToCool(ItemSlot slot);

    public partial interface ITemperatureSensitive
    {
        bool IsHot { get; }
        void CoolNow(float amountRel, OnStackToCool onStackToCoolCallback);
    }

    public partial interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
    }

    /// <summary>A block that holds liquid portions in its stack attributes ("contents").</summary>
    public partial class BlockLiquidContainerBase : Block
    {
        public virtual bool AllowHeldLiquidTransfer => true;
        public virtual bool IsTopOpened => true;
        public virtual float CapacityLitres { get; set; } = 10;
        /// <summary>How many items make one litre of the liquid.</summary>
        public static float ItemsPerLitre(ItemStack stack) => stack?.Collectible?.Attributes?["waterTightContainerProps"]["itemsPerLitre"].AsFloat(100) ?? 100;

        public ItemStack GetContent(ItemStack containerStack) => containerStack?.Attributes.GetTreeAttribute("contents") is { } tree && contents.TryGetValue(tree, out var s) ? s : null;

        readonly System.Runtime.CompilerServices.ConditionalWeakTable<ITreeAttribute, ItemStack> contents = new();

        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            var tree = new TreeAttribute();
            tree.SetString("code", content.Collectible?.Code?.ToString());
            tree.SetInt("size", content.StackSize);
            containerStack.Attributes["contents"] = tree;
            contents.AddOrUpdate(tree, content);
        }

        /// <summary>Adds up to desiredLitres of the liquid (same liquid or empty container only); returns the items moved.</summary>
        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            if (liquidStack == null) return 0;
            float perLitre = ItemsPerLitre(liquidStack);
            var existing = GetContent(containerStack);
            if (existing != null && existing.Collectible != liquidStack.Collectible) return 0;
            int have = existing?.StackSize ?? 0;
            int room = (int)(CapacityLitres * perLitre) - have;
            int moved = Math.Min(Math.Min(room, (int)(desiredLitres * perLitre)), liquidStack.StackSize);
            if (moved <= 0) return 0;
            var content = liquidStack.Clone();
            content.StackSize = have + moved;
            SetContent(containerStack, content);
            return moved;
        }
    }

    /// <summary>Rope systems attached to blocks.</summary>
    /// <summary>The rope: used on a block that does not take the interaction itself, it ties a rope to that block.</summary>
    public partial class ItemRope : Item
    {
        public bool TieTo(ICoreAPI api, BlockPos pos) => api.ModLoader.GetModSystem<ClothManager>().AttachedBlocks.Add(pos.Copy());
    }

    public partial class ClothManager : ModSystem
    {
        public HashSet<BlockPos> AttachedBlocks { get; } = new();
        public object GetClothSystemAttachedToBlock(BlockPos pos) => AttachedBlocks.Contains(pos) ? pos : null;
    }

    /// <summary>Builds straight beams (ropes) out of a block's segment meshes.</summary>
    public partial class ModSystemSupportBeamPlacer : ModSystem
    {
        readonly Dictionary<int, MeshData[]> meshesByBlock = new();

        public MeshData[] getOrCreateBeamMeshes(Block block, bool isDoubled, ITexPositionSource texSource = null, string texSourceKey = null)
        {
            if (block == null) return null;
            if (!meshesByBlock.TryGetValue(block.BlockId, out var meshes))
            {
                var segment = new MeshData(8);
                foreach (var (x, z) in new[] { (0.45f, 0.45f), (0.55f, 0.45f), (0.55f, 0.55f), (0.45f, 0.55f) }) { segment.AddVertex(x, 0, z); segment.AddVertex(x, 1, z); }
                meshesByBlock[block.BlockId] = meshes = new[] { segment };
            }
            return meshes;
        }

        /// <summary>One segment per block of length from start to end, laid along the line.</summary>
        public static MeshData generateMesh(Vec3f start, Vec3f end, BlockFacing facing, MeshData[] origMeshes, float slumpPerMeter)
        {
            var mesh = new MeshData(8);
            float dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            float length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            int segments = Math.Max(1, (int)MathF.Ceiling(length));
            for (int i = 0; i < segments; i++)
            {
                float t0 = (float)i / segments, t1 = (float)(i + 1) / segments;
                mesh.AddVertex(start.X + dx * t0, start.Y + dy * t0, start.Z + dz * t0);
                mesh.AddVertex(start.X + dx * t1, start.Y + dy * t1 - slumpPerMeter, start.Z + dz * t1);
            }
            return mesh;
        }
    }

    public partial class StoryStructureLocation
    {
        public string Code;
        public BlockPos CenterPos;
        public int GenerationRadius;
        public int LandformRadius;
    }

    public partial class GenStoryStructures : ModStdWorldGen
    {
        public Dictionary<string, StoryStructureLocation> Structures = new();
    }

    /// <summary>Grows as a stalk of itself on the ground block at pos.</summary>
    public partial class BlockBamboo : Block
    {
        public virtual void GrowTree(IBlockAccessor blockAccessor, BlockPos pos, TreeGenParams treegenParams, IRandom random)
        {
            int height = 5 + random.NextInt(4);
            for (int y = 1; y <= height; y++) TreeGen.PlaceIfReplaceable(blockAccessor, BlockId, pos.AddCopy(0, y, 0));
        }
    }

    /// <summary>Grows as a short trunk of itself on the ground block at pos.</summary>
    public partial class BlockFernTree : Block
    {
        public virtual void GrowTree(IBlockAccessor blockAccessor, BlockPos pos, TreeGenParams treeGenParams, IRandom rand)
        {
            int height = 3 + rand.NextInt(3);
            for (int y = 1; y <= height; y++) TreeGen.PlaceIfReplaceable(blockAccessor, BlockId, pos.AddCopy(0, y, 0));
        }
    }

    public partial class BEBehaviorRightClickConstructable : BlockEntityBehavior
    {
        public bool IsComplete;
        public BEBehaviorRightClickConstructable(BlockEntity blockentity) : base(blockentity) { }
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A block entity that is only a carrier for its behaviours.</summary>
    public partial class BlockEntityGeneric : BlockEntity { }
}

namespace Vintagestory.GameContent.Mechanics
{
    public partial class MechPowerPath
    {
        public BlockFacing OutFacing;
        public float gearingRatio;
        public BlockPos fromPos;
        public bool invert;
        public MechPowerPath() { }
        public MechPowerPath(BlockFacing facing, float gearingRatio, BlockPos fromPos = null, bool inverted = false) { OutFacing = facing; this.gearingRatio = gearingRatio; this.fromPos = fromPos; invert = inverted; }
    }

    /// <summary>A water wheel: turns when water flows past its rim (CheckWater), in the propagation direction set; on a client the mechanical renderer draws it.</summary>
    public partial class BEBehaviorMPWaterWheel : BlockEntityBehavior
    {
        protected BlockFacing facing = BlockFacing.NORTH;
        protected int diameter = 3;
        protected bool blocked;
        protected BEBehaviorRightClickConstructable bebconstructable;
        protected float flowRate;
        protected float dir = 1;
        protected int suitablePowerSourceBlockCount;
        public MechPowerPath PropagationDirection { get; private set; }
        public BlockPos Position => Blockentity?.Pos;
        public float FlowRate => flowRate;

        public BEBehaviorMPWaterWheel(BlockEntity blockentity) : base(blockentity) { }

        /// <summary>The facing comes from the block's last code part; on the server the water is checked every second.</summary>
        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            facing = BlockFacing.FromCode(Blockentity.Block?.LastCodePart()) ?? BlockFacing.NORTH;
            if (api.Side == EnumAppSide.Server) Blockentity.RegisterGameTickListener(_ => CheckWater(), 1000);
            // On a client the wheel is drawn by the mechanical network's renderer.
            else api.ModLoader.GetModSystem<MechanicalPowerMod>()?.Renderer?.AddDevice(this);
        }

        public override void OnBlockRemoved()
        {
            if (Api?.Side == EnumAppSide.Client) Api.ModLoader.GetModSystem<MechanicalPowerMod>()?.Renderer?.RemoveDevice(this);
        }

        public void SetPropagationDirection(MechPowerPath path) => PropagationDirection = path;

        /// <summary>Counts flowing water around the rim; no fluid flow exists in the stand-in, so the rate stays zero.</summary>
        protected void CheckWater()
        {
            flowRate = 0;
            suitablePowerSourceBlockCount = 0;
        }
    }
}
