/*
 * the settings page for bloom. Its sliders edit the bloom threshold, intensity and radius, plus
 * the bloom scales of the subsurface and specular settings. Every change writes the shared config
 * and calls _onChanged. The enabled state is tied to the game's own Bloom setting.
 */
using System;
using IxviBex.Features.SpecularMapping;
using IxviBex.Gui;
using IxviBex.Core;
using IxviBex.Features.SubSurface;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.Bloom;

/// <summary>bloom intensity, threshold and blur radius settings page</summary>
public class BloomSettingsPage : GuiInterface {
    public BloomSettingsPage(ICoreClientAPI capi, ConfigLoader config,
        Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "Bloom";
    public override string Description =>
        "Replaces engine Bloom. Needs the game's Bloom setting to be on. Affects bright spots that are affected by specular and SubSurfaceScattering.";
    /// <summary>
    /// read live each time, so the page follows the game setting without a refresh.
    /// </summary>
    private static bool VanillaBloomOn => ClientSettings.Bloom;

    public override bool Enabled {
        // the vanilla setting is the real kill switch for the effect: while it
        // is off this page reads off.
        get => _cfg.Bloom.Enabled && VanillaBloomOn;
        set {
            // enabling while vanilla bloom is off stores false, so the toggle cannot switch on
            // without the game setting.
            _cfg.Bloom.Enabled = value && VanillaBloomOn;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults() {
        // a fresh BloomConfig brings back the default threshold, intensity, radius and enabled
        // state.
        _cfg.Bloom = new BloomConfig();
        // these two scales feed the same mask the bloom filter reads back,
        // so reset them too
        _cfg.SubSurface.BloomScale = new SubSurfaceConfig().BloomScale;
        _cfg.Specular.BloomScale = new SpecularConfig().BloomScale;
        _onChanged(_cfg);
    }

    /// <summary>
    /// sliders work in hundredths: a stored 0.85 shows as 85, and a slider value of 85 is saved as
    /// 0.85. The last argument of each row is the default, in the same units.
    /// </summary>
    protected override void BuildRows(GuiElementContainer c, ref double y) {
        BloomConfig s = _cfg.Bloom;
        var d = new BloomConfig();
        y = Row(c, y, "Threshold", (int)Math.Round(s.Threshold * 100f), 0, 100, 1, 100, "F2",
            v => { _cfg.Bloom.Threshold = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.Threshold * 100f));
        // slider range 0 to 300 maps to intensity 0 to 3.0.
        y = Row(c, y, "Intensity", (int)Math.Round(s.Intensity * 100f), 0, 300, 1, 100, "F2",
            v => { _cfg.Bloom.Intensity = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.Intensity * 100f));
        // 0 to 400 maps to radius 0 to 4.0.
        y = Row(c, y, "Radius", (int)Math.Round(s.Radius * 100f), 0, 400, 1, 100, "F2",
            v => { _cfg.Bloom.Radius = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(d.Radius * 100f));
        SubSurfaceConfig ss = _cfg.SubSurface;
        var ssd = new SubSurfaceConfig();
        // both bloom scales allow up to 8.0 (slider 800).
        y = Row(c, y, "Subsurface-Bloom", (int)Math.Round(ss.BloomScale * 100f), 0, 800, 1, 100, "F2",
            v => { _cfg.SubSurface.BloomScale = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(ssd.BloomScale * 100f));
        SpecularConfig sp = _cfg.Specular;
        var spd = new SpecularConfig();
        y = Row(c, y, "Specular-Bloom", (int)Math.Round(sp.BloomScale * 100f), 0, 800, 1, 100, "F2",
            v => { _cfg.Specular.BloomScale = v / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(spd.BloomScale * 100f));
    }
}
