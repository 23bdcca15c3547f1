/*
 * Harmony prefix on GenTerra.ShouldLoad: for any instance whose exact type is not
 * WatershedsGenTerra, the original is skipped and the result stays false, so only the replacement
 * loads.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.Terrain;

namespace Watersheds.Patches;

// Terra implentation of GenTerra is disabled so that our implementation can be called instead
[HarmonyPatch(typeof(GenTerra), nameof(GenTerra.ShouldLoad))]
public class GenTerraShouldLoadSidePatch {
    public static bool Prefix(GenTerra __instance, EnumAppSide side) {
        return __instance.GetType() == typeof(WatershedsGenTerra); // Skip Terra's implementation of the method
    }
}
