/*
 * Contract each stage executor meets for the scheduler: run one work unit on a chunk, name the
 * neighbour unit it waits on, and list any dependencies beyond the direct neighbours.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public interface IWorkUnitExecutor
{
    void Execute(WatershedChunk chunk, int workUnit, IWorkCoordinatorContext coordinator);

    /// <summary>
    /// The default body always throws, so only executors that override it accept a chunk position
    /// and scale in place of an existing chunk.
    /// </summary>
    void Execute(
        WatershedChunk chunk,
        int workUnit,
        IWorkCoordinatorContext coordinator,
        int chunkX,
        int chunkZ,
        ChunkScale scale
    )
    {
        throw new InvalidOperationException(
            $"Work unit {workUnit} does not support creating new chunks. "
            + "Chunk must exist before execution."
        );
    }

    int GetRequiredNeighborWorkUnit(int targetWorkUnit);

    IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX,
        int chunkZ,
        int targetWorkUnit
    );

    bool ConeTerminatesAtDrains => false;
}
