/*
 * Sorts shadow-casting mesh locations from the engine's mesh pools into 32-block grid cells, so a
 * light can gather only the locations whose bounding spheres reach it. BeginFrame decides once per
 * frame whether to rebuild the whole grid from the pool managers. Between rebuilds, ApplyEdit
 * updates the grid for single creates and destroys. StageInRange then walks the cells around each
 * light. Staged spans are written into PoolEntry objects that are shared by the pool cache and the
 * cell items, so one query's output stays in those entries until the next query's generation stamp
 * resets them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxviBex.Features.DynamicShadows.Engine;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.DynamicShadows.Casting;

internal sealed class TerrainSpatialIndex
{
    /// <summary>Cell edge in world blocks.</summary>
    private const int CellSize = 32;

    /// <summary>
    /// Pools in this dimension are never treated as casters, and every other dimension id counts as
    /// one, in Rebuild, ListPools and CountCasterLocations alike.
    /// </summary>
    private const int MainDimensionId = 1;

    /// <summary>
    /// A cell exists once any location has been added to it since the last rebuild; removals can
    /// leave an empty cell in place.
    /// </summary>
    private readonly Dictionary<long, Cell> _cells = new();
    /// <summary>
    /// Cells released by Rebuild wait here for CellAt to reuse them, so their lists keep their
    /// capacity.
    /// </summary>
    private readonly Stack<Cell> _freeCells = new();
    /// <summary>
    /// Holds the classification of every pool seen, non-casters included, so ApplyEdit can skip
    /// rescanning the managers for pools it already knows.
    /// </summary>
    private readonly Dictionary<MeshDataPool, PoolEntry> _pools = new();
    /// <summary>
    /// Largest bounding radius added since the last rebuild; it only grows, and it widens the cell
    /// range of every query.
    /// </summary>
    private float _maxRadius;
    private bool _valid;
    /// <summary>
    /// Recorded right after each rebuild in both modes, so full mode always compares against the
    /// structure that was last indexed.
    /// </summary>
    private long _signature;
    /// <summary>
    /// Bumped on each StageInRange call; PoolEntry.Stamp is compared against it.
    /// </summary>
    private int _queryGen;
    private int _itemCount;

    internal int LocationCount => _itemCount;

    /// <summary>Rebuilds only when required and returns whether the data changed.</summary>
    internal bool BeginFrame(
        MeshDataPoolManager?[][] managers,
        CasterKind[] kinds,
        int atlasCount,
        bool incremental)
    {
        // With a valid index, incremental mode compares location counts and full mode compares the
        // structural signature; a match in either returns false without touching the grid.
        if (_valid)
        {
            // Incremental mode relies on ApplyEdit keeping _itemCount current, so equal counts are
            // taken to mean no change.
            if (incremental)
            {
                if (CountCasterLocations(managers, atlasCount) == _itemCount)
                    return false;
            }
            else if (ComputeSignature(managers, atlasCount) == _signature)
                return false;
        }

        Rebuild(managers, kinds, atlasCount);
        _signature = ComputeSignature(managers, atlasCount);
        _valid = true;
        return true;
    }

    internal void Invalidate()
    {
        _valid = false;
    }

    /// <summary>Account for one latent create or destroy.</summary>
    internal bool ApplyEdit(
        MeshDataPool pool,
        ModelDataPoolLocation loc,
        bool added,
        MeshDataPoolManager?[][] managers,
        CasterKind[] kinds,
        int atlasCount)
    {
        // An unknown pool triggers a rescan of the managers. A pool that still isn't found is
        // cached as a non-caster, so later edits to it return false at once.
        PoolEntry entry = Classify(pool, managers, kinds, atlasCount);
        if (!entry.Caster)
            return false;
        // Returns true to report a caster edit even while the grid is stale, because BeginFrame
        // rebuilds whenever _valid is false.
        if (!_valid)
            return true;

        Sphere s = loc.FrustumCullSphere;
        // The cell comes from the sphere centre, as in Rebuild, so a destroy finds the item only
        // if that centre still maps to the cell where the item was added.
        long key = CellKey.Pack(CellOf(s.x), CellOf(s.y), CellOf(s.z));
        if (added)
        {
            // Takes the largest of the three radii: radius 4, radiusY 12 and radiusZ 6 give 12.
            float radius = Math.Max(s.radius, Math.Max(s.radiusY, s.radiusZ));
            if (radius > _maxRadius)
                _maxRadius = radius;
            CellAt(key).For(entry.Kind).Add(new Item(entry, loc));
            _itemCount++;
        }
        else if (_cells.TryGetValue(key, out Cell? cell))
        {
            List<Item> items = cell.For(entry.Kind);
            for (int i = 0; i < items.Count; i++)
            {
                // Matches by reference, since the same location object was stored when it was
                // added.
                if (!ReferenceEquals(items[i].Loc, loc))
                    continue;
                // Swap-with-last removal does not keep list order.
                items[i] = items[^1];
                items.RemoveAt(items.Count - 1);
                _itemCount--;
                break;
            }
        }
        else
            return true;
        return true;
    }

    private PoolEntry Classify(
        MeshDataPool pool,
        MeshDataPoolManager?[][] managers,
        CasterKind[] kinds,
        int atlasCount)
    {
        if (_pools.TryGetValue(pool, out PoolEntry? entry))
            return entry;

        // ListPools only adds pools missing from the cache, so existing entries and their stamps
        // stay untouched.
        ListPools(managers, kinds, atlasCount);
        if (_pools.TryGetValue(pool, out entry))
            return entry;

        // Cache the negative result too.
        entry = new PoolEntry(pool, 0, CasterKind.Solid, false);
        _pools[pool] = entry;
        return entry;
    }

    private void ListPools(MeshDataPoolManager?[][] managers, CasterKind[] kinds, int atlasCount)
    {
        for (int type = 0; type < managers.Length; type++)
        {
            MeshDataPoolManager?[]? managerRow = managers[type];
            if (managerRow is null)
                continue;
            CasterKind kind = kinds[type];
            // Only the first atlasCount slots are scanned, and never past the row's own length.
            for (int atlas = 0; atlas < atlasCount && atlas < managerRow.Length; atlas++)
            {
                MeshDataPoolManager? manager = managerRow[atlas];
                if (manager is null)
                    continue;
                List<MeshDataPool> pools = EngineAccess.Pools(manager);
                for (int p = 0; p < pools.Count; p++)
                {
                    MeshDataPool pool = pools[p];
                    if (_pools.ContainsKey(pool))
                        continue;
                    // The entry records the atlas slot and kind where the pool was found.
                    _pools[pool] = new PoolEntry(
                        pool, atlas, kind, EngineAccess.DimensionId(pool) != MainDimensionId);
                }
            }
        }
    }

    /// <summary>Counts the locations of caster pools in the visible atlas slots this frame.</summary>
    private static int CountCasterLocations(MeshDataPoolManager?[][] managers, int atlasCount)
    {
        int count = 0;
        for (int type = 0; type < managers.Length; type++)
        {
            MeshDataPoolManager?[]? managerRow = managers[type];
            if (managerRow is null)
                continue;
            for (int atlas = 0; atlas < atlasCount && atlas < managerRow.Length; atlas++)
            {
                MeshDataPoolManager? manager = managerRow[atlas];
                if (manager is null)
                    continue;
                List<MeshDataPool> pools = EngineAccess.Pools(manager);
                for (int p = 0; p < pools.Count; p++)
                {
                    // Skips the same pools Rebuild treats as non-casters, and counts a null
                    // location list as zero just as Rebuild skips it, so on an unchanged scene
                    // this total equals _itemCount.
                    if (EngineAccess.DimensionId(pools[p]) == MainDimensionId)
                        continue;
                    count += EngineAccess.Locations(pools[p])?.Count ?? 0;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Copy every location whose bounding sphere overlaps the caster's range, grouped by pool, appending into
    /// the caller's per-atlas lists under reusable generation stamps.
    /// </summary>
    internal bool StageInRange(
        double lx,
        double ly,
        double lz,
        float range,
        bool solidNeeded,
        in LodSelection lod,
        List<PoolEntry>[] solidByAtlas,
        List<PoolEntry>[] foliageByAtlas,
        List<PoolEntry>[] transparentByAtlas)
    {
        // A fresh generation marks every PoolEntry as stale for this query without visiting them.
        int gen = ++_queryGen;
        bool any = false;
        // Cells are chosen by sphere centre, so the search box is widened by the largest known
        // radius. Example: a light at x=0 with range 20 and _maxRadius 16 gives reach 36, which
        // covers cells -2 to 1 on each axis, 64 cells in all.
        double reach = range + _maxRadius;
        int c0x = CellOf(lx - reach), c1x = CellOf(lx + reach);
        int c0y = CellOf(ly - reach), c1y = CellOf(ly + reach);
        int c0z = CellOf(lz - reach), c1z = CellOf(lz + reach);
        for (int cx = c0x; cx <= c1x; cx++)
            for (int cy = c0y; cy <= c1y; cy++)
                for (int cz = c0z; cz <= c1z; cz++)
                {
                    if (!_cells.TryGetValue(CellKey.Pack(cx, cy, cz), out Cell? cell))
                        continue;
                    // Cell.Solid also holds transparent items, so both kinds are skipped when
                    // solidNeeded is false.
                    if (solidNeeded)
                        Stage(
                            cell.Solid,
                            lx,
                            ly,
                            lz,
                            range,
                            lod,
                            gen,
                            solidByAtlas,
                            foliageByAtlas,
                            transparentByAtlas);
                    // Only the foliage pass sets the return value; staging solid items leaves it
                    // unchanged.
                    if (Stage(
                            cell.Foliage,
                            lx,
                            ly,
                            lz,
                            range,
                            lod,
                            gen,
                            solidByAtlas,
                            foliageByAtlas,
                            transparentByAtlas))
                        any = true;
                }
        return any;
    }

    private static bool Stage(
        List<Item> list,
        double lx,
        double ly,
        double lz,
        float range,
        in LodSelection lod,
        int gen,
        List<PoolEntry>[] solidByAtlas,
        List<PoolEntry>[] foliageByAtlas,
        List<PoolEntry>[] transparentByAtlas)
    {
        bool any = false;
        for (int k = 0; k < list.Count; k++)
        {
            Item item = list[k];
            ModelDataPoolLocation loc = item.Loc;
            // Hidden locations, and those the LOD selection rejects, are skipped before the
            // distance test.
            if (loc.Hide)
                continue;
            Sphere s = loc.FrustumCullSphere;
            if (!lod.Draws(loc.LodLevel, s))
                continue;
            float radius = Math.Max(s.radius, Math.Max(s.radiusY, s.radiusZ));
            double dx = s.x - lx, dy = s.y - ly, dz = s.z - lz;
            double reach = range + radius;
            // Tests sphere overlap with squared distances: range 10 and radius 5 give reach 15, so
            // a centre 14 blocks away is staged and one 16 blocks away is not.
            if (dx * dx + dy * dy + dz * dz > reach * reach)
                continue;
            PoolEntry pool = item.Pool;
            // On a pool's first hit in this query, its count is reset and the pool is appended
            // once to the list for its kind and atlas; later hits only add spans.
            if (pool.Stamp != gen)
            {
                pool.Stamp = gen;
                pool.Count = 0;
                List<PoolEntry>[] target = pool.Kind switch
                {
                    CasterKind.Foliage => foliageByAtlas,
                    CasterKind.Transparent => transparentByAtlas,
                    _ => solidByAtlas,
                };
                target[pool.Atlas].Add(pool);
            }
            pool.Add(loc);
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Moves all cells to the free stack and drops all cached pool entries, then indexes every
    /// caster location from scratch. The new PoolEntry objects replace any earlier stamps and
    /// staged spans.
    /// </summary>
    private void Rebuild(MeshDataPoolManager?[][] managers, CasterKind[] kinds, int atlasCount)
    {
        foreach (Cell cell in _cells.Values)
        {
            cell.Clear();
            _freeCells.Push(cell);
        }
        _cells.Clear();
        _pools.Clear();
        _maxRadius = 0;

        int locations = 0;
        for (int type = 0; type < managers.Length; type++)
        {
            MeshDataPoolManager?[]? managerRow = managers[type];
            if (managerRow is null)
                continue;
            CasterKind kind = kinds[type];
            for (int atlas = 0; atlas < atlasCount && atlas < managerRow.Length; atlas++)
            {
                MeshDataPoolManager? manager = managerRow[atlas];
                if (manager is null)
                    continue;
                List<MeshDataPool> pools = EngineAccess.Pools(manager);
                for (int p = 0; p < pools.Count; p++)
                {
                    MeshDataPool pool = pools[p];
                    bool caster = EngineAccess.DimensionId(pool) != MainDimensionId;
                    PoolEntry entry = new(pool, atlas, kind, caster);
                    _pools[pool] = entry;
                    if (!caster)
                        continue;
                    List<ModelDataPoolLocation>? locs = EngineAccess.Locations(pool);
                    if (locs is null)
                        continue;
                    for (int i = 0; i < locs.Count; i++)
                    {
                        ModelDataPoolLocation loc = locs[i];
                        Sphere s = loc.FrustumCullSphere;
                        float radius = Math.Max(s.radius, Math.Max(s.radiusY, s.radiusZ));
                        if (radius > _maxRadius)
                            _maxRadius = radius;
                        long key = CellKey.Pack(CellOf(s.x), CellOf(s.y), CellOf(s.z));
                        CellAt(key).For(kind).Add(new Item(entry, loc));
                        locations++;
                    }
                }
            }
        }
        _itemCount = locations;
    }

    /// <summary>Cheap fingerprint of the visible pool structure for the full rebuild policy.</summary>
    private static long ComputeSignature(MeshDataPoolManager?[][] managers, int atlasCount)
    {
        // Mixes pool counts, per-pool location counts and indicesPosition by xor-then-multiply,
        // with separate marker values for null rows and null managers so an absent slot still
        // changes the hash; unchecked lets the product wrap.
        long h = 1469598103934665603L;
        for (int type = 0; type < managers.Length; type++)
        {
            MeshDataPoolManager?[]? managerRow = managers[type];
            if (managerRow is null)
            {
                h = unchecked((h ^ 0xF1) * 1099511628211L);
                continue;
            }
            for (int atlas = 0; atlas < atlasCount && atlas < managerRow.Length; atlas++)
            {
                MeshDataPoolManager? manager = managerRow[atlas];
                if (manager is null)
                {
                    h = unchecked((h ^ 0xF2) * 1099511628211L);
                    continue;
                }
                List<MeshDataPool> pools = EngineAccess.Pools(manager);
                h = unchecked((h ^ pools.Count) * 1099511628211L);
                for (int p = 0; p < pools.Count; p++)
                {
                    MeshDataPool pool = pools[p];
                    h = unchecked((h ^ (EngineAccess.Locations(pool)?.Count ?? 0)) * 1099511628211L);
                    h = unchecked((h ^ pool.indicesPosition) * 1099511628211L);
                }
            }
        }
        return h;
    }

    private Cell CellAt(long key)
    {
        if (!_cells.TryGetValue(key, out Cell? cell))
        {
            // Reuses a cleared cell from the free stack when one is available.
            cell = _freeCells.Count > 0 ? _freeCells.Pop() : new Cell();
            _cells[key] = cell;
        }
        return cell;
    }

    // floor, not truncation: block coordinates go negative
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int CellOf(double world)
    {
        // World -1 gives cell -1, where truncation would give 0; world 40 gives cell 1.
        return (int)Math.Floor(world / CellSize);
    }

    /// <summary>
    /// Holds a pool's classification plus the spans the current query staged for it, shared by the
    /// pool cache and by every Item of that pool.
    /// </summary>
    internal sealed class PoolEntry
    {
        internal readonly MeshDataPool Pool;
        internal readonly int Atlas;
        internal readonly CasterKind Kind;
        internal readonly bool Caster;
        /// <summary>
        /// Count is meaningful only while Stamp equals the current query generation.
        /// </summary>
        internal int Stamp;
        internal int[] Starts;
        internal int[] Sizes;
        internal int Count;

        public PoolEntry(MeshDataPool pool, int atlas, CasterKind kind, bool caster)
        {
            Pool = pool;
            Atlas = atlas;
            Kind = kind;
            Caster = caster;
            Starts = Array.Empty<int>();
            Sizes = Array.Empty<int>();
        }

        internal void Add(ModelDataPoolLocation loc)
        {
            int n = Count;
            if (n >= Sizes.Length)
            {
                // Capacity starts at 16 and doubles; Starts is twice as long, and only its even
                // slots are written.
                int cap = Math.Max(16, Sizes.Length * 2);
                Array.Resize(ref Sizes, cap);
                Array.Resize(ref Starts, cap * 2);
            }
            // stored as byte offsets
            Starts[n * 2] = loc.IndicesStart * sizeof(uint);
            // Sizes hold index counts: IndicesStart 100 and IndicesEnd 160 store a start of 400
            // bytes and a size of 60.
            Sizes[n] = loc.IndicesEnd - loc.IndicesStart;
            Count = n + 1;
        }
    }

    /// <summary>
    /// Pairs a location with its pool's shared entry, so staging reaches the entry without a
    /// lookup.
    /// </summary>
    private readonly struct Item
    {
        internal readonly PoolEntry Pool;
        internal readonly ModelDataPoolLocation Loc;

        public Item(PoolEntry pool, ModelDataPoolLocation loc)
        {
            Pool = pool;
            Loc = loc;
        }
    }

    private sealed class Cell
    {
        internal readonly List<Item> Solid = new();
        internal readonly List<Item> Foliage = new();

        /// <summary>
        /// Every kind other than Foliage, Transparent included, maps to the Solid list.
        /// </summary>
        internal List<Item> For(CasterKind kind) => kind == CasterKind.Foliage ? Foliage : Solid;

        internal void Clear()
        {
            Solid.Clear();
            Foliage.Clear();
        }
    }
}
