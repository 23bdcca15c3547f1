/*
 * These Harmony prefixes keep world-generation vegetation out of stream beds. Each one asks
 * whether the target column lies inside any stream bed and returns false there, which skips the
 * original method so nothing is grown or placed. Tree, bamboo and fern-tree growth and block patch
 * generation are checked for every call. Single-block placement on land or underwater is checked
 * only for blocks whose material is Plant.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace Watersheds.Patches;

[HarmonyPatch(typeof(TreeGen), "GrowTree")]
public class TreeGenGrowTreePatch
{
    /// <summary>
    /// Only the trunk's base column is tested, so a tree rooted outside a bed still grows as
    /// vanilla decides.
    /// </summary>
    public static bool Prefix(
        TreeGen __instance,
        IBlockAccessor ba,
        BlockPos pos,
        TreeGenParams treeGenParams,
        IRandom random)
    {
        return !StreamInfluenceSampling.IsInsideAnyStreamBed(pos.X, pos.Z);
    }
}

[HarmonyPatch(typeof(Block), "TryPlaceBlockForWorldGen")]
public class BlockTryPlaceBlockForWorldGenPatch
{
    public static bool Prefix(Block __instance, IBlockAccessor blockAccessor, BlockPos pos,
        BlockFacing onBlockFace, IRandom worldgenRandom, BlockPatchAttributes attributes)
    {
        // Non-plant blocks such as rocks or loose items are placed normally, even inside stream
        // beds.
        if (__instance.BlockMaterial != EnumBlockMaterial.Plant)
        {
            return true;
        }

        return !StreamInfluenceSampling.IsInsideAnyStreamBed(pos.X, pos.Z);
    }
}

[HarmonyPatch(typeof(Block), "TryPlaceBlockForWorldGenUnderwater")]
public class BlockTryPlaceBlockForWorldGenUnderwaterPatch
{
    public static bool Prefix(
        Block __instance,
        IBlockAccessor blockAccessor,
        BlockPos pos,
        BlockFacing onBlockFace,
        IRandom worldgenRandom,
        int minWaterDepth,
        int maxWaterDepth,
        BlockPatchAttributes attributes)
    {
        if (__instance.BlockMaterial != EnumBlockMaterial.Plant)
        {
            return true;
        }

        return !StreamInfluenceSampling.IsInsideAnyStreamBed(pos.X, pos.Z);
    }
}

[HarmonyPatch(typeof(BlockPatch), "Generate")]
public class BlockPatchGeneratePatch
{
    public static bool Prefix(
        BlockPatch __instance,
        IBlockAccessor blockAccessor,
        IRandom rnd,
        int posX,
        int posY,
        int posZ,
        int firstBlockId)
    {
        // Unlike the block placement prefixes, this skips a whole patch by its origin column,
        // whatever its blocks are made of.
        return !StreamInfluenceSampling.IsInsideAnyStreamBed(posX, posZ);
    }
}

[HarmonyPatch(typeof(BlockBamboo), "GrowTree")]
public class BlockBambooGrowTreePatch
{
    public static bool Prefix(
        BlockBamboo __instance,
        IBlockAccessor blockAccessor,
        BlockPos pos,
        TreeGenParams treegenParams,
        IRandom random)
    {
        return !StreamInfluenceSampling.IsInsideAnyStreamBed(pos.X, pos.Z);
    }
}

[HarmonyPatch(typeof(BlockFernTree), "GrowTree")]
public class BlockFernTreeGrowTreePatch
{
    public static bool Prefix(
        BlockFernTree __instance,
        IBlockAccessor blockAccessor,
        BlockPos pos,
        TreeGenParams treeGenParams,
        IRandom rand)
    {
        return !StreamInfluenceSampling.IsInsideAnyStreamBed(pos.X, pos.Z);
    }
}
