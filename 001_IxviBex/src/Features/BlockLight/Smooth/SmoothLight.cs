/*
 * Shared light math for the mesh patches, reading the tesselator's extended arrays, which pad the
 * chunk by one cell on every side. Face averages a face's light with up to three neighbour taps
 * per corner, using precomputed index offsets and integer fixed point. TryPosition blends the
 * eight cells around any point trilinearly in floats. Both skip cells whose block has all sides
 * opaque, and both pack light as A, R, G, B from the high byte down.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Smooth;

/// <summary>
/// Corner-averaged light evaluated at an arbitrary point, in the engine's own integer fractions.
/// Faces, crosses and wide shapes all write this one class's values, so they blend across
/// their shared corners instead of stacking.
/// </summary>
internal static class SmoothLight
{
    private const int ExtSize = GlobalConstants.ChunkSize + 2;

    // 1/n in 16.16, for the corner average.
    private static ReadOnlySpan<int> Reciprocal => [0, 65536, 32768, 21846, 16384];

    // Ext-index offsets of the three neighbour taps for each (side, corner): 72 in all,
    // taken from the engine's centered face vertices.
    private static int[] BuildCornerTaps()
    {
        // Each row lists which three of the side's centered vertex entries supply one corner's
        // neighbour offsets.
        int[][] cornerOrder = [[0, 2, 4], [0, 3, 5], [1, 2, 6], [1, 3, 7]];
        // 6 sides × 4 corners × 3 taps.
        int[] taps = new int[72];
        int o = 0;
        for (int side = 0; side < 6; side++)
        {
            Vec3iAndFacingFlags[] v = CubeFaceVertices.blockFaceVerticesCentered[side];
            for (int corner = 0; corner < 4; corner++)
            {
                int[] c = cornerOrder[corner];
                for (int j = 0; j < 3; j++) taps[o++] = v[c[j]].extIndexOffset;
            }
        }
        return taps;
    }

    // Relative ext offsets in the engine's vertex order.
    private static readonly int[] _cornerTaps = BuildCornerTaps();

    /// <summary>
    /// One face quad. Each corner averages the face's own light with its non-opaque neighbour
    /// taps, per channel in 16.16 fixed point; a corner with no such tap keeps the face light.
    /// Returns the sum of the four packed corners.
    /// </summary>
    internal static long Face(int[] rgbs, Block[] blocks, int extIndex, int side, int faceLight, int[] corners)
    {
        int faceA = faceLight >> 24 & 0xFF;
        int faceR = faceLight >> 16 & 0xFF;
        int faceG = faceLight >> 8 & 0xFF;
        int faceB = faceLight & 0xFF;
        long sum = 0;
        // Twelve taps per side; src then advances by three per corner inside the loop, so corner 2
        // of side 1 reads entries 18 to 20.
        int src = side * 12;

        for (int c = 0; c < 4; c++)
        {
            int a = faceA, r = faceR, g = faceG, b = faceB;
            int n = 1;
            for (int end = src + 3; src < end; src++)
            {
                int tap = extIndex + _cornerTaps[src];
                // A null block counts as not opaque and is sampled.
                if (blocks[tap]?.AllSidesOpaque == true) continue;

                int light = rgbs[tap];
                a += light >> 24 & 0xFF;
                r += light >> 16 & 0xFF;
                g += light >> 8 & 0xFF;
                b += light & 0xFF;
                n++;
            }

            int corner = faceLight;
            // n runs from 1 to 4; with no usable tap, the packed face light is reused untouched.
            if (n > 1)
            {
                int inv = Reciprocal[n];
                // Multiplying by the 16.16 reciprocal replaces division: two samples summing to
                // 300 give 300 × 32768 >> 16 = 150. The 1/3 entry is rounded up to 21846 so three
                // equal 90s give 90; 21845 would give 89.
                corner = (a * inv >> 16) << 24 | (r * inv >> 16) << 16 | (g * inv >> 16) << 8 | (b * inv >> 16);
            }
            corners[c] = corner;
            // A plain sum of the four packed ints, kept in a long so that adding four of them
            // cannot overflow.
            sum += corner;
        }

        return sum;
    }

    /// <summary>
    /// Trilinear light at a point in the per-block 0..1 space vertices live in, over the eight
    /// cells around it. Opaque cells are left out and the rest renormalized; false when every
    /// tap is opaque.
    /// </summary>
    internal static bool TryPosition(int[] rgbs, Block[] blocks, int extIndex,
        float localX, float localY, float localZ, out int light)
    {
        // Cell centers sit at i+0.5.
        float bx = localX - 0.5f, by = localY - 0.5f, bz = localZ - 0.5f;
        // For example, localX 0.25 gives bx −0.25, x0 −1 and fx 0.75, so the cell at x−1 weighs
        // 0.25 and the block's own cell 0.75; at exactly 0.5, only the own cell has weight.
        int x0 = (int)MathF.Floor(bx), y0 = (int)MathF.Floor(by), z0 = (int)MathF.Floor(bz);
        float fx = bx - x0, fy = by - y0, fz = bz - z0;
        float cx = 1f - fx, cy = 1f - fy, cz = 1f - fz;

        // extIndex is decoded as (y × ExtSize + z) × ExtSize + x. Clamping the base to
        // 0..ChunkSize keeps base + 1 inside the padded array, even for vertices far outside the
        // block.
        int baseX = Math.Clamp(extIndex % ExtSize + x0, 0, GlobalConstants.ChunkSize);
        int baseZ = Math.Clamp(extIndex / ExtSize % ExtSize + z0, 0, GlobalConstants.ChunkSize);
        int baseY = Math.Clamp(extIndex / (ExtSize * ExtSize) + y0, 0, GlobalConstants.ChunkSize);

        float sumA = 0f, sumR = 0f, sumG = 0f, sumB = 0f, weight = 0f;
        for (int i = 0; i < 8; i++)
        {
            int dx = i & 1, dy = (i >> 1) & 1, dz = (i >> 2) & 1;
            float wt = (dx == 0 ? cx : fx) * (dy == 0 ? cy : fy) * (dz == 0 ? cz : fz);
            if (wt <= 0f) continue;

            // Uses the same layout as extIndex, so tap indexes rgbs and blocks directly.
            int tap = ((baseY + dy) * ExtSize + baseZ + dz) * ExtSize + baseX + dx;
            if (blocks[tap]?.AllSidesOpaque == true) continue;

            int light4 = rgbs[tap];
            sumA += (light4 >> 24 & 0xFF) * wt;
            sumR += (light4 >> 16 & 0xFF) * wt;
            sumG += (light4 >> 8 & 0xFF) * wt;
            sumB += (light4 & 0xFF) * wt;
            weight += wt;
        }

        // When every weighted cell is opaque, callers keep the engine's light.
        if (weight <= 0f) { light = 0; return false; }

        float invWeight = 1f / weight;
        // Adding 0.5 before truncation rounds each channel to the nearest value, so 127.6 becomes
        // 128.
        light =
            (int)(sumA * invWeight + 0.5f) << 24 |
            (int)(sumR * invWeight + 0.5f) << 16 |
            (int)(sumG * invWeight + 0.5f) << 8 |
            (int)(sumB * invWeight + 0.5f);
        return true;
    }
}
