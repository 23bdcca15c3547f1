// Spawning in streams: water creatures other than freshwater fish may not spawn in stream water.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

public class StreamSpawnTests
{
    [Fact]
    public void OnlyFreshwaterFishMaySpawnInStreamWater()
    {
        using var game = Host.Start("Watersheds");
        var stream = new BlockPos(300, 105, 300);
        // Only a StreamWater block entity is spawned here; no water block is set at this position.
        game.BlockAccessor.SpawnBlockEntity("StreamWater", stream);

        bool MaySpawn(string code, EnumHabitat habitat, BlockPos at)
        {
            var properties = new EntityProperties { Code = new AssetLocation(code), Habitat = habitat };
            // The server's spawn check runs for a spawn at the block's centre in X and Z.
            return game.Server.eventManager.TriggerTrySpawnEntity(game.BlockAccessor, ref properties, new Vec3d(at.X + 0.5, at.Y, at.Z + 0.5), 0);
        }

        Assert.False(MaySpawn("game:fish-saltwater-tuna", EnumHabitat.Underwater, stream));
        Assert.False(MaySpawn("game:jellyfish", EnumHabitat.Sea, stream));
        Assert.True(MaySpawn("game:fish-freshwater-trout", EnumHabitat.Underwater, stream));
        Assert.True(MaySpawn("game:wolf", EnumHabitat.Land, stream));
        // Five blocks east of that block entity, the jellyfish may spawn again.
        Assert.True(MaySpawn("game:jellyfish", EnumHabitat.Sea, stream.AddCopy(5, 0, 0)));
    }
}
