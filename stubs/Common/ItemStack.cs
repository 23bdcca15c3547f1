// The game's stand-in (see README): a stack of one item type, as an item slot holds it.
namespace Vintagestory.API.Common
{
    public partial class ItemStack
    {
        public Item Item;
        public int StackSize;

        public ItemStack(Item item, int stackSize = 1)
        {
            Item = item;
            StackSize = stackSize;
        }
    }
}
