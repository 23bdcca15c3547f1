/*
 * Work-queue executor that runs the small-scale drain-pressure stage for one chunk. It declares
 * which surrounding chunks must first reach the small slope-sample work unit so the drain search
 * can read them.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages.Small;

public class SmallDrainPressureExecutor : ScaleStageExecutorBase
{
    private readonly SmallDrainPressureStage stage = new();
    
    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.DrainPressure;
    
    /// <summary>
    /// Assumes the queue only hands this executor small chunks. Only a Failed result becomes an
    /// exception; Completed and OutOfBounds both return normally.
    /// </summary>
    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var small = (SmallWatershedChunk)chunk;
        var coordinate = small.Coordinate;
        var gen = coordinator.GetWatershedGeneration();
        
        var result = stage.TryCompleteStage(coordinate, gen);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException($"SmallDrainPressure failed for chunk at {coordinate.X}, {coordinate.Z}");
        }
    }

    /// <summary>
    /// The drain search walks cardinal steps up to a radius, so the chunks it may read form a
    /// diamond around this chunk. Self and cardinal neighbours are left out of this extended set.
    /// </summary>
    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(int chunkX, int chunkZ, int targetWorkUnit)
    {
        return DependencyGeometry.DiamondExcludingSelfAndCardinals(
            chunkX, chunkZ,
            WorkUnitDefinitions.DrainSearchRadius,
            WorkUnitDefinitions.SMALL_SLOPE_SAMPLE);
    }
}
