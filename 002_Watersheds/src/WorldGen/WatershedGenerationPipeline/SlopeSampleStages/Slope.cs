/*
 * Defines the per-chunk slope record that protobuf-net serialises, plus a raw result struct that
 * bundles a slope with the sample statistics it came from.
 */
using ProtoBuf;
using System;
using System.Linq;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

/// <summary>
/// Represents slope data for a world map chunk.
/// </summary>
/// <param name="magnitude">The steepness of the terrain at the chunk center.</param>
/// <param name="inflowAnglePressure">The direction from which water would flow into this chunk.</param>
[ProtoContract]
public record Slope
{
    /// <summary>
    /// Both constructors set Version to 11, so every instance built in code carries that value.
    /// </summary>
    public Slope() { this.Version = 11; }
    public Slope(double magnitude, double inflowAnglePressure, int height)
    {
        Version = 11;
        Magnitude = magnitude;
        // The inflowAnglePressure argument ends up in DegreesAngle. FitChunkSlope passes the angle
        // of a polar vector converted to degrees here.
        DegreesAngle = inflowAnglePressure;
        Height = height;
    }

    /// <summary>
    /// Version has a public setter, while Magnitude, DegreesAngle and Height can only be set at
    /// initialisation.
    /// </summary>
    [ProtoMember(1)]
    public int Version { get; set; }

    /// <summary>
    /// The steepness of the terrain at the chunk center.
    /// </summary>
    [ProtoMember(2)]
    public double Magnitude { get; init; }

    /// <summary>
    /// The direction from which water would flow into this chunk.
    /// </summary>
    [ProtoMember(3)]
    public double DegreesAngle { get; init; }

    /// <summary>
    /// When SampledTerrainSummary.FitChunkSlope builds the slope, this holds the median sampled
    /// height, not the height at the chunk centre.
    /// </summary>
    [ProtoMember(4)]
    public int Height { get; init; }
}


/// <summary>
/// Raw result of slope sampling before processing into a chunk result.
/// </summary>
/// <param name="ChunkSlope">The slope coordinates.</param>
/// <param name="HeightRange">The height range.</param>
/// <param name="RoughnessRMSE">The roughness value as RMSE around the best-fit plane.</param>
/// <param name="IsTerrainRough">Whether the terrain was too rough.</param>
/// <param name="LowestSampledPoint">The lowest sampled coordinate.</param>
/// <param name="SampleHeights">Sampled terrain heights in world coordinates.</param>
/// <param name="SampleWorldCoordinates">Sampled world coordinates, ordered to match <see cref="SampleHeights"/>.</param>
public readonly record struct RawSlopeGenerationResult(
    Slope ChunkSlope,
    int HeightRange,
    float RoughnessRMSE,
    bool IsTerrainRough,
    Coordinates.MapCoordinate LowestSampledPoint,
    int[] SampleHeights,
    Coordinates.MapCoordinate[] SampleWorldCoordinates);
