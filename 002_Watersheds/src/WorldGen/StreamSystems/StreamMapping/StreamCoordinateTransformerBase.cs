/*
 * Converts between chunk, world-block and pixel positions for a stream map centred on a drain
 * chunk. Each subclass supplies only the chunk size. Every conversion measures offsets from the
 * drain chunk in blocks, then divides by blockColumnsPerPixel and adds half the map size, so the
 * drain sits in the middle of the bitmap. The two world conversions reject positions more than
 * maxStreamSizeInChunks chunks from the drain. The chunk-coordinate lookup picks a conversion by
 * the generic type at run time.
 */
using System;
using Watersheds.WorldGen.Coordinates;
using System.Numerics;
using Vintagestory.ServerMods;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Handles coordinate transformations between world space and stream map pixel space.
/// </summary>
public abstract class StreamCoordinateTransformerBase<TCoordinate> 
    where TCoordinate : IChunkCoordinate
{
    /// <summary>
    /// Fixed centre of the map; every conversion is relative to it.
    /// </summary>
    protected readonly TCoordinate drainChunkCoordinate;
    protected readonly int widthPixels;
    protected readonly int heightPixels;
    protected readonly int maxStreamSizeInChunks;
    /// <summary>
    /// Example: maxStreamSizeInChunks 4, chunk size 32 and blockColumnsPerPixel 1 give (4*2+1)*32/1
    /// = 288, the span of nine chunks.
    /// </summary>
    protected readonly int mapSizeInBlocks;
    protected readonly int blockColumnsPerPixel;

    public int WidthPixels => widthPixels;
    public int HeightPixels => heightPixels;
    public int ChunkSize => GetChunkSize();
    public int BlockColumnsPerPixel => blockColumnsPerPixel;

    protected abstract int GetChunkSize();

    protected StreamCoordinateTransformerBase(TCoordinate drainChunkCoordinate, int widthPixels, int heightPixels,
        int maxStreamSizeInChunks, int blockColumnsPerPixel = 1)
    {
        this.drainChunkCoordinate = drainChunkCoordinate;
        this.widthPixels = widthPixels;
        this.heightPixels = heightPixels;
        this.maxStreamSizeInChunks = maxStreamSizeInChunks;
        this.blockColumnsPerPixel = blockColumnsPerPixel;

        // The subclass's GetChunkSize runs here before its constructor body, so it must not read
        // subclass fields. A blockColumnsPerPixel of 0 throws on division.
        mapSizeInBlocks = (maxStreamSizeInChunks * 2 + 1) * GetChunkSize() / blockColumnsPerPixel;
    }

    /// <summary>
    /// Gives the pixel at the centre of a chunk, with no bounds check. Example: chunk size 32,
    /// drain at X 10, chunk X 12, one block per pixel and a width of 320 give blockX 2*32+16 = 80
    /// and u = 80+160 = 240.
    /// </summary>
    public PixelMapCoordinate WorldChunkToStreamMapCoordinate(TCoordinate chunkCoordinate)
    {
        int chunkSize = GetChunkSize();

        // relative chunk offset from drain
        int baseX = drainChunkCoordinate.X;
        int baseZ = drainChunkCoordinate.Z;
        int rx = chunkCoordinate.X - baseX; 
        int rz = chunkCoordinate.Z - baseZ;

        // offset to the centre of the chunk
        int blockX = rx * chunkSize + chunkSize / 2;
        // Integer halving, so the centre block is 16 for a 32-block chunk.
        int blockZ = rz * chunkSize + chunkSize / 2;

        // account for blockColumnsPerPixel and center in the stream map
        float u = (float)blockX / blockColumnsPerPixel + widthPixels / 2f;
        // Float division keeps sub-pixel positions when pixels span several block columns.
        float v = (float)blockZ / blockColumnsPerPixel + heightPixels / 2f;


        return new PixelMapCoordinate(u, v);
    }


    /// <summary>
    /// Converts a world coordinate to a stream map coordinate, a pixel of the entire stream map.
    /// This is safety bounds checked so we don't write outside the stream map.
    /// </summary>
    /// <param name="worldCoord">World coordinate to convert</param>
    /// <returns>Stream map pixel coordinate, or null if outside bounds</returns>
    public PixelMapCoordinate? WorldToPixelCoordinate(WorldMapCoordinate worldCoord)
    {
        int chunkSize = GetChunkSize();

        // World position of the drain chunk
        int baseX = drainChunkCoordinate.X;
        // The origin is the drain chunk's minimum corner, not its centre as in
        // WorldChunkToStreamMapCoordinate.
        int baseZ = drainChunkCoordinate.Z;
        int chunkBaseX = baseX * chunkSize;
        int chunkBaseZ = baseZ * chunkSize;

        // Calculate position relative to map center
        int xRelativeToMapCenter = worldCoord.X - chunkBaseX;
        // Example: drain X 10 with chunk size 32 gives a base of 320, so world X 350 is 30.
        int zRelativeToMapCenter = worldCoord.Z - chunkBaseZ;

        // Safety check: ensure within bounds
        int maxOffset = maxStreamSizeInChunks * chunkSize;
        if (xRelativeToMapCenter > maxOffset || xRelativeToMapCenter < -maxOffset ||
            zRelativeToMapCenter > maxOffset || zRelativeToMapCenter < -maxOffset)
        {
            return null;
        }

        // Convert to stream map pixel coordinates
        float u = xRelativeToMapCenter / (float)blockColumnsPerPixel + widthPixels / 2f;
        // Example: 30 blocks at one block per pixel and width 320 gives u = 30+160 = 190.
        float v = zRelativeToMapCenter / (float)blockColumnsPerPixel + heightPixels / 2f;

        // Final bounds check
        if (u < 0 || u >= widthPixels || v < 0 || v >= heightPixels)
        {
            // This second check rejects pixels that pass the block limit but fall outside a bitmap
            // narrower than that range.
            return null;
        }

        return new PixelMapCoordinate(u, v);
    }

    /// <summary>
    /// Converts stream map pixel coordinate back to world coordinate.
    /// </summary>
    /// <param name="pixelCoord">Pixel coordinate</param>
    /// <returns>World map coordinate, or null if outside bounds</returns>
    public WorldMapCoordinate? PixelToWorldCoordinate(PixelMapCoordinate pixelCoord)
    {
        // Convert map coordinates to relative world coordinates
        float relativeWorldX = (pixelCoord.X - widthPixels / 2f) * blockColumnsPerPixel;
        // This is the inverse of WorldToPixelCoordinate: u 190 with width 320 gives 30, and the
        // drain base 320 gives world X 350.
        float relativeWorldZ = (pixelCoord.Z - heightPixels / 2f) * blockColumnsPerPixel;

        // The cast truncates toward zero, so -0.5 and 0.5 both become 0.
        int relativeWorldXi = (int)relativeWorldX;
        int relativeWorldZi = (int)relativeWorldZ;

        // Safety check: ensure within bounds
        int chunkSize = GetChunkSize();
        // Uses the same inclusive block limit as WorldToPixelCoordinate, but does not check the
        // pixel against the bitmap size.
        int maxOffset = maxStreamSizeInChunks * chunkSize;
        if (relativeWorldXi > maxOffset || relativeWorldXi < -maxOffset ||
            relativeWorldZi > maxOffset || relativeWorldZi < -maxOffset)
        {
            return null;
        }

        // Add world offset to get absolute world coordinates
        int baseX = drainChunkCoordinate.X;
        int baseZ = drainChunkCoordinate.Z;
        int worldBaseX = baseX * chunkSize;
        int worldBaseZ = baseZ * chunkSize;

        // Calculate final world coordinates
        int worldX = relativeWorldXi + worldBaseX;
        int worldZ = relativeWorldZi + worldBaseZ;


        return new WorldMapCoordinate(worldX, worldZ);
    }

    public TCoordinate WorldToMapChunkCoordinate(WorldMapCoordinate worldCoordinate)
    {
        // The generic type is compared at run time, and each result is cast through object because
        // a concrete type cannot be cast straight to TCoordinate.
        if (typeof(TCoordinate) == typeof(SmallChunkMapCoordinate))
        {
            // Small coordinates come from the Mapping helper; the other sizes come from extension
            // methods on the world coordinate.
            var coord = Mapping.WorldToMapChunkCoordinate(
                worldCoordinate.X, worldCoordinate.Z);
            return (TCoordinate)(object)coord;
        }
        if (typeof(TCoordinate) == typeof(LargeChunkMapCoordinate))
        {
            var coord = worldCoordinate.ToLargeChunkCoordinate();
            return (TCoordinate)(object)coord;
        }
        if (typeof(TCoordinate) == typeof(MassiveChunkMapCoordinate))
        {
            var coord = worldCoordinate.ToMassiveChunkCoordinate();
            return (TCoordinate)(object)coord;
        }
        // Any other IChunkCoordinate implementation reaches this throw.
        throw new NotSupportedException($"Coordinate type {typeof(TCoordinate).Name} is not supported");
    }

}
