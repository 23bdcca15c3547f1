/*
 * Well pulley block that splits player interactions between bucket operations and the game's
 * normal rope handling. Holding Ctrl turns a press into a bucket operation on the
 * BlockEntityWellPulley at that position, and the step and stop handlers continue or end it on the
 * server, which owns the bucket's state. Without Ctrl, bucket attachment is tried first and the
 * base block handles the rest.
 * Afterwards the visuals are refreshed, or a delayed check waits for a rope to attach.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Watersheds.BlockEntities;

namespace Watersheds.Blocks;

public class BlockWellPulley : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // This is null when no pulley entity is at the position, and every later use allows for
        // that.
        var pulley = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityWellPulley;


        // Handle ctrl bucket operations first
        if (byPlayer.Entity.Controls.CtrlKey)
        {
            return HandleCtrlHeldInteraction(pulley);
        }

        // These values are captured before any handling, so they can be compared with the state
        // after the base interaction.
        bool startedWithPulleyHandle = pulley?.HasRopeAttached ?? false;
        bool wasHoldingRope = IsHoldingRope(byPlayer);
        bool hotbarSlotWasEmpty = byPlayer.InventoryManager.ActiveHotbarSlot?.Empty ?? true;

        bool isBucketAttach = BlockEntityWellPulley.IsAttachableBucket(byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack);

        // Returning true marks the interaction as handled without doing anything.
        if (isBucketAttach && pulley != null && !pulley.BucketSlot.Empty)
        {
            // the pulley already has a bucket. Don't try to attach another to it. Prevents inventory being full and the mod dropping a bucket on the ground.
            return true;
        }


        // Handle special bucket attachment/interaction next
        if (!wasHoldingRope && (pulley?.TryHandleBucketInteraction(byPlayer) == true))
        {
            return true;
        }

        // We check for an empty hotbar slot before. Because if we weren't holding a rope, nothing happened, and we need to show it is active.
        bool retrunResult = base.OnBlockInteractStart(world, byPlayer, blockSel);

        // True only if the base interaction succeeded, the hand was empty, a rope was attached at
        // the start and none is attached now.
        bool justAttachedTheRopeToPulley = retrunResult && hotbarSlotWasEmpty && startedWithPulleyHandle && !(pulley?.HasRopeAttached ?? false);
        if (justAttachedTheRopeToPulley)
        {
            // If we didn't update the visuals before the interaction, the rope would hang in mid air.
            RefreshPulleyVisuals(world, blockSel.Position);
        }
        else if (wasHoldingRope && !startedWithPulleyHandle)
        {
            // We wait because if you store a bucket, the rope unattaches from block and then attaches to the bucket. We can't know exactly when.
            NotifyPulleyWhenRopeAttaches(world, pulley, blockSel.Position);
        }
        return retrunResult;
    }

    private static bool HandleCtrlHeldInteraction(BlockEntityWellPulley? pulley)
    {
        // The bucket operation starts only when a pulley exists and reports that it can operate;
        // otherwise the result is false.
        return pulley != null && pulley.CanOperateBucket && pulley.HandleBucketOperation(isStarting: true);
    }

    private static bool IsHoldingRope(IPlayer byPlayer)
    {
        // Matches on the item code path alone, so any collectible whose path is "rope" counts,
        // whatever its domain.
        return byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path == "rope";
    }

    private static void RefreshPulleyVisuals(IWorldAccessor world, BlockPos position)
    {
        world.BlockAccessor.MarkBlockDirty(position);
        world.BlockAccessor.MarkBlockEntityDirty(position);
    }

    private static void NotifyPulleyWhenRopeAttaches(IWorldAccessor world, BlockEntityWellPulley? pulley, BlockPos position)
    {
        // Checks once, after 200 milliseconds. If no rope is attached by then, OnRopeAttached is
        // not called and no further check is scheduled.
        world.Api.Event.RegisterCallback(_ =>
        {
            if (pulley?.HasRopeAttached == true)
            {
                pulley.OnRopeAttached();
                RefreshPulleyVisuals(world, position);
            }
        }, 200);
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (byPlayer.Entity.Controls.CtrlKey && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityWellPulley pulley)
        {
            // The server moves the bucket, but both sides return true so the interaction keeps
            // stepping.
            if (world.Side == EnumAppSide.Server)
            {
                pulley.ContinueBucketOperation();
            }
            return true;
        }


        // With Ctrl held and no pulley entity, the interaction ends here instead of falling
        // through to the base rope handling.
        if (byPlayer.Entity.Controls.CtrlKey)
            return false; // prevent vanilla rope interaction logic
        return base.OnBlockInteractStep(secondsUsed,world, byPlayer, blockSel);
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if(world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityWellPulley pulley)
        {
            if (byPlayer.Entity.Controls.CtrlKey)
            {
                pulley.StopBucketOperation();
            }
            else
            {
                pulley.ResetInteraction();
            }
        }
        
        // The base stop runs only without Ctrl, matching the step handler, so Ctrl interactions
        // never reach the rope logic.
        if(!byPlayer.Entity.Controls.CtrlKey)
        {
            base.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel);
        }
    }
}
