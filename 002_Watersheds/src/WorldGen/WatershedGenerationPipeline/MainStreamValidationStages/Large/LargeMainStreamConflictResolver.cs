/*
 * Gives the shared main-stream conflict resolver its large-scale plumbing and adds a path for
 * conflicts with massive-scale streams. Most overrides map the base class's generic hooks onto
 * large-scale stream fields, chunk storage influence calls, and container truncation. Validation
 * statuses pass through the base class as boxed objects and are unboxed here to the large-scale
 * OverrideType. When a large stream collides with a massive stream, it is first shortened to just
 * before the conflict if the shortened stream still meets the configured minimum length; that
 * result asks for a restart. Otherwise the stream is marked overridden, removed from its chunks,
 * and detached from its drain chunk.
 */
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Large;

public class LargeMainStreamConflictResolver(WatershedGeneration watershedGeneration, Stopwatch stopwatch)
    : MainStreamConflictResolver<LargeChunkMapCoordinate, StreamSystem<LargeChunkMapCoordinate>, StreamChunkSection<LargeChunkMapCoordinate>, TruncationEvent<LargeChunkMapCoordinate>, MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate>>(watershedGeneration, stopwatch)
{
    /// <summary>
    /// A private analyzer built on the same generation and stopwatch, so conflict and strength
    /// checks read the same storage this resolver changes.
    /// </summary>
    private readonly LargeMainStreamConflictAnalyzer analyzer = new(watershedGeneration, stopwatch);

    protected override bool AnalyzerDoStreamsConflict(StreamSystem<LargeChunkMapCoordinate> stream1, StreamSystem<LargeChunkMapCoordinate> stream2)
    {
        return analyzer.DoStreamsConflict(stream1, stream2);
    }

    protected override bool AnalyzerIsStreamStrongerThanConflict(StreamSystem<LargeChunkMapCoordinate> stream,
        StreamSystem<LargeChunkMapCoordinate> conflictingStream)
    {
        return analyzer.IsStreamStrongerThanConflict(stream, conflictingStream);
    }

    /// <summary>
    /// Works like the analyzer's lookup but upcasts to the base chunk type. A missing chunk gives
    /// OutOfBounds and a null chunk, and nothing is generated.
    /// </summary>
    protected override FindOrGenerateChunkResult FindOrGenerateChunk(LargeChunkMapCoordinate coordinate, out WatershedChunk chunk)
    {
        LargeWatershedChunk largeChunk = watershedGeneration.chunkStorage.GetLarge((coordinate.X, coordinate.Z));
        chunk = largeChunk;
        return largeChunk == null ? FindOrGenerateChunkResult.OutOfBounds : FindOrGenerateChunkResult.Found;
    }

    protected override bool AddStreamInfluence((int x, int z) chunkCoordinate, LargeChunkMapCoordinate streamDrainCoordinate)
    {
        return watershedGeneration.chunkStorage.AddLargeStreamInfluence(chunkCoordinate, streamDrainCoordinate);
    }

    protected override bool RemoveStreamInfluence((int x, int z) chunkCoordinate, LargeChunkMapCoordinate streamDrainCoordinate)
    {
        return watershedGeneration.chunkStorage.RemoveLargeStreamInfluence(chunkCoordinate, streamDrainCoordinate);
    }

    protected override TruncationEvent<LargeChunkMapCoordinate> CreateTruncationEvent(
        LargeChunkMapCoordinate preTruncationSource,
        LargeChunkMapCoordinate postTruncationSource,
        LargeChunkMapCoordinate conflictCoord,
        LargeChunkMapCoordinate strongerStreamDrain,
        LargeChunkMapCoordinate weakerStreamDrain,
        double otherStreamFlow,
        double preTruncationFlow,
        double postTruncationFlow,
        int preTruncationLength,
        int postTruncationLength)
    {
        return new TruncationEvent<LargeChunkMapCoordinate>
        {
            PreTruncationSourceCoordinate = preTruncationSource,
            PostTruncationSourceCoordinate = postTruncationSource,
            ConflictCoordinate = conflictCoord,
            StrongerStreamDrainCoordinate = strongerStreamDrain,
            WeakerStreamDrainCoordinate = weakerStreamDrain,
            OtherStreamTotalFlow = otherStreamFlow,
            PreTruncationTotalFlow = preTruncationFlow,
            PostTruncationTotalFlow = postTruncationFlow,
            PreTruncationLength = preTruncationLength,
            PostTruncationLength = postTruncationLength
        };
    }

    protected override LargeChunkMapCoordinate GetDrainCoordinate(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.DrainCoordinate;
    }

    protected override LargeChunkMapCoordinate GetTopOfMainStreamCoordinate(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.TopOfMainStreamCoordinate;
    }

    protected override void SetTopOfMainStreamCoordinate(StreamSystem<LargeChunkMapCoordinate> stream,
        LargeChunkMapCoordinate coordinate)
    {
        stream.TopOfMainStreamCoordinate = coordinate;
    }

    protected override double GetTotalFlow(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.TotalFlow;
    }

    protected override void SetTotalFlow(StreamSystem<LargeChunkMapCoordinate> stream, double flow)
    {
        stream.TotalFlow = flow;
    }

    protected override MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> GetMainStreamContainer(
        StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.MainStreamChunkCoordinatesContainer;
    }

    protected override IReadOnlyList<LargeChunkMapCoordinate> GetOrderedCoordinates(
        MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> container)
    {
        return container.GetOrderedCoordinates();
    }

    protected override int GetContainerCount(MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> container)
    {
        return container.Count;
    }

    protected override void TruncateContainerAt(
        MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> container,
        int index)
    {
        container.TruncateAt(index);
    }

    protected override StreamChunkSection<LargeChunkMapCoordinate> GetContainerAt(
        MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> container,
        int index)
    {
        return container.GetAt(index);
    }

    protected override LargeChunkMapCoordinate GetSectionCoordinate(
        StreamChunkSection<LargeChunkMapCoordinate> section)
    {
        return section.worldChunkCoordinate;
    }

    protected override double GetSectionFlow(StreamChunkSection<LargeChunkMapCoordinate> section)
    {
        return section.flow;
    }

    protected override void AddReceivedTruncation(
        StreamSystem<LargeChunkMapCoordinate> stream,
        TruncationEvent<LargeChunkMapCoordinate> truncationEvent)
    {
        stream.AddReceivedTruncation(truncationEvent);
    }

    protected override void AddCausedTruncation(
        StreamSystem<LargeChunkMapCoordinate> stream,
        TruncationEvent<LargeChunkMapCoordinate> truncationEvent)
    {
        stream.AddCausedTruncation(truncationEvent);
    }

    protected override bool GetValidationComplete(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.validationComplete;
    }

    protected override void SetValidationComplete(StreamSystem<LargeChunkMapCoordinate> stream, bool value)
    {
        stream.validationComplete = value;
    }

    protected override object GetValidationStatus(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.Validation.Status;
    }

    protected override void SetValidationStatus(StreamSystem<LargeChunkMapCoordinate> stream, object status)
    {
        // Unboxes a status given as object. The values from GetTooShortStatus,
        // GetByLargerStreamStatus and GetByStrongerStreamChainSafeguardStatus are all of this enum
        // type.
        stream.Validation.Status = (StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType)status;
    }

    protected override void SetValidationFirstOverriddenAt(StreamSystem<LargeChunkMapCoordinate> stream,
        LargeChunkMapCoordinate coordinate)
    {
        stream.Validation.FirstOverriddenAt = coordinate;
    }

    protected override void SetValidationOverridingChunk(StreamSystem<LargeChunkMapCoordinate> stream,
        LargeChunkMapCoordinate drainCoordinate, double totalFlow)
    {
        stream.Validation.DrainCoordinateOfOverridingChunk = drainCoordinate;
        stream.Validation.TotalFlowOfOverridingChunk = totalFlow;
    }

    protected override Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate>
        GetConflictingStreams(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.ConflictingStreams;
    }

    protected override void SetConflictingStreams(StreamSystem<LargeChunkMapCoordinate> stream,
        Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate> conflicts)
    {
        stream.ConflictingStreams = conflicts;
    }

    protected override bool IsStatusInvalid(object status)
    {
        // Any object that is not a large-scale OverrideType, including null, counts as not
        // invalid.
        if (status is not StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType statusEnum)
        {
            return false;
        }

        // Only these three outcomes count as invalid. Valid and ByStrongerStreamChainSafeguard
        // both return false here.
        return statusEnum is StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.TooShort
            or StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByLargerStream
            or StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByMassiveScaleStream;
    }

    protected override object GetTooShortStatus()
    {
        return StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.TooShort;
    }

    protected override object GetByLargerStreamStatus()
    {
        return StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByLargerStream;
    }

    protected override object GetByStrongerStreamChainSafeguardStatus()
    {
        return StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByStrongerStreamChainSafeguard;
    }

    protected override void ClearDrainChunkStreamReference(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        LargeChunkMapCoordinate drainCoordinate = stream.DrainCoordinate;
        // Looks up the chunk at the stream's own drain coordinate. If it is missing or has no
        // large pathing data, there is nothing to detach.
        LargeWatershedChunk drainChunk =
            watershedGeneration.chunkStorage.GetLarge((drainCoordinate.X, drainCoordinate.Z));

        if (drainChunk?.LargeMainStreamPathingData == null)
        {
            return;
        }

        // The reference check makes sure only this exact stream instance is detached. A different
        // stream recorded on the drain chunk is left alone.
        if (ReferenceEquals(drainChunk.LargeMainStreamPathingData.DrainChunkStream, stream))
        {
            // Preserve the stream's outcome before breaking the downhill walk.
            drainChunk.LargeMainStreamPathingData.DrainChunkStreamOutcome
                = StreamValidationOutcome<LargeChunkMapCoordinate>.Capture(stream);
            drainChunk.LargeMainStreamPathingData.DrainChunkStream = null;
        }
    }

    /// <summary>
    /// Sets both fields together, so a stream is never left marked Valid while still counted as
    /// unfinished.
    /// </summary>
    public static void MarkAsValid(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        stream.Validation.Status = StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid;
        stream.validationComplete = true;
    }

    /// <summary>
    /// Truncation is tried before override. NeedsRestart reports that the stream's path and flow
    /// were changed and it stays unvalidated. Completed reports that it has been overridden and
    /// finished.
    /// </summary>
    public ValidationResult TruncateOrOverrideByMassiveStream(StreamSystem<LargeChunkMapCoordinate> largeStream,
        int conflictIndex, LargeChunkMapCoordinate conflictCoordinate, MassiveChunkMapCoordinate massiveStreamDrainCoordinate)
    {
        if (TryTruncateBeforeBufferZone(largeStream, conflictIndex))
        {
            return ValidationResult.NeedsRestart;
        }

        OverrideByMassiveStream(largeStream, conflictCoordinate, massiveStreamDrainCoordinate);
        return ValidationResult.Completed;
    }

    private bool TryTruncateBeforeBufferZone(StreamSystem<LargeChunkMapCoordinate> largeStream, int conflictIndex)
    {
        // Keeps entries 0 through conflictIndex-1, so the kept length equals conflictIndex. For
        // example, a conflict at index 5 keeps indices 0..4, which is 5 chunks. If 5 is below
        // LARGE_SCALE_MIN_STREAM_LENGTH, nothing is changed and the caller falls back to the
        // override.
        int targetConflictIndex = conflictIndex - 1;
        int truncatedLength = targetConflictIndex + 1;

        if (truncatedLength < WatershedsConfigAccess.LARGE_SCALE_MIN_STREAM_LENGTH)
        {
            return false;
        }

        MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate> container = largeStream.MainStreamChunkCoordinatesContainer;
        // Influence is removed along the whole path before the cut, tail included.
        RemoveStreamFromChunks(largeStream);
        // The reads below assume that index targetConflictIndex still exists after TruncateAt,
        // because it becomes the new top of the main stream.
        container.TruncateAt(targetConflictIndex);
        largeStream.TopOfMainStreamCoordinate = container.GetAt(targetConflictIndex).worldChunkCoordinate;
        // Total flow is rebuilt from scratch by summing the kept sections' flows. For example,
        // kept flows 2.0, 1.5 and 0.5 give a TotalFlow of 4.0.
        double newTotalFlow = 0;
        for (int i = 0; i <= targetConflictIndex; i++)
        {
            newTotalFlow += container.GetAt(i).flow;
        }
        largeStream.TotalFlow = newTotalFlow;
        // Clears the conflict map, because it was built against the longer path that no longer
        // exists.
        largeStream.ConflictingStreams = null;
        return true;
    }

    private void OverrideByMassiveStream(StreamSystem<LargeChunkMapCoordinate> largeStream, LargeChunkMapCoordinate conflictCoordinate, MassiveChunkMapCoordinate massiveStreamDrainCoordinate)
    {
        largeStream.Validation.Status = StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByMassiveScaleStream;
        largeStream.Validation.FirstOverriddenAt = conflictCoordinate;
        // Turns the massive drain into a large coordinate by doubling each axis. For example,
        // massive (3, -2) becomes large (6, -4), which matches the halving the executor uses to
        // find parent massive chunks. TotalFlowOfOverridingChunk is not set on this path.
        largeStream.Validation.DrainCoordinateOfOverridingChunk = new LargeChunkMapCoordinate(massiveStreamDrainCoordinate.X * 2, massiveStreamDrainCoordinate.Z * 2);
        largeStream.validationComplete = true;
        // The stream is already marked complete before its chunk influence is removed and its
        // drain chunk reference is cleared. The drain chunk's captured outcome therefore records
        // the overridden status.
        RemoveStreamFromChunks(largeStream);
        ClearDrainChunkStreamReference(largeStream);
    }
}
