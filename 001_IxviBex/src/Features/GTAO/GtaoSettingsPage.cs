/*
 * Builds the GTAO tab of the settings screen, writing each control's value straight into the
 * shared config object and calling the change callback after every edit. Fractional settings
 * appear as integers scaled by 100, while the slice and step counts are used as they are. Each row
 * also receives the matching GtaoConfig default as its reset value.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.GTAO
{
    /// <summary>
    /// GTAO settings tab: enable + the controls: intensity, radius, a power curve,
    /// foliage tuning, and the slice/step quality knobs. Every control carries a reset
    /// marker at the GTAO defaults.
    /// </summary>
    public class GtaoSettingsPage : GuiInterface
    {
        public GtaoSettingsPage(ICoreClientAPI capi, ConfigLoader config,
                                Action<ConfigLoader> onChanged, Action onSave)
            : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "GTAO";
        public override string Description => "Ground Truth Ambient Occlusion. Requires engine SSAO to be ON. Replaces engine own SSAO with the more modern GTAO. Creates darker spots around corners to create the illusion of less light hitting the surface.No this is not Grand Theft Auto Online.";

        static bool SsaoOn => ClientSettings.SSAOQuality > 0;
        /// <summary>
        /// Both reading and writing depend on engine SSAO quality: with SSAO off the switch shows
        /// off, and turning it on stores false.
        /// </summary>
        public override bool Enabled
        {
            get => _cfg.Gtao.Enabled && SsaoOn;
            set { _cfg.Gtao.Enabled = value && SsaoOn; _onChanged(_cfg); }
        }

        /// <summary>
        /// Replaces the whole GTAO section with a new GtaoConfig, so every field returns to its
        /// default.
        /// </summary>
        protected override void ResetToDefaults()
        {
            _cfg.Gtao = new GtaoConfig();
            _onChanged(_cfg);
        }

        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
            // defs is a fresh GtaoConfig used only to read default values for the reset markers.
            // For example, Intensity slider value 135 is stored as 1.35, and its 0 to 200 range
            // matches the renderer's clamp of 0 to 2; the Slices and Steps ranges match their
            // clamps too.
            var cfg = _cfg.Gtao; var defs = new GtaoConfig();
            y = Row(c, y, "Intensity", (int)Math.Round(cfg.Intensity * 100), 0, 200, 1, 100, "F2",
                v => { _cfg.Gtao.Intensity = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(defs.Intensity * 100));
            y = Row(c, y, "Radius", (int)Math.Round(cfg.Radius * 100), 10, 400, 1, 100, "F2",
                v => { _cfg.Gtao.Radius = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(defs.Radius * 100));
            y = Row(c, y, "Power", (int)Math.Round(cfg.Power * 100), 50, 500, 1, 100, "F2",
                v => { _cfg.Gtao.Power = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(defs.Power * 100));
            y = Row(c, y, "Foliage base damp", (int)Math.Round(cfg.FoliageBaseDamp * 100), 0, 100, 1, 100, "F2",
                v => { _cfg.Gtao.FoliageBaseDamp = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(defs.FoliageBaseDamp * 100));
            y = Row(c, y, "Foliage intensity", (int)Math.Round(cfg.FoliageIntensity * 100), 0, 200, 1, 100, "F2",
                v => { _cfg.Gtao.FoliageIntensity = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(defs.FoliageIntensity * 100));
            y = Row(c, y, "Slices", cfg.Slices, 1, 4, 1, 1, "F0",
                v => { _cfg.Gtao.Slices = v; _onChanged(_cfg); return true; }, defs.Slices);
            y = Row(c, y, "Steps", cfg.Steps, 1, 8, 1, 1, "F0",
                v => { _cfg.Gtao.Steps = v; _onChanged(_cfg); return true; }, defs.Steps);
        }
    }
}
