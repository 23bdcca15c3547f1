/*
 * Runs the small-scale slope-sampling stage for one chunk within the work queue. Both Execute
 * overloads reduce to a small chunk map coordinate, build a fresh stage and ask it to complete
 * against the coordinator's watershed generation. A Failed outcome becomes an exception, and any
 * other outcome returns normally. For scheduling, the executor declares no neighbour dependency
 * and exactly one cross-scale dependency, on the large slope sample of the enclosing large chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.WatershedChunks;
using Vintagestory.GameContent;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;

/// <summary>
/// Scale-specific executor for Small slope sample.
/// </summary>
public class SmallSlopeSampleExecutor : ScaleStageExecutorBase
{
    private readonly ICoreServerAPI api;
    private readonly int regionSize;
    private readonly GenTerraSampler terrainSampler;

    public SmallSlopeSampleExecutor(
        ICoreServerAPI api,
        int regionSize,
        GenTerraSampler terrainSampler)
    {
        this.api = api;
        this.regionSize = regionSize;
        this.terrainSampler = terrainSampler;
    }

    protected override ChunkScale Scale => ChunkScale.Small;
    protected override StageKind Kind => StageKind.SlopeSample;

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator)
    {
        // Extract coordinates from chunk
        var coordinate = ((SmallWatershedChunk)chunk).Coordinate;
        // The cast above throws InvalidCastException for any chunk that is not a
        // SmallWatershedChunk, before any sampling starts.
        ExecuteInternal(coordinate, coordinator);
    }

    public override void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator, int chunkX, int chunkZ, ChunkScale scale)
    {
        // Create coordinate from parameters
        var coordinate = new SmallChunkMapCoordinate(chunkX, chunkZ);
        // The workUnit and scale arguments are ignored; only chunkX and chunkZ choose the chunk.
        ExecuteInternal(coordinate, coordinator);
    }

    private void ExecuteInternal(SmallChunkMapCoordinate coordinate, IWorkCoordinatorContext coordinator)
    {
        var watershedGeneration = coordinator.GetWatershedGeneration();
        // A new stage is constructed on every call, so no stage object is shared between chunks.
        var stage = new SmallSlopeSampleStage(api, regionSize, terrainSampler);
        
        var result = stage.TryCompleteStage(coordinate, watershedGeneration);
        
        // Only Failed is fatal; every other result counts as handled.
        if (result == TryCompleteStageResult.Failed)
            throw new InvalidOperationException($"SmallSlopeSample failed for chunk at {coordinate.X}, {coordinate.Z}");
    }

    public override int GetRequiredNeighborWorkUnit(int targetWorkUnit)
    {
        return -1; // Self
    }

    public override IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX, int chunkZ, int targetWorkUnit)
    {
        // For Small scale: return the corresponding Large chunk's slope sample
        int largeChunkX = chunkX / 2;
        // Integer division maps each 2 by 2 block of small chunks onto one large chunk, so small
        // chunk (5, 7) waits for the large slope sample at (2, 3).
        int largeChunkZ = chunkZ / 2;
        yield return new ExtendedDependency(largeChunkX, largeChunkZ, WorkUnitDefinitions.LARGE_SLOPE_SAMPLE);
    }
}
