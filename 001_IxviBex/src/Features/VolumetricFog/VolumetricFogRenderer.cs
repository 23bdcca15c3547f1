/*
 * Renders volumetric fog each frame in two stages linked by per-frame fields. PrepareFrame reads
 * calendar, sky, storm and camera state, decides whether fog runs at all, and derives densities,
 * light colours, matrices and engine texture ids; PrepareAfterShadows re-reads the shadow-space
 * matrix. The registered post step then draws a half-resolution scatter pass into two mipmapped
 * float targets, fed by a climate grid of tree cover and rain around the camera, a tiling noise
 * texture, and glass and room masks. It binds those targets and blur values on the engine's Final
 * shader, or switches that composite off when the pass can't run.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.SunShadows;
using IxviBex.Features.VolumetricFog.Rooms;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace IxviBex.Features.VolumetricFog;

/// <summary>
/// Ray-marched volumetric fog outdoors and inside detected rooms. The scatter pass renders at half
/// resolution into mipmapped targets; the final composition blurs and composites them.
/// </summary>
public sealed class VolumetricFogRenderer : IModFeature, IDisposable, IUniformSource, IPostEffect
{
    private readonly ICoreClientAPI _capi;
    private readonly Func<ConfigLoader> _getConfig;
    /// <summary>
    /// Shared per-frame values (sun direction and elevation, sun visibility, sky cover, water
    /// state) read by PrepareFrame and by the scatter uniforms.
    /// </summary>
    private readonly Provider _frame;
    /// <summary>
    /// A single post step, built in the constructor, that runs the scatter pass and binds the
    /// composite in the final-composition slot at order 300.
    /// </summary>
    private readonly PostStep[] _steps;

    private const int PostOrder = 300;
    public IReadOnlyList<PostStep> Steps => _steps;

    private const string ScatterShaderName = "vfscatter";

    private readonly ModContext _ctx;
    /// <summary>
    /// Resolved lazily in EnsureScatterFramebuffer; while it stays null no scatter target exists
    /// and the pass reports not rendered.
    /// </summary>
    private ClientPlatformWindows _platform;
    /// <summary>
    /// Scratch matrices filled by PrepareFrame: inverse projection, inverse camera matrix and their
    /// product, which is uploaded as vf_InvViewProj.
    /// </summary>
    private readonly float[] _invProj = Mat4f.Create();
    private readonly float[] _invModelView = Mat4f.Create();
    private readonly float[] _invViewProj = Mat4f.Create();
    private readonly Vec4f _camWorld = new();
    /// <summary>
    /// Hold the camera position transformed into far shadow space by ReadShadowSpace, uploaded as
    /// vf_ShadowRayStart.
    /// </summary>
    private readonly Vec4f _shadowRayVec = new();
    private readonly Vec3f _shadowRayStart = new();
    private readonly Vec3f _camWorldVec3 = new();

    // Half-res scatter target.
    private FrameBufferRef _scatterFb;
    /// <summary>
    /// Ids of the scatter framebuffer's two color attachments, RGBA16F fog at index 0 and R32F
    /// depth at index 1; both get their mip chains rebuilt after every pass.
    /// </summary>
    private int _scatterTexId;
    private int _scatterDepthTexId;
    /// <summary>
    /// Unit for the depth mip chain on the Final shader; units 6 and 7 there carry the scatter
    /// texture and the full-resolution depth.
    /// </summary>
    private const int DepthMipTextureUnit = 10;
    /// <summary>
    /// Half of the primary framebuffer's size; a change makes EnsureScatterFramebuffer rebuild the
    /// target.
    /// </summary>
    private int _scatterWidth;
    private int _scatterHeight;
    private MeshRef _screenQuad;

    // --- Lighting ---
    private readonly Vec3f _sunColor = new(1f, 0.85f, 0.6f);
    private readonly Vec3f _skyColor = new(0.4f, 0.55f, 0.9f);
    private readonly Vec3f _sunLight = new();
    private readonly Vec3f _ambientLight = new();
    private readonly Vec4f _phase = new();
    /// <summary>
    /// Far-plane distance derived in PrepareFrame, capped at the 1024-block climate grid size.
    /// </summary>
    private float _renderRange = 512f;
    private readonly Vec3f _roomSunLight = new();
    private readonly Vec3f _roomAmbientLight = new();

    private float _cloudLight = 1f;                           // sun visibility lift
    /// <summary>
    /// Last phase g, fog start and step counts sent to the scatter program; -1 never equals a
    /// clamped value, and a new program instance forces a resend anyway.
    /// </summary>
    private float _pushedPhaseG = -1f;
    private float _pushedFogStart = -1f;
    private int _pushedSteps = -1;
    private int _pushedRoomSteps = -1;
    // Storm tint eases in/out over ~3 s.
    private SystemTemporalStability _stormSys;                // resolved lazily
    /// <summary>
    /// Set after the first lookup attempt, so the storm system is fetched at most once even when it
    /// isn't found.
    /// </summary>
    private bool _stormSysResolved;
    private float _stormTint;                                 // eased 0..1
    private const float StormFadeSeconds = 3f;
    /// <summary>
    /// Sine of sun elevation at which the outdoor fade reaches full strength.
    /// </summary>
    private const float SunFadeFullSinY = 0.25f;
    /// <summary>
    /// Lowest sun light multiplier under full cloud; also the red level of the sky colour in full
    /// daylight.
    /// </summary>
    private const float CloudFloor = 0.4f;
    private const float MieWeight = 0.5f;
    private const float DevaFadeWeight = 0.15f;
    private int _liquidDepthTexId;
    private float _passedIntensity;                           // this frame's outdoor light scale
    /// <summary>
    /// Outdoor fog strength 0..1 for this frame; zeroed when only room fog runs.
    /// </summary>
    private float _fade;
    /// <summary>
    /// Whether outdoor fog contributes this frame; it also gates climate grid and noise work.
    /// </summary>
    private bool _outdoorOn;
    /// <summary>
    /// Room fog strength 0..1, eased in by the engine's drop-shadow intensity between the two
    /// thresholds below.
    /// </summary>
    private float _roomFade;
    private const float RoomFadeFromDsi = 0.05f;
    private const float RoomFadeFullDsi = 0.25f;
    // Per-frame densities: set in PrepareFrame, pushed by ApplyScatterUniforms.
    private float _timeDensity;
    private float _roomDensity;
    /// <summary>
    /// Band of sun height, relative to the day's peak, over which density blends from the morning
    /// or evening value to the noon value.
    /// </summary>
    private const float NoonFromRel = 0.4f;
    private const float NoonToRel = 0.85f;
    /// <summary>
    /// FogLayerTop is measured from sea level; above it the fog at the player falls by a factor of
    /// e per FogLayerFalloff blocks.
    /// </summary>
    private const float FogReach = 64f;
    private const float FogLayerTop = 128f;
    private const float FogLayerFalloff = 4f;
    private const float Log2E = 1.442695f;
    /// <summary>
    /// Program that last received the one-off constants; a different instance, such as one after a
    /// shader reload, makes ApplyScatterUniforms resend them and every cached value.
    /// </summary>
    private Vintagestory.API.Client.IShaderProgram _constantsWrittenTo;

    private const long SunArcRefreshMs = 1000;                // time-of-day probe cadence
    /// <summary>
    /// The day is sampled at 49 points, indices 0 through 48, to find its peak sun height.
    /// </summary>
    private const int SunArcSamples = 48;

    /// <summary>
    /// Absolute camera position, copied from the player's camera in PrepareFrame and kept from the
    /// last frame when no camera is available.
    /// </summary>
    private double _camAbsX, _camAbsY, _camAbsZ;

    // --- Climate coverage: forest/climate maps resampled into a grid texture around the camera ---
    private int _climateTexId;
    private const int ClimateTexels = 32;                     // RG32F
    private const int ClimateCellBlocks = 32;
    private const float ClimateSizeBlocks = 1024f;
    private const int ClimateMoveBlocks = 64;   // recenter threshold (2 texels)
    private const long ClimateRefreshMs = 2000;               // rebuild cadence
    /// <summary>
    /// Centre of the current grid in world blocks; CoverAt and the shader offset are measured from
    /// it.
    /// </summary>
    private int _climateCenterX;
    private int _climateCenterZ;
    /// <summary>
    /// False when no loaded region gave forest or climate data; CoverAt then returns 1 and the
    /// shader receives vf_HasClimate 0.
    /// </summary>
    private bool _climateValid;

    // --- Noise texture ---
    private int _noiseTexId;
    private const int NoiseTexSize = 256;
    private const int NoiseSeed = 1337;               // fixed across sessions
    private const double NoiseDriftX = 0.30;          // drift (blocks/s)
    private const double NoiseDriftY = 0.03;
    private const double NoiseDriftZ = 0.20;
    /// <summary>
    /// Noise origin in texels, kept within 0..256 by WrapNoiseCell; the Prev fields record camera,
    /// time and size at the last update.
    /// </summary>
    private double _noiseOX, _noiseOY, _noiseOZ;
    private double _noisePrevX, _noisePrevY, _noisePrevZ, _noisePrevSecs;
    /// <summary>
    /// Tree cover band over which noise fades in, so noise appears only where cover reaches the
    /// band.
    /// </summary>
    private const float NoiseForestLo = 0.15f;
    private const float NoiseForestHi = 0.4f;

    /// <summary>
    /// Units for glass and room textures on the scatter program; units 0 to 4 carry depth, far
    /// shadow, liquid depth, climate and noise.
    /// </summary>
    private const int GlassTextureUnit = 6;
    private const int RoomTextureUnit = 5;

    /// <summary>
    /// Room mask volume, fed block and chunk changes by the event handlers, updated every frame and
    /// pushed to the scatter program.
    /// </summary>
    private readonly RoomMaskVolume _rooms = new();
    private readonly Vec2f _blurTexel = new();     // scatter texel size upload buffer (reused)
    private readonly Vec2f _scatterSize = new();   // scatter texel count upload buffer (reused)
    private bool _debugRooms;

    /// <summary>
    /// Far shadow-space matrix and range from the engine's uniforms; a null matrix keeps the fog
    /// inactive.
    /// </summary>
    private float[] _toShadowFar;
    private float _shadowRangeFar;
    /// <summary>
    /// Texture ids looked up every PrepareFrame; 0 means not available this frame.
    /// </summary>
    private int _depthTexId;
    private int _shadowFarTexId;

    /// <summary>
    /// Whether the scatter pass may run; set by PrepareFrame and cleared when a pass throws.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Whether Final was last left with vf_Enabled 1, so turning the composite off happens once
    /// rather than every frame.
    /// </summary>
    private bool _compositeBound;
    private Vintagestory.API.Client.IShaderProgram _finalChecked;      // final program the probe ran against
    private bool _finalHasComposite;                                   // final program exposes the fog composite

    // Underground detection: re-probed only when the camera block changes or the cadence passed.
    private const int UndergroundSunLightThreshold = 2;
    /// <summary>
    /// Last probed camera block; int.MinValue ensures the first call probes.
    /// </summary>
    private int _probeX = int.MinValue;
    private int _probeY = int.MinValue;
    private int _probeZ = int.MinValue;
    private long _probeMs;
    private bool _probeUnderground;
    private const long UndergroundProbeMs = 500;

    private readonly Vec3d _sunProbePos = new();  // scratch vec3d for the calendar sun query
    private string _timeState = "";                          // last reported phase state (debug log dedupe)

    /// <summary>
    /// Two floats per texel, rows ordered by z: cover then rain, uploaded as RG32F.
    /// </summary>
    private readonly float[] _climateData = new float[ClimateTexels * ClimateTexels * 2];
    private long _climateBuiltMs = long.MinValue;
    private readonly Vec2f _climateOffset = new();
    /// <summary>
    /// -1 never equals a clamped size (at least 0.25), so the first noise update re-anchors at the
    /// camera.
    /// </summary>
    private double _noisePrevSize = -1;
    private readonly Vec3f _noiseOrigin = new();    // uploaded origin buffer (reused)

    /// <summary>
    /// When set, supplies glass textures and uniforms to the scatter pass; otherwise neutral glass
    /// values are bound.
    /// </summary>
    internal SunShadowRenderer SunShadows { get; set; }

    /// <summary>
    /// Subscribes to block and chunk change events, which Dispose removes again.
    /// </summary>
    public VolumetricFogRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, ModContext ctx)
    {
        _capi = api;
        _getConfig = getConfig;
        _ctx = ctx;
        _frame = ctx.Frame;
        _steps = new[] { new PostStep(PostSlot.FinalComposition, PostOrder, RenderScatterAndBindFinal) };

        _capi.Event.BlockChanged += OnBlockChanged;
        _capi.Event.ChunkDirty += OnChunkDirty;
    }

    public string Id => "volumetricfog";
    public bool IsEnabled(ConfigLoader c) => c.VolumetricFog.Enabled;
    public GuiInterface Page => null;

    /// <summary>
    /// Registers the post step under the feature id and preloads the scatter shader so
    /// RenderScatterAndBindFinal can fetch it by name.
    /// </summary>
    public void Register(ModContext ctx)
    {
        ctx.Post.Register(this, Id);
        ctx.Shaders.Preload(ScatterShaderName);
    }

    /// <summary>
    /// No engine programs receive uniforms through this interface, so both write methods are empty;
    /// the fog sets uniforms directly on its own program and on Final.
    /// </summary>
    public EnumShaderProgram[] Targets => NoTargets;
    private static readonly EnumShaderProgram[] NoTargets = Array.Empty<EnumShaderProgram>();
    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }
    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope) { }
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Cubic ease: 0 at or below edge0, 1 at or above edge1, and 0.5 for x halfway between them.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = GameMath.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Logs a time-of-day phase only when it differs from the last one, and only in debug mode.
    /// </summary>
    private void ReportTimeOfDay(string state)
    {
        if (state == _timeState) return;
        _timeState = state;
        if (IxviBexSystem.Debug)
            _capi.Logger.Notification("[IxviBex] VolumetricFog time of day: " + state);
    }

    /// <summary>
    /// The % operator keeps the sign of its left operand, so negative values are shifted up: -3
    /// becomes 253.
    /// </summary>
    private static double WrapNoiseCell(double cells)
    {
        double c = cells % NoiseTexSize;
        return c < 0 ? c + NoiseTexSize : c;
    }

    /// <summary>
    /// Moves the noise origin so the noise stays attached to world positions while drifting at the
    /// set rate, with motion along the sun direction scaled by 1 + k.
    /// </summary>
    private void AdvanceNoiseOrigin(double size, double secs, Vec3f sun, float k)
    {
        // The first call and any noise size change re-anchor at the camera, since texel offsets
        // from the old size no longer line up.
        if (size != _noisePrevSize)
        {   // cold start or size change: re-anchor at the camera
            _noiseOX = WrapNoiseCell(_camAbsX / size);
            _noiseOY = WrapNoiseCell(_camAbsY / size);
            _noiseOZ = WrapNoiseCell(_camAbsZ / size);
        }
        else
        {   // follow the camera's motion since last frame, minus the drift
            double elapsed = secs - _noisePrevSecs;
            // Drift is subtracted from the camera's motion, so a still camera still moves the
            // origin by the negative drift every second.
            double dx = _camAbsX - _noisePrevX - NoiseDriftX * elapsed;
            double dy = _camAbsY - _noisePrevY - NoiseDriftY * elapsed;
            double dz = _camAbsZ - _noisePrevZ - NoiseDriftZ * elapsed;
            // With a stretch of 2, k is -0.5: moving 4 blocks straight along the sun shifts the
            // origin by 2 blocks, while motion across the sun passes unchanged.
            double d = k * (dx * sun.X + dy * sun.Y + dz * sun.Z);  // sun-stretch correction
            // Dividing by size converts blocks to texel cells before wrapping.
            _noiseOX = WrapNoiseCell(_noiseOX + (dx + d * sun.X) / size);
            _noiseOY = WrapNoiseCell(_noiseOY + (dy + d * sun.Y) / size);
            _noiseOZ = WrapNoiseCell(_noiseOZ + (dz + d * sun.Z) / size);
        }
        // Saved on every call, so the next call sees only motion since this one.
        _noisePrevX = _camAbsX; _noisePrevY = _camAbsY; _noisePrevZ = _camAbsZ;
        _noisePrevSecs = secs; _noisePrevSize = size;
    }

    // Bilinear tree cover from the climate grid at a world position (1 when no data).
    private float CoverAt(double x, double z)
    {
        // Without climate data the cover counts as full.
        if (!_climateValid) return 1f;
        // Texel i starts at center - 512 + 32i with its centre 16 blocks in, hence the -0.5. At x
        // = center, fx = 512 / 32 - 0.5 = 15.5, so texels 15 and 16 blend half and half; positions
        // off the grid clamp to edge texels.
        double fx = GameMath.Clamp((x - (_climateCenterX - ClimateSizeBlocks / 2.0)) / ClimateCellBlocks - 0.5, 0d, ClimateTexels - 1);
        double fz = GameMath.Clamp((z - (_climateCenterZ - ClimateSizeBlocks / 2.0)) / ClimateCellBlocks - 0.5, 0d, ClimateTexels - 1);
        int x0 = (int)fx;
        int z0 = (int)fz;
        int x1 = Math.Min(x0 + 1, ClimateTexels - 1);
        int z1 = Math.Min(z0 + 1, ClimateTexels - 1);
        float tx = (float)(fx - x0);
        float tz = (float)(fz - z0);
        // Only the cover channel is read, with a stride of two floats per texel.
        float c00 = _climateData[(z0 * ClimateTexels + x0) * 2];
        float c10 = _climateData[(z0 * ClimateTexels + x1) * 2];
        float c01 = _climateData[(z1 * ClimateTexels + x0) * 2];
        float c11 = _climateData[(z1 * ClimateTexels + x1) * 2];
        return Lerp(Lerp(c00, c10, tx), Lerp(c01, c11, tx), tz);
    }

    /// <summary>
    /// Highest sine of sun elevation over the day around now, and whether the sun is climbing;
    /// refreshed at most once a second.
    /// </summary>
    private float _sunPeakSinY = 1f;
    private bool _sunRising = true;
    private long _sunArcMs = long.MinValue;
    private void UpdateSunArc()
    {
        long ms = _capi.ElapsedMilliseconds;
        // The time is stamped before the null checks, so a missing calendar or player waits a full
        // second before the next try.
        if (_sunArcMs != long.MinValue && ms - _sunArcMs < SunArcRefreshMs) return;
        _sunArcMs = ms;
        IClientGameCalendar cal = _capi.World?.Calendar;
        EntityPos pos = _capi.World?.Player?.Entity?.Pos;
        if (cal == null || pos == null) return;

        // Peak sun height over the surrounding day, and whether the sun is currently rising.
        _sunProbePos.Set(pos.X, pos.Y, pos.Z);
        double totalDays = cal.TotalDays;
        float peakSinY = -1f;
        for (int i = 0; i <= SunArcSamples; i++)
        {
            // Sample times run from half a day before now to half a day after.
            float sy = cal.GetSunPosition(_sunProbePos, totalDays - 0.5 + i / (double)SunArcSamples).Y;
            if (sy > peakSinY) peakSinY = sy;
        }
        _sunPeakSinY = peakSinY;
        // A quarter hour in days; with 24 hours per day that is about 0.0104. Comparing sun height
        // a quarter hour ahead and behind gives the direction, with a tie counting as rising.
        double dH = 0.25 / Math.Max(1f, cal.HoursPerDay);
        _sunRising = cal.GetSunPosition(_sunProbePos, totalDays + dH).Y >= cal.GetSunPosition(_sunProbePos, totalDays - dH).Y;
    }

    /// <summary>
    /// Creates or resizes the half-resolution scatter target to match the primary framebuffer, and
    /// does nothing while the size is unchanged.
    /// </summary>
    private void EnsureScatterFramebuffer()
    {
        if (_platform == null) _platform = PlatformAccess.GetClientPlatformWindows(_capi);
        if (_platform == null) return;
        List<FrameBufferRef> list = _platform.FrameBuffers;
        int active = (int)EnumFrameBuffer.Primary;

        if (list == null || active >= list.Count || list[active] == null) return;
        FrameBufferRef src = list[active];
        // A 1920 x 1080 primary gives 960 x 540; a primary of 3 pixels or fewer in either
        // direction leaves no target, so the pass is skipped.
        int w = Math.Max(1, src.Width / 2);
        int h = Math.Max(1, src.Height / 2);
        if (w <= 1 || h <= 1) return;
        if (_scatterFb != null && _scatterWidth == w && _scatterHeight == h) return;

        // The old target is disposed before the new one is built.
        DisposeScatterFramebuffer();
        FrameBufferRef fb = new() { FboId = GL.GenFramebuffer(), Width = w, Height = h };
        fb.ColorTextureIds = new[] { GL.GenTexture(), GL.GenTexture() };
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
        AttachMipmappedTarget(fb.ColorTextureIds[0], 0, w, h, PixelInternalFormat.Rgba16f, PixelFormat.Rgba);
        AttachMipmappedTarget(fb.ColorTextureIds[1], 1, w, h, PixelInternalFormat.R32f, PixelFormat.Red);
        GL.DrawBuffers(2, ScatterDrawBuffers);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // On failure the new target is disposed and _scatterFb stays null, so the next frame tries
        // again and the pass reports not rendered until then.
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            _capi.Logger.Error($"[IxviBex] VolumetricFog scatter FBO incomplete: {status}");
            try { _platform.DisposeFrameBuffer(fb, true); } catch { }
            // Leaves the primary framebuffer bound and no 2D texture bound, the same state as the
            // success path.
            _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            return;
        }
        _scatterFb = fb;
        _scatterTexId = fb.ColorTextureIds[0];
        _scatterDepthTexId = fb.ColorTextureIds[1];
        _scatterWidth = w;
        _scatterHeight = h;
        // Restore the engine's primary target.
        _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// Resets ids and size so EnsureScatterFramebuffer rebuilds on its next call; dispose errors
    /// are swallowed.
    /// </summary>
    private void DisposeScatterFramebuffer()
    {
        if (_scatterFb == null) return;
        try { _platform?.DisposeFrameBuffer(_scatterFb, true); } catch { }
        _scatterFb = null; _scatterTexId = 0; _scatterDepthTexId = 0; _scatterWidth = 0; _scatterHeight = 0;
    }

    /// <summary>
    /// Allocates level 0 as float storage without data and attaches it to the bound framebuffer at
    /// the given color index; the mips are filled after each pass.
    /// </summary>
    private static void AttachMipmappedTarget(int tex, int attachment, int w, int h, PixelInternalFormat internalFormat, PixelFormat format)
    {
        GL.BindTexture(TextureTarget.Texture2D, tex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, internalFormat, w, h, 0, format, PixelType.Float, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9987); // LINEAR_MIPMAP_LINEAR
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9729); // LINEAR
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, 33071);    // CLAMP_TO_EDGE
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, 33071);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, (FramebufferAttachment)(36064 + attachment), TextureTarget.Texture2D, tex, 0);
    }

    /// <summary>
    /// Uploads every per-frame scatter uniform from fields that PrepareFrame derives, so
    /// PrepareFrame must run first in the frame.
    /// </summary>
    private void ApplyScatterUniforms(IShaderProgram prog)
    {
        VolumetricFogConfig vf = _getConfig().VolumetricFog;
        prog.UniformMatrix("vf_InvViewProj", _invViewProj);
        if (_toShadowFar != null) prog.UniformMatrix("vf_ToShadowSpaceFar", _toShadowFar);
        prog.Uniform("vf_ShadowRayStart", _shadowRayStart);
        prog.Uniform("vf_CameraWorldPos", _camWorldVec3);
        prog.Uniform("vf_SunDir", _frame.SunDirNormalized);
        prog.Uniform("vf_SunLight", _sunLight);
        prog.Uniform("vf_AmbientLight", _ambientLight);
        prog.Uniform("vf_Fade", _fade);

        // Constants and change-tracked values are written in full whenever a new program instance
        // appears.
        bool firstWrite = !ReferenceEquals(prog, _constantsWrittenTo);
        if (firstWrite)
        {
            // Scaled by log2(e) so that exp(-d / 64) equals exp2(-d * 1.442695 / 64).
            prog.Uniform("vf_InvReachLog2", Log2E / FogReach);
            prog.Uniform("vf_LayerFalloffLog2", Log2E / FogLayerFalloff);
            prog.Uniform("vf_ClimateInvSize", 1f / ClimateSizeBlocks);
            _constantsWrittenTo = prog;
        }

        // Forward scattering is capped at 0.9. The packed vector is ((1 - g²) / 2, 1 + g², 2g,
        // MieWeight); g = 0.5 gives (0.375, 1.25, 1, 0.5).
        float g = GameMath.Clamp(vf.ForwardScattering, 0f, 0.9f);
        if (firstWrite || g != _pushedPhaseG)
        {
            _phase.Set(0.5f * (1f - g * g), 1f + g * g, 2f * g, MieWeight);
            prog.Uniform("vf_Phase", _phase);
            _pushedPhaseG = g;
        }
        float fogStart = Math.Max(0f, vf.FogStart);
        if (firstWrite || fogStart != _pushedFogStart)
        {
            prog.Uniform("vf_FogStart", fogStart);
            _pushedFogStart = fogStart;
        }
        // Step counts clamp to 1..64 outdoors and 2..64 in rooms, with their reciprocals sent
        // alongside.
        int steps = Math.Clamp(vf.StepCount, 1, 64);
        int roomSteps = Math.Clamp(vf.RoomStepCount, 2, 64);
        if (firstWrite || steps != _pushedSteps || roomSteps != _pushedRoomSteps)
        {
            prog.Uniform("vf_StepCount", steps);
            prog.Uniform("vf_InvSteps", 1f / steps);
            prog.Uniform("vf_RoomSteps", roomSteps);
            prog.Uniform("vf_RoomInvSteps", 1f / roomSteps);
            _pushedSteps = steps;
            _pushedRoomSteps = roomSteps;
        }

        // Without a usable far shadow range the march distance falls back to 128 blocks.
        float maxRange = _shadowRangeFar > 1f ? _shadowRangeFar : 128f;
        prog.Uniform("vf_MaxRange", maxRange);
        prog.Uniform("vf_RenderRange", _renderRange);
        // OpenLandFog splits time density into fog everywhere and fog scaled by forest cover:
        // density 0.02 with OpenLandFog 0.3 gives a base of 0.006 and a forest part of 0.014.
        float openLand = GameMath.Clamp(vf.OpenLandFog, 0f, 1f);
        prog.Uniform("vf_LandBase", _timeDensity * openLand);
        prog.Uniform("vf_LandForest", _timeDensity * (1f - openLand));
        // Sea level falls back to 110 without a world. A camera at y 300 with sea level 110 sits
        // 300 - 110 - 128 = 62 blocks above the layer top.
        int seaLevel = _capi.World?.SeaLevel ?? 110;
        float camAboveTop = (float)(_camAbsY - seaLevel - FogLayerTop);
        prog.Uniform("vf_CamAboveTop", camAboveTop);

        // Optical-depth cap, half of which is sent as both knee and span: density 0.02 with
        // MaxFogDepth 4 gives 0.08, so knee and span are 0.04.
        float maxTau = _timeDensity * Math.Max(0f, vf.MaxFogDepth);
        if (maxTau > 1e-5f)
        {
            float knee = 0.5f * maxTau;
            prog.Uniform("vf_TauKnee", knee);
            prog.Uniform("vf_TauSpan", knee);
            prog.Uniform("vf_TauSpanInvLog2", Log2E / knee);
        }
        else
        {
            // With no cap the knee becomes 1e9 and the span 1, keeping the uniforms finite.
            prog.Uniform("vf_TauKnee", 1e9f);
            prog.Uniform("vf_TauSpan", 1f);
            prog.Uniform("vf_TauSpanInvLog2", Log2E);
        }

        prog.Uniform("vf_HasClimate", _climateValid ? 1f : 0f);
        // Camera position in grid coordinates, 0.5 at the grid centre: a camera 8 blocks east of
        // centre gives 8 / 1024 + 0.5 ≈ 0.5078.
        _climateOffset.X = (float)((_camAbsX - _climateCenterX) / ClimateSizeBlocks + 0.5);
        _climateOffset.Y = (float)((_camAbsZ - _climateCenterZ) / ClimateSizeBlocks + 0.5);
        prog.Uniform("vf_ClimateOffset", _climateOffset);

        // Fog density at the camera, using the same land split and faded by height: 8 blocks above
        // the layer top multiplies it by e^-2 ≈ 0.135.
        float fogAtPlayer = 0f;
        float cover = 1f;
        if (_outdoorOn)
        {
            cover = CoverAt(_camAbsX, _camAbsZ);
            float heightFade = (float)Math.Exp(-Math.Max(camAboveTop, 0f) / FogLayerFalloff);
            fogAtPlayer = _timeDensity * (openLand + (1f - openLand) * cover) * heightFade;
        }
        prog.Uniform("vf_FogAtPlayer", fogAtPlayer);

        float noiseAmp = 0f;
        float noiseSpots = 0f;
        // Noise needs the setting, a built texture and outdoor fog; the forest factor scales it
        // from 0 at cover 0.15 to full at cover 0.4.
        if (vf.NoiseEnabled && _noiseTexId > 0 && _outdoorOn)
        {
            float forest = SmoothStep(NoiseForestLo, NoiseForestHi, cover);
            noiseAmp = fogAtPlayer * Math.Max(0f, vf.NoiseStrength) * forest;
            noiseSpots = Math.Max(0f, vf.NoiseDensity) * forest;
        }
        prog.Uniform("vf_NoiseModAmp", noiseAmp);
        prog.Uniform("vf_NoiseSpotDensity", noiseSpots);
        // The origin advances only while noise is active; the next active frame accounts for all
        // motion since the last one.
        if (noiseAmp > 0f || noiseSpots > 0f)
        {
            double size = Math.Max(0.25f, vf.NoiseSize);
            // Stretch clamps to 1..8, so k runs from 0, no stretch, down to -0.875.
            float k = 1f / GameMath.Clamp(vf.NoiseSunStretch, 1f, 8f) - 1f;
            Vec3f sun = _frame.SunDirNormalized;
            AdvanceNoiseOrigin(size, _capi.ElapsedMilliseconds / 1000.0, sun, k);
            _noiseOrigin.Set((float)_noiseOX, (float)_noiseOY, (float)_noiseOZ);
            prog.Uniform("vf_NoiseOrigin", _noiseOrigin);
            prog.Uniform("vf_NoiseStretchDir", sun);
            prog.Uniform("vf_NoiseStretchK", k);
            prog.Uniform("vf_NoiseInvSize", (float)(1.0 / size));
            prog.Uniform("vf_NoiseRadius", Math.Max(0.5f, vf.NoiseRadius));
            prog.Uniform("vf_NoiseHeight", Math.Max(1f, vf.NoiseHeight));
            int noiseSteps = Math.Clamp(vf.NoiseStepCount, 2, 64);
            prog.Uniform("vf_NoiseSteps", noiseSteps);
            prog.Uniform("vf_NoiseInvSteps", 1f / noiseSteps);
        }

        prog.Uniform("vf_DebugLand", IxviBexSystem.Debug && vf.DebugLandMap ? 1f : 0f);
        prog.Uniform("vf_DebugRooms", _debugRooms ? 1f : 0f);
        prog.Uniform("vf_OutdoorOn", _outdoorOn ? 1f : 0f);
        prog.Uniform("vf_RoomDensity", _roomDensity);
        prog.Uniform("vf_RoomSunLight", _roomSunLight);
        prog.Uniform("vf_RoomAmbientLight", _roomAmbientLight);
        prog.Uniform("vf_RoomFade", _roomFade);
        // Shadow bias grows with sun height: 0.0009 at the zenith, 0 at or below the horizon.
        prog.Uniform("vf_ShadowBias", 0.0009f * GameMath.Clamp(_frame.SunDirNormalized.Y, 0f, 1f));
        prog.Uniform("vf_HasWaterDepth", _liquidDepthTexId > 0 ? 1f : 0f);
    }

    /// <summary>
    /// Post step that runs the scatter pass and wires its results into Final, or turns the
    /// composite off when the pass can't run.
    /// </summary>
    private void RenderScatterAndBindFinal(RenderScope scope)
    {
        // Any exception is logged and clears _active; PrepareFrame sets _active again, so the pass
        // is retried on its next call.
        try
        {
            IShaderProgram finalProg = _capi.Render.GetEngineShader(EnumShaderProgram.Final);
            if (finalProg == null) return;

            IShaderProgram scatter = _ctx.Shaders.Get(ScatterShaderName);
            bool hasComposite = FinalHasComposite(finalProg);
            // vf_Enabled is reset only when it was last set to 1 and Final declares the composite
            // uniforms.
            if (!_active || scatter == null || !hasComposite)
            {
                if (_compositeBound)
                {
                    _compositeBound = false;
                    if (hasComposite) { finalProg.Use(); try { finalProg.Uniform("vf_Enabled", 0f); } finally { finalProg.Stop(); } }
                }
                return;
            }

            // The scatter pass finishes with its own program and framebuffer before Final is bound
            // for uniform writes.
            bool rendered = RenderScatterPass(scatter);

            finalProg.Use();
            try
            {
                if (rendered)
                {
                    finalProg.BindTexture2D("vfScatterTex", _scatterTexId, 6);
                    finalProg.BindTexture2D("vfDepthTex", _depthTexId, 7);
                    finalProg.BindTexture2D("vfDepthMipTex", _scatterDepthTexId, DepthMipTextureUnit);
                    // Unbinding sampler objects on these units lets each texture's own filtering,
                    // including the mip filter, apply.
                    GL.BindSampler(6, 0);
                    GL.BindSampler(7, 0);
                    GL.BindSampler(DepthMipTextureUnit, 0);
                    // Leaves unit 0 active after the higher units were bound.
                    GL.ActiveTexture(TextureUnit.Texture0);
                    finalProg.Uniform("vf_Enabled", 1f);
                    PushBlurUniforms(finalProg);
                    _compositeBound = true;
                }
                else
                {
                    finalProg.Uniform("vf_Enabled", 0f);
                    _compositeBound = false;
                }
            }
            finally { finalProg.Stop(); }
        }
        catch (Exception e) { _capi.Logger.Error($"[IxviBex] VolumetricFog scatter pass failed: {e.Message}"); _active = false; }
    }

    /// <summary>
    /// Checks once per Final program instance whether it declares vfScatterTex, so the warning
    /// appears once per instance.
    /// </summary>
    private bool FinalHasComposite(IShaderProgram finalProg)
    {
        if (!ReferenceEquals(finalProg, _finalChecked))
        {
            _finalChecked = finalProg;
            _finalHasComposite = finalProg.HasUniform("vfScatterTex");
            if (!_finalHasComposite)
                _capi.Logger.Warning("[IxviBex] VolumetricFog: the Final shader has no fog composite (final.fsh replaced by another mod?), staying off.");
        }
        return _finalHasComposite;
    }

    /// <summary>
    /// Derives blur values from Smoothing (0..8). Smoothing 4 gives lod 2, support 4 + 1.5 × 2^3 =
    /// 16, envLod ceil(log2 32) = 5; Smoothing 0 gives lod 0, support 3, envLod 3.
    /// </summary>
    private void PushBlurUniforms(IShaderProgram finalProg)
    {
        VolumetricFogConfig config = _getConfig().VolumetricFog;
        float smoothing = GameMath.Clamp(config.Smoothing, 0f, 8f);
        float lod = (float)Math.Log2(Math.Max(smoothing, 1f));
        double support = smoothing + 1.5 * Math.Pow(2.0, Math.Floor((double)lod) + 1.0);
        float envLod = (float)Math.Ceiling(Math.Log2(2.0 * support));
        // Smoothing measured in scatter texels converted to UV: 4 on a 960-wide target gives about
        // 0.00417.
        _blurTexel.X = smoothing / _scatterWidth; _blurTexel.Y = smoothing / _scatterHeight;
        _scatterSize.X = _scatterWidth; _scatterSize.Y = _scatterHeight;
        finalProg.Uniform("vf_BlurRadius", smoothing);
        finalProg.Uniform("vf_BlurTexel", _blurTexel);
        finalProg.Uniform("vf_BlurLod", lod);
        finalProg.Uniform("vf_BlurEnvLod", envLod);
        finalProg.Uniform("vf_ScatterSize", _scatterSize);
    }

    // Renders the scattering quad into the half-res target and builds its mip chains.
    private bool RenderScatterPass(IShaderProgram scatterShader)
    {
        // Returns false without drawing when the target or screen quad is missing; the caller then
        // disables the composite.
        EnsureScatterFramebuffer();
        if (_scatterFb == null || _platform == null || _scatterTexId <= 0) return false;
        if (_screenQuad == null) _screenQuad = PlatformAccess.GetScreenQuad(_platform);
        if (_screenQuad == null) return false;

        // Blend state is saved here and restored after mip generation, since the pass draws with
        // blending off.
        bool blendWasOn = GL.IsEnabled(EnableCap.Blend);
        // The climate grid and noise texture are built or refreshed only when outdoor fog or the
        // land debug view needs them.
        if (_outdoorOn || (IxviBexSystem.Debug && _getConfig().VolumetricFog.DebugLandMap))
        {
            EnsureClimateField();
            EnsureNoiseTexture();
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _scatterFb.FboId);
        GL.Viewport(0, 0, _scatterWidth, _scatterHeight);
        GL.Disable(EnableCap.Blend);
        scatterShader.Use();
        try
        {
            // Each sampler has a fixed unit; optional textures are left unbound when their id is
            // 0.
            scatterShader.BindTexture2D("depthTexture", _depthTexId, 0);
            scatterShader.BindTexture2D("shadowMapFar", _shadowFarTexId, 1);
            if (_liquidDepthTexId > 0) scatterShader.BindTexture2D("vf_LiquidDepth", _liquidDepthTexId, 2);
            if (_climateTexId > 0) scatterShader.BindTexture2D("vf_ClimateTex", _climateTexId, 3);
            if (_noiseTexId > 0) scatterShader.BindTexture2D("vf_NoiseTex", _noiseTexId, 4);
            ApplyScatterUniforms(scatterShader);

            VolumetricFogConfig vf = _getConfig().VolumetricFog;
            bool glassStandard = vf.StandardColoredGlass && _outdoorOn;
            bool glassRoom = vf.RoomColoredGlass && vf.RoomsEnabled;
            // Without a shadow renderer, glass is bound as texture 0 and both glass flags are 0.
            if (SunShadows != null)
            {
                SunShadows.PushFogUniforms(scatterShader, GlassTextureUnit, glassStandard, glassRoom, vf.ColoredGlassSaturation);
            }
            else
            {
                scatterShader.BindTexture2D("vf_GlassTex", 0, GlassTextureUnit);
                scatterShader.Uniform("vf_GlassStandard", 0f);
                scatterShader.Uniform("vf_GlassRoom", 0f);
            }
            // Room data is pushed only for the concrete ShaderProgram type; the flag passed is
            // true only when room fog is visible and the room debug view is off.
            if (scatterShader is ShaderProgram program)
                _rooms.Push(program, RoomTextureUnit, _roomFade > 0.001f && !_debugRooms);

            GL.ActiveTexture(TextureUnit.Texture0);
            _platform.RenderFullscreenTriangle(_screenQuad);
        }
        finally
        {
            scatterShader.Stop();
            _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
        }

        // Both mip chains are rebuilt after drawing, so the lower levels the blur LOD values point
        // at hold this frame's data.
        GL.BindTexture(TextureTarget.Texture2D, _scatterTexId);
        GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
        GL.BindTexture(TextureTarget.Texture2D, _scatterDepthTexId);
        GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        if (blendWasOn) GL.Enable(EnableCap.Blend);
        return true;
    }

    /// <summary>
    /// Rebuilds the grid when the snapped camera cell moves 64 blocks or more from the centre, or
    /// every 2 s; snapping uses floor, so x = -5 maps to -32.
    /// </summary>
    private void EnsureClimateField()
    {
        long ms = _capi.ElapsedMilliseconds;
        int centerX = (int)Math.Floor(_camAbsX / ClimateCellBlocks) * ClimateCellBlocks;
        int centerZ = (int)Math.Floor(_camAbsZ / ClimateCellBlocks) * ClimateCellBlocks;
        bool moved = Math.Abs(centerX - _climateCenterX) >= ClimateMoveBlocks || Math.Abs(centerZ - _climateCenterZ) >= ClimateMoveBlocks;
        if (_climateTexId > 0 && !moved && ms - _climateBuiltMs < ClimateRefreshMs) return;

        _climateCenterX = centerX;
        _climateCenterZ = centerZ;
        _climateBuiltMs = ms;
        _climateValid = BuildClimateData(centerX, centerZ);

        // The first build allocates an RG32F texture with linear filtering and edge clamping;
        // later builds overwrite it in place.
        if (_climateTexId <= 0)
        {
            _climateTexId = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _climateTexId);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rg32f, ClimateTexels, ClimateTexels, 0, PixelFormat.Rg, PixelType.Float, _climateData);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, 33071);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, 33071);
        }
        else
        {
            GL.BindTexture(TextureTarget.Texture2D, _climateTexId);
            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, ClimateTexels, ClimateTexels, PixelFormat.Rg, PixelType.Float, _climateData);
        }
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// Builds the noise texture once: R is a seeded random byte table, G the same table read 37
    /// texels over in x and 17 in z.
    /// </summary>
    private void EnsureNoiseTexture()
    {
        if (_noiseTexId > 0) return;
        byte[] driving = new byte[NoiseTexSize * NoiseTexSize];
        new Random(NoiseSeed).NextBytes(driving);
        byte[] rgBytes = new byte[NoiseTexSize * NoiseTexSize * 2];

        for (int z = 0; z < NoiseTexSize; z++)
            for (int x = 0; x < NoiseTexSize; x++)
            {
                int o = (z * NoiseTexSize + x) * 2;
                rgBytes[o] = driving[z * NoiseTexSize + x];
                // The & 255 wrap matches a NoiseTexSize of 256; the two must change together.
                rgBytes[o + 1] = driving[((z + 17) & 255) * NoiseTexSize + ((x + 37) & 255)];
            }

        _noiseTexId = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _noiseTexId);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rg8, NoiseTexSize, NoiseTexSize,
            0, PixelFormat.Rg, PixelType.UnsignedByte, rgBytes);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // Repeat wrapping lets noise coordinates beyond 0..1 tile.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    // Samples forest and climate maps of the loaded regions into the climate grid
    // (R = tree cover, G = rainfall). Returns whether any region data was found.
    private bool BuildClimateData(int centerX, int centerZ)
    {
        // Without a block accessor or region size nothing is sampled and the grid keeps its
        // previous contents, but is marked invalid.
        IBlockAccessor ba = _capi.World?.BlockAccessor;
        if (ba == null) return false;
        int regionSize = ba.RegionSize;
        if (regionSize <= 0) return false;

        // half is 512 blocks; texel centres sit at centre - 512 + 16 + 32i, the layout CoverAt
        // assumes.
        int half = ClimateTexels * ClimateCellBlocks / 2;
        bool any = false;
        for (int tz = 0; tz < ClimateTexels; tz++)
        {
            int wz = centerZ - half + tz * ClimateCellBlocks + ClimateCellBlocks / 2;
            for (int tx = 0; tx < ClimateTexels; tx++)
            {
                int wx = centerX - half + tx * ClimateCellBlocks + ClimateCellBlocks / 2;
                float cover = 1f;
                float rain = 0.5f;
                // Negative coordinates and unloaded regions keep the defaults of cover 1 and rain
                // 0.5.
                if (wx >= 0 && wz >= 0)
                {
                    // Region index and fraction within it: with a region size of 512, x 1300 is
                    // region 2 at fraction (1300 - 1024) / 512 ≈ 0.539.
                    int rx = wx / regionSize;
                    int rz = wz / regionSize;
                    IMapRegion region = ba.GetMapRegion(rx, rz);
                    if (region != null)
                    {
                        float fx = (float)(wx - rx * regionSize) / regionSize;
                        float fz = (float)(wz - rz * regionSize) / regionSize;
                        bool hasForest = TryLerpRegionMap(region.ForestMap, fx, fz, 0, out float forestRaw);
                        // The non-short-circuit & runs both lookups so tempRaw is always assigned;
                        // climate counts only when both bits 8..15 (rain) and bits 16..23
                        // (temperature) were read.
                        bool hasClimate = TryLerpRegionMap(region.ClimateMap, fx, fz, 8, out float rainRaw)
                                        & TryLerpRegionMap(region.ClimateMap, fx, fz, 16, out float tempRaw);
                        if (hasClimate)
                        {
                            rain = rainRaw / 255f;
                            any = true;
                        }
                        if (hasForest)
                        {
                            // Temperature defaults to 0.5 when the climate map is missing.
                            cover = TreeCover(forestRaw / 255f, rain, hasClimate ? tempRaw / 255f : 0.5f);
                            any = true;
                        }
                    }
                }
                int o = (tz * ClimateTexels + tx) * 2;
                _climateData[o] = cover;
                _climateData[o + 1] = rain;
            }
        }
        return any;
    }

    /// <summary>
    /// Turns forest density into cover: squared forest with a 0.0025 floor, cut by up to 80% when
    /// dry or hot and raised when wet. Forest 0.8, rain 0.5, temp 0.5 gives 0.64; rain 0.9 gives a
    /// wet factor of 1.45 and 0.928.
    /// </summary>
    private static float TreeCover(float forest, float rain, float temp)
    {
        float dryness = 1f - rain;
        float dryFactor = 1f - GameMath.Clamp(2f * (dryness - 0.5f + 1.5f * Math.Max(temp - 0.6f, 0f)), 0f, 0.8f);
        float wetFactor = 1f + 3f * Math.Max(0f, rain - 0.75f);
        return GameMath.Clamp(Math.Max(0.0025f, forest * forest) * dryFactor * wetFactor, 0f, 1f);
    }

    /// <summary>
    /// Bilinearly samples one 8-bit channel, chosen by shift, of a padded region map at fractions
    /// fx, fz; returns false when the map is missing or its data is shorter than Size².
    /// </summary>
    private static bool TryLerpRegionMap(IntDataMap2D map, float fx, float fz, int shift, out float value)
    {
        value = 0f;
        if (map?.Data == null) return false;
        int size = map.Size;
        int pad = map.TopLeftPadding;
        int inner = map.InnerSize;
        if (inner <= 0 || size <= 0 || map.Data.Length < size * size) return false;

        // Samples clamp so neighbours stay inside the data. With Size 10, padding 1 and InnerSize
        // 8, fx 0.5 gives px 4 and reads index (z0 + 1) × 10 + 5.
        int max = size - pad - 1;
        float px = GameMath.Clamp(fx * inner, 0f, max);
        float pz = GameMath.Clamp(fz * inner, 0f, max);
        int x0 = (int)px;
        int z0 = (int)pz;
        int x1 = Math.Min(x0 + 1, max);
        int z1 = Math.Min(z0 + 1, max);
        float tx = px - x0;
        float tz = pz - z0;
        int[] data = map.Data;
        float c00 = (data[(z0 + pad) * size + x0 + pad] >> shift) & 255;
        float c10 = (data[(z0 + pad) * size + x1 + pad] >> shift) & 255;
        float c01 = (data[(z1 + pad) * size + x0 + pad] >> shift) & 255;
        float c11 = (data[(z1 + pad) * size + x1 + pad] >> shift) & 255;
        value = Lerp(Lerp(c00, c10, tx), Lerp(c01, c11, tx), tz);
        return true;
    }

    /// <summary>
    /// Releases the room volume when fog or rooms are off; without a camera the volume is left as
    /// it is this frame.
    /// </summary>
    private void UpdateRooms(VolumetricFogConfig vf)
    {
        if (!vf.Enabled || !vf.RoomsEnabled) { _rooms.Release(); return; }
        ClientMain main = _capi.World as ClientMain;
        Vec3d cam = main?.EntityPlayer?.CameraPos;
        if (cam == null) return;
        _rooms.Update(main, cam, _capi.Logger, IxviBexSystem.Debug);
    }

    /// <summary>
    /// Only changes in dimension 0 are recorded; the old block id is passed, or -1 when there is
    /// none.
    /// </summary>
    private void OnBlockChanged(BlockPos pos, Block oldBlock)
    {
        if (pos.dimension != 0) return;
        _rooms.RecordBlock(pos.X, pos.Y, pos.Z, oldBlock?.Id ?? -1);
    }

    /// <summary>
    /// The last flag is false only for chunks that were merely marked dirty.
    /// </summary>
    private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
    {
        _rooms.RecordChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z,
            reason != EnumChunkDirtyReason.MarkedDirty);
    }

    /// <summary>
    /// Per-frame setup before the post step: decides whether fog is active, then derives densities,
    /// fades, light colours, matrices and texture ids for the scatter pass.
    /// </summary>
    public void PrepareFrame(float deltaTime, Provider frame, float envelope)
    {
        VolumetricFogConfig vf = _getConfig().VolumetricFog;
        UpdateRooms(vf);
        _debugRooms = IxviBexSystem.Debug && vf.DebugRoomMask && vf.RoomsEnabled;

        bool shadows = ShaderProgramBase.shadowmapQuality > 0;
        float sunStrength = 0f, moonStrength = 0f;
        try
        {
            IClientGameCalendar cal = _capi.World?.Calendar;
            if (cal != null) { sunStrength = cal.SunLightStrength; moonStrength = cal.MoonLightStrength; }
        }
        catch { }

        // Without shadow maps, or with sun strength below 0.02 outside the room debug view, fog is
        // off this frame.
        if (!shadows || (sunStrength < 0.02f && !_debugRooms)) { _active = false; _passedIntensity = 0f; return; }

        _frame.EnsureUpdated(deltaTime);
        float h = _frame.SunElevationSin;
        // Smoothstep of sun height up to 0.25: a sine of 0.125 gives 0.5.
        float fSun = GameMath.Clamp(h / SunFadeFullSinY, 0f, 1f); fSun = fSun * fSun * (3f - 2f * fSun);

        UpdateSunArc();
        // Density follows sun height relative to the day's peak. Peak 0.8 and height 0.5 give rel
        // 0.625 and noonT 0.5, halfway between the morning or evening value and the noon value.
        float rel = _sunPeakSinY > 0.02f ? GameMath.Clamp(h / _sunPeakSinY, 0f, 1f) : 0f;
        float noonT = SmoothStep(NoonFromRel, NoonToRel, rel);
        float targetDensity = _sunRising ? vf.Density : vf.EveningDensity;
        _timeDensity = Math.Max(0f, Lerp(targetDensity, vf.NoonDensity, noonT));
        float targetRoomDensity = _sunRising ? vf.RoomDensity : vf.RoomEveningDensity;
        _roomDensity = Math.Max(0f, Lerp(targetRoomDensity, vf.RoomNoonDensity, noonT));
        ReportTimeOfDay(noonT >= 0.99f ? "noon" : noonT <= 0.01f ? (_sunRising ? "morning" : "evening") : (_sunRising ? "morning -> noon" : "noon -> evening"));

        // Sun visibility 0.5 gives 0.4 + 0.6 × 0.5 = 0.7.
        _cloudLight = CloudFloor + (1f - CloudFloor) * _frame.SunVisibility;
        float devaFade = DevastationFade();
        float flatFog = _capi.Ambient?.BlendedFlatFogDensity ?? 0f;
        // Flat fog of 0 keeps full strength, 0.02 halves it, and 0.03 or more removes the fog.
        float cfFade = GameMath.Clamp((0.03f - flatFog) * 50f, 0f, 1f);
        _fade = envelope * fSun * devaFade * cfFade;

        // Brightness below 1 counts as 1.
        _passedIntensity = Math.Max(1f, vf.Brightness) * _fade;

        _outdoorOn = vf.StandardFogEnabled && _fade > 0.001f && _timeDensity > 0f;
        _roomFade = 0f;
        // Room fog needs detected rooms and positive room density, and fades in as drop-shadow
        // intensity goes from 0.05 to 0.25.
        if (vf.RoomsEnabled && _roomDensity > 0f && _rooms.HasRooms)
        {
            float dsi = _capi.Render.ShaderUniforms?.DropShadowIntensity ?? 0f;
            _roomFade = envelope * SmoothStep(RoomFadeFromDsi, RoomFadeFullDsi, dsi) * devaFade * cfFade;
        }
        // With neither outdoor nor room fog and no room debug view, everything turns off; with
        // room fog alone, outdoor light is zeroed but the pass still runs.
        if (!_outdoorOn && _roomFade <= 0.001f && !_debugRooms)
        { _active = false; _passedIntensity = 0f; _fade = 0f; return; }
        if (!_outdoorOn) { _passedIntensity = 0f; _fade = 0f; }

        // A camera in water or underground disables fog, except while the room debug view is on.
        if (_frame.CameraInWater || IsCameraUnderground())
        { if (!_debugRooms) { _active = false; _passedIntensity = 0f; return; } }

        IClientWorldAccessor world = _capi.World;
        EntityPlayer player = (world as ClientMain)?.EntityPlayer;
        Vec3d cam = player?.CameraPos;
        if (cam != null) { _camAbsX = cam.X; _camAbsY = cam.Y; _camAbsZ = cam.Z; }

        Mat4f.Invert(_invProj, _capi.Render.CurrentProjectionMatrix);
        Mat4f.Invert(_invModelView, _capi.Render.CameraMatrixOriginf);
        Mat4f.Mul(_invViewProj, _invModelView, _invProj);

        // Far plane from the projection matrix; falls back to the view distance setting.
        float[] proj = _capi.Render.CurrentProjectionMatrix;
        float r = 0f;
        if (proj != null && proj.Length >= 16)
        {
            // For a standard OpenGL projection, proj[14] / (proj[10] + 1) equals the far distance:
            // near 0.1 and far 100 give -0.2002 / -0.002 ≈ 100.
            float denom = proj[10] + 1f;
            if (Math.Abs(denom) > 1e-6f) r = proj[14] / denom;
        }
        // A result of 1 or less, or a non-finite one, falls back to the viewDistance setting with
        // 512 as default; the range is capped at 1024 blocks.
        if (!(r > 1f) || float.IsNaN(r) || float.IsInfinity(r)) r = _capi.Settings.Int.Get("viewDistance", 512);
        _renderRange = Math.Min(r, ClimateSizeBlocks);

        // The inverse camera matrix's translation column gives the camera position in the camera
        // matrix's own space.
        _camWorld.Set(_invModelView[12], _invModelView[13], _invModelView[14], _invModelView[15]);
        _camWorldVec3.Set(_invModelView[12], _invModelView[13], _invModelView[14]);
        ReadShadowSpace();

        // Daylight rises quickly after sunrise: height 0.3 gives s 0.45 and 0.45^2.5 × 5 ≈ 0.68,
        // reaching 1 from a height of about 0.35.
        float sunArcSin = GameMath.Clamp(h * 1.5f, 0f, 1f);
        float daylight = GameMath.Clamp(sunArcSin * sunArcSin * (float)Math.Sqrt(sunArcSin) * 5f, 0f, 1f);

        // Light scale follows the square of sun strength, reaching 1.2 at full strength.
        float nightAmp = Math.Min(sunStrength * sunStrength, 1f) * 1.2f;
        Vec3f sunColor = _capi.World?.Calendar?.SunColor;
        float sunR = (sunColor?.X ?? 1f) * nightAmp;
        float sunG = (sunColor?.Y ?? 1f) * nightAmp;
        float sunB = (sunColor?.Z ?? 1f) * nightAmp;

        // Sky colour runs from (0.75, 0.075, 0.225) at low daylight to (0.4, 0.6, 1) in full
        // daylight, scaled by the strength factor.
        float dayFogLevel = Lerp(0.75f, CloudFloor, daylight);
        float dayFogLevelG = Lerp(0.075f, 0.6f, daylight);
        float dayFogLevelB = Lerp(0.225f, 1f, daylight);
        dayFogLevel *= nightAmp;
        dayFogLevelG *= nightAmp;
        dayFogLevelB *= nightAmp;

        // Below sun strength 0.15 colours blend toward moonlight-based values; strength 0.1 gives
        // fade 0.5, halfway between.
        if (sunStrength > 0.15f)
        {
            _sunColor.Set(sunR, sunG, sunB);
            _skyColor.Set(dayFogLevel, dayFogLevelG, dayFogLevelB);
        }
        else
        {   // blend toward moonlight at dusk
            float nightFogLevel = 0.2f * moonStrength;
            float nightFogLevelG = 0.4f * moonStrength;
            float nightFogLevelB = 0.7f * moonStrength;
            if (sunStrength > 0.05f)
            {
                float fade = (sunStrength - 0.05f) / 0.1f;
                _sunColor.Set(Lerp(nightFogLevel, sunR, fade), Lerp(nightFogLevelG, sunG, fade), Lerp(nightFogLevelB, sunB, fade));
                _skyColor.Set(Lerp(nightFogLevel, dayFogLevel, fade), Lerp(nightFogLevelG, dayFogLevelG, fade), Lerp(nightFogLevelB, dayFogLevelB, fade));
            }
            else
            {
                _sunColor.Set(nightFogLevel, nightFogLevelG, nightFogLevelB);
                _skyColor.Set(nightFogLevel, nightFogLevelG, nightFogLevelB);
            }
        }

        // Sky cover desaturates the sky colour toward its luma using Rec. 601 weights; full cover
        // gives grey.
        float skyCoverage = GameMath.Clamp(_frame.SkyCoverage, 0f, 1f);
        if (skyCoverage > 0f)
        {
            float avg2 = 0.299f * _skyColor.X + 0.587f * _skyColor.Y + 0.114f * _skyColor.Z;
            _skyColor.Set(Lerp(_skyColor.X, avg2, skyCoverage), Lerp(_skyColor.Y, avg2, skyCoverage), Lerp(_skyColor.Z, avg2, skyCoverage));
        }

        // The storm tint applies to both colours after the sky cover step.
        AdvanceStormTint(deltaTime, vf);
        if (_stormTint > 0.001f) { TintTowardRust(_sunColor, _stormTint); TintTowardRust(_skyColor, _stormTint); }

        // Only the sun term is scaled by cloud light; the ambient term is not.
        float frontLayerScale = _passedIntensity * _cloudLight;
        float backLayerScale = _passedIntensity;
        _sunLight.Set(_sunColor.X * frontLayerScale, _sunColor.Y * frontLayerScale, _sunColor.Z * frontLayerScale);
        _ambientLight.Set(_skyColor.X * backLayerScale, _skyColor.Y * backLayerScale, _skyColor.Z * backLayerScale);

        // Room light uses RoomBrightness (at least 1) and the room fade, independent of the
        // outdoor fade.
        float roomScale = Math.Max(1f, vf.RoomBrightness) * _roomFade;
        float chamberSunScale = roomScale * _cloudLight;
        _roomSunLight.Set(_sunColor.X * chamberSunScale, _sunColor.Y * chamberSunScale, _sunColor.Z * chamberSunScale);
        _roomAmbientLight.Set(_skyColor.X * roomScale, _skyColor.Y * roomScale, _skyColor.Z * roomScale);

        // Ids reset every frame and are read from fixed framebuffer slots; a missing slot leaves
        // its id at 0.
        _depthTexId = 0; _shadowFarTexId = 0; _liquidDepthTexId = 0;
        List<FrameBufferRef> fbs = _capi.Render.FrameBuffers;
        if (fbs != null)
        {
            int depthIdx = (int)EnumFrameBuffer.Primary, shadowFarIdx = 11;
            if (depthIdx < fbs.Count && fbs[depthIdx] != null) _depthTexId = fbs[depthIdx].DepthTextureId;
            if (shadowFarIdx < fbs.Count && fbs[shadowFarIdx] != null) _shadowFarTexId = fbs[shadowFarIdx].DepthTextureId;
            int liquidDepth = 5;
            if (liquidDepth < fbs.Count && fbs[liquidDepth] != null) _liquidDepthTexId = fbs[liquidDepth].DepthTextureId;
        }
        // The pass needs the far shadow matrix and both depth textures; liquid depth is optional.
        _active = _toShadowFar != null && _depthTexId > 0 && _shadowFarTexId > 0;
    }

    /// <summary>
    /// Re-reads the shadow-space data when fog is active, so the scatter pass gets the matrix as it
    /// stands at this later call.
    /// </summary>
    public void PrepareAfterShadows(Provider frame)
    {
        if (_active) ReadShadowSpace();
    }

    // Read the shadow-space matrix and far range from the shader uniforms snapshot.
    private void ReadShadowSpace()
    {
        // Stores the far shadow matrix and range, then transforms the camera position, w included,
        // into that space as the ray start.
        DefaultShaderUniforms uni = _capi.Render.ShaderUniforms;
        _toShadowFar = uni?.ToShadowMapSpaceMatrixFar;
        _shadowRangeFar = uni?.ShadowRangeFar ?? 0f;
        if (_toShadowFar != null)
        {
            Mat4f.MulWithVec4(_toShadowFar, _camWorld, _shadowRayVec);
            _shadowRayStart.Set(_shadowRayVec.X, _shadowRayVec.Y, _shadowRayVec.Z);
        }
    }

    // Storm tint, eased over ~3 s.
    private void AdvanceStormTint(float deltaTime, VolumetricFogConfig vf)
    {
        float targetTint = 0f;
        if (vf.StormTintStrength > 0f)
        {
            if (!_stormSysResolved)
            {
                _stormSysResolved = true;
                // The lookup happens once; when it fails or finds nothing, the target tint stays 0
                // for this renderer's lifetime.
                try { _stormSys = _capi.ModLoader.GetModSystem<SystemTemporalStability>(true); } catch { _stormSys = null; }
            }
            if (_stormSys != null) targetTint = GameMath.Clamp(_stormSys.StormStrength, 0f, 1f) * GameMath.Clamp(vf.StormTintStrength, 0f, 1f);
        }
        _stormTint += (targetTint - _stormTint) * GameMath.Clamp(deltaTime / StormFadeSeconds, 0f, 1f);
        // Snaps to 0 once a fade-out drops below 0.0005.
        if (targetTint <= 0f && _stormTint < 0.0005f) _stormTint = 0f;
    }

    // The warm storm red.
    private static readonly Vec3f StormRust = new Vec3f(1.55f, 0.42f, 0.22f);

    /// <summary>
    /// Pulls a colour toward its luma times the rust colour: grey 0.5 at t = 1 becomes (0.775,
    /// 0.21, 0.11).
    /// </summary>
    private static void TintTowardRust(Vec3f c, float t)
    {
        float avg = 0.299f * c.X + 0.587f * c.Y + 0.114f * c.Z;
        c.X = Lerp(c.X, avg * StormRust.X, t); c.Y = Lerp(c.Y, avg * StormRust.Y, t); c.Z = Lerp(c.Z, avg * StormRust.Z, t);
    }

    // Fades the fog out near the first fog sphere (1 = no fade).
    private float DevastationFade()
    {
        // Only the first sphere's four floats are used. Fog is removed within 1.35 radii and
        // untouched beyond 1.5: radius 100 at distance 145 gives t = 0.05 / 0.15 ≈ 0.333, smoothed
        // to 0.259, returning 0.741.
        try
        {
            DefaultShaderUniforms uni = _capi.Render?.ShaderUniforms;
            if (uni == null || uni.FogSphereQuantity <= 0) return 1f;
            float[] spheres = uni.FogSpheres;
            if (spheres == null || spheres.Length < 8) return 1f;
            float radius = spheres[3] / 1.6f;
            if (!(radius > 1f)) return 1f;
            float dx = spheres[0];
            float dy = spheres[1] + 300f;
            float dz = spheres[2];
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            float t = GameMath.Clamp(GameMath.Clamp(1f - (dist - radius * 0.5f) / radius, 0f, 1f) / DevaFadeWeight, 0f, 1f);
            t = t * t * (3f - 2f * t);
            return 1f - t;
        }
        catch { return 1f; }
    }

    /// <summary>
    /// Caches the answer per camera block for up to 500 ms; sunlight below 2 at that block counts
    /// as underground, and any error counts as above ground.
    /// </summary>
    private bool IsCameraUnderground()
    {
        try
        {
            IClientWorldAccessor world = _capi.World;
            EntityPlayer player = (world as ClientMain)?.EntityPlayer;
            Vec3d cam = player?.CameraPos;
            if (cam == null) return false;
            int x = (int)cam.X, y = (int)cam.Y, z = (int)cam.Z;
            long now = _capi.ElapsedMilliseconds;
            if (x == _probeX && y == _probeY && z == _probeZ && now - _probeMs < UndergroundProbeMs) return _probeUnderground;
            _camBlockPos.Set(x, y, z);
            int sky = world.BlockAccessor.GetLightLevel(_camBlockPos, EnumLightLevelType.OnlySunLight);
            _probeX = x; _probeY = y; _probeZ = z; _probeMs = now;
            _probeUnderground = sky < UndergroundSunLightThreshold;
            return _probeUnderground;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reused by the light probe, so no BlockPos is allocated per probe.
    /// </summary>
    private readonly BlockPos _camBlockPos = new(0, 0, 0);

    /// <summary>
    /// Both color attachments are written in a single draw of the scatter pass.
    /// </summary>
    private static readonly DrawBuffersEnum[] ScatterDrawBuffers =
    {
        DrawBuffersEnum.ColorAttachment0,
        DrawBuffersEnum.ColorAttachment1,
    };

    /// <summary>
    /// Unsubscribes events and frees GL resources; deletion errors are ignored and ids reset, so a
    /// second call deletes nothing.
    /// </summary>
    public void Dispose()
    {
        _capi.Event.BlockChanged -= OnBlockChanged;
        _capi.Event.ChunkDirty -= OnChunkDirty;
        _rooms.Dispose();
        DisposeScatterFramebuffer();
        if (_climateTexId > 0) { try { GL.DeleteTexture(_climateTexId); } catch { } _climateTexId = 0; }
        if (_noiseTexId > 0) { try { GL.DeleteTexture(_noiseTexId); } catch { } _noiseTexId = 0; }
    }
}
