// The game's stand-in (see README): the player's worn gear (the character slots) and the bags worn on
// the back, drawn on the player's shape.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public partial class EntityBehaviorPlayerInventory : EntityBehaviorTexturedClothing
    {
        /// <summary>The character slots, one per kind of gear: see CharacterSlots.</summary>
        public readonly InventoryGeneric GearInventory;
        public readonly InventoryGeneric BackpackInventory;

        /// <summary>What each character slot holds, by slot index.</summary>
        public static readonly string[] CharacterSlots =
        [
            "head", "shoulder", "upperbody", "upperbodyover", "lowerbody", "foot",
            "neck", "emblem", "face", "arm", "hand", "waist",
            "armorhead", "armorbody", "armorlegs"
        ];

        public EntityBehaviorPlayerInventory(Entity entity) : base(entity)
        {
            GearInventory = new InventoryGeneric(CharacterSlots.Length, "character", entity.Api);
            BackpackInventory = new InventoryGeneric(4, "backpack", entity.Api);
            for (int i = 0; i < BackpackInventory.Count; i++) BackpackInventory[i] = new ItemSlotBackpack(BackpackInventory);
        }

        public override IInventory Inventory => GearInventory;

        // Vanity's transpiler branches from the start to the third ldarg.0 (the base call) to leave the
        // bags out: the bag drawing before it holds exactly two, and no try block (a second copy of the
        // patch, whose count is one off, then still yields valid code).
        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            IInventory bags = this.BackpackInventory;
            Shape bagShape;
            for (int i = 0; i < bags.Count; i++)
            {
                bagShape = (bags[i].Itemstack?.Item as ItemWearable)?.AttachedShape;
                if (bagShape != null) this.AddGearShape(bagShape, ref entityShape, ref shapeIsCloned);
            }

            base.OnTesselation(ref entityShape, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements);
        }
    }
}
