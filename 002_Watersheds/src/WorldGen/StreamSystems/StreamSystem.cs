/*
 * Holds one river's main course as it is built upstream from its drain chunk, along with the
 * validation verdict and truncation records that world generation attaches to it. The constructor
 * seeds the course with the drain section. Each later AddMainStreamChunkCoord call appends one
 * section that must be new and orthogonally next to the current top; it then moves
 * TopOfMainStreamCoordinate and adds that section's flow to TotalFlow. Each mutable field has its
 * own lock object and is read and written through WithLock, and the protobuf members let a whole
 * system be saved and reloaded. StreamValidationOutcome copies the finished state into a read-only
 * record, and TruncationEvent describes a single cut.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ProtoBuf;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;

namespace Watersheds.WorldGen.StreamSystems;

/// <summary>
/// Members are split into many small locks rather than one lock for the whole stream, so reading
/// one property never waits on a writer of another.
/// </summary>
[ProtoContract]
public class StreamSystem<TCoordinate> : LockAble<StreamSystem<TCoordinate>> where TCoordinate : struct, IChunkCoordinate
{
    /// <summary>
    /// Not serialized and null until SetParentLock runs; whatever value it holds is pushed into the
    /// main-stream container each time that container is fetched.
    /// </summary>
    private ReaderWriterLockSlim _parentLock;

    internal void SetParentLock(ReaderWriterLockSlim parentLock) => _parentLock = parentLock;

    [ProtoMember(1)]
    public int Version { get; set; }

    // Accumulated flow along the main stream, from the drain to the current source chunk, inclusive
    // (a chunk's own drainage is included).
    // Maintained incrementally in AddMainStreamChunkCoord: the drain chunk's flow is the starting TotalFlow,
    // then each appended main-stream chunk's flow is added.

    private readonly object _totalFlowLock = new();
    [ProtoMember(2)]
    private double _totalFlow;

    public double TotalFlow
    {
        // The getter and setter take the lock separately, so the "+=" in AddMainStreamChunkCoord
        // is a locked read followed by a separate locked write.
        get => WithLock(_totalFlowLock, () => _totalFlow);
        set => WithLock(_totalFlowLock, () => _totalFlow = value);
    }

    [ProtoMember(3)]
    public TCoordinate DrainCoordinate { get; init; }

    [ProtoMember(4)]
    private readonly MainStreamChunkCoordinatesContainer<TCoordinate> _mainStreamChunkCoordinatesContainer = new();

    private readonly object _mainStreamChunkCoordinatesContainerLock = new();

    /// <summary>
    /// Returns the live container instance, not a copy, so callers change the stream's own course;
    /// each access also re-applies the current parent lock to it.
    /// </summary>
    public MainStreamChunkCoordinatesContainer<TCoordinate> MainStreamChunkCoordinatesContainer =>
        WithLock(_mainStreamChunkCoordinatesContainerLock, () =>
        {
            _mainStreamChunkCoordinatesContainer.SetParentLock(_parentLock);
            return _mainStreamChunkCoordinatesContainer;
        });

    [ProtoMember(5)]
    private TCoordinate _topOfMainStreamCoordinate { get; set; } = new();

    private readonly object _topOfMainStreamCoordinateLock = new();

    public TCoordinate TopOfMainStreamCoordinate
    {
        get => WithLock(_topOfMainStreamCoordinateLock, () => _topOfMainStreamCoordinate);
        set => WithLock(_topOfMainStreamCoordinateLock, () => _topOfMainStreamCoordinate = value);
    }

    // added to fix race conditions
    public readonly object influenceAdditionLock = new();

    [ProtoMember(6)]
    public volatile bool validationComplete = false;

    [ProtoMember(7)]
    public ValidToGenerate _validToGenerate = new();

    private readonly object _validToGenerateLock = new();

    public ValidToGenerate Validation
    {
        get => WithLock(_validToGenerateLock, () => _validToGenerate);
        set => WithLock(_validToGenerateLock, () => _validToGenerate = value);
    }

    [ProtoMember(8)]
    private int _strongerStreamChainDepth = -1;

    private readonly object _strongerStreamChainDepthLock = new();

    public int StrongerStreamChainDepth
    {
        get => WithLock(_strongerStreamChainDepthLock, () => _strongerStreamChainDepth);
        set => WithLock(_strongerStreamChainDepthLock, () => _strongerStreamChainDepth = value);
    }

    // key is stream that it has covalence with, and the TCoordinate is the coordinate at which the stream and the adjacent stream's main stream is covalent.
    // contains covalence with adjacent main streams that compose higher drainage basins and/or stronger downstream content.
    private Dictionary<StreamSystem<TCoordinate>, TCoordinate> _conflictingStreams;
    /// <summary>
    /// This field carries no ProtoMember, so it is not saved, and it is null both after
    /// construction and after loading until something assigns it.
    /// </summary>
    private readonly object _conflictingStreamsLock = new();

    public Dictionary<StreamSystem<TCoordinate>, TCoordinate> ConflictingStreams
    {
        get => WithLock(_conflictingStreamsLock, () => _conflictingStreams);
        set => WithLock(_conflictingStreamsLock, () => _conflictingStreams = value);
    }

    [ProtoMember(14)]
    public ParentStreamConnection? ParentConnection { get; set; }

    [ProtoMember(10)]
    private readonly List<TruncationEvent<TCoordinate>> _truncationsReceivedHistory = new();

    private readonly object _truncationsReceivedHistoryLock = new();

    /// <summary>
    /// Hands back a new list on every call, so adding to or clearing the result leaves the stored
    /// history unchanged; use AddReceivedTruncation to record an event.
    /// </summary>
    public List<TruncationEvent<TCoordinate>> TruncationsReceivedHistory =>
        WithLock(_truncationsReceivedHistoryLock, () => new List<TruncationEvent<TCoordinate>>(_truncationsReceivedHistory));

    public void AddReceivedTruncation(TruncationEvent<TCoordinate> truncation) =>
        WithLock(_truncationsReceivedHistoryLock, () => _truncationsReceivedHistory.Add(truncation));

    [ProtoMember(11)]
    private readonly List<TruncationEvent<TCoordinate>> _truncationsCausedHistory = new();

    private readonly object _truncationsCausedHistoryLock = new();

    /// <summary>
    /// Copies under its own lock in the same way as the received history, so the two lists may be
    /// read at slightly different moments.
    /// </summary>
    public List<TruncationEvent<TCoordinate>> TruncationsCausedHistory =>
        WithLock(_truncationsCausedHistoryLock, () => new List<TruncationEvent<TCoordinate>>(_truncationsCausedHistory));

    public void AddCausedTruncation(TruncationEvent<TCoordinate> truncation) =>
        WithLock(_truncationsCausedHistoryLock, () => _truncationsCausedHistory.Add(truncation));

    public StreamSystem(StreamChunkSection<TCoordinate> drainSection)
    {
        // Sets the version before anything else, then makes the drain both the start and the
        // current top, so the container is empty when AddMainStreamChunkCoord runs and the
        // first-chunk branch is taken.
        Version = 11;
        DrainCoordinate = drainSection.worldChunkCoordinate;
        TopOfMainStreamCoordinate = drainSection.worldChunkCoordinate;

        // Through the empty-container branch, TotalFlow starts as exactly the drain section's
        // flow; for example, a drain flow of 3.0 gives TotalFlow 3.0.
        AddMainStreamChunkCoord(drainSection);
    }

    // Parameterless constructor for protobuf serialization.
    internal StreamSystem()
    {
        Version = 11;
    }


    /// <returns>False if a stream hits its maximum length; no more nodes can be added after.</returns>
    public bool AddMainStreamChunkCoord(StreamChunkSection<TCoordinate> mainStreamChunkSection)
    {
        // The length cap is checked first, so a full stream rejects even a duplicate or
        // non-adjacent chunk without looking at it.
        if (MainStreamChunkCoordinatesContainer.Count >= WatershedsConfigAccess.MAX_STREAM_LENGTH)
        {
            return false;
        }

        var coordinateToAdd = mainStreamChunkSection.worldChunkCoordinate;

        // The first chunk skips the duplicate and adjacency checks because no top exists yet to
        // compare against.
        if (MainStreamChunkCoordinatesContainer.Count == 0)
        {
            MainStreamChunkCoordinatesContainer.TryAdd(mainStreamChunkSection);
            TopOfMainStreamCoordinate = coordinateToAdd;
            TotalFlow += mainStreamChunkSection.flow;
            return true;
        }

        // Already part of this stream. This is how we avoid applying / accumulating
        // the same stream's boundary influence while we generate it.
        if (MainStreamChunkCoordinatesContainer.Contains(coordinateToAdd))
        {
            return false;
        }

        // Fork guard: must be orthogonally adjacent to the top
        if (!AreChunksAdjacent(TopOfMainStreamCoordinate, coordinateToAdd))
        {
            return false;
        }
        // Slot guard: refuse if the map says a different section holds this slot at the head.
        if (!MainStreamChunkCoordinatesContainer.TryAdd(mainStreamChunkSection))
        {
            return false;
        }

        // Top and flow change only after the container accepts the section; for example, TotalFlow
        // 3.0 plus an accepted chunk with flow 2.0 gives 5.0, while a refused chunk leaves both
        // unchanged.
        TopOfMainStreamCoordinate = coordinateToAdd;
        TotalFlow += mainStreamChunkSection.flow;
        return true;
    }


    /// <summary>
    /// Only the four direct neighbours count. From (4,7), the chunk (5,7) gives dx 1 and dz 0 and
    /// is accepted; the diagonal (5,8) gives dx 1 and dz 1 and is rejected; (4,7) itself gives 0
    /// and 0 and is also rejected.
    /// </summary>
    private static bool AreChunksAdjacent(TCoordinate a, TCoordinate b)
    {
        var dx = Math.Abs(a.X - b.X);
        var dz = Math.Abs(a.Z - b.Z);
        return (dx == 1 && dz == 0) || (dx == 0 && dz == 1);
    }

    /// <summary>
    /// A separate object from the stream, so replacing Validation swaps the status and all three
    /// override fields together as one unit.
    /// </summary>
    [ProtoContract]
    public class ValidToGenerate : LockAble<ValidToGenerate>
    {
        // The version for the Watersheds mod at the time of serialization, so any incompatibility across versions can be caught on deserialization.
        [ProtoMember(1)]
        public int Version { get; set; }

        // NotYetDetermined until validation has judged the stream - but intermediate: a verdict can
        // be superseded, so read it only once validation has finished.
        [ProtoContract]
        public enum OverrideType
        {
            /// <summary>
            /// protobuf-net stores these members by their numeric value, which follows declaration
            /// order, so inserting or reordering members changes what saved data reads back as.
            /// </summary>
            [ProtoEnum] ByLargerStream,
            [ProtoEnum] TooShort,
            [ProtoEnum] Valid,
            [ProtoEnum] NotYetDetermined,
            [ProtoEnum] InvalidStream,
            [ProtoEnum] NearOutOfBoundsArea,
            [ProtoEnum] ByStrongerStreamChainSafeguard,
            [ProtoEnum] ByLargeScaleStream,
            [ProtoEnum] ByMassiveScaleStream,
        }

        private readonly object _statusLock = new();
        [ProtoMember(2)]
        private OverrideType _status = OverrideType.NotYetDetermined;

        public OverrideType Status
        {
            get => WithLock(_statusLock, () => _status);
            set => WithLock(_statusLock, () => _status = value);
        }

        // The following three fields only carry content when Status == ByLargerStream (the stream lost at a conflict).
        // For any other status they stay at default.

        // The conflict coordinate: the drain chunk of whichever connection branch-checked to ByLargerStream - set wherever the stream gets invalidated.
        // Same value as the corresponding TruncationEvent<TCoordinate>.ConflictCoordinate in truncationsCausedHistory of this stream; this is just where the info can be gleaned most easily.
        private readonly object _firstOverriddenAtLock = new();
        [ProtoMember(3)]
        private TCoordinate _firstOverriddenAt;

        public TCoordinate FirstOverriddenAt
        {
            get => WithLock(_firstOverriddenAtLock, () => _firstOverriddenAt);
            set => WithLock(_firstOverriddenAtLock, () => _firstOverriddenAt = value);
        }

        // The drain chunk of the stream that then allocated that conflict chunk to itself, i.e. the winner.
        // Same value as the corresponding TruncationEvent<TCoordinate>.StrongerStreamDrainCoordinate of this stream's history;
        // this is just the check most recently applied (truncationsReceivedHistory holds the attempt history).
        private readonly object _drainCoordinateOfOverridingChunkLock = new();
        [ProtoMember(4)]
        private TCoordinate _drainCoordinateOfOverridingChunk;

        public TCoordinate DrainCoordinateOfOverridingChunk
        {
            get => WithLock(_drainCoordinateOfOverridingChunkLock, () => _drainCoordinateOfOverridingChunk);
            set => WithLock(_drainCoordinateOfOverridingChunkLock, () => _drainCoordinateOfOverridingChunk = value);
        }

        // TotalFlow of the overriding stream at the conflict chunk.
        // Equivalent to scanning truncationsReceivedHistory to find the latest received TruncationEvent,
        // and then checking its OtherStreamTotalFlow. Just saved here so it's directly gleanable without the scan.
        private readonly object _totalFlowOfOverridingChunkLock = new();
        [ProtoMember(5)]
        private double _totalFlowOfOverridingChunk;

        public double TotalFlowOfOverridingChunk
        {
            get => WithLock(_totalFlowOfOverridingChunkLock, () => _totalFlowOfOverridingChunk);
            set => WithLock(_totalFlowOfOverridingChunkLock, () => _totalFlowOfOverridingChunk = value);
        }

        /// <summary>
        /// The only constructor, which also serves protobuf-net, and it stamps the version.
        /// </summary>
        public ValidToGenerate() { Version = 11; }
    }
}

// The state of a stream system once validation has truncated the stream at its conflict chunk.
public sealed class StreamValidationOutcome<TCoordinate> where TCoordinate : struct, IChunkCoordinate
{
    // Validity status of the stream. See ValidToGenerate.OverrideType.
    public required StreamSystem<TCoordinate>.ValidToGenerate.OverrideType Status { get; init; }

    // The drain chunk - where this stream flows into the adjacent stream it conflicted with.
    public required TCoordinate DrainCoordinate { get; init; }
    // The source chunk - also the surviving end of the possibly-truncated main stream: the stream is the length DrainCoordinate -> SourceCoordinate.
    // For a valid stream this is the far end of its chain.
    public required TCoordinate SourceCoordinate { get; init; }

    // Number of stored main-stream nodes from DrainCoordinate down to SourceCoordinate.
    public required int Length { get; init; }

    // Total flow along the main stream from the drain (start from DrainCoordinate until SourceCoordinate).
    public required double TotalFlow { get; init; }

    // The following three fields document the conflict made due to this stream, and stay at default unless Status == ByLargerStream:
    // (i.e. this stream was eaten by a different stream)

    // The conflict coordinate: the drain chunk of whichever connection branch-checked to ByLargerStream.
    public required TCoordinate FirstOverriddenAt { get; init; }

    // The drain chunk of the stream that then allocated that conflict chunk to itself, i.e. the winner.
    public required TCoordinate DrainCoordinateOfOverridingChunk { get; init; }

    // TotalFlow of the overriding stream at the conflict chunk.
    public required double TotalFlowOfOverridingChunk { get; init; }

    // The parent stream connection of this stream, if one exists.
    public required ParentStreamConnection? ParentConnection { get; init; }

    // Truncation histories for this StreamSystem<TCoordinate>
    public required IReadOnlyList<TruncationEvent<TCoordinate>> TruncationsReceived { get; init; }
    /// <summary>
    /// Both lists are the copies returned by the history getters, so a captured outcome stays the
    /// same as the stream later records more truncations.
    /// </summary>
    public required IReadOnlyList<TruncationEvent<TCoordinate>> TruncationsCaused { get; init; }

    // Captures a stream's post-validation state. Call only once Status is resolved - not while validation is in flight.
    public static StreamValidationOutcome<TCoordinate> Capture(StreamSystem<TCoordinate> stream)
    {
        // Validation is read once so that status and the three override fields all come from the
        // same ValidToGenerate object. The other values are read one after another, each under its
        // own lock.
        var validation = stream.Validation;
        return new StreamValidationOutcome<TCoordinate>
        {
            Status = validation.Status,
            DrainCoordinate = stream.DrainCoordinate,
            SourceCoordinate = stream.TopOfMainStreamCoordinate,
            Length = stream.MainStreamChunkCoordinatesContainer.Count,
            TotalFlow = stream.TotalFlow,
            FirstOverriddenAt = validation.FirstOverriddenAt,
            DrainCoordinateOfOverridingChunk = validation.DrainCoordinateOfOverridingChunk,
            TotalFlowOfOverridingChunk = validation.TotalFlowOfOverridingChunk,
            ParentConnection = stream.ParentConnection,
            TruncationsReceived = stream.TruncationsReceivedHistory,
            TruncationsCaused = stream.TruncationsCausedHistory,
        };
    }
}

/// <summary>
/// A plain serialized record of one cut, giving the weaker stream's source, flow and length before
/// and after, the chunk where the two streams met, and both drains.
/// </summary>
[ProtoContract]
public class TruncationEvent<TCoordinate> where TCoordinate : struct, IChunkCoordinate
{
    [ProtoMember(1)]
    public TCoordinate PreTruncationSourceCoordinate { get; set; }
    [ProtoMember(2)]
    public TCoordinate PostTruncationSourceCoordinate { get; set; }
    [ProtoMember(3)]
    public TCoordinate ConflictCoordinate { get; set; }

    /// <summary>
    /// The stream that kept the conflict chunk; its drain matches DrainCoordinateOfOverridingChunk
    /// on the loser's verdict.
    /// </summary>
    [ProtoMember(4)]
    public TCoordinate StrongerStreamDrainCoordinate { get; set; }
    /// <summary>
    /// The stream that was cut back.
    /// </summary>
    [ProtoMember(5)]
    public TCoordinate WeakerStreamDrainCoordinate { get; set; }
    // Stores the totalflow of the other stream at the given conflict.
    [ProtoMember(6)]
    public double OtherStreamTotalFlow { get; set; }
    [ProtoMember(7)]
    public double PreTruncationTotalFlow { get; set; }
    [ProtoMember(8)]
    public double PostTruncationTotalFlow { get; set; }
    [ProtoMember(9)]
    public int PreTruncationLength { get; set; }
    [ProtoMember(10)]
    public int PostTruncationLength { get; set; }
}
