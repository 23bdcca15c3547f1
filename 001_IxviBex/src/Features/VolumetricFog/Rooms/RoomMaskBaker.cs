/*
 * Works out, on a background worker thread, a per-chunk mask of which air cells near the camera
 * are roofed and walled in, reading only chunks already loaded. The main thread publishes a world
 * and a window of 4×3×4 chunks, queues mask requests and block or chunk changes, and calls Wake;
 * the worker drains those queues, invalidates affected cached masks, and bakes dirty cells nearest
 * the window centre first. Each bake classifies every block by a per-id table, marks cells covered
 * when a roofing block lies within 32 blocks above, then counts closed horizontal directions to
 * pick a mask value. Finished masks, and misses as null, are posted to Results with the generation
 * they were baked under.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using IxviBex.Features.DynamicShadows;

namespace IxviBex.Features.VolumetricFog.Rooms;

/// <summary>
/// Computes each described cell's closure from loaded chunks alone, off the
/// main thread. The main thread only queues requests and changes and picks
/// up finished results.
/// </summary>
internal sealed class RoomMaskBaker : IDisposable
{
    /// <summary>
    /// Coordinates are split into chunks with shifts by 5 and masks by ChunkSize - 1 throughout, so
    /// this must remain 32.
    /// </summary>
    internal const int ChunkSize = 32;
    internal const int ChunksX = 4;
    internal const int ChunksY = 3;
    internal const int ChunksZ = 4;
    internal const int ChunkTexels = ChunkSize * ChunkSize * ChunkSize;

    /// <summary>
    /// How far a wall may sit from a covered cell, in each horizontal
    /// direction, and still enclose it.
    /// </summary>
    internal const int EnclosureReach = 12;

    /// <summary>
    /// How far above a cell a roofing block may sit and still cover it.
    /// Glass counts as roofing: a cell under it is roofed.
    /// </summary>
    internal const int RoofReach = 32;

    /// <summary>Region extent beyond a chunk: doorways in an adjacent wall.</summary>
    private const int RegionXZ = ChunkSize + 2 * EnclosureReach;

    /// <summary>Region extent in height: the chunk's own layers.</summary>
    private const int RegionY = ChunkSize;
    /// <summary>
    /// 56 × 56 × 32 = 100 352 scratch cells, indexed x + 56·(y + 32·z) in region-local coordinates.
    /// </summary>
    private const int RegionCells = RegionXZ * RegionXZ * RegionY;

    /// <summary>
    /// Chunks the classifier reads: the mask's own and the eight around it,
    /// and the same layer above, because a column's roof sits up to
    /// <see cref="RoofReach"/> blocks above it.
    /// </summary>
    private const int ReadX = 3;
    private const int ReadY = 2;
    private const int ReadZ = 3;

    /// <summary>
    /// A described cell drops out of the store a full cache margin beyond the
    /// window.
    /// </summary>
    private const int CacheMarginXZ = 4;
    private const int CacheMarginY = 2;

    /// <summary>
    /// Requests carry the generation they were made under; Drain drops any whose generation differs
    /// from the current world's, except those of a newer published world, which it keeps for that
    /// world's pass.
    /// </summary>
    private readonly ConcurrentQueue<(long Key, int Generation)> _requests = new ConcurrentQueue<(long, int)>();
    private readonly ConcurrentQueue<Change> _changes = new ConcurrentQueue<Change>();
    /// <summary>
    /// Read by the main thread; a Result may belong to an older generation and should be checked
    /// against it.
    /// </summary>
    internal readonly ConcurrentQueue<Result> Results = new ConcurrentQueue<Result>();
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);

    // Touched only by the worker.
    private readonly Dictionary<long, Mask?> _cache = new Dictionary<long, Mask?>();
    /// <summary>
    /// Cells waiting to be baked; TakeNearest removes any that are no longer inside the window.
    /// </summary>
    private readonly HashSet<long> _dirty = new HashSet<long>();
    /// <summary>
    /// Consecutive bake failures per cell, consulted by Retry.
    /// </summary>
    private readonly Dictionary<long, int> _failures = new Dictionary<long, int>();
    /// <summary>
    /// Per chunk: how many block changes are still waiting for a chunk-marked notice, and when the
    /// last one arrived.
    /// </summary>
    private readonly Dictionary<long, (int Count, long Last)> _pairs = new Dictionary<long, (int, long)>();
    private readonly List<long> _scratchKeys = new List<long>();
    /// <summary>
    /// Requests for a newer published world, put back on the queue at the end of Drain.
    /// </summary>
    private readonly List<(long Key, int Generation)> _deferred = new List<(long, int)>();
    /// <summary>
    /// Block id → class bits (Solid, Roof), rebuilt by EnsureClasses.
    /// </summary>
    private byte[] _classes = Array.Empty<byte>();
    /// <summary>
    /// Per-cell classification for the region being baked; layers outside the current box may hold
    /// values from earlier bakes.
    /// </summary>
    private byte[] _cell = Array.Empty<byte>();
    /// <summary>
    /// The 3×2×3 chunk block arrays for one bake, cleared after every bake.
    /// </summary>
    private readonly IChunkBlocks?[] _read = new IChunkBlocks?[ReadX * ReadY * ReadZ];
    /// <summary>
    /// Starts at int.MinValue, so the first published generation always differs and runs Forget.
    /// </summary>
    private int _gen = int.MinValue;

    /// <summary>
    /// The world the class table was built for; cleared by Forget to force a rebuild.
    /// </summary>
    private World? _classWorld;
    private int _readX0, _readY0, _readZ0;
    /// <summary>
    /// World coordinates of region cell (0, 0, 0) for the current bake.
    /// </summary>
    private int _bx, _by, _bz;
    /// <summary>
    /// Bounding box, in region-local coordinates, of covered cells in the chunk's own columns.
    /// </summary>
    private int _minX, _minY, _minZ, _maxX, _maxY, _maxZ;
    /// <summary>
    /// Counts Drain calls so Evict runs only on every 64th.
    /// </summary>
    private int _drains;

    // Published from main: world first, window second. A job stamped for a
    // generation other than the one being read is discarded, unless it is the
    // newly published one's.
    private volatile World? _world;
    private volatile Window? _window;

    /// <summary>
    /// Tracks entries in _changes so Record can enforce MaxQueuedChanges without counting the
    /// queue.
    /// </summary>
    private int _queuedChanges;
    private int _changeOverflow;

    /// <summary>
    /// Set to 1 whenever work arrives; <see cref="Wake"/> takes it and
    /// releases the worker.
    /// </summary>
    private int _signal;

    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>
    /// Read and zeroed by TakeStats on another thread, so every update goes through Interlocked.
    /// </summary>
    private long _statBakes, _statRooms, _statErrors, _statTicks, _statMaxTicks;
    private volatile string? _firstError;

    /// <summary>
    /// Change-queue capacity. Past it, keeping one entry per block is not worth it,
    /// so the queue collapses to one instruction to think about everything: entries
    /// dropped, the mask cache flushed, and the window marked whole.
    /// </summary>
    private const int MaxQueuedChanges = 8192;

    /// <summary>
    /// A failing cell is attempted at most this many times in a row; after that it
    /// stays absent until a change touches it again.
    /// </summary>
    private const int MaxRetries = 3;

    /// <summary>
    /// Block class bits: Solid blocks a wall direction, Roof covers cells below. A block can carry
    /// both (value 3).
    /// </summary>
    private const byte Open = 0, Solid = 1, Roof = 2;
    /// <summary>
    /// Cell classes written to _cell by ClassifyColumn and read by Write and ClosedDirections.
    /// </summary>
    private const byte CellOutdoor = 0, CellCovered = 1, CellSolid = 2;
    /// <summary>
    /// Half of int.MaxValue, so roof - wy cannot overflow even for negative wy, and still exceeds
    /// RoofReach.
    /// </summary>
    private const int NoRoof = int.MaxValue >> 1;

    private static readonly bool GlassIsRoof = true;
    /// <summary>
    /// Half a second: the time a block change keeps waiting for the matching chunk-marked notice.
    /// </summary>
    private static readonly long PairTicks = Stopwatch.Frequency / 2;

    /// <summary>Mask value by number of closed horizontal directions.</summary>
    private static readonly byte[] Ramp = { 0, 0, 0, 0, 0, 0, 128, 255, 255 };

    /// <summary>The eight horizontal steps through the region: ±x, ±z and the diagonals.</summary>
    private static readonly int[] Directions =
    {
        1, -1,
        RegionXZ * RegionY, -RegionXZ * RegionY,
        RegionXZ * RegionY + 1, -RegionXZ * RegionY + 1,
        RegionXZ * RegionY - 1, -RegionXZ * RegionY - 1,
    };

    /// <summary>
    /// One queued change: a block position with its previous id, or a chunk position for the chunk
    /// kinds, where OldId is -1.
    /// </summary>
    private readonly struct Change
    {
        internal readonly ChangeKind Kind;
        internal readonly int X, Y, Z;
        internal readonly int OldId;

        public Change(ChangeKind kind, int x, int y, int z, int oldId)
        {
            Kind = kind; X = x; Y = y; Z = z; OldId = oldId;
        }
    }

    private enum ChangeKind : byte { Block, ChunkMarked, ChunkLoaded }

    /// <summary>
    /// Immutable snapshot of a world's map and block list. A new instance is published whenever the
    /// generation changes.
    /// </summary>
    internal sealed class World
    {
        internal readonly int Generation;
        internal readonly ClientWorldMap Map;
        internal readonly IList<Block> Blocks;

        public World(int generation, ClientWorldMap map, IList<Block> blocks)
        {
            Generation = generation; Map = map; Blocks = blocks;
        }
    }

    /// <summary>
    /// The 4×3×4 chunk window, anchored at its lowest chunk coordinates.
    /// </summary>
    internal sealed class Window
    {
        internal readonly int X0, Y0, Z0;

        public Window(int x0, int y0, int z0)
        {
            X0 = x0; Y0 = y0; Z0 = z0;
        }

        internal bool Contains(int cx, int cy, int cz)
        {
            // The unsigned cast turns a negative offset into a huge value, so each comparison
            // checks both bounds at once.
            return (uint)(cx - X0) < ChunksX && (uint)(cy - Y0) < ChunksY && (uint)(cz - Z0) < ChunksZ;
        }

        /// <summary>Whether a cached mask is worth keeping: the window plus the margin.</summary>
        internal bool Keeps(int cx, int cy, int cz)
        {
            // The margin shifts the offset before the unsigned check. Example: with X0 = 10, cx =
            // 6 gives 0 and is kept, cx = 5 wraps and is dropped, cx = 17 gives 11 < 12 and is
            // kept, and cx = 18 is dropped.
            return (uint)(cx - X0 + CacheMarginXZ) < ChunksX + 2u * CacheMarginXZ
                && (uint)(cy - Y0 + CacheMarginY) < ChunksY + 2u * CacheMarginY
                && (uint)(cz - Z0 + CacheMarginXZ) < ChunksZ + 2u * CacheMarginXZ;
        }
    }

    /// <summary>
    /// A baked mask: ChunkTexels bytes indexed x + 32·(y + 32·z), with its fingerprint.
    /// </summary>
    internal sealed class Mask
    {
        internal readonly byte[] Data;
        internal readonly ulong Hash;
        /// <summary>
        /// Inclusive chunk-local bounds of the non-zero texels.
        /// </summary>
        internal readonly int MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public Mask(byte[] data, ulong hash, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            Data = data; Hash = hash;
            MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }
    }

    internal sealed class Result
    {
        internal long Key;
        internal int ChunkX, ChunkY, ChunkZ;
        internal int Generation;
        /// <summary>Null when the cell has no closure: the miss is the result.</summary>
        internal Mask? Mask;
    }

    /// <summary>
    /// Called from main. Null parks the worker, which then forgets its state. A non-null world
    /// starts the worker once.
    /// </summary>
    internal void Publish(World? world)
    {
        _world = world;

        if (world != null && _thread == null)
        {
            _thread = new Thread(Run)
            {
                IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "IxviBex room mask",
            };
            _thread.Start();
        }

        // Wakes the worker directly rather than through _signal, so a new or cleared world is
        // noticed at once.
        _wake.Set();
    }

    internal void MoveWindow(Window? window)
    {
        _window = window;
        // Only raises the signal; the worker sees the new window after the next Wake.
        Interlocked.Exchange(ref _signal, 1);
    }

    internal void Request(long key, int generation)
    {
        _requests.Enqueue((key, generation));
        Interlocked.Exchange(ref _signal, 1);
    }

    internal void RecordBlock(int x, int y, int z, int oldId)
    {
        Record(new Change(ChangeKind.Block, x, y, z, oldId));
    }

    internal void RecordChunk(int cx, int cy, int cz, bool loaded)
    {
        Record(new Change(loaded ? ChangeKind.ChunkLoaded : ChangeKind.ChunkMarked, cx, cy, cz, -1));
    }

    private void Record(Change change)
    {
        if (_world == null) return;

        // A change over the cap is undone and replaced by the overflow flag, which Drain turns
        // into a full window repaint.
        if (Interlocked.Increment(ref _queuedChanges) > MaxQueuedChanges)
        {
            Interlocked.Decrement(ref _queuedChanges);
            Interlocked.Exchange(ref _changeOverflow, 1);
        }
        else
        {
            _changes.Enqueue(change);
        }

        Interlocked.Exchange(ref _signal, 1);
    }

    /// <summary>
    /// Main-thread nudge: if anything signalled work since the last call, the
    /// signal is taken and the worker woken; otherwise this costs nothing.
    /// </summary>
    internal void Wake()
    {
        if (Interlocked.Exchange(ref _signal, 0) != 0) _wake.Set();
    }

    internal (long Baked, long Rooms, long Errors, double TotalMs, double MaxMs) TakeStats()
    {
        long baked = Interlocked.Exchange(ref _statBakes, 0);
        long rooms = Interlocked.Exchange(ref _statRooms, 0);
        long errors = Interlocked.Exchange(ref _statErrors, 0);
        long ticks = Interlocked.Exchange(ref _statTicks, 0);
        long max = Interlocked.Exchange(ref _statMaxTicks, 0);
        // Converts Stopwatch ticks to milliseconds. At 10 000 000 ticks per second, 25 000 ticks
        // read as 2.5 ms.
        double toMs = 1000d / Stopwatch.Frequency;
        return (baked, rooms, errors, ticks * toMs, max * toMs);
    }

    internal string? TakeFirstError()
    {
        string? error = _firstError;
        // Returns null when no error has been recorded.
        if (string.IsNullOrEmpty(error)) return null;
        _firstError = "";
        return error;
    }

    public void Dispose()
    {
        _stop = true;
        _world = null;
        _wake.Set();

        // Join briefly before tearing down _wake. A worker parked in
        // WaitOne wakes on Set and exits on the _stop check; one stuck
        // inside a bake gets two seconds, and then the still-live event is
        // left to the GC.
        if (_thread == null || _thread.Join(2000)) _wake.Dispose();
        _thread = null;
    }

    private void Run()
    {
        while (!_stop)
        {
            try
            {
                // Woken by Publish, Dispose or Wake; several sets before a wait are served by one
                // pass.
                _wake.WaitOne();
                if (_stop) break;

                World? world = _world;

                // Without a world, all worker state is dropped, and the worker waits again.
                if (world == null)
                {
                    Forget();
                    continue;
                }

                // A new generation invalidates every cached mask, dirty mark and pending change.
                if (world.Generation != _gen)
                {
                    Forget();
                    _gen = world.Generation;
                }

                // The class table is refreshed before Drain, because ClassChanged compares through
                // it.
                EnsureScratch();
                EnsureClasses(world);
                Drain(world);

                // One signal drives every described cell to a result. A spurious wake is
                // Drain's empty return, nothing more.
                while (!_stop && ReferenceEquals(_world, world) && TakeNearest(out long key))
                {
                    // Drain runs after every bake, so requests and changes that arrive during a
                    // long pass are handled between bakes. A republished world ends the pass at
                    // once.
                    Bake(world, key);
                    Drain(world);
                }
            }
            catch (Exception e)
            {
                // Whatever escapes here would kill the thread and freeze rooms: count it
                // and keep the first message.
                if (_stop) break;
                NoteError(e);
            }
        }
    }

    private void EnsureScratch()
    {
        if (_cell.Length != RegionCells) _cell = new byte[RegionCells];
    }

    private void Forget()
    {
        // Everything a superseded world's classification depends on is stale
        // for the next one.
        _cache.Clear();
        _dirty.Clear();
        _failures.Clear();
        _pairs.Clear();

        // Queued requests are kept: Drain filters them by generation.
        while (_changes.TryDequeue(out _)) { }
        Interlocked.Exchange(ref _queuedChanges, 0);
        Interlocked.Exchange(ref _changeOverflow, 0);

        _classWorld = null;
    }

    private void NoteError(Exception e)
    {
        Interlocked.Increment(ref _statErrors);
        if (_firstError == null) _firstError = e.GetType().Name + ": " + e.Message;
    }

    private void Drain(World world)
    {
        while (_requests.TryDequeue(out var request))
        {
            // A request from another generation is dropped without a result, unless it belongs to
            // a newer published world, in which case it waits for that world's pass.
            if (request.Generation != world.Generation)
            {
                if (_world?.Generation == request.Generation) _deferred.Add(request);
                continue;
            }

            // A cached null is a real entry, so a known miss is answered at once without rebaking.
            if (_cache.TryGetValue(request.Key, out Mask? mask)) Emit(world, request.Key, mask);
            else _dirty.Add(request.Key);
        }

        foreach (var deferred in _deferred) _requests.Enqueue(deferred);
        _deferred.Clear();

        Window? window = _window;

        // Overflow also drops the change-pair bookkeeping, since the repaint covers any chunk
        // notice still expected.
        if (Interlocked.Exchange(ref _changeOverflow, 0) != 0)
        {
            // Too many changes to follow one by one: one window repaint
            // replaces per-block reclassification.
            _changes.Clear();
            Interlocked.Exchange(ref _queuedChanges, 0);
            _cache.Clear();
            _pairs.Clear();
            if (window != null) MarkWindow(window);
        }

        // One timestamp for the whole batch, so every pair in it is aged against the same moment.
        long now = Stopwatch.GetTimestamp();

        while (_changes.TryDequeue(out var c))
        {
            Interlocked.Decrement(ref _queuedChanges);

            switch (c.Kind)
            {
                case ChangeKind.Block:
                    // Remembered against its chunk: the chunk-marked notice that
                    // follows a block change within PairTicks is already covered.
                    long chunk = CellKey.Pack(c.X >> 5, c.Y >> 5, c.Z >> 5);
                    // A missing entry reads as (0, 0), so the first change in a chunk stores count
                    // 1.
                    _pairs.TryGetValue(chunk, out var pair);
                    _pairs[chunk] = (pair.Count + 1, now);
                    // A change that keeps the class, such as one solid block swapped for another,
                    // invalidates nothing.
                    if (ClassChanged(world, c)) Invalidate(window, c.X, c.Y, c.Z, c.X, c.Y, c.Z);
                    break;

                case ChangeKind.ChunkMarked:
                    long marked = CellKey.Pack(c.X, c.Y, c.Z);

                    // Each recent block change absorbs one chunk-marked notice for its chunk. Two
                    // changes within half a second absorb the next two notices.
                    if (_pairs.TryGetValue(marked, out var first) && now - first.Last < PairTicks)
                    {
                        // Only the count drops; the timestamp of the last change is kept, so the
                        // half-second window is unchanged.
                        if (first.Count > 1) _pairs[marked] = (first.Count - 1, first.Last);
                        else _pairs.Remove(marked);
                    }
                    else
                    {
                        InvalidateChunk(window, c.X, c.Y, c.Z);
                    }

                    break;

                default:
                    // A freshly loaded chunk is always treated as changed.
                    InvalidateChunk(window, c.X, c.Y, c.Z);
                    break;
            }
        }

        // Pairs older than PairTicks are expired. A later chunk notice for those chunks then
        // invalidates in full.
        if (_pairs.Count > 0)
        {
            _scratchKeys.Clear();
            foreach (KeyValuePair<long, (int Count, long Last)> pair in _pairs)
                if (now - pair.Value.Last >= PairTicks) _scratchKeys.Add(pair.Key);
            foreach (long key in _scratchKeys) _pairs.Remove(key);
        }

        // Evicting on every request would scan the whole cache each time.
        if (window != null && ++_drains % 64 == 0) Evict(window);
    }

    /// <summary>
    /// Whether a block change could alter the class the classifier sees. An old id
    /// below zero means unknown, and a chunk that cannot be read counts as changed.
    /// </summary>
    private bool ClassChanged(World world, in Change c)
    {
        // Changes recorded without a previous id are always treated as changed.
        if (c.OldId < 0) return true;

        try
        {
            int cx = c.X >> 5, cy = c.Y >> 5, cz = c.Z >> 5;

            // An invalid, missing or disposed chunk cannot be compared, so the change counts.
            IWorldChunk? chunk = world.Map.IsValidChunkPos(cx, cy, cz) ? world.Map.GetChunk(cx, cy, cz) : null;
            if (chunk == null || chunk.Disposed) return true;

            int now = 0;

            // An empty chunk reads as id 0, which always classifies as Open.
            if (!chunk.Empty)
            {
                chunk.Unpack_ReadOnly();

                // Chunk block index is y·1024 + z·32 + x in chunk-local coordinates.
                now = chunk.Data.GetBlockId(
                    ((c.Y & (ChunkSize - 1)) * ChunkSize + (c.Z & (ChunkSize - 1))) * ChunkSize + (c.X & (ChunkSize - 1)),
                    0);
            }

            return ClassOf(c.OldId) != ClassOf(now);
        }
        catch (Exception)
        {
            return true;
        }
    }

    private byte ClassOf(int id)
    {
        // The unsigned cast sends negative ids and ids beyond the table to Open.
        uint i = (uint)id;
        return i < (uint)_classes.Length ? _classes[id] : Open;
    }

    private void Invalidate(Window? window, int x0, int y0, int z0, int x1, int y1, int z1)
    {
        // A block can close walls up to EnclosureReach away horizontally, and roof cells up to
        // RoofReach below but none above. So the box widens sideways and downward only. Example: a
        // block at (100, 40, 5) touches chunk x 2..3, y 0..1 and z -1..0, eight cells.
        int cx0 = (x0 - EnclosureReach) >> 5, cx1 = (x1 + EnclosureReach) >> 5;
        int cy0 = (y0 - RoofReach) >> 5, cy1 = y1 >> 5;
        int cz0 = (z0 - EnclosureReach) >> 5, cz1 = (z1 + EnclosureReach) >> 5;

        for (int cz = cz0; cz <= cz1; cz++)
            for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    long key = CellKey.Pack(cx, cy, cz);

                    // Dropped regardless: the next request bakes it again.
                    _cache.Remove(key);

                    // Only cells in the window are rebaked now; the rest wait
                    // for a request.
                    if (window != null && window.Contains(cx, cy, cz)) _dirty.Add(key);
                }
    }

    private void InvalidateChunk(Window? window, int cx, int cy, int cz)
    {
        // The chunk's whole block box, widened by Invalidate as for a single block.
        int x0 = cx * ChunkSize, y0 = cy * ChunkSize, z0 = cz * ChunkSize;
        Invalidate(window, x0, y0, z0, x0 + ChunkSize - 1, y0 + ChunkSize - 1, z0 + ChunkSize - 1);
    }

    private void MarkWindow(Window window)
    {
        // All 48 window cells are marked dirty.
        for (int dz = 0; dz < ChunksZ; dz++)
            for (int dy = 0; dy < ChunksY; dy++)
                for (int dx = 0; dx < ChunksX; dx++)
                    _dirty.Add(CellKey.Pack(window.X0 + dx, window.Y0 + dy, window.Z0 + dz));
    }

    /// <summary>
    /// Bounds the cache to the window plus <see cref="CacheMarginXZ"/>/
    /// <see cref="CacheMarginY"/>. Without it the camera's whole history
    /// stays in memory.
    /// </summary>
    private void Evict(Window window)
    {
        _scratchKeys.Clear();

        // Cached masks survive to the window plus margin; failure counts only to the window
        // itself.
        foreach (long key in _cache.Keys)
        {
            CellKey.Unpack(key, out int cx, out int cy, out int cz);
            if (!window.Keeps(cx, cy, cz)) _scratchKeys.Add(key);
        }

        foreach (long key in _scratchKeys) _cache.Remove(key);

        // Failures are bounded the same way, to the window itself.
        _scratchKeys.Clear();

        foreach (long key in _failures.Keys)
        {
            CellKey.Unpack(key, out int cx, out int cy, out int cz);
            if (!window.Contains(cx, cy, cz)) _scratchKeys.Add(key);
        }

        foreach (long key in _scratchKeys) _failures.Remove(key);
    }

    private bool TakeNearest(out long key)
    {
        // Dirty cells outside the window are discarded here, to be rebaked only on a later
        // request.
        key = 0;
        Window? window = _window;
        if (window == null || _dirty.Count == 0) return false;

        // Window centre in doubled chunk units. ChunksY is 3, so the real centre lies on a
        // half-chunk; doubling keeps it an integer.
        int ax = window.X0 * 2 + ChunksX;
        int ay = window.Y0 * 2 + ChunksY;
        int az = window.Z0 * 2 + ChunksZ;

        long pick = 0;
        int distance = int.MaxValue;

        // Stage, then remove — never the set you enumerate.
        _scratchKeys.Clear();

        foreach (long dirty in _dirty)
        {
            CellKey.Unpack(dirty, out int cx, out int cy, out int cz);

            if (!window.Contains(cx, cy, cz))
            {
                _scratchKeys.Add(dirty);
                continue;
            }

            // Doubled units: distance from the window's centre.
            int d = Math.Abs(2 * cx + 1 - ax) + Math.Abs(2 * cy + 1 - ay) + Math.Abs(2 * cz + 1 - az);
            // Manhattan distance. Example: for a window at (10, 0, 10), centre (24, 3, 24), cell
            // (11, 1, 11) scores 2 and (10, 0, 10) scores 8. Ties keep the first key enumerated.
            if (d < distance) { distance = d; pick = dirty; }
        }

        foreach (long stale in _scratchKeys) _dirty.Remove(stale);
        // Every dirty cell was outside the window, so nothing is baked.
        if (distance == int.MaxValue) return false;

        _dirty.Remove(pick);
        key = pick;
        return true;
    }

    private void Emit(World world, long key, Mask? mask)
    {
        // Results carry unpacked coordinates and the world's generation, so the consumer needs no
        // decoding.
        CellKey.Unpack(key, out int cx, out int cy, out int cz);

        Results.Enqueue(new Result
        {
            Key = key, ChunkX = cx, ChunkY = cy, ChunkZ = cz, Generation = world.Generation, Mask = mask,
        });
    }

    /// <summary>
    /// Rebuilt whenever the world object or the block count changes; masks
    /// classified under the old table are dropped.
    /// </summary>
    private void EnsureClasses(World world)
    {
        IList<Block> blocks = world.Blocks;
        // Rebuilt for a new world object, or when the block list has grown or shrunk.
        if (ReferenceEquals(_classWorld, world) && _classes.Length == blocks.Count) return;

        byte[] classes = new byte[blocks.Count];
        // Id 0 is left at zero, which is Open.
        for (int id = 1; id < classes.Length; id++) classes[id] = ClassOf(blocks[id]);

        _classes = classes;
        _classWorld = world;

        // Classified under another mapping; every blocking class can move.
        _cache.Clear();
    }

    private static byte ClassOf(Block block)
    {
        // Liquids, air, leaves and fire never close or cover anything.
        if (block == null || block.Id == 0 || block.IsLiquid()
            || block.BlockMaterial == EnumBlockMaterial.Air
            || block.BlockMaterial == EnumBlockMaterial.Leaves
            || block.BlockMaterial == EnumBlockMaterial.Fire)
            return Open;

        // Blocks with no collision box are passable, so they are Open.
        var boxes = block.CollisionBoxes;
        if (boxes == null || boxes.Length == 0) return Open;

        if (block.BlockMaterial == EnumBlockMaterial.Glass && !GlassIsRoof) return Solid;

        // "-grown" blocks close a wall but roof nothing.
        if (block.Code?.Path.Contains("-grown", StringComparison.Ordinal) == true)
            return Solid;

        // Everything else, glass included while GlassIsRoof holds, both walls and roofs.
        return Solid | Roof;
    }

    private void Bake(World world, long key)
    {
        // Time is measured across the whole bake, failure path included.
        long start = Stopwatch.GetTimestamp();

        try
        {
            CellKey.Unpack(key, out int cx, out int cy, out int cz);
            Mask? mask = null;

            // An invalid chunk position is cached as a miss, with nothing read.
            if (world.Map.IsValidChunkPos(cx, cy, cz))
            {
                PrepareRegion(world, cx, cy, cz);
                mask = BakeMask(cx, cy, cz);
            }

            // A null mask is cached too, so repeat requests for an open cell are answered from
            // Drain.
            _cache[key] = mask;
            // A success ends the failure streak.
            _failures.Remove(key);
            if (mask != null) Interlocked.Increment(ref _statRooms);
            Emit(world, key, mask);
        }
        catch (Exception e)
        {
            NoteError(e);
            // The exception is counted, and the cell is queued again while retries remain.
            Retry(key);
        }
        finally
        {
            // Clears the chunk references so they are not held between bakes.
            Array.Clear(_read);

            long ticks = Stopwatch.GetTimestamp() - start;
            Interlocked.Increment(ref _statBakes);
            Interlocked.Add(ref _statTicks, ticks);

            // A lock-free maximum: retried until the stored value is already at least this bake's
            // ticks, or the exchange succeeds.
            long seen;
            do
            {
                seen = Interlocked.Read(ref _statMaxTicks);
            }
            while (ticks > seen && Interlocked.CompareExchange(ref _statMaxTicks, ticks, seen) != seen);
        }
    }

    private void Retry(long key)
    {
        _failures.TryGetValue(key, out int count);

        // Three failures in a row stop the retries: counts 0 and 1 re-queue the cell, and the
        // third failure drops the record without re-queueing.
        if (count + 1 >= MaxRetries)
        {
            _failures.Remove(key);
            return;
        }

        _failures[key] = count + 1;
        // Back in the dirty set, the cell competes with the rest in TakeNearest.
        _dirty.Add(key);
    }

    private void PrepareRegion(World world, int cx, int cy, int cz)
    {
        // The read grid spans x and z one chunk either side, and y from the mask's own layer to
        // the one above.
        _readX0 = cx - 1;
        _readY0 = cy;
        _readZ0 = cz - 1;

        for (int dz = 0; dz < ReadZ; dz++)
            for (int dy = 0; dy < ReadY; dy++)
                for (int dx = 0; dx < ReadX; dx++)
                {
                    int x = _readX0 + dx, y = _readY0 + dy, z = _readZ0 + dz;

                    IWorldChunk? chunk = world.Map.IsValidChunkPos(x, y, z) ? world.Map.GetChunk(x, y, z) : null;
                    IChunkBlocks? blocks = null;

                    // Missing, disposed or empty chunks stay null, and their blocks read as class
                    // 0.
                    if (chunk != null && !chunk.Disposed && !chunk.Empty)
                    {
                        chunk.Unpack_ReadOnly();
                        blocks = chunk.Data;
                    }

                    _read[ReadIndex(dx, dy, dz)] = blocks;
                }
    }

    private static int ReadIndex(int dx, int dy, int dz)
    {
        // x fastest, then y, then z, so ClassifyColumn reaches the layer above by adding ReadX.
        return dx + ReadX * (dy + ReadY * dz);
    }

    /// <summary>
    /// Classifies the chunk's own columns, then the ring of columns within
    /// <see cref="EnclosureReach"/> of the covered ones, and writes the mask:
    /// a covered cell gets a value by how many of the eight horizontal
    /// directions are closed by a solid block or a full reach of cover.
    /// </summary>
    private Mask? BakeMask(int cx, int cy, int cz)
    {
        // The own chunk and the one above.
        if (_read[ReadIndex(1, 0, 1)] == null && _read[ReadIndex(1, 1, 1)] == null) return null;

        // Region origin: the chunk's own columns occupy local x and z from 12 to 43, with a
        // 12-wide margin on each side.
        _bx = cx * ChunkSize - EnclosureReach;
        _by = cy * ChunkSize;
        _bz = cz * ChunkSize - EnclosureReach;

        // Any covered cell shrinks the minima and raises the maxima; _maxX still below zero means
        // none was found.
        _minX = _minY = _minZ = int.MaxValue;
        _maxX = _maxY = _maxZ = -1;

        for (int lz = EnclosureReach; lz < EnclosureReach + ChunkSize; lz++)
            for (int lx = EnclosureReach; lx < EnclosureReach + ChunkSize; lx++)
                ClassifyColumn(lx, lz, 0, true);

        // No covered cell in the chunk's own columns means no mask.
        if (_maxX < 0) return null;

        // The ring around the covered box, down to its lowest covered layer.
        for (int lz = _minZ - EnclosureReach; lz <= _maxZ + EnclosureReach; lz++)
            for (int lx = _minX - EnclosureReach; lx <= _maxX + EnclosureReach; lx++)
            {
                // The chunk's own columns were classified in full above; only the surrounding ring
                // is added here.
                if (lx >= EnclosureReach && lx < EnclosureReach + ChunkSize && lz >= EnclosureReach && lz < EnclosureReach + ChunkSize) continue;

                // Ring columns are classified from the box's lowest covered layer up.
                // ClosedDirections only steps horizontally, so lower layers are never read.
                ClassifyColumn(lx, lz, _minY, false);
            }

        // The box lies within 12..43 and the ring within 0..55, so every step Write takes from a
        // covered cell lands on a classified cell inside the region.
        return Write();
    }

    private void ClassifyColumn(int lx, int lz, int bottom, bool track)
    {
        byte[] classes = _classes;
        byte[] cell = _cell;

        // World column coordinates; the read grid and the chunk plane index both come from these.
        int wx = _bx + lx, wz = _bz + lz;
        // Index of the column's chunk in the lower read layer.
        int read = ReadIndex((wx >> 5) - _readX0, 0, (wz >> 5) - _readZ0);
        // Position within a chunk layer, z·32 + x.
        int plane = (wz & (ChunkSize - 1)) * ChunkSize + (wx & (ChunkSize - 1));
        // Region index of the column's bottom cell; each layer up adds RegionXZ.
        int at = lx + RegionXZ * RegionY * lz;

        // Walking down from the top of the chunk above: the lowest roofing
        // block seen so far covers whatever lies within RoofReach beneath it.
        int roof = NoRoof;
        // Walking downward, the first covered layer found is the column's highest, the last its
        // lowest.
        int minY = -1, maxY = -1;

        // Starts at the top of the layer above, so any roof up to RoofReach over the own layer is
        // seen.
        for (int wy = _by + ChunkSize - 1 + ChunkSize; wy >= _by + bottom; wy--)
        {
            // Layer 0 or 1 of the read grid, selected from wy.
            IChunkBlocks? chunk = _read[read + ReadX * ((wy >> 5) - _readY0)];
            byte value = 0;

            if (chunk != null) { int id = chunk.GetBlockId((wy & (ChunkSize - 1)) * ChunkSize * ChunkSize + plane, 0); if ((uint)id < (uint)classes.Length) value = classes[id]; }

            int ly = wy - _by;

            if (ly < ChunkSize)
            {
                // A cell is covered when the nearest roofing block above is at most RoofReach
                // higher. Example: roof at 70, cell at 40 gives 30 and is covered, cell at 37
                // gives 33 and is outdoor.
                byte cls = (value & Solid) != 0 ? CellSolid : roof - wy <= RoofReach ? CellCovered : CellOutdoor;
                cell[at + RegionXZ * ly] = cls;

                if (cls == CellCovered)
                {
                    // Only the first covered cell sets the top of the column's range.
                    if (maxY < 0) maxY = ly;
                    minY = ly;
                }
            }

            // Updated after the cell is classified, so a block never roofs itself.
            if ((value & Roof) != 0) roof = wy;
        }

        // Ring columns never grow the box.
        if (!track || maxY < 0) return;

        // The box grows to cover every covered cell of the chunk's own columns.
        if (lx < _minX) _minX = lx;
        if (lx > _maxX) _maxX = lx;
        if (lz < _minZ) _minZ = lz;
        if (lz > _maxZ) _maxZ = lz;
        if (minY < _minY) _minY = minY;
        if (maxY > _maxY) _maxY = maxY;
    }

    private Mask? Write()
    {
        // Allocated only when a texel gets a non-zero value, so an all-zero result costs no
        // buffer.
        byte[]? data = null;
        byte[] cell = _cell;

        // Texel bounds are tracked apart from the covered box, which may hold cells that end up
        // zero.
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = -1, maxY = -1, maxZ = -1;

        for (int z = _minZ; z <= _maxZ; z++)
            for (int y = _minY; y <= _maxY; y++)
            {
                // Region index of the row's x = 0 cell.
                int row = RegionXZ * (y + RegionY * z);
                // Mask texel for region x is at + x, that is (x - 12) + 32·y + 1024·(z - 12).
                int at = ChunkSize * (y + ChunkSize * (z - EnclosureReach)) - EnclosureReach;

                for (int x = _minX; x <= _maxX; x++)
                {
                    int c = row + x;
                    if (cell[c] != CellCovered) continue;

                    // Six closed directions give 128, seven or eight give 255, and five or fewer
                    // give 0.
                    byte value = Ramp[ClosedDirections(cell, c)];
                    if (value == 0) continue;

                    // Created at the first non-zero texel; every other texel keeps zero.
                    data ??= new byte[ChunkTexels];
                    data[at + x] = value;

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }
            }

        // Covered cells existed, but none was enclosed enough.
        if (data == null) return null;

        // Bounds are converted from region-local to chunk-local x and z; y is already chunk-local.
        return new Mask(data, Hash(data), minX - EnclosureReach, minY,
            minZ - EnclosureReach, maxX - EnclosureReach, maxY, maxZ - EnclosureReach);
    }

    private static int ClosedDirections(byte[] cell, int c)
    {
        // count holds closed directions, and sides holds open ones.
        int count = 0, sides = 0;

        foreach (int step in Directions)
        {
            // A direction is closed by a solid block within reach or by a
            // full reach of covered cells; the third open one ends the count.
            int at = c;
            int dist = 0;
            // A run of covered cells continues the walk; each covered step is counted toward the
            // reach.
            while (dist < EnclosureReach)
            {
                at += step;
                // Every step reads a cell classified in this bake, since walks start inside the
                // covered box and go at most 12 cells into the ring.
                byte ahead = cell[at];
                if (ahead == CellCovered) { dist++; continue; }
                if (ahead == CellSolid) { count++; break; }
                // With three sides open, at most five can close, which Ramp maps to 0. Stopping
                // early therefore never changes the value.
                if (++sides == 3) return count;
                break;
            }

            // A full reach of covered cells closes the direction as surely as a wall.
            if (dist == EnclosureReach) count++;
        }

        return count;
    }

    /// <summary>
    /// Change fingerprint, not a security hash: FNV-1a over the texels as
    /// 64-bit words — eight times fewer multiplies than byte by byte. The
    /// renderer dedups identical uploads by it.
    /// </summary>
    private static ulong Hash(byte[] data)
    {
        // The standard 64-bit FNV offset basis and prime.
        ulong hash = 0xCBF29CE484222325;

        // 32 768 bytes read as 4 096 words; ChunkTexels is a multiple of 8, so no tail bytes are
        // left over.
        ReadOnlySpan<ulong> words = MemoryMarshal.Cast<byte, ulong>((ReadOnlySpan<byte>)data);
        foreach (ulong word in words) hash = (hash ^ word) * 1099511628211ul;
        return hash;
    }
}
