/*
 * Binds the generic main-stream conflict resolver to massive-scale chunks and stream systems by
 * overriding its hooks, so every read or write of a stream's drain, top coordinate, flow,
 * main-stream container, validation state and conflict map goes straight to StreamSystem members.
 * Chunk lookups and stream-influence edits go to the chunk storage of the WatershedGeneration
 * passed in, and conflict questions go to a MassiveMainStreamConflictAnalyzer built from the same
 * generation and stopwatch. Validation statuses cross the base class as boxed object values and
 * are cast back to the massive OverrideType here. MarkAsValid is static so the validation stage
 * can call it without a resolver instance.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Massive;

public class MassiveMainStreamConflictResolver(WatershedGeneration watershedGeneration, Stopwatch stopwatch) : MainStreamConflictResolver<
    MassiveChunkMapCoordinate,
    StreamSystem<MassiveChunkMapCoordinate>,
    StreamChunkSection<MassiveChunkMapCoordinate>,
    TruncationEvent<MassiveChunkMapCoordinate>,
    Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate>>(watershedGeneration, stopwatch)
{
    /// <summary>
    /// Built from the same constructor arguments as the resolver, so analyzer and resolver always
    /// see the same chunk storage.
    /// </summary>
    private readonly MassiveMainStreamConflictAnalyzer analyzer = new(watershedGeneration, stopwatch);

    /// <summary>
    /// Both conflict questions are answered entirely by the analyzer; this class adds no rules of
    /// its own to them.
    /// </summary>
    protected override bool AnalyzerDoStreamsConflict(StreamSystem<MassiveChunkMapCoordinate> stream1, StreamSystem<MassiveChunkMapCoordinate> stream2)
        => analyzer.DoStreamsConflict(stream1, stream2);

    protected override bool AnalyzerIsStreamStrongerThanConflict(StreamSystem<MassiveChunkMapCoordinate> stream, StreamSystem<MassiveChunkMapCoordinate> conflictingStream)
        => analyzer.IsStreamStrongerThanConflict(stream, conflictingStream);

    /// <summary>
    /// Only looks the chunk up in storage and never generates one: a stored chunk gives Found and a
    /// null lookup gives OutOfBounds, so no other result is returned and chunk is null whenever the
    /// result is OutOfBounds.
    /// </summary>
    protected override FindOrGenerateChunkResult FindOrGenerateChunk(MassiveChunkMapCoordinate coordinate, out WatershedChunk chunk)
    {
        var massiveChunk = watershedGeneration.chunkStorage.GetMassive((coordinate.X, coordinate.Z));
        chunk = massiveChunk;
        return massiveChunk != null ? FindOrGenerateChunkResult.Found : FindOrGenerateChunkResult.OutOfBounds;
    }

    /// <summary>
    /// Influence is recorded per chunk and keyed by the stream's drain coordinate, so adding and
    /// removing use the same key; the bool comes straight from the storage call.
    /// </summary>
    protected override bool AddStreamInfluence((int x, int z) chunkCoordinate, MassiveChunkMapCoordinate streamDrainCoordinate)
        => watershedGeneration.chunkStorage.AddMassiveStreamInfluence(chunkCoordinate, streamDrainCoordinate);

    protected override bool RemoveStreamInfluence((int x, int z) chunkCoordinate, MassiveChunkMapCoordinate streamDrainCoordinate)
        => watershedGeneration.chunkStorage.RemoveMassiveStreamInfluence(chunkCoordinate, streamDrainCoordinate);

    /// <summary>
    /// Only copies its arguments into a new event; nothing is checked or derived, so keeping the
    /// before and after source, flow and length consistent is the caller's job.
    /// </summary>
    protected override TruncationEvent<MassiveChunkMapCoordinate> CreateTruncationEvent(
        MassiveChunkMapCoordinate preTruncationSource,
        MassiveChunkMapCoordinate postTruncationSource,
        MassiveChunkMapCoordinate conflictCoord,
        MassiveChunkMapCoordinate strongerStreamDrain,
        MassiveChunkMapCoordinate weakerStreamDrain,
        double otherStreamFlow,
        double preTruncationFlow,
        double postTruncationFlow,
        int preTruncationLength,
        int postTruncationLength)
    {
        return new TruncationEvent<MassiveChunkMapCoordinate>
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

    protected override MassiveChunkMapCoordinate GetDrainCoordinate(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.DrainCoordinate;

    protected override MassiveChunkMapCoordinate GetTopOfMainStreamCoordinate(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.TopOfMainStreamCoordinate;

    /// <summary>
    /// Writes straight through to the stream, so a new top coordinate is visible to everything
    /// holding the same StreamSystem instance.
    /// </summary>
    protected override void SetTopOfMainStreamCoordinate(StreamSystem<MassiveChunkMapCoordinate> stream, MassiveChunkMapCoordinate coordinate)
        => stream.TopOfMainStreamCoordinate = coordinate;

    protected override double GetTotalFlow(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.TotalFlow;

    protected override void SetTotalFlow(StreamSystem<MassiveChunkMapCoordinate> stream, double flow)
        => stream.TotalFlow = flow;

    protected override Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate>
        GetMainStreamContainer(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.MainStreamChunkCoordinatesContainer;

    /// <summary>
    /// Ordering comes from the container itself; nothing is sorted here.
    /// </summary>
    protected override IReadOnlyList<MassiveChunkMapCoordinate> GetOrderedCoordinates(Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container)
        => container.GetOrderedCoordinates();

    protected override int GetContainerCount(Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container)
        => container.Count;

    /// <summary>
    /// TruncateAt on the container does the shortening; the index is passed unchanged, so bounds
    /// checking is left to the container.
    /// </summary>
    protected override void TruncateContainerAt(Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container, int index)
        => container.TruncateAt(index);

    protected override StreamChunkSection<MassiveChunkMapCoordinate> GetContainerAt(Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container, int index)
        => container.GetAt(index);

    /// <summary>
    /// Section coordinate and flow are read from the section's public fields, not recomputed.
    /// </summary>
    protected override MassiveChunkMapCoordinate GetSectionCoordinate(StreamChunkSection<MassiveChunkMapCoordinate> section)
        => section.worldChunkCoordinate;

    protected override double GetSectionFlow(StreamChunkSection<MassiveChunkMapCoordinate> section)
        => section.flow;

    protected override void AddReceivedTruncation(StreamSystem<MassiveChunkMapCoordinate> stream, TruncationEvent<MassiveChunkMapCoordinate> truncationEvent)
        => stream.AddReceivedTruncation(truncationEvent);

    protected override void AddCausedTruncation(StreamSystem<MassiveChunkMapCoordinate> stream, TruncationEvent<MassiveChunkMapCoordinate> truncationEvent)
        => stream.AddCausedTruncation(truncationEvent);

    protected override bool GetValidationComplete(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.validationComplete;

    protected override void SetValidationComplete(StreamSystem<MassiveChunkMapCoordinate> stream, bool value)
        => stream.validationComplete = value;

    /// <summary>
    /// Status is boxed to object so the generic base can carry it without knowing the massive
    /// OverrideType.
    /// </summary>
    protected override object GetValidationStatus(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.Validation.Status;

    /// <summary>
    /// The cast throws InvalidCastException for anything but this stream type's OverrideType, so
    /// only values obtained from GetValidationStatus or the status factory hooks below may be
    /// passed in.
    /// </summary>
    protected override void SetValidationStatus(StreamSystem<MassiveChunkMapCoordinate> stream, object status)
        => stream.Validation.Status = (StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType)status;

    protected override void SetValidationFirstOverriddenAt(StreamSystem<MassiveChunkMapCoordinate> stream, MassiveChunkMapCoordinate coordinate)
        => stream.Validation.FirstOverriddenAt = coordinate;

    /// <summary>
    /// Drain and total flow of the overriding stream are stored together so the overridden stream
    /// keeps a record of what replaced it.
    /// </summary>
    protected override void SetValidationOverridingChunk(StreamSystem<MassiveChunkMapCoordinate> stream, MassiveChunkMapCoordinate drainCoordinate, double totalFlow)
    {
        stream.Validation.DrainCoordinateOfOverridingChunk = drainCoordinate;
        stream.Validation.TotalFlowOfOverridingChunk = totalFlow;
    }

    protected override Dictionary<StreamSystem<MassiveChunkMapCoordinate>, MassiveChunkMapCoordinate> GetConflictingStreams(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.ConflictingStreams;

    /// <summary>
    /// Replaces the whole dictionary reference rather than merging entries.
    /// </summary>
    protected override void SetConflictingStreams(StreamSystem<MassiveChunkMapCoordinate> stream, Dictionary<StreamSystem<MassiveChunkMapCoordinate>, MassiveChunkMapCoordinate> conflicts)
        => stream.ConflictingStreams = conflicts;

    /// <summary>
    /// Only TooShort and ByLargerStream count as invalid; the chain-safeguard override, Valid,
    /// NotYetDetermined and any object that is not an OverrideType all give false.
    /// </summary>
    protected override bool IsStatusInvalid(object status)
        => status is StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType overrideType && overrideType is
           StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.TooShort or
           StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.ByLargerStream;

    /// <summary>
    /// These factory hooks give the base class the boxed values it later writes back through
    /// SetValidationStatus.
    /// </summary>
    protected override object GetTooShortStatus() => StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.TooShort;

    protected override object GetByLargerStreamStatus() => StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.ByLargerStream;

    protected override object GetByStrongerStreamChainSafeguardStatus() => StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.ByStrongerStreamChainSafeguard;

    /// <summary>
    /// Clears the drain chunk's live stream reference only when that chunk still points at this
    /// exact instance, compared with ReferenceEquals, so a different stream now held there is left
    /// alone; a missing chunk or missing pathing data makes this a no-op.
    /// </summary>
    protected override void ClearDrainChunkStreamReference(StreamSystem<MassiveChunkMapCoordinate> stream)
    {
        var drainCoord = stream.DrainCoordinate;
        var drainChunk = watershedGeneration.chunkStorage.GetMassive((drainCoord.X, drainCoord.Z));
        if (drainChunk?.MassiveMainStreamPathingData != null && ReferenceEquals(drainChunk.MassiveMainStreamPathingData.DrainChunkStream, stream))
        {
            // A captured outcome of the stream is stored in place of the reference, so the chunk
            // keeps the result without holding the StreamSystem itself.
            drainChunk.MassiveMainStreamPathingData.DrainChunkStreamOutcome =
                StreamValidationOutcome<MassiveChunkMapCoordinate>.Capture(stream);
            drainChunk.MassiveMainStreamPathingData.DrainChunkStream = null;
        }
    }

    /// <summary>
    /// Sets status and completion flag together; the validation stage calls it after the stream's
    /// influence has been added.
    /// </summary>
    public static void MarkAsValid(StreamSystem<MassiveChunkMapCoordinate> stream)
    {
        stream.Validation.Status = StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid;
        stream.validationComplete = true;
    }
}
