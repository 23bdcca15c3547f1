/*
 * Settings page for the Overexposure record. The page holds the on/off switch and three sliders
 * that work in whole steps and are divided by Scale on the way into the config. Every edit writes
 * the record and calls the change callback straight away.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.Overexposure
{
    // Settings page for Overexposure: the Strength, Warmth and Glare tuning controls.
    public class OverexposureSettingsPage : GuiInterface
    {
        /// <summary>
        /// One config unit equals 100 slider steps, so a step value of 75 stores 0.75.
        /// </summary>
        private const int Scale = 100;

        public OverexposureSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave) : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "Overexposure";
        public override string Description => "Makes the sunlight warmer in color and delivers, if wanted, a slight glow effect for bright spots. Mod specific bloom is needed to be enabled to use glare effect on sunlight.";
        public override bool Enabled
        {
            get => _cfg.Overexposure.Enabled;
            set { _cfg.Overexposure.Enabled = value; _onChanged(_cfg); }
        }

        /// <summary>
        /// Replaces the whole record, so Reset also sets Enabled back to its default.
        /// </summary>
        protected override void ResetToDefaults() { _cfg.Overexposure = new OverexposureConfig(); _onChanged(_cfg); }

        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
            OverexposureConfig cfg = _cfg.Overexposure;
            // A fresh record supplies the default step value that each row receives as its last
            // argument.
            OverexposureConfig def = new OverexposureConfig();
            // A range of 0..200 steps lets Strength go from 0.00 to 2.00.
            y = Row(c, y, "Strength", Steps(cfg.Strength), 0, 200, 5, Scale, "F2",
                v => { _cfg.Overexposure.Strength = v / (float)Scale; _onChanged(_cfg); return true; }, Steps(def.Strength));
            // Warmth stops at Scale, which is 1.00 and matches the clamp applied in WriteStatic.
            y = Row(c, y, "Warmth", Steps(cfg.Warmth), 0, Scale, 5, Scale, "F2",
                v => { _cfg.Overexposure.Warmth = v / (float)Scale; _onChanged(_cfg); return true; }, Steps(def.Warmth));
            y = Row(c, y, "Glare", Steps(cfg.Glare), 0, 200, 5, Scale, "F2",
                v => { _cfg.Overexposure.Glare = v / (float)Scale; _onChanged(_cfg); return true; }, Steps(def.Glare));
        }

        /// <summary>
        /// Rounding instead of truncating keeps a value such as 0.2999999 at 30 steps rather than
        /// 29.
        /// </summary>
        private static int Steps(float value) => (int)Math.Round(value * Scale);
    }
}
