/*
 * Makes the game's own landform loading run once across all world-generation threads until it is
 * reset, like the terrain add-on's guard beside it. Prepare skips the patch when the game has no
 * such loader.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace Watersheds.Patches;

[HarmonyPatch]
public class NoiseLandformsLoadGuard
{
    private static int _loaded;
    private static MethodBase? _target;

    public static void Reset()
    {
        Interlocked.Exchange(ref _loaded, 0);
    }

    static bool Prepare()
    {
        Type? noiseLandformsType = AccessTools.TypeByName("Vintagestory.ServerMods.NoiseLandforms");
        _target = noiseLandformsType == null ? null : AccessTools.Method(noiseLandformsType, "LoadLandforms");
        return _target != null;
    }

    static MethodBase TargetMethod() => _target!;

    /// <summary>Only the first caller after a reset runs the loader.</summary>
    static bool Prefix() => Interlocked.Exchange(ref _loaded, 1) == 0;
}
