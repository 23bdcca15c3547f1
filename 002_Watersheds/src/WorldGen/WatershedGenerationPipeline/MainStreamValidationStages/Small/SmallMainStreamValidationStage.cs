/*
 * Validates every candidate small-scale main stream whose drain is listed in one small chunk's
 * pathing data, and decides whether each stream is kept, truncated or overridden. TryCompleteStage
 * loads the chunk and runs ValidateMainStream on each listed stream. Streams already decided
 * return at once, and short streams are marked too short. The rest are checked along their ordered
 * path against the buffer zones of valid massive and large streams, then against competing small
 * streams. A surviving stream registers its drain as an influence on every small chunk within the
 * configured radius and is then marked valid. The analyzer and resolver fields are rebuilt on each
 * TryCompleteStage call, so ValidateMainStream and the private methods depend on a prior call to
 * set them.
 */
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using static Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.SmallChunkMapCoordinate>.ValidToGenerate.OverrideType;
using SmallStreamSystem = Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.SmallChunkMapCoordinate>;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

public class SmallMainStreamValidationStage : WatershedGenStage<SmallChunkMapCoordinate, SmallWatershedChunk>
{
    /// <summary>
    /// Replaced on every TryCompleteStage call; all the private methods read chunk storage through
    /// it.
    /// </summary>
    private WatershedGeneration watershedGeneration;
    private SmallMainStreamConflictAnalyzer conflictAnalyzer;
    private SmallMainStreamConflictResolver conflictHandler;

    public override TryCompleteStageResult TryCompleteStage(SmallChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
    {
        this.watershedGeneration = watershedGeneration;
        // A new analyzer and resolver are built on each call, bound to the current generation and
        // given no stopwatch. They replace the instances left in the fields by the previous call.
        conflictAnalyzer = new SmallMainStreamConflictAnalyzer(watershedGeneration, null);
        conflictHandler = new SmallMainStreamConflictResolver(watershedGeneration, null);
        // Failure is fatal, and an out-of-bounds chunk ends the stage without validating anything;
        // any other result falls through to validation.
        switch (LoadChunk(chunkCoordinate, watershedGeneration, out var chunk))
        {
            case FindOrGenerateChunkResult.Failure:
                throw new System.Exception("Failed to retrieve chunk");
            case FindOrGenerateChunkResult.OutOfBounds:
                return TryCompleteStageResult.OutOfBounds;
        }

        var smallChunk = (chunk as SmallWatershedChunk)!;
        if (smallChunk.MainStreamPathingData is {} pathingData)
        {
            // Drain coordinates recorded in this chunk's pathing data; a null or empty set
            // completes the stage with no work.
            var potentialSystems = pathingData.PotentialFinalMainStreamPath.Value;
            if (potentialSystems != null && potentialSystems.Count > 0)
            {
                // Validate all streams
                foreach (var drainCoord in potentialSystems)
                {
                    // Drains with no stored stream system are skipped, and the return value of
                    // ValidateMainStream is not used.
                    var stream = this.watershedGeneration.chunkStorage.GetDrainChunksStream(drainCoord);
                    if (stream != null)
                    {
                        ValidateMainStream(stream);
                    }
                }
            }
        }

        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Always returns true. On a restart request it resets the chain depth and recurses, repeating
    /// until one pass finishes without a restart or the status has been decided in the meantime.
    /// </summary>
    public bool ValidateMainStream(SmallStreamSystem streamSystem)
    {
        // A stream decided earlier, whether by another drain's validation or an earlier chunk, is
        // only flagged complete and is not re-examined.
        if (streamSystem.Validation.Status != NotYetDetermined)
        {
            streamSystem.validationComplete = true;
            return true;
        }

        // For example, with a configured minimum of 4, a stream of 3 coordinates is marked too
        // short before any conflict search.
        if (streamSystem.MainStreamChunkCoordinatesContainer.Count < WatershedsConfigAccess.SMALL_SCALE_MIN_STREAM_LENGTH)
        {
            conflictHandler.MarkAsTooShort(streamSystem);
            return true;
        }

        // MarkAsTooShort is handed to the analyzer as a callback.
        var conflictingStreams = conflictAnalyzer.FindConflictingStreams(streamSystem, conflictHandler.MarkAsTooShort);

        var result = ValidateStreamSystemAgainstConflicts(streamSystem, conflictingStreams);

        if (result == ValidationResult.NeedsRestart)
        {
            // Sets the stored chain depth to -1 before rerunning from the top, so the rerun does
            // not start from the value left by this pass.
            streamSystem.StrongerStreamChainDepth = -1;
            return ValidateMainStream(streamSystem);
        }

        return true;
    }

    /// <summary>
    /// Walks the ordered coordinates from the first. The first sample whose parent chunk lies in
    /// the buffer of a valid larger stream settles the outcome through the resolver, with sampleIdx
    /// marking where the hit occurred. Conflicts are stored and resolved only if no sample hits a
    /// buffer.
    /// </summary>
    private ValidationResult ValidateStreamSystemAgainstConflicts(SmallStreamSystem streamSystem,
        Dictionary<SmallStreamSystem, SmallChunkMapCoordinate> conflictingStreams)
    {
        var orderedCoordinates = streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates();
        var massiveEnabled = WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED;
        // Keyed by parent coordinate because consecutive small coordinates often share a parent. A
        // null result is cached as well, and TryGetValue still finds the key, so a "no buffer"
        // answer is not rescanned.
        var massiveBufferCache = new Dictionary<MassiveChunkMapCoordinate, MassiveChunkMapCoordinate?>();
        var largeBufferCache = new Dictionary<LargeChunkMapCoordinate, LargeChunkMapCoordinate?>();

        // The stream's own ancestor drains are excluded so that they never count as buffering it.
        var exclusion = ResolveExcludedAncestorDrains(streamSystem, massiveEnabled);
        var excludedMassiveDrain = exclusion.ExcludedMassiveDrain;
        var excludedLargeDrain = exclusion.ExcludedLargeDrain;

        for (var sampleIdx = 0; sampleIdx < orderedCoordinates.Count; sampleIdx++)
        {
            var smallCoord = orderedCoordinates[sampleIdx];
            var parentLarge = smallCoord.ToLargeChunkCoordinate();
            // At each sample the massive check runs before the large one, so a massive buffer wins
            // when both apply at the same index.
            if (massiveEnabled)
            {
                var parentMassive = parentLarge.ToMassiveChunkCoordinate();
                if (!massiveBufferCache.TryGetValue(parentMassive, out var bufferingMassive))
                {
                    bufferingMassive = MassiveBufferZoneScan.FindBufferingMassiveStream(
                        watershedGeneration.chunkStorage, parentMassive, excludedMassiveDrain);
                    massiveBufferCache[parentMassive] = bufferingMassive;
                }

                if (bufferingMassive is { } massiveParentForChild)
                {
                    return conflictHandler.TruncateOrOverrideByMassiveStream(streamSystem, sampleIdx, smallCoord, massiveParentForChild);
                }
            }

            if (!largeBufferCache.TryGetValue(parentLarge, out var bufferingLarge))
            {
                bufferingLarge = FindBufferingLargeStream(parentLarge, excludedLargeDrain);
                largeBufferCache[parentLarge] = bufferingLarge;
            }

            if (bufferingLarge is { } potentialLargeParent)
            {
                return conflictHandler.TruncateOrOverrideByLargeStream(streamSystem, sampleIdx, smallCoord, potentialLargeParent);
            }
        }

        // The conflict map is stored on the stream before resolution begins.
        streamSystem.ConflictingStreams = conflictingStreams;

        return ResolveConflictsAndFinalize(streamSystem, conflictingStreams);
    }

    /// <summary>
    /// A massive parent yields an excluded massive drain, and a large parent yields an excluded
    /// large drain. With a null parent connection both are null. When massive streams are enabled
    /// and the parent is large, that large stream's own parent connection is also read, and a
    /// massive grandparent is excluded too.
    /// </summary>
    private (MassiveChunkMapCoordinate? ExcludedMassiveDrain, LargeChunkMapCoordinate? ExcludedLargeDrain)
        ResolveExcludedAncestorDrains(SmallStreamSystem streamSystem, bool massiveEnabled)
    {
        var parentConn = streamSystem.ParentConnection;
        MassiveChunkMapCoordinate? excludedMassiveDrain = parentConn is { ParentScale: ChunkScale.Massive }
            ? new MassiveChunkMapCoordinate(parentConn.ParentDrainX, parentConn.ParentDrainZ)
            : null;
        LargeChunkMapCoordinate? excludedLargeDrain = parentConn?.ParentScale == ChunkScale.Large
            ? new LargeChunkMapCoordinate(parentConn.ParentDrainX, parentConn.ParentDrainZ)
            : null;

        if (massiveEnabled && excludedMassiveDrain == null && parentConn?.ParentScale == ChunkScale.Large)
        {
            var parentLargeLineage = new LargeChunkMapCoordinate(parentConn.ParentDrainX, parentConn.ParentDrainZ);
            var parentLargeConnection = watershedGeneration.chunkStorage.GetLargeStreamSystem(parentLargeLineage)?.ParentConnection;
            if (parentLargeConnection is { ParentScale: ChunkScale.Massive })
            {
                excludedMassiveDrain = new MassiveChunkMapCoordinate(parentLargeConnection.ParentDrainX, parentLargeConnection.ParentDrainZ);
            }
        }
        return (excludedMassiveDrain, excludedLargeDrain);
    }

    /// <summary>
    /// Returns the first drain listed in the parent large chunk or its diamond neighbours whose
    /// stream is Valid and has any coordinate within Manhattan distance bufferSize of parentLarge.
    /// For example, parentLarge (10,10) and coordinate (12,9) give 2+1=3, which buffers when
    /// bufferSize is 3. Returns null when nothing is close enough.
    /// </summary>
    private LargeChunkMapCoordinate? FindBufferingLargeStream(LargeChunkMapCoordinate parentLarge,
        LargeChunkMapCoordinate? excludedDrain = null)
    {
        var bufferSize = WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS;

        var stackChecked = new HashSet<LargeChunkMapCoordinate>();
        // Index -1 stands for parentLarge itself, which is checked before the offsets.
        for (var i = -1; i < InfluenceGeometry.DiamondOffsets.Length; i++)
        {
            var (tryX, tryZ) = i < 0
                ? (parentLarge.X, parentLarge.Z)
                : (parentLarge.X + InfluenceGeometry.DiamondOffsets[i].X, parentLarge.Z + InfluenceGeometry.DiamondOffsets[i].Z);
            var tryChunk = watershedGeneration.chunkStorage.GetLarge((tryX, tryZ));
            var potentialDrainsInAdjacentChunk = tryChunk?.LargeMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
            if (potentialDrainsInAdjacentChunk != null)
            {
                foreach (var drain in potentialDrainsInAdjacentChunk)
                {
                    // The same drain can be listed in several neighbouring chunks, so each is
                    // examined only once.
                    if (!stackChecked.Add(drain))
                        continue;
                    // A live canonical parent is never displaced by its own child: treat it as non-buffering
                    // so the child keeps its parent.
                    if (excludedDrain is {} skipDrain && drain.X == skipDrain.X && drain.Z == skipDrain.Z)
                        continue;
                    var potentialParentStream = watershedGeneration.chunkStorage.GetLargeStreamSystem(drain);
                    if (potentialParentStream?.Validation.Status == StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
                    {
                        foreach (var potentialParentStreamCoord in potentialParentStream.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates())
                        {
                            var distance = System.Math.Abs(potentialParentStreamCoord.X - parentLarge.X) + System.Math.Abs(potentialParentStreamCoord.Z - parentLarge.Z);
                            if (distance <= bufferSize)
                            {
                                return drain;
                            }
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Makes two passes over the stronger conflicting streams. If any stronger stream's chain depth
    /// reaches the configured maximum, this stream is overridden by it at once. Otherwise each
    /// relevant stronger stream is handed to the resolver, which can request a restart. If this
    /// stream survives both passes, it is marked valid.
    /// </summary>
    private ValidationResult ResolveConflictsAndFinalize(SmallStreamSystem streamSystem,
        Dictionary<SmallStreamSystem, SmallChunkMapCoordinate> conflictingStreams)
    {
        var strongerConflictingStreams = conflictAnalyzer.GetStrongerStreamSystems(streamSystem, conflictingStreams);
        var maxChainDepth = WatershedsConfigAccess.STREAM_CONFLICT_CHAIN_DEPTH;

        foreach (var (strongerStream, lastConflictingCoordinate) in strongerConflictingStreams)
        {
            var chainDepth = conflictAnalyzer.CalculateChainDepth(strongerStream, maxChainDepth, conflictHandler.MarkAsTooShort);

            if (chainDepth >= maxChainDepth)
            {
                conflictHandler.OverrideStream(streamSystem, lastConflictingCoordinate, strongerStream);
                return ValidationResult.Completed;
            }
        }

        foreach (var (strongerStream, lastConflictingCoordinate) in strongerConflictingStreams)
        {
            // TryCompleteStage is passed to the resolver as a callback; when the stronger stream
            // is judged irrelevant, no truncation or override is attempted.
            if (!conflictHandler.CheckIfStrongerBecomesIrrelevant(strongerStream, streamSystem, TryCompleteStage))
            {
                var result = conflictHandler.TruncateOrOverrideStream(strongerStream, streamSystem, lastConflictingCoordinate);

                if (result == ValidationResult.NeedsRestart)
                {
                    return ValidationResult.NeedsRestart;
                }
            }

            // Checked after every stronger stream, including irrelevant ones, so processing stops
            // as soon as this stream has lost.
            if (streamSystem.Validation.Status == ByLargerStream)
            {
                return ValidationResult.Completed;
            }
        }

        return MarkValidAndApplyInfluence(streamSystem);
    }

    /// <summary>
    /// The status is rechecked inside the stream's lock, so only the first caller to arrive while
    /// it is still undetermined adds influence and marks it valid; later callers return Completed.
    /// Any missing chunk throws before MarkAsValid, so the stream is not marked valid in that case.
    /// </summary>
    private ValidationResult MarkValidAndApplyInfluence(SmallStreamSystem streamSystem)
    {
        lock (streamSystem.influenceAdditionLock)
        {
            if (streamSystem.Validation.Status != NotYetDetermined)
            {
                return ValidationResult.Completed;
            }

            var coords = streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates();
            var influenceRadius = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS;
            var affectedChunks = SmallMainStreamConflictAnalyzer
                .GetAffectedChunks(coords, influenceRadius);

            var successfulAdditions = 0;
            var failedChunks = new List<(SmallChunkMapCoordinate coord, FindOrGenerateChunkResult result)>();

            foreach (var chunkCoord in affectedChunks)
            {
                // A null chunk is recorded as OutOfBounds. A false return from
                // AddSmallStreamInfluence is not treated as a failure; it is only left out of the
                // success count.
                var chunk = watershedGeneration.chunkStorage.GetSmall((chunkCoord.X, chunkCoord.Z));
                if (chunk == null)
                {
                    failedChunks.Add((chunkCoord, FindOrGenerateChunkResult.OutOfBounds));
                }
                else if (watershedGeneration.chunkStorage.AddSmallStreamInfluence((chunkCoord.X, chunkCoord.Z), streamSystem.DrainCoordinate))
                {
                    successfulAdditions++;
                }
            }

            if (failedChunks.Count > 0)
            {
                var failedCoordsStr = string.Join(", ", failedChunks.ConvertAll(c => $"[X:{c.coord.X}, Z:{c.coord.Z} => {c.result}]"));
                throw new System.InvalidOperationException(
                    $"Failed to generate all affected chunks for valid stream at drain X:{streamSystem.DrainCoordinate.X}, Z:{streamSystem.DrainCoordinate.Z}. " +
                    $"Stream details: Flow={streamSystem.TotalFlow:F2}, Length={streamSystem.MainStreamChunkCoordinatesContainer.Count} chunks. " +
                    $"Influence additions: {successfulAdditions} successful, {failedChunks.Count} failed. " +
                    $"Failed chunks: {failedCoordsStr}");
            }

            // Reached only when every affected chunk exists.
            SmallMainStreamConflictResolver.MarkAsValid(streamSystem);
            return ValidationResult.Completed;
        }
    }
}
