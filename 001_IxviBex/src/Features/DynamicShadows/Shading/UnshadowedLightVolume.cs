/*
 * Keeps a 3D texture of unshadowed block light for a 6x4x6-chunk window that follows the player,
 * and hands it to the shadow shader. Each frame, Update runs these steps in order: restart the
 * baker if the world or mode changed, move the window, collect finished bakes, upload a few of
 * them, then compute the shader uniforms. Chunks map to fixed texture slots by coordinate modulo
 * window size, and the texture wraps with Repeat, so a window move only rebakes the slots whose
 * chunk changed. A generation counter is shared with the baker, and each slot's key marks which
 * chunk it holds; results that fail either check are handed back to the baker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Features.DynamicShadows.Diagnostics;
using IxviBex.Features.DynamicShadows.Lights;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace IxviBex.Features.DynamicShadows.Shading
{
    /// <summary>
    /// The 6x4x6 window of 32-block chunks around the player that hold unshadowed
    /// block light, kept as one 3D texture the shadow pass reads.
    /// <para/>
    /// A fixed array of 144 slots. Each chunk lives in the slot given by its
    /// coordinates modulo the window size, so moving the window only rewrites the
    /// slots whose chunk changed. Bakes run on <see cref="UnshadowedLightBaker"/>;
    /// results are uploaded here, at most eight per frame, and skipped when the
    /// slot already holds the same hash.
    /// </summary>
    internal sealed class UnshadowedLightVolume : IDisposable
    {
        private const int ChunkSize = 32;
        private const int NX = 6, NY = 4, NZ = 6;
        private const int SizeX = NX * ChunkSize;
        private const int SizeY = NY * ChunkSize;
        private const int SizeZ = NZ * ChunkSize;
        private const int SlotCount = NX * NY * NZ;
        private const int UploadsPerFrame = 8;
        /// <summary>
        /// Sentinel key for a slot that holds no chunk; every real key differs from it, so Follow
        /// rebakes such a slot.
        /// </summary>
        private const long NoChunk = unchecked((long)0x8000_0000_0000_0000);

        private static readonly Vec3f InvSize = new Vec3f(1f / SizeX, 1f / SizeY, 1f / SizeZ);
        private static readonly Vec3f Size = new Vec3f(SizeX, SizeY, SizeZ);

        private readonly UnshadowedLightBaker _baker = new UnshadowedLightBaker();
        /// <summary>
        /// Per-slot state, indexed by SlotOf: the packed chunk key the slot is meant to hold,
        /// whether texels were written, and the hash of the data written.
        /// </summary>
        private readonly long[] _slotKey = new long[SlotCount];
        private readonly bool[] _slotLit = new bool[SlotCount];
        private readonly ulong[] _slotHash = new ulong[SlotCount];
        /// <summary>
        /// Finished bakes waiting for upload, one per chunk key; a newer result replaces an older
        /// one, and the older one goes back to the baker.
        /// </summary>
        private readonly Dictionary<long, UnshadowedLightBaker.Result> _pending = new Dictionary<long, UnshadowedLightBaker.Result>();
        /// <summary>
        /// Scratch list for Upload, because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<long> _taken = new List<long>();
        private readonly Vec3f _windowMin = new Vec3f(), _texOffset = new Vec3f();

        private const string Sampler = "ul_volume";
        private int _tex;
        private bool _clearTexture;
        private byte[] _darkChunk;

        private UnshadowedLightBaker.Window _window;
        /// <summary>
        /// Raised by Restart; results from an earlier generation are discarded in Collect.
        /// </summary>
        private int _generation;

        private ClientWorldMap _map;
        private bool _allPlacedUnshadowed;
        private bool _published;

        private long _statUploads;
        private long _nextReportMs;

        internal UnshadowedLightVolume()
        {
            Array.Fill(_slotKey, NoChunk);
        }

        private bool Ready
        {
            get { return _tex != 0 && _window != null; }
        }

        /// <summary>
        /// Runs on the client thread, which holds the GL context.
        /// </summary>
        internal void Update(ClientMain game, double playerX, double playerY, double playerZ, Vec3d camPos, bool allPlacedUnshadowed, ILogger logger)
        {
            ClientWorldMap wm = game.WorldMap;
            // Nothing runs until the map's light tables exist.
            if (wm?.hueLevels == null || wm.satLevels == null || wm.BlockLightLevels == null) return;

            bool firstUse = _tex == 0;
            if (firstUse) Create();

            // Restart covers the first use, the state after Release (no longer published), a new
            // map, and a change of the unshadowed mode; on first use the texture was just cleared,
            // so lit slots need no clearing.
            if (firstUse || !_published || wm != _map
                || allPlacedUnshadowed != _allPlacedUnshadowed)
            {
                Restart(game, wm, allPlacedUnshadowed, cleared: firstUse);
            }

            Follow(playerX, playerY, playerZ);
            Collect();
            Upload();

            UnshadowedLightBaker.Window w = _window;
            // The window's minimum corner in world blocks minus the camera position, i.e.
            // camera-relative.
            _windowMin.Set(
                (float)(w.X0 * ChunkSize - camPos.X),
                (float)(w.Y0 * ChunkSize - camPos.Y),
                (float)(w.Z0 * ChunkSize - camPos.Z));
            // Texel position of the window's origin chunk. With X0 = -1, Mod gives 5 and the
            // offset is 160; sampling past the texture edge then wraps to slot 0.
            _texOffset.Set(
                (float)(Mod(w.X0, NX) * ChunkSize),
                (float)(Mod(w.Y0, NY) * ChunkSize),
                (float)(Mod(w.Z0, NZ) * ChunkSize));

            Report(logger);
        }

        internal void Push(ShaderProgram s, bool debug)
        {
            bool ready = Ready;
            // When not ready, texture 0 is bound and ul_on and ul_debug are 0, and the window
            // uniforms are not set.
            LightTable.BindSampler(s, Sampler, s.textureLocations.Count, TextureTarget.Texture3D, ready ? _tex : 0);
            s.Uniform("ul_on", ready ? 1 : 0);
            s.Uniform("ul_debug", ready && debug ? 1 : 0);
            if (!ready) return;

            s.Uniform("ul_windowMin", _windowMin);
            s.Uniform("ul_texOffset", _texOffset);
            s.Uniform("ul_invSize", InvSize);
            s.Uniform("ul_size", Size);
        }

        internal void RecordBlock(int x, int y, int z)
        {
            _baker.RecordBlock(x, y, z);
        }

        internal void RecordChunk(int cx, int cy, int cz)
        {
            _baker.RecordChunk(cx, cy, cz);
        }

        internal void Release()
        {
            // Nothing to release twice; a second call returns here.
            if (!_published && _tex == 0) return;
            if (_published) { _baker.Publish(null); _published = false; }
            if (_tex != 0) { GL.DeleteTexture(_tex); _tex = 0; }
            ResetSlots();
            _window = null;
            _map = null;
        }

        public void Dispose()
        {
            Release();
            _baker.Dispose();
        }

        private void Create()
        {
            // Decided once per texture; ClearSlot and Create pick zero-clears or uploads of the
            // zero buffer from it.
            _clearTexture = HasClearTexture();
            _tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture3D, _tex);
            // Allocates storage with no data; the contents are set just below.
            GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.Rgba8,
                SizeX, SizeY, SizeZ, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.Repeat);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureBaseLevel, 0);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMaxLevel, 0);
            if (_clearTexture)
            {
                // With null data the whole texture is filled with zeros.
                GL.ClearTexImage(_tex, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            }
            else
            {
                // Fallback without clear support: uploads the shared zero buffer into all 144
                // slots.
                for (int slot = 0; slot < SlotCount; slot++) WriteSlot(slot, DarkChunk());
            }
            GL.BindTexture(TextureTarget.Texture3D, 0);
        }

        private static bool HasClearTexture()
        {
            int major = GL.GetInteger(GetPName.MajorVersion);
            int minor = GL.GetInteger(GetPName.MinorVersion);
            // Clear-texture commands are core from GL 4.4; older contexts need the extension.
            if (major > 4 || (major == 4 && minor >= 4)) return true;

            int count = GL.GetInteger(GetPName.NumExtensions);
            for (int i = 0; i < count; i++)
            {
                if (GL.GetString(StringNameIndexed.Extensions, i) == "GL_ARB_clear_texture") return true;
            }
            return false;
        }

        private byte[] DarkChunk()
        {
            // 32³ texels × 4 bytes = 131072 zero bytes, allocated on first need and then reused.
            return _darkChunk ??= new byte[ChunkSize * ChunkSize * ChunkSize * 4];
        }

        private void Restart(ClientMain game, ClientWorldMap map, bool allPlacedUnshadowed, bool cleared)
        {
            _generation++;

            if (!cleared)
            {
                // Zeroes slots from the previous run so the texture shows no old light while new
                // bakes arrive.
                for (int s = 0; s < SlotCount; s++)
                {
                    if (_slotLit[s]) ClearSlot(s);
                }
            }
            ResetSlots();
            // With _window null and every key reset to the sentinel, the next Follow requests a
            // bake for all 144 slots.
            _window = null;
            _map = map;
            _allPlacedUnshadowed = allPlacedUnshadowed;
            _baker.Publish(new UnshadowedLightBaker.World(_generation, map, game.Blocks, game.GetLockFreeBlockAccessor(), allPlacedUnshadowed));
            _published = true;
        }

        private void ResetSlots()
        {
            Array.Fill(_slotKey, NoChunk);
            Array.Clear(_slotLit);
            Array.Clear(_slotHash);
            // Results still queued for upload go back to the baker before the dictionary is
            // emptied.
            foreach (UnshadowedLightBaker.Result r in _pending.Values) _baker.Return(r);
            _pending.Clear();
        }

        /// <summary>
        /// Keeps the window's origin on each axis while the player stays inside its
        /// middle band, otherwise re-centres it on the player, and requests a bake for
        /// every slot whose chunk changed.
        /// </summary>
        private void Follow(double px, double py, double pz)
        {
            double fx = px / ChunkSize;
            double fy = py / ChunkSize;
            double fz = pz / ChunkSize;

            UnshadowedLightBaker.Window prev = _window;
            // Per axis: keep the old origin while the player is inside the band, otherwise start
            // at floor(f − n/2). With fx = 10.5 that gives floor(7.5) = 7, so rel = 3.5 sits in
            // the middle.
            int want0 = prev != null && InBand(fx - prev.X0, NX) ? prev.X0 : (int)Math.Floor(fx - NX / 2);
            int want1 = prev != null && InBand(fy - prev.Y0, NY) ? prev.Y0 : (int)Math.Floor(fy - NY / 2);
            int want2 = prev != null && InBand(fz - prev.Z0, NZ) ? prev.Z0 : (int)Math.Floor(fz - NZ / 2);
            // A stay inside the band on all three axes changes nothing, so no requests are sent.
            if (prev != null && want0 == prev.X0 && want1 == prev.Y0 && want2 == prev.Z0) return;

            for (int a = 0; a < NZ; a++)
            {
                for (int b = 0; b < NY; b++)
                {
                    for (int c = 0; c < NX; c++)
                    {
                        int cx = want0 + c, cy = want1 + b, cz = want2 + a;
                        int slot = SlotOf(cx, cy, cz);
                        long packed = CellKey.Pack(cx, cy, cz);
                        // A slot that already holds this chunk keeps its texels; only slots that
                        // get a new chunk are cleared and requested.
                        if (_slotKey[slot] == packed) continue;
                        if (_slotLit[slot]) ClearSlot(slot);
                        _slotKey[slot] = packed;
                        // The request carries the current generation, so Collect can drop answers
                        // made for an earlier world.
                        _baker.Request(packed, _generation);
                    }
                }
            }
            _window = new UnshadowedLightBaker.Window(want0, want1, want2);
            _baker.MoveWindow(_window);
        }

        private static bool InBand(double rel, int n)
        {
            // For NX = 6 the band is 2, so the window stays while 2 ≤ rel ≤ 4; for NY = 4 it stays
            // while 1 ≤ rel ≤ 3. With X0 = 7, fx = 11.2 gives rel 4.2, so the window re-centres to
            // 8.
            int band = (n - 2) / 2;
            return rel >= band && rel <= n - band;
        }

        private void Collect()
        {
            while (_baker.Results.TryDequeue(out UnshadowedLightBaker.Result r))
            {
                // Drops results from an old generation, and results whose slot has since been
                // handed to another chunk by a window move.
                if (r.Generation != _generation || _slotKey[SlotOf(r.ChunkX, r.ChunkY, r.ChunkZ)] != r.Key)
                {
                    _baker.Return(r);
                    continue;
                }
                if (_pending.Remove(r.Key, out UnshadowedLightBaker.Result old)) _baker.Return(old);
                _pending[r.Key] = r;
            }
        }

        private void Upload()
        {
            if (_pending.Count == 0) return;

            int done = 0;
            _taken.Clear();
            foreach (KeyValuePair<long, UnshadowedLightBaker.Result> entry in _pending)
            {
                // The cap counts only texture writes; empty results and ones with an unchanged
                // hash are still consumed, but do not count toward the eight.
                if (done >= UploadsPerFrame) break;
                long key = entry.Key;
                UnshadowedLightBaker.Result r = entry.Value;
                _taken.Add(key);

                int slot = SlotOf(r.ChunkX, r.ChunkY, r.ChunkZ);
                // An entry whose slot now holds another chunk is taken and discarded without a
                // write.
                if (_slotKey[slot] == key)
                {
                    // Null data means the chunk has no light, so a lit slot is zeroed.
                    if (r.Data == null)
                    {
                        if (_slotLit[slot]) ClearSlot(slot);
                    }
                    else if (!_slotLit[slot] || _slotHash[slot] != r.Hash)
                    {
                        WriteSlot(slot, r.Data);
                        _slotLit[slot] = true;
                        _slotHash[slot] = r.Hash;
                        done++;
                    }
                }
            }
            foreach (long key in _taken)
            {
                if (_pending.Remove(key, out UnshadowedLightBaker.Result r)) _baker.Return(r);
            }
            _statUploads += done;
        }

        private void ClearSlot(int slot)
        {
            _slotLit[slot] = false;
            _slotHash[slot] = 0UL;
            if (!_clearTexture)
            {
                WriteSlot(slot, DarkChunk());
                return;
            }
            // Decodes the slot index from SlotOf: x = slot % 6, y = slot / 6 % 4, z = slot / 24.
            // Slot 31 gives (1, 1, 1), whose texels start at 32, 32, 32.
            int x = slot % NX, y = slot / NX % NY, z = slot / (NX * NY);
            GL.ClearTexSubImage(_tex, 0, x * ChunkSize, y * ChunkSize, z * ChunkSize,
                ChunkSize, ChunkSize, ChunkSize, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
        }

        private void WriteSlot(int slot, byte[] data)
        {
            int x = slot % NX, y = slot / NX % NY, z = slot / (NX * NY);
            GL.BindTexture(TextureTarget.Texture3D, _tex);
            GL.TexSubImage3D(TextureTarget.Texture3D, 0, x * ChunkSize, y * ChunkSize, z * ChunkSize,
                ChunkSize, ChunkSize, ChunkSize, PixelFormat.Rgba, PixelType.UnsignedByte, data);
            GL.BindTexture(TextureTarget.Texture3D, 0);
        }

        private static int SlotOf(int cx, int cy, int cz)
        {
            // Slot index = x + 6·(y + 4·z), with each coordinate reduced by Mod, so windows six
            // chunks apart on X share slots.
            return Mod(cx, NX) + NX * (Mod(cy, NY) + NY * Mod(cz, NZ));
        }

        private static int Mod(int v, int n)
        {
            // Keeps the remainder non-negative for negative coordinates: Mod(-1, 6) = ((-1 % 6) +
            // 6) % 6 = 5.
            return ((v % n) + n) % n;
        }

        private void Report(ILogger logger)
        {
            // Bake errors are checked every frame, whether or not profiling is on.
            string error = _baker.TakeFirstError();
            if (error != null)
                logger.Warning("[IxviBex] Unshadowed light: a bake failed ({0}); retried a few times, then on the next change there.", error);

            if (!ShadowProfile.LogEnabled) return;
            long now = Environment.TickCount64;
            if (now < _nextReportMs) return;
            // Statistics are logged at most every 5000 ms; the upload counter is reset after each
            // report.
            _nextReportMs = now + 5000;

            (long Bakes, long Lit, long Seeded, long FailedSeeds, double BakeMs, double PeakBakeMs) st = _baker.TakeStats();
            int lit = 0;
            foreach (bool l in _slotLit) if (l) lit++;
            logger.Notification(
                "[IxviBex] Unshadowed light (5 s): {0} bakes ({1} with light, {2} emitters seeded, {3} failed), worker {4:F1} ms, slowest {5:F2} ms; {6} chunk uploads; {7}/{8} chunks lit, {9} waiting.",
                st.Bakes, st.Lit, st.Seeded, st.FailedSeeds, st.BakeMs, st.PeakBakeMs, _statUploads, lit, SlotCount, _pending.Count);
            _statUploads = 0;
        }
    }
}
