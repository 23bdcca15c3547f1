/*
 * Hooks the client's per-chunk overload step and, for chunks that came from the server, raises
 * OnOverloaded with the packet's chunk coordinates so subscribers can re-bake; exceptions go to
 * EngineCompat.Failed instead of propagating.
 */
using System;
using HarmonyLib;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Bake;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Patches;

[HarmonyPatch(typeof(ClientWorldMap), "OverloadChunkMT")]
[EngineBinding(ModFeature.BlockLightResend)]
internal static class ChunkOverloadPatch
{
    internal static Action<Vec3i, ClientChunk> OnOverloaded;

    private static void Postfix(Packet_ServerChunk p, ClientChunk newchunk)
    {
        try
        {
            // A null chunk, or one not loaded from the server, does not compare equal to true and
            // returns early.
            if (newchunk?.LoadedFromServer != true) return;
            OnOverloaded?.Invoke(new Vec3i(p.X, p.Y, p.Z), newchunk);
        }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightResend, e); }
    }
}
