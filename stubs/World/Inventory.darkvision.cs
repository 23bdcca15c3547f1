/*
 * Stand-in parts of the game's inventories (not the game) that DarkVision reads: the items in the
 * player's hands and worn gear, and the entity's watched attributes.
 */
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public partial interface IPlayerInventoryManager
    {
        IInventory GetOwnInventory(string className);
    }

    /// <summary>The player's own inventories by class name; "character" holds the worn gear (slot 12 the face).</summary>
    public partial class PlayerInventoryManagerStandIn
    {
        public Dictionary<string, IInventory> Inventories { get; } = new() { ["character"] = new InventoryGeneric(15, "character", null) };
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
