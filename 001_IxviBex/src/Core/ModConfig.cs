/*
 * Reads the add-on's settings through the game's mod-config loader and makes sure every feature
 * section exists. LoadOwn performs the load and passes any result to Normalize. Normalize fills
 * each missing section with a freshly constructed default and returns the same object. Load
 * failures are logged and turned into null, so callers must handle a null result.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxviBex.Features.Bloom;
using IxviBex.Features.BlockLight;
using IxviBex.Features.CloudShadows;
using IxviBex.Features.ColorGrading;
using IxviBex.Features.Deferred;
using IxviBex.Features.DynamicShadows;
using IxviBex.Features.GodRays;
using IxviBex.Features.GTAO;
using IxviBex.Features.LensFlare;
using IxviBex.Features.MechShadows;
using IxviBex.Features.Overexposure;
using IxviBex.Features.ShadowColor;
using IxviBex.Features.SpecularMapping;
using IxviBex.Features.SubSurface;
using IxviBex.Features.SunShadows;
using IxviBex.Features.VolumetricFog;
using IxviBex.Features.WaterRipples;
using IxviBex.Features.WaterShader;
using IxviBex.Features.WaterShader.EnvCubemap;
using IxviBex.Features.WorldFog;

namespace IxviBex.Core;

public static class ModConfig
{
    private const string ConfigFilename = "ixvibex.json";

    /// <summary>
    /// Returns null both when the loader yields nothing and when it throws; a non-null result has
    /// every section that Normalize checks set.
    /// </summary>
    public static ConfigLoader? LoadOwn(Vintagestory.API.Client.ICoreClientAPI api)
    {
        try
        {
            var cfg = api.LoadModConfig<ConfigLoader>(ConfigFilename);
            return cfg is null ? null : Normalize(cfg);
        }
        catch (Exception e)
        {
            // Only the exception message is logged, not the stack trace, and the exception is not
            // rethrown.
            api.Logger.Warning($"[IxviBex] Failed to load config: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Changes the passed object in place: sections already present, even partly filled ones, are
    /// kept; only null sections are replaced.
    /// </summary>
    internal static ConfigLoader Normalize(ConfigLoader cfg)
    {
        cfg.SubSurface ??= new SubSurfaceConfig();
        cfg.WorldFog ??= new WorldFogConfig();
        cfg.LensFlare ??= new LensFlareConfig();
        cfg.VolumetricFog ??= new VolumetricFogConfig();
        cfg.Specular ??= new SpecularConfig();
        cfg.Water ??= new WaterConfig();
        // Must come after the Water line, since Cubemap is reached through Water and would throw
        // if Water were still null.
        cfg.Water.Cubemap ??= new WaterEnvCubemapConfig();
        cfg.WaterRipples ??= new WaterRippleConfig();
        cfg.Bloom ??= new BloomConfig();
        cfg.Gtao ??= new GtaoConfig();
        cfg.GodRays ??= new GodRaysConfig();
        cfg.ColorGrading ??= new ColorGradingConfig();
        cfg.MechShadows ??= new MechShadowConfig();
        cfg.Deferred ??= new DeferredConfig();
        cfg.BlockLight ??= new BlockLightConfig();
        cfg.Overexposure ??= new OverexposureConfig();
        cfg.DynamicShadows ??= new DynamicShadowsConfig();
        cfg.SunShadows ??= new SunShadowsConfig();
        cfg.ShadowColor ??= new ShadowColorConfig();
        cfg.CloudShadows ??= new CloudShadowsConfig();
        cfg.Profiler ??= new ProfilerConfig();
        cfg.Core ??= new CoreConfig();
        return cfg;
    }
}
