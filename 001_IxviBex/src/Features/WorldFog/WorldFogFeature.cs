/*
 * Supplies world fog uniforms to five shader programs and owns no GPU resources of its own.
 * PrepareFrame accumulates frame time and, at most every 0.05 seconds, recomputes three cached
 * vectors from the calendar and the ambient fog colour: a sun-side colour, an opposite-side colour
 * and a horizontal sun direction. WritePerFrame uploads those vectors plus the fade envelope.
 * WriteStatic reads the current config on each call and uploads the slider-derived values. The
 * vectors start with fixed values and are only overwritten by an update, so the programs always
 * receive usable colours, even before the first update.
 */
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.WorldFog;

/// <summary>
/// The cheap per-pixel world fog. It needs no GPU resources of its own: it only supplies the
/// fog colour and parameter uniforms to the target programs. It tints the distant world with
/// colours derived from the area's fog colour and the sun colour, which shift with the time
/// of day, adds a glow toward the sun and a sunset warmth.
/// </summary>
public sealed class WorldFogFeature : IModFeature, IUniformSource
{
    /// <summary>The programs the fog uniforms are written into.</summary>
    private static readonly EnumShaderProgram[] TargetPrograms =
    {
        EnumShaderProgram.Chunkopaque,
        EnumShaderProgram.Entityanimated,
        EnumShaderProgram.Chunktopsoil,
        EnumShaderProgram.Chunkliquid,
        EnumShaderProgram.Clouds,
    };

    private readonly ICoreClientAPI _capi;
    private readonly System.Func<ConfigLoader> _getConfig;

    // Mutable resolved uniform values, recomputed in PrepareFrame (throttled) and
    // consumed by WritePerFrame. Cached so a failed update still leaves valid values.
    private readonly Vec3f _colSun;
    private readonly Vec3f _colOpp;
    private readonly Vec3f _sunAz;
    private float _colorUpdateAccum;

    // Fog colours are recomputed at most this often (seconds), independent of the frame rate.
    private const float ColorUpdateInterval = 0.05f;


    public WorldFogFeature(ICoreClientAPI api, System.Func<ConfigLoader> getConfig)
    {
        _capi = api;
        _getConfig = getConfig;
        // These starting values stay in use until the first update, which only runs once the
        // interval has elapsed.
        _colSun = new Vec3f(1f, 0.9f, 0.3f);
        _colOpp = new Vec3f(0.3f, 0.4f, 0.62f);
        _sunAz = new Vec3f(1f, 0f, 0f);
    }

    public string Id => "worldfog";
    public bool IsEnabled(ConfigLoader c) => c.WorldFog.Enabled;

    /// <summary>WorldFog has no separate settings page of its own here.</summary>
    public GuiInterface Page => null;

    /// <summary>WorldFog renders as a uniform contribution rather than via its own render
    /// hook, so there is nothing to register.</summary>
    public void Register(ModContext ctx) { }

    public void Dispose() { /* no resources of its own */ }

    #region IUniformSource

    public EnumShaderProgram[] Targets => TargetPrograms;

    /// <summary>
    /// Resolves the sun / opposite fog colors and the sun direction from the current time of
    /// day, at most once per <see cref="ColorUpdateInterval"/>.
    /// </summary>
    public void PrepareFrame(float dt, Provider frame, float envelope)
    {
        // The accumulator is reset to zero, not reduced by the interval, so leftover time is
        // dropped. At 144 fps (dt about 0.0069 s) the update runs on every eighth frame.
        _colorUpdateAccum += dt;
        if (_colorUpdateAccum >= ColorUpdateInterval)
        {
            _colorUpdateAccum = 0f;
            UpdateFogColors();
        }
    }

    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
    {
        // Sun/opp fog colors and the sun azimuth are time-of-day resolved (PrepareFrame).
        // Intensity is the fade envelope.
        prog.Uniform("wf_ColSun", _colSun);
        prog.Uniform("wf_ColOpp", _colOpp);
        prog.Uniform("wf_SunAz", _sunAz);
        prog.Uniform("wf_Intensity", envelope);
    }

    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame)
    {
        WorldFogConfig cfg = _getConfig().WorldFog;
        // FallOff spreads the depth exponent falloff over the configured band
        // FallOff ~3 -> ~95% of FogDensity by FadeEnd.
        float fadeEnd = System.Math.Max(cfg.FadeStart + 1f, cfg.FadeEnd);
        // With the defaults, FadeStart 25 and FadeEnd 610 give 3 / 585 ≈ 0.0051. If FadeEnd is not
        // past FadeStart, fadeEnd becomes FadeStart + 1 and the falloff is 3, so the divisor never
        // reaches zero or goes negative.
        float falloff = 3f / System.Math.Max(1f, fadeEnd - cfg.FadeStart);
        // Sunscatter pow exponent: 1 .. 5 as the slider rises.
        float sunExp = 1f + 4f * GameMath.Clamp(cfg.SunScatter, 0f, 1f);

        // Default SunScatter 0.4 gives an exponent of 1 + 1.6 = 2.6; values outside 0..1 are
        // clamped first.
        prog.Uniform("wf_Density", cfg.Density);
        prog.Uniform("wf_FadeStart", cfg.FadeStart);
        prog.Uniform("wf_FallOff", falloff);
        prog.Uniform("wf_SunScatterExp", sunExp);
        prog.Uniform("wf_Saturation", cfg.Saturation);

        // These values come from the sliders only.
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Weighted brightness with green weighted most; the chroma boosts below scale each channel's
    /// distance from this value.
    /// </summary>
    private static float Luma(float r, float g, float b) => r * 0.2126f + g * 0.7152f + b * 0.0722f;

    /// <summary>
    /// Recomputes the sun / opposite fog colors from the current time of day. The blended
    /// fog colour is pushed toward stronger chroma, the sun side leans toward the sun colour
    /// and warms near the horizon, the opposite side stays cool, and both are dimmed with
    /// the daylight strength.
    /// </summary>
    private void UpdateFogColors()
    {
        try
        {
            IClientGameCalendar cal = _capi.World?.Calendar;
            // Without a world or calendar the cached colours stay as they were.
            if (cal == null) return;

            Vec3f sunPos = cal.SunPositionNormalized;
            // Each game value falls back to a fixed constant when null, so one missing source does
            // not stop the whole update.
            float sunY = sunPos != null ? sunPos.Y : 0.4f;
            Vec4f vanillaFog = _capi.Ambient?.BlendedFogColor;
            float vfR = vanillaFog != null ? vanillaFog.X : 0.55f;
            float vfG = vanillaFog != null ? vanillaFog.Y : 0.62f;
            float vfB = vanillaFog != null ? vanillaFog.Z : 0.72f;
            Vec3f sunColor = cal.SunColor;
            float scR = sunColor != null ? sunColor.X : 1f;
            float scG = sunColor != null ? sunColor.Y : 0.85f;
            float scB = sunColor != null ? sunColor.Z : 0.6f;

            // Warm factor: 1 at/below the horizon (sunset/sunrise), 0 once the sun is high.
            float horizonSat = 1f - GameMath.Clamp(sunY / 0.30f, 0f, 1f);
            // A sun height of 0.15 gives horizonSat 1 - 0.5 = 0.5. The larger of that and the
            // clamped SunsetMod becomes the warmth.
            float warm = System.Math.Max(GameMath.Clamp(cal.SunsetMod, 0f, 1f), horizonSat);
            // Scale with DayLightStrength so the fog colours darken at night.
            float dayGate = 0.2f + 0.8f * GameMath.Clamp(cal.DayLightStrength, 0f, 1f);

            // Boosted response: +70% chroma around the luma of the blended fog colour.
            float lumaFog = Luma(vfR, vfG, vfB);
            // With the fallback fog colour 0.55, 0.62, 0.72 the luma is about 0.612. Red becomes
            // about 0.506 and blue about 0.795, because each channel moves 1.7 times its offset
            // away from grey.
            float boostR = lumaFog + (vfR - lumaFog) * 1.7f;
            float boostG = lumaFog + (vfG - lumaFog) * 1.7f;
            float boostB = lumaFog + (vfB - lumaFog) * 1.7f;

            // Sun-facing: lean toward the sun color, warmer toward sunset.
            float dayFadeSun = dayGate * (1f + 0.25f * warm);
            // The sun side blends 55% toward the sun colour. Warmth then raises red by up to 35%
            // and lowers blue by up to 25%. dayGate runs from 0.2 with no daylight to 1.0 in full
            // daylight, and each channel is clamped to 0..1.
            _colSun.X = GameMath.Clamp((boostR + (scR - boostR) * 0.55f) * (1f + 0.35f * warm) * dayFadeSun, 0f, 1f);
            _colSun.Y = GameMath.Clamp((boostG + (scG - boostG) * 0.55f) * (1f + 0.05f * warm) * dayFadeSun, 0f, 1f);
            _colSun.Z = GameMath.Clamp((boostB + (scB - boostB) * 0.55f) * (1f - 0.25f * warm) * dayFadeSun, 0f, 1f);

            // Opposite (unlit / shadow) fog: cool and slightly more saturated than the boosted colour.
            float coolR = boostR * 0.7f, coolG = boostG * 0.82f, coolB = boostB * 1.2f;
            // Luma is taken again from the cooled colour, so the 1.25 boost spreads around its own
            // grey level. Warmth dims this side by up to 35% while it brightens the sun side.
            float lumaOpp = Luma(coolR, coolG, coolB);
            float dayFadeOpp = dayGate * (1f - 0.35f * warm);
            _colOpp.X = GameMath.Clamp((lumaOpp + (coolR - lumaOpp) * 1.25f) * dayFadeOpp, 0f, 1f);
            _colOpp.Y = GameMath.Clamp((lumaOpp + (coolG - lumaOpp) * 1.25f) * dayFadeOpp, 0f, 1f);
            _colOpp.Z = GameMath.Clamp((lumaOpp + (coolB - lumaOpp) * 1.25f) * dayFadeOpp, 0f, 1f);

            // Horizontal sun direction; kept unchanged while the sun is almost straight up or down.
            if (sunPos != null)
            {
                float sx = sunPos.X, sz = sunPos.Z;
                // A sun at x 0.3, z 0.4 gives length 0.5 and direction 0.6, 0, 0.8. Below 1e-4 the
                // previous direction is kept, which avoids dividing by almost zero.
                float hl = (float)System.Math.Sqrt(sx * sx + sz * sz);
                if (hl > 1.0e-4f) { _sunAz.X = sx / hl; _sunAz.Y = 0f; _sunAz.Z = sz / hl; }
            }
        }
        catch
        {
            // A transient calendar/ambient read failure keeps the last colours.
        }
    }
    #endregion
}
