/*
 * Reads the private sub-renderer list of the engine's mechanical network renderer through a
 * Harmony field reference. The reference is resolved once, when the class is first used. Callers
 * check Available before calling SubRenderers.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.GameContent.Mechanics;
using IxviBex.Core;

namespace IxviBex.Features.MechShadows
{
    /// <summary>
    /// Gives access to the MechBlockRenderers of the MechNetworkRenderer.
    /// </summary>
    // The mech renderer is a Vintagestory.GameContent class: its private field is the engine's to fail to
    // find, contained here rather than in the renderer.
    [EngineBinding(ModFeature.MechShadows)]
    internal static class MechRendererAccess
    {
        /// <summary>Whether <see cref="SubRenderers"/> resolved the engine's mech renderer field.</summary>
        internal static bool Available => EngineCompat.IsAvailable(ModFeature.MechShadows);
        /// <summary>
        /// The field is looked up by its name, "MechBlockRenderer", on MechNetworkRenderer.
        /// </summary>
        private static readonly AccessTools.FieldRef<MechNetworkRenderer, List<MechBlockRenderer>> SubRenderersRef =
            AccessTools.FieldRefAccess<MechNetworkRenderer, List<MechBlockRenderer>>("MechBlockRenderer");
        /// <summary>
        /// Returns the renderer's own list object rather than a copy, so changes to it would change
        /// what the engine renders.
        /// </summary>
        internal static List<MechBlockRenderer> SubRenderers(MechNetworkRenderer renderer) => SubRenderersRef(renderer);
    }
}
