/*
 * Bakes, on a background worker thread, the block light of the emitters that get no shadow cube
 * into one 32³ RGBA8 chunk volume per request. The main thread publishes a world and a window of
 * chunks, queues requests and block or chunk changes; the worker drops stale requests, turns
 * changes into rebakes of the requested chunks within reach, and bakes them. A bake seeds every
 * unshadowed emitter within reach of the chunk (from the chunks' light-position index) and spreads
 * its light outward one level per block through cells that let light through, keeping per texel
 * the brightest colour any emitter gives it. Finished volumes, and unlit chunks as null, are posted
 * to Results with the generation they were baked under; the consumer hands them back with Return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using IxviBex.Features.DynamicShadows.Lights;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Shading
{
    internal sealed class UnshadowedLightBaker : IDisposable
    {
        private const int ChunkSize = 32;
        private const int ChunkTexels = ChunkSize * ChunkSize * ChunkSize;
        /// <summary>The farthest an emitter's light spreads, in blocks; the same cap the placed scanner uses.</summary>
        private const int MaxReach = 25;
        /// <summary>Chunks around a requested one whose emitters can reach it.</summary>
        private const int ReachChunks = (MaxReach + ChunkSize - 1) / ChunkSize;
        /// <summary>Absorption at or above this stops the spread, as an opaque block does.</summary>
        private const int OpaqueAbsorption = 32;
        private const int MaxRetries = 3;

        private readonly ConcurrentQueue<(long Key, int Generation)> _requests = new ConcurrentQueue<(long, int)>();
        private readonly ConcurrentQueue<(int X, int Y, int Z, bool Chunk)> _changes = new ConcurrentQueue<(int, int, int, bool)>();
        private readonly ConcurrentBag<byte[]> _buffers = new ConcurrentBag<byte[]>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        /// <summary>Read by the main thread; a result may belong to an older generation.</summary>
        internal readonly ConcurrentQueue<Result> Results = new ConcurrentQueue<Result>();

        // Touched only by the worker: the keys requested under the current generation, and those owed a bake.
        private readonly HashSet<long> _requested = new HashSet<long>();
        private readonly HashSet<long> _dirty = new HashSet<long>();
        private readonly Dictionary<long, int> _failures = new Dictionary<long, int>();
        private readonly Queue<(int X, int Y, int Z, int Level)> _open = new Queue<(int, int, int, int)>();
        private readonly Dictionary<long, int> _reached = new Dictionary<long, int>();
        private readonly BlockPos _pos = new BlockPos(0, 0, 0);
        private int _gen = int.MinValue;

        private volatile World? _world;
        private volatile Window? _window;
        private Thread? _thread;
        private volatile bool _stop;

        private long _statBakes, _statLit, _statSeeded, _statFailedSeeds, _statTicks, _statMaxTicks;
        private volatile string? _firstError;

        /// <summary>Snapshot of what a bake reads, published again whenever the generation changes.</summary>
        internal sealed class World
        {
            internal readonly int Generation;
            internal readonly ClientWorldMap Map;
            internal readonly IList<Block> Blocks;
            internal readonly IBlockAccessor LockFree;
            /// <summary>Every placed emitter is unshadowed (placed shadows off), not only those the shadow pass skips.</summary>
            internal readonly bool AllPlacedUnshadowed;

            public World(int generation, ClientWorldMap map, IList<Block> blocks, IBlockAccessor lockFree, bool allPlacedUnshadowed)
            {
                Generation = generation; Map = map; Blocks = blocks; LockFree = lockFree; AllPlacedUnshadowed = allPlacedUnshadowed;
            }
        }

        /// <summary>The chunk window, anchored at its lowest chunk coordinates.</summary>
        internal sealed class Window
        {
            internal readonly int X0, Y0, Z0;

            public Window(int x0, int y0, int z0)
            {
                X0 = x0; Y0 = y0; Z0 = z0;
            }
        }

        internal sealed class Result
        {
            internal long Key;
            internal int ChunkX, ChunkY, ChunkZ;
            internal int Generation;
            /// <summary>ChunkTexels RGBA texels indexed x + 32·(y + 32·z), or null when no light reaches the chunk.</summary>
            internal byte[]? Data;
            internal ulong Hash;
        }

        /// <summary>Null parks the worker, which then forgets its state; a world starts it once.</summary>
        internal void Publish(World? world)
        {
            _world = world;
            if (world != null && _thread == null)
            {
                _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "IxviBex unshadowed light" };
                _thread.Start();
            }
            _wake.Set();
        }

        internal void MoveWindow(Window window)
        {
            _window = window;
            _wake.Set();
        }

        internal void Request(long key, int generation)
        {
            _requests.Enqueue((key, generation));
            _wake.Set();
        }

        internal void RecordBlock(int x, int y, int z) => Record((x, y, z, false));

        internal void RecordChunk(int cx, int cy, int cz) => Record((cx, cy, cz, true));

        private void Record((int, int, int, bool) change)
        {
            if (_world == null) return;
            _changes.Enqueue(change);
            _wake.Set();
        }

        /// <summary>Hands a result's buffer back for reuse by later bakes.</summary>
        internal void Return(Result result)
        {
            if (result.Data != null) _buffers.Add(result.Data);
            result.Data = null;
        }

        internal string TakeFirstError() => Interlocked.Exchange(ref _firstError, null);

        internal (long Bakes, long Lit, long Seeded, long FailedSeeds, double BakeMs, double PeakBakeMs) TakeStats()
        {
            double toMs = 1000d / Stopwatch.Frequency;
            return (Interlocked.Exchange(ref _statBakes, 0), Interlocked.Exchange(ref _statLit, 0),
                Interlocked.Exchange(ref _statSeeded, 0), Interlocked.Exchange(ref _statFailedSeeds, 0),
                Interlocked.Exchange(ref _statTicks, 0) * toMs, Interlocked.Exchange(ref _statMaxTicks, 0) * toMs);
        }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
            _thread?.Join(1000);
            _wake.Dispose();
        }

        private void Run()
        {
            while (!_stop)
            {
                World? world = _world;
                if (world == null || world.Generation != _gen)
                {
                    // A new or parked world: everything requested before belongs to the old one.
                    _requested.Clear();
                    _dirty.Clear();
                    _failures.Clear();
                    _gen = world?.Generation ?? int.MinValue;
                }
                if (world == null)
                {
                    while (_requests.TryDequeue(out _)) { }
                    while (_changes.TryDequeue(out _)) { }
                    _wake.WaitOne(250);
                    continue;
                }

                Drain(world);
                if (_dirty.Count == 0)
                {
                    _wake.WaitOne(250);
                    continue;
                }
                long key = TakeNearest();
                Bake(world, key);
            }
        }

        private void Drain(World world)
        {
            while (_requests.TryDequeue(out (long Key, int Generation) r))
            {
                if (r.Generation != world.Generation) continue;
                _requested.Add(r.Key);
                _dirty.Add(r.Key);
            }
            while (_changes.TryDequeue(out (int X, int Y, int Z, bool Chunk) c))
            {
                // A block change reaches the chunks within MaxReach of it; a chunk change reaches its neighbours.
                int x0, y0, z0, x1, y1, z1;
                if (c.Chunk)
                {
                    x0 = c.X - ReachChunks; x1 = c.X + ReachChunks; y0 = c.Y - ReachChunks; y1 = c.Y + ReachChunks; z0 = c.Z - ReachChunks; z1 = c.Z + ReachChunks;
                }
                else
                {
                    x0 = FloorDiv(c.X - MaxReach); x1 = FloorDiv(c.X + MaxReach); y0 = FloorDiv(c.Y - MaxReach); y1 = FloorDiv(c.Y + MaxReach);
                    z0 = FloorDiv(c.Z - MaxReach); z1 = FloorDiv(c.Z + MaxReach);
                }
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                        for (int cz = z0; cz <= z1; cz++)
                        {
                            long key = CellKey.Pack(cx, cy, cz);
                            if (_requested.Contains(key)) _dirty.Add(key);
                        }
            }
        }

        /// <summary>The dirty chunk nearest the window's middle; a chunk outside the window is dropped from the requested set.</summary>
        private long TakeNearest()
        {
            Window? w = _window;
            long best = 0;
            int bestDist = int.MaxValue;
            foreach (long key in _dirty)
            {
                if (w == null) { best = key; break; }
                CellKey.Unpack(key, out int cx, out int cy, out int cz);
                int d = Math.Abs(cx - w.X0 - 3) + Math.Abs(cy - w.Y0 - 2) + Math.Abs(cz - w.Z0 - 3);
                if (d < bestDist) { bestDist = d; best = key; }
            }
            _dirty.Remove(best);
            return best;
        }

        private void Bake(World world, long key)
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                CellKey.Unpack(key, out int cx, out int cy, out int cz);
                byte[]? data = world.Map.IsValidChunkPos(cx, cy, cz) ? BakeChunk(world, cx, cy, cz) : null;
                _failures.Remove(key);
                if (data != null) Interlocked.Increment(ref _statLit);
                Results.Enqueue(new Result
                {
                    Key = key, ChunkX = cx, ChunkY = cy, ChunkZ = cz, Generation = world.Generation,
                    Data = data, Hash = data == null ? 0UL : Hash(data),
                });
            }
            catch (Exception e)
            {
                Interlocked.CompareExchange(ref _firstError, e.GetType().Name + ": " + e.Message, null);
                _failures.TryGetValue(key, out int count);
                if (count + 1 >= MaxRetries) _failures.Remove(key);
                else { _failures[key] = count + 1; _dirty.Add(key); }
            }
            finally
            {
                long ticks = Stopwatch.GetTimestamp() - start;
                Interlocked.Increment(ref _statBakes);
                Interlocked.Add(ref _statTicks, ticks);
                long seen;
                do seen = Interlocked.Read(ref _statMaxTicks);
                while (ticks > seen && Interlocked.CompareExchange(ref _statMaxTicks, ticks, seen) != seen);
            }
        }

        private byte[]? BakeChunk(World world, int cx, int cy, int cz)
        {
            ClientWorldMap map = world.Map;
            byte[]? data = null;
            for (int dx = -ReachChunks; dx <= ReachChunks; dx++)
                for (int dy = -ReachChunks; dy <= ReachChunks; dy++)
                    for (int dz = -ReachChunks; dz <= ReachChunks; dz++)
                    {
                        int ex = cx + dx, ey = cy + dy, ez = cz + dz;
                        if (!map.IsValidChunkPos(ex, ey, ez)) continue;
                        IWorldChunk chunk = map.GetChunk(ex, ey, ez);
                        if (chunk == null || chunk.Disposed || chunk.LightPositions == null) continue;
                        foreach (int index3d in chunk.LightPositions)
                        {
                            int x = ex * ChunkSize + index3d % ChunkSize;
                            int z = ez * ChunkSize + index3d / ChunkSize % ChunkSize;
                            int y = ey * ChunkSize + index3d / (ChunkSize * ChunkSize);
                            Seed(world, x, y, z, cx, cy, cz, ref data);
                        }
                    }
            return data;
        }

        /// <summary>
        /// Spreads one emitter's light through the cells it reaches, one level less per block, and writes its colour at each
        /// level into the requested chunk where that is brighter than what is there.
        /// </summary>
        private void Seed(World world, int x, int y, int z, int cx, int cy, int cz, ref byte[]? data)
        {
            ClientWorldMap map = world.Map;
            _pos.Set(x, y, z);
            Block block = world.LockFree.GetBlock(_pos);
            if (block == null || block.Id == 0) return;
            if (!world.AllPlacedUnshadowed && !PlacedBlockScanner.IsExcluded(block)) return;

            byte[] hsv;
            try { hsv = block.GetLightHsv(world.LockFree, _pos, null); }
            catch { Interlocked.Increment(ref _statFailedSeeds); return; }
            int reach = hsv is { Length: >= 3 } ? Math.Min((int)hsv[2], MaxReach) : 0;
            if (reach == 0) return;
            if (reach >= map.BlockLightLevels.Length || hsv[0] >= map.hueLevels.Length || hsv[1] >= map.satLevels.Length)
            {
                Interlocked.Increment(ref _statFailedSeeds);
                return;
            }
            // The emitter cannot reach the chunk: skip the spread.
            int bx = cx * ChunkSize, by = cy * ChunkSize, bz = cz * ChunkSize;
            if (Gap(x, bx) + Gap(y, by) + Gap(z, bz) >= reach) return;
            Interlocked.Increment(ref _statSeeded);

            byte hue = map.hueLevels[hsv[0]];
            int sat = map.satLevels[hsv[1]];
            _open.Clear();
            _reached.Clear();
            _open.Enqueue((x, y, z, reach));
            _reached[CellKey.Pack(x, y, z)] = reach;
            while (_open.Count > 0)
            {
                (int X, int Y, int Z, int Level) c = _open.Dequeue();
                int lx = c.X - bx, ly = c.Y - by, lz = c.Z - bz;
                if ((uint)lx < ChunkSize && (uint)ly < ChunkSize && (uint)lz < ChunkSize)
                {
                    int rgba = ColorUtil.HsvToRgba(hue, sat, (int)(map.BlockLightLevels[c.Level] * 255f));
                    data ??= Rent();
                    int at = 4 * (lx + ChunkSize * (ly + ChunkSize * lz));
                    // HsvToRgba packs red in the low byte; the alpha texel carries the level.
                    data[at] = Math.Max(data[at], (byte)rgba);
                    data[at + 1] = Math.Max(data[at + 1], (byte)(rgba >> 8));
                    data[at + 2] = Math.Max(data[at + 2], (byte)(rgba >> 16));
                    data[at + 3] = Math.Max(data[at + 3], (byte)(c.Level * 255 / MaxReach));
                }
                if (c.Level <= 1) continue;
                Spread(world, c.X + 1, c.Y, c.Z, c.Level - 1);
                Spread(world, c.X - 1, c.Y, c.Z, c.Level - 1);
                Spread(world, c.X, c.Y + 1, c.Z, c.Level - 1);
                Spread(world, c.X, c.Y - 1, c.Z, c.Level - 1);
                Spread(world, c.X, c.Y, c.Z + 1, c.Level - 1);
                Spread(world, c.X, c.Y, c.Z - 1, c.Level - 1);
            }
        }

        private void Spread(World world, int x, int y, int z, int level)
        {
            long key = CellKey.Pack(x, y, z);
            if (_reached.TryGetValue(key, out int had) && had >= level) return;
            _pos.Set(x, y, z);
            Block block = world.LockFree.GetBlock(_pos);
            if (block != null && block.Id != 0 && block.LightAbsorption >= OpaqueAbsorption) return;
            _reached[key] = level;
            _open.Enqueue((x, y, z, level));
        }

        private byte[] Rent()
        {
            if (_buffers.TryTake(out byte[]? buffer))
            {
                Array.Clear(buffer);
                return buffer;
            }
            return new byte[ChunkTexels * 4];
        }

        // Blocks between a coordinate and the chunk span starting at b.
        private static int Gap(int v, int b) => v < b ? b - v : v >= b + ChunkSize ? v - (b + ChunkSize - 1) : 0;

        private static int FloorDiv(int v) => v >> 5;

        /// <summary>Change fingerprint (FNV-1a over 64-bit words), so an unchanged rebake is not uploaded again.</summary>
        private static ulong Hash(byte[] data)
        {
            ulong hash = 0xCBF29CE484222325;
            foreach (ulong word in MemoryMarshal.Cast<byte, ulong>((ReadOnlySpan<byte>)data)) hash = (hash ^ word) * 1099511628211ul;
            return hash;
        }
    }
}
