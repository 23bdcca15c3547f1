/*
 * Holds the bloom settings with their defaults: on, threshold 0.5, intensity 0.6 and radius 0.9.
 * Each value is a plain property that the bloom code reads and the settings pages write.
 */
namespace IxviBex.Features.Bloom;

public class BloomConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>Brightness at which bloom begins as 0..1 linear.</summary>
    public float Threshold { get; set; } = 0.50f;
    /// <summary>How strongly the bloom is added back in, as 0..1.</summary>
    public float Intensity { get; set; } = 0.60f;
    /// <summary>How far the bloom spreads before dissipating. Larger spreads light further and creates thicker, softer halos around bright areas; 
    /// Also larger resources take longer to render.</summary>
    public float Radius { get; set; } = 0.9f;
}
