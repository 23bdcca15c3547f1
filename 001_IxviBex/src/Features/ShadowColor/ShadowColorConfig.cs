/*
 * Stores the shadow tint settings: on/off, strength and a debug view flag.
 */
namespace IxviBex.Features.ShadowColor;

public class ShadowColorConfig
{
    public bool Enabled { get; set; } = true;

    public float Strength { get; set; } = 1.5f;

    /// <summary>
    /// Shows the sky weight as greyscale instead of tinting anything. Only offered while debug mode is on.
    /// </summary>
    public bool Debug { get; set; }
}
