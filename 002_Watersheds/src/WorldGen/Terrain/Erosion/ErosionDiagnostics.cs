/*
 * What RidgeGullyErosionFilter.EvaluateWithDiagnostics records for one point: the starting values,
 * each octave's intermediate values in order, and the final results, for the erosion sample report.
 */
namespace Watersheds.WorldGen.Terrain.Erosion;

public sealed record ErosionDiagnostics(
    float InitialFadeTarget,
    float SlopeMagnitude,
    float SlopeFrequencyScale,
    float InitialCombiMask,
    float InitialRidgeMapCombiMask,
    float FinalRidgeMapFadeTarget,
    float FinalRidgeMapCombiMask,
    float FinalRidgeMap,
    float FinalAbsoluteHeight,
    OctaveDiagnostic[] Octaves);

public sealed record OctaveDiagnostic(
    int Octave,
    float Frequency,
    float Amplitude,
    float ErosionSpaceX,
    float ErosionSpaceZ,
    float FlowDirectionX,
    float FlowDirectionZ,
    float FlowLength,
    float CosineHeight,
    float SineSlopeX,
    float SineSlopeZ,
    float GullySlopeX,
    float GullySlopeZ,
    float RawGullyHeight,
    float RoundedHeight,
    float FadeTargetBefore,
    float CombiMaskBefore,
    float FadedGullyHeight,
    float Sloping,
    float NewMask,
    float SoftenedExistingMask,
    float CombiMaskAfter,
    float RidgeMapCombiMaskBefore,
    float NewRidgeMapMask);
