/*
 * Keeps a capped, nearest-first list of placed light sources around the player by reading each
 * loaded chunk's light-position index and caching what each position emits. Hooks on the client
 * thread call RecordBlockChange and InvalidateChunk, which queue changes or drop cached chunks
 * under one lock. Refresh runs on the render thread: it first applies queued changes, then
 * rebuilds the list only when the player has moved far enough, the radius changed, or the snapshot
 * was marked stale. The rebuild fills a spare buffer and swaps it in, so Sources and Count keep
 * the previous list until a pass completes.
 */
using System;
using System.Collections.Generic;
using IxviBex.Features.DynamicShadows.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace IxviBex.Features.DynamicShadows.Lights;

/// <summary>
/// Builds the placed-source list from the client's own light-position index rather than a block
/// scan. Every chunk the client holds keeps the positions of its own light-emitting blocks
/// (<see cref="Vintagestory.API.Common.IWorldChunk.LightPositions" />), so the cost is bounded by
/// the loaded chunks rather than by the volume a block scan pays.
///
/// The change hook lands on the client thread while the index is read here on the render thread,
/// so block changes are queued under a lock and applied at the start of the next refresh.
/// </summary>
internal sealed class PlacedBlockScanner
{
    private const int ChunkSize = 32;
    private const int RescanMoveDist = 4;
    /// <summary>
    /// Squared move threshold: 4 * 4 = 16, compared against squared player displacement so no
    /// square root is needed.
    /// </summary>
    private const double RescanMoveDistSq = RescanMoveDist * RescanMoveDist;
    private const int MaxSources = 512;
    private const int MaxQueuedChanges = 4096;
    /// <summary>
    /// Upper bound on the range given to any source; Describe clamps the block's light level to it.
    /// </summary>
    private const int MaxReach = 25;
    /// <summary>
    /// Total number of cells across all buckets in _known, kept in step on every insert, drop and
    /// clear so the capacity check needs no recount.
    /// </summary>
    private int _knownCount;
    private int _count;
    /// <summary>
    /// True once a full pass has produced the current snapshot; cleared whenever queued changes or
    /// chunk reloads could alter what a rescan would pick.
    /// </summary>
    private bool _valid;
    /// <summary>
    /// Player position at the last completed pass, used both for the move threshold and for
    /// deciding whether a change falls near enough to matter.
    /// </summary>
    private double _scanX;
    private double _scanY;
    private double _scanZ;

    // Keyed two-level: the chunk coordinate packs into one long and the in-chunk position into
    // another, so dropping a chunk drops its cells in one step.
    private readonly Dictionary<long, Dictionary<long, Emitter>> _known = new();
    private readonly object _knownLock = new();
    /// <summary>
    /// Emptied buckets are kept here and reused when a chunk is next cached, so dropping and
    /// reloading chunks does not allocate dictionaries.
    /// </summary>
    private readonly Stack<Dictionary<long, Emitter>> _freeBuckets = new();
    /// <summary>
    /// Two buffers of equal size: _sources is the published snapshot and _scanSources is filled by
    /// the next pass, then the two trade places.
    /// </summary>
    private ShadowLight[] _sources = new ShadowLight[MaxSources];
    private ShadowLight[] _scanSources = new ShadowLight[MaxSources];
    /// <summary>
    /// Squared distances paired slot for slot with _scanSources during a pass; only meaningful up
    /// to the count that pass builds.
    /// </summary>
    private readonly double[] _scanKeys = new double[MaxSources];

    private static int ScanReach(int radius) => radius + RescanMoveDist;

    /// <summary>
    /// Cache ceiling in cells, clamped to 512..8192. For example, radius 32 gives 256 and rises to
    /// 512, radius 128 gives 4096, and radius 384 gives 36864 and falls to 8192.
    /// </summary>
    private static int KnownCapacity(int radius) => Math.Clamp(radius * radius / 4, MaxSources, 8192);

    /// <summary>
    /// Double-buffered change queue: the hook appends to _changes, and ApplyBlockChanges swaps the
    /// two lists so it can work through one without holding the lock.
    /// </summary>
    private List<(int x, int y, int z)> _changes = new();
    private List<(int x, int y, int z)> _changesProcessing = new();
    private bool _changesOverflowed;
    private Vec3f _rgb = new();
    /// <summary>
    /// One reused position for every block probe; Describe reads it again, so it must still hold
    /// the probed coordinates when Describe runs.
    /// </summary>
    private BlockPos? _pos;
    private ILogger? _logger;
    /// <summary>
    /// Block codes already logged, so the diagnostic line appears once per code rather than on
    /// every probe.
    /// </summary>
    private readonly HashSet<string> _debugSeen = new();
    private int _scanRadius;
    internal ShadowLight[] Sources => _sources;
    internal int Count => _count;

    /// <summary>
    /// Light blocks the client places and removes. The block change hook lands on the client
    /// thread while the snapshot is read on the render thread, so changes are queued under a lock
    /// and applied at the start of the next refresh instead of read here.
    /// </summary>
    internal void RecordBlockChange(int x, int y, int z)
    {
        lock (_knownLock)
        {
            // After an overflow, further changes are dropped until ApplyBlockChanges clears the
            // whole cache, which makes the individual positions unnecessary.
            if (_changesOverflowed)
            {
                return;
            }

            if (_changes.Count >= MaxQueuedChanges)
            {
                // Once 4096 positions are queued, the queue is discarded and the flag is set
                // instead.
                _changesOverflowed = true;
                _changes.Clear();
                return;
            }

            _changes.Add((x, y, z));
        }
    }

    /// <summary>
    /// Drops the chunk's cached lighting and marks the snapshot stale when the fresh data could
    /// change the sources the scan picks. The change hooks fire on the client thread and
    /// Refresh reads on the render thread; the lock covers the cache, and the flag flip is left
    /// unsynchronised, so a rescan racing the write simply redoes the pass next frame.
    /// </summary>
    internal void InvalidateChunk(int chunkX, int chunkY, int chunkZ)
    {
        DropChunk(chunkX, chunkY, chunkZ);

        if (!_valid)
        {
            return;
        }

        // The scanned area is a cube around the scan position, so the distance filter is per-axis.
        double reach = ScanReach(_scanRadius) + RescanMoveDistSq;
        // Centre of the chunk along each axis; chunk 2 gives 2 * 32 + 16 = 80.
        double cx = chunkX * (double)ChunkSize + ChunkSize / 2.0;
        double cy = chunkY * (double)ChunkSize + ChunkSize / 2.0;
        double cz = chunkZ * (double)ChunkSize + ChunkSize / 2.0;
        if (Math.Abs(cx - _scanX) > reach) return;
        if (Math.Abs(cy - _scanY) > reach) return;
        if (Math.Abs(cz - _scanZ) > reach) return;

        _valid = false;
    }

    private void DropChunk(int chunkX, int chunkY, int chunkZ)
    {
        lock (_knownLock)
        {
            // A chunk that was never cached, or was already dropped, needs no work.
            if (!_known.Remove(CellKey.Pack(chunkX, chunkY, chunkZ), out Dictionary<long, Emitter>? bucket))
            {
                return;
            }

            _knownCount -= bucket.Count;

            // The next rescan probes afresh, without reallocating the bucket.
            ReturnBucket(bucket);
        }
    }

    private void ClearKnown()
    {
        // ClearKnown returns every bucket; callers already hold the lock.
        foreach (Dictionary<long, Emitter> bucket in _known.Values)
        {
            ReturnBucket(bucket);
        }

        _known.Clear();
        _knownCount = 0;
    }

    private void ReturnBucket(Dictionary<long, Emitter> bucket)
    {
        bucket.Clear();
        _freeBuckets.Push(bucket);
    }

    /// <summary>
    /// Packs a block position into one long using the low 21 bits of x and z and the low 22 bits of
    /// y, so coordinates that differ only above those bits share a key.
    /// </summary>
    private static long Key(int x, int y, int z)
    {
        return (x & 0x1FFFFFL)
               | ((long)(z & 0x1FFFFF) << 21)
               | ((long)(y & 0x3FFFFF) << 42);
    }

    internal void Refresh(ICoreClientAPI capi, ClientMain game, double playerX, double playerY, double playerZ, int radiusBlocks)
    {
        _logger = capi.Logger;
        // Radius is held to 32..384 blocks whatever the caller passes.
        int radius = Math.Clamp(radiusBlocks, DynamicShadowsConfig.MinRadiusBlocks, DynamicShadowsConfig.MaxRadiusBlocks);

        ClientWorldMap worldMap = (ClientWorldMap)game.WorldMap;
        // Without the accessor or the map's hue, saturation and light-level tables, Describe
        // cannot resolve colours, so the frame keeps the existing snapshot.
        IBlockAccessor blocks = capi.World?.BlockAccessor!;
        if (blocks == null || worldMap?.hueLevels == null || worldMap.satLevels == null || worldMap.BlockLightLevels == null)
        {
            return;
        }

        // The scratch position must exist before ApplyBlockChanges, which probes through it.
        _pos ??= new BlockPos(0);
        ApplyBlockChanges(worldMap, blocks);

        // Only having moved, or a changed radius, is a reason to walk the chunks again.
        if (_valid && radius == _scanRadius)
        {
            double mx = playerX - _scanX;
            double my = playerY - _scanY;
            double mz = playerZ - _scanZ;
            if (mx * mx + my * my + mz * mz < RescanMoveDistSq)
            {
                return;
            }
        }

        // The extra 4 blocks cover the distance the player can move before the next rescan. For
        // example, radius 64 gives reach 68, so a player at x = 100 walks chunk columns
        // FloorDiv(32) = 1 through FloorDiv(168) = 5.
        int reach = ScanReach(radius);
        int minX = FloorDiv((int)Math.Floor(playerX) - reach, ChunkSize);
        int maxX = FloorDiv((int)Math.Floor(playerX) + reach, ChunkSize);
        int minY = FloorDiv((int)Math.Floor(playerY) - reach, ChunkSize);
        int maxY = FloorDiv((int)Math.Floor(playerY) + reach, ChunkSize);
        int minZ = FloorDiv((int)Math.Floor(playerZ) - reach, ChunkSize);
        int maxZ = FloorDiv((int)Math.Floor(playerZ) + reach, ChunkSize);

        double radiusSq = reach * (double)reach;

        int capacity = KnownCapacity(radius);

        // Each pass starts from zero, so anything left in the spare buffer past the new count is
        // never read.
        int count = 0;
        ShadowLight[] snapshot = _scanSources;
        double[] keys = _scanKeys;

        try
        {
            for (int cy = minY; cy <= maxY; cy++)
            {
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    for (int cx = minX; cx <= maxX; cx++)
                    {
                        if (!worldMap.IsValidChunkPos(cx, cy, cz))
                        {
                            continue;
                        }

                        IWorldChunk chunk = worldMap.GetChunk(cx, cy, cz);
                        if (chunk == null)
                        {
                            continue;
                        }

                        // No index means nothing to enumerate.
                        HashSet<int>? positions = chunk.LightPositions;
                        if (positions == null || positions.Count == 0)
                        {
                            continue;
                        }

                        long bucketKey = CellKey.Pack(cx, cy, cz);

                        // Each light position packs its in-chunk offset into one int32.
                        foreach (int packed in chunk.LightPositions)
                        {
                            // Decodes the in-chunk offset as x = packed % 32, z = packed / 32 % 32
                            // and y = packed / 1024. For example, packed 1057 gives x 1, z 1, y 1.
                            int x = cx * ChunkSize + packed % ChunkSize;
                            int y = cy * ChunkSize + packed / 1024;
                            int z = cz * ChunkSize + packed / ChunkSize % ChunkSize;

                            // Sources sit at block centres; IndexOfSource relies on these exact
                            // +0.5 values.
                            double sx = x + 0.5;
                            double sy = y + 0.5;
                            double sz = z + 0.5;
                            double ddx = sx - playerX;
                            double ddy = sy - playerY;
                            double ddz = sz - playerZ;
                            double key = ddx * ddx + ddy * ddy + ddz * ddz;
                            // Lights outside the sphere of squared radius reach are skipped; the
                            // chunk loop only bounds a cube.
                            if (key > radiusSq) continue;
                            // With the buffer full, a light that is no nearer than the last slot's
                            // key is skipped before any cache lookup or probe.
                            if (count == MaxSources && key >= keys[count - 1]) continue;

                            long blockKey = Key(x, y, z);
                            Emitter emitter = default;
                            bool found;
                            lock (_knownLock)
                            {
                                // Lookups take the lock briefly and release it before probing, so
                                // the client thread is not blocked during GetBlock.
                                found = _known.TryGetValue(bucketKey, out Dictionary<long, Emitter>? bucket)
                                        && bucket.TryGetValue(blockKey, out emitter);
                            }

                            if (!found)
                            {
                                // A cache miss probes the live block; Describe then reads _pos,
                                // which still holds this position.
                                Block? probed = blocks.GetBlock(_pos.SetAndCorrectDimension(x, y, z));
                                // Non-emitting blocks are cached as the default Emitter, so a
                                // position that turns out dark is not probed again on the next
                                // pass.
                                emitter = Describe(probed, worldMap, blocks, out float range, out float bright)
                                    ? new Emitter(range, bright)
                                    : default;

                                lock (_knownLock)
                                {
                                    // Reaching the ceiling empties the whole cache rather than
                                    // evicting single cells; the lookup that follows then starts a
                                    // fresh bucket for this chunk.
                                    if (_knownCount >= capacity)
                                    {
                                        ClearKnown();
                                    }

                                    if (!_known.TryGetValue(bucketKey, out Dictionary<long, Emitter>? bucket))
                                    {
                                        bucket = _freeBuckets.Count > 0
                                            ? _freeBuckets.Pop()
                                            : new Dictionary<long, Emitter>();
                                        _known[bucketKey] = bucket;
                                    }

                                    int before = bucket.Count;
                                    bucket[blockKey] = emitter;
                                    // The count grows only when the key is new, since overwriting
                                    // an existing cell leaves bucket.Count unchanged.
                                    _knownCount += bucket.Count - before;
                                }
                            }

                            if (emitter.Lit)
                            {
                                ShadowLight light = new ShadowLight
                                {
                                    WorldX = sx,
                                    WorldY = sy,
                                    WorldZ = sz,
                                    Range = emitter.Range,
                                    Bright = emitter.Bright,
                                    Placed = true
                                };
                                // Lit emitters are offered to the nearest-first buffer together
                                // with their squared distance as the ordering key.
                                NearestFirst.Insert(snapshot, keys, ref count, MaxSources, in light, key);
                            }
                        }
                    }
                }
            }
        }
        catch (InvalidOperationException)
        {
            // A chunk's light index can change while the pass is still walking it. Keeping the
            // stale snapshot for a frame is the cheap answer.
            return;
        }

        // Swap rather than copy: the freshly built buffer becomes the snapshot and the old one
        // gets refilled next rescan, so no source array is reallocated on every player move.
        ShadowLight[] previous = _sources;
        _sources = snapshot;
        _scanSources = previous;
        _count = count;
        _valid = true;
        _scanX = playerX;
        _scanY = playerY;
        _scanZ = playerZ;
        _scanRadius = radius;
    }

    private void ApplyBlockChanges(ClientWorldMap? worldMap, IBlockAccessor? blocks)
    {
        bool overflowed;
        lock (_knownLock)
        {
            (_changes, _changesProcessing) = (_changesProcessing, _changes);
            overflowed = _changesOverflowed;
            _changesOverflowed = false;

            // Queued changes were lost, so no cached cell can be trusted.
            if (overflowed)
            {
                ClearKnown();
            }
        }

        // The queue was already cleared at overflow, so the flag alone forces the full rescan from
        // an empty cache.
        if (overflowed)
        {
            _changesProcessing.Clear();
            _valid = false;
            return;
        }

        // Uses the radius of the last completed pass; before any pass _valid is false, so the
        // distance test below is never reached.
        int reach = ScanReach(_scanRadius);
        double reach2 = reach * (double)reach;

        for (int i = 0; i < _changesProcessing.Count; i++)
        {
            (int x, int y, int z) = _changesProcessing[i];
            // Refresh has already checked the accessor and the map and created _pos before calling
            // here.
            Block? block = blocks!.GetBlock(_pos!.SetAndCorrectDimension(x, y, z));
            Emitter emitter = Describe(block, worldMap!, blocks, out float range, out float bright)
                ? new Emitter(range, bright)
                : default;

            long chunkKey = CellKey.Pack(FloorDiv(x, ChunkSize), FloorDiv(y, ChunkSize), FloorDiv(z, ChunkSize));
            lock (_knownLock)
            {
                // Only chunks already cached are updated; an uncached chunk is probed in full when
                // the next pass reaches it.
                if (_known.TryGetValue(chunkKey, out Dictionary<long, Emitter>? bucket))
                {
                    int before = bucket.Count;
                    bucket[Key(x, y, z)] = emitter;
                    _knownCount += bucket.Count - before;
                }
            }

            if (!_valid)
            {
                continue;
            }

            // A source already in the snapshot must stay in step with the cache, or a queued
            // change would never reach the lights actually drawn until the player moved enough
            // to trigger a full rescan.
            int existing = IndexOfSource(x, y, z);
            // IndexOfSource scans the published list linearly, up to 512 entries, for each queued
            // change.
            if (existing >= 0)
            {
                // A drawn source that went dark or changed range or brightness can reorder or
                // shrink the nearest set, so the next frame rebuilds it.
                if (!emitter.Lit
                    || _sources[existing].Range != emitter.Range
                    || _sources[existing].Bright != emitter.Bright)
                {
                    _valid = false;
                }

                continue;
            }

            // A position that is neither drawn nor lit now cannot change the snapshot.
            if (!emitter.Lit)
            {
                continue;
            }

            // A new light only matters while it is within the scanned bound.
            double dx = x + 0.5 - _scanX;
            double dy = y + 0.5 - _scanY;
            double dz = z + 0.5 - _scanZ;
            if (dx * dx + dy * dy + dz * dz <= reach2)
            {
                _valid = false;
            }
        }

        _changesProcessing.Clear();
    }

    /// <summary>
    /// Returns the snapshot slot whose centre matches the block, or -1 when the block is not among
    /// the current sources.
    /// </summary>
    private int IndexOfSource(int x, int y, int z)
    {
        // WorldX/Y/Z are exactly x + 0.5 stored into the record, never a computed value, so
        // exact equality is a faithful match rather than a fragile one.
        double cx = x + 0.5;
        double cy = y + 0.5;
        double cz = z + 0.5;
        for (int i = 0; i < _count; i++)
        {
            if (_sources[i].WorldX == cx && _sources[i].WorldY == cy && _sources[i].WorldZ == cz)
            {
                return i;
            }
        }

        return -1;
    }

    private bool Describe(Block? block, ClientWorldMap worldMap, IBlockAccessor blocks, out float range, out float bright)
    {
        range = 0f;
        bright = 0f;
        if (block == null)
        {
            return false;
        }

        // Excluded blocks skip the light lookup entirely and end up cached as unlit.
        byte[]? hsv = IsExcluded(block) ? null : block.GetLightHsv(blocks, _pos!, null);
        // The third HSV component is the light level, used both as reach and as the index into
        // BlockLightLevels.
        int reach = hsv is { Length: >= 3 } ? hsv[2] : 0;
        if (ShadowProfile.LogEnabled && _logger != null && block.Code != null
            && _debugSeen.Add(block.Code.ToString()))
        {
            _logger.Notification("[IxviBex] placed-light scan sees '{0}' -> reach {1}", block.Code, Math.Min(reach, MaxReach));
        }

        if (hsv == null || reach == 0)
        {
            return false;
        }

        // The level and the hue and saturation components index the map's tables, so values beyond
        // those tables are treated as no light.
        if (reach >= worldMap.BlockLightLevels.Length)
        {
            return false;
        }

        if (hsv[0] >= worldMap.hueLevels.Length || hsv[1] >= worldMap.satLevels.Length)
        {
            return false;
        }

        byte code = worldMap.hueLevels[hsv[0]];
        int sat = worldMap.satLevels[hsv[1]];
        int value = (int)(worldMap.BlockLightLevels[reach] * 255f);
        ColorUtil.ToRGBVec3f(ColorUtil.HsvToRgba(code, sat, value), ref _rgb);

        // Scaling every channel by the same reach does not change the brightness ratio below; it
        // only matters for the near-zero magnitude test.
        float r = _rgb.X * reach;
        float g = _rgb.Y * reach;
        float b = _rgb.Z * reach;
        float magnitude = MathF.Sqrt(r * r + g * g + b * b);
        if (magnitude <= 0.0001f)
        {
            return false;
        }

        range = Math.Min(reach, MaxReach);
        // Brightness is the mean channel over the colour's length, so it depends on hue rather
        // than intensity: white (r = g = b) gives 1 / sqrt(3), about 0.577, and pure red gives 1 /
        // 3, about 0.333.
        bright = (r + g + b) / (3f * magnitude);
        return true;
    }

    internal static bool IsExcluded(Block block)
    {
        // Liquids are not treated as placed light sources.
        if (block.IsLiquid())
        {
            return true;
        }

        switch (block.FirstCodePart(0))
        {
            // Placeholders and creature light, rather than placed furnishings.
            case "creativelight" or "creativeglow" or "glowworms"
                // Molten and burning, host-of-heat rather than a cast source.
                or "lava" or "fire" or "ember" or "coalpile":
                return true;

            // Only a lit firepit casts light.
            case "firepit":
                // Firepits whose last code part is not "lit" count as excluded.
                return block.LastCodePart(0) != "lit";

            default:
                return false;
        }
    }

    /// <summary>
    /// Rounds towards negative infinity, which is not what integer division does for a negative
    /// dividend.
    /// </summary>
    private static int FloorDiv(int value, int divisor)
    {
        // For negative values, subtracting divisor - 1 first makes truncation land on the floor:
        // -1 gives -32 / 32 = -1, and -33 gives -64 / 32 = -2.
        return value < 0 ? (value - divisor + 1) / divisor : value / divisor;
    }

    /// <summary>
    /// Scanned lighting cached per block position. <see cref="Lit" /> is true when the probe
    /// found a light with a non-zero reach.
    /// </summary>
    private readonly struct Emitter
    {
        internal readonly float Range;
        internal readonly float Bright;

        public Emitter(float range, float bright)
        {
            Range = range;
            Bright = bright;
        }

        /// <summary>
        /// The default value has Range 0, which is how cached non-emitting cells read as unlit.
        /// </summary>
        internal bool Lit => Range > 0f;
    }
}
