// Groundwater: breaking a porous block inside a column's wet band lets water seep in, once.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Watersheds.Groundwater;
using Xunit;

public class GroundwaterTests
{
    [Fact]
    public void BreakingSoilInTheWetBandPlacesWaterOnlyTheFirstTime()
    {
        // Groundwater is off unless the config turns it on.
        string dataPath = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dataPath, "ModConfig", "Watersheds"));
        File.WriteAllText(Path.Combine(dataPath, "ModConfig", "Watersheds", "ExtraFeaturesConfig.json"), "{ \"Groundwater\": { \"Enabled\": true } }");
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("Watersheds"), dataPath: dataPath);
        var column = game.GenerateChunkColumn(500, 500);
        // The wet band the terrain pass records: surface 120, groundwater 8 deep, so y 113..118.
        var data = new GroundwaterColumnData(32);
        Array.Fill(data.SurfaceY, (ushort)120);
        Array.Fill(data.GroundwaterDepth, (byte)8);
        column[0].SetModdata("watershedGroundwater", SerializerUtil.Serialize(data));

        int soil = game.StackOf("game:soil-medium-normal").Block.BlockId;
        var pos = new BlockPos(500 * 32 + 10, 116, 500 * 32 + 10);
        foreach (var p in new[] { pos, pos.NorthCopy(), pos.EastCopy(), pos.SouthCopy(), pos.WestCopy() }) game.BlockAccessor.SetBlock(soil, p);

        game.BreakBlock("Player1", pos);
        Assert.StartsWith("water-still-2", game.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid).Code.Path);

        game.BlockAccessor.SetBlock(0, pos, BlockLayersAccess.Fluid);
        game.BlockAccessor.SetBlock(soil, pos);
        game.BreakBlock("Player1", pos);
        Assert.Equal(0, game.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid).BlockId);
    }
}
