/*
 * Plain settings with defaults. At capture time WaterEnvCubemap clamps Resolution to 32..512 and
 * UpdateRate to 0.01..1, and raises MinDistance to at least 1.
 */
using Newtonsoft.Json;
using Vintagestory.API.Client;

namespace IxviBex.Features.WaterShader.EnvCubemap;

/// <summary>
/// User-facing knobs for the water SSR reflection cubemap.
/// </summary>
public class WaterEnvCubemapConfig
{
    public bool Enabled { get; set; } = true;

    public int Resolution { get; set; } = 64;

    public float Strength { get; set; } = 0.8f;

    public float MinDistance { get; set; } = 24f;

    public float UpdateRate { get; set; } = 0.15f;
}
