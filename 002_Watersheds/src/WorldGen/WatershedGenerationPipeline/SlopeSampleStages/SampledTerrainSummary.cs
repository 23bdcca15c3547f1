/*
 * Condenses a dictionary of sampled terrain heights into one summary. A single pass copies each
 * height and its map coordinate into parallel arrays and tracks the lowest and highest height. The
 * median, the clamped range and the plane-fit roughness are then left to helper calculations.
 * Measure is the only way to build an instance. FitChunkSlope later rebuilds the arrays into a
 * coordinate-to-height map, and ToRawSlopeResult passes them on unchanged.
 */
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

/// <summary>
/// Aggregate statistics over a chunk of terrain samples.
/// Roughness is the RMSE around the best-fit plane.
/// </summary>
public sealed class SampledTerrainSummary
{
    public MapCoordinate LowestPoint { get; }
    public int MedianHeight { get; }
    public int HeightRange { get; }
    public float RoughnessRMSE { get; }
    public int[] SampleHeights { get; }
    public MapCoordinate[] SampleWorldCoordinates { get; }

    private SampledTerrainSummary(
        MapCoordinate lowestPoint, int medianHeight, int heightRange,
        float roughnessRMSE, int[] sampleHeights, MapCoordinate[] sampleWorldCoordinates)
    {
        LowestPoint = lowestPoint;
        MedianHeight = medianHeight;
        HeightRange = heightRange;
        RoughnessRMSE = roughnessRMSE;
        SampleHeights = sampleHeights;
        SampleWorldCoordinates = sampleWorldCoordinates;
    }

    public static SampledTerrainSummary Measure(Dictionary<SamplePosition, int> sampledHeights)
    {
        // These sentinels let the first sample replace both extremes. With an empty dictionary the
        // loop never runs, and lowestPoint stays at (0, 0).
        var lowest = int.MaxValue;
        var highest = int.MinValue;
        var lowestPoint = new MapCoordinate(0, 0);

        var heights = new int[sampledHeights.Count];
        var coordinates = new MapCoordinate[sampledHeights.Count];
        var index = 0;

        // Each height and its coordinate share an index, so SampleHeights[i] belongs to
        // SampleWorldCoordinates[i]; FitChunkSlope relies on that pairing.
        foreach (var (sampleKey, height) in sampledHeights)
        {
            var coord = new MapCoordinate(sampleKey.WorldX, sampleKey.WorldZ);
            heights[index] = height;
            coordinates[index] = coord;
            index++;

            // The strict less-than keeps the first sample among ties. For heights 70, 65, 65 the
            // lowest point is the first 65 in enumeration order.
            if (height < lowest) { lowest = height; lowestPoint = coord; }
            if (height > highest) { highest = height; }
        }

        return new SampledTerrainSummary(
            lowestPoint,
            SmallSlopeSampleStage.MedianHeight(sampledHeights.Values),
            SmallSlopeSampleStage.SeaFloorClampedHeightRange(lowest, highest),
            TerrainRoughnessCalculator.CalculateRoughnessRMSE(coordinates, heights),
            heights,
            coordinates);
    }

    public bool IsTooRough(float roughnessThreshold) =>
        TerrainRoughnessCalculator.IsTerrainTooRough(RoughnessRMSE, roughnessThreshold);

    public Slope FitChunkSlope(WorldMapCoordinate chunkCenterWorld)
    {
        var heightsByCoordinate = new Dictionary<MapCoordinate, int>(SampleHeights.Length);
        // When two samples share a map coordinate, the later one overwrites the earlier here.
        for (var i = 0; i < SampleHeights.Length; i++)
            heightsByCoordinate[SampleWorldCoordinates[i]] = SampleHeights[i];

        // X and Z come from the chunk centre rather than the samples, and the median height is
        // both the centre's Y and the stored slope height.
        var center = new Vec3i(chunkCenterWorld.X, MedianHeight, chunkCenterWorld.Z);
        var cardinalSlope = SmallSlopeSampleStage.HeightSamplesToCardinalSlopeVector(heightsByCoordinate, center);
        var polar = Mapping.CardinalVectorToDegreesPolarVector(cardinalSlope);
        return new Slope(polar.Length, polar.Angle, MedianHeight);
    }

    public RawSlopeGenerationResult ToRawSlopeResult(Slope chunkSlope, bool isRough) =>
        new(chunkSlope, HeightRange, RoughnessRMSE, isRough, LowestPoint, SampleHeights, SampleWorldCoordinates);
}
