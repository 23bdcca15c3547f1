/*
 * Answer of the read-only chunk lookups of WatershedGeneration: the chunk is outside the world,
 * not created yet, or found (and handed back through the out parameter).
 */
namespace Watersheds.WorldGen.WatershedChunks
{
    public enum TryFindChunkResult
    {
        OutOfBounds,
        NotYetCreated,
        Found,
    }
}
