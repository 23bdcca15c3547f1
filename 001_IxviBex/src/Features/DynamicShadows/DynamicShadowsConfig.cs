/*
 * Holds this feature's settings as plain properties with defaults; the renderer reads them through
 * its config loader every frame, so edits apply on the next frame. The limits are not enforced
 * here. RenderFrame clamps MaxPlacedLights and RefreshBudget to 1..MaxLightsCeiling and
 * HandheldLightCount to 1..MaxHandheldLights, and it holds HandSideOffset to 0..0.2. A kind whose
 * switch is off contributes no lights at all, whatever its count says. Tier distances, fade times
 * and refresh intervals are converted per frame, using the renderer's smoothed frame time where a
 * duration becomes a frame count.
 */
namespace IxviBex.Features.DynamicShadows;

/// <summary>
/// The settings this component takes from the shared configuration file.
/// </summary>
public class DynamicShadowsConfig
{
    #region Limits

    /// <summary>What the light table, the cube lookup and every shader array are sized at;
    /// 'Max placed light shadows' clamps to it.</summary>
    public const int MaxLightsCeiling = 384;

    /// Smallest allowed shadow radius, in blocks.
    public const int MinRadiusBlocks = 32;

    /// Largest allowed shadow radius, in blocks.
    public const int MaxRadiusBlocks = 384;

    /// The cap on how many handheld lights cast at once.
    public const int MaxHandheldLights = 32;

    /// The cap on how many entity shadows may be drawn.
    public const int MaxEntityShadowCount = 32;

    /// The cap on the sideways offset of handheld lights.
    public const float MaxHandSideOffset = 0.2f;
    #endregion

    #region Debug

    /// <summary>
    /// Sent to the relight pass as dl_debug, as 1 when on and 0 when off.
    /// </summary>
    public bool Debug { get; set; }

    /// <summary>
    /// Takes effect only while the global IxviBexSystem debug switch is also on; it then enables
    /// the debug view of the unshadowed light volume.
    /// </summary>
    public bool DebugUnshadowedLight { get; set; }

    /// <summary>
    /// Together with the global debug switch, turns on ShadowProfile logging, which gates both the
    /// per-frame profile and the pipeline state and allocation lines.
    /// </summary>
    public bool DebugProfileLog { get; set; }
    #endregion

    #region Shadows

    /// <summary>Master switch for the whole feature.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Handheld lights cast shadows.</summary>
    public bool HandheldLightShadows { get; set; } = true;

    /// <summary>How many handheld lights cast at once.</summary>
    public int HandheldLightCount { get; set; } = 2;

    /// <summary>Placed light sources (torches, campfires, ...) cast.</summary>
    public bool PlacedLightShadows { get; set; } = true;

    /// <summary>Grass and grass-like geometry casts, waving with the wind.</summary>
    public bool GrassShadows { get; set; } = true;

    /// <summary>Shadows follow the wind animation; off keeps them still.</summary>
    public bool AnimatedShadows { get; set; } = true;

    /// <summary>Entities cast shadows.</summary>
    public bool EntityShadows { get; set; } = true;

    /// <summary>Players cast shadows.</summary>
    public bool PlayerShadows { get; set; } = true;

    /// <summary>
    /// Counts toward drawing entity casters only when EntityCaster reports item support and the
    /// entity caster is ready.
    /// </summary>
    public bool ItemShadows { get; set; } = true;

    /// <summary>Distance cap in blocks.</summary>
    public int RadiusBlocks { get; set; } = 192;

    /// <summary>Higher resolution means less aliasing along shadow edges, at GPU cost.</summary>
    public int Resolution { get; set; } = 256;

    /// <summary>Placed light cap on top of 'Handheld light count'.</summary>
    public int MaxPlacedLights { get; set; } = 192;

    /// <summary>How many entity shadows may be drawn.</summary>
    public int EntityShadowCount { get; set; } = 16;

    /// <summary>Uses the cave strengths below instead of the open-air ones.</summary>
    public bool CustomCaveShadowStrength { get; set; }

    /// <summary>Shadow darkness in caves, for handheld and placed lights.</summary>
    public float CaveStrength { get; set; } = 0.75f;

    /// <summary>Same in caves, for placed-light (torch, campfire, ...) shadows.</summary>
    public float CavePlacedStrength { get; set; } = 0.75f;
    #endregion

    #region Rendering performance

    /// <summary>How many cube redraws the refresh queue may consume per frame.</summary>
    public int RefreshBudget { get; set; } = 4;

    /// <summary>How many cubes one frame of chunk changes may queue at most.</summary>
    public int WorldChangeRedrawsPerFrame { get; set; } = 1;

    /// <summary>How long, in seconds, a distant world change may wait before its cube is
    /// redrawn.</summary>
    public float DistantWorldChangeInterval { get; set; } = 1f;

    /// <summary>How many fresh far cubes may be drawn per frame.</summary>
    public int FarFreshCubesPerFrame { get; set; } = 2;

    /// <summary>Radius, in blocks, around a light within which fluid is looked for.</summary>
    public int FluidRadius { get; set; } = 6;

    /// <summary>Distance, in blocks, within which fluid near lights is taken into account.</summary>
    public int FluidViewDistance { get; set; } = 12;
    #endregion

    #region Shading

    /// <summary>How soft the shadow edges are.</summary>
    public float ShadowSoftness { get; set; } = 2.5f;

    /// <summary>Frames between redraws of cubes whose shadows animate.</summary>
    public int AnimatedShadowInterval { get; set; } = 2;

    /// <summary>Players within this distance of the camera get their shadows at the full rate.</summary>
    public int PlayerFullRateRadius { get; set; } = 24;

    /// <summary>
    /// Refreshes per second, turned into a frame interval by FramesPerRefresh; zero or less means
    /// every frame. Example: 60 at 144 fps gives round(2.4) = 2 frames; at 30 fps, round(0.5) is 0,
    /// which is raised to 1.
    /// </summary>
    public float EntityShadowRate { get; set; } = 60f;

    /// <summary>Distance (blocks) separating the near tier from the mid tier.</summary>
    public int NearTierDistance { get; set; } = 24;

    /// <summary>Distance (blocks) separating the mid tier from the far tier.</summary>
    public int MidTierDistance { get; set; } = 64;

    /// <summary>How many lights the near tier allows.</summary>
    public int NearTierLights { get; set; } = 16;

    /// <summary>How many fit in the mid tier.</summary>
    public int MidTierLights { get; set; } = 32;

    /// <summary>How long a light takes to fade in when its tier changes, so it does not pop.
    /// Set to 0 for the pop behaviour.</summary>
    public float TierFadeSeconds { get; set; } = 0.2f;

    /// <summary>Shadows are received by transparent geometry too.</summary>
    public bool TransparentReceivers { get; set; }
    #endregion

    #region Forward-offset placement for the hands' lights

    /// <summary>Upward offset (blocks) for a handheld light's position.</summary>
    public float HeightOffset { get; set; } = 1.2f;

    /// <summary>How far the <b>lights'</b> shadows may shift sideways, in blocks; clamped to
    /// <see cref="MaxHandSideOffset"/>.</summary>
    public float HandSideOffset { get; set; } = 0.15f;

    /// <summary>How long shadow strength takes to fade between its open-sky and underground
    /// values.</summary>
    public float CaveFadeSeconds { get; set; } = 1f;

    /// <summary>Shadow darkness in the open, for handheld lights.</summary>
    public float Strength { get; set; } = 0.75f;

    /// <summary>Shadow darkness in the open, for placed lights.</summary>
    public float PlacedStrength { get; set; } = 0.5f;

    /// <summary>How many entities may cast from lights.</summary>
    public int EntityLightCount { get; set; } = 24;

    /// <summary>How many dropped items may cast shadows.</summary>
    public int DroppedItemShadowCount { get; set; } = 8;
    #endregion
}
