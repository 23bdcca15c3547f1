/*
 * Decides whether a small chunk's drain starts a main stream and, if so, grows that stream to a
 * requested iteration. TryCompleteIteration loads the chunk, then hands it to one reused
 * SmallMainStreamPathingGeneration after pointing that object at the current WatershedGeneration.
 * The generation object returns early for chunks that are not drains, sit near the world border,
 * were already iterated far enough, or fail gates that depend on the kind of drain. Iteration 0
 * seeds a StreamSystem holding only the drain section. Later iterations call the inherited
 * PathMainStream, capped by a length limit that also depends on the drain kind. The overrides at
 * the end give the shared base stage the small-scale types, storage and keys.
 */
using System;
using System.Diagnostics;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Small
{
    public class SmallMainStreamPathingStages : WatershedGenStage<SmallChunkMapCoordinate, SmallWatershedChunk>
    {
        private readonly SmallMainStreamPathingGeneration smallMainStreamPathingGeneration = new SmallMainStreamPathingGeneration();

        public override TryCompleteStageResult TryCompleteStage(SmallChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            // Every iteration from 0 to MAIN_STREAM_PATH_ITERATION_DISTANCE - 1 is run in order.
            return CompleteIterationsInOrder(WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE,
                target => TryCompleteIteration(chunkCoordinate, watershedGeneration, target));
        }

        public TryCompleteStageResult TryCompleteIteration(
            SmallChunkMapCoordinate chunkCoordinate,
            WatershedGeneration watershedGeneration,
            int iterationIndex)
        {
            var result = LoadChunk(chunkCoordinate, watershedGeneration, out var genericChunk);

            switch (result)
            {
                case FindOrGenerateChunkResult.Failure:
                    // OutOfBounds is returned to the caller, but a Failure from loading is thrown
                    // here.
                    throw new Exception("Failed to retrieve chunk");
                case FindOrGenerateChunkResult.OutOfBounds:
                    return TryCompleteStageResult.OutOfBounds;
                case FindOrGenerateChunkResult.Found:
                default:
                    // The generation object is shared across calls, so its WatershedGeneration is
                    // set again before every iteration.
                    smallMainStreamPathingGeneration.watershedGeneration = watershedGeneration;
                    smallMainStreamPathingGeneration.IterateStreamStartingOnThisChunk(
                        chunkCoordinate.X,
                        chunkCoordinate.Z,
                        iterationIndex,
                        (SmallWatershedChunk)genericChunk);
                    break;
            }

            return TryCompleteStageResult.Completed;
        }
    }

    public class SmallMainStreamPathingGeneration : MainStreamPathingStage<SmallChunkMapCoordinate, SmallWatershedChunk, MainStreamPathingData<SmallChunkMapCoordinate>, StreamSystem<SmallChunkMapCoordinate>, StreamChunkSection<SmallChunkMapCoordinate>>
    {
        public bool IterateStreamStartingOnThisChunk(int x, int z, int targetIterationIndex, SmallWatershedChunk watershedChunk)
        {
            var chunkX = x;
            var chunkZ = z;
            var smallWatershedChunk = watershedChunk;

            // isRiverDrain reads the stored type, while effectiveType can be replaced by a
            // cross-scale override, so a chunk can act as a stream drain seeded from a parent
            // scale.
            var isRiverDrain = smallWatershedChunk.Type == ChunkType.RIVER_DRAIN;
            var effectiveType = CrossScaleStreamDrains.GetEffectiveType(
                smallWatershedChunk.Type, chunkX, chunkZ, ChunkScale.Small, watershedGeneration.chunkStorage);
            var isStreamDrainFromOverride = effectiveType == ChunkType.STREAM_DRAIN;
            if (!effectiveType.IsDrainType())
                return true;

            var drainCoordinate = new SmallChunkMapCoordinate(chunkX, chunkZ);

            // Skip drains too close to the world border - streams that start here
            // can't reach genuine ocean within MAX_STREAM_LENGTH chunks.
            if (IsDrainTooCloseToWorldBorder(chunkX, chunkZ))
                return true;

            // A null MainStreamPathingData makes this comparison false, so chunks without pathing
            // data carry on; otherwise an iteration at or below the recorded index is skipped,
            // which makes repeated calls harmless.
            if (smallWatershedChunk.MainStreamPathingData?.CurrentPathingIterationIndex >= targetIterationIndex)
                return true;

            // Pre-generation gates: skip drains that won't produce a viable main stream.
            if (isRiverDrain)
            {
                // River drains need a wide enough river and an allowed stream length of at least 2
                // chunks.
                var riverWidth = RiversCompatibility.GetRiverWidthAtChunk(chunkX, chunkZ);
                if (riverWidth < WatershedsConfigAccess.MIN_RIVER_WIDTH_FOR_STREAM_DRAIN)
                    return true;
                if (RiversCompatibility.MaxStreamLengthForRiverDrainChunk(chunkX, chunkZ) < 2)
                    return true;
            }

            StreamDrainInfo streamDrainInfo = default;
            if (isStreamDrainFromOverride)
            {
                var info = CrossScaleStreamDrains.GetStreamDrainInfo(
                    chunkX, chunkZ, ChunkScale.Small, watershedGeneration.chunkStorage);
                // A stream drain with no info from the parent scale is skipped; the info is kept
                // for the length cap and the parent connection later.
                if (info == null)
                    return true;
                streamDrainInfo = info.Value;
                if (CrossScaleStreamDrains.MaxChildStreamLength(in streamDrainInfo, ChunkScale.Small) < 2)
                    return true;
            }

            if (!isRiverDrain && !isStreamDrainFromOverride)
            {
                // Natural drain: prerequisites on drain-area size and terrain
                // roughness. Skip when stream-drain (seeded stream trusted) or
                // river-drain (seeder vetted by MIN_RIVER_WIDTH + stream-length).
                if (!GetOrCacheDrainAreaLargeEnough(drainCoordinate))
                    return true;

                if (smallWatershedChunk.SlopeSampleData.IsTerrainTooRoughForStreams)
                    return true;

                // Skip drains that sit higher than 3 blocks below sea level.
                var smallHeight = smallWatershedChunk.SlopeSampleData.SlopeSampleFlowStage.Slope.Height;
                // With a sea level of 110, any drain higher than 107 is skipped.
                if (smallHeight > WatershedsMod.SeaLevel - 3)
                    return true;
            }
            else if (smallWatershedChunk.MainStreamPathingData == null)
            {
                var pathingData = CreatePathingData();
                SetPathingData(smallWatershedChunk, pathingData);
            }

            if (targetIterationIndex == 0)
            {
                // An index of -1 marks a drain that is not seeded yet; only then is a new
                // StreamSystem built, so the stream is never replaced on a repeat call.
                if (smallWatershedChunk.MainStreamPathingData.CurrentPathingIterationIndex == -1)
                {
                    // Flow stays 0 for a stream drain; any other drain uses the magnitude of its
                    // last water-flow stage.
                    double flow = 0;
                    if (!isStreamDrainFromOverride)
                    {
                        var largerFlow = smallWatershedChunk.WaterFlowData.CurrentLastFlowStage;
                        flow = largerFlow.Magnitude;
                    }

                    var heightRange = smallWatershedChunk.SlopeSampleData.HeightRange;
                    var firstSection = new StreamChunkSection<SmallChunkMapCoordinate>(drainCoordinate, heightRange, flow);

                    smallWatershedChunk.MainStreamPathingData.DrainChunkStream =
                        new StreamSystem<SmallChunkMapCoordinate>(firstSection)
                        {
                            ParentConnection = isStreamDrainFromOverride
                                ? new ParentStreamConnection(streamDrainInfo.ParentScale, streamDrainInfo.ParentDrain)
                                : null,
                        };

                    // The drain coordinate is the first entry of the candidate final main-stream
                    // path.
                    smallWatershedChunk.MainStreamPathingData.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);
                }

                // Iteration 0 doesn't use look-ahead, so it doesn't depend on
                // any neighbour's terrain analysis. Marking it complete unblocks
                // any cross-scale neighbour that needs to target this drain.
                smallWatershedChunk.MainStreamPathingData.CurrentPathingIterationIndex = 0;
                return true;
            }

            // Iterations past 0 continue only a stream anchored at this chunk; a missing stream or
            // one whose drain is elsewhere leaves the index unchanged.
            var streamSystem = smallWatershedChunk.MainStreamPathingData.DrainChunkStream;
            if (streamSystem == null ||
                streamSystem.DrainCoordinate.X != chunkX ||
                streamSystem.DrainCoordinate.Z != chunkZ)
            {
                return true;
            }

            // The length cap depends on the drain kind: the river's limit, the parent stream's
            // child limit, or the global MAX_STREAM_LENGTH.
            int maxAllowed;
            if (isRiverDrain)
            {
                maxAllowed = RiversCompatibility.MaxStreamLengthForRiverDrainChunk(chunkX, chunkZ);
            }
            else if (isStreamDrainFromOverride)
            {
                maxAllowed = CrossScaleStreamDrains.MaxChildStreamLength(in streamDrainInfo, ChunkScale.Small);
            }
            else
            {
                maxAllowed = WatershedsConfigAccess.MAX_STREAM_LENGTH;
            }

            // If the cap is 4 and the target is 5, the stream stops growing and the recorded index
            // stays at its last value.
            if (targetIterationIndex > maxAllowed)
                return true;

            PathMainStream(smallWatershedChunk.MainStreamPathingData, targetIterationIndex);
            // The index is recorded only after pathing, so a repeat call for the same target
            // returns early at the index check.
            smallWatershedChunk.MainStreamPathingData.CurrentPathingIterationIndex = targetIterationIndex;

            return true;
        }

        private bool IsDrainTooCloseToWorldBorder(int x, int z)
        {
            // With MAX_STREAM_LENGTH of 10 the buffer is 30 chunks, so on a map 1024 chunks wide
            // only x from 31 to 993 passes.
            var bufferChunks = WatershedsConfigAccess.MAX_STREAM_LENGTH * 3;
            // The world size in blocks is divided by 32 to compare it with chunk coordinates.
            var mapSizeChunksX = watershedGeneration.api.WorldManager.MapSizeX / 32;
            var mapSizeChunksZ = watershedGeneration.api.WorldManager.MapSizeZ / 32;

            return x <= bufferChunks || x >= mapSizeChunksX - bufferChunks ||
                   z <= bufferChunks || z >= mapSizeChunksZ - bufferChunks;
        }

        /// <summary>
        /// Nothing is generated here: a chunk missing from storage is reported as OutOfBounds,
        /// which TryCompleteIteration returns without pathing.
        /// </summary>
        protected override (FindOrGenerateChunkResult, SmallWatershedChunk?) FindOrGenerateChunk(WatershedGeneration gen, GenerationStage stage,
            SmallChunkMapCoordinate coordinate, Stopwatch sw)
        {
            var chunk = gen.chunkStorage.GetSmall((coordinate.X, coordinate.Z));
            var result = chunk != null ? FindOrGenerateChunkResult.Found : FindOrGenerateChunkResult.OutOfBounds;
            return (result, chunk);
        }
        protected override ChunkScale GetChunkScale() => ChunkScale.Small;
        protected override MainStreamPathingData<SmallChunkMapCoordinate>? GetPathingData(SmallWatershedChunk chunk) => chunk.MainStreamPathingData;
        protected override MainStreamPathingData<SmallChunkMapCoordinate> CreatePathingData() => new();
        /// <summary>
        /// Pathing data is stored through SetOnceWithLockHelper.TrySetOnce on the chunk's backing
        /// field.
        /// </summary>
        protected override void SetPathingData(SmallWatershedChunk chunk, MainStreamPathingData<SmallChunkMapCoordinate> data) => SetOnceWithLockHelper.TrySetOnce(chunk, ref chunk.mainStreamPathingData, data);
        protected override SmallChunkMapCoordinate GetChunkCoordinate(SmallWatershedChunk chunk) => chunk.Coordinate;
        protected override StreamSystem<SmallChunkMapCoordinate>? GetStreamSystem(MainStreamPathingData<SmallChunkMapCoordinate> data) => data.DrainChunkStream;
        protected override SmallChunkMapCoordinate GetTopOfMainStream(StreamSystem<SmallChunkMapCoordinate> streamSystem) => streamSystem.TopOfMainStreamCoordinate;
        protected override SmallChunkMapCoordinate GetDrainCoordinate(StreamSystem<SmallChunkMapCoordinate> streamSystem) => streamSystem.DrainCoordinate;
        protected override bool MainStreamContains(StreamSystem<SmallChunkMapCoordinate> streamSystem, SmallChunkMapCoordinate coordinate) => streamSystem.MainStreamChunkCoordinatesContainer.Contains(coordinate);
        protected override ParentStreamConnection? GetParentConnection(StreamSystem<SmallChunkMapCoordinate> streamSystem) => streamSystem.ParentConnection;
        protected override StreamChunkSection<SmallChunkMapCoordinate> CreateStreamSection(SmallChunkMapCoordinate coordinate, float heightRange, double flow)
            => new(coordinate, heightRange, flow);
        protected override bool AddMainStreamChunkCoordinate(StreamSystem<SmallChunkMapCoordinate> streamSystem, StreamChunkSection<SmallChunkMapCoordinate> section) => streamSystem.AddMainStreamChunkCoord(section);
        protected override bool TryAddStream(MainStreamPathingData<SmallChunkMapCoordinate> data, int iteration, SmallChunkMapCoordinate drainCoordinate) => data.TryAddStream(iteration, drainCoordinate);
        protected override bool TryAddToFinalPath(MainStreamPathingData<SmallChunkMapCoordinate> data, SmallChunkMapCoordinate drainCoordinate) => data.PotentialFinalMainStreamPath.Value.TryAdd(drainCoordinate);
        protected override GenerationStage GetPathingPrerequisiteStage() => GenerationStage.SmallWaterFlow;
        protected override GenerationStage GetSlopeSampleStage() => GenerationStage.SmallSlopeSample;
        public override string GetStreamPathingKeyPrefix() => "StreamPathing_";
        protected override string GetStreamPathingDataInitKeyPrefix() => "StreamPathingDataInit";
        protected override void SetIsDrainAreaLargeEnough(MainStreamPathingData<SmallChunkMapCoordinate> data, bool value) => data.IsDrainAreaLargeEnoughForStream = value;
    }
}
