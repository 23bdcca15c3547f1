/*
 * How a stage obtained the chunk it works on: already at hand, generated now, or not at all
 * (outside the world, or a failure).
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline
{
    public enum FindOrGenerateChunkResult
    {
        Found,
        Generated,
        OutOfBounds,
        Failure,
    }
}
