// The stream-water stage: a generated column near a stream gets stream water, its push vectors in the
// "watersheds:streamwater" moddata, and StreamWaterCache serves them once the column is loaded; the same columns come
// out the same in every start; the stream's surface water spreads sideways one level lower per block.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Watersheds.WorldGen.Water;
using Xunit;

public class StreamWaterTests
{
    [Fact]
    public void AColumnOnAStreamGetsStreamWaterThatTheCacheServes()
    {
        using var game = Host.Start("Watersheds");
        var column = Host.GenerateTheStream(game);

        var data = SerializerUtil.Deserialize<StreamWaterChunkData>(column[0].GetModdata(StreamWaterCache.MODDATA_KEY));
        Assert.NotEmpty(data.StreamWaterList);
        var entry = data.StreamWaterList[0];
        int x = 15932 * 32 + entry.LocalX, z = 15970 * 32 + entry.LocalZ;
        Assert.True(game.BlockById(game.Server.ServerApi.WorldMap.GetBlockId(x, entry.WorldY, z, BlockLayersAccess.Fluid)).IsLiquid());
        Assert.True(StreamWaterCache.TryGet(game.BlockAccessor, x, entry.WorldY, z, out var push, out var width));
        Assert.Equal(entry.PushX, (float)push.X);
        Assert.Equal(entry.StreamWidth, width);
    }

    [Fact]
    public void TheSameColumnsComeOutTheSameInEveryStart()
    {
        // The bank blocks' sand or gravel is drawn from their position, not from the order the parallel terrain pass
        // queued them in: the top views and every block of the lake shore and the stream match.
        static string Generated()
        {
            using var game = Host.Start("Watersheds");
            var map = game.Server.ServerApi.WorldMap;
            Host.GenerateTheStream(game);
            return string.Concat(new[] { (15930, 15967), (15932, 15970) }.Select(column =>
            {
                var (chunkX, chunkZ) = column;
                var blocks = from x in Enumerable.Range(chunkX * 32, 32) from z in Enumerable.Range(chunkZ * 32, 32)
                             from y in Enumerable.Range(0, map.MapSizeY) select map.GetBlockId(x, y, z, BlockLayersAccess.Solid);
                return game.ChunkColumnTopView(chunkX, chunkZ) + string.Join(",", blocks);
            }));
        }
        Assert.Equal(Generated(), Generated());
    }

    [Fact]
    public void SurfaceWaterSpreadsOneLevelLowerPerBlockFromTheStream()
    {
        // A full pool one block deep in chunk (100, 100), with the stream's level 7 surface water on it at its centre.
        using var game = Host.Start("Watersheds");
        var world = game.Server.ServerApi.World.BlockAccessor;
        int y = Watersheds.WatershedsMod.SeaLevel, centre = 100 * 32 + 16;
        int water = game.BlockByCode(new AssetLocation("game", "water-still-7")).BlockId;
        for (int x = centre - 7; x <= centre + 7; x++)
            for (int z = centre - 7; z <= centre + 7; z++)
                world.SetBlock(water, new BlockPos(x, y - 1, z), BlockLayersAccess.Fluid);
        world.SetBlock(water, new BlockPos(centre, y, centre), BlockLayersAccess.Fluid);

        var accessor = new Vintagestory.Common.WorldGenBlockAccessorStandIn(game.Server);
        new CrossChunkWaterSpreadingSystem(game.Server.ServerApi).SpreadSurfaceWaterInChunk(100, 100, [new BlockPos(centre, y, centre)], accessor);

        for (int dx = -6; dx <= 6; dx++)
            for (int dz = Math.Abs(dx) - 6; dz <= 6 - Math.Abs(dx); dz++)
                Assert.Equal(7 - Math.Abs(dx) - Math.Abs(dz), accessor.GetBlock(new BlockPos(centre + dx, y, centre + dz), BlockLayersAccess.Fluid).LiquidLevel);
    }
}
