// The game's stand-in (see README): an item worn on the body. Its shape is step-parented onto the
// wearer's shape, its texture is painted onto the wearer's skin, and the skin elements it covers are
// left out of the wearer's shape.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public partial class ItemWearable : Item
    {
        /// <summary>Elements added to the wearer's shape; null for clothing that is only painted.</summary>
        public Shape AttachedShape;
        /// <summary>Texture painted onto the wearer's skin; null for gear that is only a shape.</summary>
        public string SkinTexture;
        /// <summary>Names of the wearer's shape elements that this item covers.</summary>
        public string[] DisableElements = [];
    }
}
