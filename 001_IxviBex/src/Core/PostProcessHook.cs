/*
 * Collects the post steps each effect declares into two lists, one per engine call, and keeps each
 * list sorted by Order. Two Harmony prefixes run these lists just before the engine's
 * post-processing and final-composition calls. The prefixes reach the instance through the static
 * Active field, which the constructor sets and Clear releases, so only the most recently built
 * hook runs. Each step runs inside a profiler measurement keyed by effect id and slot, and a step
 * that throws is logged and skipped while the remaining steps still run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

/// <summary>
/// Routes <see cref="PostStep"/> declarations from <see cref="IPostEffect"/> implementors to the engine's two post-process calls through Harmony prefixes.
/// </summary>
public sealed class PostProcessHook
{
    /// <summary>The hook that owns the registered post steps, set by its constructor and cleared by <see cref="Clear"/>.</summary>
    internal static PostProcessHook? Active;
    //Each post effect's declarations, split by the engine call that runs them and sorted by Order ascending.
    private readonly List<Entry> _postprocessing = new();
    private readonly List<Entry> _finalComposition = new();
    private readonly RenderScope _scope;
    private readonly ILogger _logger;
    private readonly FeatureProfiler _profiler;
    public PostProcessHook(RenderScope scope, ILogger logger, FeatureProfiler profiler)
    {
        _scope = scope;
        _logger = logger;
        _profiler = profiler;
        Active = this;
    }

    /// <summary>
    /// Every step of the effect goes into the list for its slot with the profiler key "id/slot":
    /// for example, id "fog" with a Postprocessing step gives "fog/pp". The list is re-sorted after
    /// each add so Run can walk it in order. Steps with equal Order have no guaranteed relative
    /// order, and two steps of one effect in the same slot share one key.
    /// </summary>
    public void Register(IPostEffect effect, string id)
    {
        foreach (PostStep step in effect.Steps)
        {
            List<Entry> steps = step.Slot == PostSlot.Postprocessing ? _postprocessing : _finalComposition;
            string slot = step.Slot == PostSlot.Postprocessing ? "pp" : "final";
            string key = id + "/" + slot;
            _profiler.DefineSlot(key, id, slot, gpuTracked: true);
            steps.Add(new Entry(step, key));
            steps.Sort((a, b) => a.Step.Order.CompareTo(b.Step.Order));
        }
    }

    //Called by the Harmony prefixes on RenderPostprocessingEffects and RenderFinalComposition.
    internal void RunPostprocessing() => Run(_postprocessing);

    internal void RunFinalComposition() => Run(_finalComposition);

    private void Run(List<Entry> steps)
    {
        // Empty lists return before the compatibility check. When the PostProcess feature is
        // unavailable, no step in either slot runs.
        if (steps.Count == 0) return;
        if (!EngineCompat.IsAvailable(ModFeature.PostProcess)) return;
        for (int i = 0; i < steps.Count; i++)
        {
            try
            {
                using ProfileScope _ = _profiler.Measure(steps[i].Key);
                // Every step in both slots receives the same shared RenderScope instance.
                steps[i].Step.Execute(_scope);
            }
            //A throwing effect must not abort the frame or unhook the mod.
            catch (Exception ex)
            {
                _logger.Warning("[IxviBex] post-effect step failed: " + ex.Message);
            }
        }
    }

    //Forgets the registered steps and releases the Active slot.
    public void Clear()
    {
        _postprocessing.Clear();
        _finalComposition.Clear();
        // Only the hook that currently holds Active clears it, so clearing an older hook does not
        // unhook a newer one.
        if (Active == this) Active = null;
    }

    //A declared step paired with its profiler slot key.
    private readonly record struct Entry(PostStep Step, string Key);
}

//Runs the Postprocessing steps before the engine's post-processing call.
[EngineBinding(ModFeature.PostProcess)]
[HarmonyPatch(typeof(ClientPlatformWindows), nameof(ClientPlatformWindows.RenderPostprocessingEffects))]
internal static class PostProcessingHookPatch
{
    /// <summary>Runs registered <see cref="PostSlot.Postprocessing"/> steps before the post-processing chain runs.</summary>
    private static void Prefix() => PostProcessHook.Active?.RunPostprocessing();
}

//Runs the FinalComposition steps before the engine's final-composition call.
[EngineBinding(ModFeature.PostProcess)]
[HarmonyPatch(typeof(ClientPlatformWindows), nameof(ClientPlatformWindows.RenderFinalComposition), new System.Type[] { })]
internal static class FinalCompositionHookPatch
{
    /// <summary>Runs registered <see cref="PostSlot.FinalComposition"/> steps before final composition.</summary>
    private static void Prefix() => PostProcessHook.Active?.RunFinalComposition();
}
