/*
 * Acts on conflict results. It decides whether a stronger conflicting stream still matters, cuts a
 * weaker stream just before it enters the stronger one's buffer zone, or overrides the weaker
 * stream entirely. It records validation status and truncation events as it goes. All stream,
 * container and chunk access goes through abstract members, and the buffer geometry reuses the
 * analyzer's static GetAffectedChunks. Every path that cuts or retires a stream strips its
 * influence from chunks within the terrain influence radius. Truncation also clears the cached
 * conflicts, so the analyzer rebuilds them when validation restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages;

/// <summary>
/// Handles conflict resolution actions for stream systems: checking if a stronger stream
/// becomes irrelevant, truncating or overriding the weaker stream.
/// </summary>
public abstract class MainStreamConflictResolver<TCoordinate, TStreamSystem, TStreamSection, TTruncationEvent, TMainStreamContainer>
    where TCoordinate : struct, IChunkCoordinate
{
    protected readonly WatershedGeneration watershedGeneration;
    protected readonly Stopwatch stopwatch;

    /// <summary>
    /// Expose the analyzer's stream strength comparison for generic logic.
    /// </summary>
    protected abstract bool AnalyzerDoStreamsConflict(TStreamSystem stream1, TStreamSystem stream2);
    protected abstract bool AnalyzerIsStreamStrongerThanConflict(TStreamSystem stream, TStreamSystem conflictingStream);
    protected abstract FindOrGenerateChunkResult FindOrGenerateChunk(TCoordinate coordinate, out Watersheds.WorldGen.WatershedChunks.WatershedChunk? chunk);

    // ──── Abstract: separator operations ────
    protected abstract bool AddStreamInfluence((int x, int z) chunkCoordinate, TCoordinate streamDrainCoordinate);
    protected abstract bool RemoveStreamInfluence((int x, int z) chunkCoordinate, TCoordinate streamDrainCoordinate);

    // ──── Abstract: truncation ────
    protected abstract TTruncationEvent CreateTruncationEvent(
        TCoordinate preTruncationSource, TCoordinate postTruncationSource,
        TCoordinate conflictCoord,
        TCoordinate strongerStreamDrain, TCoordinate weakerStreamDrain,
        double otherStreamFlow, double preTruncationFlow, double postTruncationFlow,
        int preTruncationLength, int postTruncationLength);

    // ──── Abstract: stream metadata ────
    protected abstract TCoordinate GetDrainCoordinate(TStreamSystem stream);
    protected abstract TCoordinate GetTopOfMainStreamCoordinate(TStreamSystem stream);
    protected abstract void SetTopOfMainStreamCoordinate(TStreamSystem stream, TCoordinate coordinate);
    protected abstract double GetTotalFlow(TStreamSystem stream);
    protected abstract void SetTotalFlow(TStreamSystem stream, double flow);
    protected abstract TMainStreamContainer GetMainStreamContainer(TStreamSystem stream);
    protected abstract IReadOnlyList<TCoordinate> GetOrderedCoordinates(TMainStreamContainer container);
    protected abstract int GetContainerCount(TMainStreamContainer container);

    // ──── Abstract: truncation operations on containers ────
    protected abstract void TruncateContainerAt(TMainStreamContainer container, int index);
    protected abstract TStreamSection? GetContainerAt(TMainStreamContainer container, int index);
    protected abstract TCoordinate GetSectionCoordinate(TStreamSection section);
    protected abstract double GetSectionFlow(TStreamSection section);

    // ──── Abstract: truncation event tracking ────
    protected abstract void AddReceivedTruncation(TStreamSystem stream, TTruncationEvent truncationEvent);
    protected abstract void AddCausedTruncation(TStreamSystem stream, TTruncationEvent truncationEvent);

    // ──── Abstract: validation status ────
    protected abstract bool GetValidationComplete(TStreamSystem stream);
    protected abstract void SetValidationComplete(TStreamSystem stream, bool value);
    protected abstract object GetValidationStatus(TStreamSystem stream);
    protected abstract void SetValidationStatus(TStreamSystem stream, object status);
    protected abstract void SetValidationFirstOverriddenAt(TStreamSystem stream, TCoordinate coordinate);
    protected abstract void SetValidationOverridingChunk(TStreamSystem stream, TCoordinate drainCoordinate, double totalFlow);

    // ──── Abstract: conflicting streams ────
    protected abstract Dictionary<TStreamSystem, TCoordinate>? GetConflictingStreams(TStreamSystem stream);
    protected abstract void SetConflictingStreams(TStreamSystem stream, Dictionary<TStreamSystem, TCoordinate>? conflicts);

    // ──── Abstract: enum checks for each validation status ────
    protected abstract bool IsStatusInvalid(object status);
    protected abstract object GetTooShortStatus();
    protected abstract object GetByLargerStreamStatus();
    protected abstract object GetByStrongerStreamChainSafeguardStatus();
    protected abstract void ClearDrainChunkStreamReference(TStreamSystem stream);

    protected MainStreamConflictResolver(WatershedGeneration watershedGeneration, Stopwatch stopwatch)
    {
        this.watershedGeneration = watershedGeneration;
        this.stopwatch = stopwatch;
    }

    /// <summary>
    /// Ensures the conflicting stream has been validated and then checks if it becomes irrelevant to the stream to validate.
    /// </summary>
    public bool CheckIfStrongerBecomesIrrelevant(
        TStreamSystem conflictingStream,
        TStreamSystem streamToValidate,
        Func<TCoordinate, WatershedGeneration, TryCompleteStageResult> tryCompleteStage)
    {
        // The conflicting stream's own stage runs first, so its status and main stream are final
        // before they are compared. Failed is treated as an error. OutOfBounds returns false,
        // meaning the conflict cannot be dismissed.
        var validationResult = tryCompleteStage(GetDrainCoordinate(conflictingStream), watershedGeneration);
        if (validationResult == TryCompleteStageResult.Failed)
            throw new Exception($"Conflicting stream was called for validation but was not validated.");

        if (validationResult == TryCompleteStageResult.OutOfBounds)
            return false;

        // A stream whose validation made it invalid no longer constrains anyone, so it is
        // irrelevant.
        if (IsStatusInvalid(GetValidationStatus(conflictingStream)))
            return true;

        // The conflicting stream may have been truncated during its own validation and may no
        // longer reach the buffer zone. If so, it is irrelevant.
        if (!AnalyzerDoStreamsConflict(streamToValidate, conflictingStream))
            return true;

        // True when the stream being validated now beats the conflicting one by flow or tiebreak.
        return AnalyzerIsStreamStrongerThanConflict(streamToValidate, conflictingStream);
    }

    /// <summary>
    /// Truncates a stream at the first chunk that intersects the conflicting stream.
    /// If the truncated portion would be too small, overrides the entire stream instead.
    /// Returns NeedsRestart if truncation was done (stream needs re-verification),
    /// or Completed if stream was overridden (no further verification needed).
    /// </summary>
    public ValidationResult TruncateOrOverrideStream(TStreamSystem strongerConflictingStream, TStreamSystem weakerStreamToValidate, TCoordinate conflictCoordinate)
    {
        // Holds either the last kept index of the weaker stream or -1.
        int truncateAtIndex = FindTruncationIndex(weakerStreamToValidate, strongerConflictingStream);

        // The minimum is compared with the index, not with the kept length. With a minimum of 4,
        // index 4 (5 chunks) is truncated while index 3 (4 chunks) is overridden. A result of -1
        // always leads to an override when the minimum is not negative.
        var strongerMinLen = WatershedsConfigAccess.MinStreamLengthForScale(conflictCoordinate.Scale);

        if (truncateAtIndex >= strongerMinLen)
        {
            RecalculateStreamAfterTruncation(weakerStreamToValidate, truncateAtIndex, strongerConflictingStream, conflictCoordinate);
            // Clear either cached or freshly calculated conflicting streams so that the
            // truncated stream is no longer considered conflicting
            // with the stream that truncated it.
            SetConflictingStreams(weakerStreamToValidate, null);
            // The shortened stream may now meet different conflicts, so its validation starts
            // again.
            return ValidationResult.NeedsRestart;
        }
        else
        {
            // The override is final, so validation of this stream ends here.
            OverrideStream(weakerStreamToValidate, conflictCoordinate, strongerConflictingStream);
            return ValidationResult.Completed;
        }
    }

    /// <summary>
    /// Finds the index of the last chunk in a weaker stream that is not within the
    /// buffer zone of a stronger stream, or -1 if the remaining stream would be too short.
    /// </summary>
    private int FindTruncationIndex(TStreamSystem weakerStream, TStreamSystem strongerStream)
    {
        // The buffer zone of the stronger stream, using the same radius as conflict detection.
        var streamBufferZone = MainStreamConflictAnalyzer<TCoordinate, Watersheds.WorldGen.WatershedChunks.WatershedChunk, TStreamSystem, TMainStreamContainer>.GetAffectedChunks(
            GetOrderedCoordinates(GetMainStreamContainer(strongerStream)),
            WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS);
        var weakerCoords = GetOrderedCoordinates(GetMainStreamContainer(weakerStream));

        // This minimum uses the scale of the stronger stream's drain, while the caller uses the
        // scale of the conflict coordinate.
        var strongerMinLen = WatershedsConfigAccess.MinStreamLengthForScale(GetDrainCoordinate(strongerStream).Scale);

        // Walks the weaker stream from index 0 and keeps everything before the first coordinate
        // that lies in the buffer zone.
        for (int i = 0; i < weakerCoords.Count; i++)
        {
            if (streamBufferZone.Contains(weakerCoords[i]))
            {
                // Example: if the first hit is at i = 5, indices 0 to 4 are kept, a length of 5. A
                // hit at i = 0 gives length 0, which returns -1 whenever the minimum is positive.
                var truncateAtIndex = i - 1;
                var truncatedStreamLength = truncateAtIndex + 1;

                if (truncatedStreamLength >= strongerMinLen) return truncateAtIndex;
                return -1;
            }
        }

        // Reached only when no weaker coordinate lies in the stronger stream's buffer zone.
        throw new InvalidOperationException(
            $"No intersection found between weaker stream (drain: {GetDrainCoordinate(weakerStream)}) " +
            $"and stronger stream's buffer zone (drain: {GetDrainCoordinate(strongerStream)}). " +
            $"This indicates FindTruncationIndex was called when streams don't actually conflict.");
    }

    private void RecalculateStreamAfterTruncation(
        TStreamSystem weakerStreamToRecalculate,
        int truncateAtIndex,
        TStreamSystem causingStream,
        TCoordinate conflictCoord)
    {
        // These values are captured before the container is cut, because the truncation event
        // needs the values from before the cut.
        var causingStreamDrain = GetDrainCoordinate(causingStream);
        var causingTotalFlow = GetTotalFlow(causingStream);
        var container = GetMainStreamContainer(weakerStreamToRecalculate);
        int originalLength = GetContainerCount(container);
        double originalTotalFlow = GetTotalFlow(weakerStreamToRecalculate);
        var originalSource = GetTopOfMainStreamCoordinate(weakerStreamToRecalculate);

        // Remove this stream from chunk influences since it will get re-validated. This is done
        // before the cut, so the chunks around the cut-off tail lose its influence too.
        RemoveStreamFromChunks(weakerStreamToRecalculate);

        // The section at truncateAtIndex is read right afterwards, and the new length is counted
        // as truncateAtIndex + 1, so the cut must keep that index.
        TruncateContainerAt(container, truncateAtIndex);

        // Update the weaker stream's top of main stream and total flow
        var newSource = GetSectionCoordinate(GetContainerAt(container, truncateAtIndex)!);
        SetTopOfMainStreamCoordinate(weakerStreamToRecalculate, newSource);

        // Total flow is recomputed from the kept sections rather than adjusted from the old total.
        double newTotalFlow = SumSectionFlows(container, truncateAtIndex);
        SetTotalFlow(weakerStreamToRecalculate, newTotalFlow);

        // Record the truncation event on both systems
        int newLength = truncateAtIndex + 1;
        // One event object is shared by both streams, recorded as received by the weaker stream
        // and as caused by the stronger one.
        var truncationEvent = CreateTruncationEvent(
            originalSource, newSource, conflictCoord,
            causingStreamDrain, GetDrainCoordinate(weakerStreamToRecalculate),
            causingTotalFlow, originalTotalFlow, newTotalFlow,
            originalLength, newLength);
        AddReceivedTruncation(weakerStreamToRecalculate, truncationEvent);
        AddCausedTruncation(causingStream, truncationEvent);
    }

    private double SumSectionFlows(TMainStreamContainer container, int lastIndex)
    {
        double total = 0;
        // The sum includes lastIndex. For example, lastIndex 2 adds the flows of sections 0, 1 and
        // 2.
        for (int i = 0; i <= lastIndex; i++)
        {
            var section = GetContainerAt(container, i)!;
            total += GetSectionFlow(section);
        }
        return total;
    }

    /// <summary>
    /// Marks a stream as validated but too short. Removes it from chunk influences
    /// so remaining streams stop considering it in conflict analysis.
    /// </summary>
    public void MarkAsTooShort(TStreamSystem stream)
    {
        // Passed to the analyzer as its too-short callback. The status is set before influence
        // removal and before the drain chunk's stream reference is cleared.
        SetValidationStatus(stream, GetTooShortStatus());
        SetValidationComplete(stream, true);
        RemoveStreamFromChunks(stream);
        ClearDrainChunkStreamReference(stream);
    }

    /// <summary>
    /// Overrides a stream - marks it as validated (not going to be truncated) but not in use
    /// (meaning it will not be rasterized)
    /// </summary>
    public void OverrideStream(TStreamSystem streamToOverride, TCoordinate? conflictCoordinate = null, TStreamSystem? strongerStream = default)
    {
        // The first override location is recorded only when a conflict coordinate is supplied.
        if (conflictCoordinate.HasValue)
            SetValidationFirstOverriddenAt(streamToOverride, conflictCoordinate.Value);

        // With no stronger stream passed (the default), the stream is labelled as overridden by
        // the chain safeguard. Otherwise the overriding stream's drain and flow are recorded.
        if (!EqualityComparer<TStreamSystem>.Default.Equals(strongerStream, default!))
        {
            SetValidationStatus(streamToOverride, GetByLargerStreamStatus());
            SetValidationOverridingChunk(streamToOverride, GetDrainCoordinate(strongerStream!), GetTotalFlow(strongerStream!));
        }
        else
        {
            SetValidationStatus(streamToOverride, GetByStrongerStreamChainSafeguardStatus());
        }

        // The stream is marked complete before its influence is removed, the same order
        // MarkAsTooShort uses.
        SetValidationComplete(streamToOverride, true);
        RemoveStreamFromChunks(streamToOverride);
        ClearDrainChunkStreamReference(streamToOverride);
    }

    /// <summary>
    /// Removes the stream's influence from all chunks within its terrain influence radius.
    /// </summary>
    public void RemoveStreamFromChunks(TStreamSystem streamToRemove)
    {
        // Uses the terrain influence radius rather than the conflict buffer radius, so the area
        // covered can differ from the conflict zone.
        var affectedChunkCoordinates = MainStreamConflictAnalyzer<TCoordinate, Watersheds.WorldGen.WatershedChunks.WatershedChunk, TStreamSystem, TMainStreamContainer>.GetAffectedChunks(
            GetOrderedCoordinates(GetMainStreamContainer(streamToRemove)),
            WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS);

        foreach (var coordinate in affectedChunkCoordinates)
            _ = RemoveStreamInfluence((coordinate.X, coordinate.Z), GetDrainCoordinate(streamToRemove));
    }
}
