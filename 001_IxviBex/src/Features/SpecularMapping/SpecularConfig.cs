/*
 * Holds the user settings for specular highlights: on/off, sun highlight strength, lamp multiplier
 * (slider capped at MaxLampStrength), bloom scale and whether factory maps win over the composite.
 */
namespace IxviBex.Features.SpecularMapping;

public class SpecularConfig
{
    /// <summary>Upper bound of the lamp strength slider.</summary>
    public const float MaxLampStrength = 2f;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Multiplies the sun highlight strength every frame; the settings slider spans 0 to 1.
    /// </summary>
    public float Strength { get; set; } = 1.0f;

    /// <summary>
    /// Multiplier on the lamp light published by <see cref="SpecularFeature.PrepareFrame"/>. 0 switches that off.
    /// Only used while dynamic shadows and deferred lighting are on.
    /// </summary>
    public float LampStrength { get; set; } = 1f;

    public float BloomScale { get; set; } = 3.7f;

    /// <summary>
    /// Factory specular maps override the composite when on; off (default) keeps the composite.
    /// </summary>
    public bool PrioritizeFactoryMaps { get; set; }
}
