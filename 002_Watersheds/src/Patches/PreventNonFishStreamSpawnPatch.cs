/*
 * Keeps sea and underwater creatures other than freshwater fish from spawning in stream water (a
 * burning creature spawned there spreads fire). Hooked on the server's entity spawn check; the
 * decision itself is StreamWaterSpawnHelper's.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Watersheds.Patches;

public static class PreventNonFishStreamSpawnPatch
{
    /// <summary>False (no spawn) for a non-fish water creature whose spawn position holds stream water.</summary>
    public static bool OnTrySpawnEntity(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d spawnPosition, long herdId)
    {
        if (!StreamWaterSpawnHelper.ShouldPreventStreamSpawn(properties)) return true;
        return !StreamWaterSpawnHelper.IsStreamWaterBlock(blockAccessor, spawnPosition.AsBlockPos);
    }
}
