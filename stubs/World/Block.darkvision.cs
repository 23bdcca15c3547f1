/*
 * Stand-in parts of the game's blocks and items (not the game) that DarkVision reads: the material
 * and the light a collectible gives off.
 */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }

    public partial class Block
    {
        EnumBlockMaterial? material;
        /// <summary>Unless set, air for block id 0 and stone for every other block.</summary>
        public EnumBlockMaterial BlockMaterial { get => material ?? (BlockId == 0 ? EnumBlockMaterial.Air : EnumBlockMaterial.Stone); set => material = value; }
    }

    public partial class CollectibleObject
    {
        public AssetLocation Code;
        /// <summary>The light the collectible gives off, as hue, saturation and brightness.</summary>
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => null;
    }

    public partial class Block : CollectibleObject
    {
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public partial class Item : CollectibleObject
    {
        public byte[] LightHsv = new byte[3];
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }
}
