/*
 * Gathers the settings of every visual effect, plus profiler and core settings, into one object
 * with one section per feature. Each section is a read-write property, so a whole section can be
 * replaced at once.
 */
using System.Text.Json;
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
using IxviBex.Features.WorldFog;

namespace IxviBex.Core;

/// <summary>
/// Every section is built with its defaults at construction, so none is null unless it is set to
/// null. A serializer that assigns only the sections it finds leaves the others at their defaults.
/// </summary>
public class ConfigLoader
{
    public SubSurfaceConfig SubSurface { get; set; } = new();
    public WorldFogConfig WorldFog { get; set; } = new();
    public LensFlareConfig LensFlare { get; set; } = new();
    public VolumetricFogConfig VolumetricFog { get; set; } = new();
    public SpecularConfig Specular { get; set; } = new();
    public WaterConfig Water { get; set; } = new();
    public WaterRippleConfig WaterRipples { get; set; } = new();
    public BloomConfig Bloom { get; set; } = new();
    public GtaoConfig Gtao { get; set; } = new();
    public GodRaysConfig GodRays { get; set; } = new();
    public ColorGradingConfig ColorGrading { get; set; } = new();
    public MechShadowConfig MechShadows { get; set; } = new();
    public DeferredConfig Deferred { get; set; } = new();
    public BlockLightConfig BlockLight { get; set; } = new();
    public OverexposureConfig Overexposure { get; set; } = new();
    public DynamicShadowsConfig DynamicShadows { get; set; } = new();
    public SunShadowsConfig SunShadows { get; set; } = new();
    public ShadowColorConfig ShadowColor { get; set; } = new();
    public CloudShadowsConfig CloudShadows { get; set; } = new();
    public ProfilerConfig Profiler { get; set; } = new();
    public CoreConfig Core { get; set; } = new();
}
