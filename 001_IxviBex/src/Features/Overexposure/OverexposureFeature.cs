/*
 * Works out how strong a warm direct-sun highlight should be each frame and uploads it, with fixed
 * warmth and glare values, into the sunlight setup and instanced shader programs. PrepareFrame
 * computes one base amount per frame from the config, the shadow map setting, the camera, the sun
 * height, fog and sun visibility. WritePerFrame then scales that cached value by the envelope for
 * each target program. PrepareFrame must therefore run before the WritePerFrame calls of the same
 * frame, or they upload the previous frame's amount. WriteStatic reads the Warmth and Glare
 * settings on its own and does not depend on the per-frame value.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.Overexposure
{
    /// <summary>
    /// Turns the direct-sun highlight warmer and, with a Glare bias, feeds it into the bloom. The ox_Strength uniform is
    /// zero with shadow maps off, underwater, with the sun low or down and in fog.
    /// </summary>
    public sealed class OverexposureFeature : IModFeature, IUniformSource
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _getConfig;
        private const float WarmR = 1f;
        private const float WarmG = 0.75f;
        private const float WarmB = 0.4f;
        private const float Additive = 0.75f;
        private const float FullSunHeight = 0.4f;
        private const float FogCutoff = 0.01f;
        /// <summary>
        /// The config is passed as a getter and read again on every call, so edits made on the
        /// settings page reach the next upload without rebuilding the feature.
        /// </summary>
        public OverexposureFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig) { _capi = api; _getConfig = getConfig; }

        public string Id => "overexposure";
        public bool IsEnabled(ConfigLoader c) => c.Overexposure.Enabled;

        // No per-feature page: Overexposure.Enabled, Strength, Warmth and Glare are edited in the Overexposure page
        // (OverexposureSettingsPage).
        public GuiInterface Page => null;
        public void Register(ModContext ctx) { }
        public void Dispose() { }

        /// <summary>
        /// Both lists name the instanced program: Targets by engine enum and ProgramNames by name.
        /// </summary>
        private static readonly EnumShaderProgram[] TargetPrograms = { EnumShaderProgram.SunlightSetup, EnumShaderProgram.Instanced };
        private static readonly string[] NamedPrograms = { "instanced" };
        public EnumShaderProgram[] Targets => TargetPrograms;
        public string[] ProgramNames => NamedPrograms;

        /// <summary>
        /// Runs once per frame and caches the result, so the fog and sun math is not repeated for
        /// every target program.
        /// </summary>
        public void PrepareFrame(float dt, Provider frame, float envelope) => _amountBase = FrameAmountBase(_getConfig().Overexposure, frame);
        private float _amountBase;

        public void WritePerFrame(IShaderProgram prog, Vintagestory.API.Client.EnumShaderProgram which, Provider frame, float envelope)
        {
            // The envelope only scales the cached base, so an envelope of 0 or a base of 0 gives
            // an ox_Strength of 0.
            prog.Uniform("ox_Strength", envelope * _amountBase);
        }
        public void WriteStatic(IShaderProgram prog, Vintagestory.API.Client.EnumShaderProgram which, Provider frame)
        {
            // The static uniforms: the Warmth slider's per-channel sun bias plus the Glare bloom feed.
            OverexposureConfig cfg = _getConfig().Overexposure;
            // The config file can hold any value, so Warmth is clamped to 0..1 here even though
            // the page slider already stops at 1.00.
            float warmth = GameMath.Clamp(cfg.Warmth, 0, 1);
            // One warmth scalar; each channel blends between neutral (1) and its warm endpoint (1.00, 0.75, 0.40) by it.
            prog.Uniform("ox_SunBias", Bias(WarmR, warmth), Bias(WarmG, warmth), Bias(WarmB, warmth));
            // A negative Glare value is uploaded as 0.
            prog.Uniform("ox_BloomFeed", Math.Max(0f, cfg.Glare));
        }

        /// <summary>
        /// With warmth 0 every channel gives 0.75. With warmth 1, green (0.75) gives 1.75*0.75-1 =
        /// 0.3125 and blue (0.4) gives 1.75*0.4-1 = -0.3. Red (1.0) stays at 0.75 for any warmth.
        /// </summary>
        private static float Bias(float warm, float warmth) => 1.75f * (1f + (warm - 1f) * warmth) - 1f;

        // Zero with shadow maps off or the camera underwater; otherwise the strength scaled by sun height, fog and sun visibility.
        private float FrameAmountBase(OverexposureConfig cfg, Provider frame)
        {
            if (ShaderProgramBase.shadowmapQuality <= 0) return 0f;
            if (frame.CameraInWater) return 0f;
            // The sun reaches full weight once its elevation sine is 0.4. A sine of 0.2 gives 0.5,
            // and a sine at or below 0 ends the method with 0.
            float sunout = GameMath.Clamp(frame.SunElevationSin / FullSunHeight, 0f, 1f);
            if (sunout <= 0f) return 0f;
            // Fog from the larger of the regular and the flat fog density.
            IAmbientManager amb = _capi.Ambient;
            float fog = amb != null ? Math.Max(amb.BlendedFogDensity, Math.Abs(amb.BlendedFlatFogDensity)) : 0f;
            // The fog weight falls linearly from 1 with no fog to 0 at a density of 0.01. For
            // example, a density of 0.005 gives 0.5.
            float fogout = GameMath.Clamp((FogCutoff - fog) / FogCutoff, 0f, 1f);
            if (fogout <= 0f) return 0f;
            // Strength is clamped to 0 or more. With strength 1, elevation sine 0.2, fog 0.005 and
            // visibility 1, the result is 1*0.5*0.5*1 = 0.25.
            return Math.Max(0f, cfg.Strength) * sunout * fogout * frame.SunVisibility;
        }
    }
}
