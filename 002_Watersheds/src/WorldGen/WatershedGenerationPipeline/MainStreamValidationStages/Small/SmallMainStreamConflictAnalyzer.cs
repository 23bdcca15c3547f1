/*
 * Binds the generic conflict analyzer to small-scale chunk storage and to StreamSystem fields.
 * FindOrGenerateChunk only looks chunks up and never generates them, so buffer chunks missing from
 * storage report OutOfBounds and FindConflictingStreams skips them. The remaining overrides read
 * and write stream fields directly, including the conflict cache and chain depth the base class
 * relies on.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

public class SmallMainStreamConflictAnalyzer : MainStreamConflictAnalyzer<SmallChunkMapCoordinate, SmallWatershedChunk, StreamSystem<SmallChunkMapCoordinate>, MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate>>
{
    public SmallMainStreamConflictAnalyzer(WatershedGeneration watershedGeneration, Stopwatch stopwatch)
        : base(watershedGeneration, stopwatch) { }

    protected override FindOrGenerateChunkResult FindOrGenerateChunk(SmallChunkMapCoordinate coordinate, out SmallWatershedChunk? chunk)
    {
        // The lookup key is the coordinate's X and Z pair.
        chunk = watershedGeneration.chunkStorage.GetSmall((coordinate.X, coordinate.Z));
        if (chunk == null) return FindOrGenerateChunkResult.OutOfBounds;
        return FindOrGenerateChunkResult.Found;
    }

    protected override StreamSystem<SmallChunkMapCoordinate>? GetStreamSystem(SmallChunkMapCoordinate drainCoordinate)
        => watershedGeneration.chunkStorage.GetDrainChunksStream(((int, int))drainCoordinate);

    protected override ConcurrentHashSet<SmallChunkMapCoordinate>? GetPotentialMainStreamPath(SmallWatershedChunk chunk)
        => chunk.MainStreamPathingData?.PotentialFinalMainStreamPath?.Value;

    protected override MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> GetMainStreamContainer(StreamSystem<SmallChunkMapCoordinate> stream)
        => stream.MainStreamChunkCoordinatesContainer;

    protected override IReadOnlyList<SmallChunkMapCoordinate> GetOrderedCoordinates(MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container)
        => container.GetOrderedCoordinates();

    protected override int GetContainerCount(MainStreamChunkCoordinatesContainer<SmallChunkMapCoordinate> container)
        => container.Count;

    protected override Dictionary<StreamSystem<SmallChunkMapCoordinate>, SmallChunkMapCoordinate>? GetConflictingStreams(StreamSystem<SmallChunkMapCoordinate> stream)
        => stream.ConflictingStreams;

    protected override void SetConflictingStreams(StreamSystem<SmallChunkMapCoordinate> stream, Dictionary<StreamSystem<SmallChunkMapCoordinate>, SmallChunkMapCoordinate>? conflicts)
        => stream.ConflictingStreams = conflicts!;

    protected override SmallChunkMapCoordinate GetDrainCoordinate(StreamSystem<SmallChunkMapCoordinate> stream)
        => stream.DrainCoordinate;

    protected override double GetTotalFlow(StreamSystem<SmallChunkMapCoordinate> stream)
        => stream.TotalFlow;

    /// <summary>
    /// The base class reads a negative value here as not yet computed.
    /// </summary>
    protected override int GetStrongerStreamChainDepth(StreamSystem<SmallChunkMapCoordinate> stream)
        => stream.StrongerStreamChainDepth;

    protected override void SetStrongerStreamChainDepth(StreamSystem<SmallChunkMapCoordinate> stream, int depth)
        => stream.StrongerStreamChainDepth = depth;
}
