/*
 * Collects per-frame timing and workload counters of the shadow pass and logs them in one-second
 * windows. Each frame is bracketed by BeginFrame and EndFrame, and Mark is called at the end of
 * each phase on a shared stopwatch. EndFrame turns those cumulative marks into phase times and
 * drains counters from the terrain and entity casters, the slots and the geometry tracker into
 * window sums and maxima. Any frame over the spike threshold is logged at once. When a second has
 * passed, it writes the window summaries and the busiest dirty sources, then clears the sums for
 * the next window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Vintagestory.API.Common;
using IxviBex.Features.DynamicShadows.Casting;
using IxviBex.Features.DynamicShadows.Scheduling;

namespace IxviBex.Features.DynamicShadows.Diagnostics;

// Per-second profiling of the shadow frame: the phases are marked on one
// stopwatch, and the counters are drained from the casters in one place. A
// once-per-second summary, plus a line per spike frame with GC pause and index
// rebuild time, so a single stall names the phase that ate the frame.
internal sealed class ShadowProfile
{
    internal static bool LogEnabled { get; set; }

    internal enum Phase { Geometry, Collect, Assign, Redraw, Entities, Pack }
    private const int PhaseCount = 6;
    /// <summary>
    /// Frames whose total shadow time exceeds this many milliseconds count as spikes.
    /// </summary>
    private const double SpikeMs = 8.0;
    /// <summary>
    /// Caps spike lines per window; spikes beyond the cap are still counted in _spikeFrames.
    /// </summary>
    private const int MaxSpikeLinesPerSecond = 4;

    private readonly Stopwatch _sw = new Stopwatch();
    private System.TimeSpan _gcPauseAtStart;
    /// <summary>
    /// Stopwatch time at the end of each phase in the current frame, measured cumulatively from
    /// BeginFrame.
    /// </summary>
    private readonly double[] _mark = new double[PhaseCount];
    /// <summary>
    /// Per-phase durations of the last frame, derived from _mark in EndFrame and reused by the
    /// spike line.
    /// </summary>
    private readonly double[] _phase = new double[PhaseCount];

    /// Arms per frame: false for bare frames, so the total average stays an
    /// average of real shadow work.
    internal void BeginFrame(bool active)
    {
        // Returning from inactive frames zeroes the window start, so the next EndFrame opens a
        // fresh window instead of closing one that spans the idle stretch.
        if (active && !_active) _windowStartMs = 0;
        _active = active;
        if (!active) return;
        _sw.Restart();
        // Process-wide GC pause total at frame start; EndFrame subtracts it to get the pause time
        // that fell inside this frame.
        _gcPauseAtStart = GC.GetTotalPauseDuration();
    }

    internal void Mark(Phase phase)
    {
        // Ignored on inactive frames, so a bare frame never stores marks.
        if (_active) _mark[(int)phase] = _sw.Elapsed.TotalMilliseconds;
    }

    internal void EndFrame(TerrainCaster terrain, EntityCaster entities, ShadowSlots slots,
        GeometryChangeTracker geometry, int redraws, int lights, int packed, ILogger logger)
    {
        // Inactive frames add nothing and cannot close a window, so a summary waits for the next
        // active frame.
        if (!_active) return;
        _packed = packed;
        if (packed > _packedMax) _packedMax = packed;
        long now = Environment.TickCount64;
        // TickCount64 counts milliseconds since system start, so 0 serves as the marker for no
        // open window.
        if (_windowStartMs == 0) ResetWindow(now);

        double cumulative = 0;
        for (int i = 0; i < PhaseCount; i++)
        {
            // Each phase time is its mark minus the previous mark: marks 1.0, 1.5, 2.5, 4.0, 4.2,
            // 5.0 give 1.0, 0.5, 1.0, 1.5, 0.2 and 0.8 ms. This relies on every phase being
            // marked, in enum order, each active frame.
            _phase[i] = _mark[i] - cumulative;
            cumulative = _mark[i];
            _sum[i] += _phase[i];
            if (_phase[i] > _max[i]) _max[i] = _phase[i];
        }
        // Pack is the last phase, so its mark is the whole frame's time.
        double total = _mark[(int)Phase.Pack];
        double gcPause = (GC.GetTotalPauseDuration() - _gcPauseAtStart).TotalMilliseconds;
        // Capture time is reported alongside the phases, not subtracted from them.
        double capture = terrain.CaptureMs + entities.CaptureMs;

        _frames++;
        _totalSum += total;
        if (total > _totalMax) _totalMax = total;
        _captureSum += capture;
        if (capture > _captureMax) _captureMax = capture;
        _gcPauseSum += gcPause;
        if (gcPause > _gcPauseMax) _gcPauseMax = gcPause;
        _redraws += redraws;
        _fresh += slots.RdFresh;
        _move += slots.RdMove;
        _dirty += slots.RdDirty;
        _fluid += slots.RdFluid;
        _meshDraws += terrain.MeshDraws;
        _meshFoliage += terrain.MeshDrawsFoliage;
        if (terrain.MeshDraws > _meshDrawsMax) _meshDrawsMax = terrain.MeshDraws;
        _foliageSkipped += terrain.FoliageFacesSkipped;
        _solidSkipped += terrain.SolidFacesSkipped;
        _entityDraws += entities.EntityDraws;
        _entLightsDrawn += entities.LightsDrawn;
        _entLightsKept += entities.LightsKept;
        _entPlayerRate += entities.LightsAtPlayerRate;
        _entLightsStatic += entities.LightsStatic;
        _boneUploads += entities.BoneUploads;
        _itemDraws += entities.ItemDraws;
        _itemPoses += entities.ItemPoses;
        // Rebuild counts and times only grow on frames where the terrain index was rebuilt; the
        // location count keeps the latest rebuild's value.
        if (terrain.IndexRebuilt)
        {
            _rebuilds++;
            _rebuildSum += terrain.IndexMs;
            if (terrain.IndexMs > _rebuildMax) _rebuildMax = terrain.IndexMs;
            _rebuildLocations = terrain.IndexLocations;
        }
        _geoBlock += geometry.StatBlockChanges;
        _geoChunk += geometry.StatChunkChanges;
        _geoLanded += geometry.StatLanded;
        _geoAgain += geometry.StatAgain;
        _geoTimedOut += geometry.StatTimedOut;
        _geoEdits += geometry.StatEdits;
        _geoMarked += geometry.StatMarked;
        // The pending count is a current level, not a per-frame amount, so only its maximum is
        // kept.
        if (geometry.PendingCount > _geoPendingMax) _geoPendingMax = geometry.PendingCount;

        // Spike frames are logged straight away (rate limited, since an
        // overflow can make every frame a spike).
        if (total > SpikeMs)
        {
            _spikeFrames++;
            if (_spikeLines < MaxSpikeLinesPerSecond)
            {
                _spikeLines++;
                LogSpike(logger, total, capture, gcPause, terrain, entities, slots, redraws);
            }
        }

        // A window closes on the first active frame at least 1000 ms after it opened, so it can
        // cover a little more than one second.
        if (now - _windowStartMs < 1000) return;
        // The summary is logged first, then the sources (which LogSources clears), and only then
        // are the counters reset, so both views cover the same window.
        LogWindow(logger, lights, slots);
        LogSources(logger, geometry);
        ResetWindow(now);
    }

    /// The busiest dirty sources of the window, by cubes marked.
    private void LogSources(ILogger logger, GeometryChangeTracker geometry)
    {
        var sources = geometry.Sources;
        // An empty tally logs nothing and leaves nothing to clear.
        if (sources.Count == 0) return;

        _sourceOrder.Clear();
        _sourceOrder.AddRange(sources);
        // Sorted descending by cubes marked, so the first TopSources entries are the heaviest.
        _sourceOrder.Sort((a, b) => b.Value.Cubes.CompareTo(a.Value.Cubes));

        _sourceLine.Clear();
        _sourceLine.Append("[IxviBex] DS dirty sources per second (")
            .Append(sources.Count).Append(" sources, worst ")
            .Append(Math.Min(TopSources, _sourceOrder.Count)).Append(" by cubes marked): ");
        for (int i = 0; i < _sourceOrder.Count && i < TopSources; i++)
        {
            GeometryChangeTracker.Source s = _sourceOrder[i].Key;
            GeometryChangeTracker.SourceTally t = _sourceOrder[i].Value;
            if (i > 0) _sourceLine.Append(" | ");
            // The overflow entry stands for a mark of every cube rather than for a position.
            if (s == GeometryChangeTracker.Overflow)
                _sourceLine.Append("queue overflow (all cubes)");
            else if (s.Block)
            {
                // DescribeBlock is optional; without it the block is shown as a question mark.
                _sourceLine.Append("block ").Append(s.X).Append(',')
                    .Append(s.Y).Append(',').Append(s.Z).Append(' ')
                    .Append(DescribeBlock?.Invoke(s.X, s.Y, s.Z) ?? "?");
            }
            else _sourceLine.Append("chunk ").Append(s.X).Append(',')
                .Append(s.Y).Append(',').Append(s.Z).Append(" (chunk-wide)");
            _sourceLine.Append(": marks ").Append(t.Marks)
                .Append(", cubes ").Append(t.Cubes)
                .Append(" (again ").Append(t.Again)
                .Append(", timeout ").Append(t.TimedOut).Append(')');
        }
        logger.Notification("{0}", _sourceLine.ToString());
        // Clearing here keeps the source tallies per window; without it they would accumulate
        // across seconds.
        geometry.ClearSources();
    }

    /// One line per spike frame: the phase times, index time, capture time and
    /// GC pause of that frame, with its redraw and draw counts.
    private void LogSpike(ILogger logger, double total, double capture, double gcPause,
        TerrainCaster terrain, EntityCaster entities, ShadowSlots slots, int redraws)
    {
        // A rebuild frame is tagged REBUILD with its location count; otherwise only the index time
        // is shown.
        string index = terrain.IndexRebuilt
            ? $"REBUILD {terrain.IndexMs:F2} ms ({terrain.IndexLocations} locs)"
            : $"{terrain.IndexMs:F2} ms";
        logger.Notification(
            "[IxviBex] DS spike {0:F1} ms: geometry {1:F2} | collect {2:F2} | " +
            "assign {3:F2} | redraw {4:F2} | entities {5:F2} | pack {6:F2}; index {7} | " +
            "capture {8:F2} ms | GC pause {9:F1} ms; redraws {10} (fresh {11}, move {12}, " +
            "dirty {13}, fluid {14}), meshdraws {15} (foliage {16}), entity draws {17}, " +
            "item draws {18} (poses {19})",
            total, _phase[(int)Phase.Geometry], _phase[(int)Phase.Collect],
            _phase[(int)Phase.Assign], _phase[(int)Phase.Redraw],
            _phase[(int)Phase.Entities], _phase[(int)Phase.Pack], index,
            capture, gcPause, redraws, slots.RdFresh, slots.RdMove, slots.RdDirty,
            slots.RdFluid, terrain.MeshDraws, terrain.MeshDrawsFoliage,
            entities.EntityDraws, entities.ItemDraws, entities.ItemPoses);
    }

    private void LogWindow(ILogger logger, int lights, ShadowSlots slots)
    {
        // Window-only readings (current state, not per-frame sums).
        slots.CountWind(out int windless, out int wind, out int unmeasured);
        // n is at least 1, because EndFrame counts the current frame before it can get here, so
        // the averages never divide by zero.
        double n = _frames;
        logger.Notification(
            "[IxviBex] DS profile ({0} f) avg/max ms: geometry {1:F2}/{2:F2} | " +
            "collect {3:F2}/{4:F2} | assign {5:F2}/{6:F2} | redraw {7:F2}/{8:F2} | " +
            "entities {9:F2}/{10:F2} | pack {11:F2}/{12:F2} | total {13:F2}/{14:F2}; " +
            "capture {15:F2}/{16:F2}; GC pause {17:F1} sum/{18:F1} max, " +
            "collections g0 {19} g1 {20} g2 {21}; {22} spike frames (>{23:F0} ms)",
            _frames,
            _sum[0] / n, _max[0], _sum[1] / n, _max[1], _sum[2] / n, _max[2],
            _sum[3] / n, _max[3], _sum[4] / n, _max[4], _sum[5] / n, _max[5],
            _totalSum / n, _totalMax, _captureSum / n, _captureMax,
            _gcPauseSum, _gcPauseMax,
            GC.CollectionCount(0) - _gc0, GC.CollectionCount(1) - _gc1,
            GC.CollectionCount(2) - _gc2, _spikeFrames, SpikeMs);
        // Draw and pose counts are shown per frame (sum over n), while redraws, culled faces and
        // light layers stay window totals; packed is the last frame's value, and its maximum
        // covers the window.
        logger.Notification(
            "[IxviBex] DS work per second: redraws {0} (fresh {1}, move {2}, " +
            "dirty {3}, fluid {4}); meshdraws {5:F0}/f, max {6} (foliage {7:F0}/f), " +
            "foliage faces culled {8}, solid faces kept {9}; entity draws {10:F0}/f " +
            "(bone uploads {11:F0}/f; light layers drawn {12}, kept {13}, static " +
            "drops kept {14}; lights at full rate (player near) {15:F1}/f); " +
            "item draws {16:F1}/f (poses {17:F1}/f); index rebuilds {18} " +
            "({19:F2} ms sum, {20:F2} max, {21} locs); foliage cubes: wind {22}, " +
            "windless {23}, unmeasured {24}; {25} lights, {26} packed (max {27} of {28})",
            _redraws, _fresh, _move, _dirty, _fluid,
            _meshDraws / n, _meshDrawsMax, _meshFoliage / n, _foliageSkipped, _solidSkipped,
            _entityDraws / n, _boneUploads / n, _entLightsDrawn,
            _entLightsKept, _entLightsStatic, _entPlayerRate / n,
            _itemDraws / n, _itemPoses / n,
            _rebuilds, _rebuildSum, _rebuildMax, _rebuildLocations,
            wind, windless, unmeasured, lights, _packed, _packedMax,
            384);
        logger.Notification(
            "[IxviBex] DS geometry per second: changes {0} (block {1}, chunk-wide {2}); " +
            "landed {3}, again {4}, timed out {5}; cubes marked {6}; caster pool " +
            "edits {7}; pending max {8}",
            _geoBlock + _geoChunk, _geoBlock, _geoChunk, _geoLanded, _geoAgain, _geoTimedOut,
            _geoMarked, _geoEdits, _geoPendingMax);
    }

    // ---- window accounting ----

    private readonly double[] _sum = new double[PhaseCount];
    /// <summary>
    /// Window sums and maxima, all cleared by ResetWindow.
    /// </summary>
    private readonly double[] _max = new double[PhaseCount];
    private double _totalSum, _totalMax;
    private int _frames, _spikeFrames, _spikeLines;
    private int _redraws, _fresh, _move, _dirty, _fluid;
    private long _meshDraws, _meshFoliage, _entityDraws;
    private int _meshDrawsMax, _foliageSkipped, _solidSkipped;
    private int _rebuilds, _rebuildLocations;
    private double _rebuildSum, _rebuildMax;
    private double _captureSum, _captureMax;
    private double _gcPauseSum, _gcPauseMax;
    /// <summary>
    /// Collection counts at window start; LogWindow reports the differences.
    /// </summary>
    private int _gc0, _gc1, _gc2;
    private int _geoBlock, _geoChunk, _geoLanded, _geoAgain, _geoTimedOut, _geoEdits;
    private int _geoMarked, _geoPendingMax;
    private int _entLightsDrawn, _entLightsKept, _entLightsStatic;
    private long _entPlayerRate, _boneUploads, _itemDraws, _itemPoses;
    // busiest sources of the window, by cubes marked
    private const int TopSources = 5;
    private readonly List<KeyValuePair<GeometryChangeTracker.Source,
        GeometryChangeTracker.SourceTally>> _sourceOrder =
            new List<KeyValuePair<GeometryChangeTracker.Source, GeometryChangeTracker.SourceTally>>();
    private readonly StringBuilder _sourceLine = new StringBuilder();
    /// <summary>
    /// Optional lookup that names the block at a position for the source line.
    /// </summary>
    internal Func<int, int, int, string> DescribeBlock;
    private int _packed, _packedMax;
    /// <summary>
    /// Set by BeginFrame; while false, Mark and EndFrame do nothing.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Stays 0 until the first active EndFrame opens a window.
    /// </summary>
    private long _windowStartMs;

    private void ResetWindow(long nowMs)
    {
        Array.Clear(_sum, 0, PhaseCount);
        Array.Clear(_max, 0, PhaseCount);
        _totalSum = _totalMax = 0;
        _frames = _spikeFrames = _spikeLines = 0;
        _redraws = _fresh = _move = _dirty = _fluid = 0;
        _meshDraws = _meshFoliage = _entityDraws = 0;
        _meshDrawsMax = _foliageSkipped = _solidSkipped = 0;
        _rebuilds = _rebuildLocations = 0;
        _rebuildSum = _rebuildMax = 0;
        _captureSum = _captureMax = 0;
        _gcPauseSum = _gcPauseMax = 0;
        _geoBlock = _geoChunk = _geoLanded = _geoAgain = _geoTimedOut = _geoEdits = 0;
        _geoMarked = _geoPendingMax = 0;
        _entLightsDrawn = _entLightsKept = _entLightsStatic = 0;
        _entPlayerRate = _boneUploads = _itemDraws = _itemPoses = 0;
        // Only the maximum is cleared; _packed is overwritten by every active EndFrame anyway.
        _packedMax = 0;
        // Snapshots of the collection counts, so the next summary shows only the collections made
        // during its window.
        _gc0 = GC.CollectionCount(0);
        _gc1 = GC.CollectionCount(1);
        _gc2 = GC.CollectionCount(2);
        _windowStartMs = nowMs;
    }
}
