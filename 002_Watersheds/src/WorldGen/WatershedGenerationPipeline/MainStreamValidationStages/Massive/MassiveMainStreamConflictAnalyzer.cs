/*
 * Supplies massive-scale storage access to the generic conflict analyzer: chunk and stream lookup,
 * potential-path sets, coordinate containers and chain-depth storage. Chunks are only looked up
 * and never generated, so a missing chunk counts as out of bounds. A stream's flow is its number
 * of main-stream coordinates. Ties in strength are broken by a priority key derived from the world
 * seed and the drain position, then by X and then Z, so the result depends only on the world and
 * the drains, not on call order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.GenMapsReplacement;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Massive;

public class MassiveMainStreamConflictAnalyzer(
    WatershedGeneration watershedGeneration, Stopwatch? stopwatch)
    : MainStreamConflictAnalyzer<MassiveChunkMapCoordinate, MassiveWatershedChunk,
        StreamSystem<MassiveChunkMapCoordinate>, MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate>>(watershedGeneration, stopwatch)
{
    /// <summary>
    /// No generation is attempted; a null from storage is reported as OutOfBounds rather than
    /// Failure.
    /// </summary>
    protected override FindOrGenerateChunkResult FindOrGenerateChunk(MassiveChunkMapCoordinate coordinate, out MassiveWatershedChunk? chunk)
    {
        chunk = watershedGeneration.chunkStorage.GetMassive((coordinate.X, coordinate.Z));
        return chunk != null ? FindOrGenerateChunkResult.Found : FindOrGenerateChunkResult.OutOfBounds;
    }

    protected override StreamSystem<MassiveChunkMapCoordinate>? GetStreamSystem(MassiveChunkMapCoordinate drainCoordinate)
        => watershedGeneration.chunkStorage.GetMassiveStreamSystem(drainCoordinate);

    protected override Storage.ConcurrentHashSet<MassiveChunkMapCoordinate>? GetPotentialMainStreamPath(MassiveWatershedChunk chunk)
        => chunk.MassiveMainStreamPathingData?.PotentialFinalMainStreamPath?.Value;

    protected override MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> GetMainStreamContainer(StreamSystem<MassiveChunkMapCoordinate> stream)
        => stream.MainStreamChunkCoordinatesContainer;

    protected override IReadOnlyList<MassiveChunkMapCoordinate> GetOrderedCoordinates(MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container)
        => container.GetOrderedCoordinates();

    protected override int GetContainerCount(MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate> container)
        => container.Count;

    protected override Dictionary<StreamSystem<MassiveChunkMapCoordinate>, MassiveChunkMapCoordinate>? GetConflictingStreams(
        StreamSystem<MassiveChunkMapCoordinate> stream) => stream.ConflictingStreams;

    protected override void SetConflictingStreams(
        StreamSystem<MassiveChunkMapCoordinate> stream, Dictionary<StreamSystem<MassiveChunkMapCoordinate>, MassiveChunkMapCoordinate> conflicts)
        => stream.ConflictingStreams = conflicts;

    protected override MassiveChunkMapCoordinate GetDrainCoordinate(StreamSystem<MassiveChunkMapCoordinate> stream) => stream.DrainCoordinate;
    /// <summary>
    /// Flow is the path length in chunks; for example, a stream of 12 coordinates has flow 12.
    /// </summary>
    protected override double GetTotalFlow(StreamSystem<MassiveChunkMapCoordinate> stream) => stream.MainStreamChunkCoordinatesContainer.Count;

    protected override int GetStrongerStreamChainDepth(StreamSystem<MassiveChunkMapCoordinate> stream) => stream.StrongerStreamChainDepth;
    protected override void SetStrongerStreamChainDepth(StreamSystem<MassiveChunkMapCoordinate> stream, int depth) => stream.StrongerStreamChainDepth = depth;

    /// <summary>
    /// Returns true when stream1's drain key is larger. The coordinate comparison is used only when
    /// both keys are equal.
    /// </summary>
    protected override bool TiebreakStreamStrength(StreamSystem<MassiveChunkMapCoordinate> stream1, StreamSystem<MassiveChunkMapCoordinate> stream2)
    {
        var drain1 = GetDrainCoordinate(stream1);
        var drain2 = GetDrainCoordinate(stream2);
        var key1 = DrainPriorityKey(drain1);
        var key2 = DrainPriorityKey(drain2);
        if (key1 != key2)
        {
            return key1 > key2;
        }

        // 64-bit key collision fallback: deterministic X/Z order.
        return drain1.X != drain2.X ? drain1.X > drain2.X : drain1.Z > drain2.Z;
    }

    /// <summary>
    /// Recomputed on every call from the world seed and the drain's X and Z only, so a given drain
    /// always gets the same key within one world.
    /// </summary>
    private long DrainPriorityKey(MassiveChunkMapCoordinate drain)
    {
        var mapGenSeed = PositionalLcgRng.DeriveMapGenSeed(watershedGeneration.api.WorldManager.Seed);
        return PositionalLcgRng.ThreadLocalPositionSeed(mapGenSeed, drain.X, drain.Z);
    }
}
