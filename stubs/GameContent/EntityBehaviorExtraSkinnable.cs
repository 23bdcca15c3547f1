// The game's stand-in (see README): the skin parts a player picked (hairstyle, skin colour, ...). A
// part adds its shape to the player's shape and its texture to the skin; worn gear leaves out the
// skin elements it covers.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public partial class EntityBehaviorExtraSkinnable : EntityBehavior
    {
        public EntityBehaviorExtraSkinnable(Entity entity) : base(entity) { }

        public List<AppliedSkinnablePart> AppliedParts = [];

        // Vanity's transpiler zeroes its slot counter before the second ldloc.2 (the gear inventory),
        // checks the slot before the first ldloc.s 11 and branches to the second ldloc.s 10 (the
        // index increment). Keep every local declared at the top, in this order, used more than once.
        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            List<AppliedSkinnablePart> parts = AppliedParts;
            int partCount = parts.Count;
            IInventory gearInventory = entity.GetBehavior<EntityBehaviorContainer>()?.Inventory;
            int partIndex;
            AppliedSkinnablePart part;
            Shape partShape;
            ShapeElement[] partElements;
            int elementIndex;
            string elementName;
            List<string> replaced = [];
            int slotIndex;
            ItemSlot slot;
            ItemWearable wearable;
            int slotCount;

            for (partIndex = 0; partIndex < partCount; partIndex++)
            {
                part = parts[partIndex];
                if (part.Shape == null) continue;
                partShape = part.Shape;

                if (!shapeIsCloned)
                {
                    entityShape = entityShape.Clone();
                    shapeIsCloned = true;
                }

                // A part replaces the elements of the same name the shape has, such as a default hair.
                partElements = partShape.Elements;
                for (elementIndex = 0; elementIndex < partElements.Length; elementIndex++)
                {
                    elementName = partElements[elementIndex].Name;
                    if (entityShape.GetElementByName(elementName) != null) replaced.Add(elementName);
                }
                if (replaced.Count > 0) entityShape.RemoveElements([.. replaced]);
                replaced.Clear();

                entityShape.StepParentShape(partShape);
            }

            if (gearInventory == null) return;

            slotCount = gearInventory.Count;
            for (slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                slot = gearInventory[slotIndex];
                if (slot.Empty) continue;

                wearable = slot.Itemstack.Item as ItemWearable;
                if (wearable == null || wearable.DisableElements.Length == 0) continue;

                willDeleteElements = [.. willDeleteElements ?? [], .. wearable.DisableElements];
            }
        }
    }

    /// <summary>One picked variant of a skin part: its shape (may be null) and skin texture (may be null).</summary>
    public partial class AppliedSkinnablePart
    {
        public string PartCode;
        public string Code;
        public Shape Shape;
        public string Texture;
    }
}
