/*
 * Maintains a square ring of height tiles on the GPU, one tile per map chunk around the player, so
 * each block column's highest shadow-casting surface can be looked up from the shader. Each Update
 * grows or rebuilds the texture when the slot count changes. It re-centres the ring when the
 * player crosses a chunk border and moves event keys from the thread-safe inbox into a
 * deduplicated work queue. It then spends a time budget building tiles, and it restores the
 * previous texture binding at the end. Build scans chunk layers from the top down for each column
 * and reduces the result into a max mip chain. UploadTile writes that chain into the slot given by
 * the chunk coordinates modulo the ring size, and _owner records which chunk each slot currently
 * stands for.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.SunShadows;

/// <summary>
/// The heightfield half of the sun light map. Every block column around the player gets a
/// stored top surface: one float per (x,z), one tile per map chunk, uploaded as a max-mip
/// R32F texture laid out as a ring that follows the player out to view distance.
///
/// Built only from chunk data already in memory, never loading anything.
///
/// <b>Maintained events, not a rescan.</b> The column top under each texel changes only when
/// a block changes or a chunk loads, so the rebuild is driven by exactly those:
/// <c>OnBlockChanged</c> and <c>OnChunkLoaded</c> enqueue the column once, and a
/// rate-limited recheck catches columns whose map chunk went away.
/// </summary>
internal sealed class HeightfieldShadow
{
    /// <summary>
    /// Also the texel width of a tile at mip 0, so 32 &gt;&gt; 5 leaves one texel per tile at
    /// TopLevel.
    /// </summary>
    private const int ChunkSize = 32;          // one map chunk = one tile
    private const int TopLevel = 5;             // mip 5: one texel per tile
    /// <summary>
    /// Marks a slot that no chunk has claimed since Allocate, so Sweep does not upload zeros over
    /// it.
    /// </summary>
    private const long NoOwner = long.MinValue;

    // Ring center and tile mapping. slots = 2*ceil(viewDistance/32)+4 keeps every chunk within
    // view distance on a distinct slot with a margin, so re-centering never aliases two chunks
    // onto one tile.
    private int _tex;
    private int _slots;
    /// <summary>
    /// Indexed by SlotIndex and holding the packed Key of the chunk the slot currently represents.
    /// </summary>
    private long[] _owner = Array.Empty<long>();
    /// <summary>
    /// True only when the last Build of the slot found its map chunk; RecheckUnloaded tests only
    /// these slots.
    /// </summary>
    private bool[] _hasData = Array.Empty<bool>();
    /// <summary>
    /// int.MinValue matches no real chunk, so the first Update after Allocate or Release always
    /// sweeps.
    /// </summary>
    private int _centerX = int.MinValue;
    private int _centerZ = int.MinValue;
    /// <summary>
    /// One more than ceil(viewDistance/32). For a view distance of 128 the range is 5, so the sweep
    /// covers 11x11 chunks while the ring has 12 slots per side, and no two chunks in the sweep
    /// share a slot.
    /// </summary>
    private int _rangeChunks;
    private const int RecheckFrames = 120; // 2 s at 60 fps: backstop for an unload the events missed
    /// <summary>
    /// Counts Update calls; only its value modulo RecheckFrames is used.
    /// </summary>
    private int _frame;

    // Work queue: columns first seen this center by the sweep, columns reported by
    // OnBlockChanged / OnChunkLoaded, and columns the recheck backstop found unloaded.
    // _queued keeps at most one entry per column so repeated edits do not pile up.
    private readonly Queue<long> _queue = new();
    private readonly HashSet<long> _queued = new();
    private readonly List<(int, long)> _sweep = new(); // re-center fill order; reused, never freed

    // Events may run on other threads; the GL upload always happens on the caller's (render)
    // thread. Only chunk coordinates cross this.
    private readonly ConcurrentQueue<long> _reported = new();

    // Caster table indexed by block id, with each caster's top height within its block.
    private bool[] _casters = Array.Empty<bool>();
    private float[] _tops = Array.Empty<float>();

    // Mip chain of the tile being built.
    private readonly float[][] _levels =
    {
        new float[1024],  // 32x32  mip 0
        new float[256],   // 16x16  mip 1
        new float[64],    // 8x8    mip 2
        new float[16],    // 4x4    mip 3
        new float[4],     // 2x2    mip 4
        new float[1],     // 1x1    mip 5: the tile maximum
    };

    // Zeroed mip chain uploaded to a slot that changes owner.
    private readonly float[][] _zeros =
    {
        new float[1024], new float[256], new float[64], new float[16], new float[4], new float[1],
    };

    // Reused layer read-out; grows on a taller world.
    private ChunkDataLayer[] _layers = new ChunkDataLayer[16];
    private bool[] _layerFetched = new bool[16];

    // UploadTile binds the ring texture. Remember the previous binding at the first upload of
    // an update and put it back once at the end of the update.
    private int _bindingBefore = -1;

    /// <summary>
    /// The highest tile maximum built since the last Release; later builds only raise it.
    /// </summary>
    internal float MaxHeight { get; private set; }

    /// <summary>True once a frame has built at least the (empty) texture.</summary>
    internal bool Ready => _tex != 0;

    internal int TextureId => _tex;

    /// <summary>World blocks per texture side.</summary>
    internal int Size => _slots * ChunkSize;

    /// <summary>
    /// Re-center, requeue what changed, then build queued columns until the budget is spent.
    /// Building continues next frame, so a cold center fills in over a few frames rather than
    /// stalling one.
    /// </summary>
    internal void Update(ClientMain game, int viewDistance, double budgetMs)
    {
        // ceil(viewDistance/32) chunks on each side plus a margin, e.g. view distance 128 gives
        // 2*4+4 = 12 slots and a 384-block texture.
        int slots = 2 * ((viewDistance + ChunkSize - 1) / ChunkSize) + 4;
        // Allocate calls Release, so every owner, queue entry and MaxHeight start over.
        if (_tex == 0 || slots != _slots) Allocate(slots);
        _rangeChunks = (viewDistance + ChunkSize - 1) / ChunkSize + 1;
        try
        {
            EntityPos p = game.EntityPlayer.Pos;
            // Math.Floor sends negative positions to the lower chunk: X = -1 gives chunk -1, not
            // 0.
            int cx = (int)Math.Floor(p.X / (double)ChunkSize);
            int cz = (int)Math.Floor(p.Z / (double)ChunkSize);
            if (cx != _centerX || cz != _centerZ) Sweep(cx, cz);

            // Only a chunk that owns its slot is queued. Reports for chunks outside the ring are
            // dropped, and a chunk is queued anyway when a sweep brings it into range.
            while (_reported.TryDequeue(out long key))
            {
                // Unpacks Key: the low 32 bits hold x (the uint cast keeps its sign), and an
                // arithmetic shift by ChunkSize (32) recovers z.
                int mx = (int)(uint)key, mz = (int)(key >> ChunkSize);
                if (_owner[SlotIndex(mx, mz)] == key) Enqueue(key);
            }

            if (++_frame % RecheckFrames == 0) RecheckUnloaded(game);

            Drain(game, budgetMs);
        }
        finally
        {
            // Once per update.
            if (_bindingBefore >= 0)
            {
                // UploadTile left the ring texture bound, so the binding saved at the first upload
                // is put back here, even if building threw.
                GL.BindTexture(TextureTarget.Texture2D, _bindingBefore);
                _bindingBefore = -1;
            }
        }
    }

    /// <summary>
    /// One map lookup per slot holding data; requeues only the columns whose map chunk has
    /// gone since they were built. Loads are caught by <see cref="OnChunkLoaded"/>, so under
    /// steady state every such slot still has its chunk and this uploads nothing.
    ///
    /// Rate-limited rather than per frame: a backstop is self-correcting over a couple of
    /// seconds.
    /// </summary>
    private void RecheckUnloaded(ClientMain game)
    {
        ClientWorldMap map = game.WorldMap;
        for (int i = 0; i < _owner.Length; i++)
        {
            if (!_hasData[i]) continue; // holds zeros; only a built texel tests "loaded"
            long key = _owner[i];
            // Unpacks the key as in Update; a missing map chunk queues the slot again, and Build
            // then writes zeros into it.
            if (map.GetMapChunk((int)(uint)key, (int)(key >> ChunkSize)) == null)
                Enqueue(key);
        }
    }

    /// <summary>A map chunk just loaded: its column needs data.</summary>
    internal void OnChunkLoaded(int chunkX, int chunkZ) => _reported.Enqueue(Key(chunkX, chunkZ));

    /// <summary>A block changed: its column needs rescanning.</summary>
    internal void OnBlockChanged(int blockX, int blockZ)
        => _reported.Enqueue(Key(FloorDiv(blockX, ChunkSize), FloorDiv(blockZ, ChunkSize)));

    /// <summary>Free GL resources; the next update rebuilds from scratch.</summary>
    internal void Release()
    {
        if (_tex != 0) GL.DeleteTexture(_tex);
        _tex = 0;
        _slots = 0;
        _owner = Array.Empty<long>();
        _hasData = Array.Empty<bool>();
        // Forces the next Update to sweep after Allocate has made new arrays.
        _centerX = _centerZ = int.MinValue;
        _queue.Clear();
        _queued.Clear();
        _reported.Clear();
        MaxHeight = 0f;
    }

    /// <summary>
    /// Move the ring to a new center and queue every slot whose owner changed, nearest first.
    /// A slot still owned by the same chunk is untouched, so a one-chunk move costs one row of
    /// tiles rather than the whole ring. A slot's previous data is uploaded as zero on
    /// reassignment: building is deferred, so without the clear a slot could still show the
    /// column it used to hold.
    /// </summary>
    private void Sweep(int cx, int cz)
    {
        _centerX = cx;
        _centerZ = cz;
        _sweep.Clear();

        int range = _rangeChunks;
        // Visits a (2*range+1) square of chunks centred on the player, row by row.
        for (int mz = cz - range; mz <= cz + range; mz++)
        for (int mx = cx - range; mx <= cx + range; mx++)
        {
            int slot = SlotIndex(mx, mz);
            long key = Key(mx, mz);
            // The same chunk still owns the slot, so its data and _hasData stay as they are.
            if (_owner[slot] == key) continue;
            // The new chunk's coordinates map to the same slot as the old one, so this clears the
            // old tile before its rebuild, which may come several frames later.
            if (_owner[slot] != NoOwner) UploadTile(mx, mz, _zeros);
            _owner[slot] = key;
            _hasData[slot] = false;
            int dx = mx - cx, dz = mz - cz;
            // Squared distance is enough for ordering and avoids a square root.
            _sweep.Add((dx * dx + dz * dz, key));
        }

        // Nearest tiles build first; a key already queued by an event keeps its earlier place
        // because Enqueue ignores duplicates.
        _sweep.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        for (int i = 0; i < _sweep.Count; i++) Enqueue(_sweep[i].Item2);
    }

    private void Enqueue(long key)
    {
        if (_queued.Add(key)) _queue.Enqueue(key);
    }

    /// <summary>
    /// Build queued columns until the queue or the time budget is exhausted. Stale entries,
    /// whose slot now belongs to another chunk, are dropped.
    /// </summary>
    private void Drain(ClientMain game, double budgetMs)
    {
        // Skips the caster table check on idle frames.
        if (_queue.Count == 0) return;
        EnsureCasters(game);
        long start = Stopwatch.GetTimestamp();

        while (_queue.Count > 0)
        {
            long key = _queue.Dequeue();
            // Removed before building so that an event arriving later can queue the column again.
            _queued.Remove(key);
            int mx = (int)(uint)key;
            int mz = (int)(key >> ChunkSize);
            int slot = SlotIndex(mx, mz);
            // Stale entries are dropped without counting against the budget.
            if (_owner[slot] == key)
            {
                // A missing map chunk still uploads, leaving the slot at zero.
                _hasData[slot] = Build(game, mx, mz);
                UploadTile(mx, mz, _levels);
                // The time is checked only after a tile is built, so at least one owned column is
                // built per call if one is queued, and the budget can be overrun by one build.
                if (Stopwatch.GetElapsedTime(start).TotalMilliseconds >= budgetMs) break;
            }
        }
    }

    /// <summary>
    /// Fill level 0 from the columns' top casting blocks, then reduce to the coarser levels.
    /// Returns whether a map chunk was present to build from; false leaves the zeros in place,
    /// so an unloaded column projects no shadow.
    /// </summary>
    private bool Build(ClientMain game, int mx, int mz)
    {
        float[] l0 = _levels[0];
        // Cleared first so that an absent chunk or an empty column reads as height 0.
        Array.Clear(l0);

        ClientWorldMap map = game.WorldMap;
        bool present = map.GetMapChunk(mx, mz) != null;
        if (present)
        {
            // Number of 32-block layers, rounded up, e.g. a MapSizeY of 256 gives 8.
            int layers = (map.MapSizeY + ChunkSize - 1) / ChunkSize;
            if (_layers.Length < layers)
            {
                _layers = new ChunkDataLayer[layers];
                _layerFetched = new bool[layers];
            }
            // The layer cache belongs to one column of chunks, so it is cleared for each build.
            Array.Clear(_layers);
            Array.Clear(_layerFetched);

            int top = -1;
            // Finds the highest layer that has block data and something other than air; if none,
            // top stays -1 and every column is left at 0.
            for (int cy = layers - 1; cy >= 0 && top < 0; cy--)
                if (Layer(map, mx, cy, mz) != null) top = cy;

            bool[] casters = _casters;
            float[] tops = _tops;

            for (int col = 0; top >= 0 && col < ChunkSize * ChunkSize; col++)
            {
                float h = 0f;
                // TopOf is always above 0, so h becomes positive exactly when a caster is found,
                // which ends the search down the layers.
                for (int cy = top; cy >= 0 && h <= 0f; cy--)
                {
                    ChunkDataLayer L = Layer(map, mx, cy, mz);
                    if (L == null) continue;
                    // ID 0 is air, which casts nothing and must not mark the column solid.
                    for (int y = ChunkSize - 1; y >= 0; y--)
                    {
                        // Blocks are indexed as y * 1024 + col within a layer.
                        int id = L.GetUnsafe_PaletteCheck((y << 10) | col);
                        // IDs outside the table, such as blocks registered after it was built, are
                        // treated as non-casters.
                        if (id <= 0 || id >= casters.Length || !casters[id]) continue;
                        // A caster at layer 3, y 5 with a top of 0.5 gives 3*32 + 5 + 0.5 = 101.5.
                        h = cy * ChunkSize + y + tops[id];
                        break;
                    }
                }
                l0[col] = h;
            }
        }

        // Each coarser texel takes the higher of the four beneath it, so a ray tested against a
        // coarser level never passes below terrain.
        for (int lv = 1; lv <= TopLevel; lv++)
        {
            float[] src = _levels[lv - 1], dst = _levels[lv];
            int n = ChunkSize >> lv;
            int srcN = n * 2;
            for (int sy = 0; sy < n; sy++)
            for (int sx = 0; sx < n; sx++)
            {
                // Top-left texel of the 2x2 block beneath; for lv 1 (n 16, srcN 32) the texel
                // sx=1, sy=0 reads src[2], src[3], src[34] and src[35].
                int i = sy * 2 * srcN + sx * 2;
                dst[sy * n + sx] = Math.Max(Math.Max(src[i], src[i + 1]),
                                            Math.Max(src[i + srcN], src[i + srcN + 1]));
            }
        }

        // The tile maximum sits at mip 5.
        if (_levels[TopLevel][0] > MaxHeight) MaxHeight = _levels[TopLevel][0];
        return present;
    }

    /// <summary>
    /// One chunk layer of the column, read once per build and kept for the rest of it.
    /// Returns null for a missing or disposed chunk, one without block data, or one whose
    /// palette holds nothing but air.
    /// </summary>
    private ChunkDataLayer Layer(ClientWorldMap map, int mx, int cy, int mz)
    {
        // Each layer is read at most once per Build, including layers found missing or all air.
        if (_layerFetched[cy]) return _layers[cy];
        _layerFetched[cy] = true;

        IWorldChunk c = map.GetChunk(mx, cy, mz);
        if (c == null || c.Disposed) return null;
        // Unpacked before Data is read.
        c.Unpack_ReadOnly();
        ChunkData d = c.Data as ChunkData;
        if (d == null) return null;
        ChunkDataLayer L = d.blocksLayer;
        int[] pal = L?.palette;
        if (pal == null) return null;

        // A layer whose palette holds only air casts nothing.
        for (int i = Math.Min(L.paletteCount, pal.Length); i-- > 0;)
            if (pal[i] != 0) return _layers[cy] = L;

        return null;
    }

    /// <summary>
    /// Write one column's mip chain into its tile (slot-aligned, so no lookup). The first call
    /// of an update saves the texture binding and binds the ring; the rest are plain uploads.
    /// </summary>
    private void UploadTile(int mx, int mz, float[][] levels)
    {
        if (_bindingBefore < 0)
        {
            _bindingBefore = GL.GetInteger(GetPName.TextureBinding2D);
            GL.BindTexture(TextureTarget.Texture2D, _tex);
        }
        // Slots wrap both ways; with 12 slots chunk -1 maps to column 11.
        int col = Mod(mx, _slots), row = Mod(mz, _slots);
        for (int lv = 0; lv <= TopLevel; lv++)
        {
            // At level lv a tile is n texels wide, so the offset within the level scales with n
            // too.
            int n = ChunkSize >> lv;
            GL.TexSubImage2D(TextureTarget.Texture2D, lv, col * n, row * n, n, n,
                PixelFormat.Red, PixelType.Float, levels[lv]);
        }
    }

    /// <summary>
    /// Allocate the ring texture with its mip chain and clear every level to zero. Nearest
    /// filtering keeps each fetch an exact column maximum; the ring wraps with Repeat.
    /// </summary>
    private void Allocate(int slots)
    {
        Release();
        _slots = slots;
        int n = slots * ChunkSize;

        // The current texture, framebuffer and scissor state are saved and restored in finally, so
        // allocation leaves the caller's GL state unchanged.
        int tex2d = GL.GetInteger(GetPName.TextureBinding2D);
        int fbo = GL.GetInteger(GetPName.FramebufferBinding);
        bool scissor = GL.IsEnabled(EnableCap.ScissorTest);
        try
        {
            _tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _tex);
            for (int lv = 0; lv <= TopLevel; lv++)
                GL.TexImage2D(TextureTarget.Texture2D, lv, PixelInternalFormat.R32f,
                    n >> lv, n >> lv, 0, PixelFormat.Red, PixelType.Float, nint.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureBaseLevel, 0);
            // Level 5 is the coarsest level, one texel per slot.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, TopLevel);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.NearestMipmapNearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);

            // ClearBuffer honours the scissor test, which the caller may have left enabled.
            GL.Disable(EnableCap.ScissorTest);
            int fb = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb);
            float[] zero = new float[4];
            for (int lv = 0; lv <= TopLevel; lv++)
            {
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                    TextureTarget.Texture2D, _tex, lv);
                GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
                // A level whose framebuffer is incomplete is skipped and not cleared.
                if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
                    continue;
                GL.ClearBuffer(ClearBuffer.Color, 0, zero);
            }
            GL.DeleteFramebuffer(fb);
        }
        finally
        {
            if (scissor) GL.Enable(EnableCap.ScissorTest);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.BindTexture(TextureTarget.Texture2D, tex2d);
        }

        _owner = new long[slots * slots];
        // Every slot starts unclaimed, so the first sweep uploads no zeros.
        Array.Fill(_owner, NoOwner);
        _hasData = new bool[slots * slots];
        _centerX = _centerZ = int.MinValue;
    }

    /// <summary>
    /// Refresh the table of block IDs that cast a shadow. Liquids, blocks in the transparent,
    /// liquid and meta render passes, and air and plant materials are left out. Rebuilt only
    /// on a size change, which catches blocks registered late.
    /// </summary>
    private void EnsureCasters(ClientMain game)
    {
        // Indexed by block id.
        IList<Block> blocks = game.Blocks;
        // A count change is the only trigger, so a block list that changes without changing size
        // keeps the old table.
        if (_casters.Length == blocks.Count) return;
        var casters = new bool[blocks.Count];
        var tops = new float[blocks.Count];
        // ID 0 is left false, which Build already relies on.
        for (int id = 1; id < casters.Length; id++)
        {
            Block b = blocks[id];
            if (b == null || b.Id == 0 || b.IsLiquid()) continue;
            EnumChunkRenderPass pass = b.RenderPass;
            if (pass == EnumChunkRenderPass.Transparent || pass == EnumChunkRenderPass.Liquid ||
                pass == EnumChunkRenderPass.Meta)
                continue;
            EnumBlockMaterial m = b.BlockMaterial;
            if (m == EnumBlockMaterial.Air || m == EnumBlockMaterial.Plant) continue;
            casters[id] = true;
            tops[id] = TopOf(b);
        }
        _casters = casters;
        _tops = tops;
    }

    /// <summary>
    /// Height of the block's top surface: the highest selection box, or collision box when
    /// there is no selection box, clamped to one block; a full block when neither gives one.
    /// </summary>
    private static float TopOf(Block block)
    {
        // Selection boxes are used when there is at least one; otherwise the collision boxes.
        Cuboidf[] boxes = block.SelectionBoxes is { Length: > 0 } s ? s : block.CollisionBoxes;
        if (boxes == null || boxes.Length == 0) return 1f;
        float max = 0f;
        for (int i = 0; i < boxes.Length; i++)
            if (boxes[i] != null) max = Math.Max(max, boxes[i].Y2);
        // A slab-like box with Y2 0.5 gives 0.5, Y2 1.5 is clamped to 1, and boxes that all reach
        // no higher than 0 give a full block.
        return max > 0f ? Math.Min(max, 1f) : 1f;
    }

    /// <summary>
    /// Row-major: z picks the row and x the column, each wrapped by Mod.
    /// </summary>
    private int SlotIndex(int mx, int mz) => Mod(mz, _slots) * _slots + Mod(mx, _slots);

    /// <summary>
    /// Always returns a value in 0..m-1 for positive m, e.g. Mod(-1, 12) = 11.
    /// </summary>
    private static int Mod(int v, int m) => ((v % m) + m) % m;

    /// <summary>
    /// Rounds toward negative infinity: FloorDiv(-1, 32) = -1 and FloorDiv(-33, 32) = -2.
    /// </summary>
    private static int FloorDiv(int v, int d) => v < 0 ? -((-v + d - 1) / d) : v / d;

    /// <summary>
    /// z takes the high 32 bits and x the low 32; the uint cast keeps a negative x from spreading
    /// ones into z, e.g. Key(-1, 2) unpacks back to (-1, 2).
    /// </summary>
    private static long Key(int mx, int mz) => ((long)mz << ChunkSize) | (uint)mx;
}
