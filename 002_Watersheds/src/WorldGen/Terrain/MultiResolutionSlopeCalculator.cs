/*
 * Terrain slope at a chosen resolution. The world is cut into square cells of the given size; a
 * cell's slope is fitted from its corner, edge-middle and centre heights (nine samples), the same
 * way a chunk's slope is fitted from its samples. The interpolated slope blends the four cells
 * around a position (a tent filter over cell centres, or over cell corners when not anchored at
 * centres), so slope changes smoothly from cell to cell. Cells can be cached between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;

namespace Watersheds.WorldGen.Terrain;

public sealed record MultiResolutionSlopeResult(Slope Slope, int HeightRange, int SampleCount);

public static class MultiResolutionSlopeCalculator
{
    /// <summary>The slope of the cell of the given size that holds (x, z).</summary>
    public static MultiResolutionSlopeResult CalculateSlope(int x, int z, TerrainChunkSize size, GenTerraSampler sampler, int worldSeed)
    {
        int cellSize = (int)size;
        return CalculateCellSlope(FloorDiv(x, cellSize), FloorDiv(z, cellSize), cellSize, sampler);
    }

    /// <summary>
    /// The slope at (x, z) blended from the four nearest cells, weighted by closeness to each
    /// cell's centre (anchorAtCenter) or corner.
    /// </summary>
    public static MultiResolutionSlopeResult CalculateInterpolatedSlope(int x, int z, TerrainChunkSize size, GenTerraSampler sampler, int worldSeed,
        ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>? cache = null, bool anchorAtCenter = false)
    {
        int cellSize = (int)size;
        double offset = anchorAtCenter ? cellSize / 2.0 : 0.0;
        double fx = (x - offset) / cellSize, fz = (z - offset) / cellSize;
        int cellX = (int)Math.Floor(fx), cellZ = (int)Math.Floor(fz);
        double tx = fx - cellX, tz = fz - cellZ;

        MultiResolutionSlopeResult Cell(int cx, int cz) => cache == null
            ? CalculateCellSlope(cx, cz, cellSize, sampler)
            : cache.GetOrAdd((cx, cz, size), key => CalculateCellSlope(key.Item1, key.Item2, cellSize, sampler));

        var corners = new[] { Cell(cellX, cellZ), Cell(cellX + 1, cellZ), Cell(cellX, cellZ + 1), Cell(cellX + 1, cellZ + 1) };
        double[] weights = { (1 - tx) * (1 - tz), tx * (1 - tz), (1 - tx) * tz, tx * tz };

        double vx = 0, vz = 0, height = 0;
        for (int i = 0; i < 4; i++)
        {
            // SlopeToCardinalVector gives back the cardinal vector the cell's slope was made from.
            Vec2d v = Mapping.SlopeToCardinalVector(corners[i].Slope);
            vx += v.X * weights[i];
            vz += v.Y * weights[i];
            height += corners[i].Slope.Height * weights[i];
        }

        PolarVector polar = Mapping.CardinalVectorToDegreesPolarVector(new Vec2d(vx, vz));
        return new MultiResolutionSlopeResult(
            new Slope(polar.Length, polar.Angle, (int)Math.Round(height)),
            corners.Max(c => c.HeightRange),
            corners.Sum(c => c.SampleCount));
    }

    private static MultiResolutionSlopeResult CalculateCellSlope(int cellX, int cellZ, int cellSize, GenTerraSampler sampler)
    {
        int startX = cellX * cellSize, startZ = cellZ * cellSize;
        int half = cellSize / 2;
        var positions = new List<(int worldX, int worldZ)>(9);
        for (int dz = 0; dz <= cellSize; dz += Math.Max(1, half))
            for (int dx = 0; dx <= cellSize; dx += Math.Max(1, half))
                positions.Add((startX + dx, startZ + dz));

        Dictionary<(int worldX, int worldZ), int> sampled = sampler.SampleTerrainHeightsBatch(positions);
        var heights = sampled.ToDictionary(entry => new MapCoordinate(entry.Key.worldX, entry.Key.worldZ), entry => entry.Value);

        int median = SmallSlopeSampleStage.MedianHeight(heights.Values);
        var centre = new Vec3i(startX + half, median, startZ + half);
        Vec2d cardinal = SmallSlopeSampleStage.HeightSamplesToCardinalSlopeVector(heights, centre);
        PolarVector polar = Mapping.CardinalVectorToDegreesPolarVector(cardinal);
        int range = SmallSlopeSampleStage.SeaFloorClampedHeightRange(heights.Values.Min(), heights.Values.Max());
        return new MultiResolutionSlopeResult(new Slope(polar.Length, polar.Angle, median), range, heights.Count);
    }

    private static int FloorDiv(int value, int divisor) => (int)Math.Floor((double)value / divisor);
}
