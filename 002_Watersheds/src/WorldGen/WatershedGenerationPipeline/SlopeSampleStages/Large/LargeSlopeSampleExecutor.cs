/*
 * Runs the large-scale slope-sample stage for one large chunk inside the work-queue pipeline. Both
 * Execute overloads reduce their input to a LargeChunkMapCoordinate and pass it to
 * ExecuteInternal. ExecuteInternal builds a fresh LargeSlopeSampleStage with the stored sampler
 * and seed and runs it against the coordinator's WatershedGeneration. A Failed result becomes an
 * InvalidOperationException, and any other result returns silently. For scheduling, the executor
 * declares no same-scale neighbor dependency, but it does declare a dependency on the covering
 * massive chunk's slope-sample unit whenever that unit number is not negative.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Large
{
    /// <summary>
    /// Generates large-chunk slope summary and sampled height grid used by flow references.
    /// </summary>
    public class LargeSlopeSampleExecutor : ScaleStageExecutorBase
    {
        private readonly GenTerraSampler terrainSampler;
        private readonly int worldSeed;

        /// <summary>
        /// Creates large slope sample executor with terrain sampler used for sample grid.
        /// </summary>
        public LargeSlopeSampleExecutor(GenTerraSampler terrainSampler, int worldSeed)
        {
            this.terrainSampler = terrainSampler;
            this.worldSeed = worldSeed;
        }

        /// <inheritdoc />
        protected override ChunkScale Scale => ChunkScale.Large;

        /// <inheritdoc />
        protected override StageKind Kind => StageKind.SlopeSample;

        /// <inheritdoc />
        public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
        {
            // The cast throws InvalidCastException if a chunk that is not a LargeWatershedChunk is
            // passed in.
            LargeChunkMapCoordinate coordinate =
                ((LargeWatershedChunk)chunk).Coordinate;
            ExecuteInternal(coordinate, coordinator);
        }

        /// <inheritdoc />
        public override void Execute(
            WatershedChunk chunk,
            int workUnit,
            IWorkCoordinatorContext coordinator,
            int chunkX,
            int chunkZ,
            ChunkScale scale)
        {
            // This overload ignores chunk, workUnit and scale, and builds the coordinate only from
            // chunkX and chunkZ.
            LargeChunkMapCoordinate coordinate = new(chunkX, chunkZ);
            ExecuteInternal(coordinate, coordinator);
        }

        private void ExecuteInternal(
            LargeChunkMapCoordinate coordinate,
            IWorkCoordinatorContext coordinator)
        {
            WatershedGeneration watershedGeneration = coordinator.GetWatershedGeneration();
            // A new stage is built for every call because the stage keeps the coordinate and
            // generation in instance fields while it runs.
            LargeSlopeSampleStage stage = new(terrainSampler, worldSeed);
            TryCompleteStageResult result = stage.TryCompleteStage(coordinate, watershedGeneration);

            if (result == TryCompleteStageResult.Failed)
            {
                throw new InvalidOperationException(
                    $"LargeSlopeSample failed for chunk at {coordinate.X}, {coordinate.Z}");
            }
        }

        /// <summary>
        /// Large slope sample stage has no same-scale neighbor dependency.
        /// This stage samples terrain directly with no fluid state involvement.
        /// </summary>
        public override int GetRequiredNeighborWorkUnit(int targetWorkUnit)
        {
            // Returning -1 means no same-scale neighbor has to reach any work unit before this one
            // runs.
            return -1;
        }

        public override IEnumerable<ExtendedDependency> GetExtendedDependencies(int chunkX, int chunkZ, int targetWorkUnit)
        {
            // When MASSIVE_SLOPE_SAMPLE is negative, nothing is yielded and the large chunk has no
            // extended dependency at all.
            if (WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE < 0)
            {
                yield break;
            }
            // The dependency points at the massive chunk covering this large chunk, at the massive
            // slope-sample unit; that chunk's stored heights are what the stage tries to reuse.
            MassiveChunkMapCoordinate massive = 
                new LargeChunkMapCoordinate(chunkX, chunkZ).ToMassiveChunkCoordinate();
            yield return new ExtendedDependency(
                massive.X,
                massive.Z,
                WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE);
        }
    }
}
