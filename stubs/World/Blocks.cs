// The game's stand-in (not the game): blocks, items, stacks, slots, block entities and behaviours, in their plainest
// working form. Registered classes are instantiated by name when a block or block entity is placed.
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;

namespace Vintagestory.API.Common
{
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Liquid, Ice, Mantle, Plant, Glass, Cloth, Lava, Fire, Meta, Other }

    public enum EnumItemClass { Block, Item }

    public partial class CollectibleObject
    {
        AssetLocation code;
        /// <summary>Read through the most derived type, so a block's own code field is the one seen here too.</summary>
        public AssetLocation Code { get => CollectibleCode; set => CollectibleCode = value; }
        protected virtual AssetLocation CollectibleCode { get => code; set => code = value; }
        public Dictionary<string, string> Variant = new();
        public JsonObject Attributes;
        public virtual EnumItemClass ItemClass => EnumItemClass.Item;
        public string LastCodePart(int posFromRight = 0)
        {
            var parts = Code?.Path.Split('-') ?? Array.Empty<string>();
            return parts.Length - 1 - posFromRight >= 0 ? parts[parts.Length - 1 - posFromRight] : null;
        }
        public string FirstCodePart() => Code?.FirstCodePart();
        /// <summary>The collectible's behaviour or the collectible itself when it is a T.</summary>
        public virtual T GetCollectibleInterface<T>() where T : class => this as T;
    }

    public partial class Item : CollectibleObject
    {
        public int Id;
        public int ItemId { get => Id; set => Id = value; }
    }

    public partial class Block : CollectibleObject
    {
        protected override AssetLocation CollectibleCode { get => Code; set => Code = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public EnumBlockMaterial BlockMaterial;
        public Cuboidf[] CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public bool[] SideSolid = new bool[6] { true, true, true, true, true, true };
        public int Replaceable;
        public int Fertility;
        public string LiquidCode;
        public int LiquidLevel;
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public BlockEntityBehaviorType[] BlockEntityBehaviors = Array.Empty<BlockEntityBehaviorType>();
        /// <summary>The block's textures by name: each one's base path (e.g. game:block/wood/planks/oak1).</summary>
        public Dictionary<string, AssetLocation> Textures = new();
        public bool IsLiquid() => LiquidCode != null;

        /// <summary>
        /// In this stub the interaction methods never consult BlockBehaviors and simply return
        /// false or do nothing. In the game, the base Block passes each interaction on to its block
        /// behaviours before falling back to its default.
        /// </summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

        /// <summary>Places this block at pos when the spot holds a replaceable block; worldgen decoration.</summary>
        public virtual bool TryPlaceBlockForWorldGen(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing onBlockFace, IRandom worldgenRandom, BlockPatchAttributes attributes = null)
        {
            Block existing = blockAccessor.GetBlock(pos);
            if (existing.Replaceable < 6000 && existing.BlockId != 0) return false;
            blockAccessor.SetBlock(BlockId, pos);
            return true;
        }

        /// <summary>Places this block at pos when the water above it is between the two depths.</summary>
        public virtual bool TryPlaceBlockForWorldGenUnderwater(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing onBlockFace, IRandom worldgenRandom, int minWaterDepth, int maxWaterDepth, BlockPatchAttributes attributes = null)
        {
            int depth = 0;
            var above = pos.Copy();
            while (blockAccessor.GetBlock(above, BlockLayersAccess.Fluid).IsLiquid()) { depth++; above.Y++; }
            if (depth < minWaterDepth || depth > maxWaterDepth) return false;
            blockAccessor.SetBlock(BlockId, pos);
            return true;
        }
    }

    public partial class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
    }

    public partial class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ItemStack() { }
        public ItemStack(Item item, int stackSize = 1) { Collectible = item; StackSize = stackSize; }
        public ItemStack(Block block, int stackSize = 1) { Collectible = block; StackSize = stackSize; }
        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;
        public EnumItemClass Class => Collectible?.ItemClass ?? EnumItemClass.Item;
        public ItemStack Clone() => new ItemStack { Collectible = Collectible, StackSize = StackSize, Attributes = Attributes.Clone() };
    }

    public partial class ItemSlot
    {
        public ItemStack Itemstack;
        public InventoryBase Inventory;
        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;
        public ItemSlot() { }
        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }
        public virtual void MarkDirty() => Inventory?.DidModifyItemSlot(this);
        public ItemStack TakeOutWhole() { var s = Itemstack; Itemstack = null; MarkDirty(); return s; }
        public ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            if (quantity >= Itemstack.StackSize) return TakeOutWhole();
            var part = Itemstack.Clone();
            part.StackSize = quantity;
            Itemstack.StackSize -= quantity;
            MarkDirty();
            return part;
        }
    }

    public abstract partial class InventoryBase
    {
        public string InventoryID;
        public ICoreAPI Api;
        public event Action<int> SlotModified;
        protected InventoryBase(string inventoryId, ICoreAPI api) { InventoryID = inventoryId; Api = api; }
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public int GetSlotId(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
        public virtual void DidModifyItemSlot(ItemSlot slot) => SlotModified?.Invoke(GetSlotId(slot));
    }

    /// <summary>A fixed number of plain slots; stored in the tree as "slots" → index → code and size.</summary>
    public partial class InventoryGeneric : InventoryBase
    {
        readonly ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var slotsTree = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++)
            {
                var stack = slots[i].Itemstack;
                if (stack?.Collectible?.Code == null) continue;
                var st = new TreeAttribute();
                st.SetString("code", stack.Collectible.Code.ToString());
                st.SetInt("class", (int)stack.Class);
                st.SetInt("size", stack.StackSize);
                st["attributes"] = stack.Attributes;
                slotsTree[i.ToString()] = st;
            }
            tree["slots"] = slotsTree;
        }

        public void FromTreeAttributes(ITreeAttribute tree)
        {
            var slotsTree = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                var st = slotsTree?.GetTreeAttribute(i.ToString());
                slots[i].Itemstack = st == null ? null : new ItemStack
                {
                    Collectible = st.GetInt("class") == (int)EnumItemClass.Block
                        ? Api?.World?.GetBlock(new AssetLocation(st.GetString("code")))
                        : Api?.World?.GetItem(new AssetLocation(st.GetString("code"))),
                    StackSize = st.GetInt("size"),
                    Attributes = st.GetTreeAttribute("attributes") ?? new TreeAttribute(),
                };
            }
        }

        /// <summary>
        /// This does nothing in this stub. In the game it resolves each slot's stack against the
        /// world's blocks and items. Here FromTreeAttributes already looks each collectible up by
        /// its code and class, so nothing is left to resolve.
        /// </summary>
        public void ResolveBlocksOrItems() { }
    }

    public abstract partial class BlockBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) { this.block = block; }
        public virtual void Initialize(JsonObject properties) { }
        [Obsolete("Use the overload with the break multiplier")]
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling) { }
    }

    public abstract partial class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new();
        readonly List<long> tickListeners = new();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            // Every behaviour is initialized with null properties in this stub, even though
            // BlockEntityBehaviorType carries a properties object. In the game, each behaviour
            // receives the JSON properties its block lists for it, so a behaviour that reads its
            // properties here sees none.
            foreach (var behavior in Behaviors) behavior.Initialize(api, null);
        }

        /// <summary>Creates the behaviours the block lists, by their registered class names.</summary>
        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            Block = block;
            var registry = worldForResolve switch
            {
                Vintagestory.Server.ServerMain server => server.Game.ClassRegistry,
                Vintagestory.Client.NoObf.ClientMain client => client.Game.ClassRegistry,
                _ => null,
            };
            foreach (var behaviorType in block?.BlockEntityBehaviors ?? Array.Empty<BlockEntityBehaviorType>())
            {
                if (registry != null && registry.BlockEntityBehaviorClasses.TryGetValue(behaviorType.Name, out var type))
                {
                    Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(type, this));
                }
            }
        }
        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            tickListeners.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            tickListeners.Remove(listenerId);
        }

        /// <summary>
        /// redrawOnClient is ignored in this stub. In the game a true value also marks the block
        /// itself dirty so that clients redraw it. Here only the block entity is marked dirty, and
        /// that does nothing unless Api and its World are set.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false) => Api?.World?.BlockAccessor.MarkBlockEntityDirty(Pos);

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
            foreach (var behavior in Behaviors) behavior.ToTreeAttributes(tree);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
            foreach (var behavior in Behaviors) behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void OnBlockRemoved()
        {
            StopTicking();
            foreach (var behavior in Behaviors) behavior.OnBlockRemoved();
        }
        /// <summary>
        /// This stub only stops the tick listeners. Unlike the game, it does not tell the
        /// behaviours that the block was unloaded.
        /// </summary>
        public virtual void OnBlockUnloaded() => StopTicking();
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;

        void StopTicking()
        {
            foreach (var id in tickListeners.ToArray()) Api?.Event.UnregisterGameTickListener(id);
            tickListeners.Clear();
        }
    }

    public partial class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }

    public abstract partial class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api => Blockentity?.Api;
        public BlockPos Pos => Blockentity?.Pos;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { }
        public virtual void OnBlockRemoved() { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    }
}
