/*
 * Renders cloud shadows in two stages. Early in each frame a full-screen pass turns the cloud map
 * into a square R16f map; the map is centred on the camera's point projected up the light
 * direction onto the cloud deck, and its placement is stored in fields. Later, the deferred
 * relight shader (through PushRelightUniforms) and the liquid shader (during the transparent pass)
 * read the map using that stored placement, converted to camera-relative values. Every early exit
 * goes through Report, which leaves the map inactive and logs only when the status changes.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.SunShadows;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.CloudShadows;

/// <summary>
/// Cloud shadows: once per frame, before the scene, the cloud map is projected along the light direction (sun or moon) into a
/// square shadow map by a full-screen pass. The deferred relight shader and the liquid shader then read that map with its
/// placement. The map is aligned to whole texels of the cloud tile grid and its size is bucketed, so steady positions
/// reproduce the same values.
/// </summary>
public sealed class CloudShadowRenderer : IModFeature, IDisposable, IRenderPass
{
    internal const string MapShaderName = "cloudshadowmap";
    private const string BufferKey = "cloudshadow";

    private const int MaxMapSize = 512;
    /// <summary>
    /// Resolution is chosen per cloud tile, so a tile never takes more than 20 map texels, however
    /// small the view distance is.
    /// </summary>
    private const int MaxTexelsPerTile = 20;
    /// <summary>
    /// Map sizes are rounded up to multiples of this, so small changes in view distance or light
    /// slope reuse the same buffer size.
    /// </summary>
    private const int SizeStep = 32;

    /// <summary>Distance added to the view distance for the map's half span.</summary>
    private const double ReceiverMargin = 64d;
    /// <summary>Height range the slanted light must still cover, scaled by the light's slope.</summary>
    private const double ReceiverHeightSpread = 64d;
    private const double MaxCoveredSlope = 4d;

    /// <summary>At or below this drop-shadow intensity there is no direct light to shade.</summary>
    private const float MinShadowIntensity = 0.01f;
    /// <summary>
    /// Below this light height, dividing by ly would give a very large horizontal shear, so the
    /// frame is treated as idle.
    /// </summary>
    private const double MinLightY = 0.05;
    private const float HeightMargin = 0.25f;

    /// <summary>Distance below the bottom of the cloud slab over which the shadow fades in.</summary>
    private const double SlabFadeBlocks = 24d;

    private readonly ICoreClientAPI _capi;
    private readonly Func<ConfigLoader> _getConfig;
    private ModContext _ctx;
    private MeshRef _screenQuad;
    private readonly RenderStep[] _steps;

    private bool _active;
    private bool _liquidOn; // the liquid shader last received cs_on 1
    private bool _liquidFailed;
    private int _mapTexture;
    private double _mapCornerX, _mapCornerZ;
    private double _mapSpan;
    private double _deckY;
    private double _slabBottom; // deck + LoMin * tile: the edge the in-slab shaft fade runs ahead of
    private bool _failed;
    private readonly GlStateGuard _guard = new();
    private readonly Vec2f _shear = new();
    private readonly Vec2f _origin = new();
    private readonly Vec2f _offset = new();
    private readonly Vec2f _heightFade = new();
    private string _status = "";
    /// <summary>
    /// Holds the size and texel density last announced as on; Report clears it, so the next
    /// successful frame announces itself again.
    /// </summary>
    private (int size, int tex)? _onReported;

    public CloudShadowRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig)
    {
        _capi = api;
        _getConfig = getConfig;
        // Each step's number sets its order inside its render stage: the map is built in the
        // Before stage, ahead of any reader.
        _steps =
        [
            new RenderStep(EnumRenderStage.Before, 0.02, (dt, scope) => Render(scope)),
            // Hands the map to the liquid shader during the transparent pass.
            new RenderStep(EnumRenderStage.OIT, 0.365, (dt, _) => FeedLiquid()),
        ];
    }

    public string Id => "cloudshadows";
    public bool IsEnabled(ConfigLoader c) => true;

    /// <summary>Cloud shadows are only used by the deferred path.</summary>
    private static bool Wanted(ConfigLoader c) => c.CloudShadows.Enabled && c.Deferred.Usable;
    public GuiInterface Page => null;

    public void Register(ModContext ctx)
    {
        _ctx = ctx;
        // Compile the map shader ahead of its first use.
        ctx.Shaders.Preload(MapShaderName);
    }

    public void OnConfigChanged(ConfigLoader c)
    {
        if (Wanted(c)) return;
        // The buffer is only released here; GetOrCreate makes a new one when the feature is next
        // wanted.
        _active = false; // stale map must not hide the shadow pass while Cloud Shadows is off
        _ctx?.Buffers.Release(BufferKey);
    }

    public IReadOnlyList<RenderStep> Steps => _steps;

    public void Dispose()
    {
        // Only the map buffer is owned here.
        _ctx?.Buffers.Release(BufferKey);
    }

    private void Render(RenderScope scope)
    {
        // It is cleared before building starts, so a throwing frame leaves the map inactive and
        // its readers write cs_on 0.
        _active = false;
        try
        {
            _active = BuildMap(scope);
            // Success resets the latch, so a later failure is logged again.
            _failed = false;
        }
        catch (Exception e)
        {
            // Logged once until a frame succeeds again.
            if (!_failed) _capi.Logger.Error("[IxviBex] Cloud shadows failed: " + e.Message);
            _failed = true;
        }
    }

    private bool BuildMap(RenderScope scope)
    {
        // Report always returns false, so each of these early exits also makes the frame inactive.
        if (!Wanted(scope.Config)) return Report("off");
        if (ShaderProgramBase.shadowmapQuality <= 0 || ClientSettings.SSAOQuality <= 0) return Report("off (needs shadows and Deferred Lighting with engine SSAO on)");

        var frame = scope.Frame;
        if (frame.DropShadowIntensity <= MinShadowIntensity) return Report("idle (no direct light)");

        var game = _capi.World as ClientMain;
        if (game?.EntityPlayer?.CameraPos == null) return Report("waiting for the world");
        if (!frame.TryGetCloudMap(out var map)) return Report("off (no cloud map: the cloud renderer is not 'volumetric')");
        if (!map.AnyCloud) return Report("idle (no clouds)");

        // The unit light direction (sun or moon).
        if (!SunShadowRenderer.LightDirection(game, out var lx, out double ly, out var lz) || ly < MinLightY) return Report("idle (light at the horizon)");

        var prog = scope.Shaders.Get(MapShaderName) as ShaderProgram;
        if (prog == null) return Report("off (shader failed to compile)");
        var platform = scope.Platform;
        if (platform == null) return Report("waiting for the platform");
        if (_screenQuad == null) _screenQuad = PlatformAccess.GetScreenQuad(platform);
        if (_screenQuad == null) return Report("waiting for the platform");

        int tile = map.TileSize;
        // These are the horizontal offsets per unit of height along the light ray; ly is at least
        // 0.05 here, so each is at most 20 times the horizontal light component.
        double dirX = lx / ly, dirZ = lz / ly;
        // Horizontal shift per unit of height, capped.
        var stretch = Math.Min(Math.Sqrt(dirX * dirX + dirZ * dirZ), MaxCoveredSlope);
        // Square span: the map is isotropic in grid units.
        var span = ClientSettings.ViewDistance + ReceiverMargin;
        // Example with view distance 256 and tile 16: span = 320 and viewSpan = 576, giving
        // texPerTile = floor(512*16/1152) = 7.
        var viewSpan = span + 256d;
        const int TargetSize = 512;
        int texPerTile = Math.Clamp((int)Math.Floor((double)TargetSize * tile / (2.0 * viewSpan)),
                                    1, MaxTexelsPerTile);
        // Continuing with stretch 1: size = ceil(2*(320 + 64)*7/16) = 336, which then rounds up to
        // 352 below.
        int size = (int)Math.Ceiling(2.0 * (span + stretch * ReceiverHeightSpread) * texPerTile / tile);
        // The size is rounded up to a multiple of SizeStep and limited to the range SizeStep to
        // MaxMapSize; because it is always even, size / 2 is exact.
        size = Math.Clamp((size + SizeStep - 1) / SizeStep * SizeStep, SizeStep, MaxMapSize);
        var target = scope.Buffers.GetOrCreate(BufferKey, size, size, true, PixelInternalFormat.R16f);
        if (target == null) return Report("off (no map target)");

        // Origin bucketed to whole texels, so steady positions reproduce the same floats.
        var p = game.EntityPlayer.CameraPos;
        // Grid-space xz of the camera projected along the light onto the cloud deck.
        double u = (p.X + dirX * (map.DeckY - p.Y) - map.GridOriginX) / tile;
        double v = (p.Z + dirZ * (map.DeckY - p.Y) - map.GridOriginZ) / tile;
        // The corner sits half the map width below the camera's texel, in whole texels; with
        // texPerTile 7 and size 352 the map spans 352/7, about 50.3 tiles.
        double u0 = (Math.Floor(u * texPerTile) - size / 2) / texPerTile;
        double v0 = (Math.Floor(v * texPerTile) - size / 2) / texPerTile;
        var spanTiles = (double)size / texPerTile;

        // Cloud layer height range, with a margin.
        float baseMin = map.LoMin - HeightMargin, baseMax = map.HiMax + HeightMargin;

        // Capture is paired with Release in the outer finally block, so Release runs even when the
        // pass throws.
        _guard.Capture();
        try
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, target.FboId);
            GL.Viewport(0, 0, size, size);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.ScissorTest);

            ((ShaderProgramBase)prog).Use();
            try
            {
                ((ShaderProgramBase)prog).BindTexture2D("cs_cloudMap", map.TextureId);
                _origin.X = (float)u0; _origin.Y = (float)v0;
                ((ShaderProgramBase)prog).Uniform("cs_origin", _origin);
                ((ShaderProgramBase)prog).Uniform("cs_span", (float)spanTiles);
                _shear.X = (float)dirX; _shear.Y = (float)dirZ;
                ((ShaderProgramBase)prog).Uniform("cs_shear", _shear);
                ((ShaderProgramBase)prog).Uniform("cs_invLy", (float)(1.0 / ly));
                ((ShaderProgramBase)prog).Uniform("cs_yMin", baseMin);
                ((ShaderProgramBase)prog).Uniform("cs_yMax", baseMax);
                platform.RenderFullscreenTriangle(_screenQuad);
                ((ShaderProgramBase)prog).BindTexture2D("cs_cloudMap", 0);
            }
            finally { ((ShaderProgramBase)prog).Stop(); }
        }
        finally { _guard.Release(); }

        // The placement is stored only after a successful draw; the readers use these world-space
        // values and turn them into camera-relative ones each time.
        _mapTexture = target.ColorTextureIds[0];
        _mapCornerX = map.GridOriginX + u0 * tile;
        _mapCornerZ = map.GridOriginZ + v0 * tile;
        _mapSpan = spanTiles * tile;
        _deckY = map.DeckY;
        // LoMin and HiMax are heights in tile units relative to the deck, which is why the slab
        // bottom multiplies by tile.
        _slabBottom = map.DeckY + (double)baseMin * tile;
        ReportOn(size, texPerTile);
        return true;
    }

    /// <summary>
    /// The current config is checked again here, so switching the feature off hides the map from
    /// its readers before the next Render.
    /// </summary>
    internal bool Active => _active && Wanted(_getConfig());

    /// <summary>Pushes the deferred relight uniforms; cs_on 0 while inactive.</summary>
    internal void PushRelightUniforms(ShaderProgramBase s)
    {
        bool on = Active;
        s.Uniform("cs_debug", on && _getConfig().CloudShadows.Debug ? 1 : 0);
        PushReceiverUniforms(s, on);
    }

    /// <summary>Pushes the cloud-shadow state onto the liquid shader. Once off has been pushed, nothing is done while inactive.
    /// The active texture unit is restored afterwards.</summary>
    private void FeedLiquid()
    {
        bool on = Active;
        // While inactive, the shader is written once to turn the effect off; after that nothing is
        // written until the map becomes active again.
        if (!on && !_liquidOn) return;
        var s = _capi.Render.GetEngineShader(EnumShaderProgram.Chunkliquid) as ShaderProgramBase;
        if (s == null || !s.HasUniform("cs_on")) return;
        var restore = GL.GetInteger(GetPName.ActiveTexture);
        try
        {
            s.Use();
            try
            {
                PushReceiverUniforms(s, on);
                // This is set only after the uniforms are written, so a write that throws leaves
                // the previous state and the next frame tries again.
                _liquidOn = on;
            }
            finally { s.Stop(); }
            _liquidFailed = false;
        }
        catch (Exception e)
        {
            if (!_liquidFailed)
                _capi.Logger.Error("[IxviBex] Cloud shadows on water failed: " + e.Message);
            _liquidFailed = true;
        }
        finally
        {
            // Binding the map changes the active texture unit; put back the one the game had.
            GL.ActiveTexture((TextureUnit)restore);
        }
    }

    /// <summary>The map with its corner and span relative to the camera, the light shear, the deck height and the height
    /// fade, plus the on switch and strength. cs_on 0 skips the rest.</summary>
    private void PushReceiverUniforms(ShaderProgramBase s, bool on)
    {
        s.Uniform("cs_on", on ? 1 : 0);
        // Strength is clamped to 0..1 when it is written, so out-of-range config values cannot
        // over-darken or brighten.
        s.Uniform("cs_strength", on
                  ? Math.Clamp(_getConfig().CloudShadows.Strength, 0f, 1f)
                  : 0f);
        if (!on) return;
        var p = _capi.World.Player.Entity.CameraPos;
        s.BindTexture2D("cs_map", _mapTexture);
        s.Uniform("cs_shear", _shear);
        s.Uniform("cs_deckRel", (float)(_deckY - p.Y));
        s.Uniform("cs_scale", (float)(1.0 / _mapSpan));
        // The camera's position within the map as a fraction of the span; a camera at the map's
        // centre gives (0.5, 0.5).
        _offset.X = (float)((p.X - _mapCornerX) / _mapSpan);
        _offset.Y = (float)((p.Z - _mapCornerZ) / _mapSpan);
        s.Uniform("cs_offset", _offset);
        // The fade band starts SlabFadeBlocks below the slab bottom and ends at the slab bottom,
        // both given relative to the camera height.
        _heightFade.X = (float)(_slabBottom - SlabFadeBlocks - p.Y);
        _heightFade.Y = (float)(_slabBottom - p.Y);
        s.Uniform("cs_heightFade", _heightFade);
    }

    private bool Report(string status)
    {
        // Any non-on status clears the on record, so a return to on is always announced.
        _onReported = null;
        if (status == _status) return false;
        _status = status;
        if (IxviBexSystem.Debug) _capi.Logger.Notification("[IxviBex] Cloud shadows: " + status);
        return false;
    }

    /// <summary>The "on" status with its render size: re-announced when either changes, never a per-frame line.</summary>
    private void ReportOn(int size, int texelsPerTile)
    {
        // Report compares the full status string, so a change in size or texel density gives a new
        // line, while an unchanged on state logs nothing.
        if (_onReported is { } r && r.size == size && r.tex == texelsPerTile) return;
        Report($"on (map {size}^2, {texelsPerTile} texels per tile)");
        _onReported = (size, texelsPerTile);
    }
}
