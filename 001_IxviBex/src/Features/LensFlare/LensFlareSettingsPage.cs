/*
 * Settings page for the lens flare. The page shows the on/off switch and six sliders, and each
 * slider change is written to the config and reported at once. Tint colours have no rows here.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.LensFlare
{
    // Settings page for LensFlare: Brightness, Streak Brightness, Point Brightness and Streak Length, plus the two
    // colour stop placements (slider steps divided by 100 for the config's 0-1 floats).
    public class LensFlareSettingsPage : GuiInterface
    {
        public LensFlareSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave) : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "LensFlare";
        public override string Description => "Creates a Lens Flare that is visible when the sun is on screen.";
        public override bool Enabled
        {
            get => _cfg.LensFlare.Enabled;
            set { _cfg.LensFlare.Enabled = value; _onChanged(_cfg); }
        }

        /// <summary>
        /// Replaces the whole record, so Reset also restores Enabled and the three tints, which the
        /// page does not show.
        /// </summary>
        protected override void ResetToDefaults() { _cfg.LensFlare = new LensFlareConfig(); _onChanged(_cfg); }

        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
            LensFlareConfig cfg = _cfg.LensFlare;
            // A fresh record supplies the default step value for each row.
            LensFlareConfig def = new LensFlareConfig();
            // Rounding turns 0.3 into 30 steps, where truncating a value like 0.2999999 would give
            // 29. The range of 0..500 steps allows a brightness from 0.00 to 5.00.
            y = Row(c, y, "Brightness", (int)Math.Round(cfg.Brightness * 100), 0, 500, 5, 100, "F2",
                v => { _cfg.LensFlare.Brightness = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.Brightness * 100));
            // Streak Brightness spans 0.00 to 3.00.
            y = Row(c, y, "Streak Brightness", (int)Math.Round(cfg.StreakBrightness * 100), 0, 300, 5, 100, "F2",
                v => { _cfg.LensFlare.StreakBrightness = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.StreakBrightness * 100));
            y = Row(c, y, "Point Brightness", (int)Math.Round(cfg.PointBrightness * 100), 0, 300, 5, 100, "F2",
                v => { _cfg.LensFlare.PointBrightness = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.PointBrightness * 100));
            // The lowest setting is 10 steps, so the page cannot set Streak Length below 0.10.
            y = Row(c, y, "Streak Length", (int)Math.Round(cfg.StreakLength * 100), 10, 300, 5, 100, "F2",
                v => { _cfg.LensFlare.StreakLength = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.StreakLength * 100));
            // Each stop is limited to 0..1 by itself, so Color Stop 1 can be moved past Color Stop
            // 2.
            y = Row(c, y, "Color Stop 1", (int)Math.Round(cfg.ColorMid1 * 100), 0, 100, 1, 100, "F2",
                v => { _cfg.LensFlare.ColorMid1 = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.ColorMid1 * 100));
            y = Row(c, y, "Color Stop 2", (int)Math.Round(cfg.ColorMid2 * 100), 0, 100, 1, 100, "F2",
                v => { _cfg.LensFlare.ColorMid2 = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(def.ColorMid2 * 100));
        }
    }
}
