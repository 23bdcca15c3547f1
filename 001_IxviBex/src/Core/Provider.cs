/*
 * Samples the sun, shadow, camera and player state from the client API and exposes it through
 * read-only properties. EnsureUpdated is the single entry point: it compares the in-world elapsed
 * milliseconds with the last token, then updates the sun values, eye offset, water flag and
 * underground flag, and finally advances sun occlusion with the freshly normalized sun direction.
 * The vectors are allocated once and overwritten in place, so a caller holding a returned Vec3f
 * sees each new frame's values. When an engine read fails or returns null, the code either keeps
 * the previous values or falls back to false.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

public sealed class Provider
{
    private readonly ICoreClientAPI _capi;
    private readonly SunOcclusion _sunOcclusion;
    public Provider(ICoreClientAPI api)
    {
        _capi = api;
        _sunPosition3D = new Vec3f();
        // Points straight up until the first usable sun vector arrives, so the direction is never
        // zero-length.
        _sunDirNormalized = new Vec3f(0f, 1f, 0f);
        _eyeOffset = new Vec3f();
        // This is the starting elevation, used until the calendar's sun position has been read.
        _sunElevationSin = 0.4f;
        _sunOcclusion = new SunOcclusion(api);
        //-1 so the first EnsureUpdated of the session always runs the refresh
        _lastFrameToken = -1L;
    }

    //Unit-length copy of SunPosition3D, refreshed each frame.
    private readonly Vec3f _sunDirNormalized;

    /// <summary>Current world-to-eye translation, taken from the player entity's <c>LocalEyePos</c>.</summary>
    private readonly Vec3f _eyeOffset;
    private bool _cameraInWater;

    /// <summary>The player's sun light level is <see cref="UndergroundSunLight"/> or less: the scene is an interior or a cave.
    /// Set by <see cref="UpdatePlayerUnderground"/>.</summary>
    private bool _playerUnderground;
    private const float UndergroundSunLight = 3f;

    private float _sunElevationSin;
    public Vec3f SunPosition3D
    {
        get { return _sunPosition3D; }
    }

    private readonly Vec3f _sunPosition3D;
    public Vec3f SunDirNormalized
    {
        get { return _sunDirNormalized; }
    }
    public Vec3f EyeOffset
    {
        get { return _eyeOffset; }
    }
    public float SunElevationSin
    {
        get { return _sunElevationSin; }
    }
    public float SunVisibility => _sunOcclusion.SunVisibility;
    public float SkyCoverage => _sunOcclusion.SkyCoverage;

    public bool TryGetCloudMap(out CloudMapState state) => _sunOcclusion.TryGetCloudMap(out state);
    //In-world elapsed time of the last refresh; an unchanged value means the frame was already handled.
    private long _lastFrameToken;
    public bool CameraInWater
    {
        get { return _cameraInWater; }
    }
    public bool PlayerUnderground
    {
        get { return _playerUnderground; }
    }
    private float _dropShadowIntensity;
    public float DropShadowIntensity
    {
        get { return _dropShadowIntensity; }
    }
    private float _shadowRangeFar;
    public float ShadowRangeFar
    {
        get { return _shadowRangeFar; }
    }
    public void EnsureUpdated(float deltaTime)
    {
        long token = _capi.InWorldEllapsedMilliseconds;
        // Two calls with the same in-world elapsed time refresh only once. The token is stored
        // before the updates run.
        if (token == _lastFrameToken) return;
        _lastFrameToken = token;
        UpdateSun();
        UpdateEyeOffset();
        UpdateCameraInWater();
        UpdatePlayerUnderground();
        // Occlusion runs last because it takes the direction that UpdateSun has just normalized.
        _sunOcclusion.Update(deltaTime, _sunDirNormalized);
    }

    private void UpdateSun()
    {
        try
        {
            Vec3f? sun = _capi.Render?.ShaderUniforms?.SunPosition3D;
            if (sun is not null)
            {
                _sunPosition3D.Set(sun.X, sun.Y, sun.Z);
                float sunLen = (float)System.Math.Sqrt(sun.X * sun.X + sun.Y * sun.Y + sun.Z * sun.Z);
                // A zero or near-zero vector keeps the previous direction rather than dividing by
                // its length. For example, (0, 3, 4) has length 5 and normalizes to (0, 0.6, 0.8).
                if (sunLen > 1e-6f)
                {
                    float inv = 1f / sunLen;
                    _sunDirNormalized.Set(sun.X * inv, sun.Y * inv, sun.Z * inv);
                }
            }
            Vec3f? pos = _capi.World?.Calendar?.SunPositionNormalized;
            if (pos is not null)
            {
                // The Y component of the unit sun position is the sine of the sun's elevation: 1
                // at the zenith, 0 on the horizon and negative below it.
                _sunElevationSin = pos.Y;
            }
            DefaultShaderUniforms? u = _capi.Render?.ShaderUniforms;
            if (u is not null)
            {
                _dropShadowIntensity = u.DropShadowIntensity;
                _shadowRangeFar = u.ShadowRangeFar;
            }
        }
        catch
        {
            //Leave the previous frame's values.
        }
    }

    private void UpdateEyeOffset()
    {
        // If the world, player or entity is missing, the last offset stays in place.
        Vec3d? eye = _capi.World?.Player?.Entity?.LocalEyePos;
        if (eye is not null)
        {
            _eyeOffset.X = (float)eye.X;
            _eyeOffset.Y = (float)eye.Y;
            _eyeOffset.Z = (float)eye.Z;
        }
    }

    private void UpdateCameraInWater()
    {
        //The camera counts as under water once the eyes are at least 0.1 blocks below the liquid surface.
        try
        {
            _cameraInWater = _capi.World is ClientMain cm && cm.playerProperties is not null && cm.playerProperties.EyesInWaterDepth >= 0.1f;
        }
        catch
        {
            _cameraInWater = false;
        }
    }

    private void UpdatePlayerUnderground()
    {
        //Uses the player's raw sun light level.
        try
        {
            // Levels 0 to 3 count as underground, while level 4 and above do not. A world that is
            // not a ClientMain, or that has no player properties, reads as above ground.
            _playerUnderground = _capi.World is ClientMain cm && cm.playerProperties is not null && cm.playerProperties.sunSlight <= UndergroundSunLight;
        }
        catch
        {
            _playerUnderground = false;
        }
    }
}
