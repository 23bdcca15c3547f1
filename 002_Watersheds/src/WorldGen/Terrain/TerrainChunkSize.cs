/*
 * The cell size, in blocks, at which terrain slope is sampled; the configured integer is cast
 * straight to this type, so the values are the sizes themselves.
 */
namespace Watersheds.WorldGen.Terrain;

public enum TerrainChunkSize
{
    Size2 = 2,
    Size4 = 4,
    Size8 = 8,
    Size16 = 16,
    Size32 = 32,
    Size64 = 64,
}
