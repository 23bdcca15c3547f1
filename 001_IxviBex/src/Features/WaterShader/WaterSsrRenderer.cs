/*
 * Draws reflections onto visible liquid once per frame at the AfterOIT stage, working from the
 * client's finished scene color, scene depth and liquid depth. RenderPass computes the matrices,
 * player position and sky color once, then drives a fixed chain on low-resolution buffers: an
 * optional cubemap capture, the gen pass, an optional temporal pass into ping-pong history, an
 * optional two-pass blur, and a composite blended onto the primary framebuffer. Last frame's
 * view-projection and player position carry over for the temporal pass. An occlusion query on the
 * composite decides whether later frames run at all. Shaders exist only after the ReloadShader
 * event fires, and all touched GL state is restored after every frame.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.WaterRipples;
using IxviBex.Features.WaterShader.EnvCubemap;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.WaterShader;

/// <summary>
/// Reduced-resolution SSR for liquid blocks, read from the client's own frame.
///
/// Every pass renders into scratch framebuffers that the engine does not track. They are bound
/// by raw GL calls; the primary framebuffer is restored through the platform afterwards.
/// </summary>
public sealed class WaterSsrRenderer : IModFeature, IDisposable, IRenderPass {
	/// <summary>
	/// Domain that LoadProgram assigns to each program, so shader files resolve there.
	/// </summary>
	private const string AssetDomain = "ixvibex";

	/// <summary>Texture unit for the environment cubemap; units 0-2 hold the depth and color inputs.</summary>
	private const int EnvCubeUnit = 3;

	private readonly ICoreClientAPI _capi;
	/// <summary>
	/// A delegate rather than a config object, so settings are reread on every frame.
	/// </summary>
	private readonly Func<ConfigLoader> _getConfig;
	private readonly Provider         _frame;
	private readonly WaterRippleFeature _ripples;

	/// <summary>
	/// Resolved lazily on the first frame; while it stays null the pass does nothing.
	/// </summary>
	private ClientPlatformWindows? _platform;
	private MeshRef? _screenQuad;
	private ShaderProgram? _genShader;
	private ShaderProgram? _compositeShader;
	private ShaderProgram? _blurShader;
	private ShaderProgram? _taaShader;
	/// <summary>
	/// Captured each frame while the cubemap setting is on, and released whenever it is off or the
	/// pass is disabled.
	/// </summary>
	private readonly WaterEnvCubemap _env;

	private FrameBufferRef? _ssrFb;    // reduced-res: SSR result
	private int _ssrTexId;
	/// <summary>
	/// Current low-res size. Zero means no buffers exist, and EnsureFramebuffer compares against
	/// these values to detect a resize.
	/// </summary>
	private int _ssrW, _ssrH;
	/// <summary>
	/// Also the throwaway target of the probe draw while the water gate is closed. The next blur
	/// overwrites it fully before reading it.
	/// </summary>
	private FrameBufferRef? _blurFb;   // scratch for the separable blur pass
	private int _blurTexId;

	// Temporal accumulation, both RGBA16F, ping-ponged between A and B.
	private FrameBufferRef? _histFbA, _histFbB;
	private int _histTexA, _histTexB;
	/// <summary>
	/// Selects which history buffer this frame's temporal pass writes; the other one is read as
	/// history. It flips only after a completed temporal frame.
	/// </summary>
	private bool _histWriteA = true;
	/// <summary>
	/// False whenever the history can't continue from the previous frame: after a resize, a shader
	/// reload, a skipped frame or a frame without the temporal pass.
	/// </summary>
	private bool _historyValid;

	/// <summary>
	/// Preallocated and overwritten in place each frame; _prevViewProj receives a copy of _viewProj
	/// only at the end of a completed frame.
	/// </summary>
	private readonly float[] _invProj = Mat4f.Create();
	private readonly float[] _invModelView = Mat4f.Create();
	private readonly float[] _viewProj = Mat4f.Create();
	private readonly float[] _prevViewProj = Mat4f.Create();
	private readonly Vec3f _playerPos = new();
	private readonly Vec3f _prevPlayerPos = new();
	/// <summary>
	/// Player movement since the last completed frame, handed to the temporal pass.
	/// </summary>
	private readonly Vec3f _camDelta = new();
	private readonly Vec2f _texel = new();
	private readonly Vec2f _blurDir = new();
	private readonly Vec2f _gateRadius = new();

	// Occlusion query on the composite pass: tells whether any liquid pixel was drawn.
	private int _waterQuery;
	/// <summary>
	/// True from BeginQuery until the result has been read. While set, no new query is started, so
	/// only one is ever in flight.
	/// </summary>
	private bool _waterQueryPending;
	/// <summary>
	/// Starts true so the first frames run before any query result exists. Early exits also set it
	/// back to true, so the pass resumes at once when re-enabled.
	/// </summary>
	private bool _waterSeen = true;
	// A query reports one frame late, so without this the SSR pass dies the instant the last drop
	// of water leaves view. Keep evaluating for a few frames after water was last seen.
	private int _waterHold;
	private const int WaterHoldFrames = 8;
	/// <summary>
	/// A single step at AfterOIT, order 0, which forwards only the frame time.
	/// </summary>
	private readonly RenderStep[] _steps;
	private readonly Vec3f _skyColor = new();
	public WaterSsrRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig, Provider frame, WaterRippleFeature ripples) {
		_capi      = api;
		_getConfig = getConfig;
		_frame     = frame;
		_ripples   = ripples;
		_env       = new WaterEnvCubemap(api);
		// The shaders stay null until this event fires. Until then RenderPass leaves at its first
		// check.
		_capi.Event.ReloadShader += ReloadShaders;
		_steps     = new[] { new RenderStep(
			EnumRenderStage.AfterOIT, 0, (dt, _) => RenderPass(dt))
		};
	}

	public string Id => "waterssr";
	/// <summary>
	/// Always on here; the real switch is cfg.Enabled inside RenderPass.
	/// </summary>
	public bool IsEnabled(ConfigLoader c) => true;
	public IxviBex.Gui.GuiInterface? Page => null;
	public void Register(ModContext ctx) { }

	public IReadOnlyList<RenderStep> Steps => _steps;


	/// <summary>
	/// Each early return before the try block happens before any GL state is changed, so nothing
	/// needs restoring there.
	/// </summary>
	private void RenderPass(float deltaTime) {
		var cfg = _getConfig().Water;
		if (!cfg.Enabled || _genShader == null || _compositeShader == null) { _historyValid = false; _waterSeen = true; _env.Release(); return; }

		_frame.EnsureUpdated(deltaTime);
		// The camera is inside liquid, so the frame is skipped. The cubemap is kept, unlike in the
		// disabled case.
		if(_frame.CameraInWater)
		{
			_historyValid = false; _waterSeen = true;
			return;
		}

		_platform ??= PlatformAccess.GetClientPlatformWindows(_capi);
		if (_platform == null) return;
		_screenQuad ??= PlatformAccess.GetScreenQuad(_platform);
		if (_screenQuad == null) return;

		var refs = _capi.Render.FrameBuffers;
		const int lastScene = (int)EnumFrameBuffer.Primary;
		const int firstPost = 5;
		// Without the primary framebuffer there is nothing to read from or to draw onto.
		if (refs == null || lastScene >= refs.Count || refs[lastScene] == null) return;
		var primary        = refs[lastScene]!;
		// Falls back to 0 when the primary has no color attachment; the check below then aborts
		// the frame.
		var sceneColorTex  = primary.ColorTextureIds != null && primary.ColorTextureIds.Length > 0
			? primary.ColorTextureIds[0] : 0;
		var sceneDepthTex  = primary.DepthTextureId;
		// Liquid depth is the depth attachment of framebuffer index firstPost, or 0 when that
		// entry is absent.
		var liquidDepthTex = firstPost < refs.Count && refs[firstPost] != null
			? refs[firstPost]!.DepthTextureId : 0;
		// A skipped frame breaks temporal continuity, so history is invalidated.
		if (sceneColorTex <= 0 || sceneDepthTex <= 0 || liquidDepthTex <= 0) { _historyValid = false; return; }

		// Each axis is divided by the factor, for example 1920x1080 at 2 gives 960x540.
		var downsample = Math.Clamp(cfg.Downsample, 1, 8);
		if (!EnsureFramebuffer(primary, downsample)) return;

		var proj = _capi.Render.CurrentProjectionMatrix;
		var modelView = _capi.Render.CameraMatrixOriginf;

		// Inverses are computed once here and shared by the gen, temporal and composite passes.
		// _viewProj also feeds the cubemap capture and becomes next frame's previous matrix.
		Mat4f.Invert(_invProj, proj);
		Mat4f.Invert(_invModelView, modelView);
		Mat4f.Mul(_viewProj, proj, modelView);

		// Prefer PlayerPosForFoam as the world anchor, falling back to PlayerPos.
		var uniforms = _capi.Render.ShaderUniforms;
		var eye      = uniforms?.PlayerPosForFoam ?? uniforms?.PlayerPos;
		// If neither uniform is available, _playerPos keeps its value from the last frame.
		if (eye != null) _playerPos.Set(eye.X, eye.Y, eye.Z);

		// Fog color is the real sky: BlendedFogColor is what surfaces are fogged toward, so
		// SSR dissolving into it makes the edge vanish instead of reading as a reflection.
		var fog = _capi.Ambient?.BlendedFogColor;
		if (fog != null) _skyColor.Set(fog.X, fog.Y, fog.Z);

		// Computed before _prevPlayerPos is updated at the end of the frame, so this is the move
		// since the last completed frame.
		_camDelta.Set(
			_playerPos.X - _prevPlayerPos.X,
			_playerPos.Y - _prevPlayerPos.Y,
			_playerPos.Z - _prevPlayerPos.Z);

		// Snapshot the state restored at the end: blending, depth test, seamless cube sampling,
		// the blend functions and the active texture unit.
		var blendOn  = GL.IsEnabled(EnableCap.Blend);
		var depthOn  = GL.IsEnabled(EnableCap.DepthTest);
		var cubeOn = GL.IsEnabled(EnableCap.TextureCubeMapSeamless);
		var savedSrcRgb   = GL.GetInteger(GetPName.BlendSrcRgb);
		var savedDstRgb   = GL.GetInteger(GetPName.BlendDstRgb);
		var savedSrcAlpha = GL.GetInteger(GetPName.BlendSrcAlpha);
		var savedDstAlpha = GL.GetInteger(GetPName.BlendDstAlpha);
		var savedUnit     = GL.GetInteger(GetPName.ActiveTexture);

		try {
			// No liquid drawn recently → nothing to reflect → skip regardless of the water type toggles.
			if (!UpdateWaterGate()) {
				// While the gate is closed, history goes stale, so the next frame that runs starts
				// fresh.
				_historyValid = false;
				// Keep running the composite as an unblended probe into the scratch buffer so the
				// occlusion query notices when water comes back.
				GL.BindFramebuffer(FramebufferTarget.Framebuffer, _blurFb!.FboId);
				GL.Viewport(0, 0, _ssrW, _ssrH);
				Composite(cfg, _ssrTexId, liquidDepthTex, sceneDepthTex, probe: true);
				return;
			}

			var cube = cfg.Cubemap;
			var envOn = cube.Enabled;
			// Captured before the gen pass, because that pass samples _env.TextureId.
			if (envOn) _env.Capture(_platform, _screenQuad, cube, _viewProj, proj, sceneColorTex, sceneDepthTex);
			else _env.Release();

			// Seamless filtering for the environment cubemap.
			GL.Enable(EnableCap.TextureCubeMapSeamless);

			// Zero disables the cubemap blend; otherwise it is clamped, so a Strength of 1.4
			// becomes 1.
			float envStrength = envOn && _env.TextureId > 0
				? Math.Clamp(cube.Strength, 0f, 1f) : 0f;
			RenderGenPass(cfg, proj, modelView, sceneColorTex, sceneDepthTex, liquidDepthTex, envStrength);

			// Needs both history buffers, which EnsureFramebuffer only leaves in place when all
			// four buffers were created.
			bool taaOn = cfg.Taa && _taaShader != null && _histFbA != null && _histFbB != null;
			int readTex = _ssrTexId;
			if (taaOn) {
				RenderTaaPass(liquidDepthTex);
				// _histWriteA has not flipped yet, so this is the buffer RenderTaaPass just wrote.
				readTex = _histWriteA ? _histTexA : _histTexB;
			}

			int compositeTex = readTex;
			// First the horizontal pass into _blurFb, then the vertical pass back into _ssrFb,
			// overwriting the raw reflection. At a width of 960 the horizontal step is 1/960,
			// about 0.00104.
			if (_blurShader != null && _blurFb != null && cfg.Blur > 0.001f) {
				BlurPass(cfg, readTex, _blurFb!, 1f / _ssrW, 0f);
				BlurPass(cfg, _blurTexId, _ssrFb!, 0f, 1f / _ssrH);
				compositeTex = _ssrTexId;
			}

			_platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
			Composite(cfg, compositeTex, liquidDepthTex, sceneDepthTex);

			// The flip comes after the composite, so the next frame reads this frame's output as
			// its history.
			if (taaOn) {
				_historyValid = true;
				_histWriteA = !_histWriteA;
			} else {
				_historyValid = false;
			}

			// Runs only when the whole chain finished, so a failed or gated frame leaves the
			// previous values in place.
			Array.Copy(_viewProj, _prevViewProj, 16);
			_prevPlayerPos.Set(_playerPos.X, _playerPos.Y, _playerPos.Z);
			
			
		}
		catch (Exception ex) {
			// Only the message is logged; finally still restores the state.
			_capi.Logger.Error("[IxviBex] Water SSR pass failed: " + ex.Message);
			_historyValid = false;
		}
		finally {
			// Always ends with the primary framebuffer bound, whether the frame finished, was
			// gated or threw.
			_platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
			GL.BlendFuncSeparate(
				(BlendingFactorSrc)savedSrcRgb,
				(BlendingFactorDest)savedDstRgb,
				(BlendingFactorSrc)savedSrcAlpha,
				(BlendingFactorDest)savedDstAlpha);
			if (blendOn) GL.Enable(EnableCap.Blend); else GL.Disable(EnableCap.Blend);
			if (depthOn) GL.Enable(EnableCap.DepthTest); else GL.Disable(EnableCap.DepthTest);
			if (cubeOn) GL.Enable(EnableCap.TextureCubeMapSeamless); else GL.Disable(EnableCap.TextureCubeMapSeamless);
			// Unbind the environment cubemap from its unit, then clear the 2D slot on the saved unit.
			GL.ActiveTexture(TextureUnit.Texture3);
			GL.BindTexture(TextureTarget.TextureCubeMap, 0);
			GL.ActiveTexture((TextureUnit)savedUnit);
			GL.BindTexture(TextureTarget.Texture2D, 0);
		}
	}


	/// <summary>
	/// Inputs go on units 0 to 2 and the cubemap on EnvCubeUnit, matching the unit layout
	/// documented on that constant.
	/// </summary>
	private void RenderGenPass(WaterConfig cfg, float[] proj, float[] modelView,
		int sceneColorTex, int sceneDepthTex, int liquidDepthTex, float envStrength) {
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, _ssrFb!.FboId);
		GL.Viewport(0, 0, _ssrW, _ssrH);
		// Full-screen pass: no depth test, no blending.
		GL.Disable(EnableCap.Blend);
		GL.Disable(EnableCap.DepthTest);

		_genShader!.Use();
		_genShader.BindTexture2D("liquidDepth", liquidDepthTex, 0);
		_genShader.BindTexture2D("sceneDepth", sceneDepthTex, 1);
		_genShader.BindTexture2D("sceneColor", sceneColorTex, 2);

		_genShader.UniformMatrix("ssr_proj", proj);
		_genShader.UniformMatrix("ssr_invProj", _invProj);
		_genShader.UniformMatrix("ssr_modelView", modelView);
		_genShader.UniformMatrix("ssr_invModelView", _invModelView);
		// The step count is clamped, so a setting of 40 becomes 16 and 1 becomes 2.
		_genShader.Uniform("ssr_steps", Math.Clamp(cfg.Steps, 2, 16));
		_genShader.Uniform("ssr_landSaturation", Math.Max(0f, cfg.LandSaturation));
		_genShader.Uniform("ssr_skyColor", _skyColor);
		_genShader.Uniform("ssr_envStrength", envStrength);

		// Recomputed on every pass because blur, distortion and buffer size can all change between
		// frames.
		UpdateGateRadius(cfg);
		_genShader.Uniform("ssr_gateRadius", _gateRadius);

		_genShader.BindTextureCube("ssr_envCube", _env.TextureId, EnvCubeUnit);

		_platform!.RenderFullscreenTriangle(_screenQuad!);
		_genShader.Stop();
	}

	/// <summary>Screen-space reach past a depth edge: the blur footprint in texels plus the widest
	/// distortion offset, clamped to 0.25.</summary>
	private void UpdateGateRadius(WaterConfig cfg) {
		// Example with Blur 1, Distortion 0.5 and a width of 960: blurTaps is 6 and distortion is
		// 0.04. X is then min(0.25, 6/960 + 0.04) = 0.04625.
		float blurTaps = 4f * Math.Max(0f, cfg.Blur) + 1f + 1f;
		float distortion = 0.06f * Math.Max(0f, cfg.Distortion) + 0.01f;
		_gateRadius.X = Math.Min(0.25f, (_ssrW > 0 ? blurTaps / _ssrW : 0f) + distortion);
		_gateRadius.Y = Math.Min(0.25f, (_ssrH > 0 ? blurTaps / _ssrH : 0f) + distortion);
	}

	private void RenderTaaPass(int liquidDepthTex) {
		// Writes one history buffer and reads the other, so no texture is read and written in the
		// same draw.
		var dst = _histWriteA ? _histFbA! : _histFbB!;
		var hist = _histWriteA ? _histTexB : _histTexA;
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, dst.FboId);
		GL.Viewport(0, 0, dst.Width, dst.Height);
		GL.Disable(EnableCap.Blend);
		GL.Disable(EnableCap.DepthTest);

		// Guarded against a zero size, although EnsureFramebuffer already rejects sizes of 1 or
		// less.
		_texel.X = _ssrW == 0 ? 0f : 1f / _ssrW;
		_texel.Y = _ssrH == 0 ? 0f : 1f / _ssrH;

		_taaShader!.Use();
		_taaShader.BindTexture2D("ssrCurrent", _ssrTexId, 0);
		_taaShader.BindTexture2D("ssrHistory", hist, 1);
		_taaShader.BindTexture2D("liquidDepth", liquidDepthTex, 2);

		_taaShader.UniformMatrix("ssr_invProj", _invProj);
		_taaShader.UniformMatrix("ssr_invModelView", _invModelView);
		_taaShader.UniformMatrix("ssr_prevViewProj", _prevViewProj);
		_taaShader.Uniform("ssr_camDelta", _camDelta);
		_taaShader.Uniform("ssr_texel", _texel);
		_taaShader.Uniform("ssr_historyValid", _historyValid ? 1f : 0f);

		_platform!.RenderFullscreenTriangle(_screenQuad!);
		_taaShader.Stop();
	}

	private void BlurPass(WaterConfig cfg, int srcTex, FrameBufferRef dst, float dirX, float dirY) {
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, dst.FboId);
		GL.Viewport(0, 0, dst.Width, dst.Height);
		GL.Disable(EnableCap.Blend);
		GL.Disable(EnableCap.DepthTest);

		_blurShader!.Use();
		_blurShader.BindTexture2D("ssrTex", srcTex, 0);
		// One axis is zero and the other is a single texel, so each call blurs along exactly one
		// direction.
		_blurDir.X = dirX;
		_blurDir.Y = dirY;
		_blurShader.Uniform("ssr_blurDir", _blurDir);
		_blurShader.Uniform("ssr_blurScale", Math.Max(0f, cfg.Blur));

		_platform!.RenderFullscreenTriangle(_screenQuad!);
		_blurShader.Stop();
	}

	/// <summary>Draws the reflection over the bound framebuffer with alpha blending; the debug view
	/// and the probe draw overwrite instead. Also issues the occlusion query when none is pending.</summary>
	private void Composite(WaterConfig cfg, int srcTex, int liquidDepthTex, int sceneDepthTex, bool probe = false) {


		// Runs both onto the primary and, as a probe, onto _blurFb. Debug output and the probe
		// replace the target's pixels instead of blending with them.
		GL.Disable(EnableCap.DepthTest);
		if (cfg.Debug || probe)
			GL.Disable(EnableCap.Blend);
		else {
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
		}

		var s        = _capi.Render.ShaderUniforms;
		var ambient  = _capi.Ambient;

		_compositeShader!.Use();
		_compositeShader.BindTexture2D("ssrTex", srcTex, 0);
		_compositeShader.BindTexture2D("liquidDepth", liquidDepthTex, 1);
		_compositeShader.BindTexture2D("sceneDepth", sceneDepthTex, 2);

		_compositeShader.UniformMatrix("ssr_invProj", _invProj);
		_compositeShader.UniformMatrix("ssr_invModelView", _invModelView);
		_compositeShader.Uniform("ssr_playerPos", _playerPos);
		_compositeShader.Uniform("ssr_waveCounter", s.WaterWaveCounter);
		_compositeShader.Uniform("ssr_windWaveCounter", s.WindWaveCounter);
		_compositeShader.Uniform("ssr_flowCounter", s.WaterFlowCounter);
		_compositeShader.Uniform("ssr_distort", Math.Max(0f, cfg.Distortion));
		_compositeShader.Uniform("ssr_strength", Math.Max(0f, cfg.Strength));
		_compositeShader.Uniform("ssr_grain", Math.Max(0f, cfg.Grain));
		_compositeShader.Uniform("ssr_debug", cfg.Debug ? 1f : 0f);
		_compositeShader.Uniform("ssr_fogDensity", ambient.BlendedFogDensity);
		_compositeShader.Uniform("ssr_fogMin", ambient.BlendedFogMin);
		_compositeShader.Uniform("ssr_flatFogDensity", s.FlagFogDensity);
		// Given relative to the player's height, for example a fog start of 100 with the player at
		// 64 gives 36.
		_compositeShader.Uniform("ssr_flatFogStart", s.FlatFogStartYPos - s.PlayerPos.Y);

		// Same-plane ring waves from the ripple feature.
		int rippleCount = _ripples.SsrRippleCount;
		_compositeShader.Uniform("rp_count", rippleCount);
		// The arrays are uploaded only when there are ripples; each holds rippleCount vec4 values.
		if (rippleCount > 0) {
			_compositeShader.Uniforms4("rp_a", rippleCount, _ripples.SsrRippleA);
			_compositeShader.Uniforms4("rp_b", rippleCount, _ripples.SsrRippleB);
		}

		// While a result is still pending, the composite draws without a query, and the gate keeps
		// using the last result.
		bool query = !_waterQueryPending;
		if (query) {
			if (_waterQuery == 0) _waterQuery = GL.GenQuery();
			GL.BeginQuery(QueryTarget.SamplesPassed, _waterQuery);
		}
		try {
			_platform!.RenderFullscreenTriangle(_screenQuad!);
		} finally {
			if (query) {
				GL.EndQuery(QueryTarget.SamplesPassed);
				_waterQueryPending = true;
			}
		}
		_compositeShader.Stop();
	}

	/// <summary>Reads last frame's query (non-blocking) and returns whether to run this frame.</summary>
	private bool UpdateWaterGate() {
		if (_waterQueryPending) {
			// Asks only for availability, so the CPU never waits on the GPU. If the result is not
			// ready, the previous _waterSeen stands.
			GL.GetQueryObject(_waterQuery, GetQueryObjectParam.QueryResultAvailable, out int avail);
			if (avail != 0) {
				GL.GetQueryObject(_waterQuery, GetQueryObjectParam.QueryResult, out int samples);
				_waterQueryPending = false;
				_waterSeen = samples != 0;
				// Every frame that shows water resets the countdown to WaterHoldFrames.
				if (_waterSeen) _waterHold = WaterHoldFrames;
			}
		}
		// After water vanishes the hold keeps counting down, so the pass runs a few more frames
		// and the next queries can still report water coming back.
		if(_waterHold > 0) 
			_waterHold--;
		return _waterSeen || _waterHold > 0;
	}
	/// <summary>
	/// Returns false for sizes of 1 or less on either axis, which keeps a tiny or minimized window
	/// from building buffers. Any other size change rebuilds all four buffers together.
	/// </summary>
	private bool EnsureFramebuffer(FrameBufferRef primary, int downsample) {
		var w = Math.Max(1, primary.Width / downsample);
		var h = Math.Max(1, primary.Height / downsample);
		if (w <= 1 || h <= 1) return false;
		if (_ssrFb != null && _ssrW == w && _ssrH == h) return true;

		DisposeFramebuffer();
		_ssrFb  = CreateLowResFb(w, h);
		_blurFb = CreateLowResFb(w, h);
		_histFbA = CreateLowResFb(w, h);
		_histFbB = CreateLowResFb(w, h);

		// All four buffers are required. A partial failure discards every one of them, so the null
		// checks elsewhere only ever see a complete set.
		if (_ssrFb == null || _blurFb == null || _histFbA == null || _histFbB == null) {
			DisposeFramebuffer();
			_platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
			GL.BindTexture(TextureTarget.Texture2D, 0);
			return false;
		}

		_ssrTexId  = _ssrFb.ColorTextureIds![0];
		_blurTexId = _blurFb.ColorTextureIds![0];
		_histTexA = _histFbA.ColorTextureIds![0];
		_histTexB = _histFbB.ColorTextureIds![0];
		_ssrW = w;
		_ssrH = h;
		// New textures hold no history, so accumulation restarts at buffer A.
		_histWriteA = true;
		_historyValid = false;
		// CreateLowResFb leaves its own framebuffer and texture bound, so both are reset here.
		_platform?.LoadFrameBuffer(EnumFrameBuffer.Primary);
		GL.BindTexture(TextureTarget.Texture2D, 0);
		return true;
	}

	/// <summary>Creates a framebuffer with a single linear-filtered RGBA16F color attachment;
	/// returns null if it is incomplete.</summary>
	private FrameBufferRef? CreateLowResFb(int w, int h) {
		var fb = new FrameBufferRef {
			FboId          = GL.GenFramebuffer(),
			Width          = w,
			Height         = h,
			ColorTextureIds = new[] { GL.GenTexture() },
		};

		GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
		GL.BindTexture(TextureTarget.Texture2D, fb.ColorTextureIds[0]);
		// A zero data pointer allocates RGBA16F storage without uploading anything.
		GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f,
			w, h, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
		GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
			TextureTarget.Texture2D, fb.ColorTextureIds[0], 0);
		GL.DrawBuffer(DrawBufferMode.ColorAttachment0);

		var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
		if (status != FramebufferErrorCode.FramebufferComplete) {
			_capi.Logger.Error($"[IxviBex] Water SSR FBO incomplete: {status}");
			// The partial framebuffer is handed back to the platform for disposal; errors there
			// are ignored.
			try { _platform?.DisposeFrameBuffer(fb, true); } catch { }
			return null;
		}

		return fb;
	}


	/// <summary>
	/// All four programs are loaded even if one fails, because ok only accumulates failures. A
	/// failed program stays null: gen and composite are mandatory, while the temporal and blur
	/// passes are skipped when theirs is null.
	/// </summary>
	private bool ReloadShaders() {
		_genShader?.Dispose();
		_genShader = null;
		_taaShader?.Dispose();
		_taaShader = null;
		_compositeShader?.Dispose();
		_compositeShader = null;
		_blurShader?.Dispose();
		_blurShader = null;

		bool ok = true;
		_genShader       = LoadProgram("ssr", ref ok);
		_taaShader       = LoadProgram("ssrtaa", ref ok);
		_blurShader      = LoadProgram("ssrblur", ref ok);
		_compositeShader = LoadProgram("ssrcomposite", ref ok);
		ok &= _env.ReloadShader();
		_historyValid = false;
		return ok;
	}

	private ShaderProgram? LoadProgram(string name, ref bool ok) {
		// The program is registered by file name under AssetDomain before being compiled.
		var prog = (ShaderProgram)_capi.Shader.NewShaderProgram();
		prog.AssetDomain = AssetDomain;
		_capi.Shader.RegisterFileShaderProgram(name, prog);
		if (!prog.Compile()) {
			_capi.Logger.Error("[IxviBex] Water SSR shader '" + name + "' failed to compile.");
			ok = false;
			return null;
		}
		return prog;
	}

	private void DisposeFramebuffer() {
		// Each disposal has its own try/catch, so one failure doesn't leak the other buffers.
		// Fields are nulled so EnsureFramebuffer rebuilds them next time.
		if (_ssrFb != null) { try { _platform?.DisposeFrameBuffer(_ssrFb, true); } catch { } _ssrFb = null; }
		if (_blurFb != null) { try { _platform?.DisposeFrameBuffer(_blurFb, true); } catch { } _blurFb = null; }
		if (_histFbA != null) { try { _platform?.DisposeFrameBuffer(_histFbA, true); } catch { } _histFbA = null; }
		if (_histFbB != null) { try { _platform?.DisposeFrameBuffer(_histFbB, true); } catch { } _histFbB = null; }
		// A zero size forces EnsureFramebuffer to rebuild, and clearing the history flag discards
		// accumulation.
		_ssrTexId = 0;
		_blurTexId = 0;
		_histTexA = _histTexB = 0;
		_ssrW = _ssrH = 0;
		_historyValid = false;
	}

	public void Dispose() {
		// Unsubscribes first, so a reload cannot recreate shaders during teardown.
		_capi.Event.ReloadShader -= ReloadShaders;

		_genShader?.Dispose();
		_genShader = null;
		_taaShader?.Dispose();
		_taaShader = null;
		_compositeShader?.Dispose();
		_compositeShader = null;
		_blurShader?.Dispose();
		_blurShader = null;
		_env.Dispose();

		DisposeFramebuffer();
		// The query exists only if a composite ever ran; 0 means none was generated.
		if (_waterQuery != 0) {
			GL.DeleteQuery(_waterQuery);
			_waterQuery = 0;
		}
		_waterQueryPending = false;
		GC.SuppressFinalize(this);
	}

}
