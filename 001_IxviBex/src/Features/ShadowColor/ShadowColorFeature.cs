/*
 * Tints shadows toward the sky colour. Once per frame it derives a tint amount from the configured
 * strength, sun height, sky coverage, fog and sun visibility, and when that is above a small
 * threshold builds an RGB tint from the ratio of sky hue to ambient hue. The sky hue comes from a
 * lookup table built lazily from sky.png, with fixed fallback values when that fails.
 * WritePerFrame then gives sc_on and sc_tint to the programs in ProgramNames and WriteStatic gives
 * sc_debug; programs without those uniforms are skipped.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.ShadowColor;

public sealed class ShadowColorFeature : IModFeature, IUniformSource
{
    private static readonly EnumShaderProgram[] NoTargets = [];

    private static readonly string[] NamedPrograms = ["instanced"];

    /// <summary>Exponent of the hue ratio at full strength.</summary>
    private const float HueExponentAtFullStrength = 0.4f;

    /// <summary>
    /// Sky coverage at which the tint starts fading; also the floor of each normalized hue channel.
    /// </summary>
    private const float CoverageClear = 0.05f;

    /// <summary>Top of the coverage ramp, where the tint goes neutral.</summary>
    private const float CoverageOvercast = 0.8f;

    /// <summary>
    /// Fog density below which fog does not weaken the tint; at <see cref="FogOpaque"/> the tint is gone.
    /// </summary>
    private const float FogClear = 0.003f;

    /// <summary>
    /// Example: fog density 0.0075, halfway up the ramp, smooths to 0.5 and halves the tint.
    /// </summary>
    private const float FogOpaque = 0.012f;

    /// <summary>Sun elevation at which the tint reaches its full daylight weight.</summary>
    private const float SunHeightFull = 0.1f;

    /// <summary>
    /// Range each tint channel is clamped to after luma normalization.
    /// </summary>
    private const float MinTint = 0.25f;
    private const float MaxTint = 4f;

    /// <summary>Sky colour used when sky.png cannot be read.</summary>
    private const float FallbackSkyR = 0.74f;
    private const float FallbackSkyG = 0.98f;
    private const float FallbackSkyB = 1.98f;

    /// <summary>
    /// Sky colour by sun height, averaged over the hemisphere from sky.png.
    /// </summary>
    private float[]? _skyLut;
    private bool _skyLutTried;

    /// <summary>
    /// 33 rows cover sun height -1 to 1 in steps of 1/16.
    /// </summary>
    private const int SkyLutSize = 33;
    /// <summary>
    /// Vertical samples taken per column for each LUT row.
    /// </summary>
    private const int HemisphereSamples = 32;

    private readonly ICoreClientAPI _capi;
    private readonly Func<ConfigLoader> _getConfig;
    private readonly Vec3f _tint;
    private bool _on;

    public ShadowColorFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig)
    {
        _capi = api;
        _getConfig = getConfig;
        _tint = new Vec3f(1f, 1f, 1f);
    }

    public string Id => "shadowcolor";

    // Only runs while deferred lighting is usable.
    public bool IsEnabled(ConfigLoader c) => c.ShadowColor.Enabled && c.Deferred.Usable;

    public GuiInterface? Page => null;

    public void Register(ModContext ctx) { }
    public void Dispose() { }

    public EnumShaderProgram[] Targets => NoTargets;
    public string[] ProgramNames => NamedPrograms;

    /// <summary>
    /// Built once per frame rather than once per bind.
    /// </summary>
    public void PrepareFrame(float dt, Provider frame, float envelope)
    {
        float amount = envelope * FrameAmount(_getConfig().ShadowColor, frame);
        // At 0.001 or below the tint is off and not rebuilt, so _tint keeps the last built value.
        _on = amount > 0.001f;
        if (_on)
        {
            BuildTint(amount, frame.SunElevationSin);
        }
    }

    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame)
    {
        if (!prog.HasUniform("sc_debug"))
        {
            return;
        }

        ShadowColorConfig cfg = _getConfig().ShadowColor;
        // The debug view only shows while the feature is also enabled.
        prog.Uniform("sc_debug", cfg.Enabled && cfg.Debug ? 1 : 0);
    }

    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
    {
        if (!prog.HasUniform("sc_on"))
        {
            return;
        }

        // The tint is written even when off; sc_on carries the switch.
        prog.Uniform("sc_on", _on && envelope > 0f ? 1 : 0);
        prog.Uniform("sc_tint", _tint);
    }

    /// <summary>
    /// How much tint this frame gets, from strength, sun height, sky coverage, fog and sun visibility.
    /// </summary>
    private float FrameAmount(ShadowColorConfig cfg, Provider frame)
    {
        // No tint without shadow maps or with the camera underwater.
        if (ShaderProgramBase.shadowmapQuality <= 0 || frame.CameraInWater)
        {
            return 0f;
        }

        // Zero with the sun at or below the horizon, ramping to full as the sun rises to
        // SunHeightFull.
        float daylight = Smooth(0f, SunHeightFull, frame.SunElevationSin);
        if (daylight <= 0f)
        {
            return 0f;
        }

        // Example: coverage 0.425 sits midway in the ramp, smooths to 0.5, so this factor is 0.5.
        float overcast = 1f - Smooth(CoverageClear, CoverageOvercast, frame.SkyCoverage);
        float foggy = 1f - Smooth(FogClear, FogOpaque, _capi.Ambient?.BlendedFogDensity ?? 0f);

        return Math.Max(0f, cfg.Strength) * daylight * overcast * foggy * frame.SunVisibility;
    }

    /// <summary>
    /// tint = pow(hue(sky) / hue(ambient), a) per channel, with a growing with the amount,
    /// scaled back to unit luma and clamped.
    /// </summary>
    private void BuildTint(float amount, float sunElevationSin)
    {
        EnsureSkyLut();
        SkyColor(sunElevationSin, out float sr, out float sg, out float sb);
        Hue(ref sr, ref sg, ref sb);

        Vec3f? a = _capi.Render.AmbientColor;
        // A missing ambient colour counts as white.
        float ar = a?.X ?? 1f;
        float ag = a?.Y ?? 1f;
        float ab = a?.Z ?? 1f;
        Hue(ref ar, ref ag, ref ab);

        // The exponent grows with the amount: 0.4 at amount 1, 0.6 at the default strength of 1.5,
        // so a stronger setting moves further from neutral.
        float exponent = HueExponentAtFullStrength * amount;
        // Example: sky hue blue 1.6 over ambient hue blue 1.0 at exponent 0.4 gives about 1.21.
        float tr = MathF.Pow(sr / ar, exponent);
        float tg = MathF.Pow(sg / ag, exponent);
        float tb = MathF.Pow(sb / ab, exponent);

        // Luma is taken of tint times ambient hue, so after the division their product has luma 1
        // and the tint shifts colour without changing brightness.
        float luma = Luma(tr * ar, tg * ag, tb * ab);
        if (luma > 0.0001f)
        {
            tr /= luma;
            tg /= luma;
            tb /= luma;
        }

        // Clamped to 0.25–4.
        _tint.Set(
            Math.Clamp(tr, MinTint, MaxTint),
            Math.Clamp(tg, MinTint, MaxTint),
            Math.Clamp(tb, MinTint, MaxTint));
    }

    /// <summary>
    /// Normalized to luma 1, each channel floored at 0.05; a black colour becomes white.
    /// </summary>
    private static void Hue(ref float r, ref float g, ref float b)
    {
        // Example: (0.5, 0.5, 0.5) has luma 0.5 and becomes (1, 1, 1).
        float luma = Luma(r, g, b);
        if (luma < 0.0001f)
        {
            r = g = b = 1f;
            return;
        }

        // Each channel is floored at 0.05 so later ratios never divide by zero and the power never
        // reaches 0.
        r = Math.Max(r / luma, CoverageClear);
        g = Math.Max(g / luma, CoverageClear);
        b = Math.Max(b / luma, CoverageClear);
    }

    /// <summary>
    /// The sky colour at the given sun height.
    /// </summary>
    private void SkyColor(float sunY, out float r, out float g, out float b)
    {
        if (_skyLut == null)
        {
            r = FallbackSkyR;
            g = FallbackSkyG;
            b = FallbackSkyB;
            return;
        }

        // Maps sun height -1..1 to 0..32; for example 0.1 gives 17.6, so row 17 is blended 0.6
        // toward row 18.
        float position = Math.Clamp((sunY + 1f) * 0.5f, 0f, 1f) * (SkyLutSize - 1);
        // Capping at 31 keeps row + 1 in range; at sun height 1 this gives row 31 with t = 1,
        // which is exactly the last row.
        int row = Math.Min((int)position, SkyLutSize - 2);
        float t = position - row;
        int a = row * 3;
        int c = a + 3;
        r = _skyLut[a] + (_skyLut[c] - _skyLut[a]) * t;
        g = _skyLut[a + 1] + (_skyLut[c + 1] - _skyLut[a + 1]) * t;
        b = _skyLut[a + 2] + (_skyLut[c + 2] - _skyLut[a + 2]) * t;
    }

    private void EnsureSkyLut()
    {
        // Only one attempt is made, successful or not; on failure _skyLut stays null and SkyColor
        // uses the fallback.
        if (_skyLutTried)
        {
            return;
        }

        _skyLutTried = true;
        BitmapExternal? bitmap = null;
        try
        {
            IAsset? asset = _capi.Assets.TryGet(new AssetLocation("textures/environment/sky.png"), loadAsset: true);
            if (asset == null || (bitmap = _capi.Render.BitmapCreateFromPng(asset.Data)) == null)
            {
                return;
            }

            int w = bitmap.Width;
            int h = bitmap.Height;
            int[] pixels = bitmap.Pixels;
            float[] lut = new float[SkyLutSize * 3];

            for (int row = 0; row < SkyLutSize; row++)
            {
                // Each LUT row reads one column of sky.png, the left edge for sun height -1 and
                // the right edge for +1.
                int column = Math.Min(w - 1, (int)(row / (float)(SkyLutSize - 1) * w));
                double r = 0, g = 0, b = 0, total = 0;
                for (int i = 0; i < HemisphereSamples; i++)
                {
                    // The power spreads samples from the bottom row up to about 0.35 of the
                    // height, and weighting by p gives the higher samples more weight.
                    double p = (i + 0.5) / HemisphereSamples;
                    int v = Math.Min(h - 1, (int)(Math.Pow(1 - p, 0.25) * h));
                    // Pixels are packed ints read as red in bits 16–23, green 8–15 and blue 0–7.
                    int px = pixels[v * w + column];
                    r += ((px >> 16) & 0xff) * p;
                    g += ((px >> 8) & 0xff) * p;
                    b += (px & 0xff) * p;
                    total += p;
                }

                // Weighted average divided by 255 gives channels in 0..1.
                lut[row * 3] = (float)(r / total / 255.0);
                lut[row * 3 + 1] = (float)(g / total / 255.0);
                lut[row * 3 + 2] = (float)(b / total / 255.0);
            }

            _skyLut = lut;
        }
        catch (Exception ex)
        {
            // Failures only log a warning; the LUT stays null.
            _capi.Logger.Warning("[IxviBex] Shadow color: could not read sky.png (" + ex.Message + "), using the stock sky hue.");
        }
        finally
        {
            // The bitmap is disposed on every path, including the early return and exceptions.
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Hermite smoothstep, identical to the one in the specular feature.
    /// </summary>
    private static float Smooth(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Luma(float r, float g, float b)
        => r * 0.2126f + g * 0.7152f + b * 0.0722f;
}
