/*
 * Picks landforms the way the map generator does, but from a random state the caller owns, so the
 * result depends only on the position and seed and not on which thread asks or in what order. A
 * parent landform is drawn by weight among those whose climate range holds the cell's temperature
 * and rain and whose height window holds the sampled height; a mutation then replaces the parent by
 * its own chance when its climate range fits.
 */
using Vintagestory.ServerMods.NoObf;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches;

public static class LandformWeightedSelection
{
    /// <summary>Index of the chosen parent landform, or fallbackId when none fits.</summary>
    public static int PickVariantIndex(LandformsWorldProperty landforms, int temp, int rain, in LandformHeightWindowFilter heightWindow,
        ref long rngState, long mapGenSeed, int fallbackId)
    {
        LandformVariant[] variants = landforms.Variants;

        float totalWeight = 0;
        for (int i = 0; i < variants.Length; i++)
        {
            if (Fits(variants[i], temp, rain) && heightWindow.Allows(variants[i].Index)) totalWeight += variants[i].Weight;
        }
        if (totalWeight <= 0) return fallbackId;

        // Draws in thousandths of the total weight, so weights need no common denominator.
        const int Resolution = 1000;
        float roll = PositionalLcgRng.ThreadLocalNextInt(ref rngState, mapGenSeed, Resolution) / (float)Resolution * totalWeight;
        for (int i = 0; i < variants.Length; i++)
        {
            if (!Fits(variants[i], temp, rain) || !heightWindow.Allows(variants[i].Index)) continue;
            roll -= variants[i].Weight;
            if (roll < 0) return variants[i].Index;
        }
        return fallbackId;
    }

    /// <summary>A fitting mutation of the parent by its chance at this position, else the parent itself.</summary>
    public static int PickMutationOrParentIndex(LandformsWorldProperty landforms, int parentIndex, int x, int z, int temp, int rain, long mapGenSeed)
    {
        LandformVariant parent = landforms.LandFormsByIndex[parentIndex];
        long rngState = PositionalLcgRng.ThreadLocalPositionSeed(mapGenSeed, x, z);
        foreach (LandformVariant mutation in parent.Mutations)
        {
            if (!Fits(mutation, temp, rain)) continue;
            const int Resolution = 10000;
            float roll = PositionalLcgRng.ThreadLocalNextInt(ref rngState, mapGenSeed, Resolution) / (float)Resolution;
            if (roll < mutation.Chance) return mutation.Index;
        }
        return parentIndex;
    }

    private static bool Fits(LandformVariant variant, int temp, int rain)
        => temp >= variant.MinTemp && temp <= variant.MaxTemp && rain >= variant.MinRain && rain <= variant.MaxRain;
}
