/*
 * Finds the stream systems that crowd a given stream's buffer zone, compares streams by total
 * flow, and measures chains of conflicting streams that one stream out-flows. Subclasses supply
 * chunk lookup and access to stream fields through the abstract members. FindConflictingStreams
 * stores its result on the stream through SetConflictingStreams, so later calls reuse it until
 * that cache is set back to null. CalculateChainDepth calls FindConflictingStreams recursively and
 * passes along a callback that receives streams too short to count as conflicts. The static
 * GetAffectedChunks builds every buffer zone as a union of Manhattan diamonds around main stream
 * chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages;

/// <summary>
/// Analyzes how a stream system relates to others —
/// conflicting streams, stream strength comparisons, and chain depth.
/// Concrete subclasses provide map-specific chunk and stream access.
/// </summary>
public abstract class MainStreamConflictAnalyzer<TCoordinate, TChunk, TStreamSystem, TMainStreamContainer>
    where TCoordinate : struct, IChunkCoordinate
    where TChunk : Watersheds.WorldGen.WatershedChunks.WatershedChunk
{
    protected readonly WatershedGeneration watershedGeneration;
    protected readonly Stopwatch stopwatch;

    // ──── Abstract: how to get chunks + generate if needed ────
    protected abstract FindOrGenerateChunkResult FindOrGenerateChunk(TCoordinate coordinate, out TChunk? chunk);

    // ──── Abstract: stream system access ────
    protected abstract TStreamSystem? GetStreamSystem(TCoordinate drainCoordinate);
    protected abstract ConcurrentHashSet<TCoordinate>? GetPotentialMainStreamPath(TChunk chunk);
    protected abstract TMainStreamContainer GetMainStreamContainer(TStreamSystem stream);
    protected abstract IReadOnlyList<TCoordinate> GetOrderedCoordinates(TMainStreamContainer container);
    protected abstract int GetContainerCount(TMainStreamContainer container);
    protected abstract Dictionary<TStreamSystem, TCoordinate>? GetConflictingStreams(TStreamSystem stream);
    protected abstract void SetConflictingStreams(TStreamSystem stream, Dictionary<TStreamSystem, TCoordinate>? conflicts);
    protected abstract TCoordinate GetDrainCoordinate(TStreamSystem stream);
    protected abstract double GetTotalFlow(TStreamSystem stream);
    protected abstract int GetStrongerStreamChainDepth(TStreamSystem stream);
    protected abstract void SetStrongerStreamChainDepth(TStreamSystem stream, int depth);

    protected MainStreamConflictAnalyzer(WatershedGeneration watershedGeneration, Stopwatch stopwatch)
    {
        this.watershedGeneration = watershedGeneration;
        this.stopwatch = stopwatch;
    }

    /// <summary>
    /// Finds streams that conflict with the given stream, using a cache.
    /// Short conflicting streams are marked via <paramref name="markAsTooShort"/>.
    /// </summary>
    public Dictionary<TStreamSystem, TCoordinate> FindConflictingStreams(
        TStreamSystem stream,
        Action<TStreamSystem> markAsTooShort)
    {
        // A null cache means the conflicts were never computed. An empty dictionary is a real
        // cached result meaning no conflicts, so it returns at once without a rescan.
        var cached = GetConflictingStreams(stream);
        if (cached != null) return cached;

        var mainStream = GetMainStreamContainer(stream);
        var orderedCoords = GetOrderedCoordinates(mainStream);
        // The buffer zone is the union of diamonds of the configured radius around every chunk of
        // this stream's main stream.
        var streamBufferZone = GetAffectedChunks(orderedCoords, WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS);

        var conflictingStreams = new Dictionary<TStreamSystem, TCoordinate>();
        foreach (var streamBufferChunkCoordinate in streamBufferZone)
        {
            var result = FindOrGenerateChunk(streamBufferChunkCoordinate, out var bufferChunk);
            // Only Found or Generated chunks are scanned. Any other result skips the chunk, so
            // parts of the zone outside storage add no conflicts.
            if (result is FindOrGenerateChunkResult.Found or FindOrGenerateChunkResult.Generated)
            {
                // Each entry in a chunk's potential path is looked up below as a drain coordinate,
                // to find the stream system it belongs to.
                var potentialPath = GetPotentialMainStreamPath(bufferChunk!);
                if (potentialPath != null)
                {
                    foreach (var pathCoordinate in potentialPath)
                    {
                        var conflictingStream = GetStreamSystem(pathCoordinate);
                        // Skips unknown entries, the stream itself, and streams already recorded.
                        // A stream therefore keeps the first buffer chunk in which it was met as
                        // its conflict coordinate.
                        if (conflictingStream != null
                            && !conflictingStreams.ContainsKey(conflictingStream)
                            && !EqualityComparer<TStreamSystem>.Default.Equals(stream, conflictingStream))
                        {
                            // The minimum length depends on the scale of the path coordinate.
                            // Streams shorter than it go to the callback and are never added, so
                            // the callback can run again for the same stream if it shows up in
                            // another buffer chunk.
                            var minLen = WatershedsConfigAccess.MinStreamLengthForScale(pathCoordinate.Scale);
                            var containerCount = GetContainerCount(GetMainStreamContainer(conflictingStream));
                            bool tooShort = containerCount < minLen;
                            if (tooShort)
                                markAsTooShort(conflictingStream);
                            else
                                conflictingStreams.Add(conflictingStream, streamBufferChunkCoordinate);
                        }
                    }
                }
            }
        }

        // The result is stored even when empty, so the scan runs once per stream until the cache
        // is cleared.
        SetConflictingStreams(stream, conflictingStreams);
        return conflictingStreams;
    }

    /// <summary>
    /// Returns true if any main stream coordinate of the second stream lies within
    /// the buffer zone of the first stream.
    /// </summary>
    public bool DoStreamsConflict(TStreamSystem stream1, TStreamSystem stream2)
    {
        // The buffer is a Manhattan diamond, so a coordinate of stream2 lies in stream1's zone
        // exactly when it is within the radius of some stream1 coordinate. Swapping the arguments
        // gives the same answer.
        var bufferZone1 = GetAffectedChunks(
            GetOrderedCoordinates(GetMainStreamContainer(stream1)),
            WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS);

        var stream2Coords = GetOrderedCoordinates(GetMainStreamContainer(stream2));

        foreach (var coord in stream2Coords)
        {
            if (bufferZone1.Contains(coord))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Strictly higher flow wins. Equal flows fall to the drain-coordinate tiebreak, so two streams
    /// with different drains always have one winner. For example, with flows 5.0 and 5.0 and drains
    /// (3,7) and (3,2), the stream draining at (3,7) wins.
    /// </summary>
    public bool IsStreamStrongerThanConflict(TStreamSystem stream, TStreamSystem conflictingStream)
    {
        double stream1Flow = GetTotalFlow(stream);
        double stream2Flow = GetTotalFlow(conflictingStream);
        return stream1Flow > stream2Flow || (stream1Flow == stream2Flow && TiebreakStreamStrength(stream, conflictingStream));
    }

    /// <summary>
    /// Collects the conflicts that the given stream does not beat, that is, those with higher flow
    /// or winning the tiebreak. TryAdd cannot meet a duplicate because the keys come from a
    /// dictionary.
    /// </summary>
    public Dictionary<TStreamSystem, TCoordinate> GetStrongerStreamSystems(
        TStreamSystem streamSystem,
        Dictionary<TStreamSystem, TCoordinate> conflictingStreams)
    {
        var strongerStreamSystems = new Dictionary<TStreamSystem, TCoordinate>();
        foreach (var (conflictingStreamSystem, conflictingStreamCoordinate) in conflictingStreams)
        {
            if (!IsStreamStrongerThanConflict(streamSystem, conflictingStreamSystem))
                strongerStreamSystems.TryAdd(conflictingStreamSystem, conflictingStreamCoordinate);
        }
        return strongerStreamSystems;
    }

    /// <summary>
    /// Recursively counts the longest chain of stronger streams starting from
    /// the given stream. Returns at most maxDepth.
    /// </summary>
    public int CalculateChainDepth(TStreamSystem stream, int maxDepth, Action<TStreamSystem> markAsTooShort)
    {
        // Starts with the full depth budget and an empty set of streams on the recursion path.
        return CalculateChainDepth(stream, maxDepth, maxDepth, markAsTooShort, new HashSet<TStreamSystem>());
    }

    private int CalculateChainDepth(
        TStreamSystem stream,
        int maxDepth,
        int remainingDepth,
        Action<TStreamSystem> markAsTooShort,
        HashSet<TStreamSystem> streamsInProgress)
    {
        // A negative cached depth means not yet computed. A cached depth is capped to the budget
        // left at this level.
        var cachedDepth = GetStrongerStreamChainDepth(stream);
        if (cachedDepth >= 0) return Math.Min(cachedDepth, remainingDepth);

        // A budget of 1 or less returns the budget itself, because a chain always counts the
        // current stream.
        if (remainingDepth <= 1) return remainingDepth;

        // A stream already on the recursion path is a cycle. It returns the whole remaining
        // budget, as if the chain had reached the cap.
        if (!streamsInProgress.Add(stream)) return remainingDepth;

        try
        {
            // Starts at 1, counting this stream. The recursion follows only conflicting streams
            // that this stream out-flows.
            int maxChainLength = 1;
            var conflictStreamSystems = FindConflictingStreams(stream, markAsTooShort);
            foreach (var (conflictingStream, _) in conflictStreamSystems)
            {
                if (EqualityComparer<TStreamSystem>.Default.Equals(conflictingStream, stream)) continue;

                bool isStronger = IsStreamStrongerThanConflict(stream, conflictingStream);
                if (isStronger)
                {
                    // Stops scanning once a chain already fills the remaining budget.
                    if (maxChainLength >= remainingDepth) break;

                    // Example with maxDepth 3, where A beats B and B beats C: A calls B with
                    // budget 2, and B calls C with budget 1, which returns 1 at once. B gets
                    // max(1, 2) = 2, and A gets max(1, 3) = 3.
                    int conflictChainLength = CalculateChainDepth(conflictingStream, maxDepth, remainingDepth - 1, markAsTooShort, streamsInProgress);
                    maxChainLength = Math.Max(maxChainLength, conflictChainLength + 1);
                }
            }

            var calculatedDepth = Math.Min(maxChainLength, remainingDepth);
            // Only the top-level result is cached. Deeper results are cut short by a smaller
            // budget or by cycle detection, so they are not full depths.
            if (remainingDepth == maxDepth) SetStrongerStreamChainDepth(stream, calculatedDepth);
            return calculatedDepth;
        }
        finally
        {
            // Removed on every exit, so sibling branches may visit this stream again.
            streamsInProgress.Remove(stream);
        }
    }

    // ──── Stream strength comparison ────

    protected virtual bool TiebreakStreamStrength(TStreamSystem stream1, TStreamSystem stream2)
    {
        // Larger X wins, then larger Z when X is equal. Equal drains return false in both
        // directions.
        var coord1 = GetDrainCoordinate(stream1);
        var coord2 = GetDrainCoordinate(stream2);
        return coord1.X == coord2.X ? coord1.Z > coord2.Z : coord1.X > coord2.X;
    }

    // ──── Shared spatial utility ────

    public static HashSet<TCoordinate> GetAffectedChunks(IEnumerable<TCoordinate> streamChunkCoordinates, int radius)
    {
        // Example with radius 2: dx from -2 to 2 allows dz ranges of 0, 1, 2, 1, 0 in magnitude,
        // which gives 1+3+5+3+1 = 13 cells per coordinate. Radius 0 gives only the coordinate
        // itself.
        var affectedChunkCoordinates = new HashSet<TCoordinate>();
        foreach (var coord in streamChunkCoordinates)
        {
            affectedChunkCoordinates.Add(coord);
            for (int dx = -radius; dx <= radius; dx++)
            {
                int maxDz = radius - Math.Abs(dx);
                for (int dz = -maxDz; dz <= maxDz; dz++)
                {
                    // CreateCoordinate is unboxed to TCoordinate through object. If it returns a
                    // different struct type, the cast throws InvalidCastException.
                    var neighbor = (TCoordinate)(object)coord.CreateCoordinate(coord.X + dx, coord.Z + dz);
                    affectedChunkCoordinates.Add(neighbor);
                }
            }
        }
        return affectedChunkCoordinates;
    }
}
