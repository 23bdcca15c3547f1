/*
 * Outcome of one WatershedGenStage.TryCompleteStage call.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline
{
    public enum TryCompleteStageResult
    {
        Completed,
        /// <summary>
        /// The water-flow executors turn only this result into an exception.
        /// </summary>
        Failed,
        OutOfBounds,
        Skipped,
        /// <summary>
        /// Water-flow stages also return this once every configured pass has run.
        /// </summary>
        StageAlreadyCompleted,
    }
}
