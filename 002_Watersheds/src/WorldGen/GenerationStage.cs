/*
 * The generation stage a chunk has last completed, derived from its completed work unit. Each
 * scale's stages form one contiguous run in pipeline order, so ">=" on a stage means "reached it".
 * The numbers are fixed by the validation executors, which compare the small stage with 12 and
 * the massive stage with 17; the two prepass stages fill the remaining places.
 */
namespace Watersheds.WorldGen
{
    public enum GenerationStage
    {
        NotStarted = 0,

        LargeSlopeSample = 1,
        LargeDrainPressure = 2,
        LargeWaterFlow = 3,
        LargeMainStreamPathing = 4,
        LargeMainStreamValidation = 5,
        LargeFinalPreparation = 6,

        PrepassFilter = 7,

        SmallSlopeSample = 8,
        SmallDrainPressure = 9,
        SmallWaterFlow = 10,
        SmallMainStreamPathing = 11,
        SmallMainStreamValidation = 12,
        SmallFinalPreparation = 13,

        PrepassControl = 14,

        MassiveSlopeSample = 15,
        MassiveMainStreamPathing = 16,
        MassiveMainStreamValidation = 17,
        MassiveFinalPreparation = 18,
    }
}
