// Groundwater: breaking generated soil inside a column's wet band lets water seep in from the walls, once;
// placing a block into the seep's target ends it, and a seep left alone ends by itself.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Watersheds.Groundwater;
using Xunit;

public class GroundwaterTests
{
    [Fact]
    public void BreakingSoilInTheWetBandStartsASeepOnlyTheFirstTimeAndPlacingIntoItsTargetEndsIt()
    {
        // Groundwater is off unless the config turns it on.
        string dataPath = Host.DataFolder(("Watersheds/ExtraFeaturesConfig.json", "{ \"Groundwater\": { \"Enabled\": true, \"DripTimeSeconds\": 0.2, \"SeepIntervalSeconds\": 0.05 } }"));
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("Watersheds"), dataPath: dataPath);
        // The lake shore the stream drains into: its shore land lies in the wet band the terrain pass records.
        var column = game.GenerateChunkColumn(15930, 15967);
        var data = SerializerUtil.Deserialize<GroundwaterColumnData>((byte[])column[0].GetModdata("watershedGroundwater"));

        // Generated soil in the wet band with walls that can seep.
        var wet = (from lx in Enumerable.Range(2, 28) from lz in Enumerable.Range(2, 28) from y in Enumerable.Range(100, 40)
                   where data.IsInGroundwaterZone(GroundwaterColumnData.GetMapIndex(lx, lz), y)
                   let at = new BlockPos(15930 * 32 + lx, y, 15967 * 32 + lz)
                   where game.BlockAccessor.GetBlock(at).Code.Path.StartsWith("soil-") && GroundwaterStructure.FindValidDrippingWalls(game.Server, at).Length > 0
                   select at).Take(2).ToList();
        Assert.Equal(2, wet.Count);

        var pos = wet[0];
        var walls = new[] { pos.NorthCopy(), pos.EastCopy(), pos.SouthCopy(), pos.WestCopy() };
        game.BreakBlock("Player1", pos);
        Assert.StartsWith("water-still-2", game.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid).Code.Path);
        Assert.Contains(walls, w => game.BlockAccessor.GetBlockEntity(w) is BlockEntityGroundwater);
        game.PlaceBlock("game:soil-medium-normal", pos);
        Assert.DoesNotContain(walls, w => game.BlockAccessor.GetBlockEntity(w) is BlockEntityGroundwater);

        pos = wet[1];
        walls = new[] { pos.NorthCopy(), pos.EastCopy(), pos.SouthCopy(), pos.WestCopy() };
        game.BreakBlock("Player1", pos);
        Assert.Contains(walls, w => game.BlockAccessor.GetBlockEntity(w) is BlockEntityGroundwater);
        Thread.Sleep(250);
        game.Tick(100);
        Assert.Equal("water-still-7", game.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid).Code.Path);
        Assert.DoesNotContain(walls, w => game.BlockAccessor.GetBlockEntity(w) is BlockEntityGroundwater);

        game.BlockAccessor.SetBlock(0, pos, BlockLayersAccess.Fluid);
        game.PlaceBlock("game:soil-medium-normal", pos);
        game.BreakBlock("Player1", pos);
        Assert.Equal(0, game.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid).BlockId);
    }
}
