/*
 * Keeps a camera-following 3D R8 texture of chunk room masks and the few nearest room boxes ready
 * for the fog shader. Each frame, Update does several things in order. It recreates the texture
 * and republishes the world to the baker when needed. It moves the chunk window and requests bakes
 * for chunks that newly entered it. It collects finished results and uploads a capped number into
 * their atlas tiles. Last, it derives the shader offsets and the nearest merged boxes. Push binds
 * that state to a program, while Release and Dispose drop the texture and unpublish the world.
 * Results from an older generation, or for a chunk that has left the window, are dropped.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using IxviBex.Features.DynamicShadows;

namespace IxviBex.Features.VolumetricFog.Rooms;

/// <summary>
/// The client's per-chunk room answers, uploaded as one 128x96x128 single-channel
/// volume that moves with the camera one chunk column at a time. The texture is a
/// 4x3x4 atlas of 32^3 chunks, so a chunk keeps its tile until it leaves the window
/// and no cell is shifted on a camera move.
/// The march reads R: is this point inside a room or is it open air?
/// </summary>
internal sealed class RoomMaskVolume : IDisposable {
    private int _tex;
    private bool _clearTexture;
    /// <summary>
    /// True only when the texture exists, a window is set and the last Update picked at least one
    /// box.
    /// </summary>
    internal bool HasRooms { get { return Ready && _boxCount > 0; } }

    private const int ChunkSize = 32;
    /// <summary>
    /// The window is 4 chunks wide, 3 tall and 4 deep; Follow, SlotOf, the tile offsets and the
    /// slot decoding in WriteSlot and ClearSlot all rely on these counts.
    /// </summary>
    private const int NX = 4, NY = 3, NZ = 4;
    private const int SizeX = NX * ChunkSize, SizeY = NY * ChunkSize, SizeZ = NZ * ChunkSize;
    private const int SlotCount = NX * NY * NZ;
    /// <summary>
    /// Counts only real texture writes in Upload; skipped or cleared results do not use up the
    /// budget.
    /// </summary>
    private const int UploadsPerFrame = 8;
    /// <summary>
    /// Each box takes four floats in _boxMin and _boxMax, so four boxes fill both 16-float arrays.
    /// </summary>
    private const int MaxBoxes = 4;
    /// <summary>
    /// Marks a slot with no chunk assigned; Follow compares it like any key, so a bake is requested
    /// for every slot it meets.
    /// </summary>
    private const long NoChunk = long.MinValue;
    private const string Sampler = "vf_RoomTex";

    // Normalised to the volume: the march scales a point by this instead of dividing.
    private static readonly Vec3f InvSize = new Vec3f(1f / SizeX, 1f / SizeY, 1f / SizeZ);
    private static readonly Vec3f Size = new Vec3f(SizeX, SizeY, SizeZ);

    private readonly RoomMaskBaker _baker = new RoomMaskBaker();
    private byte[] _emptyChunk;          // one chunk of zeros, uploaded for a slot with no room
    private RoomMaskBaker.Window _window;
    /// <summary>
    /// Bumped by every Restart; Collect drops results tagged with any other value.
    /// </summary>
    private int _generation;
    private ClientWorldMap _map;
    /// <summary>
    /// Whether the baker currently holds a World from Restart; Release withdraws it with
    /// Publish(null).
    /// </summary>
    private bool _published;

    // Avoids rebinding the two constants while one program draws several lights.
    private ShaderProgram _constantsWrittenTo;

    /// <summary>
    /// Slot i holds the packed key of the chunk that owns tile i, and _slotMask[i] holds its
    /// uploaded mask (null means the tile is zeros).
    /// </summary>
    private readonly long[] _slotKey = new long[SlotCount];
    private readonly RoomMaskBaker.Mask[] _slotMask = new RoomMaskBaker.Mask[SlotCount];
    /// <summary>
    /// Results waiting for upload, one per chunk key, so a newer bake replaces an older one not yet
    /// uploaded.
    /// </summary>
    private readonly Dictionary<long, RoomMaskBaker.Result> _pending = new Dictionary<long, RoomMaskBaker.Result>();
    private readonly List<long> _taken = new List<long>();

    /// <summary>
    /// Eye-relative window corner and the eye's normalised atlas position, both rebuilt each
    /// Update.
    /// </summary>
    private readonly Vec3f _windowMin = new Vec3f();
    private readonly Vec3f _texBase = new Vec3f();

    /// <summary>
    /// Set whenever a slot's mask changes, so MergeBoxes runs only on frames that need it.
    /// </summary>
    private bool _boxesDirty;
    private int _boxCount;
    private readonly List<Box> _boxes = new List<Box>();
    private readonly List<double> _boxDistance = new List<double>();
    private readonly float[] _boxMin = new float[MaxBoxes * 4];
    private readonly float[] _boxMax = new float[MaxBoxes * 4];

    internal RoomMaskVolume() {
        Array.Fill(_slotKey, NoChunk);
    }

    /// <summary>
    /// Both hold only between a Restart and the first Follow that sets a window, up to the next
    /// Release.
    /// </summary>
    private bool Ready { get { return _tex != 0 && _window != null; } }

    /// <summary>
    /// Called from the main thread only, once per frame, before the fog pass.
    /// </summary>
    internal void Update(ClientMain game, Vec3d origin, ILogger logger, bool debug) {
        ClientWorldMap map = game.WorldMap;
        if (map == null) return;

        // The texture is missing on the first call and after Release; a new texture also needs
        // fresh slots, so it forces a Restart.
        bool cleared = _tex == 0;
        if (cleared) Create();
        if (cleared || !_published || !ReferenceEquals(map, _map))
            Restart(game, map, cleared);

        // Follow runs before Collect so results for chunks that just scrolled out fail the
        // slot-key check, and Wake comes after Follow's requests.
        Follow(origin.X, origin.Y, origin.Z);
        Collect();
        Upload();
        _baker.Wake();

        // The window's corner in shader space, and where chunk (cx,cy,cz) sits in
        // the atlas - which moves only when the window crosses a chunk boundary.
        RoomMaskBaker.Window w = _window;
        // Example: X0 = 5, origin.X = 200 gives wx = 160 - 200 = -40; Mod(5,4) = 1, so texBase.X =
        // (32 + 40) / 128 = 0.5625, i.e. texel 72, which is chunk 6 (tile 2) plus 8 cells, where
        // the eye at 200 sits.
        float wx = (float)(w.X0 * ChunkSize - origin.X);
        float wy = (float)(w.Y0 * ChunkSize - origin.Y);
        float wz = (float)(w.Z0 * ChunkSize - origin.Z);
        _windowMin.Set(wx, wy, wz);
        _texBase.Set((Mod(w.X0, NX) * ChunkSize - wx) / SizeX,
                     (Mod(w.Y0, NY) * ChunkSize - wy) / SizeY,
                     (Mod(w.Z0, NZ) * ChunkSize - wz) / SizeZ);

        // Boxes are merged only when masks change, but picking runs every frame because the
        // nearest four depend on the eye.
        if (_boxesDirty) MergeBoxes();
        PickBoxes(origin);
        Report(logger, debug);
    }

    /// <summary>
    /// Binds the texture and the atlas constants. On the main thread, once per pass.
    /// </summary>
    /// <param name="march">The wispy pass marches step by step; it takes the boxes.</param>
    internal void Push(ShaderProgram s, int unit, bool march) {
        bool on = Ready;
        // Binding texture 0 when not ready keeps the sampler from reading a deleted or stale
        // texture; vf_RoomOn tells the shader to ignore it.
        BindSampler(s, Sampler, unit, on ? _tex : 0);
        s.Uniform("vf_RoomOn", on ? 1f : 0f);
        int boxes = on && march ? _boxCount : 0;
        s.Uniform("vf_RoomBoxCount", boxes);
        if (!on) return;

        // Size and InvSize never change, so they are written once per program object.
        if (!ReferenceEquals(s, _constantsWrittenTo)) {
            s.Uniform("vf_RoomSize", Size);
            s.Uniform("vf_RoomInvSize", InvSize);
            _constantsWrittenTo = s;
        }
        s.Uniform("vf_RoomWindowMin", _windowMin);
        s.Uniform("vf_RoomTexBase", _texBase);

        if (boxes == 0) return;
        s.UniformMatrix("vf_RoomBoxMin", _boxMin);
        s.UniformMatrix("vf_RoomBoxMax", _boxMax);
    }

    internal void RecordBlock(int x, int y, int z, int oldId) { _baker.RecordBlock(x, y, z, oldId); }

    internal void RecordChunk(int cx, int cy, int cz, bool loaded) { _baker.RecordChunk(cx, cy, cz, loaded); }

    internal void Release() {
        // Nothing to undo when no world is published and no texture exists, so repeated calls are
        // harmless.
        if (!_published && _tex == 0) return;
        if (_published) { _baker.Publish(null); _published = false; }
        if (_tex != 0) { GL.DeleteTexture(_tex); _tex = 0; }
        ResetSlots();
        _window = null;
        _map = null;
    }

    public void Dispose() {
        Release();
        _baker.Dispose();
    }

    private void Create() {
        _clearTexture = HasClearTexture();
        _tex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture3D, _tex);
        // Allocates storage without data; the contents start undefined, hence the clear or zero
        // upload below.
        GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.R8,
            SizeX, SizeY, SizeZ, 0, PixelFormat.Red, PixelType.UnsignedByte, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // Repeat wrapping lets a sample past the atlas edge land on the tile of the chunk on the
        // far side, matching the modulo slot layout.
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.Repeat);
        // A single level keeps the texture complete without mipmaps.
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureBaseLevel, 0);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMaxLevel, 0);
        if (_clearTexture) {
            GL.ClearTexImage(_tex, 0, PixelFormat.Red, PixelType.UnsignedByte, IntPtr.Zero);
        } else {
            for (int s = 0; s < SlotCount; s++) WriteSlot(s, EmptyChunk());
        }
        GL.BindTexture(TextureTarget.Texture3D, 0);
    }

    private static bool HasClearTexture() {
        int major = GL.GetInteger(GetPName.MajorVersion);
        int minor = GL.GetInteger(GetPName.MinorVersion);
        // Clear-texture calls are core from GL 4.4; older contexts need the ARB extension, else
        // zeros are uploaded per slot.
        if (major > 4 || (major == 4 && minor >= 4)) return true;
        int count = GL.GetInteger(GetPName.NumExtensions);
        for (int i = 0; i < count; i++)
            if (GL.GetString(StringNameIndexed.Extensions, i) == "GL_ARB_clear_texture") return true;
        return false;
    }

    /// <summary>
    /// Allocated once, 32*32*32 = 32768 zero bytes, and reused for every empty slot.
    /// </summary>
    private byte[] EmptyChunk() { return _emptyChunk ?? (_emptyChunk = new byte[ChunkSize * ChunkSize * ChunkSize]); }

    /// <summary>
    /// Starts over on a new connection. Fresh slots and a fresh generation are what
    /// keep a world from ever reading another world's rooms; clearing the slots (or
    /// the whole texture, if the driver allows) just stops a stale mask outliving its
    /// chunk, which would leave a hole on a new chunk at the same position.
    /// </summary>
    private void Restart(ClientMain game, ClientWorldMap map, bool cleared) {
        _generation++;
        // A freshly created texture was already zeroed in Create, so only a reused one needs its
        // held tiles cleared.
        if (!cleared) {
            for (int s = 0; s < SlotCount; s++)
                if (_slotMask[s] != null) ClearSlot(s);
        }
        ResetSlots();
        _window = null;
        _map = map;
        // The baker gets the new generation with the map and block list, so its results can be
        // matched against _generation.
        _baker.Publish(new RoomMaskBaker.World(_generation, map, ((GameMain)game).Blocks));
        _published = true;
    }

    private void ResetSlots() {
        Array.Fill(_slotKey, NoChunk);
        Array.Clear(_slotMask);
        _pending.Clear();
        _boxes.Clear();
        _boxCount = 0;
        _boxesDirty = false;
    }

    /// <summary>
    /// Keeps the camera inside the window: the window only moves when the camera
    /// leaves the middle of a band, so small moves back and forth rebake nothing.
    /// A move recentres the window on the camera, in whole chunks.
    /// </summary>
    private void Follow(double px, double py, double pz) {
        // Example on X: fcx = 6.25 with no window gives x0 = floor(4.25) = 4; moving to fcx = 7.1
        // makes rel = 3.1, outside [1,3], so x0 becomes floor(5.1) = 5.
        double fcx = px / ChunkSize, fcy = py / ChunkSize, fcz = pz / ChunkSize;
        RoomMaskBaker.Window w = _window;
        int x0 = w != null && InBand(fcx - w.X0, NX) ? w.X0 : (int)Math.Floor(fcx - NX / 2.0);
        int y0 = w != null && InBand(fcy - w.Y0, NY) ? w.Y0 : (int)Math.Floor(fcy - NY / 2.0);
        int z0 = w != null && InBand(fcz - w.Z0, NZ) ? w.Z0 : (int)Math.Floor(fcz - NZ / 2.0);
        // Nothing moved, so no request or clear is needed.
        if (w != null && x0 == w.X0 && y0 == w.Y0 && z0 == w.Z0) return;

        // Set the position before asking about any chunk: Request drops cells outside
        // the window, so nothing is requested against the old one.
        RoomMaskBaker.Window window = new RoomMaskBaker.Window(x0, y0, z0);
        _baker.MoveWindow(window);

        for (int dz = 0; dz < NZ; dz++)
        for (int dy = 0; dy < NY; dy++)
        for (int dx = 0; dx < NX; dx++) {
            int cx = x0 + dx, cy = y0 + dy, cz = z0 + dz;
            int slot = SlotOf(cx, cy, cz);
            long key = CellKey.Pack(cx, cy, cz);
            // A chunk already in its tile keeps its mask; only a tile whose owner changed is
            // cleared and rebaked.
            if (_slotKey[slot] != key) {
                if (_slotMask[slot] != null) ClearSlot(slot);
                _slotKey[slot] = key;
                _baker.Request(key, _generation);
            }
        }
        _window = window;
    }

    private static bool InBand(double rel, int n) {
        // For n = 4 the band is rel in [1,3]; for n = 3 it is [0.5,2.5], so the camera stays at
        // least half a chunk from the vertical ends.
        double margin = (n - 2) / 2.0;
        return rel >= margin && rel <= n - margin;
    }

    private void Collect() {
        RoomMaskBaker.Result r;
        while (_baker.Results.TryDequeue(out r)) {
            if (r.Generation != _generation) continue;
            // Compared by key, not by slot, because a newer chunk may now own the same tile.
            if (_slotKey[SlotOf(r.ChunkX, r.ChunkY, r.ChunkZ)] != r.Key) continue;   // scrolled away
            _pending[r.Key] = r;   // latest for a chunk wins
        }
    }

    /// <summary>
    /// Uploads at most UploadsPerFrame chunks a frame, so a burst of bakes - a cavern
    /// arriving in one go - never stalls a frame; the rest wait for the next one.
    /// </summary>
    private void Upload() {
        if (_pending.Count == 0) return;
        int uploaded = 0;
        _taken.Clear();

        // Entries are visited in dictionary order; the ones not reached stay pending for the next
        // frame.
        foreach (KeyValuePair<long, RoomMaskBaker.Result> e in _pending) {
            long key = e.Key;
            RoomMaskBaker.Result r = e.Value;
            if (uploaded >= UploadsPerFrame) break;
            // Every visited entry is removed afterwards, even one that was skipped, cleared or
            // matched the held hash.
            _taken.Add(key);
            int slot = SlotOf(r.ChunkX, r.ChunkY, r.ChunkZ);
            if (_slotKey[slot] != key) continue;
            RoomMaskBaker.Mask held = _slotMask[slot];
            // A null mask means the chunk has no room air, so its tile returns to zeros.
            if (r.Mask == null) {
                if (held != null) ClearSlot(slot);
            } else if (held == null || held.Hash != r.Mask.Hash) {
                WriteSlot(slot, r.Mask.Data);
                _slotMask[slot] = r.Mask;
                _boxesDirty = true;
                uploaded++;
            }
        }
        // Removal happens after the loop because changing a Dictionary while enumerating it
        // throws.
        foreach (long key in _taken) _pending.Remove(key);
        _statUploads += uploaded;
    }

    private void ClearSlot(int slot) {
        _slotMask[slot] = null;
        _boxesDirty = true;
        if (!_clearTexture) { WriteSlot(slot, EmptyChunk()); return; }
        // Inverse of SlotOf: slot 29 gives x = 1, y = 7 % 3 = 1, z = 29 / 12 = 2.
        int x = slot % NX, y = (slot / NX) % NY, z = slot / (NX * NY);
        GL.ClearTexSubImage(_tex, 0, x * ChunkSize, y * ChunkSize, z * ChunkSize,
            ChunkSize, ChunkSize, ChunkSize,
            PixelFormat.Red, PixelType.UnsignedByte, IntPtr.Zero);
    }

    private void WriteSlot(int slot, byte[] data) {
        int x = slot % NX, y = (slot / NX) % NY, z = slot / (NX * NY);
        GL.BindTexture(TextureTarget.Texture3D, _tex);
        GL.TexSubImage3D(TextureTarget.Texture3D, 0,
            x * ChunkSize, y * ChunkSize, z * ChunkSize,
            ChunkSize, ChunkSize, ChunkSize,
            PixelFormat.Red, PixelType.UnsignedByte, data);
        // Unbinding keeps later GL code from changing this texture through unit state.
        GL.BindTexture(TextureTarget.Texture3D, 0);
    }

    /// <summary>
    /// Folds the chunk boxes that touch or overlap; a column of idle caverns then costs
    /// the march one box, or two, instead of one per chunk.
    /// </summary>
    private void MergeBoxes() {
        _boxesDirty = false;
        _boxes.Clear();
        for (int s = 0; s < SlotCount; s++) {
            RoomMaskBaker.Mask m = _slotMask[s];
            if (m == null) continue;   // only shelled boxes; a room-less one has nothing to enter
            int cx, cy, cz;
            CellKey.Unpack(_slotKey[s], out cx, out cy, out cz);
            int bx = cx * ChunkSize, by = cy * ChunkSize, bz = cz * ChunkSize;
            // Inclusive element bounds -> a half-open box.
            _boxes.Add(new Box {
                X0 = bx + m.MinX, Y0 = by + m.MinY, Z0 = bz + m.MinZ,
                X1 = bx + m.MaxX + 1, Y1 = by + m.MaxY + 1, Z1 = bz + m.MaxZ + 1
            });
        }

        // Repeats until a pass merges nothing, since a grown box can now touch one that was
        // checked before.
        for (bool merged = true; merged;) {
            merged = false;
            for (int i = 0; i < _boxes.Count; i++)
            for (int j = _boxes.Count - 1; j > i; j--) {
                Box a = _boxes[i], b = _boxes[j];
                // Uses <= on half-open bounds, so boxes that only share a face merge: x [0,32) and
                // [32,64) become [0,64).
                if (a.X0 <= b.X1 && b.X0 <= a.X1 && a.Y0 <= b.Y1 && b.Y0 <= a.Y1 && a.Z0 <= b.Z1 && b.Z0 <= a.Z1) {
                    _boxes[i] = new Box {
                        X0 = Math.Min(a.X0, b.X0), Y0 = Math.Min(a.Y0, b.Y0), Z0 = Math.Min(a.Z0, b.Z0),
                        X1 = Math.Max(a.X1, b.X1), Y1 = Math.Max(a.Y1, b.Y1), Z1 = Math.Max(a.Z1, b.Z1)
                    };
                    _boxes.RemoveAt(j);
                    merged = true;
                }
            }
        }
    }

    /// <summary>
    /// Turns the nearest four merged boxes into eye-relative min and max corners. A
    /// shelter past the fourth is simply not a stop point: the beam runs unshortened
    /// there, which is the rare case - four roomed chunk columns inside one fog range.
    /// </summary>
    private void PickBoxes(Vec3d origin) {
        _boxCount = 0;
        if (_boxes.Count == 0) return;

        _boxDistance.Clear();
        foreach (Box b in _boxes) {
            // Distance from the eye to the nearest point of the box on each axis, zero when the
            // eye is inside it on that axis.
            double dx = Math.Max(Math.Max(b.X0 - origin.X, origin.X - b.X1), 0);
            double dy = Math.Max(Math.Max(b.Y0 - origin.Y, origin.Y - b.Y1), 0);
            double dz = Math.Max(Math.Max(b.Z0 - origin.Z, origin.Z - b.Z1), 0);
            _boxDistance.Add(dx * dx + dy * dy + dz * dz);
        }

        // Selection by repeated minimum; a chosen box gets MaxValue so it is never picked twice.
        while (_boxCount < MaxBoxes) {
            int best = -1;
            for (int i = 0; i < _boxDistance.Count; i++)
                if (_boxDistance[i] < double.MaxValue && (best < 0 || _boxDistance[i] < _boxDistance[best])) best = i;
            if (best < 0) break;

            _boxDistance[best] = double.MaxValue;
            Box b = _boxes[best];
            // Four floats per box; only the first three of each group are written.
            int p = 4 * _boxCount++;
            _boxMin[p] = (float)(b.X0 - origin.X);
            _boxMin[p + 1] = (float)(b.Y0 - origin.Y);
            _boxMin[p + 2] = (float)(b.Z0 - origin.Z);
            _boxMax[p] = (float)(b.X1 - origin.X);
            _boxMax[p + 1] = (float)(b.Y1 - origin.Y);
            _boxMax[p + 2] = (float)(b.Z1 - origin.Z);
        }
    }

    private struct Box { internal int X0, Y0, Z0, X1, Y1, Z1; }

    /// <summary>
    /// Binds the sampler uniform directly, caching its location on the program,
    /// and binds the texture to the given unit.
    /// </summary>
    private static void BindSampler(ShaderProgram s, string name, int unit, int texture) {
        int loc;
        // The location is cached on the program, so the lookup only runs once per program and
        // name.
        if (!s.uniformLocations.TryGetValue(name, out loc)) {
            loc = GL.GetUniformLocation(s.ProgramId, name);
            s.uniformLocations[name] = loc;
        }
        GL.Uniform1(loc, unit);
        // The sampler uniform holds the unit index, and the texture is bound to that same unit.
        GL.ActiveTexture(TextureUnit.Texture0 + unit);
        GL.BindTexture(TextureTarget.Texture3D, texture);
    }

    private static int SlotOf(int cx, int cy, int cz) {
        // x varies fastest: chunk (5,-1,6) maps to 1 + 4 * (2 + 3 * 2) = 33.
        return Mod(cx, NX) + NX * (Mod(cy, NY) + NY * Mod(cz, NZ));
    }

    private static int Mod(int v, int n) {
        // Plain % keeps the sign, so this adds n: Mod(-1, 4) = (-1 + 4) % 4 = 3.
        return ((v % n) + n) % n;
    }

    private void Report(ILogger logger, bool debug) {
        // Checked every frame even without debug, so a bake failure always reaches the log.
        string error = _baker.TakeFirstError();
        if (error != null)
            logger.Warning("[IxviBex] Room mask: a bake failed ({0}); retried a few times, then on the next change there.", error);
        if (!debug) return;

        long now = Environment.TickCount64;
        if (now < _nextReportMs) return;
        // Statistics are logged at most once every 5000 ms, and only when something was baked or
        // uploaded.
        _nextReportMs = now + 5000;

        var (bakes, rooms, failures, bakeMs, maxMs) = _baker.TakeStats();
        long uploads = _statUploads;
        _statUploads = 0;
        if (bakes == 0 && uploads == 0) return;

        int roomed = 0;
        // Counts tiles that hold a mask, i.e. chunks with room air.
        foreach (RoomMaskBaker.Mask m in _slotMask) if (m != null) roomed++;
        logger.Notification(
            "[IxviBex] Room mask (5 s): {0} bakes ({1} with room air, {2} failed), worker {3:F1} ms, slowest {4:F2} ms; {5} chunk uploads; {6}/{7} chunks hold room air in {8} boxes, {9} waiting.",
            bakes, rooms, failures, bakeMs, maxMs, uploads, roomed, SlotCount, _boxes.Count, _pending.Count);
    }

    private long _statUploads;
    private long _nextReportMs;
}
