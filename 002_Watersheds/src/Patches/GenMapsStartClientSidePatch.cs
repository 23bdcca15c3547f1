/*
 * Harmony prefix that skips GenMaps.StartClientSide unless the instance's exact type is
 * WatershedsGenMaps, which then runs the original body as usual.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches;

// Terra implentation of GenMaps is disabled so that ours can be called instead
[HarmonyPatch(typeof(GenMaps), nameof(GenMaps.StartClientSide))]
public class GenMapsStartClientSidePatch {
    public static bool Prefix(GenMaps __instance, ICoreClientAPI api) {
        return __instance.GetType() == typeof(WatershedsGenMaps); // Skip Terra's implementation of the method
    }
}
