/*
 * the settings page for baked sunlight. Its sliders edit shadow darkness and the indirect light
 * floor, and debug builds also show a bake log toggle. Every change writes the shared config and
 * calls _onChanged.
 */
using System;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;

namespace IxviBex.Features.BlockLight;

public class BlockLightSettingsPage : GuiInterface {
    public BlockLightSettingsPage(ICoreClientAPI capi, ConfigLoader config,
        Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave) { }

    public override string EffectName => "BlockLight";
    public override string Description =>
        "Adds more accurate baked sunlight with directional shadows, and smooth lighting. " +
        "Lighting gets refreshed every 15 ingame minutes. Shadow threshold controls how dark " +
        "a certain block in its environment should be. Ambient light intensity changes the " +
        "minimum brightness that indirect light should have. ";
    public override bool Enabled {
        // unlike the bloom page, Enabled here does not depend on any game setting.
        get => _cfg.BlockLight.Enabled;
        set { _cfg.BlockLight.Enabled = value; _onChanged(_cfg); }
    }

    protected override void ResetToDefaults() {
        // reset replaces the whole block light config, including range and the debug toggle.
        _cfg.BlockLight = new BlockLightConfig();
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y) {
        // the slider shows hundredths: 70 is stored as 0.7, and 0 to 100 covers the 0 to 1 range
        // the gates clamp to.
        y = Row(c, y, "Shadow threshold",
            (int)System.Math.Round(_cfg.BlockLight.ShadowBrightness * 100f), 0, 100, 1, 100, "F2",
            v => { _cfg.BlockLight.ShadowBrightness = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(new BlockLightConfig().ShadowBrightness * 100f));
        // same scale: a slider value of 30 gives an AmbientFloor of 0.3.
        y = Row(c, y, "Indirect lighting intensity",
            (int)System.Math.Round(_cfg.BlockLight.AmbientFloor * 100f), 0, 100, 1, 100, "F2",
            v => { _cfg.BlockLight.AmbientFloor = v / 100f; _onChanged(_cfg); return true; },
            (int)System.Math.Round(new BlockLightConfig().AmbientFloor * 100f));
        // the bake log toggle only shows in debug builds
        if (IxviBexSystem.Debug)
            y = Toggle(c, y, "Debug (bake log)", _cfg.BlockLight.DebugBakeLog, v => { _cfg.BlockLight.DebugBakeLog = v; _onChanged(_cfg); });
    }
}
