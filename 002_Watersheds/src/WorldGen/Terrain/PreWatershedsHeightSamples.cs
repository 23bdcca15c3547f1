using System.Collections.Generic;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen.Terrain
{
    /// <summary>
    /// Queue item for pre-watersheds task: aggregated result of point sampling.
    /// Contains the heights at the sampled locations and the derived height range.
    /// Does NOT construct a Slope object - that happens in SlopeSampling stage.
    /// </summary>
    public readonly record struct PreWatershedsHeightSamples
        (
            Dictionary<MapCoordinate, int> HeightSamples,
            int MedianHeight,
            int HeightRange,
            float RoughnessRMSE,
            bool IsTerrainRough,
            MapCoordinate LowestHeightPoint
        )
    {
    }
}
