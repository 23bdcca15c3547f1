/*
 * Pairs a dependency-blocked work item with its count of unfinished dependencies, counted down
 * atomically until the item can run.
 */
using System.Numerics;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkRegions
{
    public class WaitingItemInfo
    {
        public readonly WorkItem Item;
        public int RemainingDependencies;

        public WaitingItemInfo(WorkItem item, int dependencyCount)
        {
            Item = item;
            RemainingDependencies = dependencyCount;
        }
    }

}
