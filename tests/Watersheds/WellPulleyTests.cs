// The well pulley: hang a bucket over a generated stream, lower it into the water, raise it full and take it back.
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Watersheds.BlockEntities;
using Xunit;

public class WellPulleyTests
{
    [Fact]
    public void ABucketHungOnAPulleyWithARopeComesBackUpFullOfWellWater()
    {
        // The pulley hangs three blocks over the top of a generated stream's fresh water (towards its mouth the stream is salt).
        using var game = Host.Start("Watersheds");
        Host.GenerateTheStream(game);
        var map = game.Server.ServerApi.WorldMap;
        var pulleyPos = (from x in Enumerable.Range(15932 * 32, 32) from z in Enumerable.Range(15970 * 32, 32)
                         let top = Enumerable.Range(0, map.MapSizeY).Last(y => map.GetBlockId(x, y, z, 1) != 0 || map.GetBlockId(x, y, z, 2) != 0)
                         where map.GetBlockId(x, top, z, 2) != 0 && map.GetBlockId(x, top, z, 1) == 0 && game.BlockById(map.GetBlockId(x, top, z, 2)).Code.Path.StartsWith("water-")
                         select new BlockPos(x, top + 3, z)).First();
        game.PlaceBlock("watersheds:wellpulley-north", pulleyPos);
        game.SetHeld("Player1", game.StackOf("game:rope"));
        Assert.True(game.UseBlock("Player1", pulleyPos));
        game.Tick(300);
        var pulley = (BlockEntityWellPulley)game.BlockAccessor.GetBlockEntity(pulleyPos);

        game.SetHeld("Player1", game.StackOf("game:woodbucket"));
        Assert.True(game.UseBlock("Player1", pulleyPos));
        Assert.False(pulley.BucketSlot.Empty);
        Assert.True(game.Server.OnlinePlayers.First().InventoryManager.ActiveHotbarSlot.Empty);

        Assert.True(game.UseBlock("Player1", pulleyPos, ctrl: true));
        Assert.Equal(WellPulleyAnimState.Lowering, pulley.AnimationState);
        for (int i = 0; i < 200 && pulley.AnimationState == WellPulleyAnimState.Lowering; i++) game.Tick(50);
        Assert.Equal(WellPulleyAnimState.InWater, pulley.AnimationState);
        var bucket = (BlockLiquidContainerBase)pulley.BucketSlot.Itemstack.Block;
        Assert.Equal("waterportion", bucket.GetContent(pulley.BucketSlot.Itemstack)?.Collectible.Code.Path);

        // Holding use with ctrl raises the bucket, releasing pauses it; the animation packets reach the client's copy.
        var clientPulley = (BlockEntityWellPulley)game.Client.BlockAccessor.GetBlockEntity(pulleyPos);
        Assert.True(game.UseBlock("Player1", pulleyPos, ctrl: true, holdMs: 500));
        Assert.Equal(WellPulleyAnimState.Paused, pulley.AnimationState);
        Assert.Equal(WellPulleyAnimState.Paused, clientPulley.AnimationState);
        Assert.True(game.UseBlock("Player1", pulleyPos, ctrl: true, holdMs: 20000));
        Assert.Equal(WellPulleyAnimState.Idle, pulley.AnimationState);
        Assert.Equal(WellPulleyAnimState.Idle, clientPulley.AnimationState);
        Assert.Contains(game.Server.PlayedSounds, s => s.Contains("polea"));

        game.UseBlock("Player1", pulleyPos);
        var held = game.Server.OnlinePlayers.First().InventoryManager.ActiveHotbarSlot.Itemstack;
        Assert.Equal("woodbucket", held?.Collectible.Code.Path);
        Assert.True(pulley.BucketSlot.Empty);
    }
}
