/*
 * The game's stand-in (not the game): the game-content classes the render add-on (IxviBex) reads
 * or patches — doors and trapdoors, entity and item renderers, the weather's cloud renderer,
 * first-person hands, temporal storms and mechanical power renderers — as plain state. Patched
 * methods keep the names and parameter names the add-on's patches bind to.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public partial class BlockBehaviorDoor : BlockBehavior
    {
        public bool airtight = true;
        public BlockBehaviorDoor(Block block) : base(block) { }
        /// <summary>Calls back for each cell a door of this block covers at a position (one cell in the stand-in).</summary>
        public void IterateOverEach(BlockPos pos, float rotateYRad, bool invertHandle, ActionConsumable<BlockPos> onBlock) => onBlock(pos.Copy());
    }

    public partial class BlockBehaviorTrapDoor : BlockBehavior
    {
        public bool airtight = true;
        public BlockBehaviorTrapDoor(Block block) : base(block) { }
    }

    /// <summary>A door or trapdoor: using it opens or closes its block entity's door, and the server sends the state to the clients.</summary>
    public partial class BlockBaseDoor : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position);
            if (be?.GetBehavior<BEBehaviorDoor>() is { } door) door.ToggleDoorState(byPlayer, !door.Opened);
            else if (be?.GetBehavior<BEBehaviorTrapDoor>() is { } trapdoor) trapdoor.ToggleDoorState(byPlayer, !trapdoor.Opened);
            else return false;
            be.MarkDirty(true);
            return true;
        }
    }

    public partial class BlockMultiblock : Block
    {
        public Vec3i OffsetInv = new();
    }

    public partial class BlockMicroBlock : Block { }

    public partial class BEBehaviorDoor : BlockEntityBehavior
    {
        public bool Opened;
        public BEBehaviorDoor LeftDoor, RightDoor;
        public bool InvertHandles;
        public float RotateYRad;
        public BlockBehaviorDoor doorBh;
        public BEBehaviorDoor(BlockEntity blockentity) : base(blockentity) { }
        public override void Initialize(ICoreAPI api, JsonObject properties) => doorBh = Block.GetBehavior<BlockBehaviorDoor>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleDoorState(IPlayer byPlayer, bool opened) => Opened = opened;
        public override void ToTreeAttributes(ITreeAttribute tree) => tree.SetBool("opened", Opened);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) => Opened = tree.GetBool("opened");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBlockPlaced(ItemStack byItemStack = null) { }
    }

    public partial class BEBehaviorTrapDoor : BlockEntityBehavior
    {
        public bool Opened;
        public BEBehaviorTrapDoor(BlockEntity blockentity) : base(blockentity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleDoorState(IPlayer byPlayer, bool opened) => Opened = opened;
        public override void ToTreeAttributes(ITreeAttribute tree) => tree.SetBool("opened", Opened);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) => Opened = tree.GetBool("opened");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBlockPlaced(ItemStack byItemStack = null) { }
    }

    public partial class EntityShapeRenderer : EntityRenderer
    {
        public float[] ModelMat = Mat4f.Create();
        Vec4f lightrgbs = new(1, 1, 1, 1);
        bool isSpectator;
        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }

        /// <summary>
        /// The body is empty here, so ModelMat keeps the identity matrix that Mat4f.Create gives;
        /// the game's renderer builds ModelMat from the entity's position and rotation each frame.
        /// </summary>
        public virtual void loadModelMatrix(Entity entity, float dt, bool isShadowPass) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BeforeRender(float dt) { var pos = entity.Pos.AsBlockPos; lightrgbs = ((Vintagestory.Client.NoObf.ClientMain)capi.World).WorldMap.GetLightRGBSVec4f(pos.X, pos.Y, pos.Z); }

        public virtual void DoRender3DOpaqueBatched(float dt, bool isShadowPass) { }
        public bool DoRenderHeldItem = true;
        void RenderHeldItem(float dt, bool isShadowPass, bool right) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void RenderItem(float dt, bool isShadowPass, ItemStack stack, AttachmentPointAndPose apap, ItemRenderInfo renderInfo) { }
    }

    public partial class EntityPlayerShapeRenderer : EntityShapeRenderer
    {
        public Vec3d OriginPos = new();
        public EntityPlayerShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }
        public void loadModelMatrixForPlayer(Entity entity, bool isSelf, float dt, bool isShadowPass) { }
    }

    public partial class EntityItemRenderer : EntityRenderer
    {
        public float[] ModelMat = Mat4f.Create();
        Vec3d lerpedPos = new();
        float xangle, yangle, zangle;
        public EntityItemRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }
        /// <summary>
        /// The body is empty here, so ModelMat stays the identity matrix, and lerpedPos and the
        /// three angles never change; in the game this method sets the dropped item's model matrix
        /// from its position and rotation.
        /// </summary>
        void LoadModelMatrix(ItemRenderInfo renderInfo, bool isShadowPass, float dt) { }
    }

    public partial class CloudTile
    {
        public short SelfThickness, CloudOpaqueness;
    }

    public partial class CloudTilesState
    {
        public Vec3i CenterTilePos = new();
    }

    public partial class CloudRenderer
    {
        public int CloudTileSize = 50, CloudTileLength = 20;
        public double windOffsetX, windOffsetZ;
        CloudTile[] Tiles = Enumerable.Range(0, 400).Select(_ => new CloudTile()).ToArray();
        CloudTilesState committedState = new();
    }

    public abstract partial class WeatherSystemBase : ModSystem
    {
        public float CloudLevelRel = 0.95f;
    }

    public partial class WeatherSystemClient : WeatherSystemBase
    {
        public CloudRenderer cloudRenderer;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override void StartClientSide(ICoreClientAPI api) => cloudRenderer = new CloudRenderer();
    }

    public partial class ModSystemFpHands : ModSystem
    {
        public IShaderProgram fpModeHandShader, fpModeItemShader;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
    }

    public partial class SystemTemporalStability : ModSystem
    {
        public float StormStrength;
    }

}

namespace Vintagestory.GameContent.Mechanics
{
    /// <summary>Draws the instances of one kind of mechanical block (its code) with the program in use, one mesh each.</summary>
    public partial class MechBlockRenderer
    {
        public readonly AssetLocation BlockCode;
        public readonly List<BlockEntityBehavior> Instances = new();
        readonly ICoreClientAPI capi;
        readonly MeshRef mesh;
        public MechBlockRenderer(ICoreClientAPI capi, AssetLocation blockCode)
        {
            this.capi = capi;
            BlockCode = blockCode;
            mesh = capi.Render.UploadMesh(new MeshData(4, 6, false, true, true, true));
        }
        public virtual void OnRenderFrame(float deltaTime, IShaderProgram prog)
        {
            foreach (var _ in Instances) capi.Render.RenderMesh(mesh);
        }
    }

    /// <summary>The mechanical network's renderer: one block renderer for each kind of mechanical block placed.</summary>
    public partial class MechNetworkRenderer : IRenderer
    {
        List<MechBlockRenderer> MechBlockRenderer = new();
        readonly ICoreClientAPI capi;
        public MechNetworkRenderer(ICoreClientAPI capi) { this.capi = capi; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { foreach (var r in MechBlockRenderer) r.OnRenderFrame(deltaTime, null); }
        public void Dispose() { }

        public void AddDevice(BlockEntityBehavior device)
        {
            var code = device.Blockentity.Block?.Code;
            var renderer = MechBlockRenderer.FirstOrDefault(r => Equals(r.BlockCode, code));
            if (renderer == null) MechBlockRenderer.Add(renderer = new MechBlockRenderer(capi, code));
            renderer.Instances.Add(device);
        }

        public void RemoveDevice(BlockEntityBehavior device)
        {
            foreach (var renderer in MechBlockRenderer) renderer.Instances.Remove(device);
            MechBlockRenderer.RemoveAll(r => r.Instances.Count == 0);
        }
    }

    public partial class MechanicalPowerMod : ModSystem
    {
        public MechNetworkRenderer Renderer;
        public override void StartClientSide(ICoreClientAPI api) => Renderer = new MechNetworkRenderer(api);
    }
}

namespace Vintagestory.API.Common
{
    public partial class EntityBehaviorPassivePhysicsMultiBox : EntityBehavior
    {
        Cuboidf[] OrigCollisionBoxes = Array.Empty<Cuboidf>();
        public EntityBehaviorPassivePhysicsMultiBox(Entity entity) : base(entity) { }
    }
}
