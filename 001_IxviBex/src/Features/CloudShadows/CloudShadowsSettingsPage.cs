/*
 * Provides the settings page for cloud shadows, which can only be changed while deferred lighting
 * is usable and SSAO is on. The strength slider works in integer steps of 1/100: Steps turns a
 * stored 0.6 into 60, and the callback divides by 100 to store the value again. The debug toggle
 * is added only in dev mode. Resetting restores the default strength and clears the debug flag,
 * but keeps the on/off choice.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.CloudShadows;

public class CloudShadowsSettingsPage(
    ICoreClientAPI capi,
    ConfigLoader config,
    Action<ConfigLoader> onChanged,
    Action onSave)
    : GuiInterface(capi, config, onChanged, onSave)
{
    private const int Scale = 100;

    public override string EffectName => "Cloud Shadows";

    public override string Description =>
        "Clouds cast shadows. Needs deferred to be enabled .";

    private static bool DeferredReady(ConfigLoader cfg)
    {
        bool SsaoOn = ClientSettings.SSAOQuality > 0;
        return cfg.Deferred.Usable && SsaoOn;
    }

    public override bool Enabled
    {
        // The switch shows as off whenever deferred is not ready, whatever the stored value is.
        get => _cfg.CloudShadows.Enabled && DeferredReady(_cfg);
        set
        {
            // While deferred is not ready the change is dropped, so the stored choice survives
            // until deferred becomes available.
            if (!DeferredReady(_cfg)) return;
            _cfg.CloudShadows.Enabled = value;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults()
    {
        // Keep the on/off choice across a section reset.
        bool shadow = _cfg.CloudShadows.Enabled;
        _cfg.CloudShadows = new CloudShadowsConfig { Enabled = shadow };
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        var k = _cfg.CloudShadows;
        // A fresh config supplies the default strength used as the slider's default position.
        var d = new CloudShadowsConfig();
        y = Row(c, y, "Strength", Steps(k.Strength), 0, Scale, 5, Scale, "F2",
            v => { _cfg.CloudShadows.Strength = v / (float)Scale; _onChanged(_cfg); return true; },
            Steps(d.Strength));
        // Debug settings are shown only in dev mode (the Debug flag or /evvirix debug).
        if (IxviBexSystem.Debug)
        {
            y = Toggle(c, y, "Debug: transmittance", k.Debug, on => { _cfg.CloudShadows.Debug = on; _onChanged(_cfg); });
        }
    }

    private static int Steps(float value) => (int)Math.Round(value * Scale);
}
