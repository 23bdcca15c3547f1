/*
 * Settings page for the god-ray feature, built on the shared GuiInterface base, which supplies the
 * config, a change callback and the row helper. Each slider writes straight into the live GodRays
 * config section and reports the change through the callback. Reset replaces the whole section
 * with a fresh default object. The on switch is tied to the game's own god-ray quality setting.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.GodRays
{
    /// <summary>Per-effect page for GodRays.</summary>
    public class GodRaysSettingsPage : GuiInterface
    {
        public GodRaysSettingsPage(ICoreClientAPI capi, ConfigLoader config,
            Action<ConfigLoader> onChanged, Action onSave)
            : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "GodRays";
        public override string Description =>
            "Creates a touch softer much faster to compute God Ray effect that looks like vanilla without drawing rays when the sun is off screen. " +
            "Needs the game's GodRay setting to be on.";

        /// <summary>
        /// Read on each access, so a change to the game's setting shows up without rebuilding the
        /// page.
        /// </summary>
        private static bool VanillaGodRaysOn => ClientSettings.GodRayQuality > 0;
		
        public override bool Enabled
        {
            get => _cfg.GodRays.Enabled && VanillaGodRaysOn;
            // Setting true while the game's god-ray quality is 0 stores false, matching the
            // renderer, which skips its work in that case.
            set { _cfg.GodRays.Enabled = value && VanillaGodRaysOn; _onChanged(_cfg); }
        }

        protected override void ResetToDefaults()
        {
            _cfg.GodRays = new GodRaysConfig();
            _onChanged(_cfg);
        }

        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
            GodRaysConfig g = _cfg.GodRays;
            GodRaysConfig d = new();   // field initializers give the defaults
            // Sliders work in hundredths: a stored exposure of 1.25 shows as 125, and moving the
            // slider to 80 stores 0.8. Only the shown value is clamped; the config keeps what it
            // held until the slider moves.
            y = Row(c, y, "Exposure", Math.Clamp((int)Math.Round(g.Exposure * 100), 0, 200), 0, 200, 1, 100, "F2",
                    v => { _cfg.GodRays.Exposure = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.Exposure * 100));
            y = Row(c, y, "Light size", Math.Clamp((int)Math.Round(g.LightSize * 100), 0, 100), 0, 100, 1, 100, "F2",
                    v => { _cfg.GodRays.LightSize = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.LightSize * 100));
            // The range starts at 10, so this slider never stores a radius below 0.1.
            y = Row(c, y, "Radius", Math.Clamp((int)Math.Round(g.Radius * 100), 10, 200), 10, 200, 1, 100, "F2",
                    v => { _cfg.GodRays.Radius = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.Radius * 100));
            y = Row(c, y, "Sky glow", Math.Clamp((int)Math.Round(g.SkyGlow * 100), 0, 200), 0, 200, 1, 100, "F2",
                    v => { _cfg.GodRays.SkyGlow = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.SkyGlow * 100));
            y = Row(c, y, "Blue tint", Math.Clamp((int)Math.Round(g.BlueTint * 100), 0, 200), 0, 200, 1, 100, "F2",
                    v => { _cfg.GodRays.BlueTint = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.BlueTint * 100));
            // A plain integer with the same 1..32 range the renderer clamps to.
            y = Row(c, y, "Samples", Math.Clamp(g.Samples, 1, 32), 1, 32, 1, 1, "F0",
                    v => { _cfg.GodRays.Samples = v; _onChanged(_cfg); return true; }, d.Samples);
            y = Row(c, y, "Blur", Math.Clamp((int)Math.Round(g.Blur * 100), 0, 400), 0, 400, 1, 100, "F2",
                    v => { _cfg.GodRays.Blur = v / 100f; _onChanged(_cfg); return true; },
                    (int)Math.Round(d.Blur * 100));
        }
    }
}
