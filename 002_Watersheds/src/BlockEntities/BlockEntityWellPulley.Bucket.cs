/*
 * Moving the bucket between the pulley and the player's hand: taking the hung bucket puts it into
 * the (empty) active hotbar slot; hanging a bucket takes one from the held stack. Both mark the
 * slots and the block entity dirty so the change is saved and redrawn.
 */
using Vintagestory.API.Common;

namespace Watersheds.BlockEntities
{
    public partial class BlockEntityWellPulley
    {
        private void GiveBucketToPlayer(IPlayer byPlayer)
        {
            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (activeSlot == null || !activeSlot.Empty || BucketSlot.Empty) return;

            activeSlot.Itemstack = BucketSlot.TakeOutWhole();
            activeSlot.MarkDirty();
            MarkDirty(true);
        }

        private bool TryTakeBucketFromHand(IPlayer byPlayer, ItemSlot activeSlot, ItemStack held)
        {
            if (activeSlot == null || held == null || !BucketSlot.Empty) return false;

            ItemStack bucket = activeSlot.TakeOut(1);
            if (bucket == null) return false;

            BucketSlot.Itemstack = bucket;
            BucketSlot.MarkDirty();
            activeSlot.MarkDirty();
            MarkDirty(true);
            return true;
        }
    }
}
