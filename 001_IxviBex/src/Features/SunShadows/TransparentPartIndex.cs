/*
 * Keeps a flat list of the terrain parts in one render pass's mesh pools that carry glass faces,
 * with a world centre and three half-extents for each. PoolEditPatch's edit event drives it piece
 * by piece: each upload is measured against GlassTextureRects and appended, and each clear
 * swap-removes its slot. Anything it cannot place only sets a dirty flag. Sync runs before a
 * frame's shadows and rebuilds the whole list from the pass's pool managers when that flag is set
 * or when the recorded pool and slot counts drift. A rebuild reuses the shapes cached in _shapes,
 * so parts are not measured again. Edits are followed only while Tracking is on, and Dispose
 * unhooks the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.DynamicShadows.Engine;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows;

/// <summary>
/// The terrain parts of one render pass that may hold stained glass, with the bounds of
/// their glass faces. Each part is measured when the engine uploads it into a pool: the
/// quads whose texture coordinates fall on a glass texel give the part's centre and
/// extents. Parts without any glass quad are left out; parts that could not be measured
/// fall back to their frustum cull sphere.
/// </summary>
internal sealed class TransparentPartIndex : IDisposable
{
    /// <summary>The terrain render pass whose pools are followed.</summary>
    private const int Pass = 3;

    /// <summary>
    /// Glass and Unmeasured parts enter the list. NoGlass parts are only counted in _accounted, so
    /// the slot total still matches what CountsAgree reads from the pools.
    /// </summary>
    private enum Kind : byte { Glass, NoGlass, Unmeasured }

    /// <summary>
    /// Parallel columns: an index addresses both, with no struct to copy for every part
    /// every frame.
    /// </summary>
    internal float[] X = new float[256], Y = new float[256], Z = new float[256];
    /// <summary>
    /// R, RY and RZ are half-extents along x, y and z. For an unmeasured part they are the cull
    /// sphere's radius, radiusY and radiusZ.
    /// </summary>
    internal float[] R = new float[256], RY = new float[256], RZ = new float[256];
    /// <summary>
    /// Holds an index into Pools, not a pool handle, so ClearArrays only has to null the Pools
    /// entries to let go of the pools.
    /// </summary>
    internal int[] PoolOf = new int[256];
    /// <summary>
    /// Maps a slot back to its part, so Remove can repoint _slot for the entry it moves into a
    /// hole.
    /// </summary>
    internal ModelDataPoolLocation[] Location = new ModelDataPoolLocation[256];
    /// <summary>
    /// Only entries 0 to Count-1 of each column are live; anything past Count is stale or cleared.
    /// </summary>
    internal int Count;

    /// <summary>
    /// The pools behind the parts, with their dimension and the atlas page they belong to.
    /// </summary>
    internal PoolInfo[] Pools = new PoolInfo[16];
    /// <summary>
    /// Compared with the live pool count by CountsAgree, so it must count every pool added, glass
    /// or not.
    /// </summary>
    internal int PoolCount;

    /// <summary>Number of rebuilds so far.</summary>
    internal int Rebuilds;

    /// <summary>Number of pool slots seen, glass or not, to compare with the pools.</summary>
    private int _accounted;

    /// <summary>
    /// Whether pool edits are followed. Switching it off forgets everything.
    /// </summary>
    internal bool Tracking
    {
        get => _tracking;
        set
        {
            if (_tracking == value) return;
            _tracking = value;
            // Setting the same value does nothing. Switching off runs Forget, so switching back on
            // starts from an empty index that is marked dirty.
            if (!value) Forget();
        }
    }
    private bool _tracking;

    /// <summary>
    /// Atlas is the manager index within the pass's list, which is what Rebuild passes to AddPool
    /// and what PassPage returns as the page.
    /// </summary>
    internal struct PoolInfo
    {
        public MeshDataPool? Pool;
        public int Atlas;
        public int Dimension;
    }

    /// <summary>
    /// What one part looks like, with the acceptance test already decided: a part with no
    /// glass texel in its vertices is never added to the list.
    /// </summary>
    private struct Shape
    {
        /// <summary>
        /// The centre includes the block origin added in Measure; R, RY and RZ are half the box's
        /// size on each axis.
        /// </summary>
        public float X, Y, Z, R, RY, RZ;
        public Kind Kind;
    }

    /// <summary>The measured shape of each part, kept across rebuilds.</summary>
    private readonly Dictionary<ModelDataPoolLocation, Shape> _shapes = new ();
    /// <summary>
    /// Maps a pool to its index in Pools for the current list only; OnEdit uses it to tell whether
    /// an edited pool is one the list already covers.
    /// </summary>
    private readonly Dictionary<MeshDataPool, int> _poolIndex = new ();
    /// <summary>
    /// Maps a part to its column index. It keeps Append from adding a part twice and lets Remove
    /// find the hole.
    /// </summary>
    private readonly Dictionary<ModelDataPoolLocation, int> _slot = new ();
    /// <summary>
    /// Caches for PassPage that survive rebuilds; only Forget clears them.
    /// </summary>
    private readonly Dictionary<MeshDataPool, int> _passPools = new ();
    private readonly HashSet<MeshDataPool> _otherPools = new ();

    /// <summary>
    /// A change was seen whose size this class cannot account for: the part list is
    /// rebuilt from the pools before the next frame.
    /// </summary>
    private bool _dirty = true;

    /// <summary>The pass's pool list, as of the last rebuild.</summary>
    private MeshDataPoolManager[]? _managers;

    /// <summary>
    /// Used for world access in PassPage, glass rect building and the one-time warning.
    /// </summary>
    private readonly ICoreClientAPI _capi;

    /// <summary>Which texels count as stained glass.</summary>
    private readonly GlassTextureRects _glass;

    /// <summary>Kept whole so Dispose can remove precisely this handler.</summary>
    private readonly PoolEditPatch.Handler _onEdit;

    /// <summary>Whether a failure of the bookkeeping has already been said once.</summary>
    private bool _failureReported;

    internal TransparentPartIndex(ICoreClientAPI capi, GlassTextureRects glass)
    {
        _capi = capi; _glass = glass;
        _onEdit = OnEdit;
        // Subscribes at construction, so edits can arrive before the first Sync. Since _dirty
        // starts true, those edits only fill _shapes.
        PoolEditPatch.OnEdit += _onEdit;
    }

    /// <summary>
    /// Before a frame's shadows, rebuilds the part list when it is marked dirty, when pool
    /// edits cannot be followed, when the pass's pool list changed, or when the pool and
    /// part counts disagree with what was recorded.
    /// </summary>
    internal void Sync(ChunkRenderer chunks)
    {
        // When the pass index is beyond the array, managers is null and a rebuild leaves the list
        // empty.
        var managers = Pass < chunks.poolsByRenderPass.Length ? chunks.poolsByRenderPass[Pass] : null;
        // A replaced manager array is caught by reference even if its contents look alike. The
        // cheap flag tests come first, so CountsAgree walks every pool only when they all pass.
        if (_dirty || !EngineCompat.IsAvailable(ModFeature.ShadowPoolEdits)
                   || !ReferenceEquals(managers, _managers) || !CountsAgree(managers)) Rebuild(managers);
    }

    /// <summary>
    /// Drops every measured shape, so stale verdicts do not outlive a texture change.
    /// </summary>
    internal void ForgetMeasurements()
    { _shapes.Clear(); _dirty = true; ClearArrays(); }

    /// <summary>
    /// Back to owning nothing, with no pool listing, and marked for a rebuild.
    /// </summary>
    private void Forget()
    { _shapes.Clear(); _passPools.Clear(); _otherPools.Clear(); _dirty = true; ClearArrays(); }

    /// <summary>
    /// Whether the pass's pools and their slots still number what the list was built from.
    /// </summary>
    private bool CountsAgree(MeshDataPoolManager[]? managers)
    {
        // With no managers the counts agree only while the list is empty; otherwise Sync rebuilds
        // it down to nothing.
        if (managers == null) return PoolCount == 0;
        int pools = 0, parts = 0;
        for (int i = 0; i < managers.Length; i++)
        {
            var manager = managers[i]; if (manager == null) continue;
            var list = TerrainPoolAccess.Pools(manager);
            pools += list.Count;
            // Every slot counts, including NoGlass ones. For example, two pools of 3 and 5 slots
            // give pools 2 and parts 8, which must equal PoolCount and _accounted.
            for (int p = 0; p < list.Count; p++) parts += TerrainPoolAccess.Locations(list[p]).Count;
        }
        return pools == PoolCount && parts == _accounted;
    }

    /// <summary>
    /// Re-reads the pass's pool list from scratch, and with it every part still in it.
    /// A part whose shape was never measured takes its frustum cull sphere.
    /// </summary>
    private void Rebuild(MeshDataPoolManager[]? managers)
    {
        // ClearArrays also nulls _managers, so the new array is stored only after it.
        ClearArrays();
        _managers = managers;
        _dirty = false;

        Rebuilds++;
        // A null pass list leaves the list empty but still counts as a rebuild.
        if (managers == null) return;
        for (int a = 0; a < managers.Length; a++)
        {
            var manager = managers[a]; if (manager == null) continue;
            var list = TerrainPoolAccess.Pools(manager);
            for (int p = 0; p < list.Count; p++)
            {
                var pool = list[p];
                // Every pool is added, even one with no glass parts, so PoolCount matches the
                // total CountsAgree sees.
                int index = AddPool(pool, a);
                var locations = TerrainPoolAccess.Locations(pool);
                for (int i = 0; i < locations.Count; i++)
                {
                    var loc = locations[i];
                    // A cached shape is reused. A part never seen through an edit takes its cull
                    // sphere and is kept as possible glass rather than dropped.
                    if (!_shapes.TryGetValue(loc, out var shape)) shape = Unmeasured(loc);
                    // Counted before the kind test, so NoGlass slots still count towards the
                    // total.
                    _accounted++;
                    if (shape.Kind != Kind.NoGlass) Append(loc, index, in shape);
                }
            }
        }
    }

    /// <summary>Empty, with the pool handles released too — arrays that keep them keep a dimension alive.</summary>
    private void ClearArrays()
    {
        // Only the live range is cleared, which drops the part references. The float columns keep
        // stale values, and Count guards any reads.
        Array.Clear(Location, 0, Count);
        for (int i = 0; i < PoolCount; i++) Pools[i].Pool = null;
        Count = PoolCount = 0;
        _accounted = 0;
        _poolIndex.Clear();
        _slot.Clear();
        _managers = null;
    }

    private int AddPool(MeshDataPool pool, int atlas)
    {
        // Doubles when full, for example 16 to 32 pools.
        if (PoolCount == Pools.Length) Array.Resize(ref Pools, PoolCount * 2);
        int index = PoolCount++;
        Pools[index] = new PoolInfo
        {
            Pool = pool,
            Atlas = atlas,
            Dimension = TerrainPoolAccess.DimensionId(pool),
        };
        _poolIndex[pool] = index;
        return index;
    }

    /// <summary>The part's slot: parallel arrays, grown geometrically.</summary>
    private void Append(ModelDataPoolLocation loc, int pool, in Shape shape)
    {
        if (_slot.ContainsKey(loc)) return;   // already present
        // Grow resizes all eight columns together, so X.Length stays the capacity of each.
        if (Count == X.Length) Grow();
        int i = Count++;
        X[i] = shape.X; Y[i] = shape.Y; Z[i] = shape.Z;
        R[i] = shape.R; RY[i] = shape.RY; RZ[i] = shape.RZ;
        PoolOf[i] = pool;
        Location[i] = loc;
        _slot[loc] = i;
    }

    /// <summary>
    /// Swap-remove: the last entry fills the hole, so order is not kept. For example, with Count 5,
    /// removing slot 1 moves slot 4 into it and Count becomes 4.
    /// </summary>
    private void Remove(ModelDataPoolLocation loc)
    {
        // A part not in the list, such as a NoGlass part, leaves the columns untouched.
        if (!_slot.Remove(loc, out int hole)) return;
        int tail = --Count;
        if (hole != tail)
        {
            X[hole] = X[tail]; Y[hole] = Y[tail]; Z[hole] = Z[tail];
            R[hole] = R[tail]; RY[hole] = RY[tail]; RZ[hole] = RZ[tail];
            PoolOf[hole] = PoolOf[tail];
            var moved = Location[tail];
            Location[hole] = moved; _slot[moved] = hole;
        }
        // The vacated tail slot drops its part reference.
        Location[tail] = null!;
    }

    private void Grow()
    {
        // Capacity doubles, for example 256 to 512, for all columns at once.
        int n = X.Length * 2;
        Array.Resize(ref X, n); Array.Resize(ref Y, n); Array.Resize(ref Z, n);
        Array.Resize(ref R, n); Array.Resize(ref RY, n); Array.Resize(ref RZ, n);
        Array.Resize(ref PoolOf, n);
        Array.Resize(ref Location, n);
    }

    /// <summary>
    /// The engine upserted or cleared one slot of one pool.
    /// An upload is measured and added part by part, a clear removes the part. A change
    /// the index cannot account for — a pool it never heard of — marks it dirty instead,
    /// and the rebuild happens before the next frame. Only the pass's own pools are
    /// followed, and only while tracking is on.
    /// </summary>
    private void OnEdit(MeshDataPool pool, ModelDataPoolLocation location, MeshData? mesh, bool added,
                        int chunkX, int chunkY, int chunkZ)
    {
        // While not tracking, edits are ignored entirely; switching tracking off already cleared
        // the state.
        if (!_tracking) return;

        try
        {
            if (!PassPage(pool, out int page)) return;   // another pass's pool;
                                                         // Sync() compares pool and part counts every frame.

            if (added)
            {
                // Measured and cached even while dirty, so the coming rebuild reuses the real
                // bounds instead of the cull sphere.
                var shape = Measure(location, mesh, page, pool, chunkX, chunkY, chunkZ);
                _shapes[location] = shape;
                if (_dirty) return;                      // the rebuild will take the part from _shapes
                // A known pool is updated in place. An unknown one means the pool list changed
                // since the last rebuild, so the whole list is marked for rebuilding.
                if (_poolIndex.TryGetValue(pool, out int known))
                {
                    // Every slot is counted, glass or not, to mirror CountsAgree.
                    _accounted++;
                    if (shape.Kind != Kind.NoGlass) Append(location, known, in shape);
                }
                else _dirty = true;
            }
            else
            {
                // The cached shape is dropped so a later rebuild cannot bring back the cleared
                // part.
                _shapes.Remove(location);
                if (_dirty) return;
                // The count drops even for a NoGlass part, which was counted but never appended;
                // for such a part Remove changes nothing.
                if (_poolIndex.ContainsKey(pool)) { _accounted--; Remove(location); }
                else _dirty = true;
            }
        }
        catch (Exception ex)
        {
            // A failure here must not reach the engine. The list is rebuilt next frame;
            // this says why, once.
            _dirty = true;
            if (!_failureReported)
            {
                _failureReported = true;
                _capi.Logger.Warning("[IxviBex] Colored glass: following a pool edit failed, the part list is rebuilt from the pools instead: {0}", ex);
            }
        }
    }

    /// <summary>
    /// The page a pool belongs to, if it is one of the pass's own pools: page N of the
    /// pass's pool list is atlas N, the same index the rebuild gives.
    /// Anything else is some other pass's pool.
    /// </summary>
    private bool PassPage(MeshDataPool pool, out int page)
    {
        // Cached answers come first, so the engine's managers are searched at most once for each
        // pool.
        if (_passPools.TryGetValue(pool, out page)) return true;
        if (_otherPools.Contains(pool)) return false;
        if (TerrainPoolAccess.Available
            && _capi.World is ClientMain cm
            && TerrainPoolAccess.ChunkRenderer(cm) is { poolsByRenderPass: { } passes}
            && Pass < passes.Length)
        {
            var managers = passes[Pass];
            for (int m = 0; m < managers.Length; m++)
            {
                var manager = managers[m];
                if (manager == null) continue;
                // The page is the manager index m, the same atlas index AddPool gets during
                // Rebuild.
                if (TerrainPoolAccess.Pools(manager).Contains(pool))
                { _passPools[pool] = page = m; return true; }
            }
            _otherPools.Add(pool);                       // not ours: remembered once
        }
        // When the engine's renderer cannot be reached, the pool is not cached as foreign and is
        // looked up again on its next edit.
        return false;
    }

    /// <summary>
    /// The shape of the geometry the pool slot now holds: the bounds of every quad whose
    /// mean u,v reads a texel this page's glass rects accept. A mesh that cannot be
    /// measured answers <c>Unmeasured</c>; one without any glass quad answers
    /// <c>NoGlass</c>.
    /// </summary>
    private Shape Measure(ModelDataPoolLocation loc, MeshData? mesh, int page, MeshDataPool pool,
                          int chunkX, int chunkY, int chunkZ)
    {
        // Missing geometry, or glass rects that cannot be built, gives Unmeasured, so the part
        // stays in the list with its cull sphere bounds.
        if (mesh?.xyz == null || mesh.Uv == null || !_glass.EnsureBuilt(_capi)) return Unmeasured(loc);
        // A page with no glass rects answers NoGlass without scanning the mesh.
        if (_glass.Count(page) == 0) return new Shape { Kind = Kind.NoGlass };

        // The part's block origin: the pool's own when known, else the chunk the edit names.
        var origin = TerrainPoolAccess.PoolOrigin(pool);
        // Shifting by ChunkSizeBits turns a chunk coordinate into a block coordinate.
        float ox = origin?.X ?? chunkX << GlobalConstants.ChunkSizeBits;
        float oy = origin?.Y ?? chunkY << GlobalConstants.ChunkSizeBits;
        float oz = origin?.Z ?? chunkZ << GlobalConstants.ChunkSizeBits;

        var xyz = mesh.xyz;
        var uv = mesh.Uv;
        // Clamped to the smallest of the declared count and what each array holds, so reads stay
        // in bounds. For example, VerticesCount 100, xyz of 270 floats and uv of 200 floats give
        // 90 vertices and 22 quads, and the 2 leftover vertices are ignored.
        int vertices = Math.Min(mesh.VerticesCount, Math.Min(xyz.Length / 3, uv.Length / 2));
        int quads = vertices / 4;

        float minX = float.MaxValue, minY = minX, minZ = minX;
        float maxX = float.MinValue, maxY = maxX, maxZ = maxX;
        // Starts at -1 and is passed by ref to every Contains call for this mesh.
        int hit = -1;
        bool any = false;
        for (int q = 0; q < quads; q++)
        {
            int v = q * 4;
            // The quad's u,v: the mean of its four corners.
            float u = 0.25f * (uv[2 * v] + uv[2 * v + 2] + uv[2 * v + 4] + uv[2 * v + 6]);
            // w is the quad's v coordinate, named apart from the vertex index v.
            float w = 0.25f * (uv[2 * v + 1] + uv[2 * v + 3] + uv[2 * v + 5] + uv[2 * v + 7]);
            if (!_glass.Contains(page, u, w, ref hit)) continue;

            any = true;
            // All four corners of an accepted quad widen the box, in mesh-local coordinates.
            for (int c = 0; c < 4; c++)
            {
                int i = 3 * (v + c);
                float x = xyz[i], y = xyz[i + 1], z = xyz[i + 2];
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
            }
        }
        // No quad read a glass texel, so the part is left out of the list.
        if (!any) return new Shape { Kind = Kind.NoGlass };

        // For example, glass quads spanning local x 2 to 4 give a centre at ox + 3 and R of 1.
        return new Shape
        {
            X = ox + 0.5f * (minX + maxX), Y = oy + 0.5f * (minY + maxY), Z = oz + 0.5f * (minZ + maxZ),
            R = 0.5f * (maxX - minX), RY = 0.5f * (maxY - minY), RZ = 0.5f * (maxZ - minZ),
            Kind = Kind.Glass,
        };
    }

    /// <summary>The shape taken from the part's frustum cull sphere, for a part that was not measured.</summary>
    private static Shape Unmeasured(ModelDataPoolLocation loc)
    {
        // Takes the cull sphere's centre and its three radii as they stand.
        var s = loc.FrustumCullSphere;
        return new Shape { X = s.x, Y = s.y, Z = s.z, R = s.radius, RY = s.radiusY, RZ = s.radiusZ, Kind = Kind.Unmeasured };
    }

    public void Dispose()
    {
        // The handler is unhooked first, so no edit can land after Forget has cleared the index.
        PoolEditPatch.OnEdit -= _onEdit;
        Forget();
    }
}
