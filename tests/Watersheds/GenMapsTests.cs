// The map generator replacement: a region's maps, generated the way the game asks for them, and what the
// world's generation makes of them.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using Watersheds;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.GenMapsReplacement;
using Watersheds.WorldGen.Terrain;
using Xunit;

public class GenMapsTests
{
    private static (int[] Landform, int[] Ocean, int[] Climate, int[] Forest, int[] Beach) RegionMaps(int seed)
    {
        using var game = Host.Start("Watersheds");
        game.Server.Seed = seed;
        var events = game.Server.eventManager;
        events.EnsureWorldGenInitialized("standard");
        var region = new MapRegionStandIn();
        events.RunMapRegionGenerators("standard", region, 3, 4);
        return (region.LandformMap.Data, region.OceanMap.Data, region.ClimateMap.Data, region.ForestMap.Data, region.BeachMap.Data);
    }

    [Fact]
    public void ARegionsMapsComeFromTheSeedAndTheSameSeedGivesTheSameMaps()
    {
        var first = RegionMaps(4242);
        var again = RegionMaps(4242);
        var other = RegionMaps(777);

        foreach (int[] map in new[] { first.Landform, first.Climate, first.Forest, first.Beach })
        {
            // Each map except the ocean map must hold more than one value.
            Assert.True(map.Distinct().Count() > 1, "a region map varies across the region");
        }
        // Ocean values must lie within 0 to 255; the ocean map need not vary.
        Assert.All(first.Ocean, value => Assert.InRange(value, 0, 255));
        Assert.Equal(first.Landform, again.Landform);
        Assert.Equal(first.Ocean, again.Ocean);
        Assert.Equal(first.Climate, again.Climate);
        Assert.Equal(first.Forest, again.Forest);
        Assert.Equal(first.Beach, again.Beach);
        // A different seed must change the climate and landform maps.
        Assert.NotEqual(first.Climate, other.Climate);
        Assert.NotEqual(first.Landform, other.Landform);
    }

    [Fact]
    public void LandformsComeOutInTheShareOfTheirWeights()
    {
        using var game = Host.Start("Watersheds");
        game.Server.eventManager.EnsureWorldGenInitialized("standard");
        var genMaps = game.Server.ModLoader.GetModSystem<WatershedsGenMaps>(true);
        var landforms = WatershedsNoiseLandforms.Landforms;

        // A 600 by 600 patch of the landform layer from the origin gives 360000 samples.
        int[] map = genMaps.landformsGen.GenLayer(0, 0, 600, 600);
        float totalWeight = landforms.Variants.Sum(v => v.Weight);
        foreach (var variant in landforms.Variants)
        {
            double share = map.Count(index => index == variant.Index) / (double)map.Length;
            // Each variant's share must lie within 0.05 of its weight over the total weight; for
            // example, weight 2 of 10 allows 0.15 to 0.25.
            Assert.InRange(share, variant.Weight / totalWeight - 0.05, variant.Weight / totalWeight + 0.05);
        }
    }

    [Fact]
    public void OnlyAShoreColumnOneBlockUnderSeaLevelGetsTheBeachMapsSand()
    {
        using var game = Host.Start("Watersheds");
        var map = game.Server.ServerApi.WorldMap;
        var dry = new List<(int Y, float Beach, bool Sand)>();
        // Two chunks on the shore of the lake south of the README's start: their dry columns topped by sand or soil.
        foreach (var (chunkX, chunkZ) in new[] { (15918, 15965), (15934, 15965) })
        {
            var column = game.GenerateChunkColumn(chunkX, chunkZ);
            // The chunk's place within its region is taken as its chunk index mod 16.
            var corners = new Mapping.RegionMapCorners(column[0].MapChunk.MapRegion.BeachMap, 16, new MapCoordinate(chunkX % 16, chunkZ % 16));
            for (int lx = 0; lx < 32; lx++)
            {
                for (int lz = 0; lz < 32; lz++)
                {
                    // Starting at the top of the map, y moves down until a solid or fluid block is
                    // found, giving the column's top.
                    int x = chunkX * 32 + lx, z = chunkZ * 32 + lz, y = map.MapSizeY - 1;
                    while (y > 0 && map.GetBlockId(x, y, z, BlockLayersAccess.Solid) == 0 && map.GetBlockId(x, y, z, BlockLayersAccess.Fluid) == 0) y--;
                    var material = game.BlockById(map.GetBlockId(x, y, z, BlockLayersAccess.Solid)).BlockMaterial;
                    // Columns topped by fluid, or by anything other than sand or soil, are
                    // skipped.
                    if (map.GetBlockId(x, y, z, BlockLayersAccess.Fluid) != 0 || material != EnumBlockMaterial.Sand && material != EnumBlockMaterial.Soil) continue;
                    // The column's beach strength is bilinearly interpolated from the region's
                    // four corner values, with lx/32 and lz/32 as the fractions.
                    dry.Add((y, GameMath.BiLerp(corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight, lx / 32f, lz / 32f), material == EnumBlockMaterial.Sand));
                }
            }
        }
        // The shore columns at sea level - 1 get the beach; higher columns, where the beach map is as strong, do not.
        var beach = dry.Where(c => c.Sand).ToList();
        Assert.NotEmpty(beach);
        // Every sand-topped column lies exactly one block below sea level.
        Assert.All(beach, c => Assert.Equal(WatershedsMod.SeaLevel - 1, c.Y));
        // Some higher dry column has a beach strength at least that of the weakest sand column, so
        // beach strength alone does not give sand.
        Assert.Contains(dry, c => c.Y > WatershedsMod.SeaLevel - 1 && c.Beach >= beach.Min(b => b.Beach));
    }
}
