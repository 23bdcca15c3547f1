/*
 * Contains two Harmony prefixes that change the material chosen for surface layers. The
 * LoadBlockLayers prefix turns land columns whose coastal lowland value reaches the configured
 * sand threshold into ocean-style columns; it reads a per-thread value set just before PutLayers
 * and is skipped for TerraPrety rivers generation. The GetSuitable prefix replaces the lakebed
 * block choice. Entries are tried in order, each with a fresh random roll, and the first suitable
 * one wins. Muddy gravel entries are capped at half relative height, and their temperature cut-off
 * becomes more random higher up.
 */
using HarmonyLib;
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;

namespace Watersheds.Patches;

[HarmonyPatch(typeof(GenBlockLayers), "LoadBlockLayers")]
public class GenBlockLayersLoadBlockLayersPatch
{
    /// <summary>
    /// Used by <see cref="GenBlockLayersOnChunkColumnGenerationReplacementPatch"/>,
    /// which sets this thread's local value before calling <c>PutLayers</c>.
    /// </summary>
    [ThreadStatic]
    public static float CurrentCoastalLowlandValue;

    /// <summary>
    /// Only rewrites isOcean from false to true. The method returns void, so the original always
    /// runs afterwards with the possibly changed flag.
    /// </summary>
    public static void Prefix(ref bool isOcean)
    {
        if (WatershedsConfigAccess.InstanceOrNull == null)
        {
            return;
        }

        if (WatershedsMod.IsTerraPretyRiversGen)
        {
            return;
        }

        if (!isOcean && WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED)
        {
            // The stored value is on a 0..255 scale. For example, 204 becomes 0.8, which is then
            // compared with the sand threshold.
            float currentBeachValue = CurrentCoastalLowlandValue / 255f;
            if (currentBeachValue >= WatershedsConfigAccess.COASTAL_EROSION_SLOPE_SAND_THRESHOLD)
            {
                isOcean = true;
            }
        }
    }
}

[HarmonyPatch(typeof(LakeBedLayerProperties), "GetSuitable")]
public class LakeBedLayerPropertiesGetSuitablePatch
{
    /// <summary>
    /// Muddy gravel is never suitable above this relative height, even if the entry allows more.
    /// </summary>
    private const float MuddyGravelMaxYRel = 0.5f;
    private const int TransitionSizeAtMaxY = 20;
    private const double TransitionCurvePower = 7.0;
    private const string MuddyGravelPath = "muddygravel";

    /// <summary>
    /// Returning false makes __result the block chosen here, or 0 when no entry fits. A missing or
    /// empty entry list falls back to the original method.
    /// </summary>
    public static bool Prefix(
        LakeBedLayerProperties __instance,
        float temp,
        float rainRel,
        float yRel,
        LCGRandom rand,
        int rockBlockId,
        ref int __result)
    {
        LakeBedBlockCodeByMin[] blocks = __instance?.BlockCodeByMin;
        if (blocks == null || blocks.Length == 0)
        {
            return true;
        }

        for (int i = 0; i < blocks.Length; i++)
        {
            LakeBedBlockCodeByMin entry = blocks[i];
            // A roll is drawn for every entry tried, so the number of random draws depends on how
            // soon an entry matches.
            float roll = rand.NextFloat();
            bool isSuitable = IsMuddyGravel(entry)
                ? IsElevationFadedMuddyGravelSuitable(entry, temp, rainRel, yRel, roll)
                : entry.Suitable(temp, rainRel, yRel, roll);

            if (isSuitable)
            {
                __result = entry.GetBlockForMotherRock(rockBlockId);
                return false;
            }
        }

        __result = 0;
        return false;
    }

    /// <summary>
    /// Matches any block path containing the muddy gravel text; a null code or path counts as not
    /// muddy gravel.
    /// </summary>
    private static bool IsMuddyGravel(LakeBedBlockCodeByMin entry)
    {
        return entry.BlockCode?.Path?.Contains(MuddyGravelPath) ?? false;
    }

    private static bool IsElevationFadedMuddyGravelSuitable(
        LakeBedBlockCodeByMin entry,
        float temp,
        float rainRel,
        float yRel,
        float roll)
    {
        float fadedMaxY = Math.Min(entry.MaxY, MuddyGravelMaxYRel);
        if (rainRel < entry.MinRain || rainRel > entry.MaxRain || yRel < entry.MinY || yRel > fadedMaxY)
        {
            return false;
        }

        // Passes when MinTemp − temp + size ≤ roll × size. At size 0, this requires temp ≥
        // MinTemp. At size 20 with MinTemp 5 and temp 10, it needs 15 ≤ 20 × roll, so roll must be
        // at least 0.75.
        int transitionSize = TransitionSizeForElevation(yRel);
        float thresholdRelative = entry.MinTemp - temp + transitionSize;
        return thresholdRelative <= roll * transitionSize;
    }

    /// <summary>
    /// The seventh-power curve keeps the transition near 0 until high up. For example, yRel 0.25
    /// gives 0.5^7 × 20 ≈ 0.16, which truncates to 0; yRel 0.5 or more gives 20.
    /// </summary>
    private static int TransitionSizeForElevation(float yRel)
    {
        float normalizedElevation = Math.Min(yRel / MuddyGravelMaxYRel, 1.0f);
        float transition = (float)Math.Pow(normalizedElevation, TransitionCurvePower);
        return (int)(transition * TransitionSizeAtMaxY);
    }
}
