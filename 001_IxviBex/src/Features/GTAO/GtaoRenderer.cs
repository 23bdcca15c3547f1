/*
 * Draws a ground-truth ambient-occlusion image into the engine's SSAO blur targets each frame, and
 * turns the engine's own SSAO flag off between the Postprocessing and FinalComposition steps.
 * PrepareFrame runs first and stores the config, the effect envelope and the projection scale in
 * fields. The Postprocessing step then renders a fullscreen pre-pass into two cached textures,
 * runs the AO pass that reads them, and optionally blurs the result in two directions. The
 * engine's RenderSSAO flag is cleared through a Harmony field reference only after a successful
 * pass, and is set back at FinalComposition. The pre-pass framebuffer and textures belong to this
 * class and are freed when the effect is inactive, when the target size changes, or on Dispose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.GTAO
{
    /// <summary>
    /// Registers the GTAO ground-truth ambient-occlusion pass as a post step
    /// at Postprocessing order 100, and restores the engine SSAO flag at FinalComposition.
    /// </summary>
    public sealed class GtaoRenderer : IModFeature, IDisposable, IUniformSource, IPostEffect
    {
        readonly ICoreClientAPI _capi;
        /// <summary>
        /// Called on every use rather than cached, so PrepareFrame and RenderGtaoPass always read
        /// the current config object.
        /// </summary>
        readonly Func<ConfigLoader> _getConfig;
        readonly PostStep[] _steps;
        const int PostOrder = 100;
        const string ShaderName = "gtao";
        const string DepthShaderName = "gtao_depth"; // pre-pass shader
        const string BlurShaderName = "gtao_blur"; // blur of the raw AO

        /// <summary>
        /// Resolved lazily by whichever step needs it first, then reused; writing through it sets
        /// the platform's RenderSSAO field directly.
        /// </summary>
        HarmonyLib.AccessTools.FieldRef<ClientPlatformWindows, bool> _renderSsaoRef;
        readonly ModContext _ctx;
        /// <summary>
        /// Set from the render scope at each Postprocessing step; RenderGtaoPass and BlurPass draw
        /// through it.
        /// </summary>
        ClientPlatformWindows _platform;
        /// <summary>
        /// Fetched from the platform once and kept; while it is still null the fetch is retried
        /// each frame.
        /// </summary>
        MeshRef _screenQuad;
        // Engine frame buffer indices used as AO targets and blur scratch.
        static readonly int SsaoRawIndex = 13, SsaoBlurHIndex = 15, SsaoBlurVIndex = 14;

        // Own pre-pass attachments, rendered fullscreen by the pre-pass shader. Cached across frames
        // while the target keeps its dimensions; released when it changes, and in Dispose.
        int _prepassFbo, _prepassDepthTex, _prepassCentreTex, _prepassW, _prepassH;
        // DrawBuffers(GL_COLOR_ATTACHMENT0, GL_COLOR_ATTACHMENT1).
        static readonly DrawBuffersEnum[] PrepassDrawBuffers =
        {
            (DrawBuffersEnum)36064,
            (DrawBuffersEnum)36065
        };
        /// <summary>
        /// Capture and Release bracket the whole of RenderGtaoPass, so the GL state is released on
        /// every exit, including early returns.
        /// </summary>
        readonly GlStateGuard _guard = new GlStateGuard();

        /// <summary>
        /// Returned by Targets, so no engine shader program is listed, and WriteStatic and
        /// WritePerFrame stay empty.
        /// </summary>
        private static readonly EnumShaderProgram[] NoTargets = Array.Empty<EnumShaderProgram>();

        /// <summary>
        /// _active and _intensity are recomputed in PrepareFrame and read by both post steps; an
        /// exception in RenderAndSuppress clears _active, which makes RestoreSsao skip that frame
        /// too.
        /// </summary>
        bool _active;
        float _intensity;
        /// <summary>
        /// These vectors are reused and overwritten before each uniform upload, so no vector is
        /// allocated per draw.
        /// </summary>
        readonly Vec2f _blurDir = new Vec2f();
        readonly Vec2f _texel = new Vec2f();
        readonly Vec2f _fullSize = new Vec2f();
        /// <summary>
        /// These hold the horizontal and vertical projection scale and fall back to 1 when no
        /// matrix is available.
        /// </summary>
        float _projScale = 1f;
        float _projScaleY = 1f;
        public IReadOnlyList<PostStep> Steps => _steps;

        public GtaoRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, ModContext ctx)
        {
            _capi = api;
            _getConfig = getConfig;
            _ctx = ctx;
            _steps = new[]
            {
                // The Postprocessing step draws the AO and suppresses engine SSAO; the
                // FinalComposition step restores the engine SSAO flag.
                new PostStep(PostSlot.Postprocessing, PostOrder, RenderAndSuppress),
                new PostStep(PostSlot.FinalComposition, PostOrder, RestoreSsao),
            };
        }
        public string Id => ShaderName;
        /// <summary>
        /// Requires engine SSAO quality above zero as well as the user switch, because the output
        /// is written into the engine's SSAO frame buffers.
        /// </summary>
        public bool IsEnabled(ConfigLoader c) => c.Gtao.Enabled && ClientSettings.SSAOQuality > 0;
        public GuiInterface Page => null;

        /// <summary>
        /// Registers this effect under its Id and preloads the three shaders that RenderGtaoPass
        /// later fetches by name.
        /// </summary>
        public void Register(ModContext ctx)
        {
            ctx.Post.Register(this, Id);
            ctx.Shaders.Preload(ShaderName);
            ctx.Shaders.Preload(DepthShaderName);
            ctx.Shaders.Preload(BlurShaderName);
        }
        public EnumShaderProgram[] Targets => NoTargets;
        public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }
        public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope) { }

        /// <summary>
        /// _active stays true after the user switch is turned off while the envelope is still above
        /// zero, so drawing continues while the envelope is nonzero. _intensity scales the clamped
        /// config value by the envelope: Intensity 3 with envelope 0.5 gives 2 × 0.5 = 1. With SSAO
        /// quality 0, _active is false and _intensity is 0.
        /// </summary>
        public void PrepareFrame(float dt, Provider frame, float envelope)
        {
            var cfg = _getConfig().Gtao;
            bool ssaoOn = ClientSettings.SSAOQuality > 0;
            bool userOn = cfg.Enabled && ssaoOn;
            _active = ssaoOn && (userOn || envelope > 0f);
            _intensity = ssaoOn ? envelope * Math.Clamp(cfg.Intensity, 0f, 2f) : 0f;

            // Entries 0 and 5 are the diagonal x and y scale terms of a 4x4 projection; a matrix
            // too short to have entry 5 reuses the x scale.
            var proj = _capi.Render.CurrentProjectionMatrix;
            _projScale = proj != null && proj.Length >= 1 ? proj[0] : 1f;
            _projScaleY = proj != null && proj.Length >= 6 ? proj[5] : _projScale;
        }

        /// <summary>
        /// Engine SSAO is switched off only when RenderGtaoPass returns true, so a skipped frame
        /// leaves the engine's own SSAO in place. An exception is logged and clears _active until
        /// the next PrepareFrame recomputes it.
        /// </summary>
        void RenderAndSuppress(RenderScope scope)
        {
            if (!_active)
            {
                ReleasePrepass(); // release cached textures while inactive
                return;
            }
            var platform = scope.Platform;
            if (platform == null) return;
            try
            {
                _platform = platform;
                if (!RenderGtaoPass()) return;
                _renderSsaoRef ??= AccessTools.FieldRefAccess<ClientPlatformWindows, bool>("RenderSSAO");
                _renderSsaoRef(platform) = false;
            }
            catch (Exception e)
            {
                _capi.Logger.Error("[IxviBex] GTAO pass failed: " + e.Message);
                _active = false;
            }
        }
        /// <summary>
        /// Does nothing when the frame was inactive, and swallows any exception from the restore so
        /// it cannot propagate out of the FinalComposition step.
        /// </summary>
        void RestoreSsao(RenderScope scope)
        {
            if (!_active) return;
            var platform = scope.Platform;
            if (platform == null) return;
            try { RestoreSsaoIfPossible(platform); } catch { }
        }

        // Turns engine SSAO back on, but only if the ssaoBlurV target is present.
        void RestoreSsaoIfPossible(ClientPlatformWindows platform)
        {
            var fbs = _capi.Render.FrameBuffers;
            // This is the same frame buffer index that RenderGtaoPass writes its final AO into.
            if (fbs == null || SsaoBlurVIndex >= fbs.Count || fbs[SsaoBlurVIndex] == null) return;
            _renderSsaoRef ??= AccessTools.FieldRefAccess<ClientPlatformWindows, bool>("RenderSSAO");
            _renderSsaoRef(platform) = true;
        }

        // Runs the pre-pass, then the GTAO pass. With the blur shader available, AO is drawn into
        // ssao_raw and blurred horizontally into ssaoBlurH, then vertically into ssaoBlurV; without
        // it, AO is drawn straight into ssaoBlurV.
        bool RenderGtaoPass()
        {
            // Each false return skips the pass, and the caller then leaves engine SSAO on for this
            // frame.
            if (_platform == null) return false;
            // A null screen quad must skip this frame rather than queue a draw against a missing handle.
            _screenQuad ??= PlatformAccess.GetScreenQuad(_platform);
            if (_screenQuad == null) return false;
            var shader = _ctx.Shaders.Get(ShaderName);
            if (shader == null) return false;
            // The AO shader and the pre-pass shader are both required; the blur shader is optional
            // and only affects canBlur below.
            var depthShader = _ctx.Shaders.Get(DepthShaderName);
            if (depthShader == null) return false;
            var blurShader = _ctx.Shaders.Get(BlurShaderName);

            var fbs = _capi.Render.FrameBuffers;
            // Frame buffer 0 supplies the inputs: attachment 2 is bound as gNormal and attachment
            // 3 as gPosition in the pre-pass. A buffer with fewer than four attachments, or a
            // non-positive texture id, skips the frame.
            int ppFrom = 0;
            if (fbs == null || ppFrom >= fbs.Count || SsaoBlurVIndex >= fbs.Count) return false;
            var src = fbs[ppFrom];
            var dst = fbs[SsaoBlurVIndex];
            if (src?.ColorTextureIds == null || src.ColorTextureIds.Length < 4 || dst == null) return false;
            int gNormal = src.ColorTextureIds[2];
            int gPosition = src.ColorTextureIds[3];
            if (gNormal <= 0 || gPosition <= 0) return false;
            // Revealage texture of fbs[1], if present.
            int revealageTex = 1 < fbs.Count && fbs[1]?.ColorTextureIds is { Length: > 1 } ? fbs[1].ColorTextureIds[1] : 0;

            // Blurring needs the blur shader and both scratch buffers; if any one is missing, the
            // AO is drawn straight into ssaoBlurV.
            bool canBlur = blurShader != null && SsaoRawIndex < fbs.Count && fbs[SsaoRawIndex] != null
                        && SsaoBlurHIndex < fbs.Count && fbs[SsaoBlurHIndex] != null;
            // AO target: ssao_raw with the blur, otherwise ssaoBlurV directly.
            var hDst = canBlur ? fbs[SsaoRawIndex] : dst;
            var p = _getConfig().Gtao;
            _guard.Capture(); // guard only this pass's scratch-buffer rebinding
            try
            {
                // The pre-pass is sized to the AO target, not to the source buffer, whose size is
                // passed separately as uFullSize. A failure here returns early, and the finally
                // block still runs.
                if (!EnsurePrepass(hDst.Width, hDst.Height)) return false;
                // With blending and depth testing off, each fullscreen triangle simply overwrites
                // its target.
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.DepthTest);
                // The pre-pass writes both attachments in one draw, using the draw buffers set up
                // in EnsurePrepass.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, _prepassFbo);
                GL.Viewport(0, 0, _prepassW, _prepassH);
                depthShader.Use();
                try
                {
                    depthShader.BindTexture2D("gPosition", gPosition, 0);
                    depthShader.BindTexture2D("gNormal", gNormal, 1);
                    _platform.RenderFullscreenTriangle(_screenQuad);
                }
                finally { depthShader.Stop(); }
                // The AO target is bound only after the pre-pass has finished, because the AO
                // shader samples the two pre-pass textures.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, hDst.FboId);
                GL.Viewport(0, 0, hDst.Width, hDst.Height);

                shader.Use();
                try
                {
                    shader.BindTexture2D("gDepth", _prepassDepthTex, 0);
                    shader.BindTexture2D("gCentre", _prepassCentreTex, 1);
                    // Engine revealage texture; falls back to the centre texture with zero attenuation.
                    shader.BindTexture2D("revealage", revealageTex > 0 ? revealageTex : _prepassCentreTex, 2);
                    // When the fallback is used, the attenuation is 0, so the centre texture bound
                    // to unit 2 only keeps the sampler pointing at a valid texture.
                    shader.Uniform("uRevealAtn", revealageTex > 0 ? 0.75f : 0f);
                    _fullSize.X = src.Width; _fullSize.Y = src.Height;
                    shader.Uniform("uFullSize", _fullSize);
                    shader.Uniform("uProjScale", _projScale);
                    shader.Uniform("uProjScaleY", _projScaleY);
                    // Config values are bounded here, so out-of-range values still reach the
                    // shader in range; for example, Radius 0 is sent as 0.05 and Slices 9 as 4.
                    shader.Uniform("uRadius", Math.Max(0.05f, p.Radius));
                    // _intensity already holds the envelope-scaled, clamped value computed in
                    // PrepareFrame.
                    shader.Uniform("uIntensity", _intensity);
                    shader.Uniform("uPower", Math.Max(0.1f, p.Power)); // AO response curve exponent
                    shader.Uniform("g_base_damp", Math.Clamp(p.FoliageBaseDamp, 0f, 1f));
                    shader.Uniform("g_foliage_intensity", Math.Clamp(p.FoliageIntensity, 0f, 2f));
                    shader.Uniform("uSlices", Math.Clamp(p.Slices, 1, 4)); // work knobs
                    shader.Uniform("uSteps", Math.Clamp(p.Steps, 1, 8));
                    _platform.RenderFullscreenTriangle(_screenQuad);
                }
                finally { shader.Stop(); }

                if (canBlur)
                {
                    var hBlur = fbs[SsaoBlurHIndex];
                    var vDst = fbs[SsaoBlurVIndex]; // final output dest
                    // The texel size comes from the AO target, and Math.Max keeps a zero dimension
                    // from dividing by zero; a target 1920 wide gives 1/1920 ≈ 0.00052.
                    _texel.X = 1f / Math.Max(1, hDst.Width); _texel.Y = 1f / Math.Max(1, hDst.Height);
                    blurShader.Use();
                    // The order matters: the vertical pass reads ssaoBlurH, which the horizontal
                    // pass has just written.
                    BlurPass(blurShader, fbs[SsaoRawIndex].ColorTextureIds[0], hBlur, 1f, 0f); // ssao_raw → ssaoBlurH
                    BlurPass(blurShader, hBlur.ColorTextureIds[0], vDst, 0f, 1f);              // ssaoBlurH → ssaoBlurV
                    blurShader.Stop();
                }
            }
            finally
            {
                // Runs on every exit; it rebinds the primary frame buffer and unbinds the 2D
                // texture on the active texture unit.
                _guard.Release();
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }
            return true;
        }

        /// <summary>
        /// Draws one blur direction from srcTex into dst, using (1,0) for horizontal and (0,1) for
        /// vertical. The caller must already have called Use on the shader and filled _texel.
        /// </summary>
        void BlurPass(IShaderProgram blurShader, int srcTex, FrameBufferRef dst, float dirX, float dirY)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, dst.FboId);
            GL.Viewport(0, 0, dst.Width, dst.Height);
            blurShader.BindTexture2D("aoTex", srcTex, 0);
            _blurDir.X = dirX; _blurDir.Y = dirY;
            blurShader.Uniform("uDir", _blurDir);
            blurShader.Uniform("uTexel", _texel);
            _platform.RenderFullscreenTriangle(_screenQuad);
        }

        /// <summary>(Re)creates the pre-pass attachments only when the target dimensions change;
        /// reused across frames otherwise.</summary>
        bool EnsurePrepass(int w, int h)
        {
            if (_prepassFbo != 0 && _prepassW == w && _prepassH == h) return true;
            ReleasePrepass();
            // A zero or negative size leaves nothing allocated and makes the pass return false.
            if (w <= 0 || h <= 0) return false;
            // Both textures are allocated without data (IntPtr.Zero); the pre-pass triangle then
            // overwrites every texel.
            _prepassDepthTex = CreatePrepassTexture(w, h, PixelInternalFormat.Rgba8);
            _prepassCentreTex = CreatePrepassTexture(w, h, PixelInternalFormat.Rgba16f);
            _prepassFbo = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _prepassFbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, _prepassDepthTex, 0);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1,
                TextureTarget.Texture2D, _prepassCentreTex, 0);
            // Without this call only attachment 0 would receive output, because an FBO draws to
            // COLOR_ATTACHMENT0 by default.
            GL.DrawBuffers(2, PrepassDrawBuffers);
            var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            // An incomplete framebuffer is logged and released; because _prepassFbo is back at 0,
            // the next frame tries to build it again.
            if (status != FramebufferErrorCode.FramebufferComplete)
            {
                _capi.Logger.Error($"[IxviBex] GTAO pre-pass framebuffer incomplete: {status}");
                ReleasePrepass();
                return false;
            }
            // The size is recorded only on success, and the early check at the top of this method
            // compares against it.
            _prepassW = w; _prepassH = h;
            return true;
        }
        /// <summary>
        /// Nearest filtering with edge clamping makes every lookup return one exact texel, without
        /// blending neighbours.
        /// </summary>
        static int CreatePrepassTexture(int w, int h, PixelInternalFormat format)
        {
            int tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, tex);
            GL.TexImage2D(TextureTarget.Texture2D, 0, format, w, h, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            return tex;
        }
        /// <summary>
        /// A zero id marks an object that is not allocated, so repeated calls, or calls before
        /// anything was created, do nothing.
        /// </summary>
        void ReleasePrepass()
        {
            if (_prepassFbo != 0) { GL.DeleteFramebuffer(_prepassFbo); _prepassFbo = 0; }
            if (_prepassDepthTex != 0) { GL.DeleteTexture(_prepassDepthTex); _prepassDepthTex = 0; }
            if (_prepassCentreTex != 0) { GL.DeleteTexture(_prepassCentreTex); _prepassCentreTex = 0; }
            _prepassW = _prepassH = 0;
        }

        /// <summary>
        /// Frees only the pre-pass objects this class created; the engine's frame buffers are left
        /// untouched.
        /// </summary>
        public void Dispose() => ReleasePrepass();
    }
}
