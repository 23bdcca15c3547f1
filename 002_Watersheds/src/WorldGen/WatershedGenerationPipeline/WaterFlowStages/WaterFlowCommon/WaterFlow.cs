/*
 * The water-flow passes shared by the Small and Large scales. Each pass adds one flow stage to a
 * chunk: its own rainfall share (the magnitude of its slope-sample stage) plus the part of each
 * cardinal neighbour's previous-stage flow whose heading points toward this chunk. A neighbour's
 * flow is split between the (at most two) cardinal neighbours its heading leans toward, in
 * proportion to the heading's x and z parts, so no water is counted twice. Drains, lakes and
 * rivers are sinks: they collect what flows into them and pass nothing on. After N passes a
 * chunk's magnitude is the rainfall gathered from up to N chunks upstream. The heading stays the
 * chunk's drain-pressured slope, which pathing reads as the direction water leaves the chunk.
 */
using System;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

public static class WaterFlow
{
    /// <summary>Flow stage index a zero-based water-flow iteration writes: stages 0 and 1 are the pre-flow stages.</summary>
    public static int StageIndexForIteration(int iteration) => WatershedsConfigAccess.PRE_FLOW_STAGES + iteration;

    /// <summary>
    /// The W4 pass gate: a claimed chunk may only run the pass of the work unit it is claimed for,
    /// otherwise a peer could be mid-pass on it.
    /// </summary>
    public static void EnsurePassGate(WatershedChunk chunk, int workUnit)
    {
        int claimed = chunk.InProgressWorkUnit;
        if (claimed != -1 && claimed != workUnit)
        {
            throw new InvalidOperationException($"WaterFlow pass for work unit {workUnit} refused: chunk {chunk.GetCoordinate()} is claimed for work unit {claimed}");
        }
    }

    /// <summary>The next iteration a chunk still lacks, from how many flow stages it holds.</summary>
    public static int NextIteration(WatershedChunk chunk)
        => (chunk.WaterFlowData?.FlowStageCount ?? WatershedsConfigAccess.PRE_FLOW_STAGES) - WatershedsConfigAccess.PRE_FLOW_STAGES;

    /// <summary>
    /// Runs one pass for the chunk at coordinate. The neighbours must hold the previous stage
    /// (the work queue waits for their previous unit); a missing neighbour contributes nothing.
    /// </summary>
    public static TryCompleteStageResult RunIteration<TCoordinate>(WatershedChunk chunk, TCoordinate coordinate, int iteration, WatershedGeneration watershedGeneration)
        where TCoordinate : struct, IChunkCoordinate
    {
        ArgumentNullException.ThrowIfNull(chunk, nameof(chunk));
        ArgumentOutOfRangeException.ThrowIfNegative(iteration, nameof(iteration));

        WaterFlowData? flowData = chunk.WaterFlowData;
        if (flowData == null)
        {
            return TryCompleteStageResult.Failed;
        }

        int stageIndex = StageIndexForIteration(iteration);
        if (flowData.HasFlowStage(stageIndex))
        {
            return TryCompleteStageResult.StageAlreadyCompleted;
        }

        if (!flowData.TryGetFlowStage(stageIndex - 1, out FlowStage? previousStage) || previousStage == null)
        {
            return TryCompleteStageResult.Failed;
        }

        double inflow = InflowFrom((TCoordinate)coordinate.North(), 0, -1, stageIndex - 1, watershedGeneration)
            + InflowFrom((TCoordinate)coordinate.East(), 1, 0, stageIndex - 1, watershedGeneration)
            + InflowFrom((TCoordinate)coordinate.South(), 0, 1, stageIndex - 1, watershedGeneration)
            + InflowFrom((TCoordinate)coordinate.West(), -1, 0, stageIndex - 1, watershedGeneration);

        double ownRainfall = chunk.TerrainSampleStage?.Magnitude ?? 0;

        flowData.AddFlowStage(stageIndex, new FlowStage(previousStage.Slope, stageIndex, ownRainfall + inflow));
        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// What the neighbour at offset (dx, dz) from the receiving chunk passes to it from its stage
    /// at previousStageIndex.
    /// </summary>
    private static double InflowFrom<TCoordinate>(TCoordinate neighbourCoordinate, int dx, int dz, int previousStageIndex, WatershedGeneration watershedGeneration)
        where TCoordinate : struct, IChunkCoordinate
    {
        WatershedChunk? neighbour = neighbourCoordinate.Scale switch
        {
            ChunkScale.Small => watershedGeneration.chunkStorage.GetSmall((neighbourCoordinate.X, neighbourCoordinate.Z)),
            ChunkScale.Large => watershedGeneration.chunkStorage.GetLarge((neighbourCoordinate.X, neighbourCoordinate.Z)),
            _ => null,
        };

        if (neighbour?.WaterFlowData == null || IsSink(neighbour, neighbourCoordinate, watershedGeneration))
        {
            return 0;
        }

        if (!neighbour.WaterFlowData.TryGetFlowStage(previousStageIndex, out FlowStage? neighbourStage) || neighbourStage?.Slope == null)
        {
            return 0;
        }

        // The neighbour sits at +(dx, dz), so it must head along -(dx, dz) to reach us.
        return neighbourStage.Magnitude * ShareToward(neighbourStage.Slope.DegreesAngle, -dx, -dz);
    }

    /// <summary>Drains, lakes, rivers and the final-drain cells of parent streams keep what flows in.</summary>
    public static bool IsSink<TCoordinate>(WatershedChunk chunk, TCoordinate coordinate, WatershedGeneration watershedGeneration)
        where TCoordinate : struct, IChunkCoordinate
    {
        ChunkType type = CrossScaleStreamDrains.GetEffectiveType(chunk.GetChunkType(), coordinate.X, coordinate.Z, coordinate.Scale, watershedGeneration.chunkStorage);
        return type.IsDrainType() || type.IsBlockingType() || type == ChunkType.STREAM_DRAIN;
    }

    /// <summary>
    /// Fraction of a flow with the given heading (west 0, north 90, east 180, south 270) that goes
    /// to the cardinal neighbour in direction (dx, dz). The fractions of the four directions add up
    /// to 1: heading 180 gives all of it to (1, 0); heading 225 gives half to (1, 0) and half to (0, 1).
    /// </summary>
    public static double ShareToward(double headingDegrees, int dx, int dz)
    {
        double radians = headingDegrees * Math.PI / 180d;
        // Inverse of Mapping.CardinalVectorToDegreesPolarVector, which adds a half turn.
        double vx = -Math.Cos(radians);
        double vz = -Math.Sin(radians);
        double along = (vx * dx) + (vz * dz);
        double total = Math.Abs(vx) + Math.Abs(vz);
        if (along <= 1e-9 || total <= 0)
        {
            return 0;
        }
        return along / total;
    }
}
