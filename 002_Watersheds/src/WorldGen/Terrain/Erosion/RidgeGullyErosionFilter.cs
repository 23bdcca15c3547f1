/*
 * Turns a height between a valley and a peak altitude, plus a slope vector, into an eroded
 * altitude and a ridge map for one world point. The height is first normalized to [-1, 1] and
 * shifted by slope-based fades. It is then refined over a configured number of octaves: each
 * octave asks ErosionStripeGenerator for a directional stripe wave, rounds it, blends it in by a
 * boundary weight, and passes its gully slope on to bend the next octave's stripe direction. A
 * point whose blend weight reaches zero stays unblended in every later octave.
 * EvaluateWithDiagnostics repeats the same steps and records each octave's intermediate values,
 * and all tuning comes from WatershedsConfigAccess.
 */
using System;
using Watersheds.Config;

namespace Watersheds.WorldGen.Terrain.Erosion;

/// <summary>
/// Evaluates ridge and gully erosion using procedural sine waves (striped patterns).
/// </summary>
public static class RidgeGullyErosionFilter
{
    /// <summary>
    /// Result of ridge/gully erosion for a single point.
    /// </summary>
    public readonly record struct ErosionResult(float RidgeMap, float AbsoluteHeight);

    /// <summary>
    /// Rounds a raw SDF based on ridge vs gully rounding settings.
    /// </summary>
    private static float ApplyRounding(float rawHeight, float fadeTarget, float ridgeRounding, float gullyRounding)
    {
        // Skip if no rounding is effectively enabled
        if (ridgeRounding <= 0.0f && gullyRounding <= 0.0f)
        {
            // Both rounding settings are off, so the value passes through unchanged.
            return rawHeight;
        }

        // Picks a rounding strength between the gully and ridge settings by where fadeTarget lies
        // in [-1, 1]: -1 gives pure gully rounding, 1 pure ridge, 0 their average. For example,
        // gully 0.2 and ridge 0.6 at fadeTarget 0 give 0.4.
        float roundingAmount = Lerp(gullyRounding, ridgeRounding, Math.Clamp((fadeTarget + 1.0f) * 0.5f, 0.0f, 1.0f));
        // Also catches a negative blend, which Lerp can produce when only one of the two settings
        // is positive.
        if (roundingAmount <= 0.0f)
        {
            return rawHeight;
        }

        // Positive side: ease [0,1] toward 1.
        if (rawHeight > 0.0f)
        {
            float t = Math.Clamp(rawHeight, 0.0f, 1.0f);
            // An exponent of 1 + 4 * amount pushes mid values toward 1 while keeping 0 and 1
            // fixed. With amount 0.4 the exponent is 2.6, and 0.5 becomes about 0.835. Inputs
            // above 1 are clamped first, so the result never exceeds 1.
            float rounded = 1.0f - MathF.Pow(1.0f - t, 1.0f + (roundingAmount * 4.0f));
            rawHeight = rounded;
        }
        else
        {
            // Negative side: mirror.
            float t = Math.Clamp(-rawHeight, 0.0f, 1.0f);
            // Applies the same curve to the magnitude and restores the sign afterwards, so the
            // shape is symmetric about zero. An input of exactly 0 takes this branch and stays 0.
            float roundedAbs = 1.0f - MathF.Pow(1.0f - t, 1.0f + (roundingAmount * 4.0f));
            rawHeight = -roundedAbs;
        }

        return rawHeight;
    }

    /// <summary>
    /// Inverse power curve on the clamped input: 1 - (1 - t)^power.
    /// </summary>
    private static float PowInv(float t, float power)
    {
        // Clamping keeps the base of the power in [0, 1], so the result stays in [0, 1] for a
        // positive power. For example, t 0.5 with power 2 gives 0.75, and t 0 always gives 0.
        float safe = Math.Clamp(t, 0.0f, 1.0f);
        return 1.0f - MathF.Pow(1.0f - safe, power);
    }

    /// <summary>
    /// Erosion-specific easing: ease-out curve (fast start, slow finish).
    /// </summary>
    private static float EaseOut(float t)
    {
        // Clamping first maps negative inputs to 0 and inputs above 1 to 1, and 0.5 gives 0.75.
        // This is what turns EaseIn's shifted output back into a [0, 1] weight.
        float oneMinusT = 1.0f - Math.Clamp(t, 0.0f, 1.0f);
        return 1.0f - (oneMinusT * oneMinusT);
    }

    /// <summary>
    /// Smooth polynomial transition at input-space lower boundary [0, smoothing].
    /// </summary>
    private static float EaseIn(float t, float smoothing)
    {
        // Above the smoothing width the result is linear but shifted down by half the width, so it
        // meets the quadratic with equal value and slope at t == smoothing. For width 0.4, t 0.4
        // gives 0.2 on both branches. A zero or negative width always uses the linear form.
        if (smoothing <= 0.0f || t >= smoothing)
        {
            return t - (0.5f * smoothing);
        }

        // A quadratic ramp starting at 0 with zero slope: width 0.4 and t 0.2 give 0.05. A
        // negative t also lands here and yields a positive value.
        return (0.5f * t * t) / smoothing;
    }

    /// <summary>
    /// Public entry point — the pretend slope, turned a quarter turn, gives the
    /// direction of the sine-wave stripes; each octave twists it by the previous
    /// octave's gully slope.
    /// </summary>
    public static ErosionResult Evaluate(float worldX, float worldZ, float height, float valleyAltitude, float peakAltitude, float pretendSlopeX, float pretendSlopeZ)
    {
        // This normalized height in [-1, 1] becomes the blend base that the first octave starts
        // from.
        float fadeTarget = CalculateFadeTarget(height, valleyAltitude, peakAltitude);
        // Rotating the slope a quarter turn, (x, z) to (z, -x), keeps its length, so this
        // direction vector has the same magnitude as slopeSteepness below.
        float currentSlopeX = pretendSlopeZ;
        float currentSlopeZ = -pretendSlopeX;

        // Dead zone: blend very shallow slopes toward a fixed fallback direction
        float slopeMagnitude = MathF.Sqrt(currentSlopeX * currentSlopeX + currentSlopeZ * currentSlopeZ);
        // Below length 0.15 the direction is blended linearly toward the fixed vector (0.3, -0.3).
        // Length 0 gives exactly that vector, and length 0.075 gives half the rotated slope plus
        // (0.15, -0.15).
        if (slopeMagnitude < 0.15f)
        {
            float factor = slopeMagnitude / 0.15f;
            currentSlopeX = (currentSlopeX * factor) + (0.3f * (1.0f - factor));
            currentSlopeZ = (currentSlopeZ * factor) + (-0.3f * (1.0f - factor));
        }

        // Wave frequency is tied to slope steepness only.
        float slopeSteepness = MathF.Sqrt((pretendSlopeX * pretendSlopeX) + (pretendSlopeZ * pretendSlopeZ));
        // Runs from 0 on flat ground to 1 at the configured steepness, so the frequency runs from
        // EROSION_WAVE_MIN_FREQUENCY on flat ground to 1 on steep ground.
        float steepnessT = Math.Clamp(slopeSteepness / WatershedsConfigAccess.FULL_EROSION_WAVE_FREQUENCY_AT_THIS_STEEPNESS, 0.0f, 1.0f);
        float baseWaveFrequency = Lerp(WatershedsConfigAccess.EROSION_WAVE_MIN_FREQUENCY, 1.0f, steepnessT);

        // Lerp toward 1.0 as the steepness effect is turned down.
        baseWaveFrequency = Lerp(1.0f, baseWaveFrequency, WatershedsConfigAccess.STEEPNESS_EFFECT_ON_EROSION_WAVE_FREQUENCY);

        // progressive gully fading based on slope magnitude (0.0 to 1.0)
        // as slope approaches WatershedsConfigAccess.GULLY_FADE_SLOPE_THRESHOLD, multiplier approaches 0.0 (no fading)
        // as slope drops to 0, multiplier is 1.0 (full fading)
        float slopeMagnitudeFadeMultiplier = 1.0f - Math.Clamp(slopeSteepness / WatershedsConfigAccess.GULLY_FADE_SLOPE_THRESHOLD, 0.0f, 1.0f);
        // On flat ground this adds the full GULLY_FADE_ON_FLAT_SLOPES to the blend base, moving it
        // toward +1 when that setting is positive. The clamp keeps the base inside [-1, 1] for the
        // rounding pick and the final altitude mapping.
        fadeTarget = Math.Clamp(fadeTarget + (slopeMagnitudeFadeMultiplier * WatershedsConfigAccess.GULLY_FADE_ON_FLAT_SLOPES), -1.0f, 1.0f);

        // Steep-slope fade: reduce ridge/gully amplitude on steep faces.
        float steepRange = WatershedsConfigAccess.STEEP_SLOPE_FADE_END - WatershedsConfigAccess.STEEP_SLOPE_FADE_START;
        float steepFade;
        // Fades linearly from 1 at STEEP_SLOPE_FADE_START to 0 at STEEP_SLOPE_FADE_END; with start
        // 1 and end 2, a steepness of 1.5 gives 0.5. A range at or below 0.001 falls back to a
        // hard step so the division never uses a near-zero width.
        if (steepRange > 0.001f)
        {
            steepFade = (float)(1.0 - Math.Clamp((slopeSteepness - WatershedsConfigAccess.STEEP_SLOPE_FADE_START) / steepRange, 0.0, 1.0));
        }
        else
        {
            steepFade = slopeSteepness <= WatershedsConfigAccess.STEEP_SLOPE_FADE_START ? 1.0f : 0.0f;
        }

        // Per-octave initial rounding: interpolate based on fadeTarget
        float octaveRounding = Lerp(WatershedsConfigAccess.EROSION_GULLY_ROUNDING, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, Math.Clamp(fadeTarget + 0.5f, 0.0f, 1.0f)) * WatershedsConfigAccess.EROSION_BOUNDARY_ROUNDING_INITIAL_OCTAVE;

        // Level-set transitions across mesh face boundaries so sine-wave edges fade out instead of cutting harshly
        float boundaryTransition = EaseOut(EaseIn(slopeSteepness * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE, octaveRounding * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE)) * steepFade;
        // Starting weight for folding stripe heights into the ridge map. EaseOut keeps it in [0,
        // 1] before steepFade, and later octaves can only multiply it down.
        float reverseRidgeMask = EaseOut(slopeSteepness * WatershedsConfigAccess.RIDGE_MAP_SENSITIVITY_INITIAL_OCTAVE) * steepFade;

        // The primary directional stripe wave is applied per octave.
        float erodedHeight = fadeTarget;
        // Gully slopes start at zero, so the first octave's stripes follow the rotated slope
        // without bending.
        float gullySlopeX = 0.0f;
        float gullySlopeZ = 0.0f;
        // The ridge map starts from the adjusted height and is pulled toward each octave's stripe
        // height by the ridge mask.
        float ridgeMap = fadeTarget;
        float roundingScale = 1.0f;
        float cellFrequency = WatershedsConfigAccess.EROSION_CELL_FREQUENCY;
        float cumulativeAmplitude = 1.0f;
        
        // Each pass reads the previous pass's gully slope, blended height and weights, so the
        // passes must run in this order.
        for (int octave = 0; octave < WatershedsConfigAccess.EROSION_OCTAVE_COUNT; octave++)
        {
            // Twist the stripe direction by the previous octave's gully slope.
            float octaveSlopeX = currentSlopeX + (gullySlopeZ * WatershedsConfigAccess.EROSION_BRANCH_STRENGTH);
            // Adds the previous gully slope, turned a quarter turn and scaled by
            // EROSION_BRANCH_STRENGTH, to bend this octave's stripes.
            float octaveSlopeZ = currentSlopeZ + (-gullySlopeX * WatershedsConfigAccess.EROSION_BRANCH_STRENGTH);

            // Normalize twisted normals to maintain clean stripe periodicity.
            float slopeMagnitudeSqr = MathF.Sqrt((octaveSlopeX * octaveSlopeX) + (octaveSlopeZ * octaveSlopeZ));
            // Only vectors longer than 0.001 are rescaled to unit length. A shorter one goes to
            // the generator unchanged rather than being divided by nearly zero.
            if (slopeMagnitudeSqr > 0.001f)
            {
                octaveSlopeX /= slopeMagnitudeSqr;
                octaveSlopeZ /= slopeMagnitudeSqr;
            }

            // The world position is scaled by this octave's cell frequency. With
            // EROSION_CELL_FREQUENCY 0.01 and lacunarity 2, the second octave uses 0.005.
            float scaledWorldX = worldX * cellFrequency;
            float scaledWorldZ = worldZ * cellFrequency;

            // generate directional wave height and partial slopes.
            ErosionStripeGenerator.StripeResult delta = ErosionStripeGenerator.Evaluate(scaledWorldX, scaledWorldZ, octaveSlopeX, octaveSlopeZ, baseWaveFrequency);
            float cosHeight = delta.CosineHeight;

            // The rounding strength is picked from the current blend base, not from the stripe's
            // own height.
            float erodedHeightCandidate = ApplyRounding(cosHeight, fadeTarget, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, WatershedsConfigAccess.EROSION_GULLY_ROUNDING);
            // Blends from the previous result toward the rounded stripe by boundaryTransition: a
            // weight of 0 leaves the height unchanged and 1 replaces it. A steepFade of 0 makes
            // the first weight 0, so faces beyond STEEP_SLOPE_FADE_END keep their slope-adjusted
            // normalized height through every octave.
            erodedHeight = Lerp(fadeTarget, erodedHeightCandidate, boundaryTransition);

            // Stored to bend the next octave's stripe direction.
            gullySlopeX = delta.GullySlopeX;
            gullySlopeZ = delta.GullySlopeZ;

            // Chains the octaves: the next octave blends from this result and picks its rounding
            // from it.
            fadeTarget = erodedHeight;

            // The length of the stripe's sine slope serves as the steepness input for the next
            // octave's weights. Where it is small, the next octave's weights are small too.
            float nextOctaveBranchStrength = MathF.Sqrt((delta.SineSlopeX * delta.SineSlopeX) + (delta.SineSlopeZ * delta.SineSlopeZ));

            // Uses the same gully-to-ridge pick as the initial octave, but keyed on this stripe's
            // height. It is scaled by roundingScale, which is multiplied by
            // EROSION_BOUNDARY_ROUNDING_SUCCESSIVE_OCTAVES each octave.
            float nextOctaveRounding = Lerp(WatershedsConfigAccess.EROSION_GULLY_ROUNDING, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, Math.Clamp(delta.CosineHeight + 0.5f, 0.0f, 1.0f)) * roundingScale;

            float nextOctaveBoundaryTransition = EaseOut(EaseIn(nextOctaveBranchStrength * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_SUCCESSIVE_OCTAVES, nextOctaveRounding * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_SUCCESSIVE_OCTAVES));
            // PowInv lifts the carried weight by EROSION_DETAIL before multiplying by the new
            // factor; with detail 2, a carried 0.5 becomes 0.75. A carried 0 stays 0, so later
            // octaves act only where earlier ones did.
            boundaryTransition = PowInv(boundaryTransition, WatershedsConfigAccess.EROSION_DETAIL) * nextOctaveBoundaryTransition;

            // Uses the mask from before this octave's update, so the first stripe is weighted by
            // the initial mask.
            ridgeMap = Lerp(ridgeMap, delta.CosineHeight, reverseRidgeMask);
            float nextOctaveReverseRidgeMask = EaseOut(nextOctaveBranchStrength * WatershedsConfigAccess.RIDGE_MAP_SENSITIVITY_SUCCESSIVE_OCTAVES);
            // The factor lies in [0, 1], so the mask never grows across octaves.
            reverseRidgeMask *= nextOctaveReverseRidgeMask;

            roundingScale *= WatershedsConfigAccess.EROSION_BOUNDARY_ROUNDING_SUCCESSIVE_OCTAVES;
            
            // Divides rather than multiplies, so with lacunarity 2 each octave halves the
            // frequency.
            cellFrequency *= 1.0f / WatershedsConfigAccess.EROSION_LACUNARITY;
            cumulativeAmplitude *= WatershedsConfigAccess.EROSION_LACUNARITY;
        }
        
        // ridgeMap is masked by what remains of the reverse ridge mask; the eroded height is mapped back to altitude.
        float erosionDepth = ridgeMap * (1.0f - reverseRidgeMask);
        // Maps -1 to the valley altitude and 1 to the peak: valley 100, peak 200 and eroded height
        // 0.5 give 100 + 0.75 * 100 = 175. Equal valley and peak give the valley altitude whatever
        // the erosion.
        float combinedRimeAbsoluteDelta = valleyAltitude + ((erodedHeight + 1.0f) * 0.5f * (peakAltitude - valleyAltitude));

        return new ErosionResult(erosionDepth, combinedRimeAbsoluteDelta);
    }

    /// <summary>
    /// Computes the normalized fade target from raw height: map [valley, peak] to [-1, 1] and apply smoothstep.
    /// </summary>
    private static float CalculateFadeTarget(float height, float valleyAltitude, float peakAltitude)
    {
        float range = peakAltitude - valleyAltitude;
        // A range at or below 0.001, including an inverted one, returns 0, the middle of [-1, 1].
        if (range <= 0.001f)
        {
            return 0.0f;
        }

        // Heights outside the band clamp to its ends. For example, height 125 in 100..200 gives t
        // 0.25, a smoothstep of 0.15625 and a result of -0.6875.
        float t = Math.Clamp((height - valleyAltitude) / range, 0.0f, 1.0f);

        // Smoothstep: maps [0,1] to [0,1] with clamped ends
        float smoothstep = t * t * (3.0f - (2.0f * t));

        // Map to [-1, 1] for SDF compatibility
        return (smoothstep * 2.0f) - 1.0f;
    }

    /// <summary>
    /// Evaluates ridge/gully erosion with full step-by-step diagnostics for debugging.
    /// Does not affect production pipeline.
    /// </summary>
    public static ErosionDiagnostics EvaluateWithDiagnostics(float worldX, float worldZ, float height, float valleyAltitude, float peakAltitude, float pretendSlopeX, float pretendSlopeZ)
    {
        // Kept separately because fadeTarget is overwritten by the slope fades and by every
        // octave, while the summary reports the unadjusted value.
        float initialNormalizedHeight = CalculateFadeTarget(height, valleyAltitude, peakAltitude);

        float fadeTarget = initialNormalizedHeight;
        float currentSlopeX = pretendSlopeZ;
        float currentSlopeZ = -pretendSlopeX;

        // Dead zone: blend very shallow slopes toward a fixed fallback direction
        float slopeMagnitude = MathF.Sqrt((currentSlopeX * currentSlopeX) + (currentSlopeZ * currentSlopeZ));
        // The dead-zone, frequency, fade and weight setup repeat Evaluate step for step. A change
        // in either method has to be made in both for the diagnostics to describe the real result.
        if (slopeMagnitude < 0.15f)
        {
            float factor = slopeMagnitude / 0.15f;
            currentSlopeX = (currentSlopeX * factor) + (0.3f * (1.0f - factor));
            currentSlopeZ = (currentSlopeZ * factor) + (-0.3f * (1.0f - factor));
        }

        float slopeSteepness = MathF.Sqrt((pretendSlopeX * pretendSlopeX) + (pretendSlopeZ * pretendSlopeZ));
        float steepnessT = Math.Clamp(slopeSteepness / WatershedsConfigAccess.FULL_EROSION_WAVE_FREQUENCY_AT_THIS_STEEPNESS, 0.0f, 1.0f);
        float baseWaveFrequency = Lerp(WatershedsConfigAccess.EROSION_WAVE_MIN_FREQUENCY, 1.0f, steepnessT);

        // Lerp toward 1.0 as the steepness effect is turned down.
        baseWaveFrequency = Lerp(1.0f, baseWaveFrequency, WatershedsConfigAccess.STEEPNESS_EFFECT_ON_EROSION_WAVE_FREQUENCY);

        float slopeMagnitudeFadeMultiplier = 1.0f - Math.Clamp(slopeSteepness / WatershedsConfigAccess.GULLY_FADE_SLOPE_THRESHOLD, 0.0f, 1.0f);
        fadeTarget = Math.Clamp(fadeTarget + (slopeMagnitudeFadeMultiplier * WatershedsConfigAccess.GULLY_FADE_ON_FLAT_SLOPES), -1.0f, 1.0f);

        // Steep-slope fade (inverse of gully fading) matching main method.
        float steepRange = WatershedsConfigAccess.STEEP_SLOPE_FADE_END - WatershedsConfigAccess.STEEP_SLOPE_FADE_START;
        float steepFade;
        if (steepRange > 0.001f)
        {
            steepFade = (float)(1.0 - Math.Clamp((slopeSteepness - WatershedsConfigAccess.STEEP_SLOPE_FADE_START) / steepRange, 0.0, 1.0));
        }
        else
        {
            steepFade = slopeSteepness <= WatershedsConfigAccess.STEEP_SLOPE_FADE_START ? 1.0f : 0.0f;
        }

        float octaveRounding = Lerp(WatershedsConfigAccess.EROSION_GULLY_ROUNDING, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, Math.Clamp(fadeTarget + 0.5f, 0.0f, 1.0f)) * WatershedsConfigAccess.EROSION_BOUNDARY_ROUNDING_INITIAL_OCTAVE;
        float boundaryTransition = EaseOut(EaseIn(slopeSteepness * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE, octaveRounding * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE)) * steepFade;

        float reverseRidgeMask = EaseOut(slopeSteepness * WatershedsConfigAccess.RIDGE_MAP_SENSITIVITY_INITIAL_OCTAVE) * steepFade;

        float erodedHeight = fadeTarget;
        float gullySlopeX = 0.0f;
        float gullySlopeZ = 0.0f;
        float ridgeMap = fadeTarget;
        float roundingScale = 1.0f;
        float cellFrequency = WatershedsConfigAccess.EROSION_CELL_FREQUENCY;
        float cumulativeAmplitude = 1.0f;

        // One entry per octave. With an octave count of 0 the array is empty, and the summary
        // reflects only the initial setup.
        OctaveDiagnostic[] octaves = new OctaveDiagnostic[WatershedsConfigAccess.EROSION_OCTAVE_COUNT];

        for (int octave = 0; octave < WatershedsConfigAccess.EROSION_OCTAVE_COUNT; octave++)
        {
            float octaveSlopeX = currentSlopeX + (gullySlopeZ * WatershedsConfigAccess.EROSION_BRANCH_STRENGTH);
            float octaveSlopeZ = currentSlopeZ + (-gullySlopeX * WatershedsConfigAccess.EROSION_BRANCH_STRENGTH);

            float slopeMag = MathF.Sqrt((octaveSlopeX * octaveSlopeX) + (octaveSlopeZ * octaveSlopeZ));
            if (slopeMag > 0.001f)
            {
                octaveSlopeX /= slopeMag;
                octaveSlopeZ /= slopeMag;
            }

            float scaledWorldX = worldX * cellFrequency;
            float scaledWorldZ = worldZ * cellFrequency;

            ErosionStripeGenerator.StripeResult delta = ErosionStripeGenerator.Evaluate(scaledWorldX, scaledWorldZ, octaveSlopeX, octaveSlopeZ, baseWaveFrequency);
            float cosHeight = delta.CosineHeight;

            float erodedHeightCandidate = ApplyRounding(cosHeight, fadeTarget, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, WatershedsConfigAccess.EROSION_GULLY_ROUNDING);
            erodedHeight = Lerp(fadeTarget, erodedHeightCandidate, boundaryTransition);

            float nextOctaveBranchStrength = MathF.Sqrt((delta.SineSlopeX * delta.SineSlopeX) + (delta.SineSlopeZ * delta.SineSlopeZ));

            float nextOctaveRounding = Lerp(WatershedsConfigAccess.EROSION_GULLY_ROUNDING, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, Math.Clamp(delta.CosineHeight + 0.5f, 0.0f, 1.0f)) * roundingScale;
            float nextOctaveBoundaryTransition = EaseOut(EaseIn(nextOctaveBranchStrength * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_SUCCESSIVE_OCTAVES, nextOctaveRounding * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_SUCCESSIVE_OCTAVES));
            // The weight update is split into named steps so both halves can be recorded. Their
            // product equals Evaluate's single expression.
            float preBoundaryScale = PowInv(boundaryTransition, WatershedsConfigAccess.EROSION_DETAIL);
            float updatedBoundaryTransition = preBoundaryScale * nextOctaveBoundaryTransition;

            float nextOctaveReverseRidgeMask = EaseOut(nextOctaveBranchStrength * WatershedsConfigAccess.RIDGE_MAP_SENSITIVITY_SUCCESSIVE_OCTAVES);

            // Recorded before the state update below, so the fadeTarget and boundaryTransition in
            // each entry are the values this octave blended with.
            octaves[octave] = new OctaveDiagnostic(
                octave,
                cellFrequency,
                cumulativeAmplitude,
                scaledWorldX,
                scaledWorldZ,
                octaveSlopeX,
                octaveSlopeZ,
                slopeMag,
                delta.CosineHeight,
                delta.SineSlopeX,
                delta.SineSlopeZ,
                delta.GullySlopeX,
                delta.GullySlopeZ,
                cosHeight,
                erodedHeightCandidate,
                fadeTarget,
                boundaryTransition,
                erodedHeight,
                nextOctaveBranchStrength,
                nextOctaveBoundaryTransition,
                preBoundaryScale,
                updatedBoundaryTransition,
                reverseRidgeMask,
                nextOctaveReverseRidgeMask
            );

            gullySlopeX = delta.GullySlopeX;
            gullySlopeZ = delta.GullySlopeZ;
            fadeTarget = erodedHeight;
            // Applied only after recording; moving these above the record would shift every entry
            // by one octave.
            boundaryTransition = updatedBoundaryTransition;

            // Same order as Evaluate: the ridge map uses the mask from before it is multiplied
            // down.
            ridgeMap = Lerp(ridgeMap, delta.CosineHeight, reverseRidgeMask);
            reverseRidgeMask *= nextOctaveReverseRidgeMask;

            roundingScale *= WatershedsConfigAccess.EROSION_BOUNDARY_ROUNDING_SUCCESSIVE_OCTAVES;
            cellFrequency = cellFrequency * (1.0f / WatershedsConfigAccess.EROSION_LACUNARITY);
            cumulativeAmplitude *= WatershedsConfigAccess.EROSION_LACUNARITY;
        }

        // ridgeMap is masked by what remains of the reverse ridge mask; the eroded height is mapped back to altitude.
        float erosionDepth = ridgeMap * (1.0f - reverseRidgeMask);
        float combinedRimeAbsoluteDelta = valleyAltitude + ((erodedHeight + 1.0f) * 0.5f * (peakAltitude - valleyAltitude));

        // The third and fourth values are recomputed from the unadjusted normalized height and
        // without steepFade, rather than read back from the setup above.
        return new ErosionDiagnostics(
            initialNormalizedHeight,
            slopeSteepness,
            baseWaveFrequency,
            EaseOut(EaseIn(slopeSteepness * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE, Lerp(WatershedsConfigAccess.EROSION_GULLY_ROUNDING, WatershedsConfigAccess.EROSION_RIDGE_ROUNDING, Math.Clamp(initialNormalizedHeight + 0.5f, 0.0f, 1.0f)) * WatershedsConfigAccess.EROSION_BOUNDARY_ROUNDING_INITIAL_OCTAVE * WatershedsConfigAccess.EROSION_SLOPE_SENSITIVITY_INITIAL_OCTAVE)),
            EaseOut(slopeSteepness * WatershedsConfigAccess.RIDGE_MAP_SENSITIVITY_INITIAL_OCTAVE),
            ridgeMap,
            reverseRidgeMask,
            erosionDepth,
            combinedRimeAbsoluteDelta,
            octaves
        );
    }

    /// <summary>
    /// Unclamped, so a t outside [0, 1] extrapolates past a and b; t 0.25 between 2 and 6 gives 3.
    /// </summary>
    private static float Lerp(float a, float b, float t)
    {
        return a + ((b - a) * t);
    }
}
