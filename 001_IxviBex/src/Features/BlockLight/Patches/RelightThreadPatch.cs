/*
 * Runs SunBakeRunner.ProcessClient with the current runtime and the client instance after each
 * tick of the client's separate relight thread, so sun baking happens on that thread. Nothing runs
 * while no runtime is current.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Bake;

namespace IxviBex.Features.BlockLight.Patches;

[HarmonyPatch(typeof(ClientSystemRelight), "OnSeperateThreadGameTick")]
[EngineBinding(ModFeature.BlockLightRelightThread)]
internal static class RelightThreadPatch
{
    /// <summary>
    /// Reads ClientSystem's private game field through a compiled field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClientSystem, ClientMain> Game =
        AccessTools.FieldRefAccess<ClientSystem, ClientMain>("game");

    private static void Postfix(ClientSystemRelight __instance)
    {
        BlockLightRuntime runtime = BlockLightRuntime.Current;
        if (runtime == null) return;
        try { SunBakeRunner.ProcessClient(runtime, Game(__instance)); }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightRelightThread, e); }
    }
}
