/*
 * Harmony prefix that skips GenMaps.StartServerSide unless the instance's exact type is
 * WatershedsGenMaps, in which case the original body runs for it.
 */
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches;

// Terra implentation of GenMaps is disabled so that ours can be called instead
[HarmonyPatch(typeof(GenMaps), nameof(GenMaps.StartServerSide))]
public class GenMapsStartServerSidePatch {
    public static bool Prefix(GenMaps __instance, ICoreServerAPI api) {
        return __instance.GetType() == typeof(WatershedsGenMaps); // Skip Terra's implementation of the method
    }
}
