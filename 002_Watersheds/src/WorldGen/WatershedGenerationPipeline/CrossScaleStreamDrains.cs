/*
 * Decides whether a Small or Large LAND chunk is a final-course drain cell of some parent-scale
 * main stream, and if so, how wide and long the branch cut there may be. A Small chunk checks its
 * containing Large chunk first and falls back to its containing Massive chunk. A Large chunk
 * checks only the Massive level, and only when massive branching is available. Each finder walks
 * the parent's potential final main stream path, skips stream systems that are not validated as
 * Valid, and loads the cached stream map, blocking until it arrives. A parent counts as settled
 * once it is past final preparation and every map it needs is loaded; results are written to the
 * storage cache only when every parent consulted is settled.
 */
using Watersheds.Config;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.WatershedGenerationPipeline;

/// <summary>
/// Null directions mean that neighbour is absent; for example, with only North and East set, Count
/// is 2, AnyPresent is true and AllPresent is false.
/// </summary>
public readonly struct CardinalNeighbors<TCoord, TChunk>
    where TCoord : struct, Coordinates.IChunkCoordinate where TChunk : WatershedChunk
{
    public TChunk? North { get; init; }
    public TChunk? South { get; init; }
    public TChunk? East { get; init; }
    public TChunk? West { get; init; }
    public bool AllPresent => North != null && South != null && East != null && West != null;
    public bool AnyPresent => North != null || South != null || East != null || West != null;
    public int Count => (North != null ? 1 : 0) + (South != null ? 1 : 0) +
                             (East != null ? 1 : 0) + (West != null ? 1 : 0);
}

/// <summary>
/// Cross-scale branching: detects whether a Small or Large LAND chunk is flagged as a
/// final-drain cell of some parent-scale stream, and derives the bed width and length
/// limits of the substituted STREAM_DRAIN segment.
/// <para>
/// Branch length is capped by the parent's upstream arc length from the connection point,
/// so proximity to a drain yields short branches and distance from one yields long branches.
/// Width follows the parent's stream type bounds. Results are cached per chunk and scale
/// in the chunk storage once they are settled.
/// </para>
/// </summary>
public static class CrossScaleStreamDrains
{
    /// <summary>
    /// Whether massive chunks can flag final-drain cells: massive streams are enabled and
    /// the massive work unit layout is not empty.
    /// </summary>
    public static bool MassiveBranchingAvailable
        => WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED
           && !WorkUnitDefinitions.Layout(ChunkScale.Massive).IsEmpty;

    /// <summary>
    /// Updates <paramref name="rawType"/> for spawn-gating and render purposes:
    /// a LAND chunk flagged as a final-drain cell of some parent stream becomes the
    /// STREAM_DRAIN substitute; everything else passes through unchanged.
    /// </summary>
    public static ChunkType GetEffectiveType(ChunkType rawType, int chunkX, int chunkZ,
        ChunkScale scale, Storage.WatershedChunkStorage storage)
    {
        // Non-LAND types return at once without touching storage, so only LAND chunks pay for the
        // drain lookup.
        if (rawType != ChunkType.LAND) return rawType;
        return GetStreamDrainInfo(chunkX, chunkZ, scale, storage).HasValue
            ? ChunkType.STREAM_DRAIN
            : rawType;
    }

    /// <summary>
    /// Null unless this LAND chunk is a final-drain cell of an active parent-scale stream.
    /// </summary>
    public static StreamDrainInfo? GetStreamDrainInfo(int chunkX, int chunkZ,
        ChunkScale scale, Storage.WatershedChunkStorage storage)
    {
        // Massive chunks have no parent scale to branch from.
        if (storage == null || scale == ChunkScale.Massive) return null;

        var key = (chunkX, chunkZ);
        // Returns whatever storage holds for this chunk and scale, skipping the parent search
        // entirely.
        if (storage.TryGetCachedStreamDrainInfo(key, scale, out var cached))
            return cached;

        // Starts true and each consulted parent ANDs in its own settled flag. If no parent is
        // consulted, for example a Large chunk while massive branching is unavailable, it stays
        // true and a null result is cached.
        var anySettledParent = true;
        StreamDrainInfo? best = null;

        if (scale == ChunkScale.Small)
        {
            // A Small chunk's parent is the Large chunk that contains it.
            int parentSmalls = ChunkScaleExtensions.BlockSize(ChunkScale.Large) / ChunkScaleExtensions.BlockSize(ChunkScale.Small);
            best = FindLargeParentAt(chunkX / parentSmalls, chunkZ / parentSmalls,
                scale, chunkX, chunkZ, storage, out var seen);
            anySettledParent &= seen;
        }

        // A Large-parent hit takes precedence. In that case the Massive parent is never consulted
        // and does not affect whether the result is cached.
        if (best == null && MassiveBranchingAvailable)
        {
            // The ratio is taken against the child's own scale, so the same lookup serves both
            // Small and Large children.
            int parentChunks = ChunkScaleExtensions.BlockSize(ChunkScale.Massive) / ChunkScaleExtensions.BlockSize(scale);
            best = FindMassiveParentAt(chunkX / parentChunks, chunkZ / parentChunks,
                scale, chunkX, chunkZ, storage, out var seen);
            anySettledParent &= seen;
        }

        // Cache only settled results: unsettled parents may still change the outcome
        // as generation proceeds.
        if (anySettledParent)
            storage.SetCachedStreamDrainInfo(key, scale, best);

        return best;
    }

    /// <summary>
    /// Bed width of the parent stream at the connection curve point. Interpolates from the
    /// stream type's minimum bed width toward its bed width at the anchor by the upstream
    /// length in 32-block curve points relative to the configured anchor length, and never
    /// falls below the minimum bed width.
    /// </summary>
    public static float ParentBedWidthAtConnection(in StreamDrainInfo info)
    {
        // This is the parent path length above the connection point; it is zero when the
        // connection sits on the last curve point.
        float upstreamBlocks = UpstreamCurvePointBlocks(in info);
        // The divisor is held at 1 or more, so an anchor length of 0 cannot divide by zero. For
        // example, 320 upstream blocks with an anchor length of 5 gives t = 320 / 32 / 5 = 2.
        float t = upstreamBlocks / 32f / Math.Max(1, WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH);
        var streamType = EffectiveStreamTypeFor(info.ParentDrain.drainX, info.ParentDrain.drainZ, info.ParentScale);
        float minimumWidth = WatershedsConfigAccess.STREAM_MINIMUM_BED_WIDTH(streamType);
        float anchorWidth = WatershedsConfigAccess.STREAM_BED_WIDTH_AT_ANCHOR(streamType);
        // Because t can exceed 1, the width extrapolates past the anchor width; with t = 2, the
        // result is min + 2 × (anchor − min). Max only clamps when the anchor width is below the
        // minimum.
        return Math.Max(minimumWidth, minimumWidth + (anchorWidth - minimumWidth) * t);
    }

    /// <summary>
    /// Length cap for a substituted branch: the parent's upstream arc length from the
    /// connection point, in child chunks, limited to MAX_STREAM_LENGTH.
    /// </summary>
    public static int MaxChildStreamLength(in StreamDrainInfo info, ChunkScale childScale)
    {
        // The block count is truncated to whole child chunks; if upstream is 300 blocks and a
        // child chunk is 32 blocks, the cap is 9 before it is limited by MAX_STREAM_LENGTH.
        int cap = (int)(UpstreamCurvePointBlocks(in info) / ChunkScaleExtensions.BlockSize(childScale));
        return Math.Min(cap, WatershedsConfigAccess.MAX_STREAM_LENGTH);
    }

    /// <summary>
    /// Upstream length of the parent path from the connection curve point, in blocks.
    /// </summary>
    private static float UpstreamCurvePointBlocks(in StreamDrainInfo info)
    {
        // Curve points after the connection index lie upstream. For example, a count of 10 and an
        // index of 3 gives 6 points, and an index past the end is clamped to 0 rather than going
        // negative.
        int upstreamCurvePointCount = Math.Max(0, info.ParentCurvePointCount - 1 - info.ConnectionCurvePointIndex);
        return upstreamCurvePointCount * WatershedsConfigAccess.CURVE_POINT_SPACING;
    }

    private static StreamType EffectiveStreamTypeFor(int drainX, int drainZ, ChunkScale scale)
    {
        // The stream type is decided by the drain that sources it, when storage can resolve one.
        var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        // Without a mod instance or chunk storage, the drain itself is treated as the source.
        int sourceX = drainX;
        int sourceZ = drainZ;
        if (chunkStorage != null)
            (sourceX, sourceZ) = chunkStorage.ResolveStreamTypeSourceDrain(drainX, drainZ, scale);

        // When meandering is disabled for the source, the result is Straight even if braiding is
        // enabled.
        if (!WatershedsConfigAccess.IsMeanderingEnabled(sourceX, sourceZ))
            return StreamType.Straight;
        return WatershedsConfigAccess.IsBraidedStreamEnabled(sourceX, sourceZ)
            ? StreamType.Braided
            : StreamType.Meandering;
    }

    /// <summary>
    /// Work unit of the given parent scale at which its final preparation is complete.
    /// </summary>
    private static int FinalPrepWorkUnit(ChunkScale parentScale) => parentScale switch
    {
        ChunkScale.Massive => WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION,
        ChunkScale.Large => WorkUnitDefinitions.LARGE_FINAL_PREPARATION,
        _ => throw new ArgumentOutOfRangeException(nameof(parentScale), parentScale, @"Only Large and Massive can parent branches")
    };

    // settled = the parent has passed final preparation and every valid stream map on its
    // path is available, so the result can be cached.

    private static StreamDrainInfo? FindMassiveParentAt(int parentX, int parentZ,
        ChunkScale childScale, int childX, int childZ,
        Storage.WatershedChunkStorage storage, out bool settled)
    {
        var parent = storage.GetMassive((parentX, parentZ));
        // Settled is decided before the early returns, so a missing parent leaves it false and
        // prevents caching. A parent past final preparation that has no path yields a settled
        // null.
        settled = parent != null && !(parent.CompletedWorkUnit < FinalPrepWorkUnit(ChunkScale.Massive));
        if (parent == null)
            return null;

        var path = parent.MassiveMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
        if (path == null)
            return null;
        StreamDrainInfo? best = null;
        foreach (var streamCoord in path)
        {
            var ss = storage.GetMassiveStreamSystem(streamCoord);
            // Stream systems that are missing or not Valid are skipped without changing settled,
            // since they can never contribute a candidate.
            if (ss is not { Validation.Status: StreamSystems.StreamSystem<Coordinates.MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid })
                continue;
            // .Result blocks the calling thread until the cached map finishes loading.
            var msm = storage.GetCachedMassiveStreamMapAsync((streamCoord.X, streamCoord.Z)).Result?.MainStreamOfStreamSystem;
            if (msm?.CurvePoints == null)
            {
                // A map that is not yet available could still flag this chunk later, so the result
                // is marked unsettled, but the remaining path entries are still checked.
                settled = false;
                continue;
            }
            // The child drain cells map a child chunk coordinate to the index of the parent curve
            // point where the branch connects.
            if (msm.GetFinalCourseChildDrainCells(childScale).TryGetValue((childX, childZ), out int curvePointIndex))
                TryTakeBestCandidate(ref best, ChunkScale.Massive, (streamCoord.X, streamCoord.Z), curvePointIndex, msm.CurvePoints.Length);
        }

        return best;
    }

    /// <summary>
    /// This mirrors FindMassiveParentAt using the Large chunk, its stream systems and its stream
    /// maps.
    /// </summary>
    private static StreamDrainInfo? FindLargeParentAt(int parentX, int parentZ,
        ChunkScale childScale, int childX, int childZ,
        Storage.WatershedChunkStorage storage, out bool settled)
    {
        var parent = storage.GetLarge((parentX, parentZ));
        settled = parent != null && !(parent.CompletedWorkUnit < FinalPrepWorkUnit(ChunkScale.Large));
        if (parent == null)
            return null;

        var path = parent.LargeMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
        if (path == null)
            return null;
        StreamDrainInfo? best = null;
        foreach (var streamCoord in path)
        {
            var ss = storage.GetLargeStreamSystem(streamCoord);
            if (ss is not { Validation.Status: StreamSystems.StreamSystem<Coordinates.LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid })
                continue;
            var msm = storage.GetCachedLargeStreamMapAsync((streamCoord.X, streamCoord.Z)).Result?.MainStreamOfStreamSystem;
            if (msm?.CurvePoints == null)
            {
                settled = false;
                continue;
            }
            if (msm.GetFinalCourseChildDrainCells(childScale).TryGetValue((childX, childZ), out int curvePointIndex))
                TryTakeBestCandidate(ref best, ChunkScale.Large, (streamCoord.X, streamCoord.Z), curvePointIndex, msm.CurvePoints.Length);
        }

        return best;
    }

    private static void TryTakeBestCandidate(ref StreamDrainInfo? best, ChunkScale parentScale,
        (int drainX, int drainZ) drain, int connectionCurvePointIndex, int parentCurvePointCount)
    {
        // Keep the candidate with the lowest drain X, then the lowest drain Z.
        if (best != null)
        {
            var currentBest = best.Value.ParentDrain;
            // The tie-break makes the choice independent of path order. With a best of (4, 7): (4,
            // 7) is rejected as equal, (4, 6) replaces it, (3, 9) replaces it, and (5, 0) is
            // rejected.
            if (drain.drainX > currentBest.drainX || drain.drainX == currentBest.drainX && drain.drainZ >= currentBest.drainZ)
                return;
        }
        best = new StreamDrainInfo(parentScale, drain, connectionCurvePointIndex, parentCurvePointCount);
    }
}

/// <summary>
/// A value snapshot of the chosen parent connection; the width and length helpers above derive all
/// their numbers from its fields.
/// </summary>
public readonly struct StreamDrainInfo
{
    public StreamDrainInfo(ChunkScale parentScale, (int drainX, int drainZ) parentDrain,
        int connectionCurvePointIndex, int parentCurvePointCount)
    {
        ParentScale = parentScale;
        ParentDrain = parentDrain;
        ConnectionCurvePointIndex = connectionCurvePointIndex;
        ParentCurvePointCount = parentCurvePointCount;
    }

    public ChunkScale ParentScale { get; }

    /// <summary>Parent path cell that flagged this chunk (the candidate-selection tiebreak key).</summary>
    public (int drainX, int drainZ) ParentDrain { get; }

    /// <summary>
    /// Curve point of the parent path where the branch connects. Parent properties
    /// (bed width, length cap) are sampled here.
    /// </summary>
    public int ConnectionCurvePointIndex { get; }

    /// <summary>
    /// This is the parent main stream's curve point array length, used with
    /// ConnectionCurvePointIndex to count the upstream points.
    /// </summary>
    public int ParentCurvePointCount { get; }
}
