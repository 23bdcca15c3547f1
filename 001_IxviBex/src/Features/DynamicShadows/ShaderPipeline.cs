/*
 * Sizes shared by the dynamic-shadow shaders and the C# tables that feed them.
 */
namespace IxviBex.Features.DynamicShadows;

internal static class ShaderPipeline
{
    /// <summary>Cube slots across all tiers. The per-light arrays share this size, so it equals the light
    /// ceiling the light table and the shader arrays are sized at.</summary>
    internal const int CubeSlotCapacity = DynamicShadowsConfig.MaxLightsCeiling;
}
