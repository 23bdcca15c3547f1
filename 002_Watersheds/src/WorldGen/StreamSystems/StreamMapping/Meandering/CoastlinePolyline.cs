/*
 * Lays out a coast as one polyline (backward run reversed, then the anchor, then the forward run)
 * with a cumulative arc-length table, so any coast position can be named by a signed arc where 0
 * is the anchor. Build orders the points and fills the table. PositionAt turns a signed arc into a
 * point and tangent via FindSegment and interpolation. ProjectToArcLength goes the other way, and
 * both shift by MaxBackward so they agree.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;

/// <summary>
/// Shared coordinate system for a coast and its estuary. One polyline runs
/// linearly across the whole coast region: backward arc (negative) + anchor at 0
/// + forward arc (positive). Arc length is measured along the coast itself, so
/// agreeing stations along either bank carry identical arc values regardless of
/// which bank they lie on. A mouth at signed arc 0 is always on the coastline —
/// convergence is structural, not negotiated.
/// </summary>
public sealed class CoastlinePolyline
{
    private readonly Vector2[] points;
    /// <summary>
    /// cumulative[k] is the raw arc from points[0] to points[k]; it never decreases.
    /// </summary>
    private readonly float[] cumulative;

    private CoastlinePolyline(Vector2[] points, float[] cumulative, float anchorArc)
    {
        this.points = points;
        this.cumulative = cumulative;
        MaxBackward = anchorArc;
    }

    /// <summary>Arc length from the farthest backward point to the anchor.</summary>
    public float MaxBackward { get; }

    public IReadOnlyList<Vector2> Points => points;

    /// <summary>Null when the combined run is degenerate.</summary>
    public static CoastlinePolyline Build(
        Vector2 anchor,
        IReadOnlyList<Vector2> backward,
        IReadOnlyList<Vector2> forward)
    {
        var backCount = backward?.Count ?? 0;
        var forwardCount = forward?.Count ?? 0;
        var total = backCount + 1 + forwardCount;
        if (total < 2)
            return null;

        var points = new Vector2[total];
        var i = 0;
        // With backward [B1,B2] and forward [F1], the order becomes B2,B1,anchor,F1, putting the
        // anchor at index 2.
        for (var b = backCount - 1; b >= 0; b--)
            points[i++] = backward[b];
        var anchorIndex = i;
        points[i++] = anchor;
        for (var f = 0; f < forwardCount; f++)
            points[i++] = forward[f];

        var cumulative = new float[total];
        cumulative[0] = 0f;
        for (var k = 1; k < total; k++)
            cumulative[k] = cumulative[k - 1] + Vector2.Distance(points[k - 1], points[k]);

        // A run whose points all coincide has no length to measure along, so it is rejected.
        if (cumulative[^1] < 1e-4f)
            return null;

        return new CoastlinePolyline(points, cumulative, cumulative[anchorIndex]);
    }

    /// <summary>Clamped to the coast's full extent; always on the coastline.</summary>
    public Vector2 PositionAt(float signedArc, out Vector2 tangent)
    {
        // With MaxBackward 30 and total length 50, signed -40 becomes raw -10, which clamps to 0,
        // the first point.
        var arc = MaxBackward + signedArc;
        var total = cumulative[^1];
        arc = Math.Clamp(arc, 0f, total);

        var segment = FindSegment(arc);
        var segLength = cumulative[segment + 1] - cumulative[segment];
        // Zero-length segments give their start point and a UnitX tangent instead of dividing by
        // zero.
        var t = segLength > 1e-6f ? (arc - cumulative[segment]) / segLength : 0f;

        var a = points[segment];
        var b = points[segment + 1];
        tangent = segLength > 1e-6f ? Vector2.Normalize(b - a) : Vector2.UnitX;
        return Vector2.Lerp(a, b, t);
    }

    /// <summary>
    /// Signed arc length of the coast point nearest to p, plus that point and the
    /// coast tangent there.
    /// </summary>
    public float ProjectToArcLength(Vector2 p, out Vector2 onCoast, out Vector2 tangent)
    {
        var best = float.MaxValue;
        var bestArc = MaxBackward;
        onCoast = points[0];
        tangent = Vector2.UnitX;

        for (var i = 0; i < points.Length - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            var segment = b - a;
            var lenSq = segment.LengthSquared();
            // Clamping t keeps the closest point within the segment, so segment ends count as
            // candidates.
            var t = lenSq > 1e-6f ? Math.Clamp(Vector2.Dot(p - a, segment) / lenSq, 0f, 1f) : 0f;
            var q = a + segment * t;
            var dist = Vector2.DistanceSquared(p, q);
            // Strict less-than keeps the earlier segment on ties, such as at a vertex shared by
            // two segments.
            if (dist < best)
            {
                best = dist;
                bestArc = cumulative[i] + t * (cumulative[i + 1] - cumulative[i]);
                onCoast = q;
                tangent = lenSq > 1e-6f ? Vector2.Normalize(segment) : Vector2.UnitX;
            }
        }

        return bestArc - MaxBackward;
    }

    // First segment index i such that target lies at or before cumulative[i+1].
    private int FindSegment(float target)
    {
        for (var i = 0; i < cumulative.Length - 1; i++)
        {
            if (target <= cumulative[i + 1])
                return i;
        }
        // Reached only if target exceeds the last cumulative value, and returns the final segment.
        return cumulative.Length - 2;
    }
}
