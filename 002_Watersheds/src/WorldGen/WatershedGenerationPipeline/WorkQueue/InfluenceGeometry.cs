/*
 * Precomputes the offsets of the diamond a cone's bottleneck can influence, using the configured
 * stream terrain influence radius.
 */
using System;
using System.Collections.Generic;
using Watersheds.Config;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// A cone can change only cells within a bounded diamond around its bottleneck. Work elsewhere is therefore
/// independent of that cone and may execute in any order.
/// </summary>
/// <remarks>
/// Conversely, every cell named here must be frozen/final before that cone changes it. This single
/// influence bound supplies both independence and dependency edges.
/// </remarks>
public static class InfluenceGeometry
{
    /// <summary>
    /// Reads the radius once, when DiamondOffsets is initialized, so later changes to the config
    /// value don't rebuild the table. Offsets run by ascending dx, then ascending dz; radius 2
    /// gives 12 entries.
    /// </summary>
    private static (sbyte, sbyte)[] BuildDiamondOffsets()
    {
        int radius = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS;
        var offsets = new List<(sbyte, sbyte)>();

        for (int dx = -radius; dx <= radius; dx++)
        {
            int maxDz = radius - Math.Abs(dx);

            for (int dz = -maxDz; dz <= maxDz; dz++)
            {
                if (dx == 0 && dz == 0)
                {
                    continue;
                }

                offsets.Add(((sbyte)dx, (sbyte)dz));
            }
        }

        return offsets.ToArray();
    }

    /// <summary>
    /// Ordered Manhattan-diamond offsets around a cone bottleneck, excluding the bottleneck itself.
    /// </summary>
    public static readonly (sbyte X, sbyte Z)[] DiamondOffsets = BuildDiamondOffsets();
}
