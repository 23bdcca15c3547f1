/*
 * Key form of a work item with the same three fields, value equality and hash. It differs from
 * WorkItem only in having a constructor that takes a WorkItem and in its string form.
 */
using System;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public readonly struct WorkItemKey : IEquatable<WorkItemKey>
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly int TargetWorkUnit;

    public WorkItemKey(int chunkX, int chunkZ, int targetWorkUnit)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;
        TargetWorkUnit = targetWorkUnit;
    }

    public WorkItemKey(WorkItem item)
        : this(item.ChunkX, item.ChunkZ, item.TargetWorkUnit) { }

    /// <summary>
    /// Combines the same fields in the same order as WorkItem does, so a key and its item hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(ChunkX, ChunkZ, TargetWorkUnit);
    }

    public bool Equals(WorkItemKey other)
    {
        return ChunkX == other.ChunkX && ChunkZ == other.ChunkZ && TargetWorkUnit == other.TargetWorkUnit;
    }

    public override bool Equals(object obj)
    {
        if (obj is WorkItemKey other)
        {
            return Equals(other);
        }

        return false;
    }

    public static bool operator ==(WorkItemKey left, WorkItemKey right) => left.Equals(right);

    public static bool operator !=(WorkItemKey left, WorkItemKey right) => !left.Equals(right);

    public override string ToString()
    {
        return $"Key[{ChunkX},{ChunkZ}]=>{TargetWorkUnit}";
    }
}
