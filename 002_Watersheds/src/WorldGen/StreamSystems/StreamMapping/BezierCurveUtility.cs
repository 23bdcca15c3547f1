/*
 * Turns an ordered run of mapped stream sections into a smooth Bezier curve in the stream map's
 * X/Z plane. Each section's streamMapCoordinate becomes a control point. ComputeCurve samples
 * evenly spaced curve parameters from start to end, and CalculateBezierPoint evaluates one
 * parameter; both use the same De Casteljau routine, which writes into a scratch buffer.
 */
using System;
using System.Numerics;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

public static class BezierCurveUtility
{
    /// <summary>
    /// Computes a Bezier curve through the given control points.
    /// Returns an array of scaled-pixel-map points along the curve, sampled at numPoints intervals.
    /// If there are fewer than 2 chunk points, returns the control points directly as the curve.
    /// </summary>
    public static Vector2[] ComputeCurve<TCoordinate>(StreamChunkSection<TCoordinate>[] chunkPoints, int numPoints)
        where TCoordinate : IChunkCoordinate
    {
        // A null or empty input yields an empty array instead of throwing.
        if (chunkPoints == null || chunkPoints.Length == 0)
        {
            return Array.Empty<Vector2>();
        }

        // Convert PixelMapCoordinates to Vector2 control points
        var controlPoints = ExtractControlPoints(chunkPoints);

        // A single control point comes back as a one-element array whatever numPoints is.
        if (controlPoints.Length < 2)
        {
            return controlPoints;
        }

        var result = new Vector2[numPoints];
        // One scratch buffer is reused for every sample, since DeCasteljau overwrites it entirely
        // each time.
        var scratch = new Vector2[controlPoints.Length];
        for (int i = 0; i < numPoints; i++)
        {
            // The ends are hit exactly: for numPoints 5, t runs 0, 0.25, 0.5, 0.75, 1, so the
            // first and last samples equal the first and last control points.
            float t = (float)i / (numPoints - 1);
            result[i] = DeCasteljau(controlPoints, scratch, t);
        }

        return result;
    }

    public static Vector2 CalculateBezierPoint<TCoordinate>(StreamChunkSection<TCoordinate>[] chunkPoints, float progressThroughCurve)
        where TCoordinate : IChunkCoordinate
    {
        var controlPoints = ExtractControlPoints(chunkPoints);
        var scratch = new Vector2[controlPoints.Length];
        // A progress of 0 gives the first control point and 1 gives the last; values in between
        // follow the same curve that ComputeCurve samples.
        return DeCasteljau(controlPoints, scratch, progressThroughCurve);
    }

    // Extracts the PixelMapCoordinate X, Z from each section as Vector2s. The 'Y' component is discarded.
    private static Vector2[] ExtractControlPoints<TCoordinate>(StreamChunkSection<TCoordinate>[] chunkPoints) where TCoordinate : IChunkCoordinate
    {
        var points = new Vector2[chunkPoints.Length];
        for (int i = 0; i < chunkPoints.Length; i++)
        {
            // Every section must have streamMapCoordinate set, because reading .Value on a null
            // nullable throws InvalidOperationException.
            var coord = chunkPoints[i].streamMapCoordinate!.Value;
            points[i] = new Vector2(coord.X, coord.Z);
        }
        return points;
    }

    /// <summary>
    /// Repeatedly blends neighbouring points at t until one is left. For (0,0), (2,2), (4,0) at t
    /// 0.5, level 1 gives (1,1) and (3,1), and level 2 gives (2,1).
    /// </summary>
    private static Vector2 DeCasteljau(Vector2[] controlPoints, Vector2[] scratch, float t)
    {
        var pointCount = controlPoints.Length;
        // Copies first so the caller's control points stay untouched; scratch must be at least as
        // long as controlPoints.
        Array.Copy(controlPoints, scratch, pointCount);

        for (int level = 1; level < pointCount; level++)
        {
            for (int i = 0; i < pointCount - level; i++)
            {
                scratch[i] = Vector2.Lerp(scratch[i], scratch[i + 1], t);
            }
        }

        return scratch[0];
    }
}
