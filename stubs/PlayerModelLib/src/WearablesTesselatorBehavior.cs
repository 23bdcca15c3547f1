// Stand-in for PlayerModelLib (see README): adds the player's worn gear (bags first, then the character
// slots) to the player's shape, asking the BeforeWearableTesselated handlers about each worn item.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace PlayerModelLib;

public delegate void BeforeWearableTesselatedDelegate(WearablesTesselatorBehavior behavior, IInventory inventory, ref ItemSlot slot, ref Shape entityShape, ref string[] willDeleteElements, ref bool skipSlot);

public class WearablesTesselatorBehavior : EntityBehaviorPlayerInventory
{
    /// <summary>Raised before each worn item is added; a handler that sets skipSlot leaves it out.</summary>
    public static event BeforeWearableTesselatedDelegate BeforeWearableTesselated;

    public WearablesTesselatorBehavior(Entity entity) : base(entity) { }

    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
    {
        reloadSkin();

        foreach (IInventory inventory in new IInventory[] { BackpackInventory, GearInventory })
            foreach (ItemSlot worn in inventory)
            {
                if (worn.Empty) continue;

                ItemSlot slot = worn;
                bool skipSlot = false;
                BeforeWearableTesselated?.Invoke(this, inventory, ref slot, ref entityShape, ref willDeleteElements, ref skipSlot);
                if (skipSlot) continue;

                Shape gearShape = (slot.Itemstack?.Item as ItemWearable)?.AttachedShape;
                if (gearShape != null) AddGearShape(gearShape, ref entityShape, ref shapeIsCloned);
            }
    }
}
