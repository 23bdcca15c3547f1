/*
 * What an executor sees of the work coordinator while it runs a work unit: the watershed
 * generation the coordinator works for, whose storage and Ensure methods the stages use.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public interface IWorkCoordinatorContext
{
    WatershedGeneration GetWatershedGeneration();
}
