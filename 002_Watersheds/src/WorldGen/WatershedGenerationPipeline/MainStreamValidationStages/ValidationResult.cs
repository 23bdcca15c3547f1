/*
 * Outcome of validating one main stream: done, or the conflicts changed a stream and the
 * validation has to run again.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages
{
    public enum ValidationResult
    {
        Completed,
        NeedsRestart,
    }
}
