/*
 * Validates every potential final main stream that a massive chunk's pathing data lists, one
 * StreamSystem at a time. TryCompleteStage must run first because it stores the generation and
 * builds the analyzer and resolver in fields that ValidateMainStream and its helpers read. A
 * stream is rejected if too short; otherwise its conflicts are found, stronger rivals are checked
 * for the chain safeguard and then reconciled by truncation or override, and a surviving stream
 * gets its influence added to nearby massive chunks before it is marked valid. A per-thread set
 * stops a stream from being validated again while its own validation is still on the call stack.
 */
using System;
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;
using StreamSystemType =
    Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.MassiveChunkMapCoordinate>;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Massive;

public class MassiveMainStreamValidationStage : WatershedGenStage<MassiveChunkMapCoordinate, MassiveWatershedChunk>
{
    /// <summary>
    /// These three fields are overwritten on every TryCompleteStage call, and ValidateMainStream
    /// reads them, so it works with whatever generation the latest call passed in.
    /// </summary>
    private WatershedGeneration watershedGeneration;
    private MassiveMainStreamConflictAnalyzer conflictAnalyzer;
    private MassiveMainStreamConflictResolver conflictHandler;

    /// <summary>
    /// ThreadStatic gives each thread its own set starting as null, which is why ValidateMainStream
    /// creates it lazily instead of using a field initializer.
    /// </summary>
    [ThreadStatic]
    private static HashSet<StreamSystemType> _validationInProgress;

    public override TryCompleteStageResult TryCompleteStage(MassiveChunkMapCoordinate chunkCoordinate, WatershedGeneration watershedGeneration)
    {
        this.watershedGeneration = watershedGeneration;
        conflictAnalyzer = new MassiveMainStreamConflictAnalyzer(watershedGeneration, null);
        conflictHandler = new MassiveMainStreamConflictResolver(watershedGeneration, null);
        
        var chunkLoadStatus = LoadChunk(chunkCoordinate, watershedGeneration, out WatershedChunk chunk);

        // Failure throws, OutOfBounds ends the stage without touching any stream, and Found or any
        // other result goes on to validation.
        switch (chunkLoadStatus)
        {
            case FindOrGenerateChunkResult.Failure:
                throw new Exception("Failed to retrieve chunk");
            case FindOrGenerateChunkResult.OutOfBounds:
                return TryCompleteStageResult.OutOfBounds;
            case FindOrGenerateChunkResult.Found:
            default:
                MassiveWatershedChunk massiveChunk = chunk as MassiveWatershedChunk;
                
                // A chunk with no pathing data, or with a null or empty path list, still
                // completes.
                if (massiveChunk!.MassiveMainStreamPathingData != null)
                {
                    var streams = massiveChunk.MassiveMainStreamPathingData.PotentialFinalMainStreamPath.Value;

                    if (streams != null && streams.Count > 0)
                    {
                        foreach (var streamCoordinate in streams)
                        {
                            // Each listed coordinate is resolved to its StreamSystem in storage;
                            // coordinates with no stored system are skipped.
                            var streamSystem = this.watershedGeneration.chunkStorage.GetMassiveStreamSystem(streamCoordinate);
                            if (streamSystem != null)
                            {
                                ValidateMainStream(streamSystem);
                            }
                        }
                    }
                }
                return TryCompleteStageResult.Completed;
        }
    }

    /// <summary>
    /// For massive-scale streams: very close to the current small-scale validation but with massive-scale flow thresholds
    /// </summary>
    public bool ValidateMainStream(StreamSystemType streamSystem)
    {
        // Recursion guard
        _validationInProgress ??= new HashSet<StreamSystemType>();
        // Add returns false if this thread is already validating the same stream further up the
        // call stack; the re-entrant call returns true at once and the outer call finishes the
        // work.
        if (!_validationInProgress.Add(streamSystem)) return true;

        try
        {
            // Loops only while the conflict pass asks for a restart; every exit returns true, so
            // the outcome is read from Validation.Status, not from the return value.
            while (true)
            {
                // Any settled status ends the loop and sets the completion flag.
                if (streamSystem.Validation.Status != StreamSystemType.ValidToGenerate.OverrideType.NotYetDetermined)
                {
                    streamSystem.validationComplete = true;
                    return true;
                }

                // A stream with 3 coordinates against a minimum of 4 is marked TooShort here
                // without any conflict search; the check runs again on every restart.
                if (streamSystem.MainStreamChunkCoordinatesContainer.Count < WatershedsConfigAccess.MASSIVE_SCALE_MIN_STREAM_LENGTH)
                {
                    conflictHandler.MarkAsTooShort(streamSystem);
                    return true;
                }

                // MarkAsTooShort is handed over so the analyzer can mark streams it finds too
                // short while searching.
                var conflictingStreams = conflictAnalyzer.FindConflictingStreams(streamSystem, conflictHandler.MarkAsTooShort);
                var result = ValidateStreamSystemAgainstConflicts(streamSystem, conflictingStreams);

                if (result != ValidationResult.NeedsRestart)
                    break;

                // Resets the chain depth to -1 so the next pass does not reuse the value from the
                // pass that needed the restart.
                streamSystem.StrongerStreamChainDepth = -1;
            }

            return true;
        }
        finally
        {
            // Removal in finally keeps the guard correct even if validation throws, so a later
            // call on this thread can validate the stream again.
            _validationInProgress.Remove(streamSystem);
        }
    }

    private ValidationResult ValidateStreamSystemAgainstConflicts(
        StreamSystemType streamSystem,
        Dictionary<StreamSystemType, MassiveChunkMapCoordinate> conflictingStreams)
    {
        // Stores the latest conflict map on the stream before any decision, replacing one from an
        // earlier pass.
        streamSystem.ConflictingStreams = conflictingStreams;

        var strongerStreamSystems = conflictAnalyzer.GetStrongerStreamSystems(streamSystem, conflictingStreams);

        // Pass 1: check for chain safeguard overrides before applying any truncations
        int maxChainDepth = WatershedsConfigAccess.STREAM_CONFLICT_CHAIN_DEPTH;
        foreach (var (strongerStream, sourceCoord) in strongerStreamSystems)
        {
            // Every stronger stream's chain depth is checked before any truncation, so a deep
            // enough chain overrides this stream without first shortening it; with a limit of 3, a
            // depth of 3 or more triggers the override and 2 does not.
            int depth = conflictAnalyzer.CalculateChainDepth(strongerStream, maxChainDepth, conflictHandler.MarkAsTooShort);
            if (depth >= maxChainDepth)
            {
                conflictHandler.OverrideStream(streamSystem, sourceCoord, strongerStream);
                return ValidationResult.Completed;
            }
        }

        // Pass 2: apply truncations and flow increments for streams that aren't protected
        foreach (var (strongerStream, streamCoordinate) in strongerStreamSystems)
        {
            // The stronger stream may have become irrelevant while we were
            // reconciling an earlier stronger stream in this loop. Re-check before
            // truncating.
            if (!conflictHandler.CheckIfStrongerBecomesIrrelevant(strongerStream, streamSystem, TryCompleteStage))
            {
                // A NeedsRestart result abandons the rest of this loop so ValidateMainStream
                // starts over with a fresh conflict search.
                var validationResult =
                    conflictHandler.TruncateOrOverrideStream(strongerStream, streamSystem, streamCoordinate);

                if (validationResult == ValidationResult.NeedsRestart)
                    return ValidationResult.NeedsRestart;
            }

            // Once this stream is TooShort, the remaining stronger streams are left alone and
            // influence is never applied.
            if (streamSystem.Validation.Status == StreamSystemType.ValidToGenerate.OverrideType.TooShort)
                return ValidationResult.Completed;
        }

        // Reached when no reconciliation marked the stream TooShort or asked for a restart; any
        // other status set during the loop is caught by the re-check under the lock.
        return MarkValidAndApplyInfluence(streamSystem);
    }

    private ValidationResult MarkValidAndApplyInfluence(StreamSystemType streamSystem)
    {
        // Locking on the stream's own lock object serialises influence addition for that stream
        // across threads, while different streams can proceed in parallel.
        lock (streamSystem.influenceAdditionLock)
        {
            // Re-check: another thread could have already processed this stream while we were waiting
            if (streamSystem.Validation.Status != StreamSystemType.ValidToGenerate.OverrideType.NotYetDetermined)
            {
                return ValidationResult.Completed;
            }

            // Affected chunks are derived from the ordered main-stream coordinates and
            // STREAM_TERRAIN_INFLUENCE_RADIUS by the analyzer base class's static helper.
            var affectedChunks = MainStreamConflictAnalyzer<
                MassiveChunkMapCoordinate,
                MassiveWatershedChunk,
                StreamSystemType,
                Storage.ProtoBufContainers.MainStreamChunkCoordinatesContainer<MassiveChunkMapCoordinate>
            >.GetAffectedChunks(
                streamSystem.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates(),
                WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS);

            foreach (var affectedChunkCoord in affectedChunks)
            {
                var influencedChunk = watershedGeneration.chunkStorage
                    .GetMassive((affectedChunkCoord.X, affectedChunkCoord.Z));

                // Coordinates with no stored massive chunk are skipped rather than created.
                if (influencedChunk != null)
                {
                    // Influence is keyed by the drain coordinate, matching how the resolver adds
                    // and removes it.
                    watershedGeneration.chunkStorage.AddMassiveStreamInfluence(
                        (affectedChunkCoord.X, affectedChunkCoord.Z), streamSystem.DrainCoordinate);
                }
            }

            // Mark as valid LAST: makes the stream's influence visible to concurrent validation threads only after it has been applied
            MassiveMainStreamConflictResolver.MarkAsValid(streamSystem);
            return ValidationResult.Completed;
        }
    }
}
