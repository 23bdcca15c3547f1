/*
 * Times registered regions by key. DefineSlot creates each slot once, BeginFrame opens a profile
 * frame, and Measure returns a ProfileScope whose Dispose records CPU time and, for GPU-tracked
 * slots, a closing GL timestamp. GPU timestamps go into a ring of RingFrames query pairs per slot:
 * BeginFrame moves the write index and reads back the pair written at that index RingFrames frames
 * earlier, long after it was submitted. Both times are smoothed with an exponential moving
 * average, and Snapshot gives the GUI copies that read 0 for slots not measured recently. Every GL
 * call here needs the current GL context of the render thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using Vintagestory.API.Client;

namespace IxviBex.Core;

/// <summary>
/// API module (ctx.Profiler): instruments a feature's own render steps — per-step CPU dispatch time and GPU pass
/// cost (GL timestamp query pair around the measured region). Gated by config Profiler.Enabled AND the debug
/// switch; when off, Measure returns an empty scope.
/// GPU results are read back when the ring slot comes round again, RingFrames frames later.
/// </summary>
public sealed class FeatureProfiler : IDisposable
{
    // Ring buffers hold queries for 4 frames deep, readback happens at slot takeover 4 frames later

    private const int RingFrames = 4;

    // EMA weight 0.1 (about a 10-frame time constant) for a stable readout.
    private const double SampleWeight = 0.1;

    // Milliseconds since a slot's last measurement until it counts as idle; an idle slot reads 0.
    private const long IdleMs = 750L;
    private readonly ICoreClientAPI _capi;
    private readonly Func<ConfigLoader> _config;   // gates Active via Profiler.Enabled
    /// <summary>
    /// The ring position for the current frame, always between 0 and RingFrames - 1.
    /// </summary>
    private int _writeIdx;
    private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
    private readonly List<Slot> _slotList = new List<Slot>();
    /// <summary>
    /// Starts at -1 so the first BeginFrame opens a frame.
    /// </summary>
    private long _frameToken = -1L;

    public FeatureProfiler(ICoreClientAPI capi, Func<ConfigLoader> config)
    {
        _capi = capi;
        _config = config;
    }

    /// <summary>Whether Measure does anything this frame; false -> Measure is a free no-op.</summary>
    public bool Active
    {
        get;
        private set;
    }

    /// <summary>In-world time (ms) of the current profile frame.</summary>
    public long FrameToken
    {
        get { return _frameToken; }
    }

    /// <summary>Registers a slot once under its key, with its feature id, a detail string and whether it takes GPU
    /// timing (false = CPU only).</summary>
    public void DefineSlot(string key, string featureId, string detail, bool gpuTracked)
    {
        // A duplicate key is ignored, and the first slot keeps its feature id, detail and GPU
        // flag.
        if (_slots.ContainsKey(key))
        {
            return;
        }

        Slot s = new Slot(key, featureId, detail, gpuTracked);
        _slots[key] = s;
        _slotList.Add(s);
    }

    /// <summary>First call of a new frame: advances the ring index and harvests the now-retired slot's queries. Later calls within the same frame do nothing.</summary>
    public void BeginFrame()
    {
        long t = _capi.InWorldEllapsedMilliseconds;
        // Frames are told apart by in-world milliseconds, so two calls that see the same value
        // count as one frame.
        if (t == _frameToken)
        {
            return;
        }

        _frameToken = t;
        // Fixed for the whole frame, so every Measure in this frame behaves the same way.
        Active = IxviBexSystem.Debug && _config.Invoke().Profiler.Enabled;
        // Example: index 3 becomes 0. The harvest then reads the pairs written at index 0 four
        // frames ago, before this frame overwrites them.
        _writeIdx = (_writeIdx + 1) % RingFrames;
        // Harvest runs even while inactive, so results pending from before a switch-off are still
        // consumed.
        for (int i = 0; i < _slotList.Count; i++)
        {
            _slotList[i].Harvest(_writeIdx);
        }
    }

    /// <summary>
    /// Times a region: struct (no allocation). CPU always; GPU only for GPU-tracked slots. Returns an empty scope when
    /// inactive or when the key is unknown.
    /// </summary>
    public ProfileScope Measure(string key)
    {
        if (!Active)
        {
            return default;
        }

        Slot slot;
        if (!_slots.TryGetValue(key, out slot))
        {
            return default;
        }

        // The GPU start timestamp is issued before the CPU clock is read. The scope carries the
        // ring index and frame token so End closes the same pair.
        slot.BeginGpu(_writeIdx);
        return new ProfileScope(slot, _writeIdx, Stopwatch.GetTimestamp(), _frameToken);
    }

    /// <summary>Snapshot for the GUI with the newest values; slots idle for longer than IdleMs read 0.</summary>
    public List<SlotView> Snapshot()
    {
        List<SlotView> views = new List<SlotView>(_slotList.Count);
        for (int i = 0; i < _slotList.Count; i++)
        {
            Slot s = _slotList[i];
            // Example: with a frame token of 10000 and LastToken 9200, 800 ms have passed, which
            // is more than 750, so the row reads 0.
            bool idle = _frameToken - s.LastToken > IdleMs;
            views.Add(new SlotView(s.FeatureId, s.Detail, s.GpuTracked, idle ? 0 : s.GpuMs, idle ? 0 : s.CpuMs));
        }

        return views;
    }

    public void Dispose()
    {
        // Query deletion is wrapped so a GL error cannot stop the lists from being cleared.
        try
        {
            for (int i = 0; i < _slotList.Count; i++)
            {
                _slotList[i].DeleteQueries();
            }
        }
        catch
        {
        }

        _slots.Clear();
        _slotList.Clear();
    }

    private static double Ema(double current, double sample)
    {
        // A value of zero or below is replaced by the sample, so the first reading does not start
        // from 0. Example: current 2.0 and sample 3.0 give 2.0 + 1.0 × 0.1 = 2.1.
        return current <= 0 ? sample : current + (sample - current) * SampleWeight;
    }

    internal sealed class Slot
    {
        public readonly string Key;
        public readonly string FeatureId;

        // Short description of the measured step.
        public readonly string Detail;
        public readonly bool GpuTracked;
        /// <summary>
        /// Both values are smoothed milliseconds and stay 0 until the first sample arrives.
        /// </summary>
        public double GpuMs;
        public double CpuMs;
        /// <summary>
        /// Created on the first BeginGpu, so slots that are never measured allocate no GL queries.
        /// </summary>
        private int[] _startQ;
        private int[] _endQ;

        // LastToken == minValue marks a slot that was never measured
        public long LastToken = long.MinValue;
        /// <summary>
        /// Set per ring index by End and cleared by Harvest; only a completed start/end pair is
        /// read back.
        /// </summary>
        private readonly bool[] _pending = new bool[RingFrames];

        // Query objects: one start and one end timestamp per ring frame.
        public Slot(string key, string featureId, string detail, bool gpuTracked)
        {
            Key = key;
            FeatureId = featureId;
            Detail = detail;
            GpuTracked = gpuTracked;
        }

        public void BeginGpu(int ring)
        {
            if (!GpuTracked)
            {
                return;
            }

            EnsureQueries();
            // The timestamp is taken when the GPU reaches this point in the command stream, not
            // when the call returns.
            GL.QueryCounter(_startQ[ring], QueryCounterTarget.Timestamp);
        }

        public void End(int ring, long cpuStartTicks, long token)
        {
            if (GpuTracked)
            {
                // Marked pending only here, so a scope that is never disposed leaves no pair to
                // read.
                GL.QueryCounter(_endQ[ring], QueryCounterTarget.Timestamp);
                _pending[ring] = true;
            }

            // Converts Stopwatch ticks to milliseconds. Example: at 10,000,000 ticks per second,
            // 25,000 ticks give 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - cpuStartTicks) * 1000.0 / Stopwatch.Frequency;
            CpuMs = Ema(CpuMs, ms);
            LastToken = token;
        }

        public void Harvest(int ring)
        {
            if (!GpuTracked || !_pending[ring])
            {
                return;
            }

            // Cleared before the availability check, so a result that is not ready yet is dropped
            // rather than retried.
            _pending[ring] = false;
            GL.GetQueryObject(_endQ[ring], GetQueryObjectParam.QueryResultAvailable, out int avail);
            if (avail == 0)
            {
                return;
            }

            GL.GetQueryObject(_startQ[ring], GetQueryObjectParam.QueryResult, out long t0);
            GL.GetQueryObject(_endQ[ring], GetQueryObjectParam.QueryResult, out long t1);
            // GL timestamps are in nanoseconds. Example: t1 − t0 = 1,500,000 gives 1.5 ms.
            double ms = (t1 - t0) / 1.0e6;
            // discard negative results
            if (ms >= 0.0)
            {
                GpuMs = Ema(GpuMs, ms);
            }
        }

        private void EnsureQueries()
        {
            if (_startQ != null)
            {
                return;
            }

            _startQ = new int[RingFrames];
            _endQ = new int[RingFrames];
            GL.GenQueries(RingFrames, _startQ);
            GL.GenQueries(RingFrames, _endQ);
        }

        public void DeleteQueries()
        {
            if (_startQ != null)
            {
                // Set to null after deleting, so a second Dispose does nothing and a later
                // BeginGpu would create fresh queries.
                GL.DeleteQueries(RingFrames, _startQ);
                _startQ = null;
            }

            if (_endQ != null)
            {
                GL.DeleteQueries(RingFrames, _endQ);
                _endQ = null;
            }
        }
    }
}

/// <summary>Disposable scope around one measured region (value type; Dispose ends the measurement).</summary>
public readonly struct ProfileScope: IDisposable
{
    private readonly FeatureProfiler.Slot _slot;
    private readonly int _ring;
    private readonly long _cpuStartTicks;
    private readonly long _token;

    internal ProfileScope(FeatureProfiler.Slot slot, int ring, long cpuStartTicks, long token)
    {
        _slot = slot;
        _ring = ring;
        _cpuStartTicks = cpuStartTicks;
        _token = token;
    }

    public void Dispose()
    {
        // A default scope, as returned by Measure when inactive or for an unknown key, has no
        // slot, so Dispose records nothing.
        _slot?.End(_ring, _cpuStartTicks, _token);
    }
}

/// <summary>One profile row for the settings page (immutable snapshot).</summary>
public readonly struct SlotView
{
    public readonly string FeatureId;
    public readonly string Detail;
    public readonly bool GpuTracked;
    public readonly double GpuMs;
    public readonly double CpuMs;

    /// <summary>
    /// Values are copied in, so a row does not change when the profiler updates its slots later.
    /// </summary>
    public SlotView(string featureId, string detail, bool gpuTracked, double gpuMs, double cpuMs)
    {
        FeatureId = featureId;
        Detail = detail;
        GpuTracked = gpuTracked;
        GpuMs = gpuMs;
        CpuMs = cpuMs;
    }
}
