/*
 * Provides the settings page for colour grading, which offers only the enabled switch: both the
 * reset and the row builder are empty. Setting the switch writes the config and calls the change
 * callback. The rendering feature reads that flag on the next frame. The page reports itself as
 * not shown in the menu.
 */
using IxviBex.Core;
using IxviBex.Gui;
using System;
using Vintagestory.API.Client;

namespace IxviBex.Features.ColorGrading;

public class ColorGradingSettingsPage(
    ICoreClientAPI capi,
    ConfigLoader config,
    Action<ConfigLoader> onChanged,
    Action onSave)
    : GuiInterface(capi, config, onChanged, onSave)
{
    /// <summary>
    /// This always returns false, so the page is never listed in the menu.
    /// </summary>
    public static bool InMenu => false;

    public override string EffectName => "Color Grading";

    public override string Description =>
        "Maps the final image through a colour lookup table: " +
        "assets/ixvibex/textures/colorgrading/lut.png (a 1024x32 strip, 32 tiles of 32x32). The shipped table is neutral; " +
        "replace it with your own grade.";

    public override bool Enabled
    {
        get => _cfg.ColorGrading.Enabled;
        set
        {
            _cfg.ColorGrading.Enabled = value;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults()
    {
    }

    protected override void BuildRows(Vintagestory.API.Client.GuiElementContainer c, ref double y)
    {
    }
}
