/*
 * One saved step of a chunk's water flow: the slope the water follows out of the chunk, the flow
 * stage index it belongs to (0 slope sample, 1 drain pressure, 2 and up the water-flow passes) and
 * the flow magnitude accumulated by that step.
 */
using ProtoBuf;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

[ProtoContract]
public class FlowStage
{
    /// <summary>
    /// Used by protobuf-net before it fills the members from saved data.
    /// </summary>
    public FlowStage() => Version = 11;

    public FlowStage(Slope slope, int iteration, double magnitude)
    {
        Version = 11;
        Slope = slope;
        Iteration = iteration;
        Magnitude = magnitude;
    }

    [ProtoMember(1)]
    public int Version { get; set; }

    /// <summary>
    /// The heading water leaves the chunk by (compass degrees as in Mapping), the terrain
    /// steepness and the chunk's height.
    /// </summary>
    [ProtoMember(2)]
    public Slope Slope { get; init; }

    /// <summary>The flow stage index this stage was recorded under.</summary>
    [ProtoMember(3)]
    public int Iteration { get; init; }

    /// <summary>Accumulated flow: the chunk's own rainfall share plus what its upstream neighbours pass on.</summary>
    [ProtoMember(4)]
    public double Magnitude { get; init; }
}
