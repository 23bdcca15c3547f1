/*
 * Stand-in parts of the game's blocks and items (not the game) that DarkVision reads: the light a
 * collectible gives off.
 */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class CollectibleObject
    {
        /// <summary>The light the collectible gives off, as hue, saturation and brightness.</summary>
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => null;
    }

    public partial class Block
    {
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public partial class Item
    {
        public byte[] LightHsv = new byte[3];
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }
}
