// The stream-water stage: a generated column near a stream gets stream water, its push vectors in the
// "watersheds:streamwater" moddata, and StreamWaterCache serves them once the column is loaded; the running world's
// blocks are the generated ones; the same columns come out the same in every start.
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Watersheds.WorldGen.Water;
using Xunit;

public class StreamWaterTests
{
    [Fact]
    public void AColumnOnAStreamGetsStreamWaterThatTheCacheServes()
    {
        using var game = Host.Start("Watersheds");
        var column = game.GenerateChunkColumn(15926, 15964);

        var data = SerializerUtil.Deserialize<StreamWaterChunkData>(column[0].GetModdata(StreamWaterCache.MODDATA_KEY));
        Assert.NotEmpty(data.StreamWaterList);
        var entry = data.StreamWaterList[0];
        int x = 15926 * 32 + entry.LocalX, z = 15964 * 32 + entry.LocalZ;
        Assert.True(game.BlockById(game.Server.ServerApi.WorldMap.GetBlockId(x, entry.WorldY, z, BlockLayersAccess.Fluid)).IsLiquid());
        Assert.True(StreamWaterCache.TryGet(game.BlockAccessor, x, entry.WorldY, z, out var push, out var width));
        Assert.Equal(entry.PushX, (float)push.X);
        Assert.Equal(entry.StreamWidth, width);

        // The running world is the generated one: `block` on the stream's bed shows the generated bed under the water.
        var bed = new Vintagestory.API.MathTools.BlockPos(x, entry.WorldY, z);
        while (game.Server.ServerApi.WorldMap.GetBlockId(bed.X, bed.Y, bed.Z, BlockLayersAccess.Solid) == 0) bed.Y--;
        var bedBlock = game.BlockById(game.Server.ServerApi.WorldMap.GetBlockId(bed.X, bed.Y, bed.Z, BlockLayersAccess.Solid));
        Assert.NotEqual("air", game.BlockAccessor.GetBlock(bed).Code.Path);
        Assert.StartsWith(bedBlock.Code.ToString(), game.DescribeBlock(bed).First());
    }

    [Fact]
    public void TheSameColumnsComeOutTheSameInEveryStart()
    {
        // Which streams form does not hang on the worker threads' timing, and the bank blocks' sand or gravel is drawn
        // from their position, not from the order the parallel terrain pass queued them in: the top views and every
        // block of the columns match.
        static string Generated()
        {
            using var game = Host.Start("Watersheds");
            var map = game.Server.ServerApi.WorldMap;
            return string.Concat(new[] { (15926, 15961), (15929, 15965) }.Select(column =>
            {
                var (chunkX, chunkZ) = column;
                game.GenerateChunkColumn(chunkX, chunkZ);
                var blocks = from x in Enumerable.Range(chunkX * 32, 32) from z in Enumerable.Range(chunkZ * 32, 32)
                             from y in Enumerable.Range(0, map.MapSizeY) select map.GetBlockId(x, y, z, BlockLayersAccess.Solid);
                return game.ChunkColumnTopView(chunkX, chunkZ) + string.Join(",", blocks);
            }));
        }
        Assert.Equal(Generated(), Generated());
    }
}
