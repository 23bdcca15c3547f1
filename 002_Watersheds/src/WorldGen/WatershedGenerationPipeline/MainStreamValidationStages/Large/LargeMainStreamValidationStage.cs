/*
 * Decides, for each large-scale main stream on this chunk's potential final path, whether the
 * stream is kept, cut back or overridden. TryCompleteStage loads the chunk and passes each stream
 * system it finds to ValidateMainStream. ValidateMainStream rejects short streams and gathers the
 * conflicting streams. ValidateStreamSystemAgainstConflicts checks first for a buffering massive
 * stream, then hands off to ResolveConflictsAndFinalize, which weighs the stronger streams.
 * MarkValidAndApplyInfluence finishes the stream, and a NeedsRestart result from anywhere in this
 * path sends the stream back through ValidateMainStream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Large
{
    public class LargeMainStreamValidationStage : WatershedGenStage<LargeChunkMapCoordinate, LargeWatershedChunk>
    {
        /// <summary>
        /// Set at the start of every TryCompleteStage call, along with the analyzer and resolver
        /// below. ValidateMainStream and the private methods read these fields, so they rely on
        /// TryCompleteStage having run first on this instance.
        /// </summary>
        private WatershedGeneration watershedGeneration;
        private LargeMainStreamConflictAnalyzer conflictAnalyzer;
        private LargeMainStreamConflictResolver conflictHandler;

        public override TryCompleteStageResult TryCompleteStage(LargeChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
        {
            this.watershedGeneration = watershedGeneration;
            // A new analyzer and resolver are built on each call around the generation passed in,
            // so neither keeps a generation from an earlier call.
            conflictAnalyzer = new LargeMainStreamConflictAnalyzer(watershedGeneration, null);
            conflictHandler = new LargeMainStreamConflictResolver(watershedGeneration, null);

            var result = LoadChunk(chunkCoordinate,
                                   watershedGeneration, out WatershedChunk chunk);

            // Failure throws and OutOfBounds is passed up. Any other load result goes on to
            // validation.
            switch (result)
            {
                case FindOrGenerateChunkResult.Failure:
                    throw new Exception("Failed to retrieve chunk");
                case FindOrGenerateChunkResult.OutOfBounds:
                    return TryCompleteStageResult.OutOfBounds;
            }

            // Only a large chunk is processed, and only when its pathing data exists and its
            // potential final path holds at least one coordinate. Otherwise the stage still
            // reports Completed.
            if (chunk is LargeWatershedChunk largeWatershedChunk &&
                largeWatershedChunk.LargeMainStreamPathingData is not null &&
                largeWatershedChunk.LargeMainStreamPathingData.PotentialFinalMainStreamPath.Value is { Count: > 0 } rivers)
            {
                foreach (LargeChunkMapCoordinate streamCoord in rivers)
                {
                    // Each path coordinate is the key for a stream-system lookup. A coordinate
                    // with no stream system is skipped.
                    StreamSystem<LargeChunkMapCoordinate> streamSystem = this.watershedGeneration.chunkStorage.GetLargeStreamSystem(streamCoord);
                    if (streamSystem is not null)
                    {
                        ValidateMainStream(streamSystem);
                    }
                }
            }

            return TryCompleteStageResult.Completed;
        }

        /// <summary>
        /// Returns true on every path shown, so the result does not tell a finalized, too-short or
        /// newly resolved stream apart.
        /// </summary>
        public bool ValidateMainStream(StreamSystem<LargeChunkMapCoordinate> streamSystem)
        {
            // Any status other than NotYetDetermined means an earlier pass already decided this
            // stream. The stream is then only flagged complete and is not analyzed again.
            var finalized = streamSystem.Validation.Status is not StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.NotYetDetermined;

            if (finalized)
            {
                // Stream already finalized
                streamSystem.validationComplete = true;
                return true;
            }

            // Checked before any conflict work. With a configured minimum of 4, a three-chunk
            // stream is marked too short here.
            if (streamSystem.MainStreamChunkCoordinatesContainer.Count < WatershedsConfigAccess.LARGE_SCALE_MIN_STREAM_LENGTH)
            {
                conflictHandler.MarkAsTooShort(streamSystem);
                return true;
            }

            // Analyze conflicts with intelligent pruning
            var conflictingStreams = conflictAnalyzer.FindConflictingStreams(
                streamSystem,
                conflictHandler.MarkAsTooShort  // Handle too-short streams
            );

            var conflictValidationResult = ValidateStreamSystemAgainstConflicts(
                streamSystem,
                conflictingStreams
            );

            if (conflictValidationResult is ValidationResult.NeedsRestart)
            {
                // Clears the chain depth from the abandoned pass before the whole validation
                // reruns on the stream's current state. The recursion ends once a pass returns
                // something other than NeedsRestart or the status leaves NotYetDetermined.
                streamSystem.StrongerStreamChainDepth = -1;
                return ValidateMainStream(streamSystem);  // Recursive restart
            }

            return true;
        }

        private ValidationResult ValidateStreamSystemAgainstConflicts(
            StreamSystem<LargeChunkMapCoordinate> streamSystem,
            Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate> conflictingStreams)
        {
            // When massive streams are enabled they take priority. The first coordinate of the
            // ordered path that lies inside a buffering massive stream decides the outcome, and
            // the normal conflict map is then neither stored nor used.
            if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                var liveCoords = streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates();
                // Caches the buffer scan per massive coordinate. For a path whose coordinates fall
                // in massive cells A, A, B, the scan runs twice, not three times. A null entry
                // records that no massive stream buffers that cell.
                Dictionary<MassiveChunkMapCoordinate, MassiveChunkMapCoordinate?> chainLookupByMassive = new();
                // Only a parent connection at massive scale supplies a parent drain for the scan.
                // Any other parent, or none, gives null.
                var parentMassive = streamSystem.ParentConnection is { ParentScale: ChunkScale.Massive } parentConn
                    ? new MassiveChunkMapCoordinate(parentConn.ParentDrainX, parentConn.ParentDrainZ)
                    : (MassiveChunkMapCoordinate?)null;
                for (int i = 0; i < liveCoords.Count; i++)
                {
                    LargeChunkMapCoordinate liveCoordinate = liveCoords[i];
                    MassiveChunkMapCoordinate massiveCoordinate = liveCoordinate.ToMassiveChunkCoordinate();
                    // Chain-identity is keyed to the per-massive-position sub-stream set — every
                    // live large-scale stream touching the same massive-chunk position shares one
                    // verdict (a massive stream covering it, or none).
                    if (!chainLookupByMassive.TryGetValue(massiveCoordinate, out MassiveChunkMapCoordinate? chainIdentity))
                    {
                        chainIdentity = MassiveBufferZoneScan.FindBufferingMassiveStream(
                            watershedGeneration.chunkStorage, massiveCoordinate, parentMassive);
                        chainLookupByMassive[massiveCoordinate] = chainIdentity;
                    }
                    if (chainIdentity is MassiveChunkMapCoordinate overridingMassive)
                    {
                        // Passes the index of the first buffered coordinate in the ordered path,
                        // that coordinate, and the buffering massive drain. The loop stops at this
                        // first hit.
                        return conflictHandler.TruncateOrOverrideByMassiveStream(streamSystem, i, liveCoordinate, overridingMassive);
                    }
                }
            }

            // Stored before resolution, so the conflict map stays recorded even when resolution
            // ends in an override or a restart.
            streamSystem.ConflictingStreams = conflictingStreams;
            return ResolveConflictsAndFinalize(streamSystem, conflictingStreams);
        }

        private ValidationResult ResolveConflictsAndFinalize(
            StreamSystem<LargeChunkMapCoordinate> streamSystem,
            Dictionary<StreamSystem<LargeChunkMapCoordinate>, LargeChunkMapCoordinate> conflictingStreams)
        {
            // Check for stronger streams (filtered by bounding box)
            var strongerStreamSystems = conflictAnalyzer.GetStrongerStreamSystems(
                streamSystem, conflictingStreams
            );

            int chainDepth = WatershedsConfigAccess.STREAM_CONFLICT_CHAIN_DEPTH;

            foreach (var (orderedStreamSystem, orderedStreamDrainCoordinate) in strongerStreamSystems)
            {
                (StreamSystem<LargeChunkMapCoordinate> strongerStreamSystem, LargeChunkMapCoordinate conflictingDrainCoordinate) = (orderedStreamSystem, orderedStreamDrainCoordinate);

                int stackDepth = conflictAnalyzer.CalculateChainDepth(
                    strongerStreamSystem,
                    chainDepth,
                    conflictHandler.MarkAsTooShort  // Handle too-short in chain walk
                );

                // With a configured depth of 3, a stronger stream whose chain walk returns 3 or
                // more overrides this stream at the conflicting drain, and no later stream is
                // checked. A return of 2 leaves that stream for the second pass.
                if (stackDepth >= chainDepth)
                {
                    conflictHandler.OverrideStream(streamSystem, conflictingDrainCoordinate, strongerStreamSystem);
                    return ValidationResult.Completed;
                }
            }

            // Runs only when no chain reached the configured depth. Each stronger stream here is
            // first given to the relevance check, with this stage's TryCompleteStage passed in as
            // a delegate.
            foreach (var (orderedStreamSystem, orderedStreamDrainCoordinate) in strongerStreamSystems)
            {
                (StreamSystem<LargeChunkMapCoordinate> strongerStreamSystem, LargeChunkMapCoordinate streamDrainCoordinate) = (orderedStreamSystem, orderedStreamDrainCoordinate);

                // Only resolve against the stronger stream if it stays relevant
                if (!conflictHandler.CheckIfStrongerBecomesIrrelevant(
                    strongerStreamSystem, streamSystem, TryCompleteStage))
                {
                    var result = conflictHandler.TruncateOrOverrideStream(
                        strongerStreamSystem, streamSystem, streamDrainCoordinate
                    );

                    // Returns at once and leaves the remaining stronger streams for the rerun.
                    if (result is ValidationResult.NeedsRestart)
                    {
                        return ValidationResult.NeedsRestart;
                    }
                }

                // Check if stream was truncated to death
                if (streamSystem.Validation.Status is StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.ByLargerStream)
                {
                    return ValidationResult.Completed;
                }
            }

            // All conflicts resolved
            return MarkValidAndApplyInfluence(streamSystem);
        }

        private ValidationResult MarkValidAndApplyInfluence(StreamSystem<LargeChunkMapCoordinate> streamSystem)
        {
            // The status re-check and MarkAsValid both run under this lock. A second caller that
            // waited sees the status MarkAsValid set and leaves without adding the influence
            // again, as long as that status is not NotYetDetermined.
            lock (streamSystem.influenceAdditionLock)
            {
                if (streamSystem.Validation.Status is not StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.NotYetDetermined)
                {
                    // Stream status mutated while we were waiting on the lock.
                    return ValidationResult.Completed;
                }

                // Apply stream influence in final order
                var affectedChunks = MainStreamConflictAnalyzer<LargeChunkMapCoordinate, LargeWatershedChunk, StreamSystem<LargeChunkMapCoordinate>, MainStreamChunkCoordinatesContainer<LargeChunkMapCoordinate>>
                .GetAffectedChunks(streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates(), WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS);

                // Affected chunks are the ordered path widened by the configured influence radius.
                // Each chunk that storage returns is tagged with this stream's drain coordinate,
                // and chunks storage does not return are skipped.
                foreach (var affectedCoordinate in affectedChunks)
                {
                    LargeWatershedChunk coordinateChunk = watershedGeneration.chunkStorage.GetLarge((affectedCoordinate.X, affectedCoordinate.Z));

                    if (coordinateChunk is not null)
                    {
                        watershedGeneration.chunkStorage.AddLargeStreamInfluence((affectedCoordinate.X, affectedCoordinate.Z), streamSystem.DrainCoordinate);
                    }
                }

                // Marked valid only after every reachable chunk has received the influence.
                LargeMainStreamConflictResolver.MarkAsValid(streamSystem);
                return ValidationResult.Completed;
            }
        }
    }
}
