// The game's stand-in (see README): worn clothing that is painted onto the wearer's skin texture
// rather than added as a shape. The skin texture is kept as the list of textures painted into it,
// bottom first; nothing is drawn.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public abstract partial class EntityBehaviorTexturedClothing : EntityBehaviorContainer
    {
        protected EntityBehaviorTexturedClothing(Entity entity) : base(entity) { }

        public string BaseSkinTexture = "game:entity/humanoid/skin";

        /// <summary>The textures painted into the skin, bottom first.</summary>
        public List<string> SkinTextureLayers = [];

        /// <summary>The worn texture painted for each character slot, by slot id.</summary>
        public readonly Dictionary<int, string> ClothingBySlot = [];

        /// <summary>The code of the entity's own skin texture.</summary>
        public string SkinTextureCode;

        /// <summary>Rises each time the skin is repainted differently, so the renderer uploads it again.</summary>
        public int SkinTextureVersion;

        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            reloadSkin();
            base.OnTesselation(ref entityShape, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements);
        }

        // Vanity's transpiler checks local 5 (the slot id) before the 26th ldarg.0 (where a worn texture
        // is painted, after the slot's null checks) and branches to the second ldloc.s 4 (MoveNext of the
        // slot enumerator). Keep the locals declared at the top and the this-uses before the painting.
        public virtual void reloadSkin()
        {
            IInventory inventory;
            string texture;
            List<string> previousLayers;
            int i;
            IEnumerator<ItemSlot> slots;
            int slotId;
            ItemSlot slot;
            ItemWearable wearable;

            // Only a client keeps a skin texture, and only for a living entity in a world.
            if (this.entity == null || this.entity.World == null || this.entity.Api == null || this.entity.Api.Side != EnumAppSide.Client || !this.entity.Alive) return;
            inventory = this.Inventory;
            if (inventory == null) return;

            // The skin texture is the entity's own: its code names the entity.
            this.SkinTextureCode = this.entity.Code?.Path + "-skin-" + this.entity.EntityId;
            previousLayers = this.SkinTextureLayers;
            this.SkinTextureLayers = [];
            this.ClothingBySlot.Clear();

            // The bottom layers: the base skin, then the skin parts' textures (skin colour, eyes, ...)
            // in the order the parts were applied, each texture once.
            this.SkinTextureLayers.Add(this.BaseSkinTexture);
            if (this.Skinnable != null)
            {
                for (i = 0; i < this.Skinnable.AppliedParts.Count; i++)
                {
                    texture = this.Skinnable.AppliedParts[i].Texture;
                    if (texture == null || this.SkinTextureLayers.Contains(texture)) continue;
                    this.SkinTextureLayers.Add(texture);
                }
            }
            this.entity.Api.Logger.VerboseDebug("Skin {0} of {1} ({2}): {3} skin layers over {4}", this.SkinTextureCode, this.entity.Code, this.entity.EntityId, this.SkinTextureLayers.Count, this.BaseSkinTexture);

            // Then each worn piece of clothing, in slot order, each texture once.
            slots = inventory.GetEnumerator();
            while (slots.MoveNext())
            {
                slot = slots.Current;
                if (slot.Empty) continue;
                slotId = inventory.GetSlotId(slot);
                wearable = slot.Itemstack.Item as ItemWearable;
                if (wearable == null || wearable.SkinTexture == null) continue;

                texture = wearable.SkinTexture;
                if (this.SkinTextureLayers.Contains(texture)) continue;
                this.ClothingBySlot[slotId] = texture;
                this.SkinTextureLayers.Add(texture);
            }

            // A changed skin gets a new version, so the renderer uploads it again.
            if (!previousLayers.SequenceEqual(this.SkinTextureLayers)) this.SkinTextureVersion++;
        }

        EntityBehaviorExtraSkinnable Skinnable => entity.GetBehavior<EntityBehaviorExtraSkinnable>();
    }
}
