// The game's stand-in (see README): inventories and their item slots, in the plain form the wearable
// gear code needs (a fixed list of slots, each holding at most one stack).
using System.Collections;

namespace Vintagestory.API.Common
{
    public partial interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; }
        int GetSlotId(ItemSlot slot);
    }

    public partial class ItemSlot
    {
        public ItemStack Itemstack;
        public IInventory Inventory;

        public ItemSlot(IInventory inventory)
        {
            Inventory = inventory;
        }

        public bool Empty => Itemstack == null;
    }

    /// <summary>A slot that holds a bag worn on the back.</summary>
    public partial class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(IInventory inventory) : base(inventory) { }
    }

    /// <summary>An inventory of a fixed number of slots made by the given slot factory.</summary>
    public partial class InventoryGeneric : IInventory
    {
        readonly ItemSlot[] slots;

        public InventoryGeneric(string inventoryId, int quantitySlots, Func<IInventory, ItemSlot> newSlot = null)
        {
            InventoryID = inventoryId;
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = newSlot?.Invoke(this) ?? new ItemSlot(this);
        }

        public string InventoryID { get; }
        public int Count => slots.Length;
        public ItemSlot this[int slotId] => slots[slotId];
        public int GetSlotId(ItemSlot slot) => Array.IndexOf(slots, slot);
        public IEnumerator<ItemSlot> GetEnumerator() => ((IEnumerable<ItemSlot>)slots).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
