/*
 * Runs the massive validation stage for one chunk per work unit and tells the scheduler which
 * neighbouring chunks the base unit depends on. The base unit always runs the stage, while later
 * validation units run it again unless the chunk's last completed stage group is already 17 or
 * higher. Skipped units and out-of-bounds chunks jump straight to the last validation unit.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Massive;

/// <summary>
/// Stage executor for massive watershed MainStreamValidation.
///
/// MainStreamValidation takes as input pathed main streams from chunks with potential final main paths from the MainStreamPath stage for massive chunks.
/// 
/// It outputs a confirmed final main path, with conflict resolutions,
/// and applies the stream influence of confirmed main streams to the surrounding chunks for the massive terrain generation stage later.
/// Conflicting streams that are stronger are first checked against the chain safeguard: if a stronger stream heads a sufficiently deep chain, the current stream is overridden.
/// Otherwise each stronger stream is reconciled with TruncateOrOverrideStream; if the current stream ends up too short, it is not confirmed.
/// </summary>
public class MassiveMainStreamValidationExecutor : ScaleStageExecutorBase
{
    /// <summary>
    /// One stage instance is reused for every Execute call on this executor; TryCompleteStage
    /// rebuilds its analyzer and resolver each time.
    /// </summary>
    private readonly MassiveMainStreamValidationStage stage = new();
    
    protected override ChunkScale Scale => ChunkScale.Massive;
    
    protected override StageKind Kind => StageKind.Validation;
    
    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var massiveChunk = (MassiveWatershedChunk)chunk;
        var chunkCoordinate = massiveChunk.Coordinate;
        var watershedGeneration = coordinator.GetWatershedGeneration();

        bool isBaseWorkUnit = workUnit == WorkUnitDefinitions.MASSIVE_MAIN_STREAM_VALIDATION_BASE;
        // Compares the enum's numeric value, so this check depends on the order of the stage-group
        // values.
        bool baseResumedAtOrPastApron = massiveChunk.LastCompletedStageGroup >= GenerationStage.MassiveMainStreamValidation;
        if (!isBaseWorkUnit && baseResumedAtOrPastApron)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }

        var result = stage.TryCompleteStage(chunkCoordinate, watershedGeneration);
        if (result == TryCompleteStageResult.OutOfBounds)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }

        // Only the base unit turns Failed into an exception; a later unit with the same result
        // simply returns.
        if (result == TryCompleteStageResult.Failed && isBaseWorkUnit)
        {
            throw new InvalidOperationException($"MassiveMainStreamValidation failed for chunk at {chunkCoordinate.X}, {chunkCoordinate.Z}");
        }
    }

    private static void SkipRemainingValidationUnits(WatershedChunk chunk, int workUnit, WatershedGeneration watershedGeneration)
    {
        // The last validation unit is the one just before final preparation: if
        // MASSIVE_FINAL_PREPARATION were 40, a chunk on unit 35 jumps to 39, while one already on
        // 39 is left where it is.
        int finalValidationUnit = WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION - 1;
        if (workUnit < finalValidationUnit)
        {
            chunk.SkipToWorkUnit(finalValidationUnit, watershedGeneration.chunkStorage);
        }
    }

    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(int chunkX, int chunkZ, int targetWorkUnit)
    {
        if (targetWorkUnit != WorkUnitDefinitions.MASSIVE_MAIN_STREAM_VALIDATION_BASE)
        {
            yield break;
        }

        // The base unit waits on the last pathing iteration: with a pathing base of 10 and 3
        // iterations this is 10 + 3 - 1 = 12.
        int finalPathingWorkUnit = WorkUnitDefinitions.MASSIVE_MAIN_STREAM_PATH_BASE + WorkUnitDefinitions.PathingIterations - 1;

        // The pruned apron around (chunkX, chunkZ) at massive scale supplies the dependencies,
        // each tied to that final pathing unit; later validation units add none.
        foreach (var dependency in ValidationApronGeometry.PrunedApronDependencies(
            chunkX,
            chunkZ,
            ChunkScale.Massive,
            finalPathingWorkUnit))
        {
            yield return dependency;
        }
    }
}
