// The game's stand-in (see README): the player entity's look on a client. Every player has the same
// plain body, skin parts and starter outfit, so each client builds the same shape for them.
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public partial class EntityPlayer
    {
        /// <summary>The player type's behaviours on a client, in the order the shape passes through them.</summary>
        public static readonly string[] ClientBehaviorCodes = ["extraskinnable", "playerinventory"];

        protected override List<EntityBehavior> CreateBehaviors()
        {
            if (Api?.Side != EnumAppSide.Client) return [];

            Shape = Body();
            List<EntityBehavior> behaviors = [];
            foreach (string code in ClientBehaviorCodes)
                behaviors.Add((EntityBehavior)Activator.CreateInstance(((CoreAPIBase)Api).EntityBehaviorClasses[code], this));

            foreach (EntityBehavior behavior in behaviors)
            {
                if (behavior is EntityBehaviorExtraSkinnable skinnable)
                {
                    skinnable.AppliedParts.Add(new AppliedSkinnablePart { PartCode = "hairbase", Code = "short", Shape = Gear("Hair", "Head") });
                    skinnable.AppliedParts.Add(new AppliedSkinnablePart { PartCode = "eyecolor", Code = "brown", Texture = "game:entity/humanoid/eyes/brown" });
                }
                if (behavior is EntityBehaviorPlayerInventory inventory) WearStarterOutfit(inventory);
            }
            return behaviors;
        }

        static Shape Body() => new()
        {
            Elements =
            [
                new ShapeElement
                {
                    Name = "Torso",
                    Children = [new() { Name = "Head" }, new() { Name = "ArmL" }, new() { Name = "ArmR" }, new() { Name = "Legs" }]
                }
            ]
        };

        static Shape Gear(string elementName, string stepParentName) => new() { Elements = [new ShapeElement { Name = elementName, StepParentName = stepParentName }] };

        /// <summary>A hat (hiding the hair), a shirt and trousers painted on the skin, boots, a leather
        /// body armour and a backpack.</summary>
        static void WearStarterOutfit(EntityBehaviorPlayerInventory inventory)
        {
            Wear(inventory.GearInventory, "head", new ItemWearable { Code = new AssetLocation("game:clothes-head-strawhat"), AttachedShape = Gear("StrawHat", "Head"), DisableElements = ["Hair"] });
            Wear(inventory.GearInventory, "upperbody", new ItemWearable { Code = new AssetLocation("game:clothes-upperbody-linenshirt"), SkinTexture = "game:entity/humanoid/clothes/linenshirt" });
            Wear(inventory.GearInventory, "lowerbody", new ItemWearable { Code = new AssetLocation("game:clothes-lowerbody-trousers"), SkinTexture = "game:entity/humanoid/clothes/trousers" });
            Wear(inventory.GearInventory, "foot", new ItemWearable { Code = new AssetLocation("game:clothes-foot-boots"), AttachedShape = Gear("Boots", "Legs") });
            Wear(inventory.GearInventory, "armorbody", new ItemWearable { Code = new AssetLocation("game:armor-body-leather"), AttachedShape = Gear("BodyArmor", "Torso") });
            inventory.BackpackInventory[0].Itemstack = new ItemStack(new ItemWearable { Code = new AssetLocation("game:backpack"), AttachedShape = Gear("Backpack", "Torso") });
        }

        static void Wear(IInventory gear, string slotCode, ItemWearable item) =>
            gear[Array.IndexOf(EntityBehaviorPlayerInventory.CharacterSlots, slotCode)].Itemstack = new ItemStack(item);
    }
}
