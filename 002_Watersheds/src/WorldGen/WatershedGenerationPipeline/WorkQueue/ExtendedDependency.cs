/*
 * Names a chunk position and the work unit that must be finished there; the scale is derived from
 * that unit.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// A non-block "ready distance" dependency target, e.g. a diamond neighbour at Manhattan distance > 1
/// from the producer chunk that still needs a particular work unit finished.
/// </summary>
public readonly struct ExtendedDependency
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly int RequiredWorkUnit;

    public ExtendedDependency(int chunkX, int chunkZ, int requiredWorkUnit)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;
        RequiredWorkUnit = requiredWorkUnit;
    }

    /// <summary>
    /// Both properties recompute from RequiredWorkUnit through WorkUnitDefinitions on every read;
    /// only the three fields are stored.
    /// </summary>
    public bool IsLargeScale => WorkUnitDefinitions.IsLargeScaleWorkUnit(RequiredWorkUnit);

    public ChunkScale Scale => WorkUnitDefinitions.GetScaleForWorkUnit(RequiredWorkUnit);
}
