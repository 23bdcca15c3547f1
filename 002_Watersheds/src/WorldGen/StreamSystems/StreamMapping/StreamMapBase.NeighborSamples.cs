/*
 * The slope-sample data of the chunk a given offset away from a chunk, at that chunk's scale, read
 * from chunk storage; null when that chunk is not stored or has no sample yet.
 */
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    public abstract partial class StreamMapBase<TCoordinate>
    {
        private static SlopeSampleData? GetNeighborSlopeSampleData(WatershedChunkStorage storage, TCoordinate coordinate, int dx, int dz)
        {
            (int, int) key = (coordinate.X + dx, coordinate.Z + dz);
            WatershedChunk? chunk = coordinate.Scale switch
            {
                ChunkScale.Small => storage.GetSmall(key),
                ChunkScale.Large => storage.GetLarge(key),
                _ => storage.GetMassive(key),
            };
            return chunk?.SlopeSampleData;
        }
    }
}
