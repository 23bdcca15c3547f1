/*
 * Feeds the chunk top-soil shader its subsurface scattering uniforms. The per-frame part scales
 * the configured strength and gates the effect by sun height, sun visibility and drop shadow
 * intensity. The static part copies the cone shape and bloom scale from the SubSurface config. The
 * config is read through the getter on every call, so changed settings reach the shader on the
 * next write. Register and Dispose hold no work.
 */
using System;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;

namespace IxviBex.Features.SubSurface;

/// <summary>
/// Sets the subsurface scattering uniforms of the shaders it targets.
/// </summary>
public sealed class SubSurfaceFeature : IModFeature, IUniformSource
{
    /// <summary>
    /// The only program whose uniforms this feature writes.
    /// </summary>
    private static readonly EnumShaderProgram[] TargetPrograms = { EnumShaderProgram.Chunktopsoil };

    private readonly Func<ConfigLoader> _getConfig;

    public SubSurfaceFeature(Func<ConfigLoader> getConfig)
    {
        _getConfig = getConfig;
    }

    public string Id => "subsurface";
    public bool IsEnabled(ConfigLoader c) => c.SubSurface.Enabled;
    public GuiInterface? Page => null;
    public void Register(ModContext ctx) { }
    public void Dispose() { }

    public EnumShaderProgram[] Targets => TargetPrograms;

    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
    {
        // Fades in as the sun rises above the horizon.
        float dawn = Smoothstep(-0.05f, 0.45f, frame.SunPosition3D.Y);
        float visibility = frame.SunVisibility;
        // Rises with the drop shadow intensity.
        float gate = Smoothstep(0.05f, 0.25f, frame.DropShadowIntensity);
        prog.Uniform("tl_Strength", envelope * _getConfig().SubSurface.Strength);
        // A product of three factors in [0,1], so any one at zero shuts the effect off. For
        // example, sun Y 0.2 gives dawn 0.5; with visibility 1 and drop shadow 0.25 (gate 1), the
        // result is 0.5.
        prog.Uniform("tl_EnvGate", dawn * visibility * gate);
        prog.Uniform("tl_eyeOffset", frame.EyeOffset);
        // Half of the far shadow range.
        prog.Uniform("tl_ShadowReach", frame.ShadowRangeFar * 0.5f);

    }

    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame)
    {
        var c = _getConfig().SubSurface;
        prog.Uniform("tl_Power", c.SpotPower);
        prog.Uniform("tl_ConeMin", c.ConeMin);
        prog.Uniform("tl_ConeMinGrass", c.ConeMinGrass);
        prog.Uniform("tl_PowerGrass", c.SpotPowerGrass);
        prog.Uniform("tl_BloomScale", c.BloomScale);
    }

    private static float Smoothstep(float edge0, float edge1, float x)
    {
        // t is clamped to [0,1] before the cubic. For example, Smoothstep(0.05, 0.25, 0.15) gives
        // t 0.5, which returns 0.5.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
