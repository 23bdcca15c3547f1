/*
 * Swaps opaque chunk terrain from forward shading to a deferred relight, and keeps the game's
 * shaders, its Primary framebuffer and its own GL targets in step with that choice. PrepareFrame
 * runs per frame: it compares the wanted deferred define with the current one, queues a full
 * shader reload when they differ, and sets the mode. OnPrepare then binds a G-buffer for the
 * opaque terrain draws. OnRelight renders the optional half-res shadow factor passes and draws one
 * fullscreen triangle back into Primary, then restores GL state. When the relight cannot run, the
 * define is dropped and the game falls back to forward shading; a failing sun pass only removes
 * distant sun shadows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;
using IxviBex.Features.SpecularMapping;
using IxviBex.Features.DynamicShadows;
using IxviBex.Features.SunShadows;
using IxviBex.Features.CloudShadows;
using ShaderProgram = Vintagestory.Client.NoObf.ShaderProgram;

namespace IxviBex.Features.Deferred
{
    /// <summary>
    /// Holds every GL object of the deferred path: one full-size G-buffer, half-size factor targets
    /// and a ping-pong pair of sun history targets. Each is built or torn down by its own
    /// Ensure/Dispose pair. Its two render steps run in order within the opaque stage and hand
    /// state to each other through _boundThisFrame.
    /// </summary>
    public sealed class DeferredRenderer : IModFeature, IDisposable, IUniformSource, IRenderPass
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _getConfig;

        private const string AssetDomain = "ixvibex";
        private const string ShaderName = "deferredlighting";
        private const string ShadowShaderName = "deferredlightshadow";
        private const string ShadowBlurShaderName = "deferredlightshadowblur";
        private const string SunShadowShaderName = "deferredsunshadow";

        private ShaderProgram _relightShader;
        private ShaderProgram _shadowShader;
        private ShaderProgram _shadowBlurShader;
        private ShaderProgram _sunShadowShader;
        private Vintagestory.Client.NoObf.ClientPlatformWindows _platform;
        private MeshRef _screenQuad;

        private FrameBufferRef _gbuffer;
        /// <summary>
        /// Size of the current G-buffer. Both are zero when none exists, which makes the derived
        /// half-res size fall to 1x1.
        /// </summary>
        private int _gW, _gH;
        /// <summary>
        /// Texture ids of Primary's normal and depth targets that the G-buffer attaches. A change
        /// in either one forces EnsureGBuffer to rebuild.
        /// </summary>
        private int _aliasedNormal, _aliasedDepth;
        /// <summary>
        /// Limits the debug format probe to a single run per renderer.
        /// </summary>
        private bool _loggedFormats;

        private FrameBufferRef _halfBuffer;
        /// <summary>
        /// Half-res size derived from _gW/_gH. It is reset to zero on disposal so the next
        /// EnsureHalfBuffer rebuilds.
        /// </summary>
        private int _hW, _hH;
        private FrameBufferRef _halfBufferTmp;
        /// <summary>
        /// Index, 0 or 1, of the sun history target written next. The other target holds the result
        /// of the previous sun pass.
        /// </summary>
        private int _sunHistWrite;
        /// <summary>
        /// History texture written by the latest successful sun pass. The relight binds it as
        /// df_sunTex.
        /// </summary>
        private int _sunFactorTex;
        /// <summary>
        /// False whenever the other history texture holds no usable previous frame: after creation,
        /// after a frame without the sun pass, or after a failure.
        /// </summary>
        private bool _sunHistValid;

        /// <summary>
        /// 1 when the deferred path runs this frame, 0 for forward shading. PrepareFrame sets it.
        /// </summary>
        private int _mode;
        private int _debugBaked;
        /// <summary>
        /// Set by OnPrepare only after the G-buffer is bound and cleared. OnRelight does nothing
        /// unless it is set, and clears it, so a failed prepare never leads to a relight.
        /// </summary>
        private bool _boundThisFrame;
        /// <summary>
        /// Whether the last shader reload was built with the deferred define while SSAO was on.
        /// </summary>
        private bool _deferredCompiled;
        /// <summary>
        /// Sticky failure mark. While it is set, PrepareFrame stops asking for the define, so
        /// shaders rebuild as forward. Only turning the feature off in the config clears it.
        /// </summary>
        private bool _deferredFailed;
        /// <summary>
        /// Keeps a second reload from being queued before the first one has run.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// Makes a run of consecutive sun factor failures log only once.
        /// </summary>
        private bool _sunFactorFailed;

        private readonly FeatureHost _host;
        private readonly SpecularFeature _specular;
        private readonly DynamicShadowRenderer _dynamicShadows;
        private readonly SunShadowRenderer _sunShadows;
        private readonly CloudShadowRenderer _cloudShadows;
        private readonly RenderStep[] _steps;

        private readonly FrameBufferRef[] _sunHistFb = new FrameBufferRef[2];
        private readonly int[] _sunHistTex = new int[2];
        /// <summary>
        /// This frame's view-projection, and the one from the previous sun pass that the shader
        /// reprojects from.
        /// </summary>
        private readonly float[] _sunViewProj = Mat4f.Create();
        private readonly float[] _sunPrevViewProj = Mat4f.Create();
        /// <summary>
        /// Camera position at the last sun pass, used to compute the camera delta.
        /// </summary>
        private readonly Vec3d _sunPrevCam = new Vec3d();
        private readonly Vec3f _sunCamDelta = new Vec3f();
        private readonly Vec2f _shadowDir = new Vec2f();
        private readonly Vec2f _shadowTexel = new Vec2f();
        /// <summary>
        /// Scratch inverses filled at the start of OnRelight and reused by every factor pass in
        /// that frame, so they must be computed before those passes.
        /// </summary>
        private readonly float[] _invProjection = Mat4f.Create();
        private readonly float[] _invModelView = Mat4f.Create();

        /// <summary>
        /// Programs that receive the per-frame uniforms written by WritePerFrame.
        /// </summary>
        private static readonly EnumShaderProgram[] TerrainPrograms = new[]
        {
            EnumShaderProgram.Chunkopaque
        };

        public DeferredRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, FeatureHost host,
            SpecularFeature specular, DynamicShadowRenderer dynamicShadows, SunShadowRenderer sunShadows,
            CloudShadowRenderer cloudShadows)
        {
            _capi = api;
            _getConfig = getConfig;
            _host = host;
            _specular = specular;
            _dynamicShadows = dynamicShadows;
            _sunShadows = sunShadows;
            _cloudShadows = cloudShadows;
            // Both steps run in the opaque stage. Order 0 binds the G-buffer before opaque terrain
            // draws, and order 1 relights afterwards. The delta time is ignored.
            _steps = new RenderStep[]
            {
                new RenderStep(EnumRenderStage.Opaque, 0d, (dt, _) => OnPrepare()),
                new RenderStep(EnumRenderStage.Opaque, 1d, (dt, _) => OnRelight())
            };
            // Every game shader reload also rebuilds this class's programs.
            _capi.Event.ReloadShader += ReloadShaders;
            // The first value of the define comes from the config and SSAO. PrepareFrame keeps it
            // in sync from then on.
            DeferredShaderPatch.InjectDefine = getConfig().Deferred.Usable && SsaoOn;
        }

        public string Id { get { return "deferred"; } }
        /// <summary>
        /// Always true: the deferred path gates itself in PrepareFrame instead.
        /// </summary>
        public bool IsEnabled(ConfigLoader c) { return true; }
        public GuiInterface Page { get { return null; } }
        public void Register(ModContext ctx) { }

        public EnumShaderProgram[] Targets { get { return TerrainPrograms; } }

        public IReadOnlyList<RenderStep> Steps => _steps;

        /// <summary>
        /// The deferred path is only requested, compiled and run while the game's SSAO quality is
        /// above zero.
        /// </summary>
        private static bool SsaoOn => Vintagestory.Client.NoObf.ClientSettings.SSAOQuality > 0;

        /// <summary>
        /// Ping-pong needs both targets. CreateSunHistory leaves them null after a failure.
        /// </summary>
        private bool HasSunHistory => _sunHistFb[0] != null && _sunHistFb[1] != null;

        public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }

        public void PrepareFrame(float deltaTime, Provider frame, float envelope)
        {
            DeferredConfig dc = _getConfig().Deferred;
            // Turning the feature off clears the "failed" mark so re-enabling gets a clean attempt.
            if (!dc.Enabled) _deferredFailed = false;
            // Example: an enabled, usable config with SSAO quality 2 and no failure mark gives
            // wanted=true. Setting SSAO quality to 0 alone flips it to false.
            bool wanted = dc.Usable && SsaoOn && !_deferredFailed;
            // A define change only takes effect through a full shader reload, queued on the main
            // thread. _reloadPending stops later frames from queueing it again, and the finally
            // block clears the flag even when the reload throws.
            if (wanted != DeferredShaderPatch.InjectDefine && !_reloadPending)
            {
                DeferredShaderPatch.InjectDefine = wanted;
                _reloadPending = true;
                _capi.Event.EnqueueMainThreadTask(() =>
                {
                    try { _capi.Shader.ReloadShaders(); }
                    catch (Exception e)
                    {
                        _capi.Logger.Error("[IxviBex] Deferred shader reload failed: " + e.Message);
                    }
                    finally { _reloadPending = false; }
                }, "evvirix-deferred-reload");
            }

            // _deferredCompiled reflects the last reload, so after a define change the mode stays
            // 0 until that reload has run.
            bool ready = _deferredCompiled && SsaoOn && _relightShader != null;
            // EnsureGBuffer is only called when ready is true, so no G-buffer is built for a
            // forward frame.
            _mode = ready && EnsureGBuffer() ? 1 : 0;

            // Revert to vanilla forward if the deferred path can no longer run.
            if (_deferredCompiled && _mode == 0 && SsaoOn && !_deferredFailed)
            {
                // Logged once. Setting _deferredFailed makes wanted false on the next frame, which
                // queues a forward reload. After that reload _deferredCompiled is false and this
                // branch stays quiet.
                _capi.Logger.Error("[IxviBex] Deferred lighting cannot run (relight/G-buffer unavailable); reverting to vanilla forward.");
                _deferredFailed = true;
            }
            // Frees the G-buffer, and with it the half-res and history targets, while the deferred
            // path is off.
            if (!ready && _gbuffer != null) DisposeGBuffer();

            _debugBaked = dc.DebugBakedBlockLight ? 1 : 0;
        }

        public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
        {
            // Sent to each target program every frame. It is 1 while the baked block-light debug
            // option is on.
            prog.Uniform("sm_debugBakedBlock", _debugBaked);
        }

        internal void OnPrepare()
        {
            // Cleared first, so a frame that skips the prepare also skips the relight.
            _boundThisFrame = false;
            if (_mode != 1 || _gbuffer == null) return;

            try
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, _gbuffer.FboId);
                GL.Viewport(0, 0, _gW, _gH);

                // All four attachments take writes during the opaque pass.
                GL.DrawBuffers(4, DrawBuffers4);
                // Attachments 0, 1 and 3 are the G-buffer's own textures. Attachment 2 is
                // Primary's normal texture and is not cleared here.
                GL.ClearBuffer(ClearBuffer.Color, 0, ClearZero);
                GL.ClearBuffer(ClearBuffer.Color, 1, ClearZero);
                GL.ClearBuffer(ClearBuffer.Color, 3, ClearZero);
                // Opaque terrain writes into the G-buffer until the relight sets the flag back.
                SetOutsideGBuffer(0);
                _boundThisFrame = true;
            }
            catch (Exception e)
            {
                _capi.Logger.Error("[IxviBex] Deferred prepare failed: " + e.Message);
                // The flag stays false, so OnRelight leaves this frame alone.
                _platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
            }
        }

        internal void OnRelight()
        {
            if (!_boundThisFrame) return;
            // Consumed here, so a second call in the same frame does nothing.
            _boundThisFrame = false;
            if (_gbuffer == null || _platform == null || _relightShader == null) return;

            // Fetched once and kept. Without it nothing can be drawn, so the G-buffer binding left
            // by OnPrepare is undone and the frame stays as the opaque pass left it.
            if (_screenQuad == null) _screenQuad = PlatformAccess.GetScreenQuad(_platform);
            if (_screenQuad == null)
            {
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                return;
            }

            // Inverse matrices go into reused scratch arrays instead of fresh allocations every frame.
            DefaultShaderUniforms u = _capi.Render.ShaderUniforms;
            // Both inverses are used by the relight and by every factor pass to rebuild positions
            // from depth.
            Mat4f.Invert(_invProjection, _capi.Render.CurrentProjectionMatrix);
            Mat4f.Invert(_invModelView, _capi.Render.CameraMatrixOriginf);

            DynamicShadowsConfig ds = _getConfig().DynamicShadows;
            // Downsampled dynamic shadows + lamp speculars: needs the compiled program, active lights
            // and the half-res target.
            bool dynShadows = ds.Enabled && _shadowShader != null && _dynamicShadows.ActiveLightCount > 0;
            // Distant sun shadows: needs the sun factor program and the half-res history targets.
            bool sunOn = _sunShadows.FactorActive;
            bool sunBeyond = sunOn && _sunShadows.BeyondActive && _sunShadowShader != null;
            bool anyFactor = dynShadows || sunBeyond;
            // The half-res targets are only built when some factor pass wants them. If building
            // them fails, both passes are dropped.
            bool haveHalf = anyFactor && EnsureHalfBuffer();
            if (!haveHalf) { dynShadows = false; sunBeyond = false; }
            // The sun pass reads one history target while writing the other, so it needs both.
            if (sunBeyond && !HasSunHistory) sunBeyond = false;
            // neither factor pass is left: nothing to bind
            if (!dynShadows && !sunBeyond) anyFactor = false;

            // Lamp specular needs the dynamic pass and a second attachment on the half-res target.
            // Otherwise it is 0, which disables it in both shaders.
            float lampSpec = (dynShadows && HasLampSpecTarget) ? _specular.LampStrength : 0f;

            // Save blend/depth and the active texture unit so the rest of the frame sees them unchanged.
            bool savedBlend = GL.IsEnabled(EnableCap.Blend);
            bool savedDepth = GL.IsEnabled(EnableCap.DepthTest);
            // Stored as the GL enum value and cast back when restored in the finally block.
            int savedUnit = GL.GetInteger(GetPName.ActiveTexture);
            try
            {
                // The fullscreen passes must neither blend with nor be depth-tested against what
                // is already there.
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.DepthTest);

                if (anyFactor)
                {
                    // Factors only -> their own targets; relightShader blends them here.
                    if (dynShadows) RenderShadowFactorHalfRes(lampSpec);
                    // Runs after the dynamic pass. When dynShadows is true it writes only the
                    // history attachment, so the dynamic factor in the shared attachment 0
                    // survives. A failure returns false and turns distant sun shadows off for the
                    // relight.
                    if (sunBeyond) sunBeyond = TryRenderSunFactorHalfRes(dynShadows);
                    // Blur applies to the dynamic shadow factor only.
                    float soft = dynShadows && !ds.Debug ? System.Math.Clamp(ds.ShadowSoftness, 0f, 3.5f) : 0f;
                    if (soft > 0f && _shadowBlurShader != null && _halfBufferTmp != null)
                        BlurShadowFactorHalfRes(soft);
                }
                if (!sunBeyond) _sunHistValid = false; // gap -> next activation starts cold

                // The relight draws into Primary. DrawBuffersRelight enables all four of Primary's
                // color attachments for its output.
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                GL.DrawBuffers(4, DrawBuffersRelight);

                ShaderProgram s = _relightShader;
                s.Use();
                // Index 2 of the G-buffer's own texture array is attachment 3, the position
                // target. Normal and depth are Primary's textures, bound by id.
                s.BindTexture2D("gColor", _gbuffer.ColorTextureIds[0]);
                s.BindTexture2D("gGlow", _gbuffer.ColorTextureIds[1]);
                s.BindTexture2D("gPositionIn", _gbuffer.ColorTextureIds[2]);
                s.BindTexture2D("gNormal", _aliasedNormal);
                s.BindTexture2D("gDepth", _aliasedDepth);

                s.UniformMatrix("invProjectionMatrix", _invProjection);
                s.UniformMatrix("invModelViewMatrix", _invModelView);
                s.Uniform("rgbaFog", _capi.Render.FogColor);
                // The config is read again here. These two debug switches apply to the relight
                // only.
                s.Uniform("uDebug", _getConfig().Deferred.Debug ? 1 : 0);
                s.Uniform("uProfileFloor", _getConfig().Deferred.DebugRelightFloor ? 1 : 0);

                // Sun: the game's world-space 3D sun position.
                s.Uniform("sunPosition", (Vec3f)u.SunPosition3D);

                _host.PushUniforms("worldfog", s);

                // Subsurface shadow uniforms only when shadow maps are on.
                if (ShaderProgramBase.shadowmapQuality > 0)
                {
                    _host.PushUniforms("subsurface", s);
                    if (sunOn)
                    {
                        // Passing sunBeyond lets the reach reflect whether the distant factor
                        // actually ran this frame.
                        s.Uniform("tl_ShadowReach", _sunShadows.ShadowReach(sunBeyond));
                    }
                }

                // Specular uniforms (reflectivity + emissive).
                _specular.PushDeferredUniforms(s);

                _dynamicShadows.PushRelightUniforms(s);
                // Written after PushRelightUniforms, so this 0 is the last value set and the
                // shader ignores lights when no factor texture was rendered.
                if (!dynShadows) s.Uniform("dl_count", 0); // no factor pass ran
                s.Uniform("ss_on", sunOn ? 1 : 0);
                s.Uniform("ss_beyondOn", sunBeyond ? 1 : 0);
                if (sunOn) _sunShadows.PushRelightUniforms(s);
                // Id 0 leaves a sampler unbound when its pass did not run this frame.
                s.BindTexture2D("dl_shadowTex", anyFactor ? _halfBuffer.ColorTextureIds[0] : 0);
                s.BindTexture2D("df_sunTex", sunBeyond ? _sunFactorTex : 0);
                s.BindTexture2D("dl_specTex", lampSpec > 0f ? _halfBuffer.ColorTextureIds[1] : 0);
                s.Uniform("dl_lampSpecular", lampSpec);
                // The block-light floor is only sent while shadow maps are on.
                if (Vintagestory.Client.NoObf.ShaderProgramBase.shadowmapQuality > 0)
                    s.Uniform("dl_lightFloor", BlockLightFloor());

                _host.PushUniforms("overexposure", s);

                _host.PushUniforms("shadowcolor", s);
                _cloudShadows.PushRelightUniforms(s);
                // Each fog sphere takes eight floats, so 3 spheres send 24 values. The array is
                // skipped when there are none.
                int fsCount = u.FogSphereQuantity;
                s.Uniform("fogSphereQuantity", fsCount);
                if (fsCount > 0)
                    s.Uniform("fogSpheres", fsCount * 8, u.FogSpheres);


                // Quality 1 sends only the far cascade. Quality 2 or more also sends the near one.
                int sq = Vintagestory.Client.NoObf.ShaderProgramBase.shadowmapQuality;
                if (sq > 0)
                {
                    s.UniformMatrix("toShadowMapSpaceMatrixFar", u.ToShadowMapSpaceMatrixFar);
                    s.Uniform("shadowRangeFar", u.ShadowRangeFar);
                    if (sq > 1)
                    {
                        s.UniformMatrix("toShadowMapSpaceMatrixNear", u.ToShadowMapSpaceMatrixNear);
                        s.Uniform("shadowRangeNear", u.ShadowRangeNear);
                    }
                }

                _platform.RenderFullscreenTriangle(_screenQuad);

                s.Stop();

                // Resets the draw buffer list to all four attachments after the relight draw.
                GL.DrawBuffers(4, DrawBuffers4);
            }
            catch (Exception e)
            {
                _capi.Logger.Error("[IxviBex] Deferred relight failed: " + e.Message);
            }
            finally
            {
                // Runs even after an exception. Primary is rebound and the chunk flag goes back to
                // 1, so later opaque draws this frame land outside the G-buffer.
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                // Opaque terrain renders outside the G-buffer for the rest of the frame.
                SetOutsideGBuffer(1);
                if (savedBlend) GL.Enable(EnableCap.Blend); else GL.Disable(EnableCap.Blend);
                if (savedDepth) GL.Enable(EnableCap.DepthTest); else GL.Disable(EnableCap.DepthTest);
                // Restores the saved unit and unbinds the 2D texture on it.
                GL.ActiveTexture((TextureUnit)savedUnit);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }
        }

        // The uniform location is cached per program and re-resolved when the program changes.
        private int _outsideLoc = -1;
        /// <summary>
        /// Program object the cached location belongs to. A different object triggers a new lookup.
        /// </summary>
        private ShaderProgram _outsideProgram;

        /// <summary>
        /// Writes sm_outsideGBuffer on the opaque chunk program: 0 while terrain fills the
        /// G-buffer, 1 afterwards. It does nothing if the program is missing or not linked.
        /// </summary>
        private void SetOutsideGBuffer(int value)
        {
            ShaderProgram p = ShaderPrograms.Chunkopaque;
            if (p == null || p.ProgramId == 0) return;

            // A reload creates a new program object, so the location is looked up again.
            // ReloadShaders also clears this cache.
            if (p != _outsideProgram)
            {
                _outsideProgram = p;
                _outsideLoc = GL.GetUniformLocation(p.ProgramId, "sm_outsideGBuffer");
            }
            if (_outsideLoc < 0) return; // patch absent, skip silently

            // Set the uniform on the opaque program by id, then restore the current program.
            GL.UseProgram(p.ProgramId);
            GL.Uniform1(_outsideLoc, value);
            // Restores the program the game tracks as current, or none.
            GL.UseProgram(ShaderProgram.CurrentShaderProgram?.ProgramId ?? 0);
        }

        // ---- Downsampled dynamic-shadow factor passes -------------------------------------------

        /// <summary>True when the half-res factor target carries the lamp-specular texture.</summary>
        private bool HasLampSpecTarget => _halfBuffer?.ColorTextureIds != null && _halfBuffer.ColorTextureIds.Length > 1;

        /// <summary>
        /// Minimum block-light level sent to the relight as dl_lightFloor.
        /// </summary>
        private float BlockLightFloor()
        {
            var wm = PlatformAccess.GetClient(_capi).WorldMap;
            // Lowest block-light level, never below the configured minimum brightness.
            float[] bl = wm?.BlockLightLevels;
            // Example: with BlockLightLevels[0] at 0.04 and a minimum brightness of 0.1 the floor
            // is 0.1. When there is no level table, the fixed fallback takes part in the
            // comparison instead.
            return System.Math.Max(bl != null && bl.Length > 0 ? bl[0] : 0.062f,
                                   Vintagestory.Client.NoObf.ClientSettings.Minbrightness);
        }


        /// <summary>This frame's dynamic-shadow factor (+ optional lamp specular) into the half-res target.
        /// The G-buffer inputs stay full resolution; only the factor buffer is downsampled.</summary>
        private void RenderShadowFactorHalfRes(float lampSpecular)
        {
            // Draws into the half-res target, so the viewport must match it and not the G-buffer.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _halfBuffer.FboId);
            GL.Viewport(0, 0, _hW, _hH);
            // The second attachment is only written while lamp specular is on. Otherwise only the
            // shadow factor is written.
            if (HasLampSpecTarget && lampSpecular > 0f) GL.DrawBuffers(2, DrawBuffers2);
            else GL.DrawBuffers(1, DrawBuffers1);

            ShaderProgram s = _shadowShader;
            s.Use();
            // The G-buffer inputs are full resolution. Each half-res pixel samples them.
            s.BindTexture2D("gNormal", _aliasedNormal);
            s.BindTexture2D("gDepth", _aliasedDepth);
            s.BindTexture2D("gPositionIn", _gbuffer.ColorTextureIds[2]);
            s.UniformMatrix("invProjectionMatrix", _invProjection);
            s.UniformMatrix("invModelViewMatrix", _invModelView);
            _dynamicShadows.PushFactorUniforms(s);
            s.Uniform("dl_lampSpecular", lampSpecular);

            _platform.RenderFullscreenTriangle(_screenQuad);
            s.Stop();
        }

        /// <summary>A failure in the sun factor pass only costs the distant sun shadows: the caller
        /// relights with ss_beyondOn=0 and the history restarts cold.</summary>
        private bool TryRenderSunFactorHalfRes(bool historyOnly)
        {
            try
            {
                RenderSunFactorHalfRes(historyOnly);
                // Success resets the log guard, so a later failure is reported again.
                _sunFactorFailed = false;
                return true;
            }
            catch (Exception e)
            {
                // The program is only stopped if the exception left it bound.
                if (ShaderProgram.CurrentShaderProgram == _sunShadowShader) _sunShadowShader?.Stop();
                if (!_sunFactorFailed)
                    _capi.Logger.Error("[IxviBex] Deferred sun-shadow factor pass failed: " + e.Message);
                _sunFactorFailed = true;
                _sunHistValid = false; // next activation starts cold
                return false;
            }
        }

        /// <summary>Distant-sun factor into the current history target, reprojecting last frame's
        /// result. <c>historyOnly</c> writes only the second attachment.</summary>
        private void RenderSunFactorHalfRes(bool historyOnly)
        {
            // Read before rendering, since the flag is only set at the end of a successful pass.
            bool valid = _sunHistValid;
            // _sunHistFb[_sunHistWrite] has _halfBuffer's factor texture at attachment 0 and its
            // own history texture at attachment 1.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _sunHistFb[_sunHistWrite].FboId);
            GL.Viewport(0, 0, _hW, _hH);
            // historyOnly leaves attachment 0 untouched, so the dynamic factor written earlier
            // remains. Otherwise the sun pass also writes the shared factor texture the relight
            // binds as dl_shadowTex.
            if (historyOnly) GL.DrawBuffers(2, DrawBuffersSecondOnly);
            else GL.DrawBuffers(2, DrawBuffers2);

            // Camera translation since this pass last ran.
            var camPos = _capi.World.Player.Entity.CameraPos;
            // Example: a previous camera at (100, 64, 200) and a current one at (101.5, 64, 199)
            // give a delta of (1.5, 0, -1). On a cold start the delta is meaningless, but history
            // sampling is off then.
            _sunCamDelta.Set((float)(camPos.X - _sunPrevCam.X),
                             (float)(camPos.Y - _sunPrevCam.Y),
                             (float)(camPos.Z - _sunPrevCam.Z));
            // This frame's view-projection, stored as next frame's previous view-projection.
            Mat4f.Mul(_sunViewProj, _capi.Render.CurrentProjectionMatrix,
                _capi.Render.CameraMatrixOriginf);

            ShaderProgram s = _sunShadowShader;
            s.Use();
            s.BindTexture2D("gNormal", _aliasedNormal);
            s.BindTexture2D("gDepth", _aliasedDepth);
            s.BindTexture2D("gPositionIn", _gbuffer.ColorTextureIds[2]);
            s.UniformMatrix("invProjectionMatrix", _invProjection);
            s.UniformMatrix("invModelViewMatrix", _invModelView);
            // Previous-frame history. Cold/invalid: bind none.
            s.BindTexture2D("ss_history", valid ? _sunHistTex[1 - _sunHistWrite] : 0);
            s.Uniform("ss_historyOn", valid ? 1 : 0);
            // _sunPrevViewProj still holds the previous pass's matrix here. It is only overwritten
            // after the draw, so reordering these steps would break reprojection.
            s.UniformMatrix("ss_prevViewProj", _sunPrevViewProj);
            s.Uniform("ss_camDelta", _sunCamDelta);
            _sunShadows.PushFactorUniforms(s);

            _platform.RenderFullscreenTriangle(_screenQuad);
            s.Stop();

            // Publish + store state for next frame
            _sunFactorTex = _sunHistTex[_sunHistWrite];
            Array.Copy(_sunViewProj, _sunPrevViewProj, 16);
            _sunPrevCam.Set(camPos.X, camPos.Y, camPos.Z);
            // Swaps the roles: the texture just written becomes next frame's history.
            _sunHistWrite = 1 - _sunHistWrite;
            _sunHistValid = true;
        }

        /// <summary>
        /// Runs a two-pass separable blur of the dynamic factor. The horizontal pass goes from
        /// _halfBuffer into _halfBufferTmp, and the vertical pass goes back into _halfBuffer, so
        /// the relight samples the result where it expects it.
        /// </summary>
        private void BlurShadowFactorHalfRes(float sigma)
        {
            ShaderProgram s = _shadowBlurShader;
            s.Use();
            s.Uniform("uSigma", sigma);
            // cutoff at 3 sigma
            s.Uniform("uRadius", System.Math.Clamp((int)System.Math.Ceiling(3f * sigma), 1, 8));
            // One texel step at half resolution. Max guards against a zero size.
            _shadowTexel.X = 1f / System.Math.Max(1, _hW);
            _shadowTexel.Y = 1f / System.Math.Max(1, _hH);
            s.Uniform("uTexel", _shadowTexel);
            // Direction (1,0) runs first and (0,1) second. Only attachment 0 of each target is
            // written.
            BlurShadowPass(s, _halfBuffer.ColorTextureIds[0], _halfBufferTmp, 1f, 0f);
            BlurShadowPass(s, _halfBufferTmp.ColorTextureIds[0], _halfBuffer, 0f, 1f);
            s.Stop();
        }

        /// <summary>One horizontal/vertical pass of the factor blur: <paramref name="srcTex"/> (unit 0) into
        /// <paramref name="dst"/> at half-res.</summary>
        private void BlurShadowPass(IShaderProgram s, int srcTex, FrameBufferRef dst, float dirX, float dirY)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, dst.FboId);
            // Uses the destination's own size.
            GL.Viewport(0, 0, dst.Width, dst.Height);
            GL.DrawBuffers(1, DrawBuffers1);
            // Always uses unit 0 for the source texture.
            s.BindTexture2D("shadowTex", srcTex, 0);
            _shadowDir.X = dirX; _shadowDir.Y = dirY;
            s.Uniform("uDir", _shadowDir);
            _platform.RenderFullscreenTriangle(_screenQuad);
        }

        // ---- G-buffer management -----------------------------------------------------------------

        /// <summary>Builds the G-buffer at Primary's size: own color, glow and position targets, with
        /// Primary's normal and depth textures attached by id. Rebuilt only when size or those ids change.</summary>
        private bool EnsureGBuffer()
        {
            var fbs = _capi.Render.FrameBuffers;
            int primary = (int)EnumFrameBuffer.Primary;
            if (fbs == null || primary >= fbs.Count || fbs[primary] == null) return false;
            FrameBufferRef pf = fbs[primary];
            // Primary needs at least four color targets, because index 2 is taken as its normal
            // target.
            if (pf.ColorTextureIds == null || pf.ColorTextureIds.Length < 4) return false;

            int normalTex = pf.ColorTextureIds[2];       // Primary's own normal target (lighting input)
            int depthTex = pf.DepthTextureId;            // Primary's own depth target (lighting input)
            // The lighting inputs are missing, so the deferred path cannot run this frame.
            if (normalTex <= 0 || depthTex <= 0) return false;

            // Nothing has changed since the last build, so the existing G-buffer is kept.
            if (_gbuffer != null && _gW == pf.Width && _gH == pf.Height
                && _aliasedNormal == normalTex && _aliasedDepth == depthTex) return true;

            if (_platform == null) _platform = PlatformAccess.GetClientPlatformWindows(_capi);
            if (_platform == null) return false;
            // Also frees the half-res targets, which are sized from the G-buffer.
            DisposeGBuffer();

            int w = pf.Width, h = pf.Height;
            if (w <= 0 || h <= 0) return false;
            if (IxviBexSystem.Debug && !_loggedFormats) { LogAttachmentFormats(pf); _loggedFormats = true; }

            FrameBufferRef fb = new FrameBufferRef { FboId = GL.GenFramebuffer(), Width = w, Height = h };
            // Three own textures. Array indexes 0 and 1 map to attachments 0 and 1, and index 2
            // maps to attachment 3. Attachment 2 is left for Primary's normal texture.
            fb.ColorTextureIds = new[] { GL.GenTexture(), GL.GenTexture(), GL.GenTexture() };
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
            SetupColorTexture(fb.ColorTextureIds[0], 0, w, h, PixelInternalFormat.Rgba8);     // -> color0: albedo
            SetupColorTexture(fb.ColorTextureIds[1], 1, w, h, PixelInternalFormat.Rgba16f);   // -> color1: gGlow
            SetupColorTexture(fb.ColorTextureIds[2], 3, w, h, PixelInternalFormat.Rgba16f);   // -> color3: gPositionIn
            // Shared with Primary, not copied, so terrain writes its normals and depth straight
            // into Primary's textures.
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment2, TextureTarget.Texture2D, normalTex, 0);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, depthTex, 0);
            // All four color outputs are enabled so the completeness check sees the full layout.
            GL.DrawBuffers(4, DrawBuffers4);

            var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            // Primary is rebound in both outcomes, so the bind made above never leaks out of this
            // method.
            _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            if (status != FramebufferErrorCode.FramebufferComplete)
            {
                _capi.Logger.Error($"[IxviBex] Deferred G-buffer incomplete: {status}");
                DisposeGBuffer();
                return false;
            }

            // Stored only after the completeness check passes.
            _gbuffer = fb;
            _gW = w; _gH = h;
            _aliasedNormal = normalTex; _aliasedDepth = depthTex;
            return true;
        }

        /// <summary>Debug only: logs the internal formats of Primary's attachments.</summary>
        private void LogAttachmentFormats(FrameBufferRef primary)
        {
            // Binds the texture and reads its level 0 internal format for the log line.
            string Fmt(int tex)
            {
                if (tex <= 0) return "none";
                GL.BindTexture(TextureTarget.Texture2D, tex);
                GL.GetTexLevelParameter(TextureTarget.Texture2D, 0, GetTextureParameter.TextureInternalFormat, out int f);
                switch (f)
                {
                    case (int)PixelInternalFormat.Rgba8:    return "RGBA8";
                    case (int)PixelInternalFormat.Rgba16f:  return "RGBA16F";
                    case (int)PixelInternalFormat.Rgb16f:   return "RGB16F";
                    case (int)PixelInternalFormat.R11fG11fB10f: return "R11F_G11F_B10F";
                    case (int)PixelInternalFormat.Rgb10A2:  return "RGB10_A2";
                    case (int)PixelInternalFormat.Srgb8Alpha8: return "SRGB8_ALPHA8";
                    // Formats not in the list show as raw hex.
                    default: return "0x" + f.ToString("X");
                }
            }
            try
            {
                var c = primary.ColorTextureIds;
                if (IxviBexSystem.Debug)
                _capi.Logger.Notification("[IxviBex] Deferred Primary formats: color0={0} color1={1} normal2={2} pos3={3} (depth={4})",
                    Fmt(c[0]), Fmt(c[1]), Fmt(c[2]), Fmt(c[3]), primary.DepthTextureId > 0 ? "tex" : "none");
                // The probe leaves unit state as it found it, with no 2D texture bound.
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }
            catch (Exception e) { _capi.Logger.Warning("[IxviBex] Deferred format probe failed: " + e.Message); }
        }

        /// <summary>
        /// Draw buffer lists passed to GL.DrawBuffers by each pass. Their lengths must match the
        /// count argument.
        /// </summary>
        private static readonly OpenTK.Graphics.OpenGL.DrawBuffersEnum[] DrawBuffers4 =
        {
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment0,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment1,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment2,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment3
        };
        /// <summary>
        /// The same four attachments as DrawBuffers4, used for the relight draw into Primary.
        /// </summary>
        private static readonly OpenTK.Graphics.OpenGL.DrawBuffersEnum[] DrawBuffersRelight =
        {
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment0,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment1,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment2,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment3
        };
        /// <summary>
        /// Clear value shared by the G-buffer's own color attachments.
        /// </summary>
        private static readonly float[] ClearZero = { 0f, 0f, 0f, 0f };
        private static readonly OpenTK.Graphics.OpenGL.DrawBuffersEnum[] DrawBuffers1 =
        {
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment0
        };
        private static readonly OpenTK.Graphics.OpenGL.DrawBuffersEnum[] DrawBuffers2 =
        {
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment0,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment1
        };
        // Writes only the second attachment (history-only sun pass).
        private static readonly OpenTK.Graphics.OpenGL.DrawBuffersEnum[] DrawBuffersSecondOnly =
        {
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.None,
            OpenTK.Graphics.OpenGL.DrawBuffersEnum.ColorAttachment1
        };

        /// <summary>
        /// Allocates storage without data, sets nearest filtering and edge clamping, then attaches
        /// the texture to the framebuffer currently bound. Callers must bind their target first.
        /// </summary>
        private static void SetupColorTexture(int texId, int attachment, int w, int h, PixelInternalFormat internalFormat)
        {
            GL.BindTexture(TextureTarget.Texture2D, texId);
            GL.TexImage2D(TextureTarget.Texture2D, 0, internalFormat, w, h, 0,
                PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0 + attachment,
                TextureTarget.Texture2D, texId, 0);
        }

        /// <summary>
        /// Resets the size and alias ids so the next EnsureGBuffer rebuilds. It always frees the
        /// half-res and history targets too, even when no G-buffer exists. Disposal errors are
        /// ignored.
        /// </summary>
        private void DisposeGBuffer()
        {
            if (_gbuffer != null)
            {
                try { _platform?.DisposeFrameBuffer(_gbuffer, true); } catch { }
                _gbuffer = null;
            }
            _gW = _gH = 0;
            _aliasedNormal = _aliasedDepth = 0;
            DisposeHalfBuffer();
        }

        // ---- Half-res factor targets ----------------------------------------------------------------

        /// Shadow factor buffers at half the G-buffer resolution, plus the blur scratch target and the
        /// sun-shadow history pair.
        private bool EnsureHalfBuffer()
        {
            // Rounds up: 1920x1080 gives 960x540, and 1921 wide gives 961. With no G-buffer the
            // size floors at 1.
            int w = System.Math.Max(1, (_gW + 1) / 2), h = System.Math.Max(1, (_gH + 1) / 2);
            if (_halfBuffer != null && _hW == w && _hH == h) return true;

            if (_platform == null) _platform = PlatformAccess.GetClientPlatformWindows(_capi);
            if (_platform == null) return false;
            DisposeHalfBuffer();

            _halfBuffer = CreateHalfFactorTarget(w, h, withLampSpec: true);
            // The main factor target is required. A missing blur target only disables the blur,
            // and a failed history only disables distant sun shadows.
            if (_halfBuffer == null) return false;
            _halfBufferTmp = CreateHalfFactorTarget(w, h, withLampSpec: false);
            CreateSunHistory(w, h);
            _hW = w; _hH = h;
            return true;
        }

        /// <summary>Two history targets (own texture + FBO each), sharing _halfBuffer's factor texture
        /// as attachment 0; same resolution, destroyed with it.</summary>
        private void CreateSunHistory(int w, int h)
        {
            // New textures hold nothing, so the next sun pass starts cold and writes into target 0
            // first.
            _sunHistValid = false;
            _sunHistWrite = 0;
            for (int i = 0; i < 2; i++)
            {
                int tex = GL.GenTexture();
                FrameBufferRef fb = new FrameBufferRef { FboId = GL.GenFramebuffer(), Width = w, Height = h };
                // The FrameBufferRef lists only its own history texture, not the shared attachment
                // 0.
                fb.ColorTextureIds = new[] { tex };
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
                // Attachment 0 is _halfBuffer's factor texture, so this method must run after
                // _halfBuffer exists.
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                    TextureTarget.Texture2D, _halfBuffer.ColorTextureIds[0], 0);
                AttachHalfTexture(tex, 1, w, h, PixelInternalFormat.Rg16f, PixelFormat.Rg,
                    TextureMinFilter.Nearest);
                GL.DrawBuffers(2, DrawBuffers2);
                var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                // Stored before the status check, so DisposeSunHistory can release this target and
                // any earlier one on failure.
                _sunHistFb[i] = fb;
                _sunHistTex[i] = tex;
                if (status != FramebufferErrorCode.FramebufferComplete)
                {
                    _capi.Logger.Error($"[IxviBex] Deferred sun-shadow history incomplete: {status}");
                    DisposeSunHistory();
                    return;
                }
            }
        }

        /// <summary>
        /// Drops both history targets and resets the published texture and validity, so
        /// HasSunHistory turns false.
        /// </summary>
        private void DisposeSunHistory()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_sunHistFb[i] != null)
                {
                    try { _platform?.DisposeFrameBuffer(_sunHistFb[i], true); } catch { }
                    _sunHistFb[i] = null;
                }
                _sunHistTex[i] = 0;
            }
            _sunFactorTex = 0;
            _sunHistValid = false;
        }

        /// <summary>One half-res RG16F factor target (+ optional R16F lamp-spec target). Nearest filtering
        /// for the shadow factor, linear for the lamp specular.</summary>
        private FrameBufferRef CreateHalfFactorTarget(int w, int h, bool withLampSpec)
        {
            // Example: withLampSpec gives two textures, an RG16F factor at attachment 0 and an
            // R16F specular at attachment 1. Without it only the factor is created.
            FrameBufferRef fb = new FrameBufferRef { FboId = GL.GenFramebuffer(), Width = w, Height = h };
            fb.ColorTextureIds = withLampSpec ? new[] { GL.GenTexture(), GL.GenTexture() } : new[] { GL.GenTexture() };

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
            AttachHalfTexture(fb.ColorTextureIds[0], 0, w, h, PixelInternalFormat.Rg16f, PixelFormat.Rg,
                TextureMinFilter.Nearest);
            if (withLampSpec)
                AttachHalfTexture(fb.ColorTextureIds[1], 1, w, h, PixelInternalFormat.R16f, PixelFormat.Red,
                    TextureMinFilter.Linear);
            // Each factor pass picks its own draw buffers before drawing.
            GL.DrawBuffers(1, DrawBuffers1);
            var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            _platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            if (status != FramebufferErrorCode.FramebufferComplete)
            {
                _capi.Logger.Error($"[IxviBex] Deferred half-res shadow buffer incomplete: {status}");
                // The caller gets null and treats the target as absent.
                try { _platform?.DisposeFrameBuffer(fb, true); } catch { }
                return null;
            }
            return fb;
        }

        /// <summary>
        /// Same setup as SetupColorTexture, but with a caller-chosen format, channel layout and
        /// filter. It attaches to the framebuffer currently bound.
        /// </summary>
        private static void AttachHalfTexture(int tex, int attachment, int w, int h,
            PixelInternalFormat internalFormat, PixelFormat format, TextureMinFilter filter)
        {
            GL.BindTexture(TextureTarget.Texture2D, tex);
            GL.TexImage2D(TextureTarget.Texture2D, 0, internalFormat, w, h, 0, format, PixelType.Float, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)filter);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)filter);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0 + attachment,
                TextureTarget.Texture2D, tex, 0);
        }

        /// <summary>
        /// History goes first, because its targets attach _halfBuffer's factor texture.
        /// </summary>
        private void DisposeHalfBuffer()
        {
            DisposeSunHistory();
            if (_halfBuffer != null)
            {
                try { _platform?.DisposeFrameBuffer(_halfBuffer, true); } catch { }
                _halfBuffer = null;
            }
            if (_halfBufferTmp != null)
            {
                try { _platform?.DisposeFrameBuffer(_halfBufferTmp, true); } catch { }
                _halfBufferTmp = null;
            }
            // Reset to zero so the next EnsureHalfBuffer rebuilds at the current size.
            _hW = _hH = 0;
        }

        // ---- Shader reload -------------------------------------------------------------------------

        private bool ReloadShaders()
        {
            // Every program is dropped before recompiling, so a failed compile leaves it null and
            // its pass is skipped.
            _relightShader?.Dispose();
            _relightShader = null;
            _shadowShader?.Dispose();
            _shadowShader = null;
            _shadowBlurShader?.Dispose();
            _shadowBlurShader = null;
            _sunShadowShader?.Dispose();
            _sunShadowShader = null;
            // The chunk program may be rebuilt by the same reload, so its cached uniform location
            // is cleared.
            _outsideProgram = null;
            _outsideLoc = -1;
            // Records whether this build carries the deferred define. PrepareFrame's ready check
            // depends on it.
            _deferredCompiled = DeferredShaderPatch.InjectDefine && SsaoOn;

            var prog = (ShaderProgram)_capi.Shader.NewShaderProgram();
            prog.AssetDomain = AssetDomain;
            _capi.Shader.RegisterFileShaderProgram(ShaderName, prog);

            // Nothing deferred can run without the relight program. If the define was in, the
            // failure mark makes PrepareFrame request a forward rebuild.
            if (!prog.Compile())
            {
                _capi.Logger.Error("[IxviBex] Deferred shader 'deferredlighting' failed to compile.");
                if (_deferredCompiled) _deferredFailed = true;
                return false;
            }
            _relightShader = prog;

            // Optional half-res dynamic shadow factor program.
            var shadow = (ShaderProgram)_capi.Shader.NewShaderProgram();
            shadow.AssetDomain = AssetDomain;
            _capi.Shader.RegisterFileShaderProgram(ShadowShaderName, shadow);
            // The factor and blur programs are optional. Each failure only turns off its own pass.
            if (shadow.Compile()) _shadowShader = shadow;
            else
            {
                _capi.Logger.Error("[IxviBex] Deferred shadow-factor shader 'deferredlightshadow' failed to compile; using full-res dynamic shadows.");
                shadow.Dispose();
            }

            var blur = (ShaderProgram)_capi.Shader.NewShaderProgram();
            blur.AssetDomain = AssetDomain;
            _capi.Shader.RegisterFileShaderProgram(ShadowBlurShaderName, blur);
            if (blur.Compile()) _shadowBlurShader = blur;
            else
            {
                _capi.Logger.Error("[IxviBex] Deferred shadow-blur shader 'deferredlightshadowblur' failed to compile; dynamic shadows stay hard-edged.");
                blur.Dispose();
            }

            // Half-res distant sun-shadow factor. Failure -> no distant sun shadows.
            var sun = (ShaderProgram)_capi.Shader.NewShaderProgram();
            sun.AssetDomain = AssetDomain;
            _capi.Shader.RegisterFileShaderProgram(SunShadowShaderName, sun);
            if (sun.Compile()) _sunShadowShader = sun;
            else
            {
                _capi.Logger.Error("[IxviBex] Deferred sun-shadow factor shader 'deferredsunshadow' failed to compile; no distant sun shadows.");
                sun.Dispose();
            }
            return true;
        }

        public void Dispose()
        {
            // Unsubscribes first, so a reload during teardown cannot recreate programs.
            _capi.Event.ReloadShader -= ReloadShaders;
            _relightShader?.Dispose();
            _relightShader = null;
            _shadowShader?.Dispose();
            _shadowShader = null;
            _shadowBlurShader?.Dispose();
            _shadowBlurShader = null;
            _sunShadowShader?.Dispose();
            _sunShadowShader = null;
            DisposeGBuffer();
            // Cleared so later shader builds no longer include the deferred define.
            DeferredShaderPatch.InjectDefine = false;
        }
    }
}
