namespace IxviBex.Features.WorldFog;

/// <summary>The cheap per-pixel world fog (distance-based, derived from the scene color and depth).</summary>
public class WorldFogConfig
{
    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Maximum fog opacity.</summary>
    public float Density { get; set; } = 0.43f;

    /// <summary>Distance (blocks) at which fog begins.</summary>
    public float FadeStart { get; set; } = 25;

    /// <summary>Distance (blocks) at which fog has reached roughly 95% of its maximum density.</summary>
    public float FadeEnd { get; set; } = 610;

    /// <summary>Saturation of the distant terrain tint (1 keeps its colour, 0 is greyscale).</summary>
    public float Saturation { get; set; } = 1.2f;

    /// <summary>Shapes the glow toward the sun (0..1, mapped to an exponent of 1..5).</summary>
    public float SunScatter { get; set; } = 0.4f;
}
