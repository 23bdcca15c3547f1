// The game's stand-in (see README): an inventory as the wearable gear code walks it, and the slot that
// holds a bag worn on the back.
using System.Collections;

namespace Vintagestory.API.Common
{
    public partial interface IInventory : IEnumerable<ItemSlot>
    {
        int Count { get; }
        ItemSlot this[int slotId] { get; }
        int GetSlotId(ItemSlot slot);
    }

    public abstract partial class InventoryBase : IInventory
    {
        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A slot that holds a bag worn on the back.</summary>
    public partial class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(InventoryBase inventory) : base(inventory) { }
    }
}
