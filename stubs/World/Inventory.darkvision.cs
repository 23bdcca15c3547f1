/*
 * Stand-in parts of the game's inventories (not the game) that DarkVision reads: the player's
 * inventories by class name (the worn gear), and the entity's watched attributes.
 */
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public partial class ItemStack
    {
        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
    }

    public partial interface IInventory
    {
        ItemSlot this[int slotId] { get; set; }
    }

    public abstract partial class InventoryBase : IInventory { }

    public partial class InventoryGeneric
    {
        public InventoryGeneric(int quantitySlots) : this(quantitySlots, null, null) { }
    }

    public partial interface IPlayerInventoryManager
    {
        IInventory GetOwnInventory(string className);
    }

    /// <summary>The player's inventories by class name; "character" holds the worn gear (slot 12 the face).</summary>
    public partial class PlayerInventoryManagerStandIn
    {
        public Dictionary<string, IInventory> Inventories { get; } = new() { ["character"] = new InventoryGeneric(15) };
        public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);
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
    public partial class SyncedTreeAttribute : TreeAttribute { }
}
