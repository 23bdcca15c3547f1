/*
 * Collects block, chunk and mesh-pool events from any thread into a locked double buffer, and
 * Process drains them once per frame on the calling thread to decide when shadow slots get marked.
 * A change first waits per chunk until a pool edit in that chunk is applied to the terrain index,
 * then marks its box and keeps settling for a short window so later edits mark it again. Waits
 * that see no edit within WaitFrames are marked anyway. Too many queued events drop everything and
 * mark the whole world instead. Optional per-source tallies and per-frame counters record what
 * each change caused.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using IxviBex.Core;
using IxviBex.Features.DynamicShadows.Casting;

namespace IxviBex.Features.DynamicShadows.Scheduling;

/// <summary>
/// Tracks terrain and model changes and marks the shadow slots they touch.
/// A change waits until its chunk's geometry lands (or times out), then stays
/// settling for a short window so further mesh arrivals mark it again.
/// Chunk and pool edits arrive on worker and loader threads, then
/// queue for the main thread.
/// </summary>
internal sealed class GeometryChangeTracker
{
    /// <summary>
    /// Both widths are in blocks and are passed to ChangeBox to pad the changed area.
    /// </summary>
    private const int BlockMargin = 2;
    private const int ChunkMargin = 1;
    /// <summary>
    /// Both windows count Process calls, not time.
    /// </summary>
    private const int WaitFrames = 600;
    private const int SettleFrames = 60;

    private readonly Lock _lock = new();
    private List<Queued> _incoming = [];
    private List<Queued> _processing = [];
    /// <summary>
    /// Once set, every later Enqueue is dropped until Process reads and resets the flag, so a burst
    /// past MaxQueued loses all queued events, not just the excess.
    /// </summary>
    private bool _overflow;
    private const int MaxQueued = 8192;

    /// <summary>
    /// Keyed by the packed chunk cell; read and written only in Process, Land, ExpirePending and
    /// Clear, never under _lock.
    /// </summary>
    private readonly Dictionary<long, Pending> _pending = new();
    private readonly Stack<Pending> _pendingPool = new();
    private readonly List<long> _expired = [];
    /// <summary>
    /// Advanced once per Process; deadlines and settle ends are absolute values of this counter.
    /// </summary>
    private int _frame;

    /// <summary>
    /// These counters are zeroed at the start of every Process, so they describe only the latest
    /// frame.
    /// </summary>
    internal int StatBlockChanges;
    internal int StatChunkChanges;
    internal int StatLanded;
    internal int StatAgain;
    internal int StatTimedOut;
    internal int StatEdits;
    internal int StatMarked;
    internal bool TrackSources
    {
        get => _trackSources;
        // Turning tracking on from off clears old tallies so they start fresh; turning it off
        // keeps them.
        set { if (value && !_trackSources) _sources.Clear(); _trackSources = value; }
    }
    internal Dictionary<Source, SourceTally> Sources => _sources;

    /// <summary>
    /// Overflow uses int.MinValue coordinates as a key that real changes are not expected to
    /// produce.
    /// </summary>
    internal static readonly Source Overflow = new(false, int.MinValue, int.MinValue, int.MinValue);

    private readonly Dictionary<Source, SourceTally> _sources = new();
    private bool _trackSources;

    internal void ClearSources() => _sources.Clear();

    private void Tally(in Source source, int cubes, bool again, bool timedOut)
    {
        // Zero-mark results are skipped, so a source appears only once it has marked at least one
        // slot.
        if (!_trackSources || cubes <= 0) return;
        // A missing key leaves t zeroed, so the first tally starts from a default SourceTally.
        _sources.TryGetValue(source, out var t);
        t.Marks++; t.Cubes += cubes;
        if (again) t.Again++;
        if (timedOut) t.TimedOut++;
        _sources[source] = t;
    }

    internal readonly record struct Source(bool Block, int X, int Y, int Z);

    internal struct SourceTally
    {
        internal int Marks;
        internal int Cubes;
        internal int Again;
        internal int TimedOut;
    }

    private struct Settling
    {
        internal ChangeBox Box;
        internal int Until;
        internal Source Source;
    }

    private sealed class Pending
    {
        internal bool Waiting;
        internal ChangeBox WaitBox;
        internal int Deadline;
        internal Source WaitSource;
        internal int LastMark;
        internal readonly List<Settling> Settling = [];

        internal bool Empty => !Waiting && Settling.Count == 0;

        internal void Reset()
        {
            Waiting = false;
            Settling.Clear();
            LastMark = -1;
        }
    }

    private Pending RentPending()
    {
        // Pooled objects are reused to avoid allocating per chunk; Reset is needed because a
        // returned object may still hold old settling entries.
        var pending = _pendingPool.Count > 0 ? _pendingPool.Pop() : new Pending();
        pending.Reset();
        return pending;
    }

    private void ClearPending()
    {
        foreach (var pending in _pending.Values) _pendingPool.Push(pending);
        _pending.Clear();
    }

    internal int PendingCount => _pending.Count;

    internal void RecordBlock(int x, int y, int z)
    {
        // The arithmetic shift floors toward negative infinity, so block -1 falls in chunk -1, not
        // chunk 0, for 32-block cells.
        var chunk = CellKey.Pack(x >> 5, y >> 5, z >> 5);
        lock (_lock)
            Enqueue(new Queued
            {
                Kind = Kind.Change,
                Precise = true,
                Chunk = chunk,
                Box = ChangeBox.AroundBlock(x, y, z, BlockMargin),
                X = x,
                Y = y,
                Z = z,
            });
    }

    // Reports a changed chunk, for changes without a block coordinate.
    // The chunk is widened by ChunkMargin blocks.
    internal void RecordChunk(int cx, int cy, int cz)
    {
        var chunk = CellKey.Pack(cx, cy, cz);
        lock (_lock)
            Enqueue(new Queued
            {
                Kind = Kind.Change,
                Precise = false,
                Chunk = chunk,
                Box = ChangeBox.AroundChunk(cx, cy, cz, ChunkMargin),
                X = cx,
                Y = cy,
                Z = cz,
            });
    }

    // Pool edits are queued with their chunk; Process applies them to the
    // terrain index and lands any change pending in that chunk.
    internal void RecordEdit(MeshDataPool pool, ModelDataPoolLocation loc, bool added, int cx, int cy, int cz)
    {
        lock (_lock)
            Enqueue(new Queued
            {
                Kind = Kind.Edit,
                Chunk = CellKey.Pack(cx, cy, cz),
                Pool = pool,
                Loc = loc,
                Added = added,
            });
    }

    private void Enqueue(in Queued q)
    {
        // Further events are refused while overflowed because Process will mark everything anyway.
        if (_overflow) return;
        if (_incoming.Count >= MaxQueued)
        {
            _overflow = true;
            _incoming.Clear();
            return;
        }
        _incoming.Add(q);
    }

    private readonly struct Queued
    {
        internal Kind Kind { get; init; }
        // Block changes take precedence over chunk changes as the tally source.
        internal bool Precise { get; init; }
        internal long Chunk { get; init; }
        internal ChangeBox Box { get; init; }
        internal int X { get; init; }
        internal int Y { get; init; }
        internal int Z { get; init; }
        internal MeshDataPool Pool { get; init; }
        internal ModelDataPoolLocation Loc { get; init; }
        internal bool Added { get; init; }
    }

    /// <summary>
    /// A Change starts or widens a wait; an Edit may land the waits of its chunk.
    /// </summary>
    private enum Kind : byte { Change, Edit }

    internal void Process(ChunkRenderer chunks, ShadowSlots slots, TerrainCaster terrain)
    {
        _frame++;
        // Zeroed before handling, so counters reflect this call even when it returns early on
        // overflow.
        StatBlockChanges = StatChunkChanges = StatLanded = StatAgain = StatTimedOut = StatEdits = StatMarked = 0;
        bool overflow;
        lock (_lock)
        {
            (_incoming, _processing) = (_processing, _incoming);
            overflow = _overflow;
            _overflow = false;
        }
        // Without pool edit support no mesh arrival is seen, so changes are
        // marked right away instead of waiting for their geometry.
        var poolEdits = EngineCompat.IsAvailable(ModFeature.ShadowPoolEdits);
        // Resolved before any ApplyIndexEdit below, which runs against the terrain index.
        terrain.ResolveManagers(chunks);

        if (overflow)
        {
            // After an overflow the partial queue, all waits and the terrain index are discarded,
            // and one whole-world mark replaces them.
            _processing.Clear();
            ClearPending();
            terrain.InvalidateIndex();
            var marked = slots.MarkGeometryChanged(ChangeBox.Everything,
                poolEdits ? ShadowSlots.SlotPlan.Cleared : ShadowSlots.SlotPlan.Draw);
            StatMarked += marked;
            Tally(in Overflow, marked, false, false);
            return;
        }

        for (var i = 0; i < _processing.Count; i++)
        {
            var q = _processing[i];
            if (q.Kind == Kind.Change)
            {
                if (q.Precise) StatBlockChanges++; else StatChunkChanges++;
                var src = new Source(q.Precise, q.X, q.Y, q.Z);
                if (!poolEdits)
                {
                    var early = slots.MarkGeometryChanged(q.Box, ShadowSlots.SlotPlan.Draw);
                    StatMarked += early;
                    Tally(in src, early, false, false);
                    continue;
                }
                // All changes in one chunk share a single Pending, so their boxes merge into one
                // mark.
                if (!_pending.TryGetValue(q.Chunk, out var pending))
                {
                    pending = RentPending();
                    _pending[q.Chunk] = pending;
                }
                if (pending.Waiting)
                {
                    pending.WaitBox = pending.WaitBox.Union(q.Box);
                    // A block source replaces a chunk source, but a chunk source never replaces a
                    // block source; among equals the latest wins.
                    if (q.Precise || !pending.WaitSource.Block) pending.WaitSource = src;
                }
                else
                {
                    pending.Waiting = true;
                    pending.WaitBox = q.Box;
                    pending.WaitSource = src;
                }
                // The deadline restarts on each change, e.g. changes at frames 100 and 400 time
                // out at frame 1000, not 700.
                pending.Deadline = _frame + WaitFrames;
            }
            else if (q.Pool is not null && q.Loc is not null
                     && terrain.ApplyIndexEdit(q.Pool, q.Loc, q.Added))
            {
                StatEdits++;
                // A chunk already marked this frame is skipped unless a change
                // is still waiting in it.
                if (_pending.TryGetValue(q.Chunk, out var pending)
                    && (pending.LastMark != _frame || pending.Waiting))
                    Land(pending, slots);
            }
        }
        // Clearing keeps the buffer empty for the next swap.
        _processing.Clear();
        ExpirePending(slots);
    }

    // Marks the waiting change together with the chunk's boxes that are still
    // settling. A waiting change then settles for SettleFrames, so later mesh
    // arrivals in the same chunk mark it again.
    private void Land(Pending p, ShadowSlots slots)
    {
        var any = false;
        // Defaults are placeholders; the any flag guards against using them.
        var box = new ChangeBox();
        var src = new Source();
        if (p.Waiting) { box = p.WaitBox; src = p.WaitSource; any = true; }
        for (var i = 0; i < p.Settling.Count; i++)
        {
            var w = p.Settling[i];
            // An entry settling until frame 260 is still marked at frame 259, while ExpirePending
            // drops it at 260.
            if (_frame < w.Until)
            {
                box = any ? box.Union(w.Box) : w.Box;
                // Without a wait, the source is the last still-settling entry, whose order
                // ExpirePending does not keep.
                if (!p.Waiting) src = w.Source;
                any = true;
            }
        }
        if (!any) return;

        var marked = slots.MarkGeometryChanged(box, ShadowSlots.SlotPlan.Cleared);
        StatMarked += marked;
        // The again flag is set exactly when only settling boxes were marked.
        Tally(in src, marked, !p.Waiting, false);
        if (p.Waiting)
        {
            StatLanded++;
            // Added after the loop, so the box just landed is not unioned in twice.
            p.Settling.Add(new Settling { Box = p.WaitBox, Until = _frame + SettleFrames, Source = p.WaitSource });
            p.Waiting = false;
        }
        else StatAgain++;
        // Lets Process skip a second settling-only mark of this chunk in the same frame.
        p.LastMark = _frame;
    }

    private void ExpirePending(ShadowSlots slots)
    {
        foreach (var (chunk, p) in _pending)
        {
            // A wait that saw no accepted edit by its deadline is marked anyway and counted as
            // timed out.
            if (p.Waiting && _frame >= p.Deadline)
            {
                var marked = slots.MarkGeometryChanged(p.WaitBox, ShadowSlots.SlotPlan.Cleared);
                StatMarked += marked;
                Tally(in p.WaitSource, marked, false, true);
                StatTimedOut++;
                p.Waiting = false;
            }
            var s = p.Settling;
            for (var i = s.Count - 1; i >= 0; i--)
                if (_frame >= s[i].Until) { s[i] = s[^1]; s.RemoveAt(s.Count - 1); }
            // Removal is deferred to _expired because the dictionary cannot change while it is
            // enumerated.
            if (p.Empty) _expired.Add(chunk);
        }
        for (var i = 0; i < _expired.Count; i++)
            if (_pending.Remove(_expired[i], out var pending)) _pendingPool.Push(pending);
        _expired.Clear();
    }

    internal void Clear()
    {
        // Only the producer-side state needs the lock; pending state belongs to the processing
        // thread.
        lock (_lock)
        {
            _incoming.Clear();
            _overflow = false;
        }
        ClearPending();
    }
}
