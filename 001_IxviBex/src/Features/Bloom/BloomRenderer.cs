/*
 * replaces the engine bloom with a glow built on its own low-res framebuffers. At the
 * Postprocessing slot it turns off the platform's RenderBloom flag, so vanilla bloom does not
 * draw. At the FinalComposition slot it thresholds the primary frame into a quarter-res buffer,
 * blurs that buffer, and binds the result to the engine's Final shader with intensity uniforms.
 * PrepareFrame must run before both steps, because it decides _active and _intensity for the
 * frame. _compositeBound tracks whether the Final uniforms currently ask for the composite, so
 * they are turned off once when the effect stops.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.Bloom;

/// <summary>watches the final frame for bright pixels (vanilla bloom mask),
/// blurs them and the final pass adds the blob on top of the frame.
/// copy + threshold + 2 blur passes on a quarter res buffer and
/// adds one composite call to the engine <c>final</c> pass.</summary>
public sealed class BloomRenderer : IModFeature, IDisposable, IUniformSource, IPostEffect {
    /// <summary>
    /// kept for logging, shader lookup, framebuffer lists and the engine Final shader.
    /// </summary>
    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// read each frame rather than cached, so slider changes apply on the next frame.
    /// </summary>
    private readonly Func<ConfigLoader> _getConfig;

    /// <summary>
    /// two steps at the same order: suppress vanilla bloom during postprocessing, then render and
    /// bind during final composition.
    /// </summary>
    public IReadOnlyList<PostStep> Steps { get; }

    private const int PostOrder = 200;
    /// <summary>
    /// reused for every blur uniform instead of allocating a vector each pass.
    /// </summary>
    private readonly Vec2f _blurDir = new();
    /// <summary>
    /// full-res texel size of the primary frame, rewritten before each bright pass.
    /// </summary>
    private readonly Vec2f _srcTexel = new();

    /// <summary>
    /// the Final program instance last checked for the composite uniform; a new instance triggers a
    /// fresh check.
    /// </summary>
    private IShaderProgram _finalChecked;
    /// <summary>
    /// cached answer for _finalChecked.
    /// </summary>
    private bool _finalHasComposite;

    private const string BrightShaderName = "bloom";
    private const string BlurShaderName = "bloom_blur";
    /// <summary>
    /// the bloom texture goes on unit 8 so it does not take units 0 and 1, which the bright pass
    /// uses for scene and mask.
    /// </summary>
    private const int BloomTextureUnit = 8;
    /// <summary>
    /// each side is divided by 4, e.g. 1920x1080 becomes 480x270.
    /// </summary>
    private const int DownsampleFactor = 4;
    /// <summary>
    /// each iteration runs one horizontal and one vertical pass, ending back in the bright buffer.
    /// </summary>
    private const int BlurIterations = 2;

    private readonly ModContext _ctx;

    /// <summary>
    /// resolved lazily on the first suppression call, then reused.
    /// </summary>
    private AccessTools.FieldRef<ClientPlatformWindows, bool> _renderBloomRef;
    private bool _renderBloomGone; // field rename stops us
    /// <summary>
    /// fetched once through PlatformAccess, then kept.
    /// </summary>
    private ClientPlatformWindows _platform;
    private MeshRef _screenQuad;
    private FrameBufferRef _brightFb;
    private FrameBufferRef _blurFb;
    /// <summary>
    /// colour texture of _brightFb; it holds the finished blur after the passes, so Final samples
    /// it.
    /// </summary>
    private int _brightTexId;
    private int _blurTexId;
    /// <summary>
    /// size of both low-res buffers; zero means none exist yet.
    /// </summary>
    private int _width;
    private int _height;

    /// <summary>
    /// set by PrepareFrame; cleared when a pass throws, until the next PrepareFrame.
    /// </summary>
    private bool _active;
    /// <summary>
    /// true while Final's uniforms ask for the bloom composite, so turning off can reset them
    /// exactly once.
    /// </summary>
    private bool _compositeBound;
    private float _intensity;

    public BloomRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, ModContext ctx) {
        _capi = api;
        _getConfig = getConfig;
        _ctx = ctx;
        Steps = new[] {
            new PostStep(PostSlot.Postprocessing, PostOrder, SuppressVanillaBloom),
            new PostStep(PostSlot.FinalComposition, PostOrder, RenderBloomAndBindFinal)
        };
    }
    /// <summary>
    /// the feature id is the bright shader's name.
    /// </summary>
    public string Id => BrightShaderName;
    public bool IsEnabled(ConfigLoader c) => c.Bloom.Enabled;
    /// <summary>
    /// no settings page is returned here.
    /// </summary>
    public GuiInterface Page => null;
    /// <summary>
    /// both shader programs are preloaded so Get can return them when the first frame renders.
    /// </summary>
    public void Register(ModContext ctx) {
        ctx.Post.Register(this, Id);
        ctx.Shaders.Preload(BrightShaderName);
        ctx.Shaders.Preload(BlurShaderName);
    }

    /// <summary>no uniform streaming, the bloom feature lives off the
    /// composite stage and its own shader programs.</summary>
    public EnumShaderProgram[] Targets => NoTargets;

    /// <summary>
    /// shared empty array, so no shader program receives streamed uniforms.
    /// </summary>
    private static readonly EnumShaderProgram[] NoTargets = System.Array.Empty<EnumShaderProgram>();
    /// <summary>
    /// nothing to write, because Targets is empty.
    /// </summary>
    public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }
    public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope) { }

    /// <summary>
    /// the effect runs while enabled, or while the envelope is still above zero after disabling so
    /// it can fade. It also needs the vanilla Bloom setting on and a Final shader with the
    /// composite. Example: envelope 0.5 and Intensity 1.2 give 0.6; a negative Intensity gives 0.
    /// </summary>
    public void PrepareFrame(float dt, Provider frame, float envelope) {
        BloomConfig bloom = _getConfig().Bloom;
        _active = (bloom.Enabled || envelope > 0f)
                  && ClientSettings.Bloom
                  && FinalHasComposite(_capi.Render.GetEngineShader(EnumShaderProgram.Final));
        _intensity = envelope * Math.Max(0f, bloom.Intensity);
    }

    /// <summary>checks each Final program instance once for the bloom composite,
    /// so a missing composite is warned about only once.</summary>
    private bool FinalHasComposite(IShaderProgram finalProg) {
        // a null program is not cached, so the next non-null one is still checked.
        if (finalProg == null) return false;
        // the check runs only when the engine hands out a different program instance, e.g. after a
        // shader reload.
        if (!ReferenceEquals(finalProg, _finalChecked)) {
            _finalChecked = finalProg;
            // the composite is detected by the presence of the sm_bloomTex uniform.
            _finalHasComposite = finalProg.HasUniform("sm_bloomTex");
            if (!_finalHasComposite)
                _capi.Logger.Warning("[IxviBex] Bloom: the Final shader has no bloom composite (final.fsh replaced by another mod?), vanilla bloom stays.");
        }
        return _finalHasComposite;
    }

    /// <summary>
    /// runs each frame while active. It clears the flag every time rather than once, so anything
    /// setting it back is overridden the next frame.
    /// </summary>
    private void SuppressVanillaBloom(RenderScope scope) {
        if (!_active || _renderBloomGone) return;
        ClientPlatformWindows p = scope.Platform;
        if (p == null) return;
        try {
            // if the field cannot be found or written, the catch latches _renderBloomGone and
            // suppression stops for the session, leaving vanilla bloom on.
            _renderBloomRef ??= AccessTools.FieldRefAccess<ClientPlatformWindows, bool>("RenderBloom");
            _renderBloomRef(p) = false;
        } catch { _renderBloomGone = true; }
    }

    /// <summary>final pass (or last time): bloom passes, bind texture on the final uniform</summary>
    private void RenderBloomAndBindFinal(RenderScope scope) {
        // runs when active, or once more after deactivation to clear uniforms that are still
        // bound.
        if (!_active && !_compositeBound) return;
        try {
            IShaderProgram finalProg = _capi.Render.GetEngineShader(EnumShaderProgram.Final);
            if (finalProg == null) return;

            IShaderProgram bright = _ctx.Shaders.Get(BrightShaderName);
            IShaderProgram blur = _ctx.Shaders.Get(BlurShaderName);
            // inactive, or a shader not loaded: only the cleanup path runs, and it does nothing if
            // nothing was bound.
            if (!_active || bright == null || blur == null) {
                if (_compositeBound) {
                    _compositeBound = false;
                    // uniforms are written only if Final has the composite, since the names would
                    // not exist otherwise.
                    if (FinalHasComposite(finalProg)) {
                        finalProg.Use();
                        try {
                            finalProg.Uniform("sm_bloomEnabled", 0f);
                            finalProg.Uniform("sm_bloomOverride", 0f);
                        } finally { finalProg.Stop(); }
                    }
                }
                return;
            }

            // RenderBloomPasses returns false without drawing when a platform object, a buffer or
            // a texture is unavailable.
            bool ok = RenderBloomPasses(bright, blur);

            finalProg.Use();
            try {
                if (ok) {
                    // after two blur iterations the final vertical pass writes into _brightFb, so
                    // its texture holds the result.
                    finalProg.BindTexture2D("sm_bloomTex", _brightTexId, BloomTextureUnit);
                    // moves the active unit back to 0 from 8, so texture binds made after this
                    // land on unit 0.
                    GL.ActiveTexture(TextureUnit.Texture0);
                    finalProg.Uniform("sm_bloomEnabled", 1f);
                    finalProg.Uniform("sm_bloomOverride", 1f);
                    finalProg.Uniform("sm_bloomIntensity", _intensity);
                    _compositeBound = true;
                } else {
                    finalProg.Uniform("sm_bloomEnabled", 0f);
                    finalProg.Uniform("sm_bloomOverride", 0f);
                    _compositeBound = false;
                }
            }
            finally { finalProg.Stop(); }
        } catch (Exception e) {
            _capi.Logger.Error("[IxviBex] Bloom pass failed: " + e.Message);
            // stops rendering until PrepareFrame recomputes _active on the next frame.
            _active = false;
        }
    }

    /// <summary>
    /// guards come first, then GL state is saved and the passes run. Blend and depth are disabled
    /// for them. The finally block restores the primary framebuffer, blend, depth and the active
    /// unit even if a pass throws.
    /// </summary>
    private bool RenderBloomPasses(IShaderProgram brightShader, IShaderProgram blurShader) {
        _platform ??= PlatformAccess.GetClientPlatformWindows(_capi);
        if (_platform == null) return false;
        _screenQuad ??= PlatformAccess.GetScreenQuad(_platform);
        if (_screenQuad == null) return false;
        List<FrameBufferRef> rend = _capi.Render.FrameBuffers;
        int primaryIndex = (int)EnumFrameBuffer.Primary;
        if (rend == null || primaryIndex >= rend.Count
          || rend[primaryIndex] == null)
            return false;
        FrameBufferRef primary = rend[primaryIndex];
        // attachment 0 of the primary framebuffer is the scene colour; an id of 0 or less means it
        // is unusable.
        int srcColor = primary.ColorTextureIds != null && primary.ColorTextureIds.Length > 0 ? primary.ColorTextureIds[0] : 0;
        if (srcColor <= 0) return false;
        // attachment 1 is the bloom mask read by the bright shader; without it the pass is
        // skipped.
        int maskTex = primary.ColorTextureIds != null && primary.ColorTextureIds.Length > 1
            ? primary.ColorTextureIds[1] : 0;
        if (maskTex <= 0) return false;

        // creates or resizes the low-res buffers; fails when the screen is too small or a buffer
        // is incomplete.
        if (!EnsureFramebuffers(primary)) return false;

        BloomConfig bloom = _getConfig().Bloom;
        // negative settings are clamped to 0.
        float threshold = Math.Max(0f, bloom.Threshold);
        float radius = Math.Max(0f, bloom.Radius);

        bool blendWasOn = GL.IsEnabled(EnableCap.Blend);
        bool depthWasOn = GL.IsEnabled(EnableCap.DepthTest);
        int prevActiveTexture = GL.GetInteger(GetPName.ActiveTexture);
        try {
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.DepthTest);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _brightFb.FboId);
            GL.Viewport(0, 0, _width, _height);
            // the bright shader samples the full-res frame, so the texel is 1/primary size, e.g.
            // 1/1920, while drawing at quarter size.
            _srcTexel.X = 1f / Math.Max(1, primary.Width);
            _srcTexel.Y = 1f / Math.Max(1, primary.Height);
            brightShader.Use();
            try {
                brightShader.BindTexture2D("scene", srcColor, 0);
                brightShader.BindTexture2D("bloomMaskTex", maskTex, 1);
                brightShader.Uniform("sm_srcTexel", _srcTexel);
                brightShader.Uniform("sm_threshold", threshold);
                _platform.RenderFullscreenTriangle(_screenQuad);
            } finally { brightShader.Stop(); }

            blurShader.Use();
            try {
                for (int i = 0; i < BlurIterations; i++) {
                    // horizontal pass from bright into blur; the step is one low-res texel, e.g.
                    // 1/480.
                    BlurPass(blurShader, _brightTexId, _blurFb, 1f / _width, 0f, radius);
                    // vertical pass from blur back into bright, so each iteration leaves the
                    // result in bright.
                    BlurPass(blurShader, _blurTexId, _brightFb, 0f, 1f / _height, radius);
                }
            } finally { blurShader.Stop(); }
        } finally {
            _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            if (blendWasOn) GL.Enable(EnableCap.Blend); else GL.Disable(EnableCap.Blend);
            if (depthWasOn) GL.Enable(EnableCap.DepthTest); else GL.Disable(EnableCap.DepthTest);
            GL.ActiveTexture((TextureUnit)prevActiveTexture);
            // unbinds the 2D texture on the restored active unit, leaving the last pass texture
            // unbound.
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }
        return true;
    }

    /// <summary>
    /// the shader must already be in use. It draws a fullscreen triangle into dst at dst's size,
    /// sampling srcTex on unit 0.
    /// </summary>
    private void BlurPass(IShaderProgram blurShader, int srcTex, FrameBufferRef dst, float dirX, float dirY, float radius) {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, dst.FboId);
        GL.Viewport(0, 0, dst.Width, dst.Height);
        blurShader.BindTexture2D("bloomTex", srcTex, 0);
        _blurDir.X = dirX; _blurDir.Y = dirY;
        blurShader.Uniform("sm_blurDir", _blurDir);
        blurShader.Uniform("sm_blurScale", radius);
        _platform.RenderFullscreenTriangle(_screenQuad);
    }

    private bool EnsureFramebuffers(FrameBufferRef primary) {
        // integer division then at least 1, e.g. a 7-pixel-wide frame gives 1, which the next
        // check rejects.
        int w = Math.Max(1, primary.Width / DownsampleFactor);
        int h = Math.Max(1, primary.Height / DownsampleFactor);
        if (w <= 1 || h <= 1) return false;
        // buffers are rebuilt only when the low-res size changes, e.g. on window resize.
        if (_brightFb != null && _width == w && _height == h) return true;

        DisposeFramebuffers();
        _brightFb = CreateLowResFb(w, h);
        _blurFb = CreateLowResFb(w, h);
        // if either buffer fails, both are dropped so the pair is never half built.
        if (_brightFb == null || _blurFb == null) {
            DisposeFramebuffers();
            _platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            return false;
        }
        _brightTexId = _brightFb.ColorTextureIds[0];
        _blurTexId = _blurFb.ColorTextureIds[0];
        _width = w; _height = h;
        // creation binds its own framebuffer and texture, so the primary framebuffer is reloaded
        // and the texture unbound.
        _platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        return true;
    }

    /// <summary>
    /// one colour-only framebuffer in R11G11B10 float. It stores values above 1 without alpha, so
    /// bright spots keep their strength through the blur.
    /// </summary>
    private FrameBufferRef CreateLowResFb(int w, int h) {
        FrameBufferRef fb = new() {
            FboId = GL.GenFramebuffer(),
            Width = w,
            Height = h,
            ColorTextureIds = new[] { GL.GenTexture() },
        };
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
        GL.BindTexture(TextureTarget.Texture2D, fb.ColorTextureIds[0]);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R11fG11fB10f, w, h, 0, PixelFormat.Rgb, PixelType.Float, IntPtr.Zero);
        // linear filtering smooths sampling between low-res texels and when the composite scales
        // the texture up.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // clamping keeps the blur from pulling in colour from the opposite edge.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, fb.ColorTextureIds[0], 0);
        GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete) {
            _capi.Logger.Error($"[IxviBex] Bloom FBO incomplete: {status}");
            // disposal errors are ignored; a null return tells EnsureFramebuffers to give up.
            try { _platform?.DisposeFrameBuffer(fb); } catch { }
            return null;
        }
        return fb;
    }

    private void DisposeFramebuffers() {
        // each buffer is disposed separately, and errors are swallowed so the second buffer is
        // still released.
        if (_brightFb != null) { try { _platform?.DisposeFrameBuffer(_brightFb); } catch { } _brightFb = null; }
        if (_blurFb != null) { try { _platform?.DisposeFrameBuffer(_blurFb); } catch { } _blurFb = null; }
        // zeroed size forces EnsureFramebuffers to rebuild on the next pass.
        _brightTexId = 0; _blurTexId = 0; _width = 0; _height = 0;
    }

    public void Dispose() => DisposeFramebuffers();
}
