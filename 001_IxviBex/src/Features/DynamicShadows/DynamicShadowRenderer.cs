/*
 * Runs the shadow pipeline in two render stages: the Before stage snapshots the model-view matrix
 * and the viewer's position, and the Opaque stage checks the settings and engine state, then runs
 * one full frame. A frame processes recorded geometry changes, collects lights, assigns tiers and
 * slots, picks which cubes to refresh, redraws them, draws entity casters, and packs and uploads
 * the light table and clusters. Block, chunk-dirty and pool-edit events only record changes
 * between frames; they are consumed at the start of the next rendered frame. Shaders pull this
 * frame's values through the Push methods. After five consecutive frames that throw, the pipeline
 * stays off until the feature is switched off and on again.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Features.DynamicShadows.Lights;
using IxviBex.Gui;
using IxviBex.Features.DynamicShadows.Casting;
using IxviBex.Features.DynamicShadows.Diagnostics;
using IxviBex.Features.DynamicShadows.Engine;
using IxviBex.Features.DynamicShadows.Scheduling;
using IxviBex.Features.DynamicShadows.Shading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows;

/// <summary>
/// Renders the shadow cubes every frame, in preparation for the solid opaque pass.
///
/// Because projection happens in the shaders, a block that casts no shadow does not appear here at
/// all. The shaders want occluders, so the chunks that *do* occlude are drawn from each light's own
/// viewpoint into a cube map, and later shaded at full resolution.
///
/// Only the cubes chosen for a refresh are redrawn in a frame; the rest keep their last content.
/// Terrain beyond the shadow range never reaches the cubes.
/// </summary>
public sealed class DynamicShadowRenderer : IModFeature, IDisposable, IRenderPass
{
    #region Constants

    /// Where the package's textures live in the asset tree. Shared with the module system, whose
    /// textures act borrows theirs from here.
    internal const string AssetDomain = "ixvibex";

    /// Texture units 0-3 carry our own bindings (index, table, clusters, projection masks).
    /// Everything transparent must start above them.
    private const int TransparentFirstFreeUnit = 4;

    #endregion

    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// Read anew on every call, so setting changes take effect on the next frame without rebuilding
    /// the renderer.
    /// </summary>
    private readonly Func<ConfigLoader> _getConfig;
    private readonly RenderStep[] _steps;
    private readonly LightCollector _collector = new();

    /// <summary>How long the previous frame took, smoothed. Converts configured refresh rates into
    /// frame counts.</summary>
    private double _frameSeconds = 1.0 / 60.0;
    private readonly LightVisibility _visibility = new();
    private readonly ShadowSlots _slots = new();
    private readonly TierPlanner _tiers = new();
    private readonly GeometryChangeTracker _geometry = new();
    private readonly ChangePairing _pairing = new();

    /// <summary>Per-frame memo of which cube faces can be touched: the two view transforms never
    /// change mid-frame, so neither does any answer. Lives here so its buffers do too.</summary>
    private readonly ProjectionMask _faceMask = new();

    private readonly LightTable _table = new();

    private readonly LightClusters _clusters = new();

    private readonly ShadowStrength _strength = new();

    /// <summary>Lights in view that get no shadow cube.</summary>
    private readonly UnshadowedLightVolume _unshadowed = new();
    /// <summary>
    /// Sized at the same 384 as DynamicShadowsConfig.MaxLightsCeiling, which is the upper bound of
    /// the collect count; only the first count entries returned by the collector are meaningful in
    /// a frame.
    /// </summary>
    private readonly ShadowLight[] _lights = new ShadowLight[DynamicShadowsConfig.MaxLightsCeiling];

    private readonly CubeTextures _targets;
    private readonly TerrainCaster _terrain;
    private readonly EntityCaster _entities;
    private readonly EntityPass _entityPass;
    /// <summary>
    /// Stays null until Register runs, which is why OnOpaque reads it with a null check.
    /// </summary>
    private Provider _frame;
    private readonly double[] _mvAtLightFill = Mat4d.Create();
    /// <summary>
    /// Set by the first Before-stage snapshot and never cleared, so OnOpaque does nothing until one
    /// snapshot has happened.
    /// </summary>
    private bool _mvAtLightFillValid;
    /// <summary>
    /// Near-source boost from ComputeNearSourceBoost, updated only at the end of a frame that
    /// completes; frames that bail out keep pushing the last value.
    /// </summary>
    private float _extra;
    private readonly Vec3f _windRef = new();

    /// Which program the entity-id uniform was last pushed into, and the id pushed. A different
    /// program or a different player pushes it again.
    private ShaderProgram _selfIdProgram;
    private int _selfIdValue;
    /// <summary>
    /// Latched after five consecutive failures; only the disabled branch of OnOpaque clears it, so
    /// re-enabling the feature retries.
    /// </summary>
    private bool _failedPermanently;
    /// <summary>
    /// Reset only when RenderFrame reaches its end; early returns inside it, such as idle or no
    /// framebuffer, leave the count unchanged.
    /// </summary>
    private int _consecutiveFailures;

    /// <summary>
    /// Last state passed to Report, used to suppress repeats.
    /// </summary>
    private string _reported = "";

    // Named handlers with a matching unsubscribe, so a restart does not stack another handler.
    private readonly PoolEditPatch.Handler _onPoolEdit;
    /// <summary>
    /// Kept as one delegate instance so Dispose can check by reference whether the patch still
    /// points at this renderer.
    /// </summary>
    private readonly Action<ShaderProgram> _feedTransparent;

    // Profiling: a hitch shows up as one number too many - is it block shapes (terrain cast), block
    // entities (per-block tessellation), or too many lights (table tier)?
    private readonly ShadowProfile _prof = new();

    /// <summary>Reused position for describing blocks in the profile log.</summary>
    private readonly BlockPos _describePos = new(0);
    private readonly SlotSanityCheck _sanity = new();

    /// <summary>
    /// Subscribes to engine events and installs the patch hooks; Dispose must run to undo them.
    /// </summary>
    internal DynamicShadowRenderer(ICoreClientAPI capi, Func<ConfigLoader> getConfig)
    {
        _capi = capi;
        _getConfig = getConfig;
        _targets = new CubeTextures(capi.Logger);
        _terrain = new TerrainCaster(capi);
        _entities = new EntityCaster(capi);
        _entityPass = new EntityPass(_entities);
        // Gives the profiler block names without it touching the client API itself.
        _prof.DescribeBlock = DescribeBlock;

        capi.Event.ReloadShader += ReloadShaders;
        capi.Event.ChunkDirty += OnChunkDirty;
        capi.Event.BlockChanged += OnBlockChanged;
        _onPoolEdit = OnPoolEdit;
        PoolEditPatch.OnEdit += _onPoolEdit;
        _feedTransparent = PushTransparentUniforms;
        // Transparent geometry gets its uniforms through this hook, with samplers starting at
        // TransparentFirstFreeUnit.
        TransparentReceiverPatch.Feed = _feedTransparent;

        _steps =
        [
            // Once, before any pass: snapshot the light-fill matrix so the relighting frame builds
            // its canvas box with the same shape the engine used.
            new RenderStep(EnumRenderStage.Before, 0.05, (_, _) => OnBefore()),

            // The whole job between two passes: fresh cubes out.
            new RenderStep(EnumRenderStage.Opaque, 0.05, (dt, _) => OnOpaque(dt))
        ];
    }

    public string Id => "dynamicshadows";
    /// <summary>
    /// Always true: the on/off switch is checked inside the stages, so switching off can release
    /// the GPU targets instead of just stopping the calls.
    /// </summary>
    public bool IsEnabled(ConfigLoader c) => true;
    public GuiInterface Page => null;
    /// <summary>
    /// Keeps the frame provider that later supplies the underground flag for the strength fade.
    /// </summary>
    public void Register(ModContext ctx) => _frame = ctx.Frame;
    public IReadOnlyList<RenderStep> Steps => _steps;

    private void OnBefore()
    {
        // Nothing to snapshot while the feature is off.
        if (!_getConfig().DynamicShadows.Enabled) return;
        SnapshotLightFillMatrix();
    }

    private void OnOpaque(float deltaTime)
    {
        var cfg = _getConfig().DynamicShadows;
        ShadowProfile.LogEnabled = IxviBexSystem.Debug && cfg.DebugProfileLog;
        // Exponential smoothing with a 5% weight, with each sample capped at 0.1 s. Example: from
        // 1/60 ≈ 0.0167, a 0.5 s hitch counts as 0.1 and gives 0.0167 + (0.1 − 0.0167) × 0.05 ≈
        // 0.0208.
        if (deltaTime > 0) _frameSeconds += (Math.Min(deltaTime, 0.1) - _frameSeconds) * 0.05;
        // Runs before any early return, so the cave fade keeps moving even on frames that draw
        // nothing.
        _strength.Update(cfg, _frame?.PlayerUnderground ?? false, deltaTime);
        // Cleared every frame, so any return below leaves shaders with an empty table rather than
        // stale lights.
        _table.Clear();
        _clusters.Clear();
        if (!cfg.Enabled)
        {
            // Switching off resets the failure latch, so turning it back on gives the pipeline a
            // fresh chance.
            _failedPermanently = false;
            _consecutiveFailures = 0;
            if (_targets.Allocated) ReleaseTargets();
            _unshadowed.Release();   // Freed too: it belongs to the feature.
            Report("off");
            return;
        }

        // Gives up for good after repeated failures: an exception inside the pipeline would
        // otherwise come back every frame.
        if (_failedPermanently)
        {
            Report("off (disabled after repeated failures)");
            return;
        }

        // The engine's SSAO is a chain of its own framebuffers; with SSAO off there are none to
        // hook, so the pipeline does nothing and says so.
        if (!_getConfig().Deferred.Usable || ClientSettings.SSAOQuality <= 0)
        {
            if (_targets.Allocated) ReleaseTargets();
            _unshadowed.Release();
            Report("off (needs Deferred Lighting with engine SSAO on)");
            return;
        }

        if (!_terrain.Ready)
        {
            Report("off (caster unavailable)");
            return;
        }

        var game = _capi.World as ClientMain;
        if (game == null) { Report("waiting for the world"); return; }

        var chunks = EngineAccess.ChunkRenderer(game);
        if (chunks?.poolsByRenderPass == null || chunks.textureIds == null) { Report("off (terrain pools unavailable)"); return; }

        // The light-fill matrix may not have been captured yet in the very first frames.

        if (!_mvAtLightFillValid) { Report("waiting for the first frame"); return; }

        var camPos = game.EntityPlayer?.CameraPos;
        if (camPos == null || game.EntityPlayer?.Pos == null) { Report("waiting for the player"); return; }

        // Runs every frame but only touches GL when the program or the player's id changed.
        PushSelfEntityId(game.EntityPlayer);

        try
        {
            RenderFrame(game, chunks, camPos, cfg, deltaTime);
        }
        catch (Exception ex)
        {
            // One bad frame must not kill the renderer: the table is dropped for this frame and
            // the engine pipeline is untouched.
            _table.Clear();
            _capi.Logger.Warning("[IxviBex] Dynamic shadows failed: " + ex.Message);
            // The fifth throw in a row without a completed frame in between releases the targets
            // and latches the pipeline off.
            if (++_consecutiveFailures >= 5)
            {
                _capi.Logger.Error("[IxviBex] Dynamic shadows disabled after repeated failures.");
                _failedPermanently = true;
                ReleaseTargets();
            }
        }
    }

    private void RenderFrame(ClientMain game, ChunkRenderer chunks, Vec3d camPos, DynamicShadowsConfig cfg, float deltaTime)
    {
        // A disabled kind contributes 0. Example: placed on with 192 and handheld on with 2 gives
        // collect = 194; with both off, collect is still clamped up to 1.
        int maxPlaced = cfg.PlacedLightShadows ? Math.Clamp(cfg.MaxPlacedLights, 1, DynamicShadowsConfig.MaxLightsCeiling) : 0;
        int maxHandheld = cfg.HandheldLightShadows ? Math.Clamp(cfg.HandheldLightCount, 1, DynamicShadowsConfig.MaxHandheldLights) : 0;
        int collect = Math.Clamp(maxPlaced + maxHandheld, 1, DynamicShadowsConfig.MaxLightsCeiling);

        bool profiling = ShadowProfile.LogEnabled;
        // Profile counters are reset at the start of every frame, whether or not the log is on.
        _prof.BeginFrame(profiling);
        _terrain.ClearProfile();
        _entities.ClearProfile();
        // Key names cost more than the visit they replace - only gather them for the log.
        _geometry.TrackSources = profiling;
        // The pairing is cleared once per rendered frame; the block-edit and chunk-dirty handlers
        // fill it between frames.
        _pairing.Clear();

        // Runs before collection: carried slots keep their position from last frame, and that is
        // what the collector's closeness sort reads.
        _geometry.Process(chunks, _slots, _terrain);

        _prof.Mark(ShadowProfile.Phase.Geometry);
        // The player's body position, not the camera; tiers, clusters and the unshadowed volume
        // measure distance from it.
        var playerPos = game.EntityPlayer.Pos;

        // Before the collection below: the collector reads this same volume.
        _unshadowed.Update(game, playerPos.X, playerPos.Y, playerPos.Z, camPos, allPlacedUnshadowed: !cfg.PlacedLightShadows, logger: _capi.Logger);

        // Fills _lights from index 0 and returns how many it wrote; the sideways hand offset is
        // held to 0..0.2, the same as MaxHandSideOffset.
        int count = _collector.Collect(_capi, game, _mvAtLightFill, cfg.HeightOffset, Math.Clamp(cfg.HandSideOffset, 0f, DynamicShadowsConfig.MaxHandSideOffset), maxPlaced, maxHandheld, cfg.RadiusBlocks, _lights);

        _prof.Mark(ShadowProfile.Phase.Collect);
        // No lights means no tier, slot or draw work this frame; the table stays empty from the
        // clear above.
        if (count <= 0)
        {
            Report("idle (no dynamic light in view)");
            return;
        }
        // Items count only when the caster reports item support, and every kind needs the entity
        // caster to be ready.
        bool drawEntities = (cfg.EntityShadows || cfg.PlayerShadows || (cfg.ItemShadows && EntityCaster.ItemsAvailable)) && _entities.Ready;
        // Sizes the cube targets and slots for this frame's settings; allocated reports a fresh
        // allocation for the log.
        if (!_tiers.Apply(cfg, collect, drawEntities, _targets, _slots, out bool allocated)) { Report("off (shadow framebuffer unavailable)"); return; }
        if (allocated) ReportAllocation();
        if (count > _slots.Capacity) count = _slots.Capacity;     // Hard guard: a slot index must never point past the array.
        _visibility.MarkOnScreen(game, _lights, count, _slots);

        // Order matters: advance the slot ages, open the assignment, pick tiers by distance, then
        // bind lights to slots.
        _slots.Advance();
        _slots.BeginAssign(count);
        _tiers.AssignTiers(_lights, count, playerPos.X, playerPos.Y, playerPos.Z, cfg.NearTierDistance, cfg.MidTierDistance, _targets, _slots);

        // Per-frame fade step. Example: dt 0.016 s with TierFadeSeconds 0.2 gives 0.08, so a fade
        // takes about 12.5 frames; a setting of 0 gives 1, an instant switch.
        _slots.Assign(_lights, count, cfg.TierFadeSeconds > 0f ? Math.Max(0f, deltaTime) / cfg.TierFadeSeconds : 1f);

        // Before the picks below, which read the new fluid state.
        _visibility.MarkFluid(game, _lights, count, camPos, cfg, _slots, _targets);

        // Runs before the refresh choice and the draws, which read each slot's wind state through
        // WindNone.
        ResolveWindQueries();

        // Returns how many entries of RenderList to draw this frame. Example: a 1 s distant-change
        // interval at a smoothed 60 fps gives FramesFor = 60.
        int redraws = _slots.ChooseRefreshes(_lights, count, Math.Clamp(cfg.RefreshBudget, 1, DynamicShadowsConfig.MaxLightsCeiling), cfg.AnimatedShadowInterval, cfg.WorldChangeRedrawsPerFrame, FramesFor(cfg.DistantWorldChangeInterval), cfg.FarFreshCubesPerFrame);

        _prof.Mark(ShadowProfile.Phase.Assign);
        // Set once per frame from the camera matrices; both the cube redraws and the entity pass
        // query it.
        _faceMask.BeginFrame(game.PerspectiveProjectionMat, game.PerspectiveViewMat);

        if (redraws > 0) RedrawCubes(game, chunks, camPos, redraws);

        _prof.Mark(ShadowProfile.Phase.Redraw);
        // Runs every frame, even when no cube was redrawn. Example: a 60 Hz entity rate at 60 fps
        // gives a refresh every frame.
        _entityPass.Render(game, camPos, _lights, count, cfg, drawEntities, FramesPerRefresh(cfg.EntityShadowRate), _slots, _targets, _faceMask);

        _prof.Mark(ShadowProfile.Phase.Entities);
        // Packed last: every step above that reads the table reads it before Pack overwrites it.
        _table.Pack(_slots, _lights, count, camPos, _targets);
        // Sends the packed table to the GPU; the clusters below are built from the same packed
        // copy.
        _table.Upload();

        _clusters.Build(_table.Table, _table.Count, playerPos.X, playerPos.Y, playerPos.Z, camPos);
        _prof.Mark(ShadowProfile.Phase.Pack);

        _prof.EndFrame(_terrain, _entities, _slots, _geometry, redraws, count, _table.Count, _capi.Logger);

        // Debug only: checks the end of the tiering/occlusion/transform chain, where a
        // half-connected light shows up first.
        if (IxviBexSystem.Debug) _sanity.Run(_lights, count, _slots, _targets, _table, camPos, _capi.Logger, profiling);

        // Computed only after a completed frame, so shaders see a boost that matches this frame's
        // lights.
        _extra = ComputeNearSourceBoost();
        // A completed frame clears the failure streak.
        _consecutiveFailures = 0;
        Report("rendering");
    }

    #region Offscreen draws

    /// <summary>
    /// Draws the refresh-queued cubes; the rest keep last frame's content.
    /// </summary>
    private void RedrawCubes(ClientMain game, ChunkRenderer chunks, Vec3d camPos, int redraws)
    {
        // The finally block ends the terrain caster's state even when a draw throws; the exception
        // still reaches the catch in OnOpaque.
        try
        {
            _terrain.Begin(game, chunks, camPos);

            // This frame's draws, in the order the chooser put them.
            var list = _slots.RenderList;
            for (int k = 0; k < redraws; k++)
            {
                // Entries are light indices; RenderSlot maps each one to its cube slot, and a
                // negative result means the light has none this frame.
                var j = list[k];
                int slot = _slots.RenderSlot(j);
                if (slot < 0) continue;

                ref var L = ref _lights[j];
                bool fluid = _slots.IsFluid(j);
                bool reuse = _slots.GeometryUnchanged(slot, in L);
                // 63 sets all six face bits. A reused geometry pass draws every face; otherwise
                // the slot reports which solid faces need drawing.
                int facesToDraw = reuse ? 63 : _slots.SolidFacesToDraw(slot, in L);

                // Reuse draws the faces this light can reach (all of them when none can be
                // reached); a fluid light adds those faces to its solid ones.
                int faceMask = 63;
                // If all faces are drawn and the geometry changed, the mask stays at 63 without a
                // visibility query. Example: facesToDraw 5 for a non-fluid light gives faceMask 5.
                // For a fluid light whose needed faces are 12, it gives 13.
                if (reuse || facesToDraw != 63)
                {
                    int needed = reuse || fluid ? _faceMask.NeededFaces(L.WorldX, L.WorldY, L.WorldZ, L.Range) : 0;
                    // No visible face would leave a reused cube undrawn, so it falls back to all
                    // six.
                    if (reuse && needed == 0) needed = 63;
                    faceMask = reuse ? needed : facesToDraw | needed;
                }

                // This frame's record, before the draw reads the previous one; the change state
                // captured there is moved to the cube by EndDraw below.
                bool noWind = _slots.WindNone(slot);
                _slots.BeginDraw(slot, in L);
                bool drawn = _terrain.DrawCube(_targets, _slots.TierOf(slot), _slots.LocalLayer(slot), reuse, L.WorldX, L.WorldY, L.WorldZ, L.Range, L.Placed, fluid, facesToDraw, faceMask, slot, noWind, ref _slots[slot].FoliageStoreClear, out bool queriedWind);
                _slots.EndDraw(slot, drawn);
                // Records that the draw started a wind query; ResolveWindQueries reads it back on
                // a later frame.
                if (queriedWind) _slots.WindQueryIssued(slot);
            }
        }
        finally
        {
            _terrain.End();
        }
    }

    #endregion

    #region Time budget

    /// <summary>A refresh every <paramref name="rateHz"/> would be every N frames.</summary>
    private int FramesPerRefresh(float rateHz)
    {
        // Zero or negative means every frame. Example: at 60 fps and 20 Hz, 60 / 20 = 3 frames. At
        // 60 fps and 120 Hz, Math.Round(0.5) is 0, which is raised to 1.
        if (rateHz <= 0f) return 1;
        double fps = 1.0 / Math.Max(_frameSeconds, 1e-4);
        return Math.Max(1, (int)Math.Round(fps / rateHz));
    }

    /// <summary>Frame count for a duration at the measured frame rate, never below 1.</summary>
    private int FramesFor(float seconds) => seconds > 0f ? Math.Max(1, (int)Math.Round(seconds / Math.Max(_frameSeconds, 1e-4))) : 1;

    /// <summary>Reads back the wind queries that are due; one that cannot be read is abandoned.</summary>
    private void ResolveWindQueries()
    {
        // Scans every slot, not only this frame's lights, so queries from slots that lost their
        // light still get resolved or dropped.
        for (int s = 0; s < _slots.Capacity; s++)
        {
            if (!_slots.WindQueryDue(s)) continue;
            if (_terrain.TryReadWindQuery(s, out bool windy)) _slots.SetWind(s, windy);
            else _slots.AbandonStaleWindQuery(s);
        }
    }
    #endregion

    #region State capture

    /// <summary>
    /// Snapshots the light-fill matrix while the projection is traditional.
    /// Writing into a cached buffer: no per-frame array allocation.
    /// </summary>
    private void SnapshotLightFillMatrix()
    {
        var game = _capi.World as ClientMain;
        if (game == null) return;
        // Copies 16 doubles into the buffer kept since construction, rather than keeping a
        // reference to the engine's array.
        Array.Copy(game.CurrentModelViewMatrixd, _mvAtLightFill, 16);
        _mvAtLightFillValid = true;

        // The viewer's position, while the projection in force is still the player's.
        _collector.SnapshotPlayer(game);
    }

    #endregion
    #region Target management

    /// <summary>
    /// Records which entity the forward pass is drawing, through the one uniform every
    /// entity-animated program shares. Pushed only when the program or the id changed.
    /// </summary>
    private void PushSelfEntityId(EntityPlayer player)
    {
        var prog = ShaderPrograms.Entityanimated;
        // The uniform cannot be set until the engine has built this program.
        if (prog == null || prog.ProgramId == 0) return;
        // The engine's id is narrowed to int to match the int uniform.
        int id = (int)player.EntityId;
        if (prog == _selfIdProgram && id == _selfIdValue) return;

        int loc = GL.GetUniformLocation(prog.ProgramId, "dl_selfEntityId");
        if (loc >= 0)
        {
            // Saves the bound program and restores it afterwards, so the engine's GL state is
            // unchanged by the push.
            int prev = GL.GetInteger(GetPName.CurrentProgram);
            GL.UseProgram(prog.ProgramId);
            GL.Uniform1(loc, id);
            GL.UseProgram(prev);
        }
        // The cache is updated even when the uniform is missing, so a program without it is not
        // queried again every frame.
        _selfIdProgram = prog;
        _selfIdValue = id;
    }

    /// <summary>
    /// How much to boost light near its source this frame: strong only when ambient light and
    /// daylight are low, clamped to 0..1.
    /// </summary>
    private float ComputeNearSourceBoost()
    {
        float light = 1f;
        var ambient = _capi.Ambient?.BlendedAmbientColor;
        // Mean of the three ambient channels; without an ambient color the scene counts as fully
        // lit.
        if (ambient != null) light = (ambient.X + ambient.Y + ambient.Z) / 3f;

        float dayLight = _capi.World?.Calendar?.DayLightStrength ?? 1f;
        // Example: ambient (0.5, 0.5, 0.5) with daylight 0.4 gives 1 − 0.5 × 0.4 = 0.8; full light
        // and full daylight give 0.
        return Math.Clamp(1f - light * dayLight, 0f, 1f);
    }

    private void OnBlockChanged(BlockPos pos, Block oldBlock)
    {
        var cfg = _getConfig().DynamicShadows;
        if (!cfg.Enabled) return;
        if (pos.dimension != 0) return;     // The shadow world is the overworld; other dimensions do not reach it.

        // Records this edit so the chunk-dirty event that follows it can be paired with it.
        _pairing.BlockChanged(pos.X >> 5, pos.Y >> 5, pos.Z >> 5);
        _geometry.RecordBlock(pos.X, pos.Y, pos.Z);
        _unshadowed.RecordBlock(pos.X, pos.Y, pos.Z);
        // With placed shadows off, the collector learns about changes only through the chunk
        // invalidation in OnChunkDirty.
        if (cfg.PlacedLightShadows) _collector.RecordBlockChange(pos.X, pos.Y, pos.Z);
    }

    /// <summary>
    /// Marks which chunks actually changed. A chunk marked dirty by a block edit already recorded
    /// in <see cref="OnBlockChanged"/> is taken from the pairing; any other dirty chunk
    /// invalidates the loaded-chunk source index and is recorded as changed geometry.
    /// </summary>
    private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
    {
        var cfg = _getConfig().DynamicShadows;
        if (!cfg.Enabled) return;

        // Only MarkedDirty can pair, and TakeChunk consumes the match, so a second dirty event for
        // the same chunk counts as an unexplained change.
        bool explicitEdit = reason == EnumChunkDirtyReason.MarkedDirty && _pairing.TakeChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z);
        // Placed shadows off means OnBlockChanged never told the collector, so even a paired edit
        // invalidates the chunk.
        if (!explicitEdit || !cfg.PlacedLightShadows) _collector.InvalidateChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z);
        if (!explicitEdit)
        {
            _geometry.RecordChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z);
            _unshadowed.RecordChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z);
        }
    }

    /// <summary>Which pool storage actually gained or lost geometry.</summary>
    private void OnPoolEdit(MeshDataPool pool, ModelDataPoolLocation location, MeshData mesh, bool added, int chunkX, int chunkY, int chunkZ)
    {
        // Edits made while the feature is off are not recorded; ReleaseTargets has already cleared
        // the tracker.
        if (!_getConfig().DynamicShadows.Enabled) return;
        _geometry.RecordEdit(pool, location, added, chunkX, chunkY, chunkZ);
    }

    /// <summary>
    /// How many lights the table holds this frame.
    /// </summary>
    internal int ActiveLightCount => _table.Count;

    /// <summary>
    /// Hands this frame's factors to a shader, from the stage's own sampler base - 0 for the
    /// forward pass, 4 for everything transparent (see TransparentFirstFreeUnit).
    /// </summary>
    internal void PushFactorUniforms(ShaderProgram s) => PushFactorUniforms(s, 0);

    private void PushTransparentUniforms(ShaderProgram s) => PushFactorUniforms(s, TransparentFirstFreeUnit);

    private void PushFactorUniforms(ShaderProgram s, int minUnit)
    {
        var cfg = _getConfig().DynamicShadows;
        // Push returns the next free texture unit after the table's bindings, and the clusters
        // bind from there.
        int unit = _table.Push(s, _targets, cfg, _strength, _extra, minUnit);
        _clusters.Push(s, unit);

        // Grass shadows ride the engine's wind waving; with animated shadows off they stay still.
        if (cfg.GrassShadows)
        {
            var su = _capi.Render.ShaderUniforms;
            bool animated = cfg.AnimatedShadows;
            // Zero counters freeze the wave phase; speed and intensity are still sent.
            s.Uniform("dl_windWaveCounter", animated ? su.WindWaveCounter : 0f);
            s.Uniform("dl_windWaveCounterHF", animated ? su.WindWaveCounterHighFreq : 0f);
            s.Uniform("dl_windSpeed", su.WindSpeed);
            s.Uniform("dl_windIntensity", su.WindWaveIntensity);
            var pr = su.playerReferencePos;
            // Narrowed to float into the reused vector, so no allocation happens per push.
            _windRef.Set((float)pr.X, (float)pr.Y, (float)pr.Z);
            s.Uniform("dl_windRef", _windRef);
        }
    }

    /// <summary>
    /// Uploads the values the relight pass uses: the light count, the near-source boost, the
    /// debug switch and the unshadowed light volume.
    /// </summary>
    internal void PushRelightUniforms(ShaderProgram s)
    {
        var cfg = _getConfig().DynamicShadows;
        s.Uniform("dl_count", _table.Count);
        s.Uniform("dl_extra", _extra);
        s.Uniform("dl_debug", cfg.Debug ? 1f : 0f);
        // The debug view of the unshadowed volume needs both the global debug switch and its own
        // setting.
        _unshadowed.Push(s, IxviBexSystem.Debug && cfg.DebugUnshadowedLight);
    }
    #endregion

    #region Reload

    /// <summary>Reloads the casters' shaders; the result is the terrain caster's.</summary>
    private bool ReloadShaders()
    {
        bool ok = _terrain.Reload();
        // An entity caster reload that fails does not fail the whole reload.
        _entities.Reload();
        return ok;
    }

    private void ReleaseTargets()
    {
        _targets.Dispose();
        // Slots, table, index, geometry tracker and unshadowed volume are reset with the targets,
        // so a later allocation starts redrawing from scratch.
        _slots.Reset(TierPlanner.NoSlots);
        _table.Clear();
        _terrain.InvalidateIndex();
        _geometry.Clear();
        _unshadowed.Release();
    }
    #endregion

    public void Dispose()
    {
        // Removes the same handlers the constructor added, so a restart does not leave a second
        // set subscribed.
        _capi.Event.ReloadShader -= ReloadShaders;
        _capi.Event.ChunkDirty -= OnChunkDirty;
        _capi.Event.BlockChanged -= OnBlockChanged;
        PoolEditPatch.OnEdit -= _onPoolEdit;
        // Only release what we still own, and never clobber a handler that replaced us.
        if (TransparentReceiverPatch.Feed == _feedTransparent) TransparentReceiverPatch.Feed = null;

        _terrain?.Dispose();
        _entities?.Dispose();
        _targets?.Dispose();
        _clusters.Dispose();

        _table.Dispose();
        _unshadowed.Dispose();
        GC.SuppressFinalize(this);
    }

    #region Reporting

    private void Report(string state)
    {
        // The state is stored even while logging is off, so enabling the log later prints only the
        // next transition.
        if (state == _reported) return;
        _reported = state;

        // Pipeline transitions stay behind the profiling switch (matching the allocation line).
        if (!ShadowProfile.LogEnabled) return;
        _capi.Logger.Notification("[IxviBex] Dynamic shadows: {0}.", state);
    }

    private void ReportAllocation()
    {
        if (!ShadowProfile.LogEnabled) return;
        // One line per tier, giving slot count, face size and layers per slot, followed by total
        // memory.
        _capi.Logger.Notification("[IxviBex] Dynamic shadows: near {0}x{1}/{2}L + mid {3}x{4}/{5}L + far {6}x{7}/{8}L, {9:F1} MB.", _targets.SlotCount(0), _targets.FaceSize(0), _targets.LayersPerSlot(0), _targets.SlotCount(1), _targets.FaceSize(1), _targets.LayersPerSlot(1), _targets.SlotCount(2), _targets.FaceSize(2), _targets.LayersPerSlot(2), _targets.MegabytesHeld);
    }

    /// <summary>One terse line per block position, for the profile log: the block code plus the
    /// block entity's class when present.
    /// Keeping it here keeps the profile class off the client API.</summary>
    private string DescribeBlock(int x, int y, int z)
    {
        var ba = _capi.World?.BlockAccessor;
        // Returns "?" when there is no world to look in, so the profile line still prints.
        if (ba == null) return "?";
        _describePos.Set(x, y, z);
        string code = ba.GetBlock(_describePos)?.Code?.ToString() ?? "?";
        var be = ba.GetBlockEntity(_describePos);
        return be == null ? code : code + " [" + be.GetType().Name + "]";
    }
    #endregion
}
