/*
 * Exposes the SubSurface config section as a settings page with a toggle, a reset and five integer
 * slider rows. Each row shows a float setting multiplied by its scale and rounded, and its
 * callback divides the slider value back, stores it and reports the change through _onChanged. The
 * vertical position y is passed through each Row call so rows stack in order.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Features.SubSurface;

/// <summary>SubSurface settings: per-texture-class light penetration.</summary>
public class SubSurfaceSettingsPage : GuiInterface
{
    public SubSurfaceSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "SubSurface";
    public override string Description =>
        "Enables light to pass through thin vegetation like grass, leaves, straw roofs simulating transluency.";

    public override bool Enabled
    {
        get => _cfg.SubSurface.Enabled;
        set { _cfg.SubSurface.Enabled = value; _onChanged(_cfg); }
    }

    protected override void ResetToDefaults()
    {
        // Replacing the whole object restores every field to the SubSurfaceConfig constructor
        // values.
        _cfg.SubSurface = new SubSurfaceConfig();
        _onChanged(_cfg);
    }

    // Scales: show values as percent ints
    const int ScaleStrength = 100;
    const int ScaleSpot     = 100;
    const int ScaleColor    = 100;

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        var s = _cfg.SubSurface;
        // A fresh default instance supplies each row's reset value, so it matches ResetToDefaults.
        var d = new SubSurfaceConfig();

        // A slider range of 0 to 300 at scale 100 covers 0.0 to 3.0, and a stored 1.25 shows as
        // 125.
        y = Row(c, y, "Strength",
            (int)Math.Round(s.Strength * ScaleStrength),
            0, 300, 10, ScaleStrength, "F2",
            v => { _cfg.SubSurface.Strength = v / (float)ScaleStrength; _onChanged(_cfg); return true; },
            (int)Math.Round(d.Strength * ScaleStrength));

        // Callbacks write through _cfg.SubSurface rather than s, so they reach the live object
        // even after a reset replaces it.
        y = Row(c, y, "Falloff Leaves",
            (int)Math.Round(s.SpotPower * ScaleSpot),
            10, 1000, 10, ScaleSpot, "F1",
            v => { _cfg.SubSurface.SpotPower = v / (float)ScaleSpot; _onChanged(_cfg); return true; },
            (int)Math.Round(d.SpotPower * ScaleSpot));

        // Slider values 0 to 99 map to 0.00 to 0.99.
        y = Row(c, y, "Cone Leaves",
            (int)Math.Round(s.ConeMin * 100),
            0, 99, 1, 100, "F2",
            v => { _cfg.SubSurface.ConeMin = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.ConeMin * 100));

        y = Row(c, y, "Cone Grass",
            (int)Math.Round(s.ConeMinGrass * 100),
            0, 99, 1, 100, "F2",
            v => { _cfg.SubSurface.ConeMinGrass = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.ConeMinGrass * 100));

        y = Row(c, y, "Falloff Grass",
            (int)Math.Round(s.SpotPowerGrass * ScaleSpot),
            10, 1000, 10, ScaleSpot, "F1",
            v => { _cfg.SubSurface.SpotPowerGrass = v / (float)ScaleSpot; _onChanged(_cfg); return true; },
            (int)Math.Round(d.SpotPowerGrass * ScaleSpot));
    }
}
