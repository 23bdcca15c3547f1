/*
 * Protobuf-serialisable result of the drain-pressure search: the nearest drain's small-chunk
 * coordinate and how many cardinal chunk steps away it is. A large drain is recorded through its
 * northwest small chunk, so both scales share one coordinate type.
 */
using ProtoBuf;
using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages;

[ProtoContract]
public struct ClosestDrainChunk
{
    /// <summary>
    /// The parameterless constructor sets Version to 11 so a default-constructed value carries the
    /// current version before protobuf-net fills in members.
    /// </summary>
    public ClosestDrainChunk()
    {
        Version = 11;
        DistanceAway = 0;
        Coordinate = default;
    }

    [ProtoMember(1)]
    public int Version { get; set; }

    /// <summary>
    /// 0 means the chunk is itself a drain; otherwise it counts the N/E/S/W steps walked to reach
    /// the drain.
    /// </summary>
    [ProtoMember(2)]
    public int DistanceAway { get; set; }
    [ProtoMember(3)]
    public SmallChunkMapCoordinate Coordinate { get; set; }
    public ClosestDrainChunk(int distanceAway, SmallChunkMapCoordinate coordinate)
    {
        Version = 11;
        DistanceAway = distanceAway;
        Coordinate = coordinate;
    }
}
