/*
 * Stand-in for the game's entity stats, particles and the player's held and worn items (not the
 * game). A stat category blends the values set on it under their codes; particles are counted by
 * the world that spawns them, since nothing shows them.
 */
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumStatBlendType { FlatSum, FlatMultiplier }

    /// <summary>Stat categories of an entity: each blends its base value (1) with the values set under codes.</summary>
    public partial class EntityStats
    {
        readonly Dictionary<string, (EnumStatBlendType blend, Dictionary<string, float> values)> categories = new();

        public void Register(string category, EnumStatBlendType blendType = EnumStatBlendType.FlatSum)
            => categories[category] = (blendType, categories.TryGetValue(category, out var c) ? c.values : new());

        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            if (!categories.TryGetValue(category, out var c)) categories[category] = c = (EnumStatBlendType.FlatSum, new());
            c.values[code] = value;
            return this;
        }

        public EntityStats Remove(string category, string code)
        {
            if (categories.TryGetValue(category, out var c)) c.values.Remove(code);
            return this;
        }

        /// <summary>FlatSum: 1 + the values; FlatMultiplier: 1 times (1 + the values). An unknown category throws, as the game's does.</summary>
        public float GetBlended(string category)
        {
            var (blend, values) = categories[category];
            float sum = values.Values.Sum();
            return blend == EnumStatBlendType.FlatMultiplier ? 1f * (1f + sum) : 1f + sum;
        }
    }

    public enum EnumParticleModel { Quad, Cube }

    public partial class SimpleParticleProperties
    {
        public Vec3d MinPos;
        public Vec3d AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f();
        public float LifeLength = 1;
        public float MinQuantity = 1;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;
        public int Color;
        public float MinSize = 1;
        public float MaxSize = 1;
    }

    public partial interface IWorldAccessor
    {
        void SpawnParticles(SimpleParticleProperties particleProperties, IPlayer dualCallByPlayer = null);
    }

    public partial class CollectibleObject
    {
        public AssetLocation Code;
        /// <summary>The light the collectible gives off, as hue, saturation and brightness.</summary>
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => null;
    }

    public partial class Block : CollectibleObject
    {
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public partial class Item : CollectibleObject
    {
        public byte[] LightHsv = new byte[3];
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public partial class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize = 1;
        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
    }

    public partial class ItemSlot
    {
        public ItemStack Itemstack;
    }

    public partial interface IInventory
    {
        ItemSlot this[int slotId] { get; set; }
    }

    /// <summary>A fixed number of slots.</summary>
    public partial class InventoryGeneric : IInventory
    {
        readonly ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots) { slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot()).ToArray(); }
        public ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
    }

    public partial interface IPlayerInventoryManager
    {
        IInventory GetOwnInventory(string className);
    }

    /// <summary>The player's inventories by class name; "character" holds the worn gear (slot 12 the face).</summary>
    public partial class PlayerInventoryManager : IPlayerInventoryManager
    {
        public Dictionary<string, IInventory> Inventories { get; } = new() { ["character"] = new InventoryGeneric(15) };
        public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);
    }

    public partial interface IPlayer
    {
        IPlayerInventoryManager InventoryManager { get; }
    }

    public partial class EntityPlayer
    {
        public EntityStats Stats { get; } = new();
        public ItemSlot RightHandItemSlot { get; set; } = new ItemSlot();
        public ItemSlot LeftHandItemSlot { get; set; } = new ItemSlot();
        /// <summary>The light the player's entity gives off itself.</summary>
        public byte[] LightHsv { get; set; }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class Entity
    {
        public SyncedTreeAttribute WatchedAttributes = new();
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class TreeAttribute
    {
        protected readonly Dictionary<string, object> values = new();
        public string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public void SetString(string key, string value) => values[key] = value;
    }

    public partial class SyncedTreeAttribute : TreeAttribute { }
}
