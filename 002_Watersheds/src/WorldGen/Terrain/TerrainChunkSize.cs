/*
 * The side, in blocks, of the square cells the multi-resolution slope is sampled over. The values
 * are the sizes themselves, so a configured integer casts straight to a member.
 */
namespace Watersheds.WorldGen.Terrain;

public enum TerrainChunkSize
{
    Blocks2 = 2,
    Blocks4 = 4,
    Blocks8 = 8,
    Blocks16 = 16,
    Blocks32 = 32,
    Blocks64 = 64,
}
