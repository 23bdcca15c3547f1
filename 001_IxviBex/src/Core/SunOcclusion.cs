/*
 * Each frame, Update first refreshes a rainfall term and a slowly sampled sky-coverage target. It
 * then casts the sun direction through the cloud tile grid chosen by ResolveGrid and eases
 * visibility toward 1 minus the occlusion. Every reading takes the maximum of a cloud term, a
 * scaled flat-fog term and the rain term, so any one of them can dim the sun on its own. Coverage,
 * the sun ray and the public TryGetCloudMap share one resolved grid and one failure counter: three
 * exceptions stop grid use until the render mode changes, and every path then falls back to the
 * ambient cloud density.
 */
using System;
using IxviBex.Core.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxviBex.Core;

/// <summary>
/// Estimates how much sunlight reaches the ground: the fraction of the sun left
/// uncovered by cloud, fog and rain along the ray towards it. 1 = clear sun,
/// 0 = sun fully covered.
///
/// Cloud is read from the rendered cloud tiles. The sun ray is cast up from the
/// camera through a thin slab around the cloud deck height, and the tile occlusion
/// is averaged over samples along that crossing.
///
/// Falls back to the global cloud density when there is no credible reading:
/// no cloud tile grid for the current render mode, no camera position, no tile
/// data around the camera, or the sun too low for the slab crossing.
/// </summary>
public sealed class SunOcclusion
{
    private readonly ICoreClientAPI _capi;

    /// <summary>Smoothed occlusion-based visibility, 0 = sun blocked, 1 = clear.</summary>
    private float _visibility;

    /// <summary>Smoothed sky-coverage fraction, 0 = clear sky, 1 = fully overcast.</summary>
    private float _coverage;

    /// <summary>Last sampled coverage <see cref="_coverage"/> eases towards.</summary>
    private float _coverageTarget;

    /// <summary>True once the first coverage sample is in.</summary>
    private bool _coverageSeeded;

    /// <summary>
    /// Half-thickness of the raycast slab, as a fraction of the tile size
    /// (±0.25 slab).
    /// </summary>
    private const double SlabHalfHeightFactor = 0.25;

    /// <summary>Sun below this sine-of-elevation is too low for the slab crossing to be trusted.</summary>
    private const float MinSunElevationSin = 0.02f;

    /// <summary>Cap on the ray length inside the slab, so a sun near the horizon can't inflate the march.</summary>
    private const double MaxSlabCrossing = 600d;

    /// <summary>Cap on ray samples per frame.</summary>
    private const int MaxSamples = 9;

    /// <summary>Exponential smoothing rate for the visibility, per second.</summary>
    private const float SmoothingPerSecond = 2.5f;

    /// <summary>Rainfall where the rain term starts to rise.</summary>
    private const float RainFadeStart = 0.3f;

    /// <summary>
    /// Inverse of the rainfall span over which the rain term ramps from 0 to 1, so it
    /// saturates at a rainfall of 0.6; the result is clamped to 0..1.
    /// </summary>
    private const float RainFadeInvRange = 1f / 0.3f;

    /// <summary>Rainfall is sampled this often; it drifts over whole seconds.</summary>
    private const float RainSampleIntervalSec = 0.25f;

    /// <summary>How often the coverage target is recomputed; smoothing fills in between.</summary>
    private const float CoverageSampleIntervalSec = 0.5f;

    /// <summary>
    /// Exponential rate the coverage glides to its target. Slow, so overcast
    /// creeping across the sky doesn't jump.
    /// </summary>
    private const float CoverageSmoothingPerSecond = 0.5f;

    /// <summary>
    /// Multiplier applied to VS's Ambient.BlendedFlatFogDensity before it is
    /// read as an occlusion term. BlendedFlatFogDensity is a small raw fog
    /// density despite its name, and never reaches 1 — so used directly it
    /// reads as a no-op. 40 maps a dense-fog density of ~0.025 to a fully
    /// occluded reading, while light fog (~0.002) contributes ~8%.
    /// </summary>
    private const float FlatFogGain = 40f;

    /// <summary>Delay before retrying a failed grid lookup.</summary>
    private const int ResolveRetryMs = 2000;

    /// <summary>Grid failures after which sampling stays on the global weather density.</summary>
    private const int FailureTolerance = 3;

    /// <summary>How often the cloud shape bounds are rescanned.</summary>
    private const int ShapeScanIntervalMs = 500;

    /// <summary>
    /// Grid for the current mode. It is cleared on any failure and on a mode change, and
    /// ResolveGrid rebuilds it at most once every ResolveRetryMs.
    /// </summary>
    private CloudTileGrid? _grid;

    /// <summary>Sky-render mode the resolved grid was built for, or -1 for none.</summary>
    private int _gridModeResolvedFor = -1;

    /// <summary>Consecutive sample exceptions; after <see cref="FailureTolerance"/> the grid is no longer sampled.</summary>
    private int _gridFailures;

    /// <summary>Elapsed-time gate for re-running <c>TryCreate</c> after a failed lookup.</summary>
    private long _nextResolveMs;

    /// <summary>
    /// Each notice fires once per resolved render mode; ResolveGrid clears both flags when the mode
    /// changes.
    /// </summary>
    private bool _loggedGrid, _loggedFallback;

    /// <summary>
    /// Cached cloud-shape bounds for <see cref="TryGetCloudMap"/>, rescanned every
    /// <see cref="ShapeScanIntervalMs"/> rather than every frame.
    /// </summary>
    private float _shapeLoMin, _shapeHiMax;

    /// <summary>
    /// Whether the last shape scan found any tile with visible or undulating cloud.
    /// </summary>
    private bool _shapeAnyCloud;
    /// <summary>
    /// Grid the cached shape bounds came from; a different instance forces an immediate rescan.
    /// </summary>
    private CloudMapGrid? _shapeGrid;
    /// <summary>
    /// ElapsedMilliseconds value at which the shape bounds are next rescanned.
    /// </summary>
    private long _nextShapeScanMs;

    public SunOcclusion(ICoreClientAPI capi)
    {
        _capi = capi;
        // Starts fully clear, so the first frames ease down from clear sun rather than up from
        // darkness.
        _visibility = 1f;
        // Due on the first update, so coverage is seeded right away.
        _coverageAccumulator = CoverageSampleIntervalSec;
    }

    /// <summary>Smoothed fraction of the sun left visible, 1 = clear, 0 = fully blocked.</summary>
    public float SunVisibility => _visibility;

    /// <summary>Smoothed fraction of the sky covered by cloud, 0 = clear, 1 = overcast.</summary>
    public float SkyCoverage => _coverage;

    /// <summary>
    /// Advances the rain and coverage samples and the smoothed sun visibility.
    /// Call once per frame.
    /// </summary>
    public void Update(float deltaTime, Vec3f sunDirWorld)
    {
        UpdateRain(deltaTime);
        UpdateCoverage(deltaTime);
        // Occlusion runs 0..1 with 1 fully blocked, so visibility is its complement.
        float raw = 1f - ComputeOcclusion(sunDirWorld);
        // Exponential smoothing independent of frame rate: k = 1 - e^(-2.5·dt). At 60 fps (dt ≈
        // 0.0167) k ≈ 0.041, so each frame closes about 4% of the gap. After one second about 92%
        // of a step is absorbed, whatever the frame rate.
        float k = 1f - (float)Math.Exp(-SmoothingPerSecond * deltaTime);
        _visibility += (raw - _visibility) * k;
    }

    /// <summary>
    /// Samples sky coverage on a slow cadence and eases the displayable coverage
    /// toward it.
    /// </summary>
    private void UpdateCoverage(float deltaTime)
    {
        _coverageAccumulator += deltaTime;
        if (_coverageAccumulator >= CoverageSampleIntervalSec)
        {
            // Reset to zero rather than reduced by the interval, so a long frame triggers one
            // sample, not a burst.
            _coverageAccumulator = 0f;
            _coverageTarget = ComputeCoverage();
            // The first sample is taken as is; easing up from the initial 0 would show a clear sky
            // fading to overcast at startup.
            if (!_coverageSeeded) { _coverageSeeded = true; _coverage = _coverageTarget; }
        }
        // At 0.5 per second, a step is about 39% absorbed after one second and 95% after six.
        float k = 1f - (float)Math.Exp(-CoverageSmoothingPerSecond * deltaTime);
        _coverage += (_coverageTarget - _coverage) * k;
    }

    /// <summary>
    /// Sky coverage fraction, 0..1: the tile grid's camera-relative mean
    /// where available, otherwise the global cloud density.
    /// Combined with the flat-fog and rain terms, so a fogged or rainy sky reads as overcast too.
    /// </summary>
    private float ComputeCoverage()
    {
        // -1 means no grid reading, the same convention SampleCloudCover returns.
        float grid = -1f;
        if (_gridFailures < FailureTolerance)
        {
            try { grid = SampleCloudCover(); }
            catch (Exception ex) { OnGridFailure(ex); }
        }

        IAmbientManager? ambient = _capi.Ambient;
        // Unlike ComputeOcclusion, the fallback density is used linearly here, not squared.
        if (grid < 0f) grid = Math.Clamp(ambient?.BlendedCloudDensity ?? 0f, 0f, 1f);
        float fog = Math.Clamp((ambient?.BlendedFlatFogDensity ?? 0f) * FlatFogGain, 0f, 1f);
        // The maximum, not a sum: the strongest of cloud, fog and rain decides, and the result
        // stays within 0..1.
        return Math.Max(Math.Max(grid, fog), _rainOcclusion);
    }

    /// <summary>Camera-relative mean tile occlusion, or -1 when no credible reading.</summary>
    private float SampleCloudCover()
    {
        Vec3d? pos = _capi.World?.Player?.Entity?.CameraPos;
        if (pos == null) return -1f;
        CloudTileGrid? grid = ResolveGrid();
        // Refresh must succeed before TileSize, CloudLayerY or any tile is read, since Commit sets
        // them.
        if (grid == null || !grid.Refresh()) return -1f;
        double slabHalf = grid.TileSize * SlabHalfHeightFactor;
        double heightAbove = grid.CloudLayerY - pos.Y;
        // Camera at or above the slab's top face: nothing overhead, which is a credible clear
        // reading.
        if (heightAbove <= -slabHalf) return 0f;
        // The height is floored at the slab half-height so the gather radius in CoverageAround
        // never shrinks to zero inside the deck. For example, a tile size of 48 gives slabHalf 12,
        // so a camera 5 blocks below the deck still gathers with a height of 12.
        return grid.CoverageAround(pos.X, pos.Z, Math.Max(heightAbove, slabHalf));
    }

    /// <summary>
    /// Occlusion estimate along the sun ray. Prefers the cloud tile grid and falls back
    /// to the squared global cloud density.
    /// Both are combined with the flat-fog and rain terms.
    /// </summary>
    private float ComputeOcclusion(Vec3f sunDirWorld)
    {
        // -1 means no grid reading yet.
        float raw = -1f;

        if (_gridFailures < FailureTolerance)
        {
            try { raw = SampleCloudRay(sunDirWorld); }
            catch (Exception ex) { OnGridFailure(ex); }
        }

        bool usingGrid = raw >= 0f;
        // Logged before the fallback overwrites raw, since raw < 0 is the only sign that the grid
        // missed.
        LogSourceOnce(usingGrid);

        IAmbientManager? ambient = _capi.Ambient;
        if (!usingGrid)
        {
            float cloudDensity = ambient?.BlendedCloudDensity ?? 0f;
            // Squaring keeps light cloud from dimming much: a density of 0.5 reads as 0.25
            // occlusion, and 0.9 reads as 0.81.
            raw = Math.Clamp(cloudDensity * cloudDensity, 0f, 1f);
        }
        float fogDensity = ambient?.BlendedFlatFogDensity ?? 0f;
        // For example, a fog density of 0.01 gives 0.4 occlusion, and 0.025 or more clamps to 1.
        float fogOcclusion = Math.Clamp(fogDensity * FlatFogGain, 0f, 1f);

        return Math.Max(Math.Max(raw, fogOcclusion), _rainOcclusion);
    }

    /// <summary>
    /// Casts the sun ray up from the camera through a slab around the cloud deck
    /// (<see cref="CloudTileGrid.CloudLayerY"/>) and averages the tile occlusion at
    /// evenly spaced points of the ray's entry..exit segment. Returns -1 when no
    /// credible reading is available, so the caller falls back to the global
    /// weather density: sun below the credibility floor, no camera, no tile data,
    /// or every sample outside the grid. A camera above the slab reads 0.
    /// </summary>
    private float SampleCloudRay(Vec3f sunDirWorld)
    {
        float elevation = sunDirWorld.Y;
        // The Y of the sun direction serves as the sine of elevation; at or below the floor, which
        // includes a sun under the horizon, no grid reading is attempted.
        if (elevation <= MinSunElevationSin) return -1f;

        Vec3d? pos = _capi.World?.Player?.Entity?.CameraPos;
        if (pos == null) return -1f;

        CloudTileGrid? grid = ResolveGrid();
        if (grid == null || !grid.Refresh()) return -1f;

        double slabHalf = grid.TileSize * SlabHalfHeightFactor;
        double heightAboveDeck = grid.CloudLayerY - pos.Y;
        if (heightAboveDeck <= -slabHalf) return 0f; // Camera above the slab: no cloud overhead.

        // Ray enters the slab at its bottom face and exits at its top face.
        double segStart = Math.Max((heightAboveDeck - slabHalf) / elevation, 0d);
        // Dividing the vertical offsets by the elevation sine turns them into distances along the
        // ray, and a camera inside the slab starts at 0. For example, with the deck 60 blocks up,
        // slabHalf 12 and sine 0.5, entry is (60-12)/0.5 = 96 and exit is (60+12)/0.5 = 144.
        double segEndD  = (heightAboveDeck + slabHalf) / elevation;
        // That example gives a length of 48. A low sun stretches the crossing, and the 600 cap
        // keeps the samples near the entry point.
        double segLen = Math.Min(segEndD - segStart, MaxSlabCrossing);
        // A zero-length crossing leaves nothing to average, so it counts as no reading.
        if (segLen <= 0d) return -1f;

        // One sample per tile crossed plus one, capped at 9. For example, length 48 with tile size
        // 48 gives 48/48 = 1, so 2 samples, 24 apart, at distances 108 and 132.
        int numSamples = Math.Min((int)(segLen / grid.TileSize) + 1, MaxSamples);
        double sampleStep = segLen / numSamples;
        double distAlongRay = segStart + sampleStep * 0.5; // sample at the centre of each segment.

        float sum = 0f;
        int valid = 0;
        for (int i = 0; i < numSamples; i++)
        {
            // Only x and z advance with distance; height is already accounted for by the segment
            // bounds, so each point is looked up on the flat tile grid.
            float occlusion = grid.OcclusionAtWorld(
                pos.X + sunDirWorld.X * distAlongRay,
                pos.Z + sunDirWorld.Z * distAlongRay);
            if (occlusion >= 0f) { sum += occlusion; valid++; } // -1 is OOB.
            distAlongRay += sampleStep;
        }

        // Every point missed the grid — not credible data, so the caller
        // falls back rather than reading a false 0.
        return valid > 0 ? sum / valid : -1f;
    }

    /// <summary>
    /// In cloud-map mode, exposes the cloud-map grid's texture, placement and shape
    /// bounds for rendering. Returns false outside map mode, with no data, or after
    /// repeated grid failures.
    /// </summary>
    public bool TryGetCloudMap(out CloudMapState state)
    {
        // state stays default on every false return.
        state = default;
        // Checked up front because this public entry point does not go through the occlusion
        // paths' own tolerance check.
        if (_gridFailures >= FailureTolerance) return false;
        try
        {
            CloudTileGrid? grid = ResolveGrid();
            // Only the cloud-map backend carries a texture, so a legacy grid or a texture id of 0
            // or less yields false.
            if (grid is not CloudMapGrid map || !map.Refresh() || map.TextureMap <= 0) return false;

            // The shape scan walks every tile; it changes slowly, so rescan on a clock.
            long now = _capi.ElapsedMilliseconds;
            // A new grid instance after a mode change or failure is scanned at once instead of
            // reusing the old grid's bounds.
            if (!ReferenceEquals(map, _shapeGrid) || now >= _nextShapeScanMs)
            {
                map.ScanShape(out _shapeLoMin, out _shapeHiMax, out _shapeAnyCloud);
                _shapeGrid = map;
                _nextShapeScanMs = now + ShapeScanIntervalMs;
            }

            // The origin is recomputed on every call because the wind offset moves it on each
            // refresh.
            map.GridOrigin(out double originX, out double originZ);
            state = new CloudMapState
            {
                TextureId = map.TextureMap,
                TileSize = map.TileSize,
                GridOriginX = originX,
                GridOriginZ = originZ,
                DeckY = map.CloudLayerY,
                LoMin = _shapeLoMin,
                HiMax = _shapeHiMax,
                AnyCloud = _shapeAnyCloud,
            };
            return true;
        }
        catch (Exception ex)
        {
            // This counts toward the same tolerance as sampling, so repeated failures here also
            // stop the sun occlusion from using the grid.
            OnGridFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Rainfall as a cloud occlusion term. Heavy rainfall implies a covered sky;
    /// used as a floor under the cloud-grid reading so the shadow and sky dim
    /// together even where the tile grid has not yet loaded its cloud tiles.
    /// Sampled on a cadence; the caller's smoothing absorbs the step.
    /// </summary>
    private float _rainOcclusion;

    /// <summary>Accumulated time since the last rainfall climate sample; see <see cref="UpdateRain"/>.</summary>
    private float _rainAccumulator;

    /// <summary>Rolling time since the last coverage refresh; see <see cref="UpdateCoverage"/>.</summary>
    private float _coverageAccumulator;

    /// <summary>
    /// Reused by <see cref="UpdateRain"/> to avoid the per-sample BlockPos allocation.
    /// </summary>
    private readonly BlockPos _rainSamplePos = new(0, 0, 0);

    /// <summary>
    /// Samples the client climate at the player's position on a
    /// <see cref="RainSampleIntervalSec"/> cadence and derives
    /// <see cref="_rainOcclusion"/>.
    /// </summary>
    private void UpdateRain(float deltaTime)
    {
        _rainAccumulator += deltaTime;
        // At 60 fps, for example, about 15 frames pass between samples.
        if (_rainAccumulator < RainSampleIntervalSec) return;
        // Zeroed rather than reduced by the interval, so a hitch yields a single sample.
        _rainAccumulator = 0f;

        try
        {
            EntityPlayer? player = _capi.World?.Player?.Entity;
            if (player == null) return;

            _rainSamplePos.Set((int)player.Pos.X, (int)player.Pos.Y, (int)player.Pos.Z);

            ClimateCondition? climate = _capi.World?.BlockAccessor.GetClimateAt(
                _rainSamplePos, EnumGetClimateMode.NowValues);
            if (climate == null) return;

            // Rainfall of 0.3 or less adds nothing, and each 0.1 above it adds one third. For
            // example, rainfall 0.45 gives 0.15 × 3.33 = 0.5, and 0.6 or more clamps to 1.
            _rainOcclusion = GameMath.Clamp(
                (climate.Rainfall - RainFadeStart) * RainFadeInvRange, 0f, 1f);
        }
        catch
        {
            // Climate data can be unavailable for a frame or two after a world
            // transition. Keep the previous value.
        }
    }

    /// <summary>
    /// Resolves the tile grid for the client's current cloud render mode, rebuilding
    /// whenever the mode changes and retrying periodically while the backend's data
    /// isn't up yet. Mode 1 uses the cloud map, mode 2 the legacy tiles; any other
    /// mode has no grid.
    /// </summary>
    private CloudTileGrid? ResolveGrid()
    {
        // Read on every call, so a settings change takes effect on the next frame.
        int mode = _capi.Settings.Int.Get("cloudRenderMode", 0);
        if (mode != _gridModeResolvedFor)
        {
            // Mode change: drop and re-resolve.
            _gridModeResolvedFor = mode;
            _grid = null;
            // The failure count resets too, so a mode switch gives the grid a fresh chance after a
            // permanent fallback.
            _gridFailures = 0;
            _nextResolveMs = 0;
            _loggedGrid = _loggedFallback = false;
        }

        if (_grid != null) return _grid;
        // Modes other than 1 and 2 never reach TryCreate and always fall back.
        if (mode != 1 && mode != 2) return null;
        long now = _capi.ElapsedMilliseconds;
        // Throttles TryCreate: after a null result or an exception, the next attempt waits
        // ResolveRetryMs.
        if (now < _nextResolveMs) return null;
        // Stamped before the attempt, even one that succeeds; the stamp matters again only once
        // _grid is cleared.
        _nextResolveMs = now + ResolveRetryMs;
        try
        {
            _grid = mode == 1
                ? CloudMapGrid.TryCreate(_capi)
                : LegacyCloudGrid.TryCreate(_capi);
        }
        catch (Exception ex) { OnGridFailure(ex); }
        // Null when TryCreate found no backend or threw; callers treat that as no reading.
        return _grid;
    }

    /// <summary>
    /// Records a cloud-data exception: drops the grid (it holds refs into renderer
    /// state) and counts toward permanent fallback, logging once the tolerance is reached.
    /// </summary>
    private void OnGridFailure(Exception ex)
    {
        // Cleared so the next ResolveGrid makes a fresh lookup instead of reusing references that
        // just failed.
        _grid = null;
        // The error is logged when the count reaches the tolerance. From then on the callers'
        // guards stop calling into the grid until a mode change resets the count.
        if (++_gridFailures < FailureTolerance) return;
        _capi.Logger.Error($"[IxviBex] Sun occlusion: cloud tile grid failed {FailureTolerance}x " +
            $"({ex.Message}) — staying on the global weather density.");
    }

    /// <summary>
    /// One-time source notice so the active occlusion source is visible in logs when IxviBexSystem.Debug is enabled.
    /// </summary>
    private void LogSourceOnce(bool usingGrid)
    {
        if (usingGrid)
        {
            if (_loggedGrid) return;
            _loggedGrid = true;
            // The flags are set even with debug off, so turning debug on later produces no notice
            // for the source already in use.
            if (IxviBexSystem.Debug)
                _capi.Logger.Notification("[IxviBex] Sun occlusion: sampling the cloud tile grid along the sun ray.");
        }
        else if (!_loggedFallback)
        {
            _loggedFallback = true;
            if (IxviBexSystem.Debug)
                _capi.Logger.Notification("[IxviBex] Sun occlusion: no cloud tile grid — using the global weather density.");
        }
    }
}
