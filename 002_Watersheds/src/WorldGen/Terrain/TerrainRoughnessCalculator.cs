/*
 * Terrain roughness as the root mean square error of sampled heights around their least-squares
 * best-fit plane: a clean slope of any steepness scores 0, bumps and pits score high.
 */
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.Terrain;

public static class TerrainRoughnessCalculator
{
    public static float CalculateRoughnessRMSE(Dictionary<MapCoordinate, int> heights)
    {
        var coordinates = new MapCoordinate[heights.Count];
        var values = new int[heights.Count];
        int i = 0;
        foreach (var (coordinate, height) in heights)
        {
            coordinates[i] = coordinate;
            values[i++] = height;
        }
        return CalculateRoughnessRMSE(coordinates, values);
    }

    public static float CalculateRoughnessRMSE(MapCoordinate[] coordinates, int[] heights)
    {
        int n = Math.Min(coordinates.Length, heights.Length);
        if (n < 3) return 0f;

        var (a, b, c) = FitPlane(coordinates, heights, n);
        double sumSquares = 0;
        for (int i = 0; i < n; i++)
        {
            double residual = heights[i] - (a + (b * coordinates[i].X) + (c * coordinates[i].Z));
            sumSquares += residual * residual;
        }
        return (float)Math.Sqrt(sumSquares / n);
    }

    /// <summary>True when the roughness exceeds the threshold.</summary>
    public static bool IsTerrainTooRough(float roughnessRMSE, float threshold) => roughnessRMSE > threshold;

    /// <summary>
    /// Least-squares plane h = a + b x + c z, solved on coordinates centred at their mean for
    /// numerical stability; degenerate layouts (all on a line) fall back to the flat mean.
    /// </summary>
    internal static (double a, double b, double c) FitPlane(MapCoordinate[] coordinates, int[] heights, int n)
    {
        double meanX = 0, meanZ = 0, meanH = 0;
        for (int i = 0; i < n; i++)
        {
            meanX += coordinates[i].X; meanZ += coordinates[i].Z; meanH += heights[i];
        }
        meanX /= n; meanZ /= n; meanH /= n;

        double sxx = 0, szz = 0, sxz = 0, sxh = 0, szh = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = coordinates[i].X - meanX, dz = coordinates[i].Z - meanZ, dh = heights[i] - meanH;
            sxx += dx * dx; szz += dz * dz; sxz += dx * dz; sxh += dx * dh; szh += dz * dh;
        }

        double det = (sxx * szz) - (sxz * sxz);
        if (Math.Abs(det) < 1e-9) return (meanH, 0, 0);
        double b = ((sxh * szz) - (szh * sxz)) / det;
        double c = ((szh * sxx) - (sxh * sxz)) / det;
        return (meanH - (b * meanX) - (c * meanZ), b, c);
    }
}
