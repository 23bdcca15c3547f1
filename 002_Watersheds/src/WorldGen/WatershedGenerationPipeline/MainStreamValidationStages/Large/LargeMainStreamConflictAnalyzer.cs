/*
 * Gives the shared main-stream conflict analyzer its large-scale data access. Each override reads
 * or writes one field of a large-scale stream system, its main-stream container, or a large chunk
 * held in chunk storage. The resolver in this folder creates an instance and calls its
 * DoStreamsConflict and IsStreamStrongerThanConflict checks. The conflict map and stronger-stream
 * chain depth are written back onto the stream systems themselves. Those stream systems are the
 * same instances the resolver changes.
 */
using System.Diagnostics;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Large;

/// <summary>
/// Analyzes main stream conflicts at the large chunk scale.
/// </summary>
public class LargeMainStreamConflictAnalyzer(WatershedGeneration watershedGeneration, Stopwatch stopwatch)
    : MainStreamConflictAnalyzer<LargeChunkMapCoordinate, LargeWatershedChunk, StreamSystem<LargeChunkMapCoordinate>, MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate>>(watershedGeneration, stopwatch)
{
    protected override FindOrGenerateChunkResult FindOrGenerateChunk(LargeChunkMapCoordinate coordinate, out LargeWatershedChunk chunk)
    {
        // Only looks up chunks already in storage and never generates one. A null result from
        // storage is reported as OutOfBounds, and chunk is left null in that case.
        chunk = watershedGeneration.chunkStorage.GetLarge((coordinate.X, coordinate.Z));
        return chunk == null ? FindOrGenerateChunkResult.OutOfBounds : FindOrGenerateChunkResult.Found;
    }

    protected override StreamSystem<LargeChunkMapCoordinate> GetStreamSystem(
        LargeChunkMapCoordinate drainCoordinate)
    {
        return watershedGeneration.chunkStorage.GetLargeStreamSystem(drainCoordinate);
    }

    protected override ConcurrentHashSet<LargeChunkMapCoordinate> GetPotentialMainStreamPath(LargeWatershedChunk chunk)
    {
        // Returns null when the chunk has no large pathing data or no potential final path yet, so
        // callers must handle a null set.
        return chunk.LargeMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;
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

    protected override Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate>
        GetConflictingStreams(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.ConflictingStreams;
    }

    protected override void SetConflictingStreams(
        StreamSystem<LargeChunkMapCoordinate> stream,
        Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate> conflicts)
    {
        stream.ConflictingStreams = conflicts;
    }

    protected override LargeChunkMapCoordinate GetDrainCoordinate(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.DrainCoordinate;
    }

    protected override double GetTotalFlow(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.TotalFlow;
    }

    /// <summary>
    /// The depth is stored per stream system, so a value set here stays on the stream for later
    /// reads by either the analyzer or the resolver.
    /// </summary>
    protected override int GetStrongerStreamChainDepth(StreamSystem<LargeChunkMapCoordinate> stream)
    {
        return stream.StrongerStreamChainDepth;
    }

    protected override void SetStrongerStreamChainDepth(StreamSystem<LargeChunkMapCoordinate> stream, int depth)
    {
        stream.StrongerStreamChainDepth = depth;
    }
}
