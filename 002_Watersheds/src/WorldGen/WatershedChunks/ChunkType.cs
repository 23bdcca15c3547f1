/*
 * What a watershed chunk is to the stream pipeline. Stored with each chunk, so the numbers stay
 * as declared; PRE_GENERATION is the default of a chunk not yet classified.
 */
namespace Watersheds.WorldGen.WatershedChunks
{
    public enum ChunkType
    {
        PRE_GENERATION = 0,
        OUT_OF_BOUNDS = 1,
        LAND = 2,
        DRAIN = 3,
        LARGE_DRAIN = 4,
        HIGHLAND_DRAIN = 5,
        RIVER_DRAIN = 6,
        HIGHLAND_RIVER_DRAIN = 7,
        STREAM_DRAIN = 8,
        RIVER = 9,
        HIGHLAND_RIVER = 10,
        LAKE = 11,
        HIGHLAND_LAKE = 12,
    }
}
