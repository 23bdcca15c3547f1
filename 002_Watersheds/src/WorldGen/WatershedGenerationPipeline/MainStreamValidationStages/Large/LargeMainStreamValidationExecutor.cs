/*
 * Runs the large-scale main-stream validation stage for one chunk during the work queue and
 * declares which other work must finish before it. The base validation unit does the real work
 * through LargeMainStreamValidationStage. The extra restart units that follow either run the stage
 * again or are skipped once the chunk's stage group is complete. Before the base unit, the chunk
 * depends on the last massive validation unit of its parent massive chunk and of massive chunks
 * along unvalidated streams passing through it, when a massive layout exists. It also depends on
 * the last large pathing unit across the pruned validation apron.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using StageKind = Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.StageKind;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Large;

/// <summary>
/// Executes MainStreamValidation work at large scale. The restart-capable stage runs in the
/// <c>LargeMainStreamValidationBase</c> phase; its remaining configured extra runs are skipped
/// once the stage has finished its validation loop.
/// </summary>
public class LargeMainStreamValidationExecutor : ScaleStageExecutorBase
{
    private readonly LargeMainStreamValidationStage stage = new();

    protected override ChunkScale Scale => ChunkScale.Large;

    protected override StageKind Kind => StageKind.Validation;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        // The cast throws if a chunk of another scale reaches this executor.
        LargeWatershedChunk largeChunk = (LargeWatershedChunk)chunk;
        LargeChunkMapCoordinate coordinate = largeChunk.Coordinate;
        WatershedGeneration watershedGeneration = coordinator.GetWatershedGeneration();

        bool isBase = workUnit == WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE;
        // Relies on StageGroup ordering, so any later completed group also counts as having passed
        // large validation.
        bool stageAlreadyCompleted = largeChunk.LastCompletedStageGroup >= GenerationStage.LargeMainStreamValidation;
        if (!isBase && stageAlreadyCompleted)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }

        TryCompleteStageResult outcome = stage.TryCompleteStage(coordinate, watershedGeneration);
        if (outcome == TryCompleteStageResult.StageAlreadyCompleted)
        {
            SkipRemainingValidationUnits(chunk, workUnit, watershedGeneration);
            return;
        }

        // Only a failure on the base unit is fatal. A Failed result on an extra restart unit
        // returns without error.
        if (outcome == TryCompleteStageResult.Failed && isBase)
        {
            throw new InvalidOperationException($"LargeMainStreamValidation failed for chunk at {coordinate.X}, {coordinate.Z}");
        }
    }

    private static void SkipRemainingValidationUnits(WatershedChunk chunk, int workUnit,
        WatershedGeneration watershedGeneration)
    {
        // The validation units run from the base through base + ValidationRestarts - 1. For
        // example, with a base of B and 4 restarts, a chunk at B+1 jumps to B+3, and a chunk
        // already at B+3 is left as it is.
        int lastValidationUnit = WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE
                                 + WorkUnitDefinitions.ValidationRestarts - 1;
        if (workUnit < lastValidationUnit)
        {
            chunk.SkipToWorkUnit(lastValidationUnit, watershedGeneration.chunkStorage);
        }
    }

    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(int chunkX, int chunkZ,
        int targetWorkUnit)
    {
        // Dependencies are declared only for the base unit. The restart units add none of their
        // own.
        if (targetWorkUnit != WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE)
        {
            yield break;
        }

        if (!WorkUnitDefinitions.Layout(ChunkScale.Massive).IsEmpty)
        {
            // A parent massive chunk covers a 2 by 2 block of large chunks, so integer halving
            // gives the parent. For example, large (7, 4) gives massive (3, 2).
            int parentMassiveX = chunkX / 2;
            int parentMassiveZ = chunkZ / 2;
            int lastMassiveValidation = WorkUnitDefinitions.MASSIVE_MAIN_STREAM_VALIDATION_BASE
                                        + WorkUnitDefinitions.MassiveValidationRestarts - 1;
            yield return new ExtendedDependency(parentMassiveX, parentMassiveZ, lastMassiveValidation);

            foreach (ExtendedDependency crossScaleDependency in GetCrossScaleDependencies(
                         chunkX, chunkZ, lastMassiveValidation))
            {
                yield return crossScaleDependency;
            }
        }

        // Waits for the final pathing iteration of the large chunks in the validation apron, so
        // validation sees finished potential paths.
        int lastLargePathingUnit = WorkUnitDefinitions.LARGE_MAIN_STREAM_PATH_BASE
                                  + WorkUnitDefinitions.PathingIterations - 1;
        foreach (ExtendedDependency pathingApronDependency in ValidationApronGeometry
                     .PrunedApronDependencies(chunkX, chunkZ, ChunkScale.Large, lastLargePathingUnit))
        {
            yield return pathingApronDependency;
        }
    }

    private static IEnumerable<ExtendedDependency> GetCrossScaleDependencies(int chunkX, int chunkZ,
        int lastMassiveValidation)
    {
        // This is an iterator, so storage is read only when the caller enumerates it. If the mod
        // instance, its generation, or its storage is absent at that moment, no cross-scale
        // dependencies are produced.
        Storage.WatershedChunkStorage storage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        if (storage == null)
        {
            yield break;
        }

        LargeWatershedChunk thisChunk = storage.GetLarge((chunkX, chunkZ));
        Storage.ConcurrentHashSet<LargeChunkMapCoordinate> potentialPath =
            thisChunk?.LargeMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
        if (potentialPath == null)
        {
            yield break;
        }

        // Depend on the massive chunks along each unvalidated stream's bed and their diamond influence.
        HashSet<(int, int)> emitted = [(chunkX / 2, chunkZ / 2)];
        foreach (LargeChunkMapCoordinate drainCoord in potentialPath)
        {
            StreamSystem<LargeChunkMapCoordinate> stream = storage.GetLargeStreamSystem(drainCoord);
            if (stream == null || stream.validationComplete)
            {
                continue;
            }

            foreach (LargeChunkMapCoordinate coordinate in stream.MainStreamChunkCoordinatesContainer
                         .GetOrderedCoordinates())
            {
                MassiveChunkMapCoordinate parentMassive = coordinate.ToMassiveChunkCoordinate();
                if (emitted.Add((parentMassive.X, parentMassive.Z)))
                {
                    yield return new ExtendedDependency(parentMassive.X, parentMassive.Z, lastMassiveValidation);
                }

                foreach ((sbyte dx, sbyte dz) in InfluenceGeometry.DiamondOffsets)
                {
                    (int x, int z) influenceChunk = (parentMassive.X + dx, parentMassive.Z + dz);
                    if (emitted.Add(influenceChunk))
                    {
                        yield return new ExtendedDependency(influenceChunk.x, influenceChunk.z, lastMassiveValidation);
                    }
                }
            }
        }
    }
}
