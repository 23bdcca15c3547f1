/*
 * Works with the Realistic Biome Generation add-on. Initialize reports whether the add-on's mod
 * system and its climate generation entry are present; Watersheds' own map generator keeps
 * producing the region maps either way, so nothing of the add-on is patched yet. Reset forgets
 * what was found.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Watersheds.Patches;

public static class RealisticBiomeGenerationCompatibility
{
    private static Type? _modSystemType;

    public static bool Initialize(Harmony harmony)
    {
        _modSystemType = AccessTools.TypeByName("RealisticBiomeGeneration.RealisticBiomeGenerationModSystem");
        return _modSystemType != null && AccessTools.Method(_modSystemType, "StartServerSide") != null;
    }

    public static void Reset()
    {
        _modSystemType = null;
    }
}
