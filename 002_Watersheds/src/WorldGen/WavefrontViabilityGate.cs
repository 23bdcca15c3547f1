/*
 * Decides, for each chunk and scale, whether a stream could leave that chunk, and uses the verdict
 * to pick how far each small, large or massive chunk is prepared. IsStreamPossible reads the
 * chunk-storage cache. On a miss it runs a bounded breadth-first flood over conductive land, which
 * succeeds on reaching a drain with enough drain area nearby or a chunk whose coarser parent is
 * already stream-possible. Successes and fully explored failures are written back for whole
 * neighbourhoods. Parent checks recurse from small to large to massive, so one small query can set
 * off coarser floods. A separate pair of floods builds each chunk's cached reachable-apron bitmask
 * for validation.
 */
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen;

/// <summary>
/// The wavefront's viability gate and the small stepper's prefetch target.
///
/// A chunk is stepped to its final preparation only when a stream could path out of it: its
/// conductive component, flooded within the pathing budget, reaches a drain whose surrounding
/// drain area is large enough, or touches a chunk whose parent scale is already stream-possible.
/// The ceilings, the prefetch target and the validation set's reachable aprons all read this one
/// predicate, and every verdict is cached per chunk and scale so repeat reads pay the flood once.
/// </summary>
public sealed class WavefrontViabilityGate(WatershedGeneration generation)
{
    /// <summary>Largest bounding box, in chunks, an exhausted basin is scanned over.</summary>
    private const long MaxExhaustedBasinCells = 1L << 20;

    /// <summary>
    /// The small step's new-chunk ceiling: the small stop line for a stream-possible chunk, else the
    /// small floor.
    /// </summary>
    public int ComputeSmallCeiling(int chunkX, int chunkZ)
        => IsStreamPossible(chunkX, chunkZ, ChunkScale.Small) ? WorkUnitDefinitions.SMALL_FINAL_PREPARATION : SmallFloor();

    /// <summary>
    /// The small floor: the ceiling applied to every small chunk that is not stream-possible.
    /// </summary>
    private static int SmallFloor() => WorkUnitDefinitions.GateFloor(ChunkScale.Small);

    /// <summary>
    /// The small stepper's beyond-the-ceiling target: the small stop line when the chunk's small
    /// verdict is already cached as stream-possible, else the small floor. Cache-only, so no
    /// scheduling read can itself force a flood.
    /// </summary>
    public int ComputeSmallPrefetchTarget(int chunkX, int chunkZ)
        => generation.chunkStorage.GetCachedIsStreamPossible((chunkX, chunkZ), ChunkScale.Small) == true
            ? WorkUnitDefinitions.SMALL_FINAL_PREPARATION
            : SmallFloor();

    /// <summary>
    /// The large step's new-chunk ceiling: the large stop line for a stream-possible chunk, else the
    /// large slope sample.
    /// </summary>
    public int ComputeLargeCeiling(int chunkX, int chunkZ)
        => IsStreamPossible(chunkX, chunkZ, ChunkScale.Large)
            ? WorkUnitDefinitions.LARGE_FINAL_PREPARATION
            : WorkUnitDefinitions.LARGE_SLOPE_SAMPLE;

    /// <summary>
    /// The massive step's ceiling: the massive stop line for a stream-possible chunk, else the
    /// massive slope sample.
    /// </summary>
    public int ComputeMassiveCeiling(int chunkX, int chunkZ)
        => IsStreamPossible(chunkX, chunkZ, ChunkScale.Massive)
            ? WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION
            : WorkUnitDefinitions.MASSIVE_SLOPE_SAMPLE;

    /// <summary>
    /// Whether any stream could possibly path out of the chunk within the pathing budget. The
    /// verdict is cached per chunk and scale.
    /// </summary>
    public bool IsStreamPossible(int chunkX, int chunkZ, ChunkScale scale)
    {
        // Null means no verdict yet, so only a stored true or false skips the flood.
        var cached = generation.chunkStorage.GetCachedIsStreamPossible((chunkX, chunkZ), scale);
        if (cached is { } verdict) return verdict;

        var result = FloodIsStreamPossible(chunkX, chunkZ, scale);

        // A budget-truncated failure caches nothing inside the flood, so this store is what keeps
        // such a chunk from flooding again.
        generation.chunkStorage.SetCachedIsStreamPossible((chunkX, chunkZ), result, scale);
        return result;
    }

    /// <summary>All four cardinal offsets — the flood's adjacency.</summary>
    private static readonly (int dx, int dz)[] CardinalOffsets = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>
    /// The exact per-chunk viability: seed every conductive chunk within the influence radius, then
    /// flood the conductive component cardinally up to the pathing budget, and report whether it
    /// touches a viable drain or a chunk whose parent scale is stream-possible. A success caches a
    /// positive verdict around every chunk on the path back to its seed. A failure that was never
    /// cut off by the budget caches negative verdicts for every chunk whose whole influence window
    /// lies inside the explored region.
    /// </summary>
    private bool FloodIsStreamPossible(int chunkX, int chunkZ, ChunkScale scale)
    {
        var influenceRadius = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS;
        var pathingBudget = WorkUnitDefinitions.PathingIterations;
        var queue = new Queue<(int x, int z, int depth)>();
        // Every conductive chunk the flood has claimed, seeds included. It serves as the visited
        // set and, on failure, as the explored region.
        var conductiveReach = new HashSet<(int x, int z)>();
        var classified = new HashSet<(int x, int z)>();
        // Maps each non-seed claimed chunk to the chunk it was reached from, so a success can walk
        // back to its seed. Seeds have no entry.
        var parents = new Dictionary<(int x, int z), (int x, int z)>();
        // Non-conductive chunks met in the seed window or at the flood's edge. Together with
        // conductiveReach they form the region whose fully covered influence windows may be cached
        // as negative.
        var knownBarriers = new HashSet<(int x, int z)>();
        var budgetTruncated = false;

        // Seed the flood with every conductive chunk within the influence radius; the rest are
        // barriers.
        for (int dx = -influenceRadius; dx <= influenceRadius; dx++)
        {
            // With radius 2 this visits a 5 by 5 window, so up to 25 seeds around the queried
            // chunk.
            for (int dz = -influenceRadius; dz <= influenceRadius; dz++)
            {
                var nx = chunkX + dx;
                var nz = chunkZ + dz;

                // The queried chunk is seeded only if it is conductive. A non-conductive centre
                // can still be stream-possible through conductive chunks inside its window.
                if (!IsConductive(nx, nz, scale, classified))
                {
                    knownBarriers.Add((nx, nz));
                    continue;
                }

                if (!conductiveReach.Add((nx, nz))) continue;

                // A seed whose parent-scale chunk is already stream-possible settles the verdict.
                if (HasStreamPossibleParent(nx, nz, scale))
                {
                    // The parents map is still empty here, so only this seed's own window is
                    // cached as positive.
                    CacheSuccessPathVerdicts((nx, nz), parents, influenceRadius, scale);
                    return true;
                }

                // Seeds start at depth 0, so the budget counts cardinal steps from the nearest
                // seed, not from the queried chunk.
                queue.Enqueue((nx, nz, 0));
            }
        }

        // Breadth-first order means each claimed chunk is first reached along a shortest cardinal
        // path from some seed, and the parents chain traces that path.
        while (queue.Count > 0)
        {
            var (fx, fz, depth) = queue.Dequeue();

            foreach (var (dx, dz) in CardinalOffsets)
            {
                var nx = fx + dx;
                var nz = fz + dz;
                // Every neighbour is classified, conductive or not, so the drain test sees chunks
                // of any type. Classifying can generate a chunk up to its slope-sample stage.
                Classify(nx, nz, scale, classified, out var type, out var conductiveStep);

                // The drain test runs before the budget check, so a chunk at exactly the budget
                // depth can still succeed through an adjacent drain. The path starts at the
                // current chunk because the drain is not conductive and has no parent entry.
                if (type.IsDrainType() && IsViableDrain(nx, nz, scale))
                {
                    CacheSuccessPathVerdicts((fx, fz), parents, influenceRadius, scale);
                    return true;
                }

                if (conductiveStep)
                {
                    if (depth >= pathingBudget)
                    {
                        // A conductive chunk past the budget that the walk has not reached: the
                        // component continues beyond what was explored, so no negative verdicts
                        // may be cached.
                        if (!conductiveReach.Contains((nx, nz)))
                            budgetTruncated = true;
                        continue;
                    }

                    // A neighbour that is already claimed keeps its first parent, which
                    // breadth-first order places on a shortest path.
                    if (!conductiveReach.Add((nx, nz))) continue;

                    parents[(nx, nz)] = (fx, fz);

                    // The parent test runs when a chunk is claimed, not when it is dequeued, so
                    // the search ends one step sooner. It may recurse into a flood at the coarser
                    // scale.
                    if (HasStreamPossibleParent(nx, nz, scale))
                    {
                        CacheSuccessPathVerdicts((nx, nz), parents, influenceRadius, scale);
                        return true;
                    }

                    queue.Enqueue((nx, nz, depth + 1));
                }
                else
                {
                    // Drains that fail the viability test also end up here as barriers that bound
                    // the explored region.
                    knownBarriers.Add((nx, nz));
                }
            }
        }

        // Negative verdicts are written only when the whole component was explored. After
        // truncation, a chunk beyond the budget might still reach a drain.
        if (!budgetTruncated)
            CacheExhaustedBasinVerdicts(conductiveReach, knownBarriers, influenceRadius, scale);

        return false;
    }

    /// <summary>
    /// Caches a positive verdict for every in-bounds chunk within the influence radius of each chunk
    /// on the path from <paramref name="pathEnd"/> back to its flood seed.
    /// </summary>
    private void CacheSuccessPathVerdicts((int x, int z) pathEnd, Dictionary<(int x, int z), (int x, int z)> parents, int influenceRadius, ChunkScale scale)
    {
        // Consecutive path chunks have overlapping windows, and this set writes each shared
        // position once. With radius 1, two adjacent path chunks share six of their nine cells.
        var marked = new HashSet<(int x, int z)>();
        var current = pathEnd;

        while (true)
        {
            for (var dx = -influenceRadius; dx <= influenceRadius; dx++)
            {
                for (var dz = -influenceRadius; dz <= influenceRadius; dz++)
                {
                    (int x, int z) position = (current.x + dx, current.z + dz);
                    // Out-of-bounds positions are still marked, so each one is tested only once.
                    if (marked.Add(position) && !IsOutOfBounds(position.x, position.z, scale))
                        generation.chunkStorage.SetCachedIsStreamPossible(position, false == false, scale);
                }
            }

            // The walk ends at a seed, the only kind of claimed chunk without a parents entry.
            if (!parents.TryGetValue(current, out var parent)) break;
            current = parent;
        }
    }

    /// <summary>
    /// Caches a negative verdict for every in-bounds chunk whose whole influence window lies inside
    /// the exhausted component and its barriers, counted with a 2D prefix sum over their bounding box.
    /// </summary>
    private void CacheExhaustedBasinVerdicts(HashSet<(int x, int z)> conductiveReach, HashSet<(int x, int z)> knownBarriers, int influenceRadius, ChunkScale scale)
    {
        // The box spans both the conductive chunks and the barrier ring around them, because
        // barriers count as covered when windows are tested.
        var minX = int.MaxValue;
        var maxX = int.MinValue;
        var minZ = int.MaxValue;
        var maxZ = int.MinValue;

        foreach (var (x, z) in conductiveReach)
        {
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        foreach (var (x, z) in knownBarriers)
        {
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        // An empty input leaves minX above maxX, so there is nothing to cache.
        if (minX > maxX) return;

        var width = maxX - minX + 1;
        var depth = maxZ - minZ + 1;
        // The product is taken as a long so it cannot overflow int. Boxes over 1,048,576 cells are
        // skipped, and their chunks keep flooding on later queries.
        if ((long)width * depth > MaxExhaustedBasinCells) return;

        // The table is one larger than the box on each axis, with a zero first row and column, so
        // no sum needs a bounds check. Box cell (ix, iz) is stored at (ix + 1) * stride + iz + 1.
        var stride = depth + 1;
        var prefix = new int[(width + 1) * stride];

        for (var ix = 0; ix < width; ix++)
        {
            var row = (ix + 1) * stride;
            var previousRow = ix * stride;
            for (var iz = 0; iz < depth; iz++)
            {
                (int x, int z) cell = (minX + ix, minZ + iz);
                var covered = conductiveReach.Contains(cell) || knownBarriers.Contains(cell) ? 1 : 0;
                // Inclusion–exclusion gives each entry the covered count of the rectangle from the
                // box origin through this cell. Example: if (0,0), (0,1) and (1,0) are covered and
                // (1,1) is not, the entry for (1,1) is 0 + 2 + 2 - 1 = 3.
                prefix[row + iz + 1] = covered + prefix[previousRow + iz + 1] + prefix[row + iz] - prefix[previousRow + iz];
            }
        }

        // Window side length: radius 2 gives 5 by 5, an area of 25.
        var window = 2 * influenceRadius + 1;
        var windowArea = window * window;

        // Centres are limited so their windows stay inside the box. With width 10 and radius 2, cx
        // runs from 2 to 7.
        for (var cx = influenceRadius; cx < width - influenceRadius; cx++)
        {
            var left = cx - influenceRadius;
            for (var cz = influenceRadius; cz < depth - influenceRadius; cz++)
            {
                var top = cz - influenceRadius;
                // Covered count of the window whose corner is at (left, top), read from four
                // prefix corners.
                var sum = prefix[(left + window) * stride + top + window]
                          - prefix[left * stride + top + window]
                          - prefix[(left + window) * stride + top]
                          + prefix[left * stride + top];

                // A window is cached only if every cell in it is covered. An uncovered cell is a
                // chunk the flood never settled as reached or as a barrier.
                if (sum != windowArea) continue;

                var x = minX + cx;
                var z = minZ + cz;
                if (!IsOutOfBounds(x, z, scale))
                    generation.chunkStorage.SetCachedIsStreamPossible((x, z), false, scale);
            }
        }
    }

    /// <summary>
    /// Whether the chunk's parent at the next coarser scale is stream-possible: small chunks read the
    /// large scale, large chunks the massive scale when massive branching is available.
    /// </summary>
    private bool HasStreamPossibleParent(int x, int z, ChunkScale scale)
    {
        // Integer division halves each coordinate, so small chunk (7, 4) reads large chunk (3, 2).
        // This can run a whole large-scale flood, which may in turn reach the massive scale.
        if (scale == ChunkScale.Small)
            return IsStreamPossible(x / 2, z / 2, ChunkScale.Large);

        // Massive chunks have no coarser scale to read, so for them this is always false.
        return scale == ChunkScale.Large
               && CrossScaleStreamDrains.MassiveBranchingAvailable
               && IsStreamPossible(x / 2, z / 2, ChunkScale.Massive);
    }

    /// <summary>
    /// Ensures the reachable apron is computed and cached for every chunk within the final
    /// preparation radius of the given chunk.
    /// </summary>
    public void EnsureReachableApronsForValidationSet(int chunkX, int chunkZ, ChunkScale scale)
    {
        var radius = WorkUnitDefinitions.FinalPrepRadius;
        for (var dx = -radius; dx <= radius; dx++)
        {
            for (var dz = -radius; dz <= radius; dz++)
                EnsureReachableApron(chunkX + dx, chunkZ + dz, scale);
        }
    }

    /// <summary>
    /// The chunk's cached reachable apron mask, computed on a miss; null for an out-of-bounds chunk.
    /// </summary>
    private byte[]? EnsureReachableApron(int chunkX, int chunkZ, ChunkScale scale)
    {
        // Out-of-bounds chunks get no apron, and nothing is cached for them.
        if (IsOutOfBounds(chunkX, chunkZ, scale)) return null;

        var cached = generation.chunkStorage.GetCachedReachableApron((chunkX, chunkZ), scale);
        // Null marks a cache miss.
        if (cached != null) return cached;

        var apron = ComputeReachableApron(chunkX, chunkZ, scale);
        generation.chunkStorage.SetCachedReachableApron((chunkX, chunkZ), apron, scale);
        return apron;
    }

    /// <summary>
    /// Floods the chunk's conductive component, widens it by the buffer between streams, floods
    /// again from that widened set (marking touched drains), and records which of the validation
    /// apron's offsets the result reaches.
    /// </summary>
    private byte[] ComputeReachableApron(int chunkX, int chunkZ, ChunkScale scale)
    {
        var pathingBudget = WorkUnitDefinitions.PathingIterations;
        var buffer = WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS;
        var classified = new HashSet<(int x, int z)>();
        // The first flood starts from the chunk itself whether or not it is conductive, because
        // ConductiveFloodFrom never classifies its seeds. Drains are not collected in this pass.
        var reach = ConductiveFloodFrom([(chunkX, chunkZ)], pathingBudget, scale, classified, false);
        var bufferedSeeds = new HashSet<(int x, int z)>();

        foreach (var (x, z) in reach)
        {
            for (var dx = -buffer; dx <= buffer; dx++)
            {
                // The widening is a diamond of Manhattan radius buffer. With buffer 2, rows at dx
                // 0, ±1 and ±2 span 5, 3 and 1 cells, 13 in total. Only conductive positions
                // become seeds.
                var span = buffer - (dx < 0 ? -dx : dx);
                for (var dz = -span; dz <= span; dz++)
                {
                    (int x, int z) position = (x + dx, z + dz);
                    if (!bufferedSeeds.Contains(position) && IsConductive(position.x, position.z, scale, classified))
                        bufferedSeeds.Add(position);
                }
            }
        }

        // The second flood gets the full budget again from every widened seed, and with markDrains
        // set it also records drains next to the flood.
        var apronReach = ConductiveFloodFrom(bufferedSeeds, pathingBudget, scale, classified, true);
        var mask = new byte[ValidationApronGeometry.MaskByteCount];
        var offsets = ValidationApronGeometry.Offsets;

        // Bit i is set when the chunk at offset i of the validation geometry, measured from this
        // chunk, was reached.
        for (var i = 0; i < offsets.Length; i++)
        {
            if (apronReach.Contains((chunkX + offsets[i].Item1, chunkZ + offsets[i].Item2)))
                ValidationApronGeometry.SetBit(mask, i);
        }

        return mask;
    }

    /// <summary>
    /// Cardinal flood through conductive chunks from the seeds, up to the budget in steps. With
    /// <paramref name="markDrains"/>, drains bordering the flood are included but not expanded.
    /// </summary>
    private HashSet<(int x, int z)> ConductiveFloodFrom(IEnumerable<(int x, int z)> seeds, int budget, ChunkScale scale, HashSet<(int x, int z)> classified, bool markDrains)
    {
        var reached = new HashSet<(int x, int z)>();
        var queue = new Queue<(int x, int z, int depth)>();

        // Seeds are added without classification, so a non-conductive seed still spreads into its
        // conductive neighbours.
        foreach (var seed in seeds)
        {
            if (reached.Add(seed))
                queue.Enqueue((seed.x, seed.z, 0));
        }

        while (queue.Count > 0)
        {
            var (fx, fz, depth) = queue.Dequeue();
            // Unlike the viability flood, a chunk at the budget depth does not inspect its
            // neighbours, so the reach ends exactly budget steps from the nearest seed.
            if (depth >= budget) continue;

            foreach (var (dx, dz) in CardinalOffsets)
            {
                var nx = fx + dx;
                var nz = fz + dz;
                Classify(nx, nz, scale, classified, out var type, out var conductive);

                if (conductive)
                {
                    if (reached.Add((nx, nz)))
                        queue.Enqueue((nx, nz, depth + 1));
                }
                else if (markDrains && type.IsDrainType())
                {
                    // Drains are added to the result but never enqueued, so the flood does not
                    // pass through them.
                    reached.Add((nx, nz));
                }
            }
        }

        return reached;
    }

    private bool IsConductive(int x, int z, ChunkScale scale, HashSet<(int x, int z)> classified)
    {
        Classify(x, z, scale, classified, out _, out var conductive);
        return conductive;
    }

    /// <summary>
    /// The chunk's type, and whether a stream may pass through it: in-bounds land that no story
    /// structure excludes and whose terrain is not too rough.
    /// </summary>
    private void Classify(int x, int z, ChunkScale scale, HashSet<(int x, int z)> classified, out ChunkType type, out bool conductive)
    {
        // Out-of-bounds positions are settled before any storage lookup, so no chunk outside the
        // map is requested.
        if (IsOutOfBounds(x, z, scale))
        {
            type = ChunkType.OUT_OF_BOUNDS;
            conductive = false;
            classified.Add((x, z));
            return;
        }

        type = generation.chunkStorage.GetCachedChunkType((x, z), scale, generation);
        classified.Add((x, z));

        // Every type other than LAND, drains included, is non-conductive.
        if (type != ChunkType.LAND)
        {
            conductive = false;
            return;
        }

        // Exclusion is checked before roughness, so an excluded chunk is rejected without
        // generating its slope sample.
        if (StoryStructureStreamExclusion.IsExcluded(x, z, scale))
        {
            conductive = false;
            return;
        }

        conductive = !IsTerrainTooRough(x, z, scale);
    }

    /// <summary>
    /// Whether the drain has enough drain chunks around it, from the cache when known.
    /// </summary>
    private bool IsViableDrain(int x, int z, ChunkScale scale)
    {
        // A cached area verdict wins. On a miss the count is computed here and not stored.
        var cached = generation.chunkStorage.GetCachedIsDrainAreaLargeEnough((x, z), scale);
        if (cached is { } largeEnough) return largeEnough;

        return CountDrainChunksInArea(x, z, scale) >= WatershedsConfigAccess.NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM;
    }

    /// <summary>
    /// Counts drain chunks within the drain area's diamond around the origin, stopping once the
    /// threshold is reached.
    /// </summary>
    private int CountDrainChunksInArea(int originX, int originZ, ChunkScale scale)
    {
        var radius = WatershedsConfigAccess.DRAIN_AREA_RADIUS;
        var threshold = WatershedsConfigAccess.NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM;
        var count = 0;

        // A diamond of Manhattan radius DRAIN_AREA_RADIUS that includes the origin. Radius 1
        // covers 5 chunks.
        for (var dx = -radius; dx <= radius; dx++)
        {
            var span = radius - (dx < 0 ? -dx : dx);
            var x = originX + dx;
            for (var dz = -span; dz <= span; dz++)
            {
                var type = generation.chunkStorage.GetCachedChunkType((x, originZ + dz), scale, generation);
                // The drain is counted before the comparison, so with a threshold of 3 the scan
                // stops on the third drain found and returns 3.
                if (type.IsDrainType() && ++count >= threshold)
                    return count;
            }
        }

        return count;
    }

    /// <summary>
    /// Whether the chunk's slope sample marks it too rough for streams, generating the chunk to its
    /// slope-sample stage when needed.
    /// </summary>
    private bool IsTerrainTooRough(int x, int z, ChunkScale scale)
    {
        if (scale == ChunkScale.Small)
        {
            var small = generation.EnsureSmallChunkAtStage(x, z, GenerationStage.SmallSlopeSample);
            // A chunk that cannot be produced, or has no slope data, counts as not too rough and
            // so stays conductive.
            if (small == null) return false;
            return small.SlopeSampleData?.IsTerrainTooRoughForStreams ?? false;
        }

        if (scale == ChunkScale.Massive)
        {
            var massive = generation.EnsureMassiveChunkAtStage(x, z, GenerationStage.MassiveSlopeSample);
            if (massive == null) return false;
            return massive.SlopeSampleData?.IsTerrainTooRoughForStreams ?? false;
        }

        // Every scale other than Small and Massive is handled as Large.
        var large = generation.EnsureLargeChunkAtStage(x, z, GenerationStage.LargeSlopeSample);
        if (large == null) return false;
        return large.SlopeSampleData?.IsTerrainTooRoughForStreams ?? false;
    }

    /// <summary>
    /// Whether any small chunk covered by the chunk lies outside the world map.
    /// </summary>
    private bool IsOutOfBounds(int x, int z, ChunkScale scale)
    {
        // The map size in blocks divided by 32 gives its width in small chunks. Integer division
        // drops a partial chunk at the edge.
        var mapChunksX = generation.api.WorldManager.MapSizeX / 32;
        var mapChunksZ = generation.api.WorldManager.MapSizeZ / 32;
        var smallPerAxis = ChunkScaleExtensions.SmallChunksPerAxis(scale);
        var smallX = x * smallPerAxis;
        var smallZ = z * smallPerAxis;

        // A coarser chunk is in bounds only if every small chunk it covers is. For a scale with 4
        // small chunks per axis, chunk x = 3 covers small x 12 to 15, so mapChunksX must be at
        // least 16.
        return smallX < 0 || smallX + smallPerAxis - 1 >= mapChunksX
               || smallZ < 0 || smallZ + smallPerAxis - 1 >= mapChunksZ;
    }
}
