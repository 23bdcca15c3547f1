// The rules the Watersheds types written for the build carry: an executor for every work unit, what
// survives storage, the stream-map tile decompression and the landform pick.
using ProtoBuf;
using Vintagestory.ServerMods.NoObf;
using Watersheds.Patches;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Xunit;

public class WatershedsTypesTests
{
    [Fact]
    public void EveryWorkUnitOfTheLayoutHasAnExecutor()
    {
        using var game = Host.Start("Watersheds");
        WorkUnitDefinitions.Rebuild();
        var factory = new ExecutorFactory(game.Server.ServerApi, 512, null);
        // Every index from 0 up to one below TOTAL_WORK_UNITS_COUNT must resolve to an executor,
        // with the count read after Rebuild has run.
        for (int unit = 0; unit < WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT; unit++)
        {
            Assert.NotNull(factory.GetExecutor(unit));
        }
        // One past the last work unit is out of range, so the factory throws rather than returning
        // null.
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.GetExecutor(WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT));
    }

    [Fact]
    public void StoredStreamPiecesReadBackTheSame()
    {
        // DeepClone writes the object with protobuf and reads it back, so only fields that survive
        // serialization compare equal.
        var connection = Serializer.DeepClone(new ParentStreamConnection(ChunkScale.Massive, (4, 9)));
        Assert.Equal((ChunkScale.Massive, 4, 9), (connection.ParentScale, connection.ParentDrainX, connection.ParentDrainZ));

        var section = Serializer.DeepClone(new StreamChunkSection<SmallChunkMapCoordinate>(new(2, 3), 7.5f, 12.25, new PixelMapCoordinate(1.5f, 2.5f)));
        Assert.Equal((new SmallChunkMapCoordinate(2, 3), 7.5f, 12.25, new PixelMapCoordinate(1.5f, 2.5f)),
            (section.worldChunkCoordinate, section.heightRange, section.flow, section.streamMapCoordinate!.Value));
        // A course holds each chunk once, whatever else the sections carry.
        var course = new HashSet<StreamChunkSection<SmallChunkMapCoordinate>> { section, new(new(2, 3), 0f, 0) };
        Assert.Single(course);
    }

    [Fact]
    public void CompressedLayerSamplesTheOriginalPixelsAcrossTiles()
    {
        int width = 300, height = 260;
        var pixels = new ushort[width * height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (ushort)(i * 7919 % 65536);
        // The first 256 rows are zeroed, leaving a uniform band above rows that keep varied
        // values.
        pixels[..(256 * width)].AsSpan().Clear();
        using var layer = new StreamMapLayerCompressed(pixels, width, height);
        // The points cover the zeroed band (0,0 and 255,255), the rows below it (299,257 and
        // 10,259) and the right edge (290,10).
        foreach (var (x, y) in new[] { (0, 0), (255, 255), (299, 257), (10, 259), (290, 10) })
        {
            // A sample is the raw ushort scaled by 1/65535, so 65535 reads as 1.0 and 0 as 0.
            Assert.Equal(pixels[y * width + x] / 65535f, layer.SamplePoint(x, y));
        }
        layer.TrimDecompressedChunks();
        // Sampling still returns the original value after trimming, here at the last pixel
        // (299,259).
        Assert.Equal(pixels[259 * width + 299] / 65535f, layer.SamplePoint(299, 259));
    }

    [Fact]
    public void LandformPickFollowsClimateAndIsTheSameForTheSamePosition()
    {
        var cold = new LandformVariant { Index = 0, MaxTemp = 50, Weight = 1 };
        var warm = new LandformVariant { Index = 1, MinTemp = 100, Weight = 1, Mutations = [new LandformVariant { Index = 2, MinTemp = 100, Chance = 1 }] };
        // LandFormsByIndex is laid out so each variant sits at the position of its Index.
        var landforms = new LandformsWorldProperty { Variants = [cold, warm], LandFormsByIndex = [cold, warm, warm.Mutations[0]] };

        // The state is reset before each pick so both start from the same random sequence.
        long state = 1234;
        // At 200 only warm fits (MinTemp 100); at 75 neither cold (MaxTemp 50) nor warm fits, so
        // the fallback -1 comes back.
        Assert.Equal(1, LandformWeightedSelection.PickVariantIndex(landforms, 200, 100, default, ref state, 99, fallbackId: -1));
        state = 1234;
        Assert.Equal(-1, LandformWeightedSelection.PickVariantIndex(landforms, 75, 100, default, ref state, 99, fallbackId: -1));
        // Warm's mutation has Chance 1 and needs 100 or more, so 200 picks it (index 2) while 20
        // keeps the parent (index 1).
        Assert.Equal(2, LandformWeightedSelection.PickMutationOrParentIndex(landforms, 1, 5, 5, 200, 100, 99));
        Assert.Equal(1, LandformWeightedSelection.PickMutationOrParentIndex(landforms, 1, 5, 5, 20, 100, 99));
    }
}
