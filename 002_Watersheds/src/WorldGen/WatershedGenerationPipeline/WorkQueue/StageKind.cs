/*
 * The kinds of stage block a scale's work units are cut into, in pipeline order.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue
{
    public enum StageKind
    {
        SlopeSample,
        DrainPressure,
        WaterFlow,
        Pathing,
        Validation,
        FinalPrep,
    }
}
