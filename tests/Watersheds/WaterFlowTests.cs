// The water-flow passes of the watershed pipeline, run through the pipeline's own executors on
// chunks the test lays out, and the pathing rule that decides which neighbours feed a stream.
using Watersheds;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Xunit;

public class WaterFlowTests
{
    private sealed class Context(WatershedGeneration generation) : IWorkCoordinatorContext
    {
        public WatershedGeneration GetWatershedGeneration() => generation;
    }

    // Headings: west 0, north 90, east 180, south 270.
    private static SmallWatershedChunk Chunk(WatershedGeneration gen, int x, int z, double heading, double rainfall, bool drain = false, ChunkType? type = null)
    {
        int height = drain ? WatershedsMod.SeaLevel - 20 : WatershedsMod.SeaLevel + 20;
        var slope = new Slope(10, heading, height);
        var data = ImmutableUnitCreator.CreateSlopeSampleData(new MapCoordinate(x * 32, z * 32), new FlowStage(slope, 0, rainfall), false, 4, [height], [new MapCoordinate(x * 32, z * 32)]);
        var chunk = type == null
            ? new SmallWatershedChunk(new SmallChunkMapCoordinate(x, z), slope, gen, data)
            : new SmallWatershedChunk(new SmallChunkMapCoordinate(x, z), slope, gen, data) { Type = type.Value };
        chunk.PublishNewChunk(WorkUnitDefinitions.SMALL_SLOPE_SAMPLE, gen.chunkStorage);
        return chunk;
    }

    private static double Stage(WatershedChunk chunk, int index)
    {
        Assert.True(chunk.WaterFlowData!.TryGetFlowStage(index, out FlowStage? stage));
        return stage!.Magnitude;
    }

    [Fact]
    public void EachPassAddsAStageCarryingTheInflowOfUpstreamNeighboursIntoDrains()
    {
        using var game = Host.Start("Watersheds");
        var gen = WatershedsMod.Instance.watershedGeneration;
        // No turn toward drains, so the headings below stay as laid out.
        WatershedsConfigAccess.Instance.FlowSimulation.PeakAnglePressureTowardsDrain = 0;

        // Row z = 5: A -> B -> C(drain) <- D; E above B leans south-east, so half of it reaches B.
        // The drain C heads west toward B, which a sink must not pass on.
        var a = Chunk(gen, 10, 5, 180, 2);
        var b = Chunk(gen, 11, 5, 180, 3);
        var c = Chunk(gen, 12, 5, 0, 5, drain: true);
        var d = Chunk(gen, 13, 5, 0, 4);
        var e = Chunk(gen, 11, 4, 225, 1);
        SmallWatershedChunk[] all = [a, b, c, d, e];

        var factory = new ExecutorFactory(game.Server.ServerApi, 512, null);
        var context = new Context(gen);
        foreach (var chunk in all)
            factory.GetExecutor(WorkUnitDefinitions.SMALL_DRAIN_PRESSURE).Execute(chunk, WorkUnitDefinitions.SMALL_DRAIN_PRESSURE, context);

        for (int pass = 0; pass < 2; pass++)
        {
            int workUnit = WorkUnitDefinitions.GetSmallFlowWorkUnit(pass);
            foreach (var chunk in all)
                factory.GetExecutor(workUnit).Execute(chunk, workUnit, context);
            foreach (var chunk in all)
                Assert.Equal(WatershedsConfigAccess.PRE_FLOW_STAGES + pass + 1, chunk.WaterFlowData!.FlowStageCount);
        }

        // Pass 1 (stage 2) carries the pre-flow magnitudes one chunk on.
        Assert.Equal(2, Stage(a, 2), 6);
        Assert.Equal(3 + 2 + 0.5, Stage(b, 2), 6);
        Assert.Equal(5 + 3 + 4, Stage(c, 2), 6);
        Assert.Equal(4, Stage(d, 2), 6);
        // Pass 2 (stage 3) carries pass 1's results: B's gathered flow now reaches the drain.
        Assert.Equal(3 + 2 + 0.5, Stage(b, 3), 6);
        Assert.Equal(5 + 5.5 + 4, Stage(c, 3), 6);
        Assert.Equal(180, b.WaterFlowData!.CurrentLastFlowStage!.Slope.DegreesAngle, 6);
    }

    [Fact]
    public void APassRunsOnceAndOnlyForTheWorkUnitTheChunkIsClaimedFor()
    {
        using var game = Host.Start("Watersheds");
        var gen = WatershedsMod.Instance.watershedGeneration;
        var chunk = Chunk(gen, 20, 20, 90, 1);
        var factory = new ExecutorFactory(game.Server.ServerApi, 512, null);
        var context = new Context(gen);
        factory.GetExecutor(WorkUnitDefinitions.SMALL_DRAIN_PRESSURE).Execute(chunk, WorkUnitDefinitions.SMALL_DRAIN_PRESSURE, context);

        int first = WorkUnitDefinitions.GetSmallFlowWorkUnit(0);
        Assert.True(chunk.TryClaimWorkUnit(first + 1));
        Assert.Throws<InvalidOperationException>(() => factory.GetExecutor(first).Execute(chunk, first, context));
        chunk.ReleaseWorkUnit(first + 1);

        factory.GetExecutor(first).Execute(chunk, first, context);
        factory.GetExecutor(first).Execute(chunk, first, context);
        Assert.Equal(WatershedsConfigAccess.PRE_FLOW_STAGES + 1, chunk.WaterFlowData!.FlowStageCount);
    }

    private sealed class Pathing : SmallMainStreamPathingGeneration
    {
        public bool Feeds(SmallWatershedChunk adjacent, SmallWatershedChunk current, int angleTowardsCurrent)
            => IsValidFlow(adjacent, current, angleTowardsCurrent, out _);

        public double Score(SmallChunkMapCoordinate current, SmallChunkMapCoordinate candidate, SmallChunkMapCoordinate drain, int depth)
            => EvaluatePathWithLookahead(current, candidate, drain, new StreamSystem<SmallChunkMapCoordinate>(new StreamChunkSection<SmallChunkMapCoordinate>(drain, 0, 0)), 1, depth, []);
    }

    [Fact]
    public void ADrainTakesInflowFromLandAndFromDrainsButNotFromABlockingChunk()
    {
        using var game = Host.Start("Watersheds");
        var gen = WatershedsMod.Instance.watershedGeneration;
        WatershedsConfigAccess.Instance.FlowSimulation.PeakAnglePressureTowardsDrain = 0;

        // The drain at (12, 5) gets a drain from the east and land from the south heading into it,
        // and a lake from the west heading into it too.
        var drain = Chunk(gen, 12, 5, 0, 5, drain: true);
        var drainEast = Chunk(gen, 13, 5, 0, 4, drain: true);
        var landSouth = Chunk(gen, 12, 6, 90, 3);
        var lakeWest = Chunk(gen, 11, 5, 180, 2, type: ChunkType.LAKE);
        var factory = new ExecutorFactory(game.Server.ServerApi, 512, null);
        var context = new Context(gen);
        foreach (var chunk in new[] { drain, drainEast, landSouth, lakeWest })
        {
            factory.GetExecutor(WorkUnitDefinitions.SMALL_DRAIN_PRESSURE).Execute(chunk, WorkUnitDefinitions.SMALL_DRAIN_PRESSURE, context);
            factory.GetExecutor(WorkUnitDefinitions.GetSmallFlowWorkUnit(0)).Execute(chunk, WorkUnitDefinitions.GetSmallFlowWorkUnit(0), context);
        }

        var pathing = new Pathing { watershedGeneration = gen };
        Assert.True(pathing.Feeds(drainEast, drain, 0));
        Assert.True(pathing.Feeds(landSouth, drain, 90));
        Assert.False(pathing.Feeds(lakeWest, drain, 180));
        // A neighbour heading away feeds nothing.
        Assert.False(pathing.Feeds(drain, drainEast, 180));
    }

    [Fact]
    public void ALookaheadScoreFollowsTheDrainOfTheStreamThatAsks()
    {
        using var game = Host.Start("Watersheds");
        var gen = WatershedsMod.Instance.watershedGeneration;
        var candidate = Chunk(gen, 19, 5, 0, 3);
        new ExecutorFactory(game.Server.ServerApi, 512, null).GetExecutor(WorkUnitDefinitions.SMALL_DRAIN_PRESSURE).Execute(candidate, WorkUnitDefinitions.SMALL_DRAIN_PRESSURE, new Context(gen));
        double flow = candidate.WaterFlowData!.CurrentLastFlowStage!.Magnitude;
        Assert.True(flow > 0);

        // The same candidate, depth and iteration for two streams topped at (20, 5): the step west leads away
        // from a drain in the east and toward a drain in the west.
        var pathing = new Pathing { watershedGeneration = gen };
        int lastDepth = WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH - 1;
        Assert.Equal(flow * WatershedsConfigAccess.PATHING_AWAY_FROM_DRAIN_SCALAR, pathing.Score(new(20, 5), new(19, 5), new(30, 5), lastDepth), 4);
        Assert.Equal(flow, pathing.Score(new(20, 5), new(19, 5), new(10, 5), lastDepth), 4);
    }
}
