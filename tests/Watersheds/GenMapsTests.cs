// The map generator replacement: a region's maps, generated the way the game asks for them.
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using Watersheds.WorldGen.GenMapsReplacement;
using Xunit;

public class GenMapsTests
{
    private static (int[] Landform, int[] Ocean, int[] Climate, int[] Forest) RegionMaps(int seed)
    {
        using var game = Host.Start("Watersheds");
        game.Server.Seed = seed;
        // The world's landforms, which the landform map picks among.
        string assets = Path.Combine(Path.GetTempPath(), "ws-genmaps-assets");
        Directory.CreateDirectory(Path.Combine(assets, "game", "worldgen"));
        File.WriteAllText(Path.Combine(assets, "game", "worldgen", "landforms.json"),
            "{\"code\":\"landforms\",\"variants\":[{\"code\":\"plains\"},{\"code\":\"hills\"},{\"code\":\"mountains\"}]}");
        game.Assets.AddOrigin(assets);
        var events = game.Server.eventManager;
        events.EnsureWorldGenInitialized("standard");
        var region = new MapRegionStandIn();
        events.RunMapRegionGenerators("standard", region, 3, 4);

        // The region's climate map is the replacement's own climate layer over the padded region.
        var genMaps = game.Server.ModLoader.GetModSystem<WatershedsGenMaps>(true);
        int side = game.Server.ServerApi.WorldManager.RegionSize / Vintagestory.ServerMods.TerraGenConfig.climateMapScale;
        int pad = region.ClimateMap.TopLeftPadding;
        Assert.Equal(genMaps.climateGen.GenLayer(3 * side - pad, 4 * side - pad, side + 2 * pad, side + 2 * pad), region.ClimateMap.Data);
        Assert.NotNull(genMaps.coastalGen);
        return (region.LandformMap.Data, region.OceanMap.Data, region.ClimateMap.Data, region.ForestMap.Data);
    }

    [Fact]
    public void ARegionsMapsComeFromTheSeedAndTheSameSeedGivesTheSameMaps()
    {
        var first = RegionMaps(4242);
        var again = RegionMaps(4242);
        var other = RegionMaps(777);

        foreach (int[] map in new[] { first.Landform, first.Climate, first.Forest })
        {
            Assert.True(map.Distinct().Count() > 1, "a region map varies across the region");
        }
        Assert.All(first.Ocean, value => Assert.InRange(value, 0, 255));
        Assert.Equal(first.Landform, again.Landform);
        Assert.Equal(first.Ocean, again.Ocean);
        Assert.Equal(first.Climate, again.Climate);
        Assert.Equal(first.Forest, again.Forest);
        Assert.NotEqual(first.Climate, other.Climate);
        Assert.NotEqual(first.Landform, other.Landform);
    }
}
