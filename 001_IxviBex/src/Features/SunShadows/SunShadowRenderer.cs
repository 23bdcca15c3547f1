/*
 * Replaces the game's terrain shadow pass with its own per-frame sun or moon shadow maps. The
 * constructor builds a fixed list of render steps hooked into the game's Before, shadow and Opaque
 * stages. Each frame, OnBefore decides through Activate whether the feature runs, sizes the far
 * and near levels and their targets, and caches the light direction. The later steps read that
 * per-frame state to install shadow matrices and draw terrain and glass tint. Every step runs
 * through Guarded, which counts consecutive exceptions and, after five, latches the feature off so
 * the next frame hands the game's own shadows back. Other shaders read the results through the
 * Push*Uniforms methods.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.SunShadows.Engine;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows;

public sealed class SunShadowRenderer : IModFeature, IDisposable, IRenderPass {
	/// <summary>
	/// Counted by Guarded; a successful DrawTerrain resets the count to zero, so only failures in a
	/// row latch the feature off.
	/// </summary>
	private const int MaxConsecutiveFailures = 5;
	private readonly ICoreClientAPI _capi;
	private ModContext? _ctx;
	private readonly Func<ConfigLoader> _getConfig;
	private readonly SunTerrainCaster _caster;
	private readonly HeightfieldShadow _heightfield;
	private readonly ColoredGlassMap _glass;
	private bool _glassOn;
	/// <summary>
	/// Chooses whether glass tint is drawn after the near stage or after the far stage, so it runs
	/// once per frame, after whichever level is drawn last.
	/// </summary>
	private bool _glassAtNearDone;
	private readonly RenderStep[] _steps;
	/// <summary>
	/// Cleared in OnBefore and set only after a glass render, so the relight and fog uniforms never
	/// report a tint from an earlier frame.
	/// </summary>
	private bool _glassDrawn;
	/// <summary>
	/// Null when the world is not a ClientMain; kept so Dispose unhooks the chunk handler from the
	/// same instance it was added to.
	/// </summary>
	private readonly ClientEventManager? _eventManager;

	public SunShadowRenderer(ICoreClientAPI api, Func<ConfigLoader> getConfig) {
		_capi = api;
		_getConfig = getConfig;
		_caster = new SunTerrainCaster(api);
		_heightfield = new HeightfieldShadow();
		_glass = new ColoredGlassMap(api);
		_eventManager = (api.World as ClientMain)?.eventManager;
		if (_eventManager != null) {
			_eventManager.OnChunkLoaded += OnChunkLoaded;
		}
		api.Event.BlockChanged += OnBlockChanged;
		// The delegates are built once and reused every frame; the far and near variants share
		// Setup and DrawTerrain through a flag.
		var onBefore = new Action(OnBefore);
		var endCullingBatch = new Action(EndCullingBatch);
		var setupFar = new Action(() => Setup(true));
		var drawFar = new Action(() => DrawTerrain(true));
		var setupNear = new Action(() => Setup(false));
		var drawNear = new Action(() => DrawTerrain(false));
		var drawGlass = new Action(DrawGlass);
		// Order within a stage matters. In ShadowFar, the culling batch ends at -1, Setup installs
		// matrices and the culler at 0.01, and drawing at 0.37 uses them. EndStage at 0.50 turns
		// depth clamp off before glass at 0.99, and the low-quality near trigger at 10 runs last.
		// The Opaque step is a final EndStage, so depth clamp never reaches the main scene.
		_steps = [
			new RenderStep(EnumRenderStage.Before, 0.01, (dt, _) => Guarded(onBefore)),
			new RenderStep(EnumRenderStage.ShadowFar, -1, (dt, _) => Guarded(endCullingBatch)),
			new RenderStep(EnumRenderStage.ShadowFar, 0.01, (dt, _) => Guarded(setupFar)),
			new RenderStep(EnumRenderStage.ShadowFar, 0.37, (dt, _) => Guarded(drawFar)),
			new RenderStep(EnumRenderStage.ShadowFarDone, 0.50, (dt, _) => EndStage()),
			new RenderStep(EnumRenderStage.ShadowFarDone, GlassOrder, (dt, _) => {
				// Glass is drawn here only when no later shadow stage draws this frame, which is
				// quality 1 without a near level.
				if (!_glassAtNearDone) {
					Guarded(drawGlass);
				}
			}),
			new RenderStep(EnumRenderStage.ShadowFarDone, LowQualityNearStageOrder, (dt, _) => RunLowQualityNearStage(dt)),
			new RenderStep(EnumRenderStage.ShadowNear, 0.01, (dt, _) => Guarded(setupNear)),
			new RenderStep(EnumRenderStage.ShadowNear, 0.37, (dt, _) => Guarded(drawNear)),
			new RenderStep(EnumRenderStage.ShadowNearDone, 0.50, (dt, _) => EndStage()),
			new RenderStep(EnumRenderStage.ShadowNearDone, GlassOrder, (dt, _) => {
				if (_glassAtNearDone) {
					Guarded(drawGlass);
				}
			}),
			new RenderStep(EnumRenderStage.Opaque, -1, (dt, _) => EndStage()),
		];
	}

	public string Id => "sunshadows";
	/// <summary>
	/// Always registered; whether shadows actually render is decided each frame by WhyOff, so the
	/// config can switch them off and on without re-registering.
	/// </summary>
	public bool IsEnabled(ConfigLoader c) => true;
	public GuiInterface? Page => null;
	/// <summary>
	/// Until the context is stored, the program getters return null, which WhyOff reports as a
	/// shader failure.
	/// </summary>
	public void Register(ModContext ctx) {
		_ctx = ctx;
		ctx.Shaders.Preload("chunksunshadow");
		ctx.Shaders.Preload("chunksunshadowdepth");
		ctx.Shaders.Preload("chunksunshadowtint");
	}
	public IReadOnlyList<RenderStep> Steps => _steps;

	/// <summary>
	/// _active and _glassDrawn are reset before Activate, so if it throws partway, every later step
	/// of the frame sees the feature as off. Deactivate then restores the game's pass and targets
	/// before the exception goes on to Guarded to be counted. Pending target deletes are flushed
	/// first, at a point where no shadow stage is bound.
	/// </summary>
	private void OnBefore() {
		_farTarget.FlushDeletes();
		_nearTarget.FlushDeletes();
		_active = false;
		_glassDrawn = false;
		SunShadowsConfig cfg = _getConfig().SunShadows;
		_glass.Track(cfg.Enabled && cfg.ColoredGlass);
		try {
			Activate();
		}
		catch {
			Deactivate();
			throw;
		}
	}

	/// <summary>
	/// Suppressing the game's terrain pass comes before target allocation. Each early exit calls
	/// Deactivate, so a partial setup never leaves the game without its pass or framebuffers.
	/// ComputeLevels must run before Ensure because it produces the sizes.
	/// </summary>
	private void Activate() {
		ConfigLoader config = _getConfig();
		string? why = WhyOff(config, out ClientMain? game);
		if (why != null) {
			Deactivate();
			Report(why);
			return;
		}
		if (!_engineTerrain.Suppress(game!)) {
			Deactivate();
			Report("off (the engine's terrain shadow pass was not found on this game version)");
			return;
		}
		SunShadowsConfig cfg = config.SunShadows;
		// Clamped to 1..4 because quality - 1 indexes FarSizes and NearSizes.
		int quality = Math.Clamp(ClientSettings.ShadowMapQuality, 1, 4);
		bool d16 = !cfg.HighPrecisionDepth;
		int view = ClientSettings.ViewDistance;
		var list = _capi.Render.FrameBuffers;
		ComputeLevels(cfg, quality, view, d16);
		if (!_farTarget.Ensure(list, _farSize, d16, _capi.Logger)) {
			Deactivate();
			Report("off (no far shadow target)");
			return;
		}
		_nearActive = cfg.DetailShadows;
		// At quality 1 a missing near target only drops the detail level, and the game's target is
		// restored. At quality 2 and above the near target must exist; with detail shadows off it
		// is kept at IdleNearSize instead of full size.
		if (quality < 2) {
			if (!_nearActive || !_nearTarget.Ensure(list, _nearSize, d16, _capi.Logger, takeEmpty: true)) {
				_nearActive = false;
				_nearTarget.Restore(list);
			}
		}
		else if (!_nearTarget.Ensure(list, _nearActive ? _nearSize : IdleNearSize, d16, _capi.Logger)) {
			Deactivate();
			Report("off (no near shadow target)");
			return;
		}
		_lowQualityNearStage = quality < 2 && _nearActive;
		_glassOn = cfg.ColoredGlass && TintProgram() != null;
		_glassAtNearDone = quality >= 2 || _lowQualityNearStage;
		if (_glassOn) {
			_glass.Plan(_nearActive);
		}
		else {
			_glass.Release();
		}
		_active = true;
		// False when the sun or moon vector has zero length; Setup and DrawGlass then skip their
		// work.
		_lightValid = LightDirection(game!, out _lx, out _ly, out _lz);
		// The heightfield is used only when the view reaches past the far radius, for example view
		// 200 against a far radius of 135. Its build budget is clamped to 0.1–8 ms.
		_heightfieldActive = cfg.DistantShadows && view > _farRadius;
		if (_heightfieldActive) {
			_heightfield.Update(game!, view, Math.Clamp(cfg.DistantBuildBudgetMs, 0.1, 8));
			_heightfieldActive = _heightfield.Ready; // no data yet: keep the vanilla far edge
		}
		else {
			_heightfield.Release();
		}
		ReportOn(_nearActive ? _nearTarget.Size : 0, _farTarget.Size, _heightfieldActive ? _heightfield.Size : 0, _glassOn);
	}

	/// <summary>
	/// Level 0 radii and sizes are the baseline; the configured level's size and bias are scaled
	/// against them. For example, a far radius of 100 against a base of 64 grows a 3072 map toward
	/// 4800, limited by the cap in LevelSize.
	/// </summary>
	private void ComputeLevels(SunShadowsConfig cfg, int quality, int view, bool d16) {
		double farBase = FarRadius(cfg, view, quality, 0);
		_farRadius = FarRadius(cfg, view, quality, cfg.MidDistanceLevel);
		double nearBase = NearRadius(cfg, quality, 0, _farRadius);
		_nearRadius = NearRadius(cfg, quality, cfg.DetailDistanceLevel, _farRadius);
		int farBaseSize = Resolution(FarSizes[quality - 1]);
		int nearBaseSize = Resolution(NearSizes[quality - 1]);
		_farSize = LevelSize(farBaseSize, farBase, _farRadius, quality, d16);
		_nearSize = LevelSize(nearBaseSize, nearBase, _nearRadius, quality, d16);
		_biasFar = LevelBias(FarBias, farBase, farBaseSize, _farRadius, _farSize, Math.Max(0, cfg.FarSunwardDepth));
		_biasNear = LevelBias(NearBias, nearBase, nearBaseSize, _nearRadius, _nearSize, Math.Max(0, cfg.NearSunwardDepth));
	}

	/// <summary>
	/// The result is clamped to 32..view, and never below 32 even when the view is shorter.
	/// </summary>
	internal static double FarRadius(SunShadowsConfig cfg, int view, int quality, int level) => Math.Clamp(
		LevelRadius(cfg.FarRange, 32, FarTopReach(quality), level), 32, Math.Max(32, view));

	internal static double NearRadius(SunShadowsConfig cfg, int quality, int level, double farRadius) => Math.Clamp(
		LevelRadius(cfg.NearRange, 8, VanillaNearRange(quality), level), 8, Math.Max(8, farRadius));

	/// <summary>
	/// Interpolates from the configured range (at least min) to the higher reach in halves per
	/// level 0, 1, 2. Example: standard 64, top 135, level 1 gives 64 + 71 / 2 = 99.5, which
	/// Math.Round rounds to even, giving 100.
	/// </summary>
	private static double LevelRadius(int standard, int min, double vanilla, int level) {
		double baseR = Math.Max(standard, min);
		double topR = Math.Max(baseR, vanilla);
		int t = Math.Clamp(level, 0, 2);
		return Math.Round(baseR + (topR - baseR) * t / 2.0);
	}
	/// <summary>
	/// 30 at quality 1, rising to 39 at quality 4. FarTopReach treats quality 1 as 2, giving 135,
	/// and reaches 255 at quality 4.
	/// </summary>
	private static double VanillaNearRange(int quality) => 30 + 3 * (quality - 1);
	private static double FarTopReach(int quality) => (150 + 120 * (Math.Max(2, quality) - 1)) / 2.0;

	/// <summary>
	/// The size grows with the radius ratio up to (quality + 2) × 1024, with a minimum multiplier
	/// of 4, times √2 for 16-bit depth. Example: quality 2, base 3072 at 64, radius 100 gives 4800,
	/// capped to 4096 without d16.
	/// </summary>
	private static int LevelSize(int baseSize, double baseRadius, double radius, int quality, bool d16) {
		if (radius <= baseRadius) {
			return baseSize;
		}
		double cap = Math.Max(4, quality + 2) * 1024.0 * (d16 ? Math.Sqrt(2) : 1);
		return Resolution((int)Math.Max(baseSize, Math.Min(baseSize * radius / baseRadius, cap)));
	}
	/// <summary>
	/// The bias scales with the level's texel footprint relative to the baseline and inversely with
	/// its depth range ratio. Example: 100/4096 against 64/3072 gives a texel factor of about 1.17.
	/// </summary>
	private static float LevelBias(float bias0, double baseRadius, int baseSize, double radius, int size, double sunward) {
		double texel = radius / size / (baseRadius / baseSize);
		double depth = ShadowLevel.DepthRange(radius, sunward) / ShadowLevel.DepthRange(baseRadius, sunward);
		return (float)(bias0 * texel / depth);
	}

	/// <summary>
	/// Ignored while no heightfield is active; only the horizontal chunk coordinates are passed on.
	/// </summary>
	private void OnChunkLoaded(Vec3i chunkCoord) {
		if (_heightfieldActive) {
			_heightfield.OnChunkLoaded(chunkCoord.X, chunkCoord.Z);
		}
	}
	private void OnBlockChanged(BlockPos pos, Vintagestory.API.Common.Block? oldBlock) {
		if (_heightfieldActive) {
			_heightfield.OnBlockChanged(pos.X, pos.Z);
		}
	}

	/// <summary>
	/// Config-off is checked first and clears the latch and failure count, so switching the feature
	/// off and on retries after a latch. game is set only when every check passes; "waiting"
	/// results repeat until the world and terrain pools exist.
	/// </summary>
	private string? WhyOff(ConfigLoader cfg, out ClientMain? game) {
		game = null;
		if (!cfg.SunShadows.Enabled) {
			_latchedOff = false;
			_failures = 0;
			return "off";
		}
		if (_latchedOff) {
			return "off (disabled after repeated failures)";
		}
		if (!cfg.Deferred.Usable || ClientSettings.SSAOQuality <= 0) {
			return "off (needs Deferred Lighting with engine SSAO on)";
		}
		if (ClientSettings.ShadowMapQuality <= 0) {
			return "off (shadows are off in the game settings)";
		}
		if (!TerrainPoolAccess.Available) {
			return "off (terrain pools unavailable on this game version)";
		}
		var g = _capi.World as ClientMain;
		if (g == null || g.EntityPlayer?.Pos == null) {
			return "waiting for the world";
		}
		if (TerrainPoolAccess.ChunkRenderer(g)?.poolsByRenderPass == null) {
			return "waiting for the terrain";
		}
		if (DepthProgram() == null || CutoutProgram() == null) {
			return "off (shader failed to compile)";
		}
		game = g;
		return null;
	}

	/// <summary>
	/// Every off path and Dispose call this. Stage state ends first, then heightfield and glass are
	/// released, the level anchors reset, and the game's pass and both framebuffers are restored.
	/// Render may be null here, hence the null-conditional.
	/// </summary>
	private void Deactivate() {
		EndStage();
		_active = _nearActive = _lowQualityNearStage = false;
		_heightfieldActive = false;
		_heightfield.Release();
		_glassOn = false;
		_glass.Release();
		_farLevel.ResetAnchor();
		_nearLevel.ResetAnchor();
		_engineTerrain.Restore();
		var list = _capi.Render?.FrameBuffers;
		_farTarget.Restore(list);
		_nearTarget.Restore(list);
	}

	private MeshDataPoolManager? _cullBatchEnd;

	/// <summary>
	/// Runs at order -1 in ShadowFar, before Setup rewrites the default culler's equations. The
	/// pool manager is created once from the game's frustum culler.
	/// </summary>
	private void EndCullingBatch() {
		if (!_active || _capi.World is not ClientMain g || g.EntityPlayer == null) {
			return;
		}
		_cullBatchEnd ??= new MeshDataPoolManager(null, g.frustumCuller, _capi);
		_cullBatchEnd.Render(g.EntityPlayer.CameraPos, "origin");
	}

	private void Setup(bool far) {
		if (!_active) {
			return;
		}
		// With no near level, the tiny near range marks the near map as empty for receivers, and
		// no near matrices are built.
		if (!far && !_nearActive) {
			_capi.Render.ShaderUniforms.ShadowRangeNear = NoNearRange;
			return;
		}
		if (_capi.World is not ClientMain g) {
			return;
		}
		if (!_lightValid) {
			return;
		}
		SunShadowsConfig cfg = _getConfig().SunShadows;
		Vec3d cam = g.EntityPlayer.CameraPos;
		int view = ClientSettings.ViewDistance;
		double half = far ? _farRadius : _nearRadius;
		int size = far ? _farTarget.Size : _nearTarget.Size;
		double sunward = Math.Max(0, far ? cfg.FarSunwardDepth : cfg.NearSunwardDepth);
		// The reach is computed before the level is built because the build and the culler's range
		// both use it.
		double reach = CasterReach(cfg, cam, _ly, half, sunward, view);
		// Casters beyond the light's depth range are clamped rather than
		// clipped while this stage's state is on.
		GL.Enable(EnableCap.DepthClamp);
		_stageStateOn = true;
		ShadowLevel level = far ? _farLevel : _nearLevel;
		level.Build(_lx, _ly, _lz, cam, half, size, sunward, reach);
		if (cfg.CullToView) {
			SetViewHull(level);
		}
		IRenderAPI rapi = _capi.Render;
		// The matrices are copied into the game's projection and modelview tops, its current
		// shadow projection and any bound mvpMatrix uniform, so engine code drawing in this stage
		// uses the sun level.
		Array.Copy(level.Proj, rapi.PMatrix.Top, 16);
		Array.Copy(level.View, rapi.MvMatrix.Top, 16);
		float[] currentProjection = rapi.CurrentShadowProjectionMatrix;
		Array.Copy(level.Mvp, currentProjection, 16);
		ShaderProgramBase? mvpProgram = ShaderProgramBase.CurrentShaderProgram;
		if (mvpProgram != null && mvpProgram.HasUniform("mvpMatrix")) {
			mvpProgram.UniformMatrix("mvpMatrix", currentProjection);
		}
		DefaultShaderUniforms ss = rapi.ShaderUniforms;
		if (far) {
			if (ss.ToShadowMapSpaceMatrixFar != null) {
				Array.Copy(level.ToShadowSpace, ss.ToShadowMapSpaceMatrixFar, 16);
			}
			ss.ShadowRangeFar = (float)(2 * half);
		}
		else {
			if (ss.ToShadowMapSpaceMatrixNear != null) {
				Array.Copy(level.ToShadowSpace, ss.ToShadowMapSpaceMatrixNear, 16);
			}
			ss.ShadowRangeNear = (float)half;
		}
		FrustumCulling fc = rapi.DefaultFrustumCuller;
		fc.CalcFrustumEquations(g.EntityPlayer.Pos.AsBlockPos, level.ProjCull!, level.ViewAbs!);
		// The culler's range covers the level's half width plus the caster reach toward the sun.
		fc.shadowRangeX = level.HalfSize + reach;
		fc.shadowRangeZ = level.HalfSize + reach;
	}

	/// <summary>
	/// Returns how far toward the light casters are gathered: the ray length from the level's
	/// bottom (cam.Y - half) to the map top, minus half. Example: map 256, cam.Y 110, half 100,
	/// sunY 0.5 gives 246 / 0.5 - 100 = 392, then clamped to sunward..min(view + half,
	/// CasterReach). The 0.05 floor keeps a horizon sun finite.
	/// </summary>
	private double CasterReach(SunShadowsConfig cfg, Vec3d cam, double ly, double half, double sunward, int view) {
		double sunY = Math.Max(ly, 0.05);
		double span = _capi.World.BlockAccessor.MapSizeY - (cam.Y - half);
		return Math.Clamp(span / sunY - half, sunward, Math.Max(sunward, Math.Min(view + half, cfg.CasterReach)));
	}

	/// <summary>
	/// proj[0] and proj[5] are the perspective x and y scales, and atan(1/scale) gives each
	/// half-angle. With no usable camera matrices or inverse, the hull is skipped and culling uses
	/// only the level box.
	/// </summary>
	private void SetViewHull(ShadowLevel level) {
		IRenderAPI rapi = _capi.Render;
		double[]? proj = rapi.PerspectiveProjectionMat;
		double[]? view = rapi.CameraMatrixOrigin;
		if (proj == null || view == null || proj[0] <= 1e-6 || proj[5] <= 1e-6) {
			return;
		}
		// Widen the field of view by a fixed margin.
		double margin = ViewMarginDegrees * (Math.PI / 180);
		double tx = Math.Atan(1.0 / proj[0]) + margin;
		double ty = Math.Atan(1.0 / proj[5]) + margin;
		// The hull's +1.5 * HalfSize reach assumes the frustum is not wider
		// than this; check the widened field, not just the projection.
		if (tx >= 1.4835298641951802 || ty >= 1.4835298641951802) {
			return;
		}
		if (Mat4d.Invert(_invView, view) == null) {
			return;
		}
		level.SetViewHull(_invView, Math.Tan(tx), Math.Tan(ty), ViewReachRadii * level.HalfSize);
	}

	private void DrawTerrain(bool far) {
		if (!_active || (!far && !_nearActive)) {
			return;
		}
		if (_capi.World is not ClientMain g) {
			return;
		}
		ChunkRenderer? cr = TerrainPoolAccess.ChunkRenderer(g);
		ShaderProgram? depth = DepthProgram();
		ShaderProgram? cutout = CutoutProgram();
		if (cr?.poolsByRenderPass == null || cr.textureIds == null || depth == null || cutout == null) {
			return;
		}
		// Only the far pass with a near level active draws in the full mode; the near pass, or far
		// alone, draws depth only.
		bool depthOnly = !far || !_nearActive;
		_caster.Draw(g, cr, far ? _farLevel : _nearLevel, depthOnly, depth, cutout, _getConfig().SunShadows);
		_failures = 0;
	}

	private bool _stageStateOn;
	/// <summary>
	/// Guarded by a flag so that the several EndStage steps, Deactivate and Guarded can all call it
	/// without disabling depth clamp twice.
	/// </summary>
	private void EndStage() {
		if (!_stageStateOn) {
			return;
		}
		GL.Disable(EnableCap.DepthClamp);
		_stageStateOn = false;
	}

	private void DrawGlass() {
		if (!_active || !_glassOn || !_lightValid || _capi.World is not ClientMain g) {
			return;
		}
		ChunkRenderer? cr = TerrainPoolAccess.ChunkRenderer(g);
		ShaderProgram? tint = TintProgram();
		if (cr?.poolsByRenderPass == null || cr.textureIds == null || tint == null) {
			return;
		}
		SunShadowsConfig cfg = _getConfig().SunShadows;
		bool profile = IxviBexSystem.Debug && cfg.DebugColoredGlassProfile;
		// The far map stands alone when no near level is active; otherwise the near level and
		// target are passed too.
		_glass.Render(g, cr, tint, _farLevel, _farTarget.TextureId, !_nearActive, _nearActive ? _nearLevel : null, _nearTarget.TextureId, profile);
		_glassDrawn = true;
		if (profile) {
			_glass.ReportProfile(_capi.Logger);
		}
	}
	private void RunLowQualityNearStage(float dt) {
		if (!_active || !_lowQualityNearStage || _capi.World is not ClientMain g) {
			return;
		}
		// The finally block makes ShadowNearDone, which ends stage state and may draw glass, run
		// even when a ShadowNear step throws.
		Guarded(() => {
			// Low shadow quality has no near pass of its own in the game,
			// so the near shadow stages are triggered here once the far
			// stage is done.
			try {
				g.TriggerRenderStage(EnumRenderStage.ShadowNear, dt);
			}
			finally {
				g.TriggerRenderStage(EnumRenderStage.ShadowNearDone, dt);
			}
		});
	}

	/// <summary>
	/// At shadow quality below 2 the near matrix is not required.
	/// </summary>
	internal bool FactorActive => _active
		&& _capi.Render.ShaderUniforms.ToShadowMapSpaceMatrixFar != null
		&& (ShaderProgramBase.shadowmapQuality < 2 || _capi.Render.ShaderUniforms.ToShadowMapSpaceMatrixNear != null);
	internal bool BeyondActive => _active && _heightfieldActive && _heightfield.Ready && _capi.Render.ShaderUniforms.DropShadowIntensity > MinShadowIntensity;

	// Shadow information beyond the rendered terrain, for the distant
	// receivers' sun occlusion. ss_hfCam carries the camera position
	// wrapped into the heightfield's size.
	private readonly Vec3f _hfCam = new();
	private readonly Vec3f _lightDir = new();
	internal void PushFactorUniforms(ShaderProgramBase s) {
		s.Uniform("ss_beyondFrom", (float)(FarRingFadeStart * FarReceiverRadius()));
		int hs = _heightfield.Size;
		s.BindTexture2D("ss_hf", _heightfield.TextureId);
		s.Uniform("ss_hfSize", hs);
		Vec3d cam = _capi.World.Player.Entity.CameraPos;
		// Floor-based wrapping keeps negative coordinates in [0, hs). Example: hs 1024, X -10
		// gives -10 + 1024 = 1014.
		_hfCam.X = (float)(cam.X - hs * Math.Floor(cam.X / hs));
		_hfCam.Y = (float)cam.Y;
		_hfCam.Z = (float)(cam.Z - hs * Math.Floor(cam.Z / hs));
		s.Uniform("ss_hfCam", _hfCam);
		_lightDir.X = (float)_lx;
		_lightDir.Y = (float)_ly;
		_lightDir.Z = (float)_lz;
		s.Uniform("ss_lightDir", _lightDir);
		s.Uniform("ss_hfMaxH", _heightfield.MaxHeight);
		// The distance reach is 1.5 × view distance, capped at 2048.
		s.Uniform("ss_hfReach", (float)Math.Min(ClientSettings.ViewDistance * 1.5, 2048));
	}

	// Relighting uniforms: shadow-space matrices, texel sizes, plane scales
	// and the per-level comparison bias for both targets.
	private readonly Vec2f _texelFar = new();
	private readonly Vec2f _texelNear = new();
	private readonly Vec2f _planeFar = new();
	private readonly Vec2f _planeNear = new();
	internal void PushRelightUniforms(ShaderProgramBase s) {
		DefaultShaderUniforms ss = _capi.Render.ShaderUniforms;
		s.UniformMatrix("ss_toShadowFar", ss.ToShadowMapSpaceMatrixFar);
		float texelFar = 1f / Math.Max(1, _farTarget.Size);
		_texelFar.X = texelFar;
		_texelFar.Y = texelFar;
		s.Uniform("ss_texelFar", _texelFar);
		double rFar = FarReceiverRadius();
		s.Uniform("ss_radiusFar", (float)rFar);
		s.Uniform("ss_planeFar", PlaneScale(_planeFar, 1f, texelFar, rFar, _farLevel));
		s.Uniform("ss_biasFar", _biasFar);
		s.Uniform("ss_biasNear", _biasNear);
		// Without a near level, the near matrix falls back to the far matrix and the range to the
		// same tiny value Setup writes, so the uniforms stay defined.
		float[]? nearMatrix = ss.ToShadowMapSpaceMatrixNear;
		bool nearAvailable = nearMatrix != null
			&& (ShaderProgramBase.shadowmapQuality > 1 || _nearActive);
		s.UniformMatrix("ss_toShadowNear", nearAvailable ? nearMatrix : ss.ToShadowMapSpaceMatrixFar);
		float nearRange = nearAvailable ? ss.ShadowRangeNear : NoNearRange;
		s.Uniform("ss_rangeNear", nearRange);
		float texelNear = 1f / Math.Max(1, _nearTarget.Size);
		_texelNear.X = texelNear;
		_texelNear.Y = texelNear;
		s.Uniform("ss_texelNear", _texelNear);
		float pcfSpread = PcfSpread;
		s.Uniform("ss_pcfSpread", pcfSpread);
		s.Uniform("ss_planeNear", PlaneScale(_planeNear, pcfSpread, texelNear, nearRange, _nearLevel));
		SunShadowsConfig cfg = _getConfig().SunShadows;
		_glass.PushRelightUniforms(s, _glassOn && _glassDrawn, IxviBexSystem.Debug && cfg.DebugColoredGlass, cfg);
	}
	internal bool PushFogUniforms(IShaderProgram s, int unit, bool standard, bool room, float saturation)
		=> _glass.PushFogUniforms(s, unit, _active && _glassOn && _glassDrawn, standard, room, saturation);

	// X: the filter spacing in texels over the level's squared extent;
	// Y: the level's depth span, at least 1.
	private static Vec2f PlaneScale(Vec2f v, float spacing, float texel, double halfSize, ShadowLevel level) {
		// Example: spacing 1, texel 1/4096, halfSize 100 gives X = 2 × 40000 / 4096 ≈ 19.5.
		double extent = 2 * halfSize;
		v.X = (float)((spacing + 1) * texel * extent * extent);
		v.Y = (float)Math.Max(1, level.DepthSpan);
		return v;
	}

	// The renderer's far edge: the view distance when the heightfield
	// carries the shadow beyond, otherwise where the far ring fades.
	internal float ShadowReach(bool beyond) => beyond ? ClientSettings.ViewDistance : (float)(FarRingFadeStart * FarReceiverRadius());

	/// <summary>
	/// Softness is clamped to 0..3.5, giving a spread of 1 to 2.75.
	/// </summary>
	private float PcfSpread => 1f + 0.5f * Math.Clamp(_getConfig().SunShadows.Softness, 0f, 3.5f);

	/// <summary>
	/// Falls back to the computed radius while the far level's HalfSize is not positive.
	/// </summary>
	private double FarReceiverRadius() => _farLevel.HalfSize > 0 ? _farLevel.HalfSize : _farRadius;

	internal static bool LightDirection(ClientMain game, out double x, out double y, out double z) {
		IClientGameCalendar calendar = game.Calendar;
		// The moon is used when it is brighter than the sun; the vector is normalized to unit
		// length.
		Vec3f body = calendar.MoonLightStrength > calendar.SunLightStrength
			? calendar.MoonPosition
			: calendar.SunPosition;
		double len = Math.Sqrt((double)body.X * body.X + (double)body.Y * body.Y + (double)body.Z * body.Z);
		if (len < 1e-9) {
			x = y = z = 0;
			return false;
		}
		x = body.X / len;
		y = body.Y / len;
		z = body.Z / len;
		return true;
	}

	private static int _maxTextureSize;
	/// <summary>
	/// Clamped between IdleNearSize and the GPU limit, then rounded down to even; for example 4801
	/// becomes 4800.
	/// </summary>
	private static int Resolution(int size) => Math.Clamp(size, IdleNearSize, MaxTextureSize()) & ~1;
	private static int MaxTextureSize() {
		if (_maxTextureSize <= 0) {
			// Read once and cached, with a floor of 1024; this needs a current GL context.
			_maxTextureSize = Math.Max(1024, GL.GetInteger(GetPName.MaxTextureSize));
		}
		return _maxTextureSize;
	}
	private ShaderProgram? DepthProgram() => _ctx?.Shaders.Get("chunksunshadowdepth") as ShaderProgram;
	private ShaderProgram? CutoutProgram() => _ctx?.Shaders.Get("chunksunshadow") as ShaderProgram;
	private ShaderProgram? TintProgram() => _ctx?.Shaders.Get("chunksunshadowtint") as ShaderProgram;

	/// <summary>
	/// EndStage runs first so depth clamp is not left on after a mid-stage exception. The latch
	/// logs once; the feature actually turns off at the next WhyOff.
	/// </summary>
	private void Guarded(Action step) {
		try {
			step();
		}
		catch (Exception ex) {
			EndStage();
			_capi.Logger.Warning("[IxviBex] Sun shadows failed: " + ex.Message);
			if (++_failures >= MaxConsecutiveFailures && !_latchedOff) {
				_latchedOff = true;
				_capi.Logger.Error("[IxviBex] Sun shadows disabled after repeated failures; the engine's shadows are back.");
			}
		}
	}

	private int _failures;
	private bool _latchedOff;
	private ValueTuple<int, int, int, bool> _onReported;
	private const double LowQualityNearStageOrder = 10;
	/// <summary>
	/// Resetting _onReported makes the next ReportOn log again after any other status; identical
	/// statuses are logged only once.
	/// </summary>
	private void Report(string status) {
		_onReported = default;
		if (status == _status) {
			return;
		}
		_status = status;
		if (IxviBexSystem.Debug) {
			_capi.Logger.Notification("[IxviBex] Sun shadows: " + status);
		}
	}
	private void ReportOn(int near, int far, int distant, bool glass) {
		if (_onReported == (near, far, distant, glass)) {
			return;
		}
		Report((near > 0 ? $"on (near {near}, far {far}" : $"on (far {far}")
			+ (distant > 0 ? $", distant {distant}" : "")
			+ (glass ? ", colored glass)" : ")"));
		_onReported = (near, far, distant, glass);
	}

	/// <summary>
	/// Events are unhooked before restoring; restore errors are logged, not thrown out of Dispose.
	/// </summary>
	public void Dispose() {
		if (_eventManager != null) {
			_eventManager.OnChunkLoaded -= OnChunkLoaded;
		}
		_capi.Event.BlockChanged -= OnBlockChanged;
		try {
			Deactivate();
			_glass.Dispose();
			_farTarget.FlushDeletes();
			_nearTarget.FlushDeletes();
		}
		catch (Exception ex) {
			_capi.Logger.Error("[IxviBex] Sun shadows: restoring the engine's targets failed: " + ex.Message);
		}
	}

	private string _status = "";
	/// <summary>
	/// Indexed by quality - 1, these are the level 0 sizes before LevelSize scaling.
	/// </summary>
	private static readonly int[] NearSizes = [1024, 2048, 3072, 4096];
	private static readonly int[] FarSizes = [2048, 3072, 4096, 5120];
	/// <summary>
	/// Baseline biases, which LevelBias scales per level.
	/// </summary>
	private const float NearBias = 0.0005f;
	private const float FarBias = 0.0009f;
	private const double ViewMarginDegrees = 10;
	private const double ViewReachRadii = 1.5;   // hull reach around the camera, in half-widths
	private const double GlassOrder = 0.99;
	private const float MinShadowIntensity = 0.01f;
	// Fraction of the far receiver radius where the far ring fades out.
	private const double FarRingFadeStart = 0.85;
	/// <summary>
	/// Also the lower bound of Resolution.
	/// </summary>
	private const int IdleNearSize = 256; // size of the unused near target
	private const float NoNearRange = 0.001f;
	private readonly ShadowTarget _farTarget = new(EnumFrameBuffer.ShadowmapFar);
	private readonly ShadowTarget _nearTarget = new(EnumFrameBuffer.ShadowmapNear);
	private readonly EngineTerrainShadowPass _engineTerrain = new();
	private bool _active, _nearActive, _lowQualityNearStage, _heightfieldActive;
	private double _farRadius, _nearRadius;
	private int _nearSize, _farSize;
	private float _biasNear = NearBias, _biasFar = FarBias; // per-level comparison bias
	private double _lx, _ly, _lz;
	private bool _lightValid;
	/// <summary>
	/// Reused by SetViewHull each frame so no new matrix is allocated.
	/// </summary>
	private readonly double[] _invView = Mat4d.Create();
	private readonly ShadowLevel _farLevel = new();
	private readonly ShadowLevel _nearLevel = new();
}
