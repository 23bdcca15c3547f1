/*
 * Geometry for a stream path held as an array of 2D points, where a separate length lets callers
 * use only the front of a larger reusable buffer. Tangent estimation feeds the rest: curvature
 * compares unit tangents on either side of a point, the bitangent turns a tangent a quarter turn,
 * and the turn-angle prefix sums signed angles between consecutive segments. Resampling writes an
 * evenly spaced copy into a caller buffer and returns its count. Degenerate directions normalize
 * to the unit X vector, so outputs stay finite.
 */
using System.Numerics;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;

public static class MeanderingMath {
    /// <summary>
    /// Calculates the tangent vector (local flow direction) at a specific index.
    /// </summary>
    public static Vector2 CalculateTangent(Vector2[] points, int index, int lookAroundDistance) {
        return CalculateTangent(points, points.Length, index, lookAroundDistance);
    }

    public static Vector2 CalculateTangent(Vector2[] points, int pointsLength, int index, int lookAroundDistance) {
        lookAroundDistance = Math.Max(1, lookAroundDistance);

        // Interior points use a centred difference and endpoints a one-sided one; an index out of
        // range, or a path of one point or none, gets the unit X vector.
        if (index > 0 && index < pointsLength - 1) {
            if (lookAroundDistance == 1) {
                var simpleTangent = points[index + 1] - points[index - 1];
                return SafeNormalize(simpleTangent);
            }

            Vector2 avgTangent = Vector2.Zero;
            int tangentCount = 0;
            // Sums chords from index-offset to index+offset with both ends clamped into the path,
            // so index 1 with window 3 adds chords 0→2, 0→3 and 0→4; longer chords weigh more
            // because they are summed before normalizing.
            for (int offset = 1; offset <= lookAroundDistance; offset++) {
                int prevIdx = Math.Max(0, index - offset);
                int nextIdx = Math.Min(pointsLength - 1, index + offset);
                if (prevIdx != nextIdx) {
                    avgTangent += points[nextIdx] - points[prevIdx];
                    tangentCount++;
                }
            }
            if (tangentCount > 0 && avgTangent.LengthSquared() > 0.0001f) {
                return SafeNormalize(avgTangent);
            }

            Vector2 directionToNext = points[index + 1] - points[index - 1];
            return SafeNormalize(directionToNext);
        }

        // Index 0 of a 10-point path with window 3 points from point 0 toward point 3.
        if (index == 0 && pointsLength > 1) {
            int futureIdx = Math.Min(pointsLength - 1, lookAroundDistance);
            var forward = points[futureIdx] - points[0];
            return SafeNormalize(forward);
        }

        if (index == pointsLength - 1 && pointsLength > 1) {
            int pastIdx = Math.Max(0, (pointsLength - 1) - lookAroundDistance);
            var backward = points[index] - points[pastIdx];
            return SafeNormalize(backward);
        }

        return Vector2.UnitX;
    }

    /// <summary>
    /// Squared lengths below 1e-12, or NaN or infinite ones, yield the unit X vector, so coincident
    /// points never produce NaN directions.
    /// </summary>
    private static Vector2 SafeNormalize(Vector2 vector) {
        float lengthSquared = vector.LengthSquared();
        if (!float.IsFinite(lengthSquared) || lengthSquared < 1e-12f) {
            return Vector2.UnitX;
        }

        return vector / MathF.Sqrt(lengthSquared);
    }

    /// <summary>
    /// Calculates the bitangent (perpendicular) vector to a given tangent.
    /// </summary>
    public static Vector2 CalculateBitangent(Vector2 tangent) {
        // Turns the tangent a quarter turn counterclockwise, so (1,0) becomes (0,1), which is to
        // the left of travel when Y points up.
        return new Vector2(-tangent.Y, tangent.X);
    }

    /// <summary>
    /// Calculates a signed curvature indicator (1/m) for the given point.
    /// Sign: Positive for left-hand turns, Negative for right-hand turns.
    /// Uses discrete derivatives with tangents averaged over a neighbor window, lag-corrected so
    /// the turning direction lines up with downstream bitangent offsets.
    /// </summary>
    public static float CreateCurvatureForPoint(Vector2[] points, int pointIndex, int lookAroundDistance) {
        return CreateCurvatureForPoint(points, points.Length, pointIndex, lookAroundDistance);
    }

    public static float CreateCurvatureForPoint(Vector2[] points, int pointsLength, int pointIndex, int lookAroundDistance) {
        if (pointsLength < 3 || pointIndex < 1 || pointIndex >= pointsLength - 1)
            return 0.0f;

        lookAroundDistance = Math.Max(1, lookAroundDistance);
        int prevIndex = Math.Max(0, pointIndex - lookAroundDistance);
        int nextIndex = Math.Min(pointsLength - 1, pointIndex + lookAroundDistance);

        Vector2 prevTangent = CalculateTangent(points, pointsLength, prevIndex, 1);
        Vector2 nextTangent = CalculateTangent(points, pointsLength, nextIndex, 1);

        float pathLength = 0.0f;
        for (int i = prevIndex; i < nextIndex; i++) {
            pathLength += Vector2.Distance(points[i], points[i + 1]);
        }

        if (pathLength < 1e-4f) return 0.0f;

        Vector2 deltaTangent = nextTangent - prevTangent;

        // Gives turning per unit distance: tangents (1,0) and (0,1) differ by (-1,1), length about
        // 1.414, which over a path of length 2 gives about 0.707. Paths shorter than 1e-4 return
        // zero instead.
        float curvatureMagnitude = deltaTangent.Length() / pathLength;

        // Sign comes from the current tangent so downstream bitangent offsets see a lag-aligned cue.
        Vector2 currentTangent = CalculateTangent(points, pointsLength, pointIndex, 1);
        float cross = currentTangent.X * deltaTangent.Y - currentTangent.Y * deltaTangent.X;

        // A positive cross of the current tangent with the tangent change means a left turn; a NaN
        // cross fails the comparison and gives the negative value.
        return !(cross >= 0.0f) ? -curvatureMagnitude : curvatureMagnitude;
    }

    /// <summary>
    /// Fills <paramref name="output"/> with a prefix sum of signed turn angles in radians.
    /// Each entry is the total signed angle accumulated from points 0..i, computed with
    /// high-precision atan2 against normalized tangents. Entry 0 is zero; matches
    /// <paramref name="length"/> for fixed-size buffers.
    /// </summary>
    public static void BuildTurnAnglePrefix(Vector2[] points, int length, float[] output) {
        if (points == null || output == null || length <= 0) return;

        output[0] = 0f;
        if (length < 3) {
            for (int i = 1; i < length; i++) output[i] = 0f;
            return;
        }

        var prevTangent = SafeNormalize(points[1] - points[0]);
        float cumulative = 0f;

        // Adds the signed angle, within -π to π, between the segments entering and leaving point
        // i. Example: (0,0),(1,0),(1,1) turns +π/2 at point 1, giving 0, π/2, π/2, since the last
        // point repeats the final total.
        for (int i = 1; i < length - 1; i++) {
            var nextTangent = SafeNormalize(points[i + 1] - points[i]);

            float cross = prevTangent.X * nextTangent.Y - prevTangent.Y * nextTangent.X;
            float dot = Vector2.Dot(prevTangent, nextTangent);
            float angle = MathF.Atan2(cross, dot);

            cumulative += angle;
            output[i] = cumulative;
            prevTangent = nextTangent;
        }
        output[length - 1] = cumulative;
    }

    /// <summary>
    /// Zero or one point is copied as is; otherwise outputBuffer needs at least one slot. Returns
    /// the number of points written.
    /// </summary>
    public static int ResamplePointsIntoBuffer(Vector2[] points, int pointsLength, Vector2[] outputBuffer, float targetSpacing) {
        if (pointsLength < 2) {
            Array.Copy(points, outputBuffer, pointsLength);
            return pointsLength;
        }

        int outCount = 0;
        outputBuffer[outCount++] = points[0];

        float distAccumulator = 0f;

        for (int i = 1; i < pointsLength; i++) {
            Vector2 currentPos = points[i - 1];
            Vector2 targetPos = points[i];
            float segmentDist = Vector2.Distance(currentPos, targetPos);

            distAccumulator += segmentDist;

            // One slot stays free so the end point can still be appended, and a non-finite total
            // stops emitting.
            while (distAccumulator >= targetSpacing && float.IsFinite(distAccumulator) && outCount < outputBuffer.Length - 1) {
                float overshoot = distAccumulator - targetSpacing;
                // Spacing 3 on a 10-unit segment gives overshoot 7 and lerp 0.3, a point 3 units
                // along; the next pass has overshoot 4 over the remaining 7 units, so lerp 3/7
                // places a point 3 units further.
                float lerpAmount = segmentDist > 0.0001f ? 1.0f - (overshoot / segmentDist) : 0f;

                var newPoint = Vector2.Lerp(currentPos, targetPos, lerpAmount);

                outputBuffer[outCount++] = newPoint;

                currentPos = newPoint;
                segmentDist = overshoot;
                distAccumulator = overshoot;
            }
        }

        // Appends the true end point when the last emitted point is more than 0.01 away from it
        // and room remains.
        if (outCount < outputBuffer.Length && Vector2.Distance(outputBuffer[outCount - 1], points[pointsLength - 1]) > 0.01f) {
            outputBuffer[outCount++] = points[pointsLength - 1];
        }

        return outCount;
    }

    public static float DeriveOmegaFromSinuosity(float sinuosity) {
        // Clamped linear map: sinuosity 1.07 or less gives 0, and 1.55 gives 1.
        float omega = (sinuosity - 1.07f) / 0.48f;
        return Math.Max(0f, omega);
    }
}
