namespace IxviBex.Features.SubSurface;

/// <summary>
/// Subsurface scattering settings: the strength of the added light and the shape of the
/// two spot cones, one for ordinary blocks and one for grass.
///
/// Both cones are ordinary spots in cosine form: ConeMin sets where the full gain
/// begins, Power steepens the fade.
/// </summary>
public class SubSurfaceConfig
{
    /// <summary>The whole effect.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Overall scale on the added light.</summary>
    public float Strength { get; set; } = 1.3f;

    /// <summary>Exponent of the ordinary cone.</summary>
    public float SpotPower { get; set; } = 3.0f;

    /// <summary>Where the ordinary cone's full gain begins, as a cosine in [0,1): at 0.65 that is about 49 degrees.</summary>
    public float ConeMin { get; set; } = 0.65f;

    /// <summary>Where the grass cone's full gain begins, as a cosine.</summary>
    public float ConeMinGrass { get; set; } = 0.3f;

    /// <summary>Exponent of the grass cone.</summary>
    public float SpotPowerGrass { get; set; } = 10.0f;

    /// <summary>Scale applied to the bloom contribution of the added light.</summary>
    public float BloomScale { get; set; } = 5f;
}
