/*
 * Drives a lens flare drawn by the engine's SimpleRaymarching program. WriteStatic uploads the
 * tuning from the config, and WritePerFrame uploads the intensity envelope, the sun occlusion and
 * the cloud fade. WritePerFrame also records whether the flare is active. During final
 * composition, BindSunToFinal reads that flag and, when it is set, copies the screen and world sun
 * positions and the view vector into the same program. Because of this, the post step relies on
 * WritePerFrame having run earlier in the frame.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.LensFlare
{
    /// <summary>
    /// Lens flare: uploads the flare's tuning and intensity into its target engine program and, while the flare is
    /// active, binds the sun position into that program at the final composition.
    /// </summary>
    public sealed class LensFlareFeature : IModFeature, IUniformSource, IPostEffect
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _getConfig;
        /// <summary>
        /// The order value given to this feature's final composition step.
        /// </summary>
        private const int PostOrder = 400;
        public LensFlareFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig) { _capi = api; _getConfig = getConfig; }

        public string Id => "lensflare";
        public bool IsEnabled(ConfigLoader c) => c.LensFlare.Enabled;

        // No per-feature page: Enabled, Brightness, Streak Brightness, Point Brightness, Streak Length and the
        // colour stop placements are edited in the LensFlare page (LensFlareSettingsPage).
        public GuiInterface Page => null;

        private IxviBex.Core.PostStep[] _steps;
        /// <summary>
        /// The step array is built on first access and then reused.
        /// </summary>
        public IReadOnlyList<PostStep> Steps => _steps ??= new PostStep[]
        {
            new(PostSlot.FinalComposition, PostOrder, BindSunToFinal),
        };
        private void BindSunToFinal(RenderScope scope)
        {
            // The flag starts as false, so nothing is bound until WritePerFrame has reported a
            // positive envelope.
            if (!_active) return;
            IShaderProgram to = _capi.Render.GetEngineShader(EnumShaderProgram.SimpleRaymarching);
            DefaultShaderUniforms du = _capi.Render.ShaderUniforms;
            if (to == null || du == null) return;
            // The step is skipped when ConflictReport does not list this feature as supported by
            // the program.
            if (!ConflictReport.Supports(Id, to)) return;
            // The uniforms only reach this program while it is in use. The finally block stops it
            // even if a Uniform call throws.
            to.Use();
            try
            {
                to.Uniform("sunPosScreenIn", du.SunPositionScreen);
                to.Uniform("sunPos3dIn", du.SunPosition3D);
                to.Uniform("playerViewVector", du.PlayerViewVector);
            }
            finally { to.Stop(); }
        }

        /// <summary>
        /// Registers this object as a post effect under its id, which gives the final composition
        /// step to the post system.
        /// </summary>
        public void Register(ModContext ctx) => ctx.Post.Register(this, Id);
        public void Dispose() { }

        private static readonly EnumShaderProgram[] TargetPrograms = { EnumShaderProgram.SimpleRaymarching };
        public EnumShaderProgram[] Targets => TargetPrograms;

        private bool _active;

        public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
        {
            // An envelope of 0 turns off the sun binding at the next final composition.
            _active = envelope > 0f;
            prog.Uniform("lf_Intensity", envelope);
            // The engine's sun specular intensity serves as the occlusion value, and the sun's
            // visibility serves as the cloud fade.
            prog.Uniform("lf_SunOcclusion", _capi.Render.ShaderUniforms.SunSpecularIntensity);
            prog.Uniform("lf_CloudFade", frame.SunVisibility);
        }
        /// <summary>
        /// Uploads the config values exactly as stored, with no clamping, so values edited in the
        /// config file can go past the page slider ranges.
        /// </summary>
        public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame)
        {
            LensFlareConfig cfg = _getConfig().LensFlare;
            prog.Uniform("lf_Brightness", cfg.Brightness);
            prog.Uniform("lf_StreakBrightness", cfg.StreakBrightness);
            prog.Uniform("lf_PointBrightness", cfg.PointBrightness);
            prog.Uniform("lf_StreakLen", cfg.StreakLength);
            prog.Uniform("lf_ColorMid1", cfg.ColorMid1);
            prog.Uniform("lf_ColorMid2", cfg.ColorMid2);
            prog.Uniform("lf_TintCenter", cfg.TintCenter);
            prog.Uniform("lf_TintMid", cfg.TintMid);
            prog.Uniform("lf_TintEdge", cfg.TintEdge);
        }
    }
}
