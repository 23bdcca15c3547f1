/*
 * Builds the in-game settings page for volumetric fog, turning each field of the shared
 * `ConfigLoader`'s `VolumetricFog` section into a switch or an integer slider. Every control
 * writes straight into `_cfg` and then calls `_onChanged(_cfg)` so the change applies at once. The
 * master switch depends on the client's shadow map quality, and turning fog on clears the world
 * fog flag. The noise switch depends on the standard fog switch, and the glass switches depend on
 * the Sun Shadows glass setting. Those switches are kept in step through captured references to
 * the switch elements.
 */
using IxviBex.Core;
using IxviBex.Gui;
using System;
using Vintagestory.API.Client;

namespace IxviBex.Features.VolumetricFog;

public class VolumetricFogSettingsPage : GuiInterface
{
    public VolumetricFogSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "VolumetricFog";

    public override string Description =>
        "Casts 3D fog that reacts to light. Supports different settings like only im rooms or a specific density " +
        "during the morning with less in the noon to maintain clearity." +
        "Also supports noise in the fog that only appears in woods to make the fog more noticable in dense " +
        "woods while having a clearer less washed out image when in open fields.";

    public override bool Enabled
    {
        // The page reads as off whenever shadow maps are off, even if the stored flag is true.
        get => _cfg.VolumetricFog.Enabled && ShadowsOn();
        set
        {
            // Turning the fog on with shadows off stores false rather than true.
            bool on = value && ShadowsOn();
            _cfg.VolumetricFog.Enabled = on;
            // Only enabling clears world fog. Disabling leaves it off, so it is not restored.
            if (on)
                _cfg.WorldFog.Enabled = false;
            _onChanged(_cfg);
        }
    }

    /// <summary>
    /// Reads the client's integer setting and treats a missing value as 0, which counts as shadows
    /// off.
    /// </summary>
    bool ShadowsOn() => capi.Settings.Int.Get("shadowMapQuality", 0) > 0;

    /// <summary>
    /// The noise switch shows on only while standard fog is also on, whatever `NoiseEnabled` holds.
    /// </summary>
    bool NoiseOn => _cfg.VolumetricFog.NoiseEnabled && _cfg.VolumetricFog.StandardFogEnabled;

    bool GlassMainOn => _cfg.SunShadows.Enabled && _cfg.SunShadows.ColoredGlass;

    /// <summary>
    /// Shows a glass switch as on only when its own flag and the Sun Shadows glass option are both
    /// set.
    /// </summary>
    double GlassToggle(GuiElementContainer c, double y, string label, bool own,
        Action<bool> set)
    {
        // `sw` is filled through the `out` argument once `Toggle` returns, and the callback
        // captures the variable. Clicks therefore see the real switch, and `?.` covers a callback
        // that fires before assignment.
        GuiElementSwitch sw = null;
        y = Toggle(c, y, label, own && GlassMainOn, (on) =>
        {
            // When Sun Shadows glass is off, the click is undone by forcing the switch back to
            // false. Nothing is stored and no change is reported.
            if (!GlassMainOn) { sw?.SetValue(false); return; }
            set(on); _onChanged(_cfg);
        }, out sw);
        return y;
    }

    protected override void ResetToDefaults()
    {
        // Replaces the whole section with a fresh default instance. All fog fields are reset
        // together, including the enabled flag and the debug flags.
        _cfg.VolumetricFog = new VolumetricFogConfig();
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        // `s` supplies the current values and `d` supplies the defaults passed as each row's last
        // argument.
        VolumetricFogConfig s = _cfg.VolumetricFog, d = new VolumetricFogConfig();

        y = Category(c, y, "General");
        // The noise switch is created further down, so the standard fog callback reaches it
        // through this variable. It stays null until the noise row is built.
        GuiElementSwitch noiseSwitch = null;
        y = Toggle(c, y, "Standard fog", s.StandardFogEnabled, (on) =>
        {
            _cfg.VolumetricFog.StandardFogEnabled = on;
            _onChanged(_cfg);
            // Refreshes the noise switch because turning standard fog off makes it read off even
            // when `NoiseEnabled` stays true.
            noiseSwitch?.SetValue(NoiseOn);
        });
        // Each slider stores a whole number: the float value times a scale, rounded and clamped to
        // the slider's range. The callback divides by the same scale when writing back. For
        // example, a brightness of 1.5 becomes 150, and a slider value of 250 is stored as 2.5. A
        // stored value under 1.0 is shown as 100.
        y = Row(c, y, "Brightness", Math.Clamp((int)Math.Round(s.Brightness * 100f), 100, 400), 100, 400, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.Brightness = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.Brightness * 100f));
        // Densities use a scale of 10000 to keep four decimals. A stored 0.0035 shows as 35, and
        // the value is capped at 0.1.
        y = Row(c, y, "Morning density", Math.Clamp((int)Math.Round(s.Density * 10000f), 0, 1000), 0, 1000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.Density = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.Density * 10000f));
        y = Row(c, y, "Noon density", Math.Clamp((int)Math.Round(s.NoonDensity * 10000f), 0, 1000), 0, 1000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.NoonDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoonDensity * 10000f));
        y = Row(c, y, "Evening density", Math.Clamp((int)Math.Round(s.EveningDensity * 10000f), 0, 1000), 0, 1000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.EveningDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.EveningDensity * 10000f));
        // Whole-unit settings use a scale of 1, so the slider value is stored unchanged.
        y = Row(c, y, "Max fog depth", Math.Clamp((int)Math.Round((double)s.MaxFogDepth), 0, 64), 0, 64, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.MaxFogDepth = v; _onChanged(_cfg); return true; }, (int)Math.Round((double)d.MaxFogDepth));
        y = Row(c, y, "Open land fog", Math.Clamp((int)Math.Round(s.OpenLandFog * 100f), 0, 100), 0, 100, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.OpenLandFog = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.OpenLandFog * 100f));
        y = Row(c, y, "Forward scattering", Math.Clamp((int)Math.Round(s.ForwardScattering * 100f), 0, 90), 0, 90, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.ForwardScattering = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.ForwardScattering * 100f));
        y = Row(c, y, "Fog start", Math.Clamp((int)Math.Round((double)s.FogStart), 0, 128), 0, 128, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.FogStart = v; _onChanged(_cfg); return true; }, (int)Math.Round((double)d.FogStart));
        y = Row(c, y, "Ray smoothing", Math.Clamp((int)Math.Round(s.Smoothing * 100f), 0, 800), 0, 800, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.Smoothing = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.Smoothing * 100f));
        y = Row(c, y, "Steps", s.StepCount, 1, 32, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.StepCount = v; _onChanged(_cfg); return true; }, d.StepCount);
        // Debug views are offered only when `IxviBexSystem.Debug` is set.
        if (IxviBexSystem.Debug)
            y = Toggle(c, y, "Debug: land map", s.DebugLandMap,
                (on) => { _cfg.VolumetricFog.DebugLandMap = on; _onChanged(_cfg); });
        y = Row(c, y, "Storm tint", Math.Clamp((int)Math.Round(s.StormTintStrength * 100f), 0, 100), 0, 100, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.StormTintStrength = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.StormTintStrength * 100f));

        y = Category(c, y, "Noise");
        // With standard fog off, a click stores nothing, and the switch is reset to the combined
        // state, which is off.
        y = Toggle(c, y, "Enabled", NoiseOn,
            (on) => { if (_cfg.VolumetricFog.StandardFogEnabled) { _cfg.VolumetricFog.NoiseEnabled = on; _onChanged(_cfg); } noiseSwitch?.SetValue(NoiseOn); }, out noiseSwitch);
        y = Row(c, y, "Strength", Math.Clamp((int)Math.Round(s.NoiseStrength * 100f), 0, 200), 0, 200, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.NoiseStrength = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoiseStrength * 100f));
        y = Row(c, y, "Density", Math.Clamp((int)Math.Round(s.NoiseDensity * 10000f), 100, 500), 100, 500, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.NoiseDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoiseDensity * 10000f));
        // The stored size is snapped to quarters before display. 3.1 becomes 12.4, rounds to 12,
        // and times 25 gives 300. The slider then moves in steps of 25, which are 0.25 units after
        // the division by 100.
        y = Row(c, y, "Size", Math.Clamp((int)Math.Round(s.NoiseSize * 4f) * 25, 25, 3200), 25, 3200, 25, 100, "F2",
            (v) => { _cfg.VolumetricFog.NoiseSize = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoiseSize * 100f));
        y = Row(c, y, "Sun stretch", Math.Clamp((int)Math.Round(s.NoiseSunStretch * 10f), 10, 80), 10, 80, 1, 10, "F1",
            (v) => { _cfg.VolumetricFog.NoiseSunStretch = v / 10f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoiseSunStretch * 10f));
        // The radius snaps to halves in tenths. 7.3 becomes 14.6, rounds to 15, and times 5 gives
        // 75, which is stored back as 7.5 with steps of 0.5.
        y = Row(c, y, "Radius", Math.Clamp((int)Math.Round(s.NoiseRadius * 2f) * 5, 5, 320), 5, 320, 5, 10, "F1",
            (v) => { _cfg.VolumetricFog.NoiseRadius = v / 10f; _onChanged(_cfg); return true; }, (int)Math.Round(d.NoiseRadius * 10f));
        y = Row(c, y, "Height", Math.Clamp((int)Math.Round((double)s.NoiseHeight), 1, 32), 1, 32, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.NoiseHeight = v; _onChanged(_cfg); return true; }, (int)Math.Round((double)d.NoiseHeight));
        y = Row(c, y, "Steps", Math.Clamp(s.NoiseStepCount, 2, 64), 2, 64, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.NoiseStepCount = v; _onChanged(_cfg); return true; }, d.NoiseStepCount);

        y = Category(c, y, "Rooms");
        y = Toggle(c, y, "Enabled", s.RoomsEnabled,
            (on) => { _cfg.VolumetricFog.RoomsEnabled = on; _onChanged(_cfg); });
        y = Row(c, y, "Morning density", Math.Clamp((int)Math.Round(s.RoomDensity * 10000f), 0, 2000), 0, 2000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.RoomDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.RoomDensity * 10000f));
        y = Row(c, y, "Noon density", Math.Clamp((int)Math.Round(s.RoomNoonDensity * 10000f), 0, 2000), 0, 2000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.RoomNoonDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.RoomNoonDensity * 10000f));
        y = Row(c, y, "Evening density", Math.Clamp((int)Math.Round(s.RoomEveningDensity * 10000f), 0, 2000), 0, 2000, 1, 10000, "F4",
            (v) => { _cfg.VolumetricFog.RoomEveningDensity = v / 10000f; _onChanged(_cfg); return true; }, (int)Math.Round(d.RoomEveningDensity * 10000f));
        y = Row(c, y, "Brightness", Math.Clamp((int)Math.Round(s.RoomBrightness * 100f), 100, 400), 100, 400, 1, 100, "F2",
            (v) => { _cfg.VolumetricFog.RoomBrightness = v / 100f; _onChanged(_cfg); return true; }, (int)Math.Round(d.RoomBrightness * 100f));
        y = Row(c, y, "Steps", Math.Clamp(s.RoomStepCount, 2, 64), 2, 64, 1, 1, "F0",
            (v) => { _cfg.VolumetricFog.RoomStepCount = v; _onChanged(_cfg); return true; }, d.RoomStepCount);
        if (IxviBexSystem.Debug)
            y = Toggle(c, y, "Debug: room mask", s.DebugRoomMask,
                (on) => { _cfg.VolumetricFog.DebugRoomMask = on; _onChanged(_cfg); });

        // The glass switches are greyed only logically: they refuse to turn on unless the Sun
        // Shadows glass option is enabled.
        y = Category(c, y, "Colored glass (needs to be turned on in Sun Shadows first)");
        y = GlassToggle(c, y, "Standard fog", s.StandardColoredGlass,
            (on) => _cfg.VolumetricFog.StandardColoredGlass = on);
        y = GlassToggle(c, y, "Room fog", s.RoomColoredGlass,
            (on) => _cfg.VolumetricFog.RoomColoredGlass = on);
        // Saturation uses a scale of 2, giving half steps from 1 to 32. 3.3 becomes 6.6, rounds to
        // 7, and is stored as 3.5.
        y = Row(c, y, "Saturation", Math.Clamp((int)Math.Round(s.ColoredGlassSaturation * 2f), 2, 64), 2, 64, 1, 2, "F1",
            (v) => { _cfg.VolumetricFog.ColoredGlassSaturation = v / 2f; _onChanged(_cfg); return true; }, (int)Math.Round(d.ColoredGlassSaturation * 2f));
    }
}
