/*
 * Builds the sun-shadow settings page on the shared GuiInterface base. Every edit writes into
 * _cfg.SunShadows and then calls _onChanged. Whether the feature counts as on depends on the
 * deferred path and on SSAO. BuildRows lays out the general toggles and two distance-level sliders
 * whose labels show the resulting radii in blocks. It then adds the colored glass toggle and its
 * sliders, and the debug toggles only when IxviBexSystem.Debug is set.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows;

public class SunShadowsSettingsPage : GuiInterface
{
    public SunShadowsSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "Sun Shadows";

    public override string Description => "Way more optimized rendering of sun shadows that supports infinite distant shadows without any hit on performance. Turn it on you won't regret it. You will regret not turning it on." +
                                          "Quality of the shadows is tied to the regular vanilla shadow quality slider in the settings.";

    /// <summary>The feature needs the deferred path usable and SSAO turned on; otherwise it reports
    /// as off and ignores attempts to turn it on.</summary>
    private static bool DeferredReady(ConfigLoader cfg) => cfg.Deferred.Usable && ClientSettings.SSAOQuality > 0;

    /// <summary>
    /// Reports off whenever DeferredReady fails, even if the stored flag is true. In that case the
    /// setter drops the write, so the stored flag keeps its old value and no change is signalled.
    /// </summary>
    public override bool Enabled
    {
        get => _cfg.SunShadows.Enabled && DeferredReady(_cfg);
        set
        {
            if (DeferredReady(_cfg)) { _cfg.SunShadows.Enabled = value; _onChanged(_cfg); }
        }
    }

    protected override void ResetToDefaults()
    {
        // Every setting is rebuilt from its default, but the current Enabled value is carried
        // over, so resetting never turns the feature on or off.
        var on = _cfg.SunShadows.Enabled;
        _cfg.SunShadows = new SunShadowsConfig { Enabled = on };
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        var s = _cfg.SunShadows;
        // def supplies the default value passed to each slider row.
        var def = new SunShadowsConfig();

        y = Category(c, y, "General");
        // The callbacks write through _cfg.SunShadows rather than s, so they reach the current
        // config object even after ResetToDefaults has replaced it.
        y = Toggle(c, y, "Detail shadows", s.DetailShadows, on => { _cfg.SunShadows.DetailShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Distant shadows", s.DistantShadows, on => { _cfg.SunShadows.DistantShadows = on; _onChanged(_cfg); });

        // The distance labels show the radius the current shadow-map quality and view distance
        // produce for each level. Read once per rebuild.
        int quality = Math.Clamp(ClientSettings.ShadowMapQuality, 1, 4);
        int view = ClientSettings.ViewDistance;

        double FarRadius(int level) => SunShadowRenderer.FarRadius(_cfg.SunShadows, view, quality, level);

        // The detail label depends on the mid level: each near radius is computed against
        // FarRadius of the MidDistanceLevel read from _cfg when the label is produced.
        y = Row(c, y, "Detail distance (blocks)", Math.Clamp(s.DetailDistanceLevel, 0, SunShadowsConfig.MaxDistanceLevel),
            0, SunShadowsConfig.MaxDistanceLevel, 1, 1, "F0", v => { _cfg.SunShadows.DetailDistanceLevel = v; _onChanged(_cfg); return true; },
            def.DetailDistanceLevel,
            v => ((int)SunShadowRenderer.NearRadius(_cfg.SunShadows, quality,
                v, FarRadius(_cfg.SunShadows.MidDistanceLevel))).ToString());

        y = Row(c, y, "Mid distance (blocks)", Math.Clamp(s.MidDistanceLevel, 0, SunShadowsConfig.MaxDistanceLevel),
            0, SunShadowsConfig.MaxDistanceLevel, 1, 1, "F0", v => { _cfg.SunShadows.MidDistanceLevel = v; _onChanged(_cfg); return true; },
            def.MidDistanceLevel,
            v => ((int)FarRadius(v)).ToString());

        y = Category(c, y, "Colored glass");
        y = Toggle(c, y, "Enabled", s.ColoredGlass, on => { _cfg.SunShadows.ColoredGlass = on; _onChanged(_cfg); });
        // Strength is edited in hundredths: 1.0 appears as 100, and a slider value of 250 stores
        // 2.5.
        y = Row(c, y, "Strength", Math.Clamp((int)Math.Round(s.ColoredGlassStrength * 100f), 0, 400), 0, 400, 5, 100, "F2",
            v => { _cfg.SunShadows.ColoredGlassStrength = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.ColoredGlassStrength * 100f));
        // Saturation is edited in tenths: the default 10 appears as 100, and a slider value of 35
        // stores 3.5.
        y = Row(c, y, "Saturation", Math.Clamp((int)Math.Round(s.ColoredGlassSaturation * 10f), 10, 160), 10, 160, 1, 10, "F1",
            v => { _cfg.SunShadows.ColoredGlassSaturation = v / 10f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.ColoredGlassSaturation * 10f));
        if (IxviBexSystem.Debug)
        {
            y = Toggle(c, y, "Debug: colored glass", s.DebugColoredGlass, on => { _cfg.SunShadows.DebugColoredGlass = on; _onChanged(_cfg); });
            y = Toggle(c, y, "Debug: colored glass profile", s.DebugColoredGlassProfile, on => { _cfg.SunShadows.DebugColoredGlassProfile = on; _onChanged(_cfg); });
        }
    }
}
