/*
 * Gives repeatable random numbers for map generation using only wrapping 64-bit multiply-and-add
 * steps. The world seed gives a map seed, and the map seed plus an x/z position gives a starting
 * seed. ThreadLocalNextInt then draws values from that seed by ref, so the same world seed and
 * position always give the same sequence.
 */
using System.Runtime.CompilerServices;

namespace Watersheds.WorldGen.GenMapsReplacement;

/// <summary>
/// Position-seeded RNG using an LCG formula.
/// Deterministic per-map-pixel, cross-platform consistent (pure arithmetic, no System.Random).
/// </summary>
internal static class PositionalLcgRng
{
    /// <summary>
    /// Deterministic map-level seed: 3 LCG steps on world seed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long DeriveMapGenSeed(long worldSeed)
    {
        var seed = worldSeed;
        // Each step computes seed * (seed * a + c) + k, and long overflow wraps in the default
        // unchecked context. The added 1, 2 and 3 make the three steps differ.
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + 1;
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + 2;
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + 3;
        return seed;
    }
    
    /// <summary>
    /// Derives a seed from map-gen position — same position always yields same seed,
    /// no state carry between pixels. Mixes x and z in twice to reduce collisions.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long ThreadLocalPositionSeed(long mapGenSeed, int xPos, int zPos)
    {
        var seed = mapGenSeed;
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + xPos;
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + zPos;
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + xPos; // pairing disambiguation
        seed = seed * (seed * 6364136223846793005L + 1442695040888963407L) + zPos;
        return seed;
    }
    
    /// <summary>
    /// LCG sample: returns a value in [0, max) and advances the seed by one LCG step.
    /// Cross-platform deterministic (pure int64 arithmetic).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ThreadLocalNextInt(ref long currentSeed, long mapGenSeed, int max)
    {
        // Drops the low 24 bits before taking the remainder. A negative seed gives a negative
        // remainder, for example -7 % 5 = -2, which becomes 3. max must be positive, and zero
        // throws.
        var result = (int)((currentSeed >> 24) % max);
        if (result < 0) result += max; // guard for negatives
        
        // Advance seed
        currentSeed = currentSeed * (currentSeed * 6364136223846793005L + 1442695040888963407L);
        currentSeed += mapGenSeed;
        
        return result;
    }
}
