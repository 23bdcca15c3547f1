// The game's stand-in (not the game): the class registry (block, block entity and behaviour classes by name), the
// player's hotbar slot and controls, particles, and the client pieces the block entities call.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace Vintagestory.API.Common
{
    public partial interface ICoreAPI
    {
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
    }

    public partial interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
    }

    public partial interface IPlayer
    {
        IPlayerInventoryManager InventoryManager { get; }
    }

    public partial class PlayerInventoryManagerStandIn : IPlayerInventoryManager
    {
        public ItemSlot ActiveHotbarSlot { get; set; } = new ItemSlot();
    }

    public partial class EntityControls
    {
        public bool CtrlKey;
    }

    public partial class EntityPlayer
    {
        public EntityControls Controls { get; } = new();
    }

    public enum EnumParticleModel { Quad, Cube }

    /// <summary>How a burst of particles looks and moves; each value is drawn from its NatFloat.</summary>
    public partial class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public NatFloat[] HsvaColor;
        public NatFloat GravityEffect;
        public NatFloat LifeLength;
        public NatFloat[] Velocity;
        public NatFloat Size;
        public NatFloat Quantity;
        public EvolvingNatFloat SizeEvolve;
        public EvolvingNatFloat OpacityEvolve;
        public EnumParticleModel ParticleModel;
        public bool SwimOnLiquid;
        public Vec3d basePos = new();
        public NatFloat[] PosOffset;
    }
}

namespace Vintagestory.Common
{
    /// <summary>Block, block entity and behaviour classes registered by name; shared by both sides.</summary>
    public partial class ClassRegistry
    {
        public Dictionary<string, Type> BlockClasses { get; } = new();
        public Dictionary<string, Type> BlockEntityClasses { get; } = new();
        public Dictionary<string, Type> BlockEntityBehaviorClasses { get; } = new();
        public Dictionary<string, Type> BlockBehaviorClasses { get; } = new();
    }

    public partial class StandInGame
    {
        public ClassRegistry ClassRegistry { get; } = new();
    }

    public abstract partial class CoreAPIBase
    {
        protected abstract StandInGame GameForRegistry { get; }
        public void RegisterBlockClass(string blockClassName, Type blockType) => GameForRegistry.ClassRegistry.BlockClasses[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => GameForRegistry.ClassRegistry.BlockEntityClasses[className] = blockentityType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => GameForRegistry.ClassRegistry.BlockEntityBehaviorClasses[className] = blockEntityBehaviorType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => GameForRegistry.ClassRegistry.BlockBehaviorClasses[className] = blockBehaviorType;

        /// <summary>A new instance of the block entity class registered under the name; null when none is.</summary>
        public BlockEntity CreateBlockEntity(string className)
            => GameForRegistry.ClassRegistry.BlockEntityClasses.TryGetValue(className, out var type) ? (BlockEntity)Activator.CreateInstance(type) : null;
    }
}

namespace Vintagestory.Server
{
    public partial class ServerCoreAPI
    {
        protected override StandInGame GameForRegistry => server.Game;
    }

    public partial class ServerPlayer
    {
        public IPlayerInventoryManager InventoryManager { get; } = new PlayerInventoryManagerStandIn();
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class ClientCoreAPI
    {
        protected override StandInGame GameForRegistry => client.Game;
        public ITesselatorAPI Tesselator { get; } = new TesselatorStandIn();
        public ITesselatorManager TesselatorManager { get; } = new TesselatorStandIn();
        public ITextureAtlasAPI BlockTextureAtlas => client.BlockAtlasManager;
        public List<string> IngameErrors { get; } = new();
        /// <summary>
        /// Only records "code: text" in IngameErrors in this stub; the game's client shows the
        /// error to the player on screen.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(errorCode + ": " + text);
    }

    public partial class ClientPlayer
    {
        public IPlayerInventoryManager InventoryManager { get; } = new PlayerInventoryManagerStandIn();
    }

    public partial class TextureAtlasStandIn : ITexPositionSource
    {
        public TextureAtlasPosition this[string textureCode] => new() { x2 = 1, y2 = 1 };
        public Size2i AtlasSize { get; } = new(1, 1);
    }

    /// <summary>Turns shapes into meshes: one vertex per element corner pair.</summary>
    public partial class TesselatorStandIn : ITesselatorAPI, ITesselatorManager
    {
        /// <summary>
        /// Ignores block, altTextureNumber and returnNullWhenMissing in this stub, and never gives
        /// null. The game's tesselator resolves the block's own textures and can give null for
        /// missing ones when asked.
        /// </summary>
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => new TextureAtlasStandIn();

        /// <summary>
        /// Adds only one vertex each for an element's From and To, scaled from 0..16 to 0..1, with
        /// no faces or textures, and meshRotationDeg is ignored. The game's tesselator builds full
        /// textured faces and applies the rotation.
        /// </summary>
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null)
        {
            modeldata = new MeshData(8);
            foreach (var element in shapeBase?.Elements ?? Array.Empty<ShapeElement>())
            {
                if (element.From?.Length == 3) modeldata.AddVertex((float)element.From[0] / 16f, (float)element.From[1] / 16f, (float)element.From[2] / 16f);
                if (element.To?.Length == 3) modeldata.AddVertex((float)element.To[0] / 16f, (float)element.To[1] / 16f, (float)element.To[2] / 16f);
            }
        }

        /// <summary>A unit cube.</summary>
        public MeshData GetDefaultBlockMesh(Block block)
        {
            var mesh = new MeshData(8);
            for (int i = 0; i < 8; i++) mesh.AddVertex(i & 1, (i >> 1) & 1, (i >> 2) & 1);
            return mesh;
        }
    }
}
