/*
 * Stand-in parts of the game's inventories (not the game) that DarkVision reads: the items in the
 * player's hands and worn gear, and the entity's watched attributes.
 */
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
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
        public ItemSlot RightHandItemSlot { get; set; } = new ItemSlot();
        public ItemSlot LeftHandItemSlot { get; set; } = new ItemSlot();
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Common;

    public partial class ClientPlayer
    {
        public IPlayerInventoryManager InventoryManager { get; } = new PlayerInventoryManager();
    }
}

namespace Vintagestory.Server
{
    using Vintagestory.API.Common;

    public partial class ServerPlayer
    {
        public IPlayerInventoryManager InventoryManager { get; } = new PlayerInventoryManager();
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
