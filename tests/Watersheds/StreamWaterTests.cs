// The stream-water stage: a generated column near a stream gets stream water, its push vectors in the
// "watersheds:streamwater" moddata, and StreamWaterCache serves them once the column is loaded.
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
    }
}
