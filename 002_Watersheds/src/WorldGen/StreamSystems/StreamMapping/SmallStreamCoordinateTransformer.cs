/*
 * Binds the generic stream-map coordinate conversions to small chunk coordinates by supplying a
 * 32-block chunk size. It also adds a helper that wraps a Vector2 as a pixel coordinate, mapping Y
 * onto the pixel Z axis.
 */
using System.Numerics;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Handles coordinate transformations between world space and stream map pixel space.
/// </summary>
public class SmallStreamCoordinateTransformer : StreamCoordinateTransformerBase<SmallChunkMapCoordinate>
{
    public SmallStreamCoordinateTransformer(SmallChunkMapCoordinate drainChunkCoordinate, int widthPixels, int heightPixels,
        int maxStreamSizeInChunks, int blockColumnsPerPixel = 1)
        : base(drainChunkCoordinate, widthPixels, heightPixels, maxStreamSizeInChunks, blockColumnsPerPixel)
    {
    }

    /// <summary>
    /// With BlockColumnsPerPixel at 1, one small chunk step moves 32 map pixels.
    /// </summary>
    protected override int GetChunkSize() => 32;

    /// <summary>
    /// Copies the values unchanged, with no rounding, centring or bounds check.
    /// </summary>
    public static PixelMapCoordinate Vector2ToMapCoordinate(Vector2 vector)
    {
        return new PixelMapCoordinate(vector.X, vector.Y);
    }

}
