/*
 * Turns a stream polyline, ordered from the mouth at index 0 to the source at the last index, into
 * a meandering course over a number of iterations. Each iteration runs a fixed pipeline between
 * two pooled buffers that swap roles after every stage: sine-and-curvature displacement along the
 * bitangent, an arc-length growth clamp, a pull toward a reference path on steep ground, fades
 * back toward the original Bézier path at mouth and source (with optional drain migration along a
 * shore or coastline), oxbow cutting, weighted smoothing, repair of non-finite points and adaptive
 * resampling. Amplitude, wavelength and bed width all come from one model that interpolates config
 * values by distance from the source, so displacement, smoothing and oxbow thresholds stay in
 * proportion to each other. The oxbow pass uses a thread-local spatial hash plus per-call bridge
 * links and arc corrections, so loops are cut without renumbering points until a final compaction.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Watersheds.Config;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;

/// <summary>
/// All working state lives in locals except the logger and the two thread-static oxbow scratch
/// fields, so concurrent calls on different threads do not share buffers.
/// </summary>
public static class MeanderingAlgorithm
{
    /// <summary>
    /// Optional sink for degenerate-geometry diagnostics from <see cref="ApplyMeandering"/>.
    /// </summary>
    public static Action<string>? NonFinitePointLogger { get; set; }

    /// <summary>
    /// Microprofile breakdown of a single <see cref="ApplyMeandering"/> call. Only populated when the caller
    /// passes a non-null instance.
    /// </summary>
    public class MeanderingProfile
    {
        /// <summary>
        /// Every field is increased with += once per iteration and never reset here, so a reused
        /// instance keeps accumulating totals across several calls.
        /// </summary>
        public double SineGenerationTimeMs { get; set; }
        public double BitangentDisplacementTimeMs { get; set; }
        public double OxbowCutoffTimeMs { get; set; }
        public double SmoothingTimeMs { get; set; }
        public double BlendStepsTimeMs { get; set; }
        public double ResampleTimeMs { get; set; }
    }

    /// <summary>
    /// Hard cap on the number of curve points after resampling, as a multiple of the
    /// Bézier control point count. Keeps downstream passes (blending, smoothing,
    /// <see cref="MeanderingMath.ResamplePointsIntoBuffer"/>) bounded in work.
    /// </summary>
    private const int MaxCurvePointGrowthFactor = 10;

    /// <summary>Absolute floor applied to the hard cap so short Bézier paths still have room to oxbow.</summary>
    private const int MinCurvePointCap = 4096;

    /// <summary>
    /// Per-iteration cap on arc-length growth caused by meander displacement, expressed as a factor
    /// (1.2 = path may grow at most 20% longer). Prevents pathologically sharp displaced polylines
    /// whose cumulative length explodes before oxbow detection even runs.
    /// </summary>
    private const float MaxArcLengthGrowthPerIteration = 1.2f;

    /// <summary>
    /// Defensive cap on how far the perpendicular meander displacement (both the tangent-sine and the
    /// curvature components) is allowed to push a single point from its pre-iteration position, expressed
    /// as a multiple of the local meander amplitude.
    /// </summary>
    private const float MaxDisplacementAmplitudeFactor = 4.0f;

    /// <summary>
    /// Per-thread reusable dictionary from packed cell keys to lists of segment-start indices;
    /// [ThreadStatic] gives each thread its own instance, and ReturnOxbowGridToPool empties it at
    /// the end of every DetectAndCutOxbows call.
    /// </summary>
    [System.ThreadStatic] private static Dictionary<long, List<int>>? _oxbowGridScratch;
    /// <summary>
    /// Per-thread stack of emptied cell lists; RentOxbowCell pops from it and ReturnOxbowGridToPool
    /// pushes every list of the grid back, so lists survive between calls on the same thread.
    /// </summary>
    [System.ThreadStatic] private static Stack<List<int>>? _oxbowCellPool;

    /// <summary>
    /// Main entry point for applying meandering to a stream path
    /// </summary>
    /// <param name="steepBlendReferencePoints">
    /// Optional separate reference path for the steep-terrain blend. When provided, the steep
    /// blend targets these points instead of <paramref name="originalBezierPoints"/>. For
    /// distributary fragments, pass the parent's full path so the fragment path still biases
    /// toward the main stream channel.
    /// </param>
    public static Vector2[] ApplyMeandering(Vector2[] streamPathPoints, int numIterations,
                                            int chunkPointCount, float streambedWidthAtAnchor,
                                            float pixelScaleFactor, float mouthFadeDistance,
                                            float sourceFadeDistance,
                                            Func<Vector2, float> heightDifferenceCallback,
                                            Vector2[]? originalBezierPoints,
                                            bool isBraided = false,
                                            MeanderingProfile? profile = null,
                                            bool directionFlipped = false,
                                            bool allowDrainMigration = false,
                                            Func<Vector2, float>? drainTerrainHeightCallback = null,
                                            float seaLevel = 0f,
                                            Func<Vector2, Vector2?>? shoreTangentCallback = null,
                                            bool drainsIntoOcean = true,
                                            CoastlinePolyline? drainCoastline = null,
                                            Vector2[]? steepBlendReferencePoints = null,
                                            float resamplePointSpacingMultiplier = 1.0f)
    {

        // With fewer than three points there is no interior point to displace; the caller's own
        // array comes back, not a copy, and the same holds for the check below.
        if (streamPathPoints.Length < 3)
            return streamPathPoints; // Need at least 3 points for meandering

        // The anchor length is the divisor in DistanceFromSourceScalar and the chunk point count
        // scales every distance, so either being non-positive skips meandering entirely.
        var anchorLength = WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH;
        if (chunkPointCount <= 0 || anchorLength <= 0)
            return streamPathPoints;

        // Only used to pick the minimum bed width below; every other branch of the algorithm takes
        // isBraided directly.
        var streamType = isBraided ? StreamType.Braided : StreamType.Meandering;

        // The resample spacing multiplier never goes below 1.
        resamplePointSpacingMultiplier = MathF.Max(1f, resamplePointSpacingMultiplier);

        // Base point spacing is the configured curve-point spacing, scaled by pixel scale and
        // the per-chunk fidelity multiplier. Displacement amplitudes are not scaled by fidelity.
        float basePointSpacing = WatershedsConfigAccess.CURVE_POINT_SPACING * pixelScaleFactor * resamplePointSpacingMultiplier;
        // Lower bound for the adaptive resample spacing.
        float tightenedPointSpacing = 0.5f * resamplePointSpacingMultiplier;

        // Scaled by the pixel scale so it lives in the same pixel space as the path; it is the
        // width StreambedWidthAt returns at the source end (distance 0).
        float minimumBedWidthPx = WatershedsConfigAccess.STREAM_MINIMUM_BED_WIDTH(streamType) * pixelScaleFactor;

        // Braided streams draining into the ocean fan out their displacement near the mouth.
        float distributaryFanStrength = (isBraided & drainsIntoOcean) ? (float)WatershedsConfigAccess.BRAIDED_DISTRIBUTARY_FAN_STRENGTH : 1f;
        // A fan strength of exactly 1 or a fan distance of zero, which is always the case for
        // non-braided streams, turns the fan boost off in ApplyIncrementalMeanderDisplacement; the
        // distance is in pixels like the arc lengths it is compared against.
        float distributaryFanDistance = (isBraided ? WatershedsConfigAccess.BRAIDED_DISTRIBUTARY_FAN_DISTANCE : 0f) * pixelScaleFactor;

        // Hard cap on curve point growth. Prevents runaway self-intersection/oxbow cascades
        // from producing pathologically dense paths that would then OOM in
        // MeanderingMath.ResamplePointsIntoBuffer or spend unbounded time in the blend/smooth passes.
        int estimatedOriginalCurvePoints;
        // The cap is based on the Bézier control points when they are supplied, otherwise on the
        // incoming path length.
        if (originalBezierPoints is { Length: > 0 })
            estimatedOriginalCurvePoints = originalBezierPoints.Length;
        else
            estimatedOriginalCurvePoints = streamPathPoints.Length;
        // Example: 300 points give max(4096, 3000) = 4096; 1000 points give 10000. The same cap
        // also sets the floor on resample spacing further down.
        int maxCurvePoints = Math.Max(MinCurvePointCap, estimatedOriginalCurvePoints * MaxCurvePointGrowthFactor);

        // Rent all iteration buffers up front: the working input buffer must hold at least
        // streamPathPoints.Length (ApplyIncrementalMeanderDisplacement writes output[pointsLength - 1]),
        // and the pre-loop ResamplePointsIntoBuffer can legally return up to maxCurvePoints + 8 points,
        // which is the max size the inner loop's output / smoothed / resampled buffers will ever need.
        int maxBufferSize = Math.Max(streamPathPoints.Length, maxCurvePoints) + 8;
        // ArrayPool may hand back arrays longer than requested, so every stage works from the
        // explicit workingLength and never from the .Length of these buffers. Both are returned in
        // the finally block, including when a stage throws.
        var bufferA = ArrayPool<Vector2>.Shared.Rent(maxBufferSize);
        var bufferB = ArrayPool<Vector2>.Shared.Rent(maxBufferSize);
        // Only bufferA starts with data; bufferB is scratch that the first stage writes.
        Array.Copy(streamPathPoints, bufferA, streamPathPoints.Length);
        int workingLength = streamPathPoints.Length;

        // With no explicit steep reference, the first iteration blends toward the original Bézier
        // points; after iteration 0 this is replaced by a snapshot of the first meandered result.
        var steepReferenceBuffer = steepBlendReferencePoints ?? originalBezierPoints;

        try
        {
        // A non-positive numIterations skips the loop and returns a fresh copy of the input. Each
        // stage reads bufferA and writes bufferB, and the tuple swap makes that output the next
        // stage's input; leaving out a swap would feed the previous stage's data forward.
        for (int iteration = 0; iteration < numIterations; iteration++)
        {
            // Wall-clock DateTime.Now stamps are taken even when no profile is passed.
            var tApplyIter = DateTime.Now;

            // Stage 1: Incremental meander displacement. Reads bufferA, writes bufferB.
            ApplyIncrementalMeanderDisplacement(bufferA, workingLength, bufferB,
                                                 chunkPointCount, streambedWidthAtAnchor, minimumBedWidthPx, isBraided, directionFlipped,
                                                 distributaryFanStrength, distributaryFanDistance);

            // Guard against runaway arc-length growth before Stage 2 detects oxbows. Clamps
            // the displaced buffer toward its pre-displacement positions if the total
            // polyline grew past the per-iteration budget.
            LimitArcLengthGrowth(bufferA, bufferB, workingLength, MaxArcLengthGrowthPerIteration);

            // Swap so bufferA holds the moved-in-place path for the remaining stages
            (bufferA, bufferB) = (bufferB, bufferA);

            if (profile != null)
            {
                double iterMs = (DateTime.Now - tApplyIter).TotalMilliseconds;
                // The stage 1 duration, covering both displacement and the growth clamp, is added
                // to the sine and the bitangent fields alike, so the two carry the same total.
                profile.SineGenerationTimeMs += iterMs;
                profile.BitangentDisplacementTimeMs += iterMs;
            }

            var tBlendStart = DateTime.Now;

            // Stage 2: Blend toward reference in steep terrain. Unless a separate reference was
            // supplied, the reference is the iteration-0 result for all iterations after the first.
            BlendToReferenceInSteepTerrain(bufferA, workingLength, bufferB, steepReferenceBuffer,
                                            heightDifferenceCallback, isBraided);
            (bufferA, bufferB) = (bufferB, bufferA);

            // Stage 3: Blend toward original near mouth, optionally migrating the drain.
            BlendToOriginalNearMouth(bufferA, workingLength, bufferB, originalBezierPoints,
                                      mouthFadeDistance, isBraided, pixelScaleFactor,
                                      allowDrainMigration, drainTerrainHeightCallback,
                                      seaLevel, shoreTangentCallback, drainCoastline);
            (bufferA, bufferB) = (bufferB, bufferA);

            // Stage 4: Blend toward original near source (slope bias proxy).
            BlendToOriginalNearSource(bufferA, workingLength, bufferB, originalBezierPoints,
                                       sourceFadeDistance);
            (bufferA, bufferB) = (bufferB, bufferA);

            if (profile != null)
                profile.BlendStepsTimeMs += (DateTime.Now - tBlendStart).TotalMilliseconds;

            // Stage 5: Detect and cut off oxbows (self-intersections).
            var tOxbowStart = DateTime.Now;
            // Cuts per iteration are capped by config so a dense, heavily looped path cannot spend
            // unbounded time here; DetectAndCutOxbows compacts bufferA in place and shortens
            // workingLength through the ref.
            int oxbowMaxCuts = isBraided ? WatershedsConfigAccess.BRAIDED_MAX_OXBOW_CUT_ATTEMPTS : WatershedsConfigAccess.MEANDERING_MAX_OXBOW_CUT_ATTEMPTS;
            DetectAndCutOxbows(bufferA, ref workingLength, chunkPointCount, streambedWidthAtAnchor, minimumBedWidthPx, isBraided, oxbowMaxCuts);

            if (profile != null)
                profile.OxbowCutoffTimeMs += (DateTime.Now - tOxbowStart).TotalMilliseconds;

            // Stage 6: Weighted smoothing pass before resampling. Reads bufferA, writes bufferB.
            var tStageSix = DateTime.Now;
            // Recomputed after the cuts because both the point count and the arc lengths have
            // changed; it is the smallest amplitude over up to 20 samples along the path.
            float currentMinAmplitudePx = CalculateMinimumAmplitude(bufferA, workingLength, chunkPointCount,
                                                                     streambedWidthAtAnchor, minimumBedWidthPx, isBraided);
            int targetSmoothingWindowRadius;
            // The window spans about two minimum amplitudes' worth of points. Example: amplitude 6
            // px and spacing 2 px give radius 6; with a configured radius of 4 the Min/Max below
            // picks 4, and never less than 1. The 0.0001 guard keeps a zero spacing out of the
            // division.
            if (basePointSpacing > 0.0001f)
                targetSmoothingWindowRadius = (int)( 2 *currentMinAmplitudePx / basePointSpacing);
            else
                targetSmoothingWindowRadius = 1;
            int configuredSmoothingWindowRadius = isBraided ? WatershedsConfigAccess.BRAIDED_SMOOTHING_WINDOW_RADIUS : WatershedsConfigAccess.MEANDERING_SMOOTHING_WINDOW_RADIUS;
            // Cap by the window that still fits inside the current displacement amplitude at the
            // narrowest cross-section.
            float smoothingStrength = isBraided ? WatershedsConfigAccess.BRAIDED_SMOOTHING_STRENGTH : WatershedsConfigAccess.MEANDERING_SMOOTHING_STRENGTH;
            int smoothingWindowRadius = Math.Max(1, Math.Min(configuredSmoothingWindowRadius, targetSmoothingWindowRadius));
            // SmoothPathInto needs non-aliased buffers, which the two separately rented arrays
            // provide.
            SmoothPathInto(bufferA, workingLength, bufferB, smoothingWindowRadius, smoothingStrength);
            (bufferA, bufferB) = (bufferB, bufferA);
            if (profile != null)
                profile.SmoothingTimeMs += (DateTime.Now - tStageSix).TotalMilliseconds;

            // Defensive guard: repair any non-finite positions before resampling, so the
            // resampler never walks segments toward infinity.
            int repairedNonFiniteCount = SanitizeNonFinitePoints(bufferA, workingLength);
            // Only reports; the points have already been repaired in place. With no logger set the
            // invoke is skipped, and an all-non-finite path reports nothing because
            // SanitizeNonFinitePoints returns zero for it.
            if (repairedNonFiniteCount > 0)
            {
                NonFinitePointLogger?.Invoke(
                    $"Watersheds meandering: repaired {repairedNonFiniteCount} non-finite curve point(s) " +
                    $"on iteration {iteration + 1}/{numIterations} ({workingLength} points, isBraided={isBraided}). " +
                    "Prevented a stream from stretching to the map corner or overrunning the resampler.");
            }

            // Resample bufferA into bufferB so the next iteration reads a uniformly-spaced path.
            var tStageEight = DateTime.Now;

            // Adaptive spacing: as the stream's predicted amplitude approaches or exceeds the base
            // spacing, the sample-to-sample modifications become visible kinks. Instead of letting
            // amplitude exceed (and thus be clipped by) the base spacing, tighten the final spacing.
            // The result is self-limiting: tighter spacing -> smaller displacements -> next iteration's
            // amplitude shrinks -> we walk back up to basePointSpacing once the need for tightening passes.
            float predictedAmplitudePx = CalculateMinimumAmplitude(bufferA, workingLength,
                chunkPointCount, streambedWidthAtAnchor, minimumBedWidthPx, isBraided);
            // Example: base spacing 2 px and predicted amplitude 4 px give min(2, 4/4) = 1 px,
            // floored at the tightened spacing of 0.5 times the multiplier. Amplitudes of 8 px or
            // more leave the base spacing unchanged.
            float targetPointSpacing = Math.Max(tightenedPointSpacing,
                Math.Min(basePointSpacing, predictedAmplitudePx / MaxDisplacementAmplitudeFactor));

            // Guard against pathologically tight spacing producing massive point counts. Keep the
            // resample output at or below the hard cap.
            float preResampleTotalLength = ComputeArcLength(bufferA, workingLength);
            // Floor that keeps the resampled count near maxCurvePoints. Example: a 10000 px path
            // with a cap of 4096 forces a spacing of at least 10000/4094 ≈ 2.44 px, even when the
            // adaptive value was smaller. A zero-length path leaves the spacing as computed.
            if (preResampleTotalLength > 0)
                targetPointSpacing = Math.Max(targetPointSpacing, preResampleTotalLength / (maxCurvePoints - 2));

            // The resampler returns the new point count, which becomes workingLength for the next
            // iteration and for the final copy.
            workingLength = MeanderingMath.ResamplePointsIntoBuffer(bufferA, workingLength, bufferB, targetPointSpacing);
            (bufferA, bufferB) = (bufferB, bufferA);

            if (profile != null)
                profile.ResampleTimeMs += (DateTime.Now - tStageEight).TotalMilliseconds;

            // Taken once, after the first full iteration, and only when a later iteration will use
            // it; from then on steep-terrain blending targets this first meandered path rather
            // than the Bézier points.
            if (iteration == 0 && steepBlendReferencePoints is null && numIterations > 1)
            {
                steepReferenceBuffer = new Vector2[workingLength];
                Array.Copy(bufferA, steepReferenceBuffer, workingLength);
            }
        }

        // The result is a new array of exactly workingLength points, copied before the finally
        // block hands the pooled buffers back.
        var result = new Vector2[workingLength];
        Array.Copy(bufferA, result, workingLength);
        return result;
        }
        finally
        {
            // clearArray false leaves old Vector2 data in the pooled arrays; a later renter sees
            // whatever was last written there.
            ArrayPool<Vector2>.Shared.Return(bufferA, clearArray: false);
            ArrayPool<Vector2>.Shared.Return(bufferB, clearArray: false);
        }
    }

    /// <summary>
    /// Computes the total arc length of a path.
    /// </summary>
    private static float ComputeArcLength(Vector2[] path, int length)
    {
        // Sum of segment lengths over the first length points; fewer than two points give 0.
        float total = 0f;
        for (int i = 1; i < length; i++)
            total += Vector2.Distance(path[i - 1], path[i]);
        return total;
    }

    /// <summary>
    /// Returns true when <paramref name="point"/> has finite x and y components.
    /// </summary>
    private static bool IsFinite(Vector2 point)
    {
        // NaN and both infinities fail float.IsFinite, so either component being one of them marks
        // the whole point.
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }

    /// <summary>
    /// Replaces any non-finite entries in the first <paramref name="length"/> points of
    /// <paramref name="path"/>: the prefix before the first finite point is back-filled with that
    /// point, and later non-finite entries carry forward the previous point. Returns the number
    /// of entries that needed repair.
    /// </summary>
    private static int SanitizeNonFinitePoints(Vector2[] path, int length)
    {
        // Locate the first finite point. If none exist the path cannot be repaired without
        // re-seeding it, which is the caller's responsibility.
        int firstFiniteIndex = -1;
        // Example: [NaN, A, ∞, B] finds A at index 1, back-fills index 0 and forward-fills index 2
        // from A, giving [A, A, A, B] and a count of 2.
        for (int i = 0; i < length; i++)
        {
            if (IsFinite(path[i]))
            {
                firstFiniteIndex = i;
                break;
            }
        }
        // A path with no finite point is left untouched and reports zero repairs.
        if (firstFiniteIndex < 0)
            return 0;

        int repaired = 0;

        // Back-fill the prefix with the first finite point so the path still starts at a real position.
        for (int i = 0; i < firstFiniteIndex; i++)
        {
            path[i] = path[firstFiniteIndex];
            repaired++;
        }

        // Forward-fill any subsequent non-finite runs with the last finite point we saw.
        for (int i = firstFiniteIndex + 1; i < length; i++)
        {
            if (!IsFinite(path[i]))
            {
                // path[i - 1] is already finite here, because the prefix was filled and every
                // earlier index was finite or repaired, so a whole run of bad points takes the
                // same last good point.
                path[i] = path[i - 1];
                repaired++;
            }
        }

        return repaired;
    }

    /// <summary>
    /// Distance from the source as a scalar multiplier of anchor length.
    /// Computed arithmetically from the position ratio rather than via arc-length.
    /// </summary>
    private static float DistanceFromSourceScalar(float positionRatio, int chunkPointCount)
    {
        // Index 0 is the mouth, so ratio 0 gives the largest distance. Example: 200 chunk points,
        // anchor length 100 and ratio 0.25 give 150/100 = 1.5. Nothing clamps the result, so
        // values above 1 push the width, sinuosity and wavelength interpolations below past their
        // anchor values.
        float distFromSource = (1 - positionRatio) * chunkPointCount;
        return distFromSource / WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH;
    }

    /// <summary>
    /// Linear interp along streambed width: <c>minimumBedWidth + d * (anchorWidth - minimumBedWidth)</c>.
    /// </summary>
    private static float StreambedWidthAt(float distanceFromSourceScalar, float streambedWidthAtAnchor, float minimumBedWidth)
    {
        // At d = 0 this is the minimum width and at d = 1 the anchor width. Example: minimum 2,
        // anchor 10 and d 0.5 give 6; d 1.5 gives 14.
        return minimumBedWidth + (distanceFromSourceScalar * (streambedWidthAtAnchor - minimumBedWidth));
    }

    /// <summary>
    /// Local sinuosity ratio at position-dependent distance from source.
    /// Linearly interpolates from SINUOSITY_AT_SOURCE to SINUOSITY_AT_ANCHOR.
    /// </summary>
    private static float LocalSinuosityAt(float distanceFromSourceScalar, bool isBraided)
    {
        float sinuosityAtSource = isBraided ? WatershedsConfigAccess.BRAIDED_SINUOSITY_AT_SOURCE : WatershedsConfigAccess.MEANDERING_SINUOSITY_AT_SOURCE;
        float sinuosityAtAnchor = isBraided ? WatershedsConfigAccess.BRAIDED_SINUOSITY_AT_ANCHOR : WatershedsConfigAccess.MEANDERING_SINUOSITY_AT_ANCHOR;
        // Same linear form as the width: source value at d = 0, anchor value at d = 1,
        // extrapolated beyond. Callers pass the result through
        // MeanderingMath.DeriveOmegaFromSinuosity before using it.
        return sinuosityAtSource + (distanceFromSourceScalar * (sinuosityAtAnchor - sinuosityAtSource));
    }

    /// <summary>
    /// Local wavelength multiplier (in units of local streambed width) at
    /// position-dependent distance from source, linearly interpolated from the
    /// source multiplier to the anchor multiplier.
    /// </summary>
    private static float LocalWavelengthMultiplierAt(float distanceFromSourceScalar, bool isBraided)
    {
        float multiplierAtSource = isBraided ? WatershedsConfigAccess.BRAIDED_WAVELENGTH_MULTIPLIER_AT_SOURCE : WatershedsConfigAccess.MEANDERING_WAVELENGTH_MULTIPLIER_AT_SOURCE;
        float multiplierAtAnchor = isBraided ? WatershedsConfigAccess.BRAIDED_WAVELENGTH_MULTIPLIER_AT_ANCHOR : WatershedsConfigAccess.MEANDERING_WAVELENGTH_MULTIPLIER_AT_ANCHOR;
        // Callers multiply this by the local bed width, so wavelength grows with both distance
        // from source and width.
        return multiplierAtSource + (distanceFromSourceScalar * (multiplierAtAnchor - multiplierAtSource));
    }

    /// <summary>
    /// Displacement amplitude corresponding to a given wavelength and ω_local:
    /// <c>A = ω * λ / (2π)</c>.
    /// </summary>
    private static float MeanderAmplitude(float wavelength, float localOmega)
    {
        // Example: ω 0.5 and λ 4π give 0.5 × 4π / 2π = 1. Zero ω or zero wavelength gives zero
        // amplitude, which in turn zeroes the displacement cap.
        return (localOmega * wavelength) / (2.0f * MathF.PI);
    }

    /// <summary>
    /// If the arc length of <paramref name="displaced"/> exceeds the arc length of
    /// <paramref name="original"/> by more than <paramref name="maxGrowthFactor"/>, linearly
    /// blend the displaced path back toward the original in-place until the growth budget is met.
    /// No-op when the displaced path is still within budget.
    /// </summary>
    private static void LimitArcLengthGrowth(Vector2[] original, Vector2[] displaced, int length,
                                              float maxGrowthFactor)
    {
        // A factor at or below 1 would allow no growth at all, so it switches the clamp off
        // instead.
        if (length < 2 || maxGrowthFactor <= 1f)
            return;

        float originalArc = ComputeArcLength(original, length);
        // A near-zero original length would make the budget zero; the displaced path is then kept
        // as it is.
        if (originalArc < 0.0001f)
            return;

        float displacedArc = ComputeArcLength(displaced, length);
        float maxAllowed = originalArc * maxGrowthFactor;

        if (displacedArc <= maxAllowed)
            return;

        // Solve for blend factor t assuming a linear arc-length response to the interpolation factor.
        float t = (maxAllowed - originalArc) / (displacedArc - originalArc);
        // Example: original 100 px, displaced 150 px and budget 120 px give t = 20/50 = 0.4, so
        // each point keeps 40% of its move. Arc length need not scale exactly linearly with t, so
        // the result lands near the budget rather than exactly on it. End points are identical in
        // both buffers and stay put.
        for (int k = 0; k < length; k++)
        {
            displaced[k] = Vector2.Lerp(original[k], displaced[k], t);
        }
    }

    /// <summary>
    /// Minimum meander amplitude across a path, sampled at up to 20 evenly spaced points.
    /// Used to proportionally bound the smoothing window so averaging doesn't dampen the
    /// meander displacement below a self-intersection threshold.
    /// </summary>
    /// <returns>Minimum amplitude, or 2f if no valid amplitudes were found.</returns>
    private static float CalculateMinimumAmplitude(Vector2[] path, int pathLength,
                                                    int chunkPointCount, float streambedWidthAtAnchor,
                                                    float minimumBedWidth, bool isBraided)
    {
        // Paths too short to sample get the fallback amplitude of 2 px.
        if (pathLength < 2)
            return 2f;

        float minAmplitude = float.MaxValue;

        // Per-call-site ArrayPool rent: avoids GC churn from `new float[pathLength]` allocations in hot loop.
        var arcLengths = ArrayPool<float>.Shared.Rent(pathLength);
        try
        {
        arcLengths[0] = 0f;
        for (int size = 1; size < pathLength; size++)
            arcLengths[size] = arcLengths[size - 1] + Vector2.Distance(path[size - 1], path[size]);
        // Cumulative arc from the mouth; the last entry is the total length.
        float totalArcLength = arcLengths[pathLength - 1];

        // Example: 101 points give 20 samples at indices 0, 5, …, 95; the last point is never
        // sampled because the sample fraction stays below 1.
        int maxMinAmplitudeSamples = Math.Min(pathLength, 20);
        for (int samplesCount = 0; samplesCount < maxMinAmplitudeSamples; samplesCount++)
        {
            int index = (int)((float)samplesCount / maxMinAmplitudeSamples * (pathLength - 1));

            // Position here is the arc-length ratio, whereas ApplyIncrementalMeanderDisplacement
            // uses the index ratio.
            float positionRatio = totalArcLength > 0.0001f ? arcLengths[index] / totalArcLength : 0f;

            float distFromSourceScalar = DistanceFromSourceScalar(positionRatio, chunkPointCount);
            float bedWidth = StreambedWidthAt(distFromSourceScalar, streambedWidthAtAnchor, minimumBedWidth);

            // CalculateAmplitudeAtArcLength repeats the arc-to-ratio conversion itself, so only
            // the bed width is derived here from the ratio.
            float amplitude = CalculateAmplitudeAtArcLength(arcLengths[index], totalArcLength,
                                                             bedWidth, chunkPointCount, isBraided);
            minAmplitude = MathF.Min(minAmplitude, amplitude);
        }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(arcLengths, clearArray: false);
        }

        // At least two samples always run for two or more points, so the 2 px fallback here
        // matches the early return for short paths.
        return minAmplitude < float.MaxValue ? minAmplitude : 2f;
    }

    /// <summary>
    /// Applies one incremental sine-consistent meander displacement step per point.
    ///
    /// For each point, derives ω from the local sinuosity ratio, computes amplitude from the local
    /// streambed width and wavelength, then displaces the point along its bitangent by a sine term
    /// over the accumulated arc length plus a curvature term. The displacement is capped at
    /// <see cref="MaxDisplacementAmplitudeFactor"/> times the amplitude; repeated iterations
    /// accumulate into meanders.
    /// </summary>
    private static void ApplyIncrementalMeanderDisplacement(
        Vector2[] points, int pointsLength, Vector2[] output,
        int chunkPointCount, float streambedWidthAtAnchor, float minimumBedWidth, bool isBraided, bool directionFlipped,
        float distributaryFanStrength, float distributaryFanDistance)
    {
        // Number of neighbouring points MeanderingMath uses for the tangent and curvature
        // estimates at each point.
        const int tangentLookahead = 12;

        // Boundary points stay fixed
        output[0] = points[0];
        // Both ends are copied unchanged so mouth and source keep their positions; only indices 1
        // through pointsLength - 2 move.
        output[pointsLength - 1] = points[pointsLength - 1];

        float pathArcLength = 0f; // Track arc length

        for (int i = 1; i < pointsLength - 1; i++)
        {
            // Position is the index ratio, not arc length; on a uniformly resampled path the two
            // are close. Example: i = 25 of 100 gives ratio 0.25.
            float positionRatio = (float)i / pointsLength;
            float distFromSourceScalar = DistanceFromSourceScalar(positionRatio, chunkPointCount);
            float bedWidth = StreambedWidthAt(distFromSourceScalar, streambedWidthAtAnchor, minimumBedWidth);
            // Named sinuosity but holds ω, the value MeanderAmplitude takes.
            float sinuosity = MeanderingMath.DeriveOmegaFromSinuosity(LocalSinuosityAt(distFromSourceScalar, isBraided));
            float localWavelength = bedWidth * LocalWavelengthMultiplierAt(distFromSourceScalar, isBraided);
            // Amplitude = ω × wavelength / 2π, where the wavelength is the local bed width times
            // the interpolated multiplier.
            float amplitude = MeanderAmplitude(localWavelength, sinuosity);

            // Update arc length
            float incrementalDist = Vector2.Distance(points[i - 1], points[i]);
            // Arc is measured along the input points from the mouth and drives both the sine phase
            // and the fan fade.
            pathArcLength += incrementalDist;

            if (distributaryFanStrength != 1f && distributaryFanDistance > 0.0001f && pathArcLength < distributaryFanDistance)
            {
                float fadeT = pathArcLength / distributaryFanDistance;
                float smoothFade = 1f - (fadeT * fadeT * (3f - 2f * fadeT));
                // Braided fan boost near the mouth: the factor falls from the full strength at arc
                // 0 to 1 at the fan distance along a smoothstep. Example: strength 3 halfway along
                // gives smoothFade 0.5, so the amplitude is multiplied by 1 + 2 × 0.5 = 2.
                amplitude *= 1f + ((distributaryFanStrength - 1f) * smoothFade);
            }

            // Local tangent and bitangent at this point
            var tangent = MeanderingMath.CalculateTangent(points, pointsLength, i, tangentLookahead);
            var bitangent = MeanderingMath.CalculateBitangent(tangent);

            // Phase advances by 2π per local wavelength of arc; a degenerate wavelength gives
            // phase 0 and so no sine term.
            float sineX = localWavelength > 0.0001f ? 2.0f * MathF.PI * pathArcLength / localWavelength : 0f;

            // directionFlipped is applied as 180 degree offset so i can use the direction of the sin wave to determine natural polarity
            if (directionFlipped)
                sineX += MathF.PI;

            float sineMod = MathF.Sin(sineX);

            var tangentDisplacement = bitangent * (sineMod * amplitude);

            // The curvature term is added along the same bitangent as the sine term, so bends
            // already present are pushed further on each iteration.
            float curvature = MeanderingMath.CreateCurvatureForPoint(points, pointsLength, i, tangentLookahead);

            var curveDisplacement = bitangent * (curvature * amplitude);

            var proposedDisplacement = tangentDisplacement + curveDisplacement;

            // Per-point cap on perpendicular displacement.
            float maxDisplacementMagnitude = MaxDisplacementAmplitudeFactor * amplitude;
            float proposedDisplacementLengthSq = proposedDisplacement.LengthSquared();
            // Example: amplitude 3 caps the move at 12 px, and a proposed 15 px move is scaled by
            // 12/15 along its own direction. The second test keeps the square root off zero; an
            // amplitude of zero reduces any move to zero.
            if (proposedDisplacementLengthSq > maxDisplacementMagnitude * maxDisplacementMagnitude && proposedDisplacementLengthSq > 0f)
            {
                proposedDisplacement *= maxDisplacementMagnitude / MathF.Sqrt(proposedDisplacementLengthSq);
            }

            // Displacement is added to the input position, so each iteration builds on the
            // meanders produced by the ones before.
            output[i] = points[i] + proposedDisplacement;
        }
    }

    /// <summary>
    /// Rents a cleared <see cref="List{T}"/> for the oxbow spatial hash, drawing from a per-thread pool so
    /// successive oxbow-detect calls don't re-allocate the per-cell bucket lists. Returned via
    /// <see cref="ReturnOxbowGridToPool"/>.
    /// </summary>
    private static List<int> RentOxbowCell()
    {
        var pool = _oxbowCellPool;
        // A popped list can still hold indices from an earlier grid, so it is cleared before
        // reuse.
        if (pool is not null && pool.Count > 0)
        {
            var rented = pool.Pop();
            rented.Clear();
            return rented;
        }
        return new List<int>();
    }

    /// <summary>
    /// Returns every per-cell list in <paramref name="grid"/> to <see cref="_oxbowCellPool"/> and clears the
    /// outer dictionary. Safe to call once per <see cref="DetectAndCutOxbows"/> invocation after all reads are
    /// done — the dictionary object itself stays resident and is reused across calls.
    /// </summary>
    private static void ReturnOxbowGridToPool(Dictionary<long, List<int>> grid)
    {
        // The pool is created on first return per thread, because [ThreadStatic] fields start out
        // null on every thread.
        _oxbowCellPool ??= new Stack<List<int>>();
        foreach (var cell in grid.Values)
            _oxbowCellPool.Push(cell);
        // Clearing the dictionary after handing the lists back means no list is referenced by both
        // the pool and the grid.
        grid.Clear();
    }

    /// <summary>
    /// Detects self-intersections (oxbows) and cuts them off by connecting the distant meanders.
    ///
    /// Arc-correction state (indices of cut points mapped to cumulative arc removed)
    /// is kept local to this invocation, so a prior stream's mutations can never leak into the
    /// current stream.
    ///
    /// Broad-phase uses a hash grid rebuilt from the current path on each call. Hash cell size is
    /// derived from the maximum amplitude and segment length in the current path, so the 3x3 cell
    /// search covers the largest distance that could register as a cut.
    /// </summary>
    private static void DetectAndCutOxbows(Vector2[] path, ref int pathLength, int chunkPointCount,
                                            float streambedWidthAtAnchor, float minimumBedWidth, bool isBraided, int maxCuts)
    {
        // Four points are the fewest that allow two non-adjacent segments; maxCuts of zero skips
        // the search entirely.
        if (pathLength < 4 || maxCuts <= 0)
            return;

        int originalLength = pathLength;
        // Per-call-site ArrayPool rents for the per-point scan data.
        var arcLengths = ArrayPool<float>.Shared.Rent(originalLength);
        var amplitudes = ArrayPool<float>.Shared.Rent(originalLength);
        var wavelengths = ArrayPool<float>.Shared.Rent(originalLength);
        var removed = ArrayPool<bool>.Shared.Rent(originalLength);
        try
        {
        // Pooled arrays can carry old flags, so only the live range is cleared before removals are
        // marked.
        Array.Clear(removed, 0, originalLength);

        arcLengths[0] = 0f;
        for (int size = 1; size < originalLength; size++)
            arcLengths[size] = arcLengths[size - 1] + Vector2.Distance(path[size - 1], path[size]);

        float totalArcLength = arcLengths[originalLength - 1];
        float maxAmplitude = 0f;
        float maxSegmentLengthSquared = 0f;

        // Per-point amplitude and wavelength come from the arc-length ratio through the same model
        // as displacement; the largest amplitude and longest segment size the search radius.
        for (int amplitudesIdx = 0; amplitudesIdx < originalLength; amplitudesIdx++)
        {
            float bedWidth = CalculateStreambedWidthFromArcLength(
                arcLengths[amplitudesIdx], totalArcLength, chunkPointCount, streambedWidthAtAnchor, minimumBedWidth);
            amplitudes[amplitudesIdx] = CalculateAmplitudeAtArcLength(
                arcLengths[amplitudesIdx], totalArcLength, bedWidth, chunkPointCount, isBraided);
            wavelengths[amplitudesIdx] = CalculateWavelengthAtArcLength(
                arcLengths[amplitudesIdx], totalArcLength, bedWidth, chunkPointCount, isBraided);
            maxAmplitude = MathF.Max(maxAmplitude, amplitudes[amplitudesIdx]);
            if (amplitudesIdx > 0)
            {
                float segLenSq = Vector2.DistanceSquared(path[amplitudesIdx - 1], path[amplitudesIdx]);
                maxSegmentLengthSquared = MathF.Max(maxSegmentLengthSquared, segLenSq);
            }
        }

        float oxbowProximityThreshold = isBraided ? WatershedsConfigAccess.BRAIDED_OXBOW_PROXIMITY_THRESHOLD : WatershedsConfigAccess.MEANDERING_OXBOW_PROXIMITY_THRESHOLD;

        // Example: threshold 1.5, largest amplitude 4 px and longest segment 2 px give
        // oxbowThreshold 6 and a cutting distance of 6 + 4 = 10 px. The cell size equals that
        // distance, so any segment start within 10 px of another lies in the same or an adjacent
        // cell of the 3x3 search.
        float oxbowThreshold = oxbowProximityThreshold * maxAmplitude;
        float maxSegmentLength = MathF.Sqrt(maxSegmentLengthSquared);
        // Upper bound on the point distance at which two segments can still satisfy the
        // amplitude-based oxbow proximity check.
        float areaCuttingDistance = oxbowThreshold + (maxSegmentLength * 2.0f);
        float areaCuttingDistanceSq = areaCuttingDistance * areaCuttingDistance;

        float minArcLengthFraction = isBraided ? WatershedsConfigAccess.BRAIDED_MIN_WAVELENGTH_ARC_LENGTH_FRACTION_FOR_OXBOW_CUTOFF : WatershedsConfigAccess.MEANDERING_MIN_WAVELENGTH_ARC_LENGTH_FRACTION_FOR_OXBOW_CUTOFF;

        // The cell size falls back to 1 px when the cutting distance is near zero, keeping the
        // reciprocal finite.
        float inverseCellSize = areaCuttingDistance > 0.001f ? 1f / areaCuttingDistance : 1f;

        // Reusable thread-local grid scratch; rebuilt from the current path each call.
        var grid = _oxbowGridScratch ??= new Dictionary<long, List<int>>();

        // Arc-correction map: parallel lists kept sorted by point index.
        var bridgeEnds = new Dictionary<int, int>();
        // bridgeEnds maps a surviving point whose successors were cut to the index that now
        // follows it. arcCorrectionIndices stays sorted so GetArcWithoutCorrection can
        // binary-search it, and arcCorrectionCumulatives holds the running total of arc removed at
        // each listed index.
        var arcCorrectionIndices = new List<int>();
        var arcCorrectionCumulatives = new List<float>();

        // The two structs bundle shared state so helpers take it by ref; both hold references, so
        // changes to the arrays, lists and dictionaries are seen by every helper.
        var search = new CutSearchState
        {
            removed = removed,
            arcLengths = arcLengths,
            path = path,
            wavelengths = wavelengths,
            amplitudes = amplitudes,
        };

        var geo = new CutSearchGeometry
        {
            inverseCellSize = inverseCellSize,
            bridgeEnds = bridgeEnds,
            arcCorrectionIndices = arcCorrectionIndices,
            arcCorrectionCumulatives = arcCorrectionCumulatives,
            grid = grid,
            areaCuttingDistanceSq = areaCuttingDistanceSq,
            minArcLengthFraction = minArcLengthFraction,
            oxbowProximityThreshold = oxbowProximityThreshold,
        };

        // Only segment starts 0 through originalLength - 2 are indexed, since the last point
        // begins no segment.
        for (int gridIdx = 0; gridIdx < originalLength - 1; gridIdx++)
        {
            long key = GetOxbowGridKey(path[gridIdx], ref geo);
            if (!grid.TryGetValue(key, out var list))
            {
                list = RentOxbowCell();
                grid[key] = list;
            }
            list.Add(gridIdx);
        }

        int cutCount = 0;

        // Starting at 2 means the first candidate must end at index 1 or earlier; removed points
        // are skipped because their segment no longer exists.
        for (int i = 2; i < originalLength - 1; i++)
        {
            if (removed[i]) continue;

            if (CheckSegmentIntersectionForMeander(i, out int j, out var cutPoint, ref search, ref geo))
            {
                // The cut marks the loop between the two segments removed and relinks around it;
                // the sweep then re-examines the segments from j onward against the shortened
                // path.
                ApplyMeanderRemovalAndCut(j, i, cutPoint, ref search, ref geo);
                cutCount++;

                // The cap counts successful cuts only, not candidates examined.
                if (cutCount >= maxCuts)
                    break;

                // Resume the sweep just after the upstream end of the cut; the for-loop
                // increment brings us to Max(2, j).
                i = Math.Max(2, j) - 1;
            }
        }

        // Compact path by removing marked points.
        if (cutCount > 0)
        {
            // Order-preserving compaction: surviving points slide to the front, and entries past
            // the new length are left in the buffer unread.
            int newOxbowLength = 0;
            for (int removeIdx = 0; removeIdx < originalLength; removeIdx++)
            {
                if (!removed[removeIdx]) path[newOxbowLength++] = path[removeIdx];
            }
            // The ref parameter hands the shorter length back to ApplyMeandering.
            pathLength = newOxbowLength;
        }
        }
        finally
        {
            // Pooled scan arrays go back first; then the thread's grid is emptied into the cell
            // pool, which also happens when the search throws, so the next call on this thread
            // starts from an empty dictionary.
            ArrayPool<float>.Shared.Return(arcLengths, clearArray: false);
            ArrayPool<float>.Shared.Return(amplitudes, clearArray: false);
            ArrayPool<float>.Shared.Return(wavelengths, clearArray: false);
            ArrayPool<bool>.Shared.Return(removed, clearArray: false);
            // Hand the per-cell lists back to the thread-local pool; the outer dictionary is reused too.
            if (_oxbowGridScratch is not null)
                ReturnOxbowGridToPool(_oxbowGridScratch);
        }
    }

    /// <summary>
    /// Converts an arc-length position into a position ratio along the path.
    /// </summary>
    private static float PositionRatioAtArcLength(float arcLength, float totalArcLength)
    {
        // A degenerate path yields ratio 0, which DistanceFromSourceScalar turns into the
        // mouth-end distance.
        return totalArcLength > 0.0001f ? arcLength / totalArcLength : 0f;
    }

    /// <summary>
    /// Local wavelength at an arc-length position, using the same streambed-width-relative model
    /// that drives displacement: <c>W_local * M_wavelength(distFromSource)</c>.
    /// </summary>
    private static float CalculateWavelengthAtArcLength(float arcLength, float totalArcLength,
                                                         float streambedWidth, int chunkPointCount, bool isBraided)
    {
        float positionRatio = PositionRatioAtArcLength(arcLength, totalArcLength);
        float distanceFromSourceScalar = DistanceFromSourceScalar(positionRatio, chunkPointCount);
        return streambedWidth * LocalWavelengthMultiplierAt(distanceFromSourceScalar, isBraided);
    }

    /// <summary>
    /// Displacement amplitude at an arc-length position, composed from the streambed width,
    /// the interpolated local sinuosity and the interpolated wavelength multiplier.
    /// </summary>
    private static float CalculateAmplitudeAtArcLength(float arcLength, float totalArcLength,
                                                        float streambedWidth, int chunkPointCount, bool isBraided)
    {
        float positionRatio = PositionRatioAtArcLength(arcLength, totalArcLength);
        float distanceFromSourceScalar = DistanceFromSourceScalar(positionRatio, chunkPointCount);

        // Same formula as the inline computation in ApplyIncrementalMeanderDisplacement, except
        // that position comes from arc length rather than index.
        float sinuosity = MeanderingMath.DeriveOmegaFromSinuosity(LocalSinuosityAt(distanceFromSourceScalar, isBraided));
        float wavelength = streambedWidth * LocalWavelengthMultiplierAt(distanceFromSourceScalar, isBraided);

        return MeanderAmplitude(wavelength, sinuosity);
    }

    /// <summary>
    /// Local streambed width at an arc-length position from the mouth.
    /// </summary>
    private static float CalculateStreambedWidthFromArcLength(float arcLengthFromMouth, float totalArcLength,
                                                               int chunkPointCount, float streambedWidthAtAnchor, float minimumBedWidth)
    {
        // Arc is measured from index 0, the mouth, so ratio 1 reaches the source, where the width
        // drops to the minimum.
        float positionRatio = PositionRatioAtArcLength(arcLengthFromMouth, totalArcLength);
        float distanceFromSourceScalar = DistanceFromSourceScalar(positionRatio, chunkPointCount);
        return StreambedWidthAt(distanceFromSourceScalar, streambedWidthAtAnchor, minimumBedWidth);
    }

    /// <summary>
    /// Finds the intersection point of two line segments, if they intersect.
    /// Uses the parametric line segment intersection formula.
    /// </summary>
    /// <param name="p1">Start of first line segment.</param>
    /// <param name="p2">End of first line segment.</param>
    /// <param name="p3">Start of second line segment.</param>
    /// <param name="p4">End of second line segment.</param>
    /// <param name="intersection">The intersection point if segments intersect, Vector2.Zero otherwise.</param>
    /// <returns>True if the segments intersect, false otherwise.</returns>
    public static bool LineSegmentsIntersect(Vector2 p1, Vector2 p2,
                                            Vector2 p3, Vector2 p4,
                                            out Vector2 intersection)
    {
        // The out value stays Vector2.Zero whenever false is returned.
        intersection = Vector2.Zero;

        // Calculate denominator using cross product
        float denominator = (p4.Y - p3.Y) * (p2.X - p1.X) - (p4.X - p3.X) * (p2.Y - p1.Y);

        // Lines are parallel or collinear
        if (Math.Abs(denominator) < 0.0001f)
            return false;

        // Calculate intersection parameter for each segment
        // ta is the parameter for the first segment (p1-p2), tb is for the second (p3-p4)
        float ta = ((p4.X - p3.X) * (p1.Y - p3.Y) - (p4.Y - p3.Y) * (p1.X - p3.X)) / denominator;
        // ta and tb are positions along each segment as fractions of its length, and the inclusive
        // range counts touching endpoints as a crossing. The parallel test above uses a fixed
        // 0.0001 cutoff on the cross product, so nearly parallel or very short segments report no
        // crossing.
        float tb = ((p2.X - p1.X) * (p1.Y - p3.Y) - (p2.Y - p1.Y) * (p1.X - p3.X)) / denominator;

        // Check if intersection is within both segments (t in [0, 1] for both)
        if (ta >= 0 && ta <= 1 && tb >= 0 && tb <= 1)
        {
            // Calculate intersection point using parametric form
            intersection = new Vector2(
                p1.X + ta * (p2.X - p1.X),
                p1.Y + ta * (p2.Y - p1.Y)
            );

            return true;
        }

        return false;
    }

    /// <summary>
    /// Computes the minimum distance between two line segments.
    /// Returns 0 if segments intersect.
    /// </summary>
    public static float SegmentToSegmentDistance(Vector2 seg1Start, Vector2 seg1End,
                                                Vector2 seg2Start, Vector2 seg2End)
    {
        // Check if segments intersect (distance = 0)
        if (LineSegmentsIntersect(seg1Start, seg1End, seg2Start, seg2End, out _))
            return 0f;

        // Otherwise compute minimum distance between endpoints and segments
        float d1 = PointToSegmentDistance(seg1Start, seg2Start, seg2End);
        // For two non-crossing segments in the plane the closest pair always involves an endpoint
        // of one of them, so these four point-to-segment distances cover every case.
        float d2 = PointToSegmentDistance(seg1End, seg2Start, seg2End);
        float d3 = PointToSegmentDistance(seg2Start, seg1Start, seg1End);
        float d4 = PointToSegmentDistance(seg2End, seg1Start, seg1End);

        return MathF.Min(MathF.Min(d1, d2), MathF.Min(d3, d4));
    }

    /// <summary>
    /// Computes the distance from a point to a line segment.
    /// </summary>
    private static float PointToSegmentDistance(Vector2 point, Vector2 segStart, Vector2 segEnd)
    {
        var segment = segEnd - segStart;
        var toPoint = point - segStart;

        float segmentLengthSquared = segment.LengthSquared();
        // A near-zero segment is treated as its start point.
        if (segmentLengthSquared < 0.0001f)
            return Vector2.Distance(point, segStart);

        // Project point onto segment, clamping to [0, 1]
        float t = Vector2.Dot(toPoint, segment) / segmentLengthSquared;
        // Clamping to [0, 1] turns the line projection into a segment projection. Example: segment
        // (0,0)-(10,0) and point (15,3) give t 1.5, clamped to 1, and a distance from (10,0) of
        // √34 ≈ 5.83.
        t = Math.Clamp(t, 0f, 1f);

        var closestPoint = segStart + t * segment;
        return Vector2.Distance(point, closestPoint);
    }

    /// <summary>
    /// Returns the point on the <paramref name="segStart"/>–<paramref name="segEnd"/> segment closest to
    /// <paramref name="point"/>. Parallel to <see cref="PointToSegmentDistance"/>, but returns the 2D
    /// position instead of the scalar distance.
    /// </summary>
    private static Vector2 ClosestPointOnSegment(Vector2 point, Vector2 segStart, Vector2 segEnd)
    {
        var segment = segEnd - segStart;
        float segmentLengthSquared = segment.LengthSquared();
        // Same degenerate rule as PointToSegmentDistance: the start point is returned.
        if (segmentLengthSquared < 0.0001f)
            return segStart;

        float t = Vector2.Dot(point - segStart, segment) / segmentLengthSquared;
        t = Math.Clamp(t, 0f, 1f);
        return segStart + t * segment;
    }

    /// <summary>
    /// Returns the midpoint of the closest pair of points between two segments. Checks the endpoint-to-segment
    /// distances both ways, matching the pair structure in <see cref="SegmentToSegmentDistance"/>, so the cut
    /// is placed where the two segments actually come closest.
    /// </summary>
    private static Vector2 ClosestApproachMidpoint(Vector2 seg1Start, Vector2 seg1End, Vector2 seg2Start, Vector2 seg2End)
    {
        var bestOnFirst = seg1Start;
        var bestOnSecond = seg2Start;
        float bestDistanceSquared = float.MaxValue;

        // Local function that replaces the captured best pair whenever a closer pair is offered;
        // the first call always wins against float.MaxValue.
        void Consider(Vector2 pointOnFirst, Vector2 pointOnSecond)
        {
            float candidate = Vector2.DistanceSquared(pointOnFirst, pointOnSecond);
            if (candidate < bestDistanceSquared)
            {
                bestDistanceSquared = candidate;
                bestOnFirst = pointOnFirst;
                bestOnSecond = pointOnSecond;
            }
        }

        // The four endpoint-to-segment pairs mirror SegmentToSegmentDistance. Example: segments
        // (0,0)-(10,0) and (5,2)-(5,6) give the closest pair (5,0) and (5,2), so the cut lands at
        // (5,1).
        Consider(seg1Start, ClosestPointOnSegment(seg1Start, seg2Start, seg2End));
        Consider(seg1End, ClosestPointOnSegment(seg1End, seg2Start, seg2End));
        Consider(ClosestPointOnSegment(seg2Start, seg1Start, seg1End), seg2Start);
        Consider(ClosestPointOnSegment(seg2End, seg1Start, seg1End), seg2End);

        return (bestOnFirst + bestOnSecond) * 0.5f;
    }

    /// <summary>
    /// Applies weighted smoothing to a path, writing the result into a caller-supplied buffer.
    /// </summary>
    /// <param name="path">Input path points (not modified).</param>
    /// <param name="pathLength">Number of valid points in <paramref name="path"/>.</param>
    /// <param name="outputBuffer">
    /// Destination buffer for smoothed points. Must have at least <paramref name="pathLength"/> slots, and
    /// must NOT alias <paramref name="path"/>.
    /// </param>
    /// <param name="windowRadius">Radius of smoothing window (e.g., 3 = 7-point window).</param>
    /// <param name="strength">Blending strength between original and smoothed (0=no smooth, 1=full smooth).</param>
    public static void SmoothPathInto(Vector2[] path, int pathLength, Vector2[] outputBuffer,
                                      int windowRadius, float strength)
    {
        // Short paths, a zero radius or non-positive strength copy the input unchanged, so the
        // first pathLength slots of the output are always written.
        if (pathLength < 3 || windowRadius < 1 || strength <= 0)
        {
            Array.Copy(path, outputBuffer, pathLength);
            return;
        }

        // Strength above 1 is clamped to full smoothing; Lerp would otherwise extrapolate past the
        // smoothed point.
        strength = Math.Clamp(strength, 0f, 1f);

        // Preserve the first and last points.
        outputBuffer[0] = path[0];
        outputBuffer[pathLength - 1] = path[pathLength - 1];

        // Reads only path and writes only outputBuffer, so every point is averaged from unsmoothed
        // neighbours; an aliased buffer would feed already smoothed values into later windows.
        for (int i = 1; i < pathLength - 1; i++)
        {
            float smoothedX = 0f;
            float smoothedY = 0f;
            float totalWeight = 0f;

            for (int windowOffset = -windowRadius; windowOffset <= windowRadius; windowOffset++)
            {
                int windowIndex = i + windowOffset;
                if (windowIndex < 0 || windowIndex >= pathLength)
                    continue;

                float distance = Math.Abs(windowOffset);
                // Weights fall off as 1/(1 + offset). Example: radius 2 gives 1/3, 1/2, 1, 1/2,
                // 1/3 summing to about 2.67; near the ends the window is cut short and the total
                // shrinks with it, so the average stays normalised.
                float weight = 1.0f / (1.0f + distance);
                smoothedX += path[windowIndex].X * weight;
                smoothedY += path[windowIndex].Y * weight;
                totalWeight += weight;
            }

            var smoothedPoint = new Vector2(smoothedX / totalWeight, smoothedY / totalWeight);
            // Strength 0.5 moves each point halfway toward its weighted average.
            outputBuffer[i] = Vector2.Lerp(path[i], smoothedPoint, strength);
        }
    }

    /// <summary>
    /// Blends meandering toward the reference path in steep terrain.
    ///
    /// The height difference at each point comes from the callback and is normalised by the
    /// configured height threshold; the blend amount scales with that weight and the configured
    /// blend strength. The reference point is sampled at the same arc length along the reference path.
    /// </summary>
    private static void BlendToReferenceInSteepTerrain(Vector2[] meanderedPoints, int pointsLength,
                                                        Vector2[] output,
                                                        Vector2[]? referencePathPoints,
                                                        Func<Vector2, float>? heightDifferenceCallback,
                                                        bool isBraided)
    {
        // Braided and meandering streams read differently named strength and threshold settings.
        float blendStrength = isBraided ? WatershedsConfigAccess.BRAIDED_STEEP_TERRAIN_BLEND_STRENGTH : WatershedsConfigAccess.MEANDERING_STEEP_TERRAIN_STRAIGHTENING_STRENGTH;
        float heightThreshold = isBraided ? WatershedsConfigAccess.BRAIDED_STEEP_TERRAIN_HEIGHT_THRESHOLD : WatershedsConfigAccess.MEANDERING_STEEP_TERRAIN_STRAIGHTENING_HEIGHT_THRESHOLD;

        // Any missing input or non-positive setting makes this stage an exact copy, which keeps
        // the buffer swap in ApplyMeandering valid.
        if (blendStrength <= 0 || heightThreshold <= 0 || heightDifferenceCallback == null || referencePathPoints == null || referencePathPoints.Length < 2)
        {
            Array.Copy(meanderedPoints, output, pointsLength);
            return;
        }

        int refLength = referencePathPoints.Length;
        var refCumulative = ArrayPool<float>.Shared.Rent(refLength);
        try
        {
            ComputeCumulativeArcLengths(referencePathPoints, refLength, refCumulative);

            // The cursor only moves forward because mAccum only grows, so sampling the reference
            // costs a single pass over it in total.
            int refCursor = 0;
            float mAccum = 0f;

            output[0] = meanderedPoints[0];
            // End points copy through unchanged; only interior points are pulled toward the
            // reference.
            output[pointsLength - 1] = meanderedPoints[pointsLength - 1];

            for (int i = 1; i < pointsLength - 1; i++)
            {
                // Incremental arc-length accumulation along the meandered path.
                float d = Vector2.Distance(meanderedPoints[i - 1], meanderedPoints[i]);
                mAccum += d;

                float heightDiff = heightDifferenceCallback(meanderedPoints[i]);
                // Example: threshold 8 and a height difference of 4 give weight 0.5; with blend
                // strength 0.6 the point moves 30% toward the reference. Negative differences
                // clamp to 0 and leave the point alone.
                float rawHeightWeight = Math.Clamp(heightDiff / heightThreshold, 0f, 1f);

                float blendAmount = rawHeightWeight * blendStrength;

                // Weights of 0.001 or less skip sampling, leaving the cursor where it was.
                if (blendAmount > 0.001f)
                {
                    // The reference is sampled at the same arc length from the mouth as the
                    // meandered point; past the reference's end SampleAlongPath returns its last
                    // point.
                    var refPoint = SampleAlongPath(referencePathPoints, refLength, refCumulative,
                                                    ref refCursor, mAccum);
                    output[i] = Vector2.Lerp(meanderedPoints[i], refPoint, blendAmount);
                }
                else
                {
                    output[i] = meanderedPoints[i];
                }
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(refCumulative, clearArray: false);
        }
    }

    /// <summary>
    /// Blends the mouth back toward the original Bezier path over the configured fade distance.
    /// When drain migration is allowed and configured, the mouth is instead moved to the migrated
    /// drain position and nearby points are biased toward it, optionally leaning toward the original
    /// path by the mouth straightening strength.
    /// </summary>
    private static void BlendToOriginalNearMouth(Vector2[] meanderedPoints, int pointsLength,
                                                  Vector2[] output,
                                                  Vector2[]? originalBezierPoints,
                                                  float fadeDistance,
                                                  bool isBraided,
                                                  float pixelScaleFactor,
                                                  bool allowDrainMigration,
                                                  Func<Vector2, float>? drainTerrainHeightCallback,
                                                  float seaLevel,
                                                  Func<Vector2, Vector2?>? shoreTangentCallback,
                                                  CoastlinePolyline? drainCoastline)
    {
        // No fade distance or no original path means no mouth blending; the output is a straight
        // copy, index 0 included.
        if (fadeDistance <= 0 || originalBezierPoints == null || originalBezierPoints.Length < 2)
        {
            Array.Copy(meanderedPoints, output, pointsLength);
            return;
        }

        // Index 0 of the original Bézier path is the drain, where the mouth is pinned when
        // migration is off.
        var originalDrainPosition = originalBezierPoints[0];

        // Compute the migrated drain position up front so the input path can be biased toward it.
        bool useDrainMigration = allowDrainMigration &&
            (isBraided ? WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS : WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS) > 0;

        // Migration is used only when the caller allows it and the stream type's configured
        // migrate radius is positive.
        var effectiveDrainPosition = originalDrainPosition;
        if (useDrainMigration)
        {
            effectiveDrainPosition = FindMigratedDrainPosition(meanderedPoints, pointsLength,
                originalBezierPoints, fadeDistance, isBraided, pixelScaleFactor,
                drainTerrainHeightCallback, seaLevel, shoreTangentCallback, drainCoastline);
        }

        // The mouth is placed first and both loops below start at 1, so within this stage the
        // mouth is always the effective drain, original or migrated.
        output[0] = effectiveDrainPosition;

        if (useDrainMigration)
        {
            // Pre-bias input: each point within the fade distance is shifted by the mouth's
            // migration chord, decaying to zero at arc-length fadeDistance, so only the
            // mouth-most points actually end up near the migrated drain.
            var chord0 = effectiveDrainPosition - meanderedPoints[0];
            // Optionally lean each biased point toward the original Bézier position at the same
            // arc length (shifted by the drain migration), with the same decay.
            float mouthStraightenStrength = Math.Clamp((float)(isBraided ? WatershedsConfigAccess.BRAIDED_MOUTH_STRAIGHTENING_STRENGTH : WatershedsConfigAccess.MEANDERING_MOUTH_STRAIGHTENING_STRENGTH), 0f, 1f);
            // chord0 moves the meandered mouth onto the new drain, while shiftAtMouth moves the
            // original path's drain there, so the straightening target is the original path offset
            // by the same migration.
            var shiftAtMouth = effectiveDrainPosition - originalDrainPosition;
            float arcAccumBias = 0f;
            for (int i = 1; i < pointsLength; i++)
            {
                arcAccumBias += Vector2.Distance(meanderedPoints[i - 1], meanderedPoints[i]);
                if (arcAccumBias < fadeDistance)
                {
                    float biasT = arcAccumBias / fadeDistance;
                    // bumpAtPoint is 1 minus smoothstep: 1 at the mouth, 0.5 halfway, 0 at the
                    // fade distance. Example: fade 40 px and arc 10 px give biasT 0.25, smoothstep
                    // 0.15625 and a bump of about 0.84.
                    float bumpAtPoint = 1f - (biasT * biasT * (3f - 2f * biasT));

                    var chordBiasedPoint = meanderedPoints[i] + chord0 * bumpAtPoint;

                    if (mouthStraightenStrength > 0f)
                    {
                        var straightenedOrigin = FindPointAtArcLength(originalBezierPoints, arcAccumBias)
                            + shiftAtMouth * bumpAtPoint;
                        // The straightening weight is scaled by the bump as well, so its influence
                        // fades out along the same curve as the chord shift.
                        output[i] = Vector2.Lerp(chordBiasedPoint, straightenedOrigin,
                                                  mouthStraightenStrength * bumpAtPoint);
                    }
                    else
                    {
                        output[i] = chordBiasedPoint;
                    }
                }
                else
                {
                    output[i] = meanderedPoints[i];
                }
            }
            // Returns here so the fixed-drain fade below never runs when migration is in use.
            return;
        }

        // Default (no migration) path: original fade-toward-fixed-original behaviour.
        float arcLengthSoFar = 0f;
        for (int i = 1; i < pointsLength; i++)
        {
            float dist = Vector2.Distance(meanderedPoints[i - 1], meanderedPoints[i]);
            arcLengthSoFar += dist;

            if (arcLengthSoFar < fadeDistance)
            {
                // FindPointAtArcLength walks the original path from its start on every call, one
                // partial scan per point inside the fade.
                var origPoint = FindPointAtArcLength(originalBezierPoints, arcLengthSoFar);

                float t = arcLengthSoFar / fadeDistance;
                // Smoothstep from 0 at the mouth to 1 at the fade distance, so Lerp starts on the
                // original path and ends on the meandered one; points beyond the fade distance
                // pass through.
                float blend = t * t * (3 - 2 * t);

                output[i] = Vector2.Lerp(origPoint, meanderedPoints[i], blend);
            }
            else
            {
                output[i] = meanderedPoints[i];
            }
        }
    }

    /// <summary>
    /// Computes the migrated drain position used by <see cref="BlendToOriginalNearMouth"/>.
    ///
    ///   (1) Take the shift between the meandered and original paths at arc-length
    ///       <paramref name="fadeDistance"/> and apply it to the original drain position.
    ///   (2) If a drain coastline is available, slide the mouth along it via
    ///       <see cref="MigrateAlongCoast"/>.
    ///   (3) Otherwise project the shift onto the local shore tangent, decay the part that walks
    ///       away from the original drain between the inner and outer migrate radius, reject
    ///       positions above sea level for meandering streams, and cap the total drift at the
    ///       migrate radius.
    /// </summary>
    private static Vector2 FindMigratedDrainPosition(Vector2[] meanderedPoints, int pointsLength,
                                                      Vector2[] originalBezierPoints,
                                                      float fadeDistance,
                                                      bool isBraided,
                                                      float pixelScaleFactor,
                                                      Func<Vector2, float>? terrainHeightCallback,
                                                      float seaLevel,
                                                      Func<Vector2, Vector2?>? shoreTangentCallback,
                                                      CoastlinePolyline? drainCoastline)
    {
        // Radius in config units scaled to pixels; the second setting is used as the inner
        // radius's fraction of the outer radius.
        float baseMigrateRadius = (isBraided ? WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS : WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS) * pixelScaleFactor;
        float configWarpStrength = isBraided ? WatershedsConfigAccess.BRAIDED_SLOWDOWN_INNER_MIGRATE_RADIUS_FRACTION : WatershedsConfigAccess.MEANDERING_SLOWDOWN_INNER_MIGRATE_RADIUS_FRACTION;

        var originalDrainPosition = originalBezierPoints[0];
        var currentEndpoint = meanderedPoints[0];

        // The migrate radius never exceeds 80% of the fade distance.
        float migrateRadius = MathF.Min(baseMigrateRadius, fadeDistance * 0.8f);
        // Example: base radius 20 px with fade 30 px keeps 20; with fade 20 px the radius drops to
        // 16. A zero radius returns the original drain, not the current mouth.
        if (migrateRadius <= 0.0001f)
            return originalDrainPosition;

        // The inner fraction is clamped to [0, 1]; between the inner and outer radius the
        // walk-away part of the drift is damped by smoothstep.
        float innerMigrateRadius = migrateRadius * Math.Clamp(configWarpStrength, 0f, 1f);
        var bumpPoint = FindPointAtArcLength(meanderedPoints, pointsLength, fadeDistance);
        var origPointAtFade = FindPointAtArcLength(originalBezierPoints, fadeDistance);

        // Step (1): rigid shift preservation.
        var preservedOrigin = originalDrainPosition + (bumpPoint - origPointAtFade);
        // preservedOrigin carries the offset the meandered path has from the original at the fade
        // distance down to the drain, and the chord is how far the current mouth must move to
        // reach it.
        var shiftChord = preservedOrigin - currentEndpoint;

        // A coastline polyline, when present, takes over completely and the shore-frame logic
        // below is not used.
        if (drainCoastline != null)
            return MigrateAlongCoast(drainCoastline, currentEndpoint, shiftChord, migrateRadius, innerMigrateRadius, isBraided, terrainHeightCallback, seaLevel);

        // Without a usable shore frame the mouth stays where the earlier stages left it.
        if (!TryResolveShoreFrame(currentEndpoint, meanderedPoints, pointsLength,
            fadeDistance, shoreTangentCallback, out Vector2 tangent, out Vector2 normal))
            return currentEndpoint;

        // Only the along-shore component of the chord is kept, so the mouth slides parallel to the
        // shore.
        float tangentialMag = Vector2.Dot(shiftChord, tangent);
        var shoreDriftT = tangentialMag * tangent;

        // Decay the part of the along-shore drift that walks further away from the original
        // drain position, between the inner and outer migrate radius.
        float walkAwayDist = (currentEndpoint - originalDrainPosition).Length();
        if (walkAwayDist > 0.0001f)
        {
            Vector2 walkAwayDir = (currentEndpoint - originalDrainPosition) / walkAwayDist;
            float walkAlong = Vector2.Dot(shoreDriftT, walkAwayDir);
            if (walkAlong > 0f)
            {
                // Example: inner 8 px, outer 16 px and a mouth 12 px from the original drain give
                // smoothstep 0.5, halving the away-pointing part of the drift; at 16 px or more it
                // is removed, while motion back toward the drain is never damped.
                float decay = 1f - Smoothstep(innerMigrateRadius, migrateRadius, walkAwayDist);
                Vector2 tangentialPart = shoreDriftT - walkAlong * walkAwayDir;
                shoreDriftT = tangentialPart + (walkAlong * decay) * walkAwayDir;
            }
        }

        Vector2 migratedDrainPosition = currentEndpoint + shoreDriftT;
        // Meandering streams reject a migrated mouth above sea level and stay at the current
        // mouth; braided streams skip this height test.
        if (!isBraided && terrainHeightCallback != null && terrainHeightCallback(migratedDrainPosition) > seaLevel)
            migratedDrainPosition = currentEndpoint;

        // Backstop against runaway walk: cap the migrated drain at
        // the original drain + the migrate radius.
        var maxDriftFromRest = migratedDrainPosition - originalDrainPosition;
        float maxDriftMag = maxDriftFromRest.Length();
        // Example: radius 16 px and a migrated mouth 20 px from the original drain pulls it back
        // along the same direction to 16 px.
        if (maxDriftMag > migrateRadius && maxDriftMag > 0.0001f)
            migratedDrainPosition = originalDrainPosition + (maxDriftFromRest / maxDriftMag) * migrateRadius;

        return migratedDrainPosition;
    }

    /// <summary>
    /// Slides the mouth along the drain chunk's coastline polyline. Projects the current endpoint
    /// onto the coastline's arc-length parameterization, shifts that arc position by the raw move
    /// along the coast tangent (damped between <paramref name="innerArc"/> and <paramref name="maxArc"/>
    /// when moving further out), and keeps the endpoint's perpendicular offset from the coast,
    /// both clamped to <paramref name="maxArc"/>.
    /// </summary>
    private static Vector2 MigrateAlongCoast(CoastlinePolyline coast,
                                              Vector2 currentEndpoint,
                                              Vector2 rawMove,
                                              float maxArc,
                                              float innerArc,
                                              bool isBraided,
                                              Func<Vector2, float>? terrainHeightCallback,
                                              float seaLevel)
    {
        // arcAt: coast polyline arc-length of the nearest point.
        // pFoot: that closest point; tHat: coast tangent; nHat: its normal.
        float arcAt = coast.ProjectToArcLength(currentEndpoint, out var pFoot, out var tHat);
        // nHat is tHat rotated a quarter turn counter-clockwise.
        var nHat = new Vector2(-tHat.Y, tHat.X);

        // Signed offset of the current mouth from its coast foot point along nHat.
        float moveAlongCoast = Vector2.Dot(currentEndpoint - pFoot, nHat);

        // rawMove along the coast tangent drives the arc-length shift; a shift that moves
        // further away from arc 0 is damped between innerArc and maxArc.
        float moveAlongArc = Vector2.Dot(rawMove, tHat);
        // The shift is damped when it points the same way as the current arc position, away from
        // arc 0, or when the mouth sits at arc 0; shifts back toward arc 0 pass undamped. Example:
        // arcAt -5 with a move of -3 counts as aligned.
        bool shiftAlignsWithArc = MathF.Abs(arcAt) < 0.0001f || ((moveAlongArc > 0f) == (arcAt > 0f));
        if (shiftAlignsWithArc)
            moveAlongArc *= 1f - Smoothstep(innerArc, maxArc, MathF.Abs(arcAt));

        // Both the arc position and the perpendicular offset are clamped to ±maxArc, keeping the
        // mouth in a band around arc 0 along the coast.
        float newArc = Math.Clamp(arcAt + moveAlongArc, -maxArc, maxArc);
        float newMoveAlongCoast = Math.Clamp(moveAlongCoast, -maxArc, maxArc);
        // The offset is re-applied along the normal at the new coast position, so the mouth keeps
        // its side and distance relative to the coast.
        var coastMigratedPos = coast.PositionAt(newArc, out var newTangent);
        var newNormal = new Vector2(-newTangent.Y, newTangent.X);
        var landMigratedPos = coastMigratedPos + newNormal * newMoveAlongCoast;

        // Meandering streams whose migrated mouth would sit above sea level snap onto the coast point.
        if (!isBraided && terrainHeightCallback != null && terrainHeightCallback(landMigratedPos) > seaLevel)
            landMigratedPos = coastMigratedPos;

        return landMigratedPos;
    }

    /// <summary>
    /// Resolves the drain coast's (<paramref name="tangent"/>, <paramref name="normal"/>) pair.
    /// The caller's <paramref name="shoreTangentCallback"/> is tried first; the fallback uses the
    /// near-mouth heading of the meandered path as the normal. Both are unit-normalised.
    /// </summary>
    /// <returns>False if no valid frame could be resolved.</returns>
    private static bool TryResolveShoreFrame(Vector2 mouth, Vector2[] meanderedPoints,
                                                 int pointsLength, float fadeDistance,
                                                 Func<Vector2, Vector2?>? shoreTangentCallback,
                                                 out Vector2 tangent, out Vector2 normal)
    {
        // The callback is asked at the current mouth; a null callback, a null result or a
        // near-zero vector falls through to the path heading.
        var provided = shoreTangentCallback?.Invoke(mouth);
        if (provided.HasValue && provided.Value.LengthSquared() > 1e-6f)
        {
            tangent = Vector2.Normalize(provided.Value);
            normal = new Vector2(-tangent.Y, tangent.X);
            return true;
        }

        // In the fallback the heading into the stream is taken as the shore normal, and the
        // tangent is that normal turned a quarter turn.
        var heading = ComputeNearMouthHeading(meanderedPoints, pointsLength, fadeDistance);
        if (heading.LengthSquared() > 1e-6f)
        {
            normal = Vector2.Normalize(heading);
            tangent = new Vector2(-normal.Y, normal.X);
            return true;
        }

        tangent = Vector2.Zero;
        normal = Vector2.Zero;
        return false;
    }

    /// <summary>
    /// Vector from the mouth to the point at arc-length <paramref name="lookAhead"/> along the
    /// meandered path.
    /// </summary>
    private static Vector2 ComputeNearMouthHeading(Vector2[] meanderedPoints, int pointsLength,
                                                    float lookAhead)
    {
        if (pointsLength < 2)
            return Vector2.Zero;

        var mouth = meanderedPoints[0];
        // A lookahead past the path's end returns the last point, so the heading then becomes the
        // whole mouth-to-source chord.
        var sample = FindPointAtArcLength(meanderedPoints, pointsLength, lookAhead);
        return sample - mouth;
    }

    /// <summary>
    /// Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, 3t² − 2t³ in between. When the
    /// edges nearly coincide or are reversed it becomes a hard step at edge1.
    /// </summary>
    private static float Smoothstep(float edge0, float edge1, float x)
    {
        if (edge1 - edge0 < 0.0001f)
            return x >= edge1 ? 1f : 0f;

        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Blends the source back toward the original Bezier path over a fixed arc-length distance.
    /// </summary>
    private static void BlendToOriginalNearSource(Vector2[] meanderedPoints, int pointsLength,
                                                   Vector2[] output,
                                                   Vector2[]? originalBezierPoints, float fadeDistance)
    {
        if (fadeDistance <= 0 || originalBezierPoints == null || originalBezierPoints.Length < 2)
        {
            Array.Copy(meanderedPoints, output, pointsLength);
            return;
        }

        // The last point is pinned to the last original point.
        output[pointsLength - 1] = originalBezierPoints[^1];

        // The walk runs backwards from the source with arc measured from the last point, and it
        // includes index 0, so on a path shorter than the fade distance even the mouth set by the
        // previous stage is blended.
        float arcLengthSoFar = 0f;
        for (int i = pointsLength - 2; i >= 0; i--)
        {
            float dist = Vector2.Distance(meanderedPoints[i + 1], meanderedPoints[i]);
            arcLengthSoFar += dist;

            if (arcLengthSoFar < fadeDistance)
            {
                // The original point is taken at the same arc distance back from the original
                // path's end.
                var origPoint = FindPointAtArcLengthFromEnd(originalBezierPoints, arcLengthSoFar);

                float t = arcLengthSoFar / fadeDistance;
                // Blend is 0 at the source, where the point sits on the original path, rising to 1
                // at the fade distance.
                float blend = t * t * (3 - 2 * t);

                output[i] = Vector2.Lerp(origPoint, meanderedPoints[i], blend);
            }
            else
            {
                output[i] = meanderedPoints[i];
            }
        }
    }

    /// <summary>
    /// Finds a point at a target arc length when walking from the end of the path.
    /// </summary>
    private static Vector2 FindPointAtArcLengthFromEnd(Vector2[] points, float targetArcLength)
    {
        if (points.Length < 2)
            return points[^1];

        float accumulated = 0f;
        for (int i = points.Length - 1; i > 0; i--)
        {
            float dist = Vector2.Distance(points[i], points[i - 1]);
            float newAccumulated = accumulated + dist;

            if (newAccumulated >= targetArcLength)
            {
                float remaining = targetArcLength - accumulated;
                float distFraction = dist > 0.0001f ? remaining / dist : 0f;
                // Example: a last segment of 10 px and a target of 4 px gives a point 40% of the
                // way from the last point toward its predecessor. Targets beyond the start return
                // the first point.
                return Vector2.Lerp(points[i], points[i - 1], distFraction);
            }
            accumulated = newAccumulated;
        }

        return points[0];
    }

    /// <summary>
    /// Fills <paramref name="cumulative"/> with the cumulative arc length at each point, starting at 0,
    /// so cursor-walker call sites can populate a pool-rented buffer.
    /// </summary>
    private static void ComputeCumulativeArcLengths(Vector2[] points, int length, float[] cumulative)
    {
        // The caller's buffer must hold at least length entries; entry i is the arc distance from
        // the mouth to point i.
        cumulative[0] = 0f;
        for (int i = 1; i < length; i++)
            cumulative[i] = cumulative[i - 1] + Vector2.Distance(points[i - 1], points[i]);
    }

    /// <summary>
    /// Walks the cumulative-arc buffer forward to the bracket containing <paramref name="targetArcLength"/>,
    /// then lerps into the straddling segment. Targets only grow, so the cursor is monotonic across calls.
    /// </summary>
    private static Vector2 SampleAlongPath(Vector2[] points, int length, float[] cumulative,
                                            ref int cursor, float targetArcLength)
    {
        if (length < 2)
            return points[0];

        // Advances while the next point is still before the target, leaving cursor on the segment
        // that contains it.
        while (cursor < length - 1 && cumulative[cursor + 1] < targetArcLength)
            cursor++;

        // A target beyond the end clamps to the last point.
        if (cursor >= length - 1)
            return points[length - 1];

        float s0 = cumulative[cursor];
        float segLen = cumulative[cursor + 1] - s0;
        // Example: cumulative values 10 and 14 around a target of 11 give fraction 0.25 along that
        // segment.
        float segFrac = segLen > 0.0001f ? (targetArcLength - s0) / segLen : 0f;
        return Vector2.Lerp(points[cursor], points[cursor + 1], segFrac);
    }

    /// <summary>
    /// Finds a point at a target arc length when walking from the start.
    /// Used for mouth blending where we walk forward from the mouth.
    /// </summary>
    private static Vector2 FindPointAtArcLength(Vector2[] points, int pointsLength, float targetArcLength)
    {
        // Takes an explicit length so it works on pooled buffers whose arrays are longer than the
        // valid path.
        if (pointsLength < 2)
            return points[0];

        float accumulated = 0f;
        for (int i = 1; i < pointsLength; i++)
        {
            float dist = Vector2.Distance(points[i - 1], points[i]);
            float newAccumulated = accumulated + dist;

            if (newAccumulated >= targetArcLength)
            {
                float remaining = targetArcLength - accumulated;
                float distFraction = dist > 0.0001f ? remaining / dist : 0f;
                return Vector2.Lerp(points[i - 1], points[i], distFraction);
            }
            accumulated = newAccumulated;
        }

        // Targets past the end return the last valid point.
        return points[pointsLength - 1];
    }

    /// <summary>
    /// Finds a point at a target arc length when walking from the start.
    /// Used for mouth blending where we walk forward from the mouth.
    /// </summary>
    private static Vector2 FindPointAtArcLength(Vector2[] points, float targetArcLength)
    {
        // Same walk over the whole array, for the caller-owned Bézier points whose length is
        // exact.
        if (points.Length < 2)
            return points[0];

        float accumulated = 0f;
        for (int i = 1; i < points.Length; i++)
        {
            float dist = Vector2.Distance(points[i - 1], points[i]);
            float newAccumulated = accumulated + dist;

            if (newAccumulated >= targetArcLength)
            {
                float remaining = targetArcLength - accumulated;
                float distFraction = dist > 0.0001f ? remaining / dist : 0f;
                return Vector2.Lerp(points[i - 1], points[i], distFraction);
            }
            accumulated = newAccumulated;
        }

        return points[points.Length - 1];
    }

    /// <summary>
    /// Key packing the 2D grid cell for a position into a single 64-bit value.
    /// </summary>
    private static long GetOxbowGridKey(Vector2 position, ref CutSearchGeometry geo)
    {
        // Flooring before the cast keeps negative coordinates in their own cells: -0.5 maps to
        // cell -1, not 0.
        int gridX = (int)MathF.Floor(position.X * geo.inverseCellSize);
        int gridY = (int)MathF.Floor(position.Y * geo.inverseCellSize);
        // gridX fills the high 32 bits; gridY goes through uint so its sign bits do not spill over
        // gridX. Example: cell (1, -1) packs to 0x1_FFFFFFFF.
        return ((long)gridX << 32) | (uint)gridY;
    }

    /// <summary>
    /// Returns the index of the far end of the live forward segment starting at <paramref name="segmentStart"/>.
    /// This is <c>segmentStart + 1</c> while that point is still alive; once a cut has removed it, the
    /// returned index is the bridge end recorded for <paramref name="segmentStart"/>.
    /// </summary>
    private static int GetSegmentEndWalkingBridgeLinks(int segmentStart,
                                                        ref CutSearchState search,
                                                        ref CutSearchGeometry geo)
    {
        // Reads index segmentStart + 1, so segmentStart must be below the last index.
        if (!search.removed[segmentStart + 1])
            return segmentStart + 1;

        // A removed successor means an earlier cut bridged segmentStart to a later point, recorded
        // by ApplyMeanderRemovalAndCut.
        return geo.bridgeEnds[segmentStart];
    }

    /// <summary>
    /// Returns the arc length of the point at <paramref name="pointIndex"/>, adjusted by the cumulative
    /// arc correction recorded at or before that index by earlier cuts.
    /// </summary>
    private static float GetArcWithoutCorrection(int pointIndex,
                                                  ref CutSearchState search,
                                                  ref CutSearchGeometry geo)
    {
        // Finds the latest correction entry at or before pointIndex. Example: entries at 5 and 12
        // with totals 3 and 7: index 9 gives ~1 − 1 = 0 and subtracts 3, index 12 subtracts 7, and
        // index 2 gets −1 and keeps its raw arc.
        int insertionPoint = geo.arcCorrectionIndices.BinarySearch(pointIndex);
        if (insertionPoint < 0)
            insertionPoint = ~insertionPoint - 1;
        if (insertionPoint >= 0)
            return search.arcLengths[pointIndex] - geo.arcCorrectionCumulatives[insertionPoint];
        return search.arcLengths[pointIndex];
    }

    /// <summary>
    /// Adds removedArc to the running correction at pointIndex and every later entry, inserting a
    /// new entry that first inherits its predecessor's total. Example: from (5: 3), adding 4 at 12
    /// inserts (12: 3) and makes it 7; adding 1 at 2 then gives (2: 1, 5: 4, 12: 8).
    /// </summary>
    private static void AddArcCorrection(int pointIndex, float removedArc,
                                          ref CutSearchGeometry geo)
    {
        int insertIndex = geo.arcCorrectionIndices.BinarySearch(pointIndex);
        if (insertIndex < 0)
        {
            insertIndex = ~insertIndex;
            geo.arcCorrectionIndices.Insert(insertIndex, pointIndex);
            geo.arcCorrectionCumulatives.Insert(insertIndex, insertIndex > 0 ? geo.arcCorrectionCumulatives[insertIndex - 1] : 0f);
        }

        for (int i = insertIndex; i < geo.arcCorrectionCumulatives.Count; i++)
            geo.arcCorrectionCumulatives[i] += removedArc;
    }

    /// <summary>
    /// Searches the 3x3 grid cells around segment <paramref name="segI"/> for an earlier live segment
    /// that lies at least the minimum wavelength fraction upstream in arc length and comes within the
    /// oxbow proximity distance (threshold times the larger amplitude of the two). Returns that segment's
    /// index in <paramref name="segJ"/> and the cut point in <paramref name="cutPoint"/>: the segments'
    /// intersection if they cross, otherwise the midpoint of their closest approach.
    /// </summary>
    private static bool CheckSegmentIntersectionForMeander(int segI, out int segJ, out Vector2 cutPoint,
                                            ref CutSearchState search,
                                            ref CutSearchGeometry geo)
    {
        // segI's end follows bridge links, so a segment whose successor was cut away is tested
        // against its bridged end.
        Vector2 segIStart = search.path[segI];
        Vector2 segIEnd = search.path[GetSegmentEndWalkingBridgeLinks(segI, ref search, ref geo)];

        // Cell coordinates must match GetOxbowGridKey, which packs the same way as the key built
        // below.
        int gridX = (int)MathF.Floor(segIStart.X * geo.inverseCellSize);
        int gridY = (int)MathF.Floor(segIStart.Y * geo.inverseCellSize);

        for (int offsetX = -1; offsetX <= 1; offsetX++)
        {
            for (int offsetY = -1; offsetY <= 1; offsetY++)
            {
                long key = ((long)(gridX + offsetX) << 32) | (uint)(gridY + offsetY);
                if (!geo.grid.TryGetValue(key, out var list))
                    continue;

                for (int gridIdx = 0; gridIdx < list.Count; gridIdx++)
                {
                    int segJCandidate = list[gridIdx];
                    // Points removed by earlier cuts stay listed in the grid and are skipped here.
                    if (search.removed[segJCandidate])
                        continue;

                    // Resolve the candidate's live end so it tracks earlier cuts.
                    int segJCandidateEnd = GetSegmentEndWalkingBridgeLinks(segJCandidate, ref search, ref geo);
                    // Only segments that end before segI are candidates.
                    if (segJCandidateEnd >= segI)
                        continue;

                    float dx = segIStart.X - search.path[segJCandidate].X;
                    float dy = segIStart.Y - search.path[segJCandidate].Y;
                    // Broad-phase test on segment starts against the squared cutting distance,
                    // before any arc or segment math.
                    if (dx * dx + dy * dy > geo.areaCuttingDistanceSq)
                        continue;

                    // Arc distance between the two segment starts, corrected for earlier cuts.
                    float arcDistance = GetArcWithoutCorrection(segI, ref search, ref geo)
                                      - GetArcWithoutCorrection(segJCandidate, ref search, ref geo);

                    float wavelengthFromArc = (search.wavelengths[segI] + search.wavelengths[segJCandidate]) * 0.5f;
                    float wavelengthMin = wavelengthFromArc * geo.minArcLengthFraction;
                    // Example: wavelengths 20 and 30 px average 25; with a fraction of 0.5 the
                    // starts must lie at least 12.5 px apart along the path, so close neighbours
                    // are never treated as a loop.
                    if (arcDistance < wavelengthMin)
                        continue;

                    var segJCandidateStart = search.path[segJCandidate];
                    var segJCandidateEndPos = search.path[segJCandidateEnd];
                    float arcAmplitude = MathF.Max(search.amplitudes[segI], search.amplitudes[segJCandidate]);
                    // The proximity distance uses the larger of the two amplitudes, so the wider
                    // section sets the threshold.
                    float directionalAmplitude = geo.oxbowProximityThreshold * arcAmplitude;

                    // SegmentToSegmentDistance returns a plain, unsquared distance, compared
                    // directly against the threshold in pixels.
                    float distanceSq = SegmentToSegmentDistance(
                        segIStart, segIEnd,
                        segJCandidateStart, segJCandidateEndPos);

                    // Place the cut on the intersection, or on the closest approach between the segments.
                    if (distanceSq <= directionalAmplitude)
                    {
                        segJ = segJCandidate;
                        // Crossing segments are cut at their intersection; near misses within the
                        // threshold are cut at the midpoint of closest approach. The first
                        // qualifying candidate in cell order is taken, not the nearest.
                        cutPoint = LineSegmentsIntersect(segIStart, segIEnd,
                                                         segJCandidateStart, segJCandidateEndPos,
                                                         out var intersected)
                            ? intersected
                            : ClosestApproachMidpoint(segIStart, segIEnd,
                                                       segJCandidateStart, segJCandidateEndPos);
                        return true;
                    }
                }
            }
        }

        segJ = -1;
        cutPoint = default;
        return false;
    }

    /// <summary>
    /// Performs one oxbow cut: moves the live end of segment <paramref name="segJ"/> onto the cut point,
    /// removes the points after it up to <paramref name="segI"/>, links it to the live end of
    /// <paramref name="segI"/>, and records the resulting arc-length corrections.
    /// </summary>
    private static void ApplyMeanderRemovalAndCut(int segJ, int segI, Vector2 cutPointCut,
                                                   ref CutSearchState search,
                                                   ref CutSearchGeometry geo)
    {
        // root is the live end of segJ and becomes the point moved onto the cut; targetIndex is
        // the live end of segI and becomes root's new successor.
        int root = GetSegmentEndWalkingBridgeLinks(segJ, ref search, ref geo);
        int targetIndex = GetSegmentEndWalkingBridgeLinks(segI, ref search, ref geo);
        float removedAt0 = GetArcWithoutCorrection(segJ, ref search, ref geo);
        // removedArc is the corrected length of segment J, from segJ to root.
        float removedArc = GetArcWithoutCorrection(root, ref search, ref geo) - removedAt0;
        float removedAtI = GetArcWithoutCorrection(targetIndex, ref search, ref geo);

        Vector2 oldRootPos = search.path[root];
        // The grid entry for root is moved before its position changes, since the old key is
        // derived from the old position.
        UpdateGridIndex(root, oldRootPos, cutPointCut, ref geo);
        search.path[root] = cutPointCut;

        // Mark the points after root up to segI as removed.
        for (int i = root + 1; i <= segI; i++)
            search.removed[i] = true;

        // Points root + 1 through segI are now removed, so root's successor is reached through
        // this bridge.
        geo.bridgeEnds[root] = targetIndex;

        float movedDistStart = Vector2.Distance(search.path[segJ], cutPointCut);
        float movedDistEnd = Vector2.Distance(cutPointCut, search.path[targetIndex]);
        // arcLengthCut is the new corrected arc at targetIndex: the arc to segJ, plus segJ to the
        // cut point, plus the cut point to targetIndex.
        float arcLengthCut = removedAt0 + movedDistStart + movedDistEnd;

        float arcDifferenceStart = removedArc - movedDistStart;
        // With these two corrections root's corrected arc becomes arc(segJ) + movedDistStart and
        // targetIndex's becomes exactly arcLengthCut; every later point shifts by the same amount
        // as targetIndex, so arc differences downstream stay unchanged.
        float arcDifferenceAtI = removedAtI - arcDifferenceStart - arcLengthCut;

        AddArcCorrection(root, arcDifferenceStart, ref geo);
        AddArcCorrection(targetIndex, arcDifferenceAtI, ref geo);
    }

    /// <summary>
    /// Relocates <paramref name="segmentStart"/> from its bucket at <paramref name="oldPosition"/> to
    /// <paramref name="newPosition"/>, so segments near the cut are still found by later searches.
    /// </summary>
    private static void UpdateGridIndex(int segmentStart, Vector2 oldPosition, Vector2 newPosition, ref CutSearchGeometry geo)
    {
        // Keys use the same cell size the grid was built with, so a move within one cell needs no
        // list update.
        long oldKey = GetOxbowGridKey(oldPosition, ref geo);
        long newKey = GetOxbowGridKey(newPosition, ref geo);

        if (oldKey == newKey)
            return;

        if (geo.grid.TryGetValue(oldKey, out var oldList))
            oldList.Remove(segmentStart);

        if (!geo.grid.TryGetValue(newKey, out var newList))
        {
            // A move into an empty cell rents a new list, which ReturnOxbowGridToPool later
            // returns with the rest.
            newList = RentOxbowCell();
            geo.grid[newKey] = newList;
        }
        newList.Add(segmentStart);
    }

    /// <summary>
    /// Per-call path buffers shared by the oxbow search helpers.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CutSearchState
    {
        /// <summary>
        /// Flags per original index; removed points stay in the arrays until the final compaction.
        /// </summary>
        public bool[] removed;
        /// <summary>
        /// Raw cumulative arc from the mouth at the start of the pass, never rewritten; corrections
        /// are applied on read.
        /// </summary>
        public float[] arcLengths;
        public Vector2[] path;
        public float[] wavelengths;
        public float[] amplitudes;
    }

    /// <summary>
    /// Spatial grid, bridge links, arc corrections and thresholds used by the oxbow search.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CutSearchGeometry
    {
        /// <summary>
        /// Reciprocal of the cell size, which equals one cutting distance.
        /// </summary>
        public float inverseCellSize;
        public Dictionary<int, int> bridgeEnds;
        public List<int> arcCorrectionIndices;
        public List<float> arcCorrectionCumulatives;
        public Dictionary<long, List<int>> grid;
        /// <summary>
        /// Square of the broad-phase limit on the distance between two segment starts.
        /// </summary>
        public float areaCuttingDistanceSq;
        /// <summary>
        /// Fraction of the mean local wavelength that two segment starts must lie apart in
        /// corrected arc length before they can form a loop.
        /// </summary>
        public float minArcLengthFraction;
        /// <summary>
        /// Multiplied by the larger amplitude of a candidate pair to give the narrow-phase
        /// proximity distance.
        /// </summary>
        public float oxbowProximityThreshold;
    }
}
