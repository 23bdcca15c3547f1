// The game's stand-in (see README): an item type, known by its code.
namespace Vintagestory.API.Common
{
    public partial class Item
    {
        public AssetLocation Code;
    }
}
