/*
 * Makes rotating mechanical-power parts cast shadows. For both the far and the near shadow
 * cascade, it redraws every mechanical block renderer with the preloaded mechshadowmap shader.
 * RenderCascade finds the mechanical power mod system, reads its block renderers through
 * MechRendererAccess, and swaps out the engine's current shader program. It then draws each
 * renderer and restores the program and face culling afterwards. Any exception during the draw is
 * reported to EngineCompat as a MechShadows failure instead of being thrown back into the engine's
 * shadow pass.
 */
using System;
using System.Collections.Generic;
using Vintagestory.GameContent.Mechanics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.MechShadows
{/// <summary>
 /// Renders given mech renderers with a mechanicalshadow render pass.
 /// </summary>
public sealed class MechShadowRenderer : IModFeature, IRenderPass
    {
        public string Id => "mechshadows";
        public bool IsEnabled(ConfigLoader c) => c.MechShadows.Enabled;
        public GuiInterface Page => null;
        /// <summary>
        /// The shader is preloaded here so that Get can return it at render time.
        /// </summary>
        public void Register(ModContext ctx) => ctx.Shaders.Preload(ShaderName, null);

        private const string ShaderName = "mechshadowmap";
        private readonly RenderStep[] _steps;
        public IReadOnlyList<RenderStep> Steps => _steps;

        private readonly ICoreClientAPI _capi;
        private MechanicalPowerMod _mechMod;

    

        public MechShadowRenderer(ICoreClientAPI api)
        {
            _capi = api;
            // Both cascades share the same callback, so mechanical parts reach both the far and
            // the near shadow maps.
            _steps = new[]
            {
                new RenderStep(EnumRenderStage.ShadowFar, 0.5, RenderCascade),
                new RenderStep(EnumRenderStage.ShadowNear, 0.5, RenderCascade)
            };
        }

        private void RenderCascade(float deltaTime, RenderScope scope)
        {
            if (!MechRendererAccess.Available) return;
            IShaderProgram shader = scope.Shaders.Get(ShaderName, null);
            if (shader == null) return;
            // The mod system is looked up on first use and kept. While the lookup returns null, it
            // is tried again every frame.
            if (_mechMod == null) _mechMod = _capi.ModLoader.GetModSystem<MechanicalPowerMod>(true);
            MechNetworkRenderer netRenderer = _mechMod?.Renderer;
            if (netRenderer == null) return;
            List<MechBlockRenderer> subRenderers = MechRendererAccess.SubRenderers(netRenderer);
            if (subRenderers.Count == 0) return;

            IRenderAPI render = _capi.Render;

            // Whatever program the engine was using is stopped here and put back in the finally
            // block, so the rest of the shadow pass runs as before.
            ShaderProgramBase previous = ShaderProgramBase.CurrentShaderProgram;
            previous?.Stop();

            MechBlockRenderer current = null;
            try
            {
                shader.Use();
                shader.UniformMatrix("projectionMatrix", render.CurrentProjectionMatrix);
                shader.UniformMatrix("modelViewMatrix", render.CurrentModelviewMatrix);
                // Binds the atlas texture of the first block texture position to unit 0 as "tex".
                shader.BindTexture2D("tex", _capi.BlockTextureAtlas.Positions[0].atlasTextureId, 0);
                // With culling off, back faces of the parts are also drawn into the shadow map.
                render.GlDisableCullFace();
                for (int i = 0; i < subRenderers.Count; i++)
                {
                    // The renderer being drawn is recorded so that an exception can name the one
                    // that threw.
                    current = subRenderers[i];
                    current.OnRenderFrame(deltaTime, shader);
                }
            }
            catch (Exception ex)
            {
                // When the failure happens before any renderer is drawn, current is still null and
                // the original exception is reported unwrapped.
                EngineCompat.Failed(ModFeature.MechShadows,
                    current != null
                        ? new InvalidOperationException($"mech renderer {current.GetType().FullName} threw in the shadow pass ({ex.GetType().Name}: {ex.Message})", ex)
                        : ex);
            }
            finally
            {
                // Runs on success and on failure, so culling and the previous program are always
                // restored.
                render.GlEnableCullFace();
                shader.Stop();
                previous?.Use();
            }
        }

        public void Dispose() { }
    }
}
