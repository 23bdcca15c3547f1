/*
 * Shared base for executors bound to one scale and one stage kind; it derives their neighbour
 * prerequisite from that scale's work-unit layout.
 */
using System;
using System.Collections.Generic;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public abstract class ScaleStageExecutorBase : IWorkUnitExecutor
{
    protected abstract ChunkScale Scale { get; }

    protected abstract StageKind Kind { get; }

    public abstract void Execute(
        WatershedChunk chunk,
        int workUnit,
        IWorkCoordinatorContext coordinator
    );

    public virtual void Execute(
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

    /// <summary>
    /// Inside a block the prerequisite is the previous unit, so base+2 needs base+1. At the block
    /// base it is the last unit of the block that precedes it in the layout.
    /// </summary>
    public virtual int GetRequiredNeighborWorkUnit(int targetWorkUnit)
    {
        ScaleWorkUnitLayout layout = WorkUnitDefinitions.Layout(Scale);
        // BlockFor must yield a block for this Kind at this Scale, because .Value is read without
        // a check.
        StageBlock block = layout.BlockFor(Kind).Value;

        if (targetWorkUnit != block.Base)
        {
            return targetWorkUnit - 1;
        }

        return layout.LastUnitOfBlockBefore(block);
    }

    public virtual IEnumerable<ExtendedDependency> GetExtendedDependencies(
        int chunkX,
        int chunkZ,
        int targetWorkUnit
    )
    {
        return Array.Empty<ExtendedDependency>();
    }

    public virtual bool ConeTerminatesAtDrains => false;
}
