/*
 * Settings page for the shadow tint: an enable toggle that needs deferred lighting and SSAO, a
 * strength slider and, only in debug mode, a toggle for the weight view.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.ShadowColor;

public class ShadowColorSettingsPage : GuiInterface
{
    private const int Scale = 100;

    public ShadowColorSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "Shadow Color";
    public override string Description => "Colors the shadows according to the weather. On a sunny bright day the shadows appear more blue-ish where when it's overcast they look more dull in color.This creates the effect of the sky actually reflecting light";

    private static bool DeferredReady(ConfigLoader cfg)
        => cfg.Deferred.Usable && ClientSettings.SSAOQuality > 0;

    // Needs deferred lighting and SSAO: without them the toggle reads off and the setter ignores changes.
    public override bool Enabled
    {
        get => _cfg.ShadowColor.Enabled && DeferredReady(_cfg);
        set
        {
            if (DeferredReady(_cfg))
            {
                _cfg.ShadowColor.Enabled = value;
                _onChanged(_cfg);
            }
        }
    }

    protected override void ResetToDefaults()
    {
        // Reset keeps the current enable state and restores only strength and debug.
        bool enabled = _cfg.ShadowColor.Enabled;
        _cfg.ShadowColor = new ShadowColorConfig { Enabled = enabled };
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        ShadowColorConfig cfg = _cfg.ShadowColor;
        ShadowColorConfig d = new();
        // Slider runs 0 to 200 in steps of 5, that is strength 0 to 2 in steps of 0.05; the
        // default 1.5 shows as 150.
        y = Row(c, y, "Strength", Steps(cfg.Strength), 0, 200, 5, Scale, "F2",
            v => { _cfg.ShadowColor.Strength = v / 100f; _onChanged(_cfg); return true; },
            Steps(d.Strength));
        if (IxviBexSystem.Debug)
        {
            y = Toggle(c, y, "Debug: weight", cfg.Debug, on => { _cfg.ShadowColor.Debug = on; _onChanged(_cfg); });
        }
    }

    /// <summary>
    /// Rounds to the nearest slider unit, for example 1.5 becomes 150.
    /// </summary>
    private static int Steps(float value) => (int)Math.Round(value * Scale);
}
