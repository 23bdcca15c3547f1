/*
 * Replaces the game's god-ray pass with its own two-shader post effect. The feature registers two
 * post steps at the same order. In the post-processing slot it clears the engine's private
 * RenderGodRays flag through a Harmony field reference. In the final-composition slot it renders
 * rays and haze from the scene, glow and depth textures into an engine framebuffer, optionally
 * through a two-pass blur that uses two framebuffers it owns. PrepareFrame must run before the
 * steps each frame, because it sets the active flag, the fade envelope and the projection scales
 * they read. Any failure sets one flag that stops both steps for good.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;

namespace IxviBex.Features.GodRays
{
    public sealed class GodRaysRenderer : IModFeature, IDisposable, IUniformSource, IPostEffect
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _getConfig;
        private readonly ModContext _ctx;
        private readonly PostStep[] _steps;

        private const int PostOrder = 250;
        private const string ShaderName = "godrays_pass";
        private const string BlurShaderName = "godrays_blur";
        private const float OffscreenFadeUV = 0.1f;
        private const float VanillaDecay = 0.9985f;
        private const int VanillaMaxSamples = 180;
        private const float VanillaWeightDiv = 34.5f;
        private const float VanillaShortStepDiv = 200f;
        private const float VanillaLongStepDiv = 64f;
        private const float VanillaSunClampNdc = 10f;

        /// <summary>
        /// Recomputed in PrepareFrame each frame; both steps return at once while it is false.
        /// </summary>
        private bool _active;
        private float _envelope;
        /// <summary>
        /// Latches true on the first failure, from GiveUp or a failed field write, and nothing here
        /// clears it, so the effect stays off for this instance's lifetime.
        /// </summary>
        private bool _renderGodRaysGone;
        /// <summary>
        /// Resolved on the first suppression and reused after that.
        /// </summary>
        private AccessTools.FieldRef<ClientPlatformWindows, bool>? _renderGodRaysRef;
        private ClientPlatformWindows? _platform;
        private MeshRef? _screenQuad;
        private FrameBufferRef? _fbA;
        private FrameBufferRef? _fbB;
        /// <summary>
        /// Size the owned framebuffers were built at; 0 means none exist.
        /// </summary>
        private int _fbW;
        private int _fbH;
        /// <summary>
        /// Projection scales pm[0] and pm[5], kept from the last valid projection matrix; they
        /// start at 1 so the sun projection has usable values before any valid matrix arrives.
        /// </summary>
        private float _p00 = 1f;
        private float _p11 = 1f;
        /// <summary>
        /// Reused every frame to pass vector uniforms without allocating.
        /// </summary>
        private readonly Vec2f _sunUV = new();
        private readonly Vec3f _sunView = new();
        private readonly Vec2f _invProj = new();
        private readonly Vec3f _hazeStep = new();
        private readonly Vec2f _blurDir = new();

        public GodRaysRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, ModContext ctx)
        {
            _capi = api;
            _getConfig = getConfig;
            _ctx = ctx;
            // Both steps use order 250: suppression hangs off the post-processing slot, drawing
            // off final composition.
            _steps = new[]
            {
                new PostStep(PostSlot.Postprocessing, PostOrder, SuppressVanillaGodRays),
                new PostStep(PostSlot.FinalComposition, PostOrder, RenderGodRays),
            };
        }

        public string Id => "godrays";
        public bool IsEnabled(ConfigLoader c) => c.GodRays.Enabled;
        public GuiInterface? Page => null;
        private static readonly EnumShaderProgram[] NoTargets = Array.Empty<EnumShaderProgram>();
        public void Register(ModContext ctx)
        {
            ctx.Post.Register(this, Id);
            ctx.Shaders.Preload(ShaderName);
            ctx.Shaders.Preload(BlurShaderName);
        }

        public IReadOnlyList<PostStep> Steps => _steps;
        /// <summary>
        /// An empty target list and empty write hooks: this feature sets uniforms only on its own
        /// two programs, in WritePassUniforms.
        /// </summary>
        public EnumShaderProgram[] Targets => NoTargets;
        public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }
        public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope) { }

        public void PrepareFrame(float dt, Provider frame, float envelope)
        {
            // A positive envelope keeps the effect running after the config switch turns off, so
            // it can fade out; the game's own GodRayQuality must also be above 0.
            _active = (_getConfig().GodRays.Enabled || envelope > 0f)
                      && ClientSettings.GodRayQuality > 0;
            _envelope = GameMath.Clamp(envelope, 0f, 1f);
            float[]? pm = _capi.Render.CurrentProjectionMatrix;
            // Indices 0 and 5 of a 4x4 projection matrix are the x and y scales; a missing, short
            // or degenerate matrix leaves the previous values in place.
            if (pm is { Length: >= 16 } && pm[0] != 0f && pm[5] != 0f)
            {
                _p00 = pm[0];
                _p11 = pm[5];
            }
        }

        public void Dispose() => DisposeFramebuffers();

        #region internals

        private bool ShadersReady()
            => _ctx.Shaders.IsReady(ShaderName) && _ctx.Shaders.IsReady(BlurShaderName);

        // hermite to prevent harsh fade
        private static float SmoothStep(float edge0, float edge1, float x)
        {
            // Example: edge0 0, edge1 0.1 and x 0.05 give t 0.5 and a result of 0.5; any x at or
            // past 0.1 gives 1.
            float t = GameMath.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        // kill vanilla god ray pass
        private void SuppressVanillaGodRays(RenderScope scope)
        {
            // Skipped once the flag latches, so from then on the engine's field is left as it is.
            if (!_active || _renderGodRaysGone) return;
            ClientPlatformWindows? platform = scope.Platform;
            if (platform is null || !ShadersReady()) return;
            try
            {
                // Harmony builds a reference to the private bool by name; if the field is absent
                // or has another type this throws, and the catch turns the whole feature off.
                _renderGodRaysRef ??= AccessTools.FieldRefAccess<ClientPlatformWindows, bool>("RenderGodRays");
                _renderGodRaysRef(platform) = false;
            }
            catch
            {
                _renderGodRaysGone = true;
            }
        }

        private void RenderGodRays(RenderScope scope)
        {
            if (!_active || _renderGodRaysGone || !ShadersReady()) return;
            IShaderProgram prog = _ctx.Shaders.Get(ShaderName);
            IShaderProgram blurProg = _ctx.Shaders.Get(BlurShaderName);

            // Platform and screen quad are fetched once and cached; a null from either ends the
            // feature permanently through GiveUp.
            _platform ??= _capi.GetClientPlatformWindows();
            if (_platform is null) { GiveUp("no platform"); return; }
            _screenQuad ??= _platform.GetScreenQuad();
            if (_screenQuad is null) { GiveUp("no screen quad"); return; }

            List<FrameBufferRef>? fbs = _capi.Render.FrameBuffers;
            const int PrimaryIdx = (int)EnumFrameBuffer.Primary;
            // Index 7 of the engine's framebuffer list is the target this pass writes into; its
            // size also sets the viewport and the size of the owned blur buffers.
            const int GlowIdx = 7;
            if (fbs is null || PrimaryIdx >= fbs.Count || GlowIdx >= fbs.Count)
            {
                GiveUp("engine framebuffers missing"); return;
            }
            FrameBufferRef primary = fbs[PrimaryIdx];
            FrameBufferRef glow = fbs[GlowIdx];
            if (primary?.ColorTextureIds is not { Length: >= 2 } || glow is null)
            {
                GiveUp("engine framebuffers missing"); return;
            }
            // Inputs come from the primary framebuffer: colour attachment 0 is the scene,
            // attachment 1 is glow, plus its depth texture; an id of 0 or below means the texture
            // is absent.
            int sceneTex = primary.ColorTextureIds[0];
            int glowTex = primary.ColorTextureIds[1];
            int depthTex = primary.DepthTextureId; 
            if (sceneTex <= 0 || glowTex <= 0 || depthTex <= 0)
            {
                GiveUp("scene / glow / depth texture missing"); return;
            }

            float[]? view = _capi.Render.CameraMatrixOriginf;
            if (view is null || view.Length < 16) { GiveUp("camera matrix missing"); return; }

            float blur = Math.Max(0f, _getConfig().GodRays.Blur);
            bool doBlur = blur > 0f;
            // A blur of 0 skips the owned buffers entirely, and the ray pass then draws straight
            // into the glow target.
            if (doBlur && !EnsureFramebuffers(glow.Width, glow.Height)) { GiveUp("own framebuffers failed"); return; }

            // Captured first so that the finally block can restore the state changed below for the
            // engine's later passes.
            bool blendWasOn = GL.IsEnabled(EnableCap.Blend);
            bool depthWasOn = GL.IsEnabled(EnableCap.DepthTest);
            int prevActiveTu = GL.GetInteger(GetPName.ActiveTexture);
            
            try
            {
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.DepthTest);

                // With blur, the ray pass goes to _fbA, then a horizontal blur runs A to B and a
                // vertical blur runs B back into the glow target, so the result always ends in the
                // same place.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, doBlur ? _fbA!.FboId : glow.FboId);
                GL.Viewport(0, 0, glow.Width, glow.Height);

                prog.Use();
                try
                {
                    prog.BindTexture2D("scene", sceneTex, 0);
                    prog.BindTexture2D("glowTex", glowTex, 1);
                    prog.BindTexture2D("depthTex", depthTex, 2);
                    WritePassUniforms(prog, view, primary);

                    _platform.RenderFullscreenTriangle(_screenQuad!);
                }
                finally { prog.Stop(); }

                if (doBlur)
                {
                    blurProg.Use();
                    try
                    {
                        blurProg.Uniform("gr_blurScale", blur);
                        BlurPass(blurProg, _fbA!.ColorTextureIds[0], _fbB!.FboId,
                                 glow.Width, glow.Height, 1f / glow.Width, 0f);  // horizontal
                        BlurPass(blurProg, _fbB!.ColorTextureIds[0], glow.FboId,
                                 glow.Width, glow.Height, 0f, 1f / glow.Height); // vertical
                    }
                    finally { blurProg.Stop(); }
                }
            }
            catch (Exception e)
            {
                // The glow target may hold a partly written result, and clearing it to black keeps
                // that off screen; errors here are ignored because the feature is switching off
                // anyway.
                try
                {
                    GL.BindFramebuffer(FramebufferTarget.Framebuffer, glow.FboId);
                    GL.ClearColor(0f, 0f, 0f, 1f);
                    GL.Clear(ClearBufferMask.ColorBufferBit);
                }
                catch { }
                GiveUp("pass failed: " + e.Message);
            }
            finally
            {
                // Runs on success and failure alike: rebinds the engine's primary framebuffer,
                // restores blend and depth test, and unbinds the 2D texture on the restored unit.
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                if (blendWasOn) GL.Enable(EnableCap.Blend); else GL.Disable(EnableCap.Blend);
                if (depthWasOn) GL.Enable(EnableCap.DepthTest); else GL.Disable(EnableCap.DepthTest);
                GL.ActiveTexture((TextureUnit)prevActiveTu);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }
        }

        /// <summary>
        /// Samples are clamped to 1..32 and light size to 0..1, whatever the config holds.
        /// </summary>
        private void WritePassUniforms(IShaderProgram prog, float[] view, FrameBufferRef primary)
        {
            GodRaysConfig gr = _getConfig().GodRays;
            DefaultShaderUniforms u = _capi.Render.ShaderUniforms;
            int samples = Math.Clamp(gr.Samples, 1, 32);
            float lightSize = GameMath.Clamp(gr.LightSize, 0f, 1f);

            // sun direction
            Vec3f v3 = u.SunPosition3D;
            // Row r of a column-major 4x4 sits at indices r, r+4 and r+8, so these lines apply the
            // rotation part to the sun vector and leave out translation, as a direction needs.
            float sx = view[0] * v3.X + view[4] * v3.Y + view[8] * v3.Z;
            float sy = view[1] * v3.X + view[5] * v3.Y + view[9] * v3.Z;
            float sz = view[2] * v3.X + view[6] * v3.Y + view[10] * v3.Z;
            float sLen = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
            // A zero-length vector stays as it is rather than being divided by zero.
            if (sLen > 1e-6f) { sx /= sLen; sy /= sLen; sz /= sLen; }
            _sunView.Set(sx, sy, sz);

            float invz = -sz; // camera-space -z = forward
            // Keeps the divide below finite when the sun is at 90° to the view direction; an exact
            // 0 becomes +1e-4.
            if (Math.Abs(invz) < 1e-4f) invz = invz < 0f ? -1e-4f : 1e-4f;
            // Perspective divide, then NDC to UV. Example: a sun straight ahead (0,0,-1) gives
            // invz 1 and UV (0.5,0.5); sx 0.5, sz -0.5 and _p00 1.5 give 1.5 in NDC and U 1.25.
            // The ±10 clamp bounds UV to -4.5..5.5.
            _sunUV.X = GameMath.Clamp(sx * _p00 / invz, -VanillaSunClampNdc, VanillaSunClampNdc) * 0.5f + 0.5f;
            _sunUV.Y = GameMath.Clamp(sy * _p11 / invz, -VanillaSunClampNdc, VanillaSunClampNdc) * 0.5f + 0.5f;
            _invProj.X = 1f / _p00;
            _invProj.Y = 1f / _p11;

            // How far the sun UV lies outside the 0..1 screen square on its worst axis; zero or
            // less means on screen.
            float offscreenDist = Math.Max(Math.Max(-_sunUV.X, _sunUV.X - 1f),
                                           Math.Max(-_sunUV.Y, _sunUV.Y - 1f));
            float cosFacing = -sz;
            // Full strength on screen, fading to zero 0.1 UV past the edge, so a distance of 0.05
            // gives 0.5. A sun behind the camera always gets 0, because its projected UV is
            // mirrored there.
            float offscreenFade = cosFacing > 0f ? 1f - SmoothStep(0f, OffscreenFadeUV, offscreenDist) : 0f;
            // Ray strength follows the square of facing, fades in as sun height rises from -0.02
            // to 0.08, and scales with sun visibility and the envelope; a light size of 0 turns
            // the rays off.
            float gate = lightSize > 0f
                ? cosFacing * cosFacing * offscreenFade
                  * SmoothStep(-0.02f, 0.08f, v3.Y)
                  * GameMath.Clamp(_ctx.Frame.SunVisibility, 0f, 1f) * _envelope
                : 0f;
            // Peaks at sun height 0.1 and never falls below 1. Example: Dusk 0 at height 0.1 gives
            // 2; height 0.3 gives 2·(1−1.2), which is below 1, so the result is 1.
            float haze = Math.Max(1f, (1f - u.Dusk) * 2f * (1f - 6f * Math.Abs(v3.Y - 0.1f)));
            // Example: facing 1 with haze 2 gives 4/3, which is clamped to 0.8; facing -1 gives 0.
            float path = GameMath.Clamp((cosFacing + 1f) / 3f * haze, 0f, 0.8f);
            // Path 0.8 gives (int)(180·0.96) = 172. The shader takes only `samples` steps, so
            // sampleRatio is how many of these each real step stands for: 172 with 16 samples
            // gives 10.75.
            int atmoSamples = (int)(VanillaMaxSamples * Math.Min(1f, path * 1.2f));
            float sampleRatio = (float)atmoSamples / samples;
            float hazeScale = atmoSamples   > 0
                ? (path / VanillaWeightDiv) * sampleRatio
                  * Math.Max(0f, gr.BlueTint) * _envelope
                : 0f;
            _hazeStep.Set(path / VanillaShortStepDiv, path / VanillaLongStepDiv, atmoSamples > 0 ? 0.5f / atmoSamples : 0f);

            // Light size 1 gives π/2 and a gr_cosMax of 0; the 0.0001 floor keeps gr_invAngle
            // finite at size 0.
            float halfAngle = Math.Max(0.0001f, lightSize * MathF.PI * 0.5f);

            prog.Uniform("gr_sunUV", _sunUV);
            prog.Uniform("gr_sunView", _sunView);
            prog.Uniform("gr_invProj", _invProj);
            prog.Uniform("gr_cosMax", MathF.Cos(halfAngle));
            prog.Uniform("gr_invAngle", 1f / halfAngle);
            prog.Uniform("gr_samples", samples);
            // Exposure is divided by samples squared, so 16 samples divide it by 256.
            prog.Uniform("gr_rayNorm", Math.Max(0f, gr.Exposure) * gate / (samples * samples));
            prog.Uniform("gr_aspect", (float)primary.Width / Math.Max(1, primary.Height));
            // Radius is floored at 0.05, so this inverse never exceeds 20.
            prog.Uniform("gr_invRadius", 1f / Math.Max(0.05f, gr.Radius));
            prog.Uniform("gr_skyGlow", Math.Max(0f, gr.SkyGlow) * _envelope);
            prog.Uniform("gr_hazeScale",  hazeScale);
            // Equals sampleRatio steps of 0.9985 applied in a row: 0.9985^10.75 ≈ 0.984.
            prog.Uniform("gr_hazeDecay",  MathF.Pow(VanillaDecay, sampleRatio));
            prog.Uniform("gr_hazeKStep",  sampleRatio);
            prog.Uniform("gr_hazeStep",   _hazeStep);
            // +1 when the sun is in front of the camera, -1 when it is behind.
            prog.Uniform("gr_marchSign", cosFacing >= 0f ? 1f : -1f);
        }

        /// <summary>
        /// The blur program must already be in use. dirX/dirY give one texel step along one axis,
        /// for example 1/1920 horizontally on a 1920-wide target.
        /// </summary>
        private void BlurPass(IShaderProgram blurProg, int srcTex, int dstFbo, int w, int h, float dirX, float dirY)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, dstFbo);
            GL.Viewport(0, 0, w, h);
            blurProg.BindTexture2D("srcTex", srcTex, 0);
            _blurDir.X = dirX; _blurDir.Y = dirY;
            blurProg.Uniform("gr_blurDir", _blurDir);
            _platform!.RenderFullscreenTriangle(_screenQuad!);
        }

        private bool EnsureFramebuffers(int w, int h)
        {
            // Sizes of 1 or less are refused, which makes the caller give up.
            if (w <= 1 || h <= 1) return false;
            // The buffers are reused while the size matches; a resize rebuilds both.
            if (_fbA is not null && _fbW == w && _fbH == h) return true;

            DisposeFramebuffers();
            _fbA = CreateFb(w, h);
            _fbB = CreateFb(w, h);
            // CreateFb leaves its own framebuffer and texture bound, so the engine's primary
            // target is rebound and the texture unbound.
            _platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            // If either buffer fails, both are released and the size stays 0.
            if (_fbA is null || _fbB is null)
            {
                DisposeFramebuffers();
                return false;
            }
            _fbW = w;
            _fbH = h;
            return true;
        }

        private FrameBufferRef? CreateFb(int w, int h)
        {
            // One colour texture and no depth attachment.
            FrameBufferRef fb = new()
            {
                FboId = GL.GenFramebuffer(),
                Width = w,
                Height = h,
                ColorTextureIds = new[] { GL.GenTexture() },
            };

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
            GL.BindTexture(TextureTarget.Texture2D, fb.ColorTextureIds[0]);
            // A packed float format that keeps values above 1 at 32 bits per texel; null data only
            // allocates the storage.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R11fG11fB10f, w, h, 0,
                          PixelFormat.Rgb, PixelType.Float, IntPtr.Zero);
            // Linear filtering lets the blur sample between texels, and edge clamping stops it
            // wrapping across the screen borders.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                                    TextureTarget.Texture2D, fb.ColorTextureIds[0], 0);
            GL.DrawBuffer(DrawBufferMode.ColorAttachment0);

            // An incomplete buffer is freed and returned as null, and EnsureFramebuffers then
            // drops the pair.
            FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (status != FramebufferErrorCode.FramebufferComplete)
            {
                _capi.Logger.Error($"[IxviBex] GodRays FBO incomplete: {status}");
                try { _platform?.DisposeFrameBuffer(fb); } catch { }
                return null;
            }
            return fb;
        }

        private void DisposeFramebuffers()
        {
            // Disposal errors are swallowed and the fields are cleared either way; the size reset
            // makes the next EnsureFramebuffers rebuild.
            if (_fbA is not null) { try { _platform?.DisposeFrameBuffer(_fbA); } catch { } _fbA = null; }
            if (_fbB is not null) { try { _platform?.DisposeFrameBuffer(_fbB); } catch { } _fbB = null; }
            _fbW = _fbH = 0;
        }

        private void GiveUp(string reason)
        {
            // Only the first reason is logged; later calls find the flag already set.
            if (_renderGodRaysGone) return;
            _renderGodRaysGone = true;
            _capi.Logger.Error("[IxviBex] GodRays disabled, vanilla god rays restored: " + reason);
        }

        #endregion
    }
}
