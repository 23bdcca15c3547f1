/*
 * Binds the generic stream-map coordinate conversions to large chunk coordinates by supplying a
 * 64-block chunk size. It also adds a helper that wraps a Vector2 as a pixel coordinate, mapping Y
 * onto the pixel Z axis.
 */
using Watersheds.WorldGen.Coordinates;
using System.Numerics;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Handles coordinate transformations between world space and stream map pixel space.
/// </summary>
public class LargeStreamCoordinateTransformer : StreamCoordinateTransformerBase<LargeChunkMapCoordinate>
{
    public LargeStreamCoordinateTransformer(LargeChunkMapCoordinate drainChunkCoordinate, int widthPixels, int heightPixels,
        int maxStreamSizeInChunks, int blockColumnsPerPixel = 1)
        : base(drainChunkCoordinate, widthPixels, heightPixels, maxStreamSizeInChunks, blockColumnsPerPixel)
    {
    }

    /// <summary>
    /// With BlockColumnsPerPixel at 1, one large chunk step moves 64 map pixels.
    /// </summary>
    protected override int GetChunkSize() => 64;


    /// <summary>
    /// Copies the values unchanged, with no rounding, centring or bounds check.
    /// </summary>
    public static PixelMapCoordinate Vector2ToMapCoordinate(Vector2 vector)
    {
        return new PixelMapCoordinate(vector.X, vector.Y);
    }
}
