/*
 * Builds the Dynamic Shadows settings tab, where every row writes its change into the shared
 * config and calls the change callback at once, so the effect updates while the page is open.
 * BuildRows lays out the behaviour rows and then the quality rows, passing the running y position
 * through each helper by reference. A freshly constructed DynamicShadowsConfig supplies each
 * slider's default value. The master toggle depends on the deferred pipeline: it reads as off and
 * ignores edits unless Deferred Shading is usable and the client's SSAO quality is above zero.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

using IxviBex.Core;
using IxviBex.Gui;
using IxviBex.Features.SpecularMapping;

using System;

namespace IxviBex.Features.DynamicShadows;

/// <summary>
/// Dynamic Shadows tab: one row per config option, every edit applied the
/// instant a slider or toggle moves. Depends on Deferred Shading being usable.
/// </summary>
public class DynamicShadowsSettingsPage : GuiInterface
{
    /// <summary>Shadow map sizes selectable on the resolution slider.</summary>
    private static readonly int[] Resolutions = { 128, 256, 512, 1024 };

    public DynamicShadowsSettingsPage(ICoreClientAPI capi, ConfigLoader config,
        Action<ConfigLoader> onChanged, Action onSave)
        : base(capi, config, onChanged, onSave)
    {
    }

    public override string EffectName => "Dynamic Shadows";
    public override string Description =>
        "Adds Dynamic Shadows to torches, lanterns or any other light source that has a light value";

    /// <summary>True only when the deferred pipeline is usable and ambient occlusion is enabled.</summary>
    private static bool DeferredReady(ConfigLoader cfg) => cfg.Deferred.Usable
                                  && ClientSettings.SSAOQuality > 0;

    public override bool Enabled
    {
        // Only the returned value is gated, not the stored flag, so a stored true comes back as on
        // once deferred shading is ready again.
        get => _cfg.DynamicShadows.Enabled && DeferredReady(_cfg);
        set
        {
            // Ignored while Deferred Shading is not ready.
            if (!DeferredReady(_cfg)) return;
            _cfg.DynamicShadows.Enabled = value;
            _onChanged(_cfg);
        }
    }

    protected override void ResetToDefaults()
    {
        // Replaces the whole dynamic shadows section, so every field returns to its initializer
        // value; Lamp Specular Strength lives on the specular config and is not reset here.
        _cfg.DynamicShadows = new DynamicShadowsConfig();
        _onChanged(_cfg);
    }

    protected override void BuildRows(GuiElementContainer c, ref double y)
    {
        // v supplies only the values shown at build time; the callbacks go through
        // _cfg.DynamicShadows when they run, so after a reset swaps that object they write to the
        // new one.
        DynamicShadowsConfig v = _cfg.DynamicShadows;
        // A throwaway instance read only for its initial values, which become the sliders' default
        // positions.
        var def = new DynamicShadowsConfig();
        BuildBehaviourRows(c, ref y, v, def);
        BuildQualityRows(c, ref y, v, def);
    }

    /// <summary>What qualifies for a shadow.</summary>
    private void BuildBehaviourRows(GuiElementContainer c, ref double y, DynamicShadowsConfig v, DynamicShadowsConfig def)
    {
        y = Toggle(c, y, "Handheld light shadows", v.HandheldLightShadows,
            on => { _cfg.DynamicShadows.HandheldLightShadows = on; _onChanged(_cfg); });
        y = Row(c, y, "Dynamic shadow lights", v.HandheldLightCount,
            1, DynamicShadowsConfig.MaxHandheldLights, step: 1, scale: 1, "F0",
            x => { _cfg.DynamicShadows.HandheldLightCount = x; _onChanged(_cfg); return true; },
            def.HandheldLightCount, null);
        y = Toggle(c, y, "Placed light shadows", v.PlacedLightShadows,
            on => { _cfg.DynamicShadows.PlacedLightShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Grass shadows", v.GrassShadows,
            on => { _cfg.DynamicShadows.GrassShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Animated shadows", v.AnimatedShadows,
            on => { _cfg.DynamicShadows.AnimatedShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Player shadow", v.PlayerShadows,
            on => { _cfg.DynamicShadows.PlayerShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Entity shadows", v.EntityShadows,
            on => { _cfg.DynamicShadows.EntityShadows = on; _onChanged(_cfg); });
        y = Toggle(c, y, "Item shadows", v.ItemShadows,
            on => { _cfg.DynamicShadows.ItemShadows = on; _onChanged(_cfg); });
        // Debug rows appear only while debug mode is on.
        if (IxviBexSystem.Debug)
        {
            // Built only if debug mode is on when the page is built; otherwise the rows are
            // absent, but the stored flags keep their values.
            y = Toggle(c, y, "Debug (profile log)", v.DebugProfileLog,
                on => { _cfg.DynamicShadows.DebugProfileLog = on; _onChanged(_cfg); });
            y = Toggle(c, y, "Debug (unshadowed light)", v.DebugUnshadowedLight,
                on => { _cfg.DynamicShadows.DebugUnshadowedLight = on; _onChanged(_cfg); });
        }
    }

    /// <summary>Cull radius, resolution, capacities, strengths.</summary>
    private void BuildQualityRows(GuiElementContainer c, ref double y, DynamicShadowsConfig v, DynamicShadowsConfig def)
    {
        // Only the displayed value is clamped to 32..384, so an out-of-range stored radius shows
        // at the nearest end and changes only when the slider moves.
        y = Row(c, y, "Cull radius (blocks)", Math.Clamp(v.RadiusBlocks, DynamicShadowsConfig.MinRadiusBlocks, DynamicShadowsConfig.MaxRadiusBlocks),
            DynamicShadowsConfig.MinRadiusBlocks, DynamicShadowsConfig.MaxRadiusBlocks, step: 2, scale: 1, "F0",
            x => { _cfg.DynamicShadows.RadiusBlocks = x; _onChanged(_cfg); return true; },
            def.RadiusBlocks, null);

        // The slider indexes the supported sizes; an off-list value snaps
        // to the nearest supported size on open.
        y = Row(c, y, "Shadow resolution", IndexOfResolution(v.Resolution),
            0, Resolutions.Length - 1, step: 1, scale: 1, "F0",
            x => {
                // The slider holds an index and the config stores the pixel size: index 2 stores
                // 512. The clamp keeps the lookup inside the table.
                _cfg.DynamicShadows.Resolution = Resolutions[Math.Clamp(x, 0, Resolutions.Length - 1)];
                _onChanged(_cfg); return true;
            },
            IndexOfResolution(def.Resolution),
            x => Resolutions[Math.Clamp(x, 0, Resolutions.Length - 1)].ToString());

        y = Row(c, y, "Max placed lights", Math.Clamp(v.MaxPlacedLights, 1, DynamicShadowsConfig.MaxLightsCeiling),
            1, DynamicShadowsConfig.MaxLightsCeiling, step: 1, scale: 1, "F0",
            x => { _cfg.DynamicShadows.MaxPlacedLights = x; _onChanged(_cfg); return true; },
            def.MaxPlacedLights, null);
        y = Row(c, y, "Entity shadow count", Math.Clamp(v.EntityShadowCount, 1, DynamicShadowsConfig.MaxEntityShadowCount),
            1, DynamicShadowsConfig.MaxEntityShadowCount, step: 1, scale: 1, "F0",
            x => { _cfg.DynamicShadows.EntityShadowCount = x; _onChanged(_cfg); return true; },
            def.EntityShadowCount, null);

        // Strengths are stored as 0 to 1 and edited as whole percentages: a stored 0.35 shows as
        // 35, and moving to 40 stores 0.4. Rounding stops a stored 0.34999 from showing as 34.
        y = Row(c, y, "Dynamic Shadow Strength", (int)Math.Round(v.Strength * 100f),
            0, 100, step: 5, scale: 100, "F2",
            x => { _cfg.DynamicShadows.Strength = x / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.Strength * 100f), null);
        y = Row(c, y, "Placed Shadow Strength", (int)Math.Round(v.PlacedStrength * 100f),
            0, 100, step: 5, scale: 100, "F2",
            x => { _cfg.DynamicShadows.PlacedStrength = x / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.PlacedStrength * 100f), null);

        // Lamp Specular lives on the Specular Mapping config.
        y = Row(c, y, "Lamp Specular Strength", (int)Math.Round(_cfg.Specular.LampStrength * 100f),
            0, 200, step: 1, scale: 100, "F2",
            x => { _cfg.Specular.LampStrength = x / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(new SpecularConfig().LampStrength * 100f), null);

        // Both cave sliders below are built whatever this toggle's state.
        y = Toggle(c, y, "Custom Cave Shadow Strength", v.CustomCaveShadowStrength,
            on => { _cfg.DynamicShadows.CustomCaveShadowStrength = on; _onChanged(_cfg); });
        y = Row(c, y, "Cave Dynamic Strength", (int)Math.Round(v.CaveStrength * 100f),
            0, 100, step: 5, scale: 100, "F2",
            x => { _cfg.DynamicShadows.CaveStrength = x / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.CaveStrength * 100f), null);
        y = Row(c, y, "Cave Placed Strength", (int)Math.Round(v.CavePlacedStrength * 100f),
            0, 100, step: 5, scale: 100, "F2",
            x => { _cfg.DynamicShadows.CavePlacedStrength = x / 100f; _onChanged(_cfg); return true; },
            (int)Math.Round(def.CavePlacedStrength * 100f), null);
    }

    /// <summary>Index of the supported size nearest (in log2) to the value, clamped to the supported range.</summary>
    private static int IndexOfResolution(int value)
    {
        // Clamps to 128..1024, takes log2, rounds to the nearest whole exponent and rebuilds the
        // power of two: 300 gives about 8.23, which rounds to 8, so 256 and index 1; 400 gives
        // about 8.64, which rounds to 9, so 512 and index 2.
        int snapped = 1 << (int)Math.Round(Math.Log2(Math.Clamp(value, Resolutions[0], Resolutions[^1])));
        for (int i = 0; i < Resolutions.Length; i++)
            if (Resolutions[i] == snapped) return i;
        // A rounded exponent from 7 to 10 always yields a listed size, so the loop always returns
        // first with this table.
        return Resolutions.Length - 1;
    }
}
