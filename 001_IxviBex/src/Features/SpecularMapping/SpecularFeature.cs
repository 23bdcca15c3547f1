/*
 * Drives the specular effect: builds or unloads the specular atlas as block textures load and
 * settings change, computes sun and lamp strengths each frame, and hands them with camera and sun
 * positions to SpecularBindPatch. PrepareFrame is the per frame entry; it arms or disarms the
 * atlas, rebuilds it when the factory-map preference flips, retracks the six programs and
 * publishes the frame. Shader reloads retrack the programs so the patch resolves locations against
 * the new GL ids. Bloom scale travels separately through PublishStatics at registration and on
 * every config change.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.SpecularMapping;

/// <summary>
/// Owns everything specular: builds the specular atlas, tracks the programs that
/// <see cref="SpecularBindPatch"/> serves and publishes the per frame values to it.
/// </summary>
public sealed class SpecularFeature : IModFeature, IUniformSource
{
    private static readonly EnumShaderProgram[] NoTargets = [];

    public string Id => "specular";
    public bool IsEnabled(ConfigLoader c) => c.Specular.Enabled;

    public GuiInterface? Page => null;

    /// <summary>
    /// Sun height band for the fade: at Y 0 or below the sun highlight is off, from 0.3 up it is
    /// full, smoothstepped in between.
    /// </summary>
    private const float SunFadeLowY = 0f;
    private const float SunFadeHighY = 0.3f;

    private readonly ICoreClientAPI _capi;
    private readonly Func<ConfigLoader> _getConfig;
    private readonly SpecularAtlasBuilder _atlas;
    private ModSystemFpHands? _fpHands;
    /// <summary>
    /// Enabled value from the previous frame, so PrepareFrame arms only on the off-to-on edge.
    /// </summary>
    private bool _prevEnabled;
    /// <summary>
    /// Preference the current atlas was built with; compared every frame to spot a flip.
    /// </summary>
    private bool _builtFactoryFirst;

    private readonly Vec3f _cameraPos = new();
    private float _strength, _lampStrength;

    /// <summary>The lamp strength that <see cref="PrepareFrame"/> last computed.</summary>
    internal float LampStrength => _lampStrength;

    public SpecularFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig)
    {
        _capi = api;
        _getConfig = getConfig;
        _atlas = new SpecularAtlasBuilder(api);
        _prevEnabled = getConfig().Specular.Enabled;
    }

    public void Register(ModContext ctx)
    {
        _fpHands = ((ICoreAPI)ctx.Api).ModLoader.GetModSystem<ModSystemFpHands>(true);
        SpecularBindPatch.PublishStatics(_getConfig().Specular.BloomScale);
        // The atlas is built only from this event onward, once block textures exist.
        ctx.Api.Event.BlockTexturesLoaded += OnBlockTexturesLoaded;

        ctx.Api.Event.ReloadShader += OnReloadShader;
    }

    public void OnConfigChanged(ConfigLoader c) => SpecularBindPatch.PublishStatics(c.Specular.BloomScale);

    public void Dispose()
    {
        _capi.Event.BlockTexturesLoaded -= OnBlockTexturesLoaded;
        _capi.Event.ReloadShader -= OnReloadShader;
        Disarm();
        SpecularBindPatch.Reset();
    }

    private bool OnReloadShader()
    {
        // Keeps programs tracked while anything may still be drawn; otherwise clears them so the
        // postfix takes its fast path.
        if (SpecularBindPatch.Active || _strength > 0f || _lampStrength > 0f)
        {
            TrackPrograms();
        }
        else
        {
            SpecularBindPatch.Untrack();
        }

        return true;
    }

    private void OnBlockTexturesLoaded()
    {
        // The old atlas is always unloaded first; a new one is built only while enabled.
        Disarm();
        if (_getConfig().Specular.Enabled)
        {
            Arm();
        }
    }

    private void Arm()
    {
        // Without engine support nothing is built and Active stays false.
        if (!EngineCompat.IsAvailable(ModFeature.Specular))
        {
            return;
        }

        _builtFactoryFirst = _getConfig().Specular.PrioritizeFactoryMaps;
        _atlas.Build(_builtFactoryFirst);
        // Active follows whether Build succeeded, so a failed build leaves the postfix binding
        // nothing.
        SpecularBindPatch.Active = _atlas.Built;
    }

    private void Disarm()
    {
        SpecularBindPatch.Active = false;
        _atlas.Unload();
    }

    public EnumShaderProgram[] Targets => NoTargets;

    // No prepare hook targets this feature; its uniforms go through SpecularBindPatch.
    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }

    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope) { }

    public void PrepareFrame(float dt, Provider frame, float envelope)
    {
        ConfigLoader cfg = _getConfig();
        SpecularConfig sp = cfg.Specular;

        // Enabling arms at once; disabling unloads only after the envelope has reached 0 and an
        // atlas exists.
        if (sp.Enabled && !_prevEnabled)
        {
            Arm();
        }
        else if (!sp.Enabled && envelope <= 0f && _atlas.Built)
        {
            Disarm();
        }

        _prevEnabled = sp.Enabled;

        // A Prioritize flip only changes which candidate wins, and candidates are chosen during Build.
        if (sp.Enabled && _atlas.Built && sp.PrioritizeFactoryMaps != _builtFactoryFirst)
        {
            Disarm();
            Arm();
        }

        if (SpecularBindPatch.Active)
        {
            _atlas.MirrorLateInserts();
        }

        // Both strengths restart at 0 every frame and stay there underwater or with the atlas
        // inactive.
        _strength = _lampStrength = 0f;
        if (SpecularBindPatch.Active && !frame.CameraInWater)
        {
            // Example: envelope 1, Strength 1, sun Y 0.15 gives smoothstep 0.5, and with sun
            // visibility 0.8 the strength is 0.4.
            _strength = envelope * sp.Strength
                * Smoothstep(SunFadeLowY, SunFadeHighY, frame.SunPosition3D.Y)
                * frame.SunVisibility;

            if (cfg.DynamicShadows.Enabled && cfg.Deferred.Usable)
            {
                // Lamp light needs dynamic shadows and usable deferred lighting; a negative
                // setting counts as 0.
                _lampStrength = envelope * Math.Max(0f, sp.LampStrength);
            }
        }

        // Must run even at 0 strength: otherwise stale camera position lingers while faded out.
        UpdateCameraPos(frame);
        TrackPrograms();

        // The map flag is 1 when either light source is on, so lamp light still works when the sun
        // term is 0.
        float mapOn = _strength > 0f || _lampStrength > 0f ? 1f : 0f;
        SpecularBindPatch.PublishFrame(_strength, mapOn, _cameraPos, frame.SunPosition3D);
    }

    private void TrackPrograms()
    {
        // Slot order matches the SpecularBindPatch constants; the first-person shaders come out
        // null when the hands mod system or its shaders are missing, which clears those slots.
        SpecularBindPatch.Track(SpecularBindPatch.Chunkopaque, Engine(EnumShaderProgram.Chunkopaque));
        SpecularBindPatch.Track(SpecularBindPatch.Chunktopsoil, Engine(EnumShaderProgram.Chunktopsoil));
        SpecularBindPatch.Track(SpecularBindPatch.Entityanimated, Engine(EnumShaderProgram.Entityanimated));
        SpecularBindPatch.Track(SpecularBindPatch.Standard, Engine(EnumShaderProgram.Standard));
        SpecularBindPatch.Track(SpecularBindPatch.FpHands, _fpHands?.fpModeHandShader as ShaderProgramBase);
        SpecularBindPatch.Track(SpecularBindPatch.FpItems, _fpHands?.fpModeItemShader as ShaderProgramBase);
    }

    private ShaderProgramBase? Engine(EnumShaderProgram which)
        => _capi.Render.GetEngineShader(which) as ShaderProgramBase;

    /// <summary>
    /// Derives the camera position from the camera matrix: with rotation R and translation t,
    /// the position is -R^T * t. Falls back to the frame's eye offset without a matrix.
    /// </summary>
    private void UpdateCameraPos(Provider frame)
    {
        float[]? m = _capi.Render.CameraMatrixOriginf;
        if (m == null)
        {
            Vec3f o = frame.EyeOffset;
            _cameraPos.Set(o.X, o.Y, o.Z);
            return;
        }

        // Elements 12 to 14 hold the translation and each triple 0-2, 4-6, 8-10 is a column of R,
        // so each line is a column of R dotted with t, a row of -R^T * t.
        float tx = m[12], ty = m[13], tz = m[14];
        _cameraPos.X = -(m[0] * tx + m[1] * ty + m[2] * tz);
        _cameraPos.Y = -(m[4] * tx + m[5] * ty + m[6] * tz);
        _cameraPos.Z = -(m[8] * tx + m[9] * ty + m[10] * tz);
    }

    /// <summary>
    /// Writes the same strength, eye position and bloom scale to a given program by name, outside
    /// the bind patch.
    /// </summary>
    public void PushDeferredUniforms(IShaderProgram prog)
    {
        prog.Uniform("specularStrength", _strength);
        prog.Uniform("sm_eyeOffset", _cameraPos);
        prog.Uniform("sm_BloomScale", _getConfig().Specular.BloomScale);
    }

    /// <summary>
    /// Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, 3t² − 2t³ between.
    /// </summary>
    private static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
