/*
 * Holds the water reflection settings edited on the water settings page. A reset restores the
 * defaults by building a new instance, which also brings a fresh cubemap section.
 */
namespace IxviBex.Features.WaterShader;

/// <summary>Configuration for the water effect (master toggle + reflection look).</summary>
public class WaterConfig
{
    /// <summary>
    /// Unlike the world fog, water reflections default to on, so a reset leaves them switched on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Reflection strength.</summary>
    public float Strength { get; set; } = 0.8f;

    /// <summary>SSR ray-march steps (quality vs cost).</summary>
    public int Steps { get; set; } = 16;

    /// <summary>Downsampling factor of the reflection buffer (higher is cheaper and softer).</summary>
    public int Downsample { get; set; } = 6;

    /// <summary>Surface ripple distortion amount.</summary>
    public float Distortion { get; set; } = 0.4f;

    /// <summary>Saturation of the reflected scene colour. 1 leaves colour unchanged.</summary>
    public float LandSaturation { get; set; } = 1.3f;

    /// <summary>Micro-grain intensity.</summary>
    public float Grain { get; set; } = 0.1f;

    /// <summary>SSR resolve blur (0 = sharp, higher is blurrier).</summary>
    public float Blur { get; set; } = 0.4f;

    /// <summary>Temporal anti-aliasing on the reflection.</summary>
    public bool Taa { get; set; } = true;

    /// <summary>
    /// Debug-only visualisation of the reflection pass; its settings row is shown only in
    /// debug mode. Defaults OFF.
    /// </summary>
    public bool Debug { get; set; } = false;

    /// <summary>Environment cubemap fallback, configured on the water settings page.</summary>
    public Features.WaterShader.EnvCubemap.WaterEnvCubemapConfig Cubemap { get; set; } = new();
}
