// The game's stand-in (see README): an entity behaviour that owns an inventory of worn gear and adds
// each piece's shape to the entity's shape.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public abstract partial class EntityBehaviorContainer : EntityBehavior
    {
        protected EntityBehaviorContainer(Entity entity) : base(entity) { }

        public abstract IInventory Inventory { get; }

        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            addGearToShape(ref entityShape, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements);
        }

        // Its IL is what Vanity's transpiler counts: ldloc.0 three times up to the loop, then in the
        // loop ldloc.2 (the index) loads the slot, ldloc.3 (the slot) starts the body and the second
        // ldloc.2 is the increment. Keep every local declared at the top and used more than once.
        public virtual void addGearToShape(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            IInventory inventory = Inventory;
            int slotCount;
            int i;
            ItemSlot slot;
            Shape gearShape;

            if (inventory == null) return;
            // Nothing worn: the shape stays as it is, uncloned.
            if (inventory.All(gearSlot => gearSlot.Empty)) return;

            slotCount = inventory.Count;
            for (i = 0; i < slotCount; i++)
            {
                slot = inventory[i];
                if (slot.Empty) continue;

                gearShape = (slot.Itemstack.Item as ItemWearable)?.AttachedShape;
                if (gearShape == null) continue;

                AddGearShape(gearShape, ref entityShape, ref shapeIsCloned);
            }
        }

        protected void AddGearShape(Shape gearShape, ref Shape entityShape, ref bool shapeIsCloned)
        {
            if (!shapeIsCloned)
            {
                entityShape = entityShape.Clone();
                shapeIsCloned = true;
            }
            entityShape.StepParentShape(gearShape);
        }
    }
}
