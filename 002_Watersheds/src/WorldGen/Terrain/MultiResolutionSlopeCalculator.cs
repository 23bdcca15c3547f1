/*
 * Terrain slope at a chosen resolution for the erosion filter. The world is cut into square cells
 * of the chosen size; a cell's slope is the best-fit plane through a 3 x 3 grid of terrain heights
 * sampled across it (heading downhill, magnitude in blocks of drop per block), with the median
 * sample as its height. CalculateInterpolatedSlope blends the four cells around a point with a
 * tent (bilinear) filter, so slope and height vary smoothly between cell centres.
 */
using System.Collections.Concurrent;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen.Terrain;

public sealed class MultiResolutionSlopeResult
{
    public Slope Slope { get; init; }
    public int HeightRange { get; init; }
    public int SampleCount { get; init; }
}

public static class MultiResolutionSlopeCalculator
{
    private const int GridPerAxis = 3;

    /// <summary>The slope of the cell of the given size that holds (worldX, worldZ).</summary>
    public static MultiResolutionSlopeResult CalculateSlope(int worldX, int worldZ, TerrainChunkSize size, GenTerraSampler sampler, int seed)
    {
        int side = (int)size;
        return CellSlope(FloorDiv(worldX, side), FloorDiv(worldZ, side), size, sampler, seed, null);
    }

    /// <summary>
    /// The slope at a point, blended from the four nearest cells. With anchorAtCenter the cell
    /// centres sit on multiples of the cell size, otherwise half a cell further on.
    /// </summary>
    public static MultiResolutionSlopeResult CalculateInterpolatedSlope(
        int worldX, int worldZ, TerrainChunkSize size, GenTerraSampler sampler, int seed,
        ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>? cache,
        bool anchorAtCenter = false)
    {
        int side = (int)size;
        double offset = anchorAtCenter ? 0 : side / 2.0;
        double gx = (worldX - offset) / side, gz = (worldZ - offset) / side;
        int cellX = (int)Math.Floor(gx), cellZ = (int)Math.Floor(gz);
        double fx = gx - cellX, fz = gz - cellZ;

        double vx = 0, vz = 0, height = 0;
        int range = 0, samples = 0;
        for (int dz = 0; dz <= 1; dz++)
        {
            for (int dx = 0; dx <= 1; dx++)
            {
                double weight = (dx == 0 ? 1 - fx : fx) * (dz == 0 ? 1 - fz : fz);
                MultiResolutionSlopeResult cell = CellSlope(cellX + dx, cellZ + dz, size, sampler, seed, cache);
                Vec2d downhill = Mapping.SlopeToCardinalVector(cell.Slope);
                vx += downhill.X * weight;
                vz += downhill.Y * weight;
                height += cell.Slope.Height * weight;
                range = Math.Max(range, cell.HeightRange);
                samples += cell.SampleCount;
            }
        }

        return new MultiResolutionSlopeResult
        {
            Slope = ToSlope(vx, vz, (int)Math.Round(height)),
            HeightRange = range,
            SampleCount = samples,
        };
    }

    private static MultiResolutionSlopeResult CellSlope(int cellX, int cellZ, TerrainChunkSize size, GenTerraSampler sampler, int seed,
        ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>? cache)
    {
        if (cache != null && cache.TryGetValue((cellX, cellZ, size), out MultiResolutionSlopeResult cached)) return cached;
        int side = (int)size;
        var sharedKey = (cellX * side, cellZ * side, size, false);
        if (sampler.SlopeCellCache.TryGetValue(sharedKey, out MultiResolutionSlopeResult shared))
        {
            cache?.TryAdd((cellX, cellZ, size), shared);
            return shared;
        }

        // A 3 x 3 grid across the cell; the seed shifts the grid by up to a quarter step so
        // neighbouring worlds do not sample the same columns.
        int step = Math.Max(1, side / GridPerAxis);
        int jitter = (int)((uint)HashCode.Combine(seed, cellX, cellZ) % (uint)Math.Max(1, step / 4 + 1));
        var coordinates = new List<(int, int)>(GridPerAxis * GridPerAxis);
        for (int iz = 0; iz < GridPerAxis; iz++)
        {
            for (int ix = 0; ix < GridPerAxis; ix++)
            {
                coordinates.Add(((cellX * side) + Math.Min(side - 1, (ix * step) + jitter), (cellZ * side) + Math.Min(side - 1, (iz * step) + jitter)));
            }
        }
        Dictionary<(int worldX, int worldZ), int> heights = sampler.SampleTerrainHeightsBatch(coordinates);

        var mapCoordinates = new MapCoordinate[heights.Count];
        var values = new int[heights.Count];
        int i = 0;
        foreach (var ((x, z), h) in heights)
        {
            mapCoordinates[i] = new MapCoordinate(x, z);
            values[i++] = h;
        }

        var (_, b, c) = TerrainRoughnessCalculator.FitPlane(mapCoordinates, values, values.Length);
        int[] sorted = (int[])values.Clone();
        Array.Sort(sorted);
        var result = new MultiResolutionSlopeResult
        {
            // Downhill is against the gradient.
            Slope = ToSlope(-b, -c, sorted.Length == 0 ? 0 : sorted[sorted.Length / 2]),
            HeightRange = sorted.Length == 0 ? 0 : sorted[^1] - sorted[0],
            SampleCount = sorted.Length,
        };

        sampler.SlopeCellCache.Set(sharedKey, result);
        cache?.TryAdd((cellX, cellZ, size), result);
        return result;
    }

    private static Slope ToSlope(double downhillX, double downhillZ, int height)
    {
        PolarVector polar = Mapping.CardinalVectorToDegreesPolarVector(new Vec2d(downhillX, downhillZ));
        return new Slope(polar.Length, polar.Angle, height);
    }

    private static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);
}
