/*
 * Saveable per-chunk records for the generation stages: slope sampling, drain pressure, numbered
 * water flow stages, main stream pathing, final preparation and heightmap samples. Most members
 * are required or init-only, and each type's constructor sets Version before protobuf-net fills
 * members from saved data. Water flow stages and pathing stream sets live in concurrent
 * collections so generation threads can add to them. A separate helper assigns a field at most
 * once under a lock tied to the owning object.
 */
using ProtoBuf;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;

namespace Watersheds.WorldGen.WatershedGenerationPipeline;

#region Helper

/// <summary>
/// Locks are keyed by the owning instance in a ConditionalWeakTable, so a lock object never keeps
/// its owner alive, and all fields of one instance share a single lock. Setting a null value leaves
/// the field null, so a later set still succeeds.
/// </summary>
public static class SetOnceWithLockHelper
{
    private static readonly ConditionalWeakTable<object, object> _locks = [];

    public static void SetOnce<T>(this object instance, ref T field, T value) where T : class
    {
        var lockObj = _locks.GetOrCreateValue(instance);
        lock (lockObj)
        {
            // The field is passed by ref, so the null check and the write both act on the caller's
            // real field inside the lock.
            if (field != null)
                throw new InvalidOperationException($"{typeof(T).Name} can only be set once");
            field = value;
        }
    }

    public static bool TrySetOnce<T>(object instance, ref T field, T value) where T : class
    {
        var lockObj = _locks.GetOrCreateValue(instance);
        lock (lockObj)
        {
            if (field != null)
                return false;
            field = value;
            return true;
        }
    }
}

#endregion

#region Slope Sample Data

[ProtoContract]
public class SlopeSampleData
{
    [ProtoMember(1)]
    public int Version { get; set; }
    
    [ProtoMember(2)]
    public required MapCoordinate LowestSampledPointOnChunk { get; init; }
    
    [ProtoMember(3)]
    public required FlowStage SlopeSampleFlowStage { get; init; }
    
    [ProtoMember(4)]
    public required bool IsTerrainTooRoughForStreams { get; init; }
    
    [ProtoMember(5)]
    public required int HeightRange { get; init; }

    [ProtoMember(6)]
    public int[] SampleHeights { get; init; }

    [ProtoMember(7)]
    public MapCoordinate[] SampleWorldCoordinates { get; init; }

    /// <summary>
    /// A deserialized instance replaces this Version with the stored one when the saved data
    /// carries it.
    /// </summary>
    internal SlopeSampleData() => Version = 11;
}

#endregion

#region Drain Pressure Data

[ProtoContract]
public class DrainPressureData
{
    [ProtoMember(1)]
    public int Version { get; set; }
    
    [ProtoMember(2)]
    public required FlowStage DrainchunkPressureFlowStage { get; init; }
    
    [ProtoMember(3)]
    public DrainPressureStages.ClosestDrainChunk? ClosestDrainChunk { get; init; }
    
    [ProtoMember(4)]
    public required int ChunkDistanceSearchedForNearbyDrain { get; init; }

    internal DrainPressureData() => Version = 11;
}

#endregion

#region Water Flow Data

[ProtoContract]
public class WaterFlowData
{
    /// <summary>
    /// Keys are iteration indexes; this private dictionary is still saved as field 2.
    /// </summary>
    [ProtoMember(2)]
    private readonly ConcurrentDictionary<int, FlowStage> _flowStages = [];

    [ProtoMember(1)]
    public int Version { get; set; }

    internal WaterFlowData() => Version = 11;
    public WaterFlowData(bool initialize) => Version = 11;

    public int FlowStageCount => _flowStages.Count;
    /// <summary>
    /// Indexes are derived from the count, so they name the last stages only when iterations were
    /// added as 0, 1, 2 and so on. Stages 0 to 2 give a current index of 2 and a previous index of
    /// 1; an empty record gives -1 and -2.
    /// </summary>
    public int CurrentFlowStageIterationIndex => FlowStageCount - 1;
    public int PreviousFlowStageIterationIndex => CurrentFlowStageIterationIndex - 1;

    public FlowStage? CurrentLastFlowStage
        => _flowStages.TryGetValue(CurrentFlowStageIterationIndex, out var stage) ? stage : null;

    public bool TryGetFlowStage(int iteration, out FlowStage? stage)
        => _flowStages.TryGetValue(iteration, out stage);

    public bool HasFlowStage(int iteration) => _flowStages.ContainsKey(iteration);

    /// <summary>
    /// Adds a new flow stage for the specified iteration.
    /// Each iteration index can only be added once per container instance.
    /// </summary>
    internal void AddFlowStage(int iteration, FlowStage stage)
    {
        // Under concurrent adds of the same iteration, exactly one succeeds and the others throw.
        if (!_flowStages.TryAdd(iteration, stage))
            throw new InvalidOperationException($"FlowStage {iteration} already exists - each iteration can only be created once");
    }
}

#endregion

#region Main Stream Pathing Data

[ProtoContract]
public class MainStreamPathingData<TCoordinate> where TCoordinate : struct, IChunkCoordinate
{
    /// <summary>
    /// Current pathing iteration of this chunk, -1 before pathing starts.
    /// Accessed atomically via Interlocked.
    /// </summary>
    [ProtoMember(2)]
    internal int PathingIterationRef = -1;

    /// <summary>
    /// Drain coordinates of the streams on the potential final main stream path.
    /// </summary>
    [ProtoMember(4)]
    public StreamsDrainCoordinatesContainer<TCoordinate> PotentialFinalMainStreamPath { get; } = new();

    [ProtoMember(5)]
    public MainStreamPathsContainer<TCoordinate> MainStreamPathsContainer { get; } = new();

    internal MainStreamPathingData() => Version = 11;

    [ProtoMember(1)]
    public int Version { get; set; }

    public int CurrentPathingIterationIndex
    {
        // CompareExchange with 0 and 0 never changes the value, so it serves as an atomic read.
        get => Interlocked.CompareExchange(ref PathingIterationRef, 0, 0);
        set => Interlocked.Exchange(ref PathingIterationRef, value);
    }

    /// <summary>
    /// The stream system that starts the mapping of the drain stream system; null when none is set.
    /// </summary>
    [ProtoMember(3)]
    public StreamSystem<TCoordinate>? DrainChunkStream { get; set; }

    /// <summary>
    /// This has no ProtoMember, so it is not saved and reads back as null after loading.
    /// </summary>
    public StreamValidationOutcome<TCoordinate>? DrainChunkStreamOutcome { get; set; }

    [ProtoMember(6)]
    public bool IsDrainAreaLargeEnoughForStream { get; set; }

    public bool TryAddStream(int stage, TCoordinate streamDrainCoordinate)
    {
        // Each stage's set is created on first use; under contention the factory may run twice,
        // but only one set is kept.
        var streams = MainStreamPathsContainer.PotentialStreamsDrainCoordinatesByStageContainer.Value
            .GetOrAdd(stage, _ => []);

        // Returns false when the coordinate is already recorded for that stage.
        return streams.TryAdd(streamDrainCoordinate);
    }
    
    public bool TryGetStreams(int stage, out ConcurrentHashSet<TCoordinate>? streamsDrainCoordinates)
    {
        if (!MainStreamPathsContainer.PotentialStreamsDrainCoordinatesByStageContainer.Value.TryGetValue(stage,
                out var streams))
        {
            streamsDrainCoordinates = null;
            return false;
        }

        // Hands out the live set, so callers see later additions made by other threads.
        streamsDrainCoordinates = streams;
        return true;
    }
}
#endregion

#region Final Preparation Data

[ProtoContract]
public class FinalPreparationData
{
    [ProtoMember(1)]
    public int Version { get; set; }
    
    [ProtoMember(2)]
    public SmallChunkMapCoordinate? WithinFinalPreparationRadiusOfThisChunk { get; init; }
    
    internal FinalPreparationData() => Version = 11;
}

#endregion

#region Sample Data

/// <summary>
/// Heightmap samples of a chunk, immutable once generated.
/// </summary>
[ProtoContract]
public class InheritableSampleData
{
    /// <summary>
    /// Every sample position generated for this chunk, grouped by quadrant.
    /// </summary>
    [ProtoMember(2)]
    public Dictionary<QuadrantIndex, List<SamplePosition>> AllPositionsByQuadrant { get; init; }

    [ProtoMember(1)]
    public int Version { get; set; }

    /// <summary>
    /// Sampled ground heights per position.
    /// </summary>
    [ProtoMember(3)]
    public Dictionary<SamplePosition, int> SampledHeights { get; init; }

    internal InheritableSampleData() => Version = 11;
}
#endregion
