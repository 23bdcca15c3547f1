/*
 * Settings page for the water ripples: the on/off switch, four intensity sliders and a mode
 * dropdown. Every change is written straight into the shared config object, followed by a call to
 * the change callback. Sliders work in hundredths of the stored float, and each row receives the
 * matching value of a fresh WaterRippleConfig as its default.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;

namespace IxviBex.Features.WaterRipples
{
    public class WaterRippleSettingsPage : GuiInterface
    {
        public WaterRippleSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
            : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "Water Ripples";
        public override string Description => "Surface ripples for anything in the water, which can also break up the SSR reflection.";

        public override bool Enabled
        {
            get => _cfg.WaterRipples.Enabled;
            set { _cfg.WaterRipples.Enabled = value; _onChanged(_cfg); }
        }

        protected override void ResetToDefaults()
        {
            // Replaces the whole section with a fresh config, so every ripple setting, including
            // Enabled and Mode, returns to its default.
            _cfg.WaterRipples = new WaterRippleConfig();
            _onChanged(_cfg);
        }

        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
            WaterRippleConfig w = _cfg.WaterRipples;
            // A fresh config supplies the value passed as each row's default.
            WaterRippleConfig d = new WaterRippleConfig();
            // The slider works in integers. The stored float is multiplied by 100 and rounded for
            // display, and a slider value v is stored as v / 100, so 150 becomes 1.5.
            y = Row(c, y, "Entity Intensity", (int)Math.Round(w.Intensity * 100), 0, 2000, 5, 100, "F2",
                delegate(int v) { _cfg.WaterRipples.Intensity = v / 100f; _onChanged(_cfg); return true; },
                (int)Math.Round(d.Intensity * 100));
            y = Row(c, y, "Boat Intensity", (int)Math.Round(w.BoatIntensity * 100), 0, 300, 5, 100, "F2",
                delegate(int v) { _cfg.WaterRipples.BoatIntensity = v / 100f; _onChanged(_cfg); return true; },
                (int)Math.Round(d.BoatIntensity * 100));
            y = Row(c, y, "Raft Intensity", (int)Math.Round(w.RaftIntensity * 100), 0, 300, 5, 100, "F2",
                delegate(int v) { _cfg.WaterRipples.RaftIntensity = v / 100f; _onChanged(_cfg); return true; },
                (int)Math.Round(d.RaftIntensity * 100));
            y = Row(c, y, "Fish Intensity", (int)Math.Round(w.FishIntensity * 100), 0, 500, 5, 100, "F2",
                delegate(int v) { _cfg.WaterRipples.FishIntensity = v / 100f; _onChanged(_cfg); return true; },
                (int)Math.Round(d.FishIntensity * 100));
            // The selected index is cast straight to RippleMode, so the label order must match the
            // enum's numeric order.
            y = Dropdown(c, y, "Mode", new[] { "Surface ripples", "SSR ripples", "Surface + SSR" },
                (int)w.Mode, delegate(int i) { _cfg.WaterRipples.Mode = (RippleMode)i; _onChanged(_cfg); });
        }
    }
}
