// The terrain library's column height, on a landform, noise and displacements the test sets up.
using Vintagestory.ServerMods.NoObf;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Xunit;

public class TerrainLibTests
{
    private static float[] Ramp(int height, float crossing) => Enumerable.Range(0, height).Select(y => y / (2f * crossing)).ToArray();

    [Fact]
    public void ColumnHeightFollowsThresholdsDisplacementAndRiverValleys()
    {
        using var game = Host.Start("Watersheds");
        // One landform whose threshold reaches 0.5 at Y 128; with silent noise a block is solid
        // exactly where the threshold is below 0.5.
        var landforms = new LandformsWorldProperty { LandFormsByIndex = [new LandformVariant { TerrainYThresholds = Ramp(256, 128) }] };
        var context = new TerrainGenerationLib.TerrainGenerationContext
        {
            LandLerpMap = new LerpedWeightedIndex2DMap(new int[16 * 16], 16, 1, 0, 0),
            ChunkPixelSize = 1,
            ChunkBlockDelta = 1 / 32f,
        };
        double[] silent = [0, 0, 0];
        var noise = WatershedsNormalizedSimplexFractalNoise.FromDefaultOctaves(3, 0.01, 0.5, 7).ForColumn(0.5, silent, silent, 100, 100);
        var column = new MapCoordinate(5, 5);

        int Height(float displacement, float riverLerp = 1, float[]? river = null)
            => TerrainGenerationLib.CalculateColumnHeight(column, context, landforms, noise, displacement, 256, 0f, 0f, riverLerp, river, 0f);

        Assert.Equal(127, Height(0));
        // Negative displacement raises the column, positive lowers it, block for block.
        Assert.Equal(137, Height(-10));
        Assert.Equal(107, Height(20));
        // In a river valley the river's thresholds take over, fully at the river itself.
        Assert.Equal(99, Height(0, 0, Ramp(256, 100)));
        Assert.InRange(Height(0, 0.5f, Ramp(256, 100)), 100, 126);
    }

    [Fact]
    public void CoastalSlopeLiftsInlandAndLowersTheCoastOnlyWhenEnabled()
    {
        using var game = Host.Start("Watersheds");
        var slope = WatershedsConfigAccess.Instance.StreambedFeatures.CoastalErosionSlope;
        Assert.Equal(0f, TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(0f));
        slope.Enabled = true;
        float lift = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_LIFT_PERCENTILE;
        float coastline = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_COASTLINE_PERCENTILE;

        Assert.Equal(-WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_MAX_RAISING, TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(0f), 4);
        Assert.Equal(0f, TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(lift), 4);
        Assert.Equal(WatershedsConfigAccess.COASTAL_EROSION_SLOPE_MAX_LOWERING / 2, TerrainGenerationLib.CalcCoastalErosionSlopeDistortion((lift + coastline) / 2), 4);
        Assert.Equal(WatershedsConfigAccess.COASTAL_EROSION_SLOPE_MAX_LOWERING, TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(1f), 4);
    }
}
