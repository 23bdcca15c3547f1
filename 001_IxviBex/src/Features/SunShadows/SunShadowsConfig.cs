/*
 * Holds the sun-shadow settings and their defaults, and is serialized with Newtonsoft.Json. The
 * settings page edits these values, and the terrain caster reads the solid-shader choice and the
 * sort flag on every draw.
 */
using Newtonsoft.Json;

namespace IxviBex.Features.SunShadows;

public class SunShadowsConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>Obsolete alias of DetailShadows; kept so configs written by older builds of this
    /// version still deserialize.</summary>
    [JsonProperty] public bool CloseUpShadows { set => DetailShadows = value; }
    public bool DetailShadows { get; set; } = true;
    /// <summary>
    /// The distance levels are slider indices, not block counts. The settings page clamps them to
    /// 0..MaxDistanceLevel and turns them into radii through SunShadowRenderer.
    /// </summary>
    public int DetailDistanceLevel { get; set; } = 0;
    public bool DistantShadows { get; set; } = true;
    public int MidDistanceLevel { get; set; } = 0;
    public bool HighPrecisionDepth { get; set; }
    public int NearRange { get; set; } = 16;
    public int FarRange { get; set; } = 96;
    public float DistantBuildBudgetMs { get; set; } = 1f;
    public bool CullToView { get; set; } = true;
    public int NearSunwardDepth { get; set; } = 100;
    public int FarSunwardDepth { get; set; } = 16;
    public int CasterReach { get; set; } = 160;
    public bool DepthOnlySolids { get; set; } = true;      // the chunksunshadowdepth caster shader
    public bool SortFrontToBack { get; set; } = true;
    public float Softness { get; set; }
    public bool ColoredGlass { get; set; } = true;
    /// <summary>
    /// Strength and saturation are stored as floats but edited as integers: strength times 100
    /// within 0..400, and saturation times 10 within 10..160.
    /// </summary>
    public float ColoredGlassStrength { get; set; } = 1f;
    public float ColoredGlassSaturation { get; set; } = 10f;
    public bool DebugColoredGlass { get; set; }
    public bool DebugColoredGlassProfile { get; set; }
    public const int MaxDistanceLevel = 2;
    public const int MinNearRange = 8;
    public const int MinFarRange = 32;
}
