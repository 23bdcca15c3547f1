/*
 * Adapts the generic main-stream conflict resolver to small-scale streams. Each protected override
 * is an accessor the base class calls to read or write a stream's flow, top coordinate,
 * main-stream container, validation status and conflict map, or to look up small chunks and add or
 * remove stream influence in chunk storage. Conflict and strength checks go to a small-scale
 * analyzer built from the same generation and stopwatch. The class also settles conflicts with
 * large and massive streams. It cuts the small stream just before the conflicting section if
 * enough length remains. Otherwise it marks the stream overridden, removes it from chunks and
 * detaches it from its drain chunk.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using static Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.SmallChunkMapCoordinate>.ValidToGenerate;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

/// <summary>
/// Small-scale binding of the generic resolver. The base drives the resolution loop and reaches
/// stream and container state only through the overrides below.
/// </summary>
public class SmallMainStreamConflictResolver : MainStreamConflictResolver<
    SmallChunkMapCoordinate,
    global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate>,
    global::Watersheds.WorldGen.StreamSystems.StreamChunkSection<SmallChunkMapCoordinate>,
    TruncationEvent<SmallChunkMapCoordinate>,
    MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate>>
{
    /// <summary>
    /// Holds the small-scale rules for whether two streams conflict and which one wins. It is
    /// created once per resolver and shares its generation and stopwatch.
    /// </summary>
    private readonly SmallMainStreamConflictAnalyzer analyzer;

    public SmallMainStreamConflictResolver(
        WatershedGeneration watershedGeneration,
        Stopwatch stopwatch) :
        base(watershedGeneration, stopwatch)
    {
        analyzer = new SmallMainStreamConflictAnalyzer(watershedGeneration, stopwatch);
    }

    protected override bool AnalyzerDoStreamsConflict(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream1,
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream2)
    {
        return analyzer.DoStreamsConflict(stream1, stream2);
    }

    protected override bool AnalyzerIsStreamStrongerThanConflict(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> conflictingStream)
    {
        return analyzer.IsStreamStrongerThanConflict(stream, conflictingStream);
    }

    /// <summary>
    /// Never generates anything. It returns Found when small chunk storage already holds the chunk
    /// and OutOfBounds when it does not, so a missing chunk is treated as lying outside the map.
    /// </summary>
    protected override FindOrGenerateChunkResult FindOrGenerateChunk(
        SmallChunkMapCoordinate coordinate,
        out WatershedChunk chunk)
    {
        var small = watershedGeneration.chunkStorage.GetSmall((coordinate.X, coordinate.Z));
        chunk = small;
        return small != null ? FindOrGenerateChunkResult.Found : FindOrGenerateChunkResult.OutOfBounds;
    }

    /// <summary>
    /// Passes the storage call's boolean result through unchanged, so the base decides what a false
    /// result means.
    /// </summary>
    protected override bool AddStreamInfluence((int, int) chunkCoordinate, SmallChunkMapCoordinate streamDrainCoordinate)
    {
        return watershedGeneration.chunkStorage.AddSmallStreamInfluence(chunkCoordinate, streamDrainCoordinate);
    }

    protected override bool RemoveStreamInfluence((int, int) chunkCoordinate, SmallChunkMapCoordinate streamDrainCoordinate)
    {
        return watershedGeneration.chunkStorage.RemoveSmallStreamInfluence(chunkCoordinate, streamDrainCoordinate);
    }

    /// <summary>
    /// Packs the before and after state of a truncation into one event record. The base can then
    /// attach it both to the stream that lost sections and to the stream that caused the cut.
    /// </summary>
    protected override TruncationEvent<SmallChunkMapCoordinate> CreateTruncationEvent(
        SmallChunkMapCoordinate preTruncationSource,
        SmallChunkMapCoordinate postTruncationSource,
        SmallChunkMapCoordinate conflictCoord,
        SmallChunkMapCoordinate strongerStreamDrain,
        SmallChunkMapCoordinate weakerStreamDrain,
        double otherStreamFlow,
        double preTruncationFlow,
        double postTruncationFlow,
        int preTruncationLength,
        int postTruncationLength)
    {
        return new TruncationEvent<SmallChunkMapCoordinate>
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

    protected override SmallChunkMapCoordinate GetDrainCoordinate(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.DrainCoordinate;
    }

    protected override SmallChunkMapCoordinate GetTopOfMainStreamCoordinate(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.TopOfMainStreamCoordinate;
    }

    protected override void SetTopOfMainStreamCoordinate(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        SmallChunkMapCoordinate coordinate)
    {
        stream.TopOfMainStreamCoordinate = coordinate;
    }

    protected override double GetTotalFlow(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.TotalFlow;
    }

    protected override void SetTotalFlow(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream, double flow)
    {
        stream.TotalFlow = flow;
    }

    protected override MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> GetMainStreamContainer(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.MainStreamChunkCoordinatesContainer;
    }

    /// <summary>
    /// Index 0 of this list is the same section that GetContainerAt(container, 0) returns.
    /// TryTruncateBeforeBufferZone relies on that ordering when it sums flows by index.
    /// </summary>
    protected override IReadOnlyList<SmallChunkMapCoordinate> GetOrderedCoordinates(
        MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container)
    {
        return container.GetOrderedCoordinates();
    }

    protected override int GetContainerCount(MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container)
    {
        return container.Count;
    }

    protected override void TruncateContainerAt(MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container, int index)
    {
        container.TruncateAt(index);
    }

    protected override global::Watersheds.WorldGen.StreamSystems.StreamChunkSection<SmallChunkMapCoordinate> GetContainerAt(
        MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container,
        int index)
    {
        return container.GetAt(index);
    }

    protected override SmallChunkMapCoordinate GetSectionCoordinate(
        global::Watersheds.WorldGen.StreamSystems.StreamChunkSection<SmallChunkMapCoordinate> section)
    {
        return section.worldChunkCoordinate;
    }

    protected override double GetSectionFlow(
        global::Watersheds.WorldGen.StreamSystems.StreamChunkSection<SmallChunkMapCoordinate> section)
    {
        return section.flow;
    }

    protected override void AddReceivedTruncation(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        TruncationEvent<SmallChunkMapCoordinate> truncationEvent)
    {
        stream.AddReceivedTruncation(truncationEvent);
    }

    protected override void AddCausedTruncation(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        TruncationEvent<SmallChunkMapCoordinate> truncationEvent)
    {
        stream.AddCausedTruncation(truncationEvent);
    }

    protected override bool GetValidationComplete(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.validationComplete;
    }

    protected override void SetValidationComplete(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream, bool value)
    {
        stream.validationComplete = value;
    }

    /// <summary>
    /// Status crosses the base class boxed as object, so the base never depends on OverrideType
    /// directly.
    /// </summary>
    protected override object GetValidationStatus(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.Validation.Status;
    }

    protected override void SetValidationStatus(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream, object status)
    {
        // Unboxing cast. It throws InvalidCastException if the base hands back anything other than
        // a boxed OverrideType, such as a status taken from a different scale.
        stream.Validation.Status = (OverrideType)status;
    }

    protected override void SetValidationFirstOverriddenAt(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream, SmallChunkMapCoordinate coordinate)
    {
        stream.Validation.FirstOverriddenAt = coordinate;
    }

    protected override void SetValidationOverridingChunk(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        SmallChunkMapCoordinate drainCoordinate,
        double totalFlow)
    {
        stream.Validation.DrainCoordinateOfOverridingChunk = drainCoordinate;
        stream.Validation.TotalFlowOfOverridingChunk = totalFlow;
    }

    protected override Dictionary<global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate>, SmallChunkMapCoordinate> GetConflictingStreams(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        return stream.ConflictingStreams;
    }

    protected override void SetConflictingStreams(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream,
        Dictionary<global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate>, SmallChunkMapCoordinate> conflicts)
    {
        stream.ConflictingStreams = conflicts;
    }

    /// <summary>
    /// Only the five override kinds count as invalid. Valid, any other OverrideType, null or a
    /// value of another type all return false.
    /// </summary>
    protected override bool IsStatusInvalid(object status)
    {
        return status is OverrideType t &&
               (t == OverrideType.TooShort || t == OverrideType.ByLargerStream ||
                t == OverrideType.ByStrongerStreamChainSafeguard ||
                t == OverrideType.ByLargeScaleStream || t == OverrideType.ByMassiveScaleStream);
    }

    /// <summary>
    /// These hand the base the concrete small-scale enum values it stores through
    /// SetValidationStatus.
    /// </summary>
    protected override object GetTooShortStatus() => OverrideType.TooShort;
    protected override object GetByLargerStreamStatus() => OverrideType.ByLargerStream;
    protected override object GetByStrongerStreamChainSafeguardStatus() => OverrideType.ByStrongerStreamChainSafeguard;

    /// <summary>
    /// Detaches the stream from its drain chunk's pathing data, but only if the chunk still points
    /// at this exact instance. A newer stream registered on the same drain chunk is left alone. It
    /// returns quietly when the chunk or its pathing data is absent.
    /// </summary>
    protected override void ClearDrainChunkStreamReference(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        var drain = stream.DrainCoordinate;
        var drainChunk = watershedGeneration.chunkStorage.GetSmall((drain.X, drain.Z));
        if (drainChunk?.MainStreamPathingData == null) return;

        if (ReferenceEquals(drainChunk.MainStreamPathingData.DrainChunkStream, stream))
        {
            // The outcome is captured before the reference is nulled, so readers of the drain
            // chunk can still see how this stream's validation ended.
            drainChunk.MainStreamPathingData.DrainChunkStreamOutcome =
                global::Watersheds.WorldGen.StreamSystems.StreamValidationOutcome<SmallChunkMapCoordinate>.Capture(stream);
            drainChunk.MainStreamPathingData.DrainChunkStream = null;
        }
    }

    /// <summary>
    /// Sets status and completion together so the stream is never left marked complete with a stale
    /// status.
    /// </summary>
    public static void MarkAsValid(global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> stream)
    {
        stream.Validation.Status = OverrideType.Valid;
        stream.validationComplete = true;
    }

    /// <summary>
    /// Cuts the stream so that it ends on the section just before the conflict. It reports false,
    /// changing nothing, when the remainder would fall below the small-scale minimum length. For
    /// example, conflictIndex 5 keeps indices 0 to 4, a length of 5, which fails if the minimum is
    /// 6. conflictIndex 0 always gives length 0.
    /// </summary>
    private bool TryTruncateBeforeBufferZone(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> smallStream,
        int conflictIndex)
    {
        var truncationIndex = conflictIndex - 1;
        var postLength = truncationIndex + 1;
        if (postLength < WatershedsConfigAccess.SMALL_SCALE_MIN_STREAM_LENGTH)
            return false;

        var container = smallStream.MainStreamChunkCoordinatesContainer;
        // Influence is removed along the whole path before the cut, tail included.
        RemoveStreamFromChunks(smallStream);
        // Index truncationIndex is read right after the cut, so the container keeps sections 0
        // through truncationIndex.
        container.TruncateAt(truncationIndex);
        // The new top is the last kept section, so the stream now stops just short of the conflict
        // coordinate.
        smallStream.TopOfMainStreamCoordinate = container.GetAt(truncationIndex).worldChunkCoordinate;

        // Flow is rebuilt from the kept sections rather than by subtracting the removed ones. For
        // example, kept flows 2, 3 and 4 give 9.
        double newFlow = 0;
        for (int i = 0; i <= truncationIndex; i++)
            newFlow += container.GetAt(i).flow;
        smallStream.TotalFlow = newFlow;
        // The old conflict map described the longer stream. Dropping it means the next pass starts
        // without stale conflicts.
        smallStream.ConflictingStreams = null;
        // Completion is not set here. The stream stays unvalidated, and the caller returns
        // NeedsRestart so it is checked again in its shorter form.
        return true;
    }

    /// <summary>
    /// Resolves a small stream's conflict with a large-scale stream. A stream that can be shortened
    /// goes back for another validation pass. A stream that cannot is overridden, which finishes
    /// its validation.
    /// </summary>
    public ValidationResult TruncateOrOverrideByLargeStream(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> smallStream,
        int conflictIndex,
        SmallChunkMapCoordinate conflictCoordinate,
        LargeChunkMapCoordinate largeStreamDrainCoordinate)
    {
        if (TryTruncateBeforeBufferZone(smallStream, conflictIndex))
            return ValidationResult.NeedsRestart;

        OverrideByLargeStream(smallStream, conflictCoordinate, largeStreamDrainCoordinate);
        return ValidationResult.Completed;
    }

    private void OverrideByLargeStream(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> smallStream,
        SmallChunkMapCoordinate conflictCoordinate,
        LargeChunkMapCoordinate largeStreamDrainCoordinate)
    {
        // Setting status and completion before ClearDrainChunkStreamReference means the captured
        // outcome already records the override.
        smallStream.Validation.Status = OverrideType.ByLargeScaleStream;
        smallStream.Validation.FirstOverriddenAt = conflictCoordinate;
        // Converts the large drain to the small grid by doubling, matching the chunkX / 2 parent
        // mapping used for dependencies. For example, large (3, 5) becomes small (6, 10).
        smallStream.Validation.DrainCoordinateOfOverridingChunk = new SmallChunkMapCoordinate(
            largeStreamDrainCoordinate.X * 2,
            largeStreamDrainCoordinate.Z * 2);
        smallStream.validationComplete = true;
        RemoveStreamFromChunks(smallStream);
        ClearDrainChunkStreamReference(smallStream);
    }

    /// <summary>
    /// Massive-scale counterpart of TruncateOrOverrideByLargeStream with the same truncate-first
    /// rule.
    /// </summary>
    public ValidationResult TruncateOrOverrideByMassiveStream(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> smallStream,
        int conflictIndex,
        SmallChunkMapCoordinate conflictCoordinate,
        MassiveChunkMapCoordinate massiveStreamDrainCoordinate)
    {
        if (TryTruncateBeforeBufferZone(smallStream, conflictIndex))
            return ValidationResult.NeedsRestart;

        OverrideByMassiveStream(smallStream, conflictCoordinate, massiveStreamDrainCoordinate);
        return ValidationResult.Completed;
    }

    private void OverrideByMassiveStream(
        global::Watersheds.WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> smallStream,
        SmallChunkMapCoordinate conflictCoordinate,
        MassiveChunkMapCoordinate massiveStreamDrainCoordinate)
    {
        smallStream.Validation.Status = OverrideType.ByMassiveScaleStream;
        smallStream.Validation.FirstOverriddenAt = conflictCoordinate;
        // Massive coordinates are four small chunks wide, so massive (3, 5) becomes small (12,
        // 20).
        smallStream.Validation.DrainCoordinateOfOverridingChunk = new SmallChunkMapCoordinate(
            massiveStreamDrainCoordinate.X * 4,
            massiveStreamDrainCoordinate.Z * 4);
        smallStream.validationComplete = true;
        // Same order as the large-scale override: influence is removed from chunks first, then the
        // drain chunk reference is cleared with the final status captured.
        RemoveStreamFromChunks(smallStream);
        ClearDrainChunkStreamReference(smallStream);
    }
}
