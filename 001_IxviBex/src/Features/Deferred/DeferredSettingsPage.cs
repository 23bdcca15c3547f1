/*
 * Provides the settings page for deferred lighting, which ties its on/off state to the engine's
 * SSAO setting. The getter reports on only when the config marks deferred as usable and SSAO
 * quality is above zero. The setter refuses any change while a terrain conflict is reported, and
 * otherwise stores the requested value combined with SSAO, then notifies through the change
 * callback.
 */
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.Deferred;

public class DeferredSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
    : GuiInterface(capi, config, onChanged, onSave)
{
    public override string EffectName => "Deferred";

    public override string Description =>
        "Deferred Lighting method. Applys lighting in a unified step resulting in a significant performance improvement where there is much overdraw like in woods." +
        "Is needed for other features such as Dynamic Shadows, Cloud Shadows, Sun Shadows and Shadow Color";

    /// <summary>The deferred path needs the engine's SSAO to be on.</summary>
    private static bool SsaoOn => ClientSettings.SSAOQuality > 0;

    public override bool Enabled
    {
        get => _cfg.Deferred.Usable && SsaoOn;
        set
        {
            // While a terrain conflict is reported the toggle is ignored, so the stored setting
            // and the callback are both left alone.
            if (ConflictReport.TerrainConflict) return;
            // With SSAO off this always stores false, even when the user switched the feature on.
            _cfg.Deferred.Enabled = value && SsaoOn;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults()
    {
        _cfg.Deferred = new DeferredConfig();
        _onChanged(_cfg);
    }
    /// <summary>Debug visualisations are shown only in dev mode (the Debug flag or /evvirix debug).</summary>
    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        // Outside dev mode it returns with y unchanged, so the page adds no rows below its header.
        if (!IxviBexSystem.Debug) return;
        y = Toggle(c, y, "Debug (raw albedo)", _cfg.Deferred.Debug, on =>
        {
            _cfg.Deferred.Debug = on;
            _onChanged(_cfg);
        });
        y = Toggle(c, y, "Debug (baked block light)", _cfg.Deferred.DebugBakedBlockLight, on =>
        {
            _cfg.Deferred.DebugBakedBlockLight = on;
            _onChanged(_cfg);
        });
        y = Toggle(c, y, "Debug (relight floor)", _cfg.Deferred.DebugRelightFloor, on =>
        {
            _cfg.Deferred.DebugRelightFloor = on;
            _onChanged(_cfg);
        });
    }
}
