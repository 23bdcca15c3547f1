/*
 * How rough sampled terrain is: the root mean square distance of the sampled heights from the
 * plane that fits them best (least squares, height = a + b·x + c·z). A tilted but even slope is
 * therefore smooth; only the bumps around the plane count. Terrain rougher than a threshold is too
 * rough for streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.Terrain;

public static class TerrainRoughnessCalculator
{
    public static float CalculateRoughnessRMSE(Dictionary<MapCoordinate, int> heights)
        => CalculateRoughnessRMSE(heights.Keys.ToArray(), heights.Values.ToArray());

    /// <summary>RMSE of the heights around their best-fit plane; 0 for fewer than three samples.</summary>
    public static float CalculateRoughnessRMSE(MapCoordinate[] coordinates, int[] heights)
    {
        int n = Math.Min(coordinates.Length, heights.Length);
        if (n < 3) return 0f;

        // Centred coordinates keep the normal equations well conditioned.
        double meanX = 0, meanZ = 0, meanH = 0;
        for (int i = 0; i < n; i++) { meanX += coordinates[i].X; meanZ += coordinates[i].Z; meanH += heights[i]; }
        meanX /= n; meanZ /= n; meanH /= n;

        double sxx = 0, szz = 0, sxz = 0, sxh = 0, szh = 0;
        for (int i = 0; i < n; i++)
        {
            double x = coordinates[i].X - meanX, z = coordinates[i].Z - meanZ, h = heights[i] - meanH;
            sxx += x * x; szz += z * z; sxz += x * z; sxh += x * h; szh += z * h;
        }

        double det = sxx * szz - sxz * sxz;
        double b = 0, c = 0;
        if (Math.Abs(det) > 1e-9)
        {
            b = (sxh * szz - szh * sxz) / det;
            c = (szh * sxx - sxh * sxz) / det;
        }
        else if (sxx > 1e-9) b = sxh / sxx;
        else if (szz > 1e-9) c = szh / szz;

        double sumSquares = 0;
        for (int i = 0; i < n; i++)
        {
            double predicted = meanH + b * (coordinates[i].X - meanX) + c * (coordinates[i].Z - meanZ);
            double residual = heights[i] - predicted;
            sumSquares += residual * residual;
        }
        return (float)Math.Sqrt(sumSquares / n);
    }

    public static bool IsTerrainTooRough(float roughnessRMSE, float threshold) => roughnessRMSE > threshold;
}
