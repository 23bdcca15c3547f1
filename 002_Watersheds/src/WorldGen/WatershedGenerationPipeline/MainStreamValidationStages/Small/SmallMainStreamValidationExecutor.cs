/*
 * Runs small-scale main-stream validation for one chunk as a queued work unit, and declares which
 * work units elsewhere must finish first. Validation occupies a run of units starting at the base
 * unit. The entry unit always tries the stage. Later restart units jump straight to the last unit
 * once the chunk's stage group has reached 12, or as soon as the stage reports Skipped.
 * Dependencies are declared only for the entry unit. They cover the parent large and massive
 * chunks, large and massive chunks around any unvalidated stream draining along this chunk's
 * potential path, and the small-scale pathing apron.
 */
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

public class SmallMainStreamValidationExecutor : ScaleStageExecutorBase
{
    /// <summary>
    /// One stage instance is shared by every chunk this executor runs.
    /// </summary>
    private readonly SmallMainStreamValidationStage stage = new SmallMainStreamValidationStage();

    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.Validation;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        var chunkTyped = (SmallWatershedChunk)chunk;
        var coordinate = chunkTyped.Coordinate;
        var watershedGeneration = coordinator.GetWatershedGeneration();
        bool isEntry = workUnit == WorkUnitDefinitions.SMALL_MAIN_STREAM_VALIDATION_BASE;
        // This compares the stage group with SmallMainStreamValidation. The entry unit ignores it and
        // always attempts the stage.
        bool chunkAlreadyCompleted = chunkTyped.LastCompletedStageGroup >= GenerationStage.SmallMainStreamValidation;
        if (!isEntry && chunkAlreadyCompleted)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }

        var result = stage.TryCompleteStage(coordinate, watershedGeneration);
        if (result == TryCompleteStageResult.Skipped)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }
        // A failure is fatal only on the entry unit. On a restart unit it is ignored and the unit
        // simply ends.
        if (result == TryCompleteStageResult.Failed && isEntry)
            throw new System.InvalidOperationException(
                $"SmallMainStreamValidation failed for chunk at {coordinate.X}, {coordinate.Z}");
    }

    /// <summary>
    /// The last unit is base + ValidationRestarts - 1; with base B and 3 restarts that is B + 2.
    /// The method jumps only from an earlier unit, so running on the last unit does nothing.
    /// </summary>
    private static void SkipRemainingValidationUnits(WatershedChunk chunk, int workUnit, WatershedGeneration watershedGeneration)
    {
        int lastUnit = WorkUnitDefinitions.SMALL_MAIN_STREAM_VALIDATION_BASE + WorkUnitDefinitions.ValidationRestarts - 1;
        if (workUnit < lastUnit)
            chunk.SkipToWorkUnit(lastUnit, watershedGeneration.chunkStorage);
    }

    public override System.Collections.Generic.IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        // Restart units inherit ordering from the entry unit and declare nothing of their own.
        if (targetWorkUnit != WorkUnitDefinitions.SMALL_MAIN_STREAM_VALIDATION_BASE)
            yield break;
        // Integer division maps a small chunk to its parents. For example, (5, 7) belongs to large
        // (2, 3) and massive (1, 1).
        int parentLargeX = chunkX / 2;
        int parentLargeZ = chunkZ / 2;
        int lastLargeValidation = WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE
            + WorkUnitDefinitions.ValidationRestarts - 1;
        yield return new ExtendedDependency(parentLargeX, parentLargeZ, lastLargeValidation);

        // -1 marks a world with no massive tier. GetCrossScaleDependencies checks for it before
        // emitting any massive dependencies.
        int lastMassiveValidation = -1;
        if (!WorkUnitDefinitions.Layout(ChunkScale.Massive).IsEmpty)
        {
            int massiveX = chunkX / 4;
            int massiveZ = chunkZ / 4;
            lastMassiveValidation = WorkUnitDefinitions.MASSIVE_MAIN_STREAM_VALIDATION_BASE
                + WorkUnitDefinitions.MassiveValidationRestarts - 1;
            yield return new ExtendedDependency(massiveX, massiveZ, lastMassiveValidation);
        }

        foreach (var cross in GetCrossScaleDependencies(chunkX, chunkZ, lastLargeValidation, lastMassiveValidation))
            yield return cross;

        // Each apron chunk must have finished its last pathing iteration, not validation.
        int pathingTerminal = WorkUnitDefinitions.SMALL_MAIN_STREAM_PATH_BASE
            + WorkUnitDefinitions.PathingIterations - 1;
        foreach (var apron in ValidationApronGeometry.PrunedApronDependencies(
            chunkX, chunkZ, ChunkScale.Small, pathingTerminal))
            yield return apron;
    }

    private static System.Collections.Generic.IEnumerable<ExtendedDependency> GetCrossScaleDependencies(
        int chunkX, int chunkZ, int lastLargeValidation, int lastMassiveValidation)
    {
        // Being an iterator, this reads chunk storage only when enumerated, so the result reflects
        // stream state at that moment. No running mod instance or storage yields nothing.
        var storage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        if (storage == null)
            yield break;

        var chunk = storage.GetSmall((chunkX, chunkZ));
        var pathCoords = chunk?.MainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
        if (pathCoords == null)
            yield break;

        // The sets are seeded with the parents the caller has already emitted, so those are not
        // repeated.
        var emitted = new System.Collections.Generic.HashSet<(int, int)> { (chunkX / 2, chunkZ / 2) };
        var emittedMassive = new System.Collections.Generic.HashSet<(int, int)> { (chunkX / 4, chunkZ / 4) };
        foreach (var c in pathCoords)
        {
            var streamSystem = storage.GetDrainChunksStream((c.X, c.Z));
            // A missing stream counts as complete through ?? true, so only existing,
            // still-unvalidated streams add dependencies.
            if (streamSystem?.validationComplete ?? true)
                continue;

            foreach (var memberCoord in streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates())
            {
                var parentLarge = memberCoord.ToLargeChunkCoordinate();
                if (emitted.Add((parentLarge.X, parentLarge.Z)))
                    yield return new ExtendedDependency(parentLarge.X, parentLarge.Z, lastLargeValidation);

                // Diamond apron: large-scale chunks whose stream could become the new
                // drain stream if this member is truncated must finish validation before
                // we run, so that truncation sees their final drain status.
                foreach (var (dx, dz) in InfluenceGeometry.DiamondOffsets)
                {
                    var apronLarge = (parentLarge.X + dx, parentLarge.Z + dz);
                    if (emitted.Add(apronLarge))
                        yield return new ExtendedDependency(apronLarge.Item1, apronLarge.Item2, lastLargeValidation);
                }

                // Mirror apron at the massive scale when the world has a massive tier.
                if (lastMassiveValidation >= 0)
                {
                    var parentMassive = parentLarge.ToMassiveChunkCoordinate();
                    if (emittedMassive.Add((parentMassive.X, parentMassive.Z)))
                        yield return new ExtendedDependency(
                            parentMassive.X, parentMassive.Z, lastMassiveValidation);
                    foreach (var (dx, dz) in InfluenceGeometry.DiamondOffsets)
                    {
                        var apronMassive = (parentMassive.X + dx, parentMassive.Z + dz);
                        if (emittedMassive.Add(apronMassive))
                            yield return new ExtendedDependency(
                                apronMassive.Item1, apronMassive.Item2, lastMassiveValidation);
                    }
                }
            }
        }
    }

}
