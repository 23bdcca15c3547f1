// Stand-in for PlayerModelLib (see README): the player's skin parts, and the skin elements that worn
// gear covers.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace PlayerModelLib;

public class PlayerSkinBehavior : EntityBehaviorExtraSkinnable
{
    public PlayerSkinBehavior(Entity entity) : base(entity) { }

    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
    {
        foreach (AppliedSkinnablePart part in AppliedParts)
        {
            if (part.Shape == null) continue;
            if (!shapeIsCloned)
            {
                entityShape = entityShape.Clone();
                shapeIsCloned = true;
            }
            entityShape.StepParentShape(part.Shape);
        }

        RemoveHiddenElements(ref willDeleteElements);
    }

    // Vanity's transpiler zeroes its slot counter before the second ldloc.1 (the gear inventory),
    // checks the slot before the first ldloc.s 4 and branches to the second ldloc.3 (the index
    // increment). Keep the locals declared at the top, in this order.
    public void RemoveHiddenElements(ref string[] willDeleteElements)
    {
        List<string> hidden = [];
        IInventory gear = entity.GetBehavior<EntityBehaviorContainer>()?.Inventory;
        int slotCount;
        int i;
        ItemSlot slot;

        if (gear == null) return;

        slotCount = gear.Count;
        for (i = 0; i < slotCount; i++)
        {
            slot = gear[i];
            if (slot.Empty) continue;
            if (slot.Itemstack.Item is ItemWearable wearable) hidden.AddRange(wearable.DisableElements);
        }

        if (hidden.Count > 0) willDeleteElements = [.. willDeleteElements ?? [], .. hidden];
    }
}
