/*
 * Water reflection settings card. BuildRows lays out the reflection sliders, a note, then the
 * cubemap controls, passing the vertical offset y through each by reference. Fractional values
 * appear as integers scaled by 100. Each slider or toggle writes straight into the shared config's
 * Water section and then calls onChanged. Reset markers take their defaults from freshly built
 * config objects, so they match the property initialisers.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;

namespace IxviBex.Features.WaterShader;

/// <summary>Configure Water shader controls: reflection quality, SSR detail and temporal stability.</summary>
public class WaterSettingsPage : GuiInterface
{
    // Slider integer-value scales (match the BuildRows usages below).
    private const int ScaleStrength = 100;
    private const int ScaleDistort = 100;
    private const int ScaleBlur = 100;
    private const int ScaleGrain = 100;
    private const int ScaleSat = 100;
    private const int ScaleEnv = 100;

    public WaterSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }
    public override string EffectName => "Water SSR";
    public override string Description => "Enables Screen Space Reflections on water. Downsampling is the resolution the reflection gets rendered while steps are the overall bitrate.TAA is strongly recommended for high downsampling values as it prevents flickering. TAA gets only applied onto the reflection.";
    public override bool Enabled
    {
        get => _cfg.Water.Enabled;
        // Toggling water changes no other effect, unlike enabling the world fog.
        set { _cfg.Water.Enabled = value; _onChanged(_cfg); }
    }
    protected override void ResetToDefaults()
    {
        // Replaces the whole section, so the cubemap settings and the debug flag return to their
        // defaults too.
        _cfg.Water = new WaterConfig();
        _onChanged(_cfg);
    }
    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        BuildReflectionRows(c, ref y);
        y = Note(c, y, "Adds a cubemap to the SSR to compensate for off screen detail.");
        BuildCubemapRows(c, ref y);
    }
    /// <summary>The reflection settings.</summary>
    private void BuildReflectionRows(GuiElementContainer c, ref double y)
    {
        WaterConfig w = _cfg.Water;
        WaterConfig def = new();
        // Strength 0.8 shows as 80, and the range reaches 300, so values up to 3.0 can be stored.
        y = Row(c, y, "Strength", (int)System.Math.Round(w.Strength * ScaleStrength), 0, 300, 10, ScaleStrength,
            "F2", v => { _cfg.Water.Strength = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Strength * ScaleStrength));
        // Integer settings use a scale of 1 and are stored as picked: Ray Steps 2..32 and
        // Downsample 1..8.
        y = Row(c, y, "Ray Steps", w.Steps, 2, 32, 1, 1, "F0",
            v => { _cfg.Water.Steps = v; _onChanged(_cfg); return true; },
            def.Steps);
        y = Row(c, y, "Downsample", w.Downsample, 1, 8, 1, 1, "F0",
            v => { _cfg.Water.Downsample = v; _onChanged(_cfg); return true; },
            def.Downsample);
        y = Row(c, y, "Distortion", (int)System.Math.Round(w.Distortion * ScaleDistort), 0, 500, 10, ScaleDistort,
            "F2", v => { _cfg.Water.Distortion = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Distortion * ScaleDistort));
        y = Row(c, y, "Land Saturation", (int)System.Math.Round(w.LandSaturation * ScaleSat), 0, 300, 10, ScaleSat,
            "F2", v => { _cfg.Water.LandSaturation = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.LandSaturation * ScaleSat));
        y = Row(c, y, "Blur", (int)System.Math.Round(w.Blur * ScaleBlur), 0, 300, 10, ScaleBlur,
            "F2", v => { _cfg.Water.Blur = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Blur * ScaleBlur));
        // Toggle takes the current bool and a callback, with no numeric range.
        y = Toggle(c, y, "Temporal AA", w.Taa, on => { _cfg.Water.Taa = on; _onChanged(_cfg); });
        y = Row(c, y, "Grain", (int)System.Math.Round(w.Grain * ScaleGrain), 0, 100, 1, ScaleGrain,
            "F2", v => { _cfg.Water.Grain = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Grain * ScaleGrain));

        // "Debug View" swaps the scene stage to the SSR trace buffer for
        // debugging.
        if (IxviBexSystem.Debug)
        {
            // The bool is edited as a 0..1 slider, and any value above zero stores true.
            y = Row(c, y, "Debug View", w.Debug ? 1 : 0, 0, 1, 1, 1, "F0",
                v => { _cfg.Water.Debug = v > 0; _onChanged(_cfg); return true; },
                def.Debug ? 1 : 0);
        }
    }

    /// <summary>The environment cubemap: toggle, resolution, strength and min distance.</summary>
    private void BuildCubemapRows(GuiElementContainer c, ref double y)
    {
        Features.WaterShader.EnvCubemap.WaterEnvCubemapConfig w = _cfg.Water.Cubemap;
        // Defaults come from a new WaterConfig, so this section's reset markers match what a full
        // reset creates.
        Features.WaterShader.EnvCubemap.WaterEnvCubemapConfig def = new WaterConfig().Cubemap;

        y = Toggle(c, y, "Cubemap", w.Enabled, on => { _cfg.Water.Cubemap.Enabled = on; _onChanged(_cfg); });
        // Resolution is stored as picked, between 32 and 512 in steps of 32.
        y = Row(c, y, "Cubemap Res", w.Resolution, 32, 512, 32, 1, "F0",
            v => { _cfg.Water.Cubemap.Resolution = v; _onChanged(_cfg); return true; },
            def.Resolution);
        y = Row(c, y, "Cubemap Strength", (int)System.Math.Round(w.Strength * ScaleEnv), 0, 100, 5,
            ScaleEnv, "F2",
            v => { _cfg.Water.Cubemap.Strength = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.Strength * ScaleEnv));
        // Minimum distance is a whole number from 4 to 96, stored unscaled.
        y = Row(c, y, "Cubemap Min Dist", (int)System.Math.Round(w.MinDistance), 4, 96, 2, 1, "F0",
            v => { _cfg.Water.Cubemap.MinDistance = v; _onChanged(_cfg); return true; },
            (int)System.Math.Round(def.MinDistance));
    }
}
