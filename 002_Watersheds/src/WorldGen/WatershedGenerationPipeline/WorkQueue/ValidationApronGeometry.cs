/*
 * Precomputes the validation apron offsets, with a bit index for each. It yields a chunk's apron
 * as extended dependencies, filtered by the chunk's reachable-apron mask when storage has one
 * cached.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// The main-stream validation halo: the Manhattan diamond of the validation dependency radius, omitting the
/// center and the four cardinal distance-1 neighbours. Chebyshev corners outside the diamond are omitted.
/// </summary>
public static class ValidationApronGeometry
{
    /// <summary>
    /// Scans the full square and keeps the diamond minus the center and the cardinal neighbours.
    /// Radius 2 gives 8 offsets, ordered by dx then dz, and each offset's position is its mask bit
    /// index.
    /// </summary>
    private static (short X, short Z)[] BuildOffsets()
    {
        int radius = WorkUnitDefinitions.ValidationDependencyRadius;
        var offsets = new List<(short, short)>();

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                if (dx == 0 && dz == 0)
                {
                    continue;
                }

                bool cardinal = dx == 0 || dz == 0;

                if (cardinal && Math.Abs(dx) + Math.Abs(dz) == 1)
                {
                    continue;
                }

                if (Math.Abs(dx) + Math.Abs(dz) > radius)
                {
                    continue;
                }

                offsets.Add(((short)dx, (short)dz));
            }
        }

        return offsets.ToArray();
    }

    public static readonly (short X, short Z)[] Offsets = BuildOffsets();
    /// <summary>
    /// One bit per offset, rounded up to whole bytes: 8 offsets need 1 byte, 9 need 2.
    /// </summary>
    public static readonly int MaskByteCount = (Offsets.Length + 7) / 8;

    /// <summary>
    /// Bits are least significant first within each byte, so index 10 reads byte 1, bit 2.
    /// </summary>
    public static bool GetBit(byte[] mask, int index) =>
        (mask[index >> 3] & (1 << (index & 7))) != 0;

    public static void SetBit(byte[] mask, int index)
    {
        mask[index >> 3] |= (byte)(1 << (index & 7));
    }

    /// <summary>
    /// The ancestors validation can observe: its statically pruned apron, intersected with the cached reachable
    /// mask for the chunk. Falls back to the static apron when no reachable mask is available.
    /// </summary>
    public static IEnumerable<ExtendedDependency> PrunedApronDependencies(
        int chunkX,
        int chunkZ,
        ChunkScale scale,
        int requiredWorkUnit)
    {
        // If any link in this chain is null, the mask is null and every static apron offset is
        // yielded.
        byte[]? apronMask = WatershedsMod.Instance
            ?.watershedGeneration
            ?.chunkStorage
            ?.GetCachedReachableApron((chunkX, chunkZ), scale);

        for (int i = 0; i < Offsets.Length; i++)
        {
            // Bit i of the cached mask must describe Offsets[i]; a cleared bit drops that
            // neighbour.
            if (apronMask != null && !GetBit(apronMask, i))
            {
                continue;
            }

            yield return new ExtendedDependency(
                chunkX + Offsets[i].X,
                chunkZ + Offsets[i].Z,
                requiredWorkUnit);
        }
    }
}
