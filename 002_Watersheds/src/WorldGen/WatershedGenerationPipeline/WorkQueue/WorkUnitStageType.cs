/*
 * The stage a work unit belongs to, per scale. ExecutorFactory sizes its executor table by the
 * number of values and indexes it by the value, so the values run contiguously from 0 and Invalid
 * (a work unit outside every layout) is one of them.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue
{
    public enum WorkUnitStageType
    {
        Invalid = 0,

        MassiveSlopeSample,
        MassiveMainStreamPathing,
        MassiveMainStreamValidation,
        MassiveFinalPreparation,

        LargeSlopeSample,
        LargeDrainPressure,
        LargeWaterFlow,
        LargeMainStreamPathing,
        LargeMainStreamValidation,
        LargeFinalPreparation,

        SmallSlopeSample,
        SmallDrainPressure,
        SmallWaterFlow,
        SmallMainStreamPathing,
        SmallMainStreamValidation,
        SmallFinalPreparation,
    }
}
