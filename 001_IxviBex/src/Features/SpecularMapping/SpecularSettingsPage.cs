/*
 * Settings page for specular highlights: an enable toggle, sun and lamp strength sliders and a
 * factory-map toggle, each writing straight into the shared config and calling the change
 * callback.
 */
using System;
using Vintagestory.API.Client;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.SpecularMapping;

public class SpecularSettingsPage : GuiInterface
{
    /// <summary>
    /// Sliders work in hundredths: stored values are multiplied by 100 for display and divided back
    /// on change, so 1.0 shows as 100.
    /// </summary>
    private const int ScaleStrength = 100;

    public SpecularSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "Specular";
    public override string Description => "Enables reflected light on surfaces.";
    public override bool Enabled
    {
        get => _cfg.Specular.Enabled;
        set { _cfg.Specular.Enabled = value; _onChanged(_cfg); }
    }

    protected override void ResetToDefaults()
    {
        // Replaces the whole section, so Enabled also returns to its default of on.
        _cfg.Specular = new SpecularConfig();
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        SpecularConfig s = _cfg.Specular;
        SpecularConfig d = new();

        y = Row(c, y, "Strength", (int)Math.Round(s.Strength * ScaleStrength), 0, ScaleStrength, 1, ScaleStrength, "F2",
            v => { _cfg.Specular.Strength = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.Strength * ScaleStrength));

        // Lamp slider runs 0 to 200, which maps back to 0 to MaxLampStrength.
        y = Row(c, y, "Lamp strength", (int)Math.Round(s.LampStrength * ScaleStrength), 0,
            (int)Math.Round(SpecularConfig.MaxLampStrength * ScaleStrength), 1, ScaleStrength, "F2",
            v => { _cfg.Specular.LampStrength = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.LampStrength * ScaleStrength));

        y = Toggle(c, y, "Prefer factory maps", s.PrioritizeFactoryMaps,
            on => { _cfg.Specular.PrioritizeFactoryMaps = on; _onChanged(_cfg); });
    }
}
