/*
 * Work-queue executor that runs the large-scale drain-pressure stage for one chunk. It declares
 * which surrounding chunks must first reach the large slope-sample work unit so the drain search
 * can read them.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages.Large;

public class LargeDrainPressureExecutor : ScaleStageExecutorBase
{
    private readonly LargeDrainPressureStage stage = new();
    
    protected override ChunkScale Scale => ChunkScale.Large;
    protected override StageKind Kind => StageKind.DrainPressure;
    
    /// <summary>
    /// Assumes the queue only hands this executor large chunks. Only a Failed result becomes an
    /// exception; Completed and OutOfBounds both return normally.
    /// </summary>
    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var large = (LargeWatershedChunk)chunk;
        var coordinate = large.Coordinate;
        var gen = coordinator.GetWatershedGeneration();
        
        var result = stage.TryCompleteStage(coordinate, gen);
        if (result == TryCompleteStageResult.Failed)
        {
            throw new InvalidOperationException($"LargeDrainPressure failed for chunk at {coordinate.X}, {coordinate.Z}");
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
            WorkUnitDefinitions.LARGE_SLOPE_SAMPLE);
    }
}
