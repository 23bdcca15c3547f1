/*
 * Identifies one unit of scheduled work as a chunk position plus the work unit to reach there.
 * Helpers move an item to the next unit, to a neighbour, or to the parent or child scale by
 * halving or doubling the coordinates. Equality covers all three fields, so items can serve as set
 * and dictionary keys.
 */
using System;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public readonly struct WorkItem : IEquatable<WorkItem>
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly int TargetWorkUnit;

    public WorkItem(int chunkX, int chunkZ, int targetWorkUnit)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;
        TargetWorkUnit = targetWorkUnit;
    }

    public bool IsLargeScale => WorkUnitDefinitions.IsLargeScaleWorkUnit(TargetWorkUnit);

    public ChunkScale Scale => WorkUnitDefinitions.GetScaleForWorkUnit(TargetWorkUnit);

    /// <summary>
    /// Adds one to the unit index without checking which block or scale the result falls in.
    /// </summary>
    public WorkItem Next() => new WorkItem(ChunkX, ChunkZ, TargetWorkUnit + 1);

    public WorkItem ForNeighbor(int neighborX, int neighborZ) =>
        new WorkItem(neighborX, neighborZ, TargetWorkUnit);

    public static WorkItem ForNeighborAtWorkUnit(int neighborX, int neighborZ, int workUnit) =>
        new WorkItem(neighborX, neighborZ, workUnit);

    /// <summary>
    /// Each parent covers a 2×2 block of children; for example, child (5, 6) maps to parent (2, 3).
    /// </summary>
    public static WorkItem ForParentScale(int childChunkX, int childChunkZ, int parentScaleWorkUnit) =>
        new WorkItem(childChunkX / 2, childChunkZ / 2, parentScaleWorkUnit);

    /// <summary>
    /// Parent (2, 3) yields children (4, 6), (5, 6), (4, 7) and (5, 7), in that order.
    /// </summary>
    public static WorkItem[] ForChildScale(int parentChunkX, int parentChunkZ, int childScaleWorkUnit)
    {
        int childX0 = parentChunkX * 2;
        int childZ0 = parentChunkZ * 2;

        return new[]
        {
            new WorkItem(childX0, childZ0, childScaleWorkUnit),
            new WorkItem(childX0 + 1, childZ0, childScaleWorkUnit),
            new WorkItem(childX0, childZ0 + 1, childScaleWorkUnit),
            new WorkItem(childX0 + 1, childZ0 + 1, childScaleWorkUnit),
        };
    }

    /// <summary>
    /// Halves both coordinates once per level: (13, 9) becomes (6, 4), then (3, 2) after two
    /// levels. Zero or negative levels return the input unchanged.
    /// </summary>
    public static (int newX, int newZ) AncestorCoordinate(int x, int z, int levelsUp)
    {
        for (int i = 0; i < levelsUp; i++)
        {
            x /= 2;
            z /= 2;
        }

        return (x, z);
    }

    public bool Equals(WorkItem other)
    {
        return ChunkX == other.ChunkX && ChunkZ == other.ChunkZ && TargetWorkUnit == other.TargetWorkUnit;
    }

    public override bool Equals(object obj)
    {
        if (obj is WorkItem other)
        {
            return Equals(other);
        }

        return false;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ChunkX, ChunkZ, TargetWorkUnit);
    }

    public static bool operator ==(WorkItem left, WorkItem right) => left.Equals(right);

    public static bool operator !=(WorkItem left, WorkItem right) => !left.Equals(right);

    public override string ToString()
    {
        return $"WorkItem(Chunk[{ChunkX},{ChunkZ}], WorkUnit={TargetWorkUnit}, {Scale})";
    }
}
