/*
 * Settings card for the world fog. Its integer sliders write into the shared config's WorldFog
 * section, and every change is reported through the onChanged callback given to the base class.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.WorldFog;

/// <summary>
/// Settings card for the world fog: master enable toggle and parameter sliders
/// (fade band, density, saturation, sunscatter), plus a reset to the defaults.
/// </summary>
public class WorldFogSettingsPage : GuiInterface
{
    public WorldFogSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "WorldFog";
    public override string Description => "Cover distant terrain in fog. This is a cheap alternative to volumetric fog. Sunscatter defines the region that uses the color of the sun.Does this use anybode?";
    public override bool Enabled
    {
        get => _cfg.WorldFog.Enabled;
        set
        {
            // Only switching on forces volumetric fog off; switching off leaves volumetric fog
            // untouched.
            _cfg.WorldFog.Enabled = value;
            // WorldFog and volumetric fog cannot be on together: mutually exclusive.
            if (value) _cfg.VolumetricFog.Enabled = false;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults()
    {
        // A new WorldFogConfig has Enabled false, so resetting also turns the fog off.
        _cfg.WorldFog = new WorldFogConfig();
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        WorldFogConfig w = _cfg.WorldFog;
        // A fresh config supplies each slider's default position.
        WorldFogConfig def = new();

        y = Row(c, y, "Fade Start", (int)System.Math.Round(w.FadeStart), 0, 500, 5, 1,
            "F0", v => { _cfg.WorldFog.FadeStart = v; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.FadeStart));

        // Fade End is kept at least one block past Fade Start: with Fade Start 100, a slider value
        // of 50 stores 101.
        y = Row(c, y, "Fade End", (int)System.Math.Round(w.FadeEnd), 10, 1000, 10, 1,
            "F0", v => { _cfg.WorldFog.FadeEnd = System.Math.Max(_cfg.WorldFog.FadeStart + 1f, v); _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.FadeEnd));

        // Fractional settings are edited as integers scaled by 100. Density 0.43 shows as 43, and
        // picking 43 stores 0.43.
        y = Row(c, y, "Density", (int)System.Math.Round(w.Density * 100), 0, 100, 1, 100,
            "F2", v => { _cfg.WorldFog.Density = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Density * 100));

        y = Row(c, y, "Saturation", (int)System.Math.Round(w.Saturation * 100), 0, 300, 5, 100,
            "F2", v => { _cfg.WorldFog.Saturation = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Saturation * 100));

        y = Row(c, y, "Sunscatter", (int)System.Math.Round(w.SunScatter * 100), 0, 100, 1, 100,
            "F2", v => { _cfg.WorldFog.SunScatter = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.SunScatter * 100));
    }
}
