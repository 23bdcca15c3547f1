/*
 * Decides whether an entity type is a sea or underwater creature to keep out of streams, except
 * codes starting with "fish-freshwater-", and whether a block position holds stream water, using a
 * StreamWaterCache lookup.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen.Water;

namespace Watersheds.Patches;

internal static class StreamWaterSpawnHelper
{
    public static bool ShouldPreventStreamSpawn(EntityProperties type)
    {
        return type.Habitat is EnumHabitat.Sea or EnumHabitat.Underwater &&
               !type.Code.Path.StartsWith("fish-freshwater-");
    }

    public static bool IsStreamWaterBlock(IBlockAccessor blockAccessor, BlockPos pos)
    {
        return StreamWaterCache.TryGet(blockAccessor, pos.X, pos.Y, pos.Z,
            out _, out _);
    }
}
