/*
 * Lists the chunks of a Manhattan diamond around a chunk as extended dependencies that all require
 * the same work unit.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public static class DependencyGeometry
{
    /// <summary>
    /// Lazily enumerates the Manhattan diamond of radius `radius` around (chunkX, chunkZ), omitting the
    /// center and the four orthogonal neighbors — those are already satisfied as block prerequisites when
    /// an extended dependency applies.
    /// </summary>
    public static IEnumerable<ExtendedDependency> DiamondExcludingSelfAndCardinals(
        int chunkX,
        int chunkZ,
        int radius,
        int requiredWorkUnit
    )
    {
        // Each dx row keeps |dx|+|dz| ≤ radius. Radius 2 gives 13 cells; dropping the center and
        // four cardinals leaves 8, while radius 0 or 1 yields none. Each enumeration reruns the
        // loops.
        for (int dx = -radius; dx <= radius; dx++)
        {
            int maxDz = radius - Math.Abs(dx);

            for (int dz = -maxDz; dz <= maxDz; dz++)
            {
                if (Math.Abs(dx) + Math.Abs(dz) <= 1)
                {
                    continue;
                }

                yield return new ExtendedDependency(chunkX + dx, chunkZ + dz, requiredWorkUnit);
            }
        }
    }
}
