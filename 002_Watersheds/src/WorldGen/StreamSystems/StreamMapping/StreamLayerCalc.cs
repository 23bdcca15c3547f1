/*
 * Stamps stream paths into parallel pixel layers inside a rectangular window. For each brush tier,
 * it builds a scaled key once, walks the path at fixed spacing, and stamps a square brush at each
 * step. Each pixel keeps the values from the stamp with the highest key, so the key, proximity,
 * position ratio and path index layers always describe the same winning stamp. Only keys above a
 * threshold also write the path index.
 */
using System;
using System.Buffers;
using System.Numerics;
using Watersheds.Config;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Pure mathematical calculations for stream layer processing.
/// Separated from ModSystems (IBlockAccessor coupling) for testability.
/// </summary>
public static class StreamLayerCalc
{
    /// <summary>
    /// A key must be strictly greater than this to write pathIndexPixels.
    /// </summary>
    private const ushort BAND2_THRESHOLD = 43690;

    /// <summary>
    /// Dual-band stamp brush, one entry per tier.
    /// </summary>
    public sealed class ConsolidatedBrush
    {
        /// <summary>
        /// Each tier is stamped in turn along the whole path, restarting its own spacing walk.
        /// </summary>
        public Tier[] Tiers { get; init; } = null!;

        /// <summary>
        /// Every per-pixel array is indexed row-major by y*Size+x and must hold at least Size*Size
        /// entries.
        /// </summary>
        public sealed class Tier
        {
            /// <summary>
            /// Used for the window overlap test and to place the brush's top-left corner at the
            /// centre minus Radius.
            /// </summary>
            public int    Radius { get; init; }
            public int    Size { get; init; }
            /// <summary>
            /// Path distance between stamps; the walk only advances when it is above zero.
            /// </summary>
            public float  Spacing { get; init; }
            /// <summary>
            /// Copied per pixel into proximityPixels wherever this brush wins.
            /// </summary>
            public ushort[] ProximityPattern { get; init; } = null!;

            /// <summary>Linear 0..1 per brush pixel.</summary>
            public float[] KeyBase01 { get; init; } = null!;

            /// <summary>Linear 0..1 procedural falloff per pixel, scaled by the opacity at stamp time.</summary>
            public float[] KeyShape01 { get; init; } = null!;
        }
    }

    /// <summary>
    /// X0 and Y0 are absolute pixel positions of the buffer's first element. A pixel (x, y) lives
    /// at (y-Y0)*Stride+(x-X0), so Stride is the buffer row length and can exceed Width.
    /// </summary>
    public readonly record struct StampWindow(
        int X0,
        int Y0,
        int Width,
        int Height,
        int Stride);

    /// <summary>
    /// Stamp a dual-band consolidated section of a stream into accumulation buffers.
    /// For each brush tier, builds the key once from <see cref="ConsolidatedBrush.Tier.KeyBase01"/>
    /// plus <see cref="ConsolidatedBrush.Tier.KeyShape01"/> × <paramref name="opacity"/>, then stamps it along the points
    /// (proximity, position ratio, and <paramref name="pathIndex"/> on band-2 writes).
    /// </summary>
    public static void StampConsolidatedSection(
        Vector2[] points, int pointsStart, int pointsLength,
        StampWindow window,
        ConsolidatedBrush brush,
        ushort positionRatioQuantized, float opacity, ushort pathIndex,
        ushort[] winnerKeyPixels, ushort[] proximityPixels,
        ushort[] positionRatioPixels, ushort[] pathIndexPixels)
    {
        // Later tiers overwrite a pixel only where their key beats what earlier tiers left.
        foreach (var tier in brush.Tiers)
        {
            int  brushPixelCount = tier.Size * tier.Size;
            // The pool may return a larger array; only the first brushPixelCount entries are
            // filled and read.
            var  scaledKey = ArrayPool<ushort>.Shared.Rent(brushPixelCount);
            try
            {
                // Example: base 0.5, shape 0.5 and opacity 0.4 give 0.7*65535 = 45874.5, truncated
                // to 45874, which is above BAND2_THRESHOLD.
                for (int i = 0; i < brushPixelCount; i++)
                    scaledKey[i] = (ushort)(Math.Clamp(tier.KeyBase01[i] + opacity * tier.KeyShape01[i], 0f, 1f) * 65535f);

                float spacing = tier.Spacing;
                int endIdx = pointsStart + pointsLength;
                // Holds the distance from the current segment start to the next stamp. Starting at
                // zero stamps the first point.
                float remainingDist = 0;

                for (int i = pointsStart; i < endIdx - 1; i++)
                {
                    Vector2 p1 = points[i];
                    Vector2 p2 = points[i + 1];
                    float segLen = Vector2.Distance(p1, p2);

                    // The bound is inclusive, so a stamp landing exactly on a segment end is made.
                    // The leftover carries into the next segment, keeping spacing even across
                    // joints. Example: spacing 2 and two segments of length 3 put stamps at 0 and
                    // 2, then at 1 and 3 on the second segment.
                    while (spacing > 0 && remainingDist <= segLen)
                    {
                        // A zero-length segment stamps its start point only while remainingDist is
                        // 0.
                        float t = segLen > 0 ? remainingDist / segLen : 0;
                        Vector2 stampPoint = Vector2.Lerp(p1, p2, t);
                        if (StampIntersectsWindow(stampPoint, tier.Radius, window))
                            StampBrush(stampPoint, tier.Radius, tier.Size, scaledKey,
                                tier.ProximityPattern, positionRatioQuantized,
                                window,
                                winnerKeyPixels, proximityPixels, positionRatioPixels, pathIndexPixels,
                                pathIndex);
                        remainingDist += spacing;
                    }
                    remainingDist -= segLen;
                }

                // Stamps the final point, which the spacing walk usually misses. A section of one
                // point writes nothing, because the walk loop does not run either.
                if (pointsLength > 1)
                {
                    Vector2 lastPoint = points[endIdx - 1];
                    if (StampIntersectsWindow(lastPoint, tier.Radius, window))
                        StampBrush(lastPoint, tier.Radius, tier.Size, scaledKey,
                            tier.ProximityPattern, positionRatioQuantized,
                            window,
                            winnerKeyPixels, proximityPixels, positionRatioPixels, pathIndexPixels,
                            pathIndex);
                }
            }
            finally
            {
                // Returned in finally so an exception while stamping does not leak the rented
                // array.
                ArrayPool<ushort>.Shared.Return(scaledKey);
            }
        }
    }

    /// <summary>Quick AABB test: does a stamp centered at <paramref name="center"/> overlap the window?</summary>
    static bool StampIntersectsWindow(Vector2 center, int radiusPixels, StampWindow window)
    {
        // Inclusive edges, so a brush that only touches the window still passes; StampBrush clips
        // it.
        return center.X + radiusPixels >= window.X0
            && center.X - radiusPixels <= window.X0 + window.Width
            && center.Y + radiusPixels >= window.Y0
            && center.Y - radiusPixels <= window.Y0 + window.Height;
    }

    /// <summary>
    /// Stamps a single radial brush centered at <paramref name="center"/> with dual-band semantics.
    /// Writes only within <paramref name="window"/>. Index arithmetic uses <see cref="StampWindow.Stride"/>.
    /// </summary>
    static void StampBrush(
        Vector2 center, int radiusPixels, int brushSize,
        ushort[] scaledKey, ushort[] proximityPattern,
        ushort positionRatioQuantized, StampWindow window,
        ushort[] winnerKeyPixels, ushort[] proximityPixels,
        ushort[] positionRatioPixels, ushort[] pathIndexPixels, ushort pathIndex)
    {
        // Compute overlapping rectangle between brush and window (absolute buffer coords)
        float brushLeft = center.X - radiusPixels;
        float brushTop = center.Y - radiusPixels;
        // Ceiling picks the first whole pixel at or right of the brush edge, then clamps it to the
        // window.
        int absX0 = Math.Max(window.X0, (int)MathF.Ceiling(brushLeft));
        int absY0 = Math.Max(window.Y0, (int)MathF.Ceiling(brushTop));
        // Example: centre X 10.3, radius 3 gives a left edge of 7.3, absX0 8, and an offset of
        // (int)0.7 = 0, so brush column 0 lands on pixel 8.
        int brushOffsetX = (int)(absX0 - brushLeft);
        int brushOffsetY = (int)(absY0 - brushTop);
        // This is the smaller of the window columns left and the brush columns left. A zero or
        // negative value skips the loop.
        int pixelsX = Math.Min(window.X0 + window.Width - absX0, brushSize - brushOffsetX);
        int pixelsY = Math.Min(window.Y0 + window.Height - absY0, brushSize - brushOffsetY);

        for (int row = 0; row < pixelsY; row++)
        {
            int brushIdx = (brushOffsetY + row) * brushSize + brushOffsetX;
            // Rows advance by Stride, while columns within a row advance by one via writeIdx++.
            int writeIdx = (absY0 - window.Y0 + row) * window.Stride + (absX0 - window.X0);
            for (int col = 0; col < pixelsX; col++)
            {
                ushort keyValue = scaledKey[brushIdx];
                // Strictly greater, so on a tie the earlier stamp keeps the pixel; restamping the
                // same key changes nothing.
                if (keyValue > winnerKeyPixels[writeIdx])
                {
                    winnerKeyPixels[writeIdx] = keyValue;
                    proximityPixels[writeIdx] = proximityPattern[brushIdx];
                    positionRatioPixels[writeIdx] = positionRatioQuantized;
                    // A null pathIndexPixels buffer is allowed and simply skipped.
                    if (pathIndexPixels != null && keyValue > BAND2_THRESHOLD)
                        pathIndexPixels[writeIdx] = pathIndex;
                }
                brushIdx++;
                writeIdx++;
            }
        }
    }
}
