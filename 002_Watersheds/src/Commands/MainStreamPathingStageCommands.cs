/*
 * Implements administrator chat commands that read the watershed generation's chunk storage at the
 * caller's position. Each command first checks for the admin or root privilege. It then converts
 * the player's entity position to integer world X and Z and, where needed, to a small map chunk
 * coordinate. The stream command lists every stream influencing the small chunk, and the two map
 * commands hand the position to a debug map layer that writes bitmaps. The
 * largest-potential-stream command runs a shared generic pipeline per scale: pick the drain with
 * the highest flow, resolve it from the live stream or the retained validation outcome, then
 * render its facts, truncation histories and status with any overrider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.DebugMaps;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.Commands;

/// <summary>
/// Holds no state besides the mod instance; each public method takes the calling arguments and
/// returns a TextCommandResult, and none relies on state left by another apart from the static
/// NoiseBase.Debug flag that the map commands set.
/// </summary>
public class MainStreamPathingStageCommands
{
    /// <summary>
    /// Set once in the constructor; every command reaches the chunk storage, world seed and server
    /// API through it.
    /// </summary>
    WatershedsMod watershedsMod;
    public MainStreamPathingStageCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }

    public TextCommandResult CmdChunkDisplayStreamPaths(TextCommandCallingArgs args)
    {
        // Either the admin or the root privilege passes; a refusal is returned as a successful
        // result carrying only a message, so nothing else in the method runs.
        var playerIsAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!playerIsAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var playerPos = args.Caller.Player.Entity.Pos;
        // The casts truncate toward zero, so a position of X 12.9 becomes block 12 before it is
        // mapped to a chunk.
        var worldX = (int)playerPos.X;
        var worldZ = (int)playerPos.Z;
        // Converts the block position into the small map chunk coordinate that the storage is
        // keyed by.
        var chunkCoord = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);

        // Storage is keyed by an (X, Z) tuple; a null return means no chunk is held at this
        // coordinate, and the command stops with a message.
        var smallChonk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunkCoord.X, chunkCoord.Z));
        if (smallChonk == null)
        {
            return TextCommandResult.Success($"No chunk found at X:{chunkCoord.X},Z:{chunkCoord.Z}.");
        }

        // An empty set means no stream touches the chunk; the early return keeps the reply from
        // coming back blank.
        if (smallChonk.StreamsInfluencingThisChunk.Value.IsEmpty)
        {
            return TextCommandResult.Success($"No stream on the chunk at X:{chunkCoord.X},Z:{chunkCoord.Z}");
        }

        var reply = "";

        // One paragraph is appended per influencing stream, and each stream is looked up by its
        // drain coordinate.
        foreach (var streamDrain in smallChonk.StreamsInfluencingThisChunk.Value)
        {
            var newStream = watershedsMod.watershedGeneration.chunkStorage.GetDrainChunksStream(streamDrain);

            var theDrain = newStream.DrainCoordinate;
            var theSource = newStream.TopOfMainStreamCoordinate;

            // Manhattan distance in chunks between the player's chunk and the drain. For example,
            // player chunk X:10,Z:4 and drain X:7,Z:6 give 3 + 2 = 5.
            var howManyChunksAwayDrainIs = Math.Abs((chunkCoord - theDrain).X) + Math.Abs((chunkCoord - theDrain).Z);

            // When the player stands on the drain itself, the reply describes where the stream
            // ends and gives the chunk's lowest sampled point instead of a distance and flow.
            if (newStream.DrainCoordinate == smallChonk.Coordinate)
            {
                reply += $"Chunk X:{chunkCoord.X},Z:{chunkCoord.Z} is a watershed drain that starts a stream " +
                         $"{newStream.MainStreamChunkCoordinatesContainer.Count} chunks long which" +
                         $" ends at the chunk X:{theSource.X},Z:{theSource.Z}.\nThe lowest sampled point on this chunk is " +
                         $"{smallChonk.SlopeSampleData.LowestSampledPointOnChunk}.";
            }
            else
            {
                reply += $"Chunk X:{chunkCoord.X},Z:{chunkCoord.Z} is part of a stream " +
                         $"{newStream.MainStreamChunkCoordinatesContainer.Count} chunks long that drains {howManyChunksAwayDrainIs}" +
                         $" chunks away at" +
                         $" X:{theDrain.X},Z:{theDrain.Z}, and begins up at X:{theSource.X},Z:{theSource.Z} with a total" +
                         $" flow level of {newStream.TotalFlow}.\n";
            }
        }

        return TextCommandResult.Success(reply);
    }

    /// <summary>
    /// Draws a single debug bitmap of the final stream paths around the player.
    /// </summary>
    public TextCommandResult CmdWatershedStreamPathingFinalIterationMap(TextCommandCallingArgs args)
    {
        var playerIsAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!playerIsAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var playerPos = args.Caller.Player.Entity.Pos;
        var x = (int)playerPos.X;
        var z = (int)playerPos.Z;

        try
        {
            // Passes iteration 0 and true, where the per-iteration command passes each index with
            // false; the output is named FinalStreamPathsMap.
            var debug = new MapLayerDebugSmallChunkStreamPathingIteration(watershedsMod.api.World.Seed,
                watershedsMod.serverAPI, watershedsMod.watershedGeneration, 0, true);

            // Set before drawing and never reset in this class, so the static flag stays on for
            // anything that reads it afterwards.
            NoiseBase.Debug = true;
            // Draws at the player's block position with the configured pixel resolution; the last
            // argument names the output.
            debug.DebugDrawBitmap(DebugDrawMode.FirstByteGrayscale, x, z,
                WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                "FinalStreamPathsMap");
        }
        catch (ArgumentOutOfRangeException _)
        {
            // Only an ArgumentOutOfRangeException is caught, and it is reported as too few
            // generated chunks around the player; any other exception leaves the method unhandled.
            return TextCommandResult.Error(
                "WatershedsMod: Not enough chunks generated around the player for the stream pathing debug map to be created. Move around to generate enough chunks in the area for the map.",
                ""
            );
        }

        // Success carries an empty message; the visible result is the bitmap the drawing call
        // produced.
        return TextCommandResult.Success("");
    }

    /// <summary>
    /// Draws one debug bitmap per pathing iteration, so the path search can be followed step by
    /// step.
    /// </summary>
    public TextCommandResult CmdWatershedStreamPathingIterationMaps(TextCommandCallingArgs args)
    {
        var playerIsAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!playerIsAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var playerPos = args.Caller.Player.Entity.Pos;
        var x = (int)playerPos.X;
        var z = (int)playerPos.Z;


        try
        {
            // Runs from 0 up to one less than MAIN_STREAM_PATH_ITERATION_DISTANCE. For example, a
            // distance of 3 yields maps for iterations 0, 1 and 2, each named
            // StreamPathingMapOnIteration plus its index.
            for (var iteration = 0;
                 iteration < WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE;
                 iteration++)
            {
                // A fresh layer is built for each iteration, with that index and false as the last
                // argument.
                var debug = new MapLayerDebugSmallChunkStreamPathingIteration(watershedsMod.api.World.Seed,
                    watershedsMod.serverAPI, watershedsMod.watershedGeneration, iteration, false);

                NoiseBase.Debug = true;
                debug.DebugDrawBitmap(DebugDrawMode.FirstByteGrayscale, x, z,
                    WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                    $"StreamPathingMapOnIteration{iteration}");
            }
        }
        catch (ArgumentOutOfRangeException _)
        {
            // Because the try wraps the whole loop, a failure on one iteration ends the command
            // with this error, while the maps of earlier iterations remain drawn.
            return TextCommandResult.Error(
                "WatershedsMod: Not enough chunks generated around the player for the stream pathing debug maps to be created. Move around to generate enough chunks in the area for the maps.",
                ""
            );
        }

        return TextCommandResult.Success("");
    }

    /// <summary>
    /// Reports, for both the small and the large chunk under the player, the potential stream with
    /// the highest total flow and why it did or did not survive validation.
    /// </summary>
    public TextCommandResult CmdWatershedStreamPathingLargestPotentialStreamInfo(TextCommandCallingArgs args)
    {
        var playerIsAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!playerIsAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var playerPos = args.Caller.Player.Entity.Pos;
        var worldX = (int)playerPos.X;
        var worldZ = (int)playerPos.Z;

        var smallChunkCoord = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // Derives the large chunk that contains the player's small chunk, so both scales describe
        // the same place.
        var largeChunkCoord = smallChunkCoord.ToLargeChunkCoordinate();

        var storage = watershedsMod.watershedGeneration.chunkStorage;

        var smallChonk = storage.GetSmall((smallChunkCoord.X, smallChunkCoord.Z));
        // Null-conditional access carries a missing chunk or missing pathing data through as null
        // drains, which the builder turns into a null report rather than an exception.
        var smallStreamSection = smallChonk?.MainStreamPathingData;

        // At the small scale, the live stream comes from the small drain container and the outcome
        // from the drain chunk's own pathing data; no world translation is given.
        var smallReport = BuildPotentialStreamReport(
            ChunkScale.Small,
            "small",
            smallChunkCoord,
            smallStreamSection?.PotentialFinalMainStreamPath.Value,
            drain => storage.GetDrainChunksStream((drain.X, drain.Z)),
            drain => storage.GetSmall((drain.X, drain.Z))?.MainStreamPathingData?.DrainChunkStreamOutcome,
            null);

        var largeChonk = storage.GetLarge((largeChunkCoord.X, largeChunkCoord.Z));
        var largeStreamSection = largeChonk?.LargeMainStreamPathingData;

        // The large scale uses the large stream container and the large chunk's pathing data, and
        // passes GetCenterWorldCoordinate so coordinates also appear as world positions.
        var largeReport = BuildPotentialStreamReport(
            ChunkScale.Large,
            "large",
            largeChunkCoord,
            largeStreamSection?.PotentialFinalMainStreamPath.Value,
            drain => storage.GetLargeStreamSystem((drain.X, drain.Z)),
            drain => storage.GetLarge((drain.X, drain.Z))?.LargeMainStreamPathingData?.DrainChunkStreamOutcome,
            drain => drain.GetCenterWorldCoordinate());

        var output = new StringBuilder();

        // Each scale is printed only when it produced a report, and a missing one gets a
        // placeholder line; when neither did, both chunk coordinates are listed instead.
        if (smallReport != null && largeReport != null)
        {
            output.AppendLine("=== SMALL SCALE STREAM ===");
            output.Append(smallReport);
            output.AppendLine();
            output.AppendLine("=== LARGE SCALE STREAM ===");
            output.Append(largeReport);
        }
        else if (smallReport != null)
        {
            output.AppendLine("=== SMALL SCALE STREAM ===");
            output.Append(smallReport);
            output.AppendLine();
            output.AppendLine("(No large scale stream at this location)");
        }
        else if (largeReport != null)
        {
            output.AppendLine("(No small scale stream at this location)");
            output.AppendLine();
            output.AppendLine("=== LARGE SCALE STREAM ===");
            output.Append(largeReport);
        }
        else
        {
            output.AppendLine("No potential streams at chunk coordinates:");
            output.AppendLine($"  Small: X:{smallChunkCoord.X}, Z:{smallChunkCoord.Z}");
            output.AppendLine($"  Large: X:{largeChunkCoord.X}, Z:{largeChunkCoord.Z}");
        }

        return TextCommandResult.Success(output.ToString());
    }

    /// <summary>
    /// Everything a player needs to know about one stream, pulled from whichever copy of it
    /// still exists. The generics carry what differs by scale; everything else is the same
    /// shape at every scale.
    /// </summary>
    private readonly struct StreamReportData<TCoordinate>
        where TCoordinate : struct, IChunkCoordinate
    {
        /// <summary>
        /// True when taken from a stream still in storage, false when rebuilt from a retained
        /// validation outcome.
        /// </summary>
        public required bool IsLive { get; init; }

        /// <summary>
        /// Decides which status line AppendStatus writes and whether the override fields below are
        /// read at all.
        /// </summary>
        public required StreamSystem<TCoordinate>.ValidToGenerate.OverrideType Status { get; init; }

        public required TCoordinate DrainCoordinate { get; init; }
        public required TCoordinate SourceCoordinate { get; init; }
        public required int Length { get; init; }
        public required double TotalFlow { get; init; }

        /// <summary>
        /// Read only for the three override statuses that route to AppendOverriddenBy; stored at
        /// this stream's own scale even when the overrider is larger.
        /// </summary>
        public required TCoordinate FirstOverriddenAt { get; init; }
        public required TCoordinate DrainCoordinateOfOverridingChunk { get; init; }
        public required double TotalFlowOfOverridingChunk { get; init; }

        /// <summary>
        /// May be null, in which case the rendered report has no branch line.
        /// </summary>
        public required ParentStreamConnection ParentConnection { get; init; }

        /// <summary>
        /// Either list may be null or empty; AppendTruncations then writes nothing for it.
        /// </summary>
        public required IReadOnlyList<TruncationEvent<TCoordinate>> TruncationsReceived { get; init; }
        public required IReadOnlyList<TruncationEvent<TCoordinate>> TruncationsCaused { get; init; }
    }

    /// <summary>
    /// Finds the potential stream with the largest total flow among the given drains and
    /// renders its report.
    /// </summary>
    /// <typeparam name="TCoordinate">The chunk coordinate type of the scale being reported.</typeparam>
    /// <param name="childScale">
    /// The same scale as <paramref name="potentialDrains"/> and
    /// <paramref name="toWorldCoordinate"/> refer to.
    /// </param>
    /// <param name="scaleLabel">The scale's name as shown in the report.</param>
    /// <param name="chunkCoordinate">The chunk the player is standing in, at the same scale as <paramref name="potentialDrains"/>.</param>
    /// <param name="potentialDrains">The drains this chunk considered as potential streams, at that same scale.</param>
    /// <param name="getLiveStream">
    /// Looks up the <i>live</i> stream, if a copy of it is still in the storage container. For example, given
    /// a <see cref="SmallChunkMapCoordinate"/>, the given function here is meant to go somewhere in the
    /// container of streams at the small scale like
    /// <c>.GetDrainChunksStream((smallCoord.X, smallCoord.Z))</c>.
    /// </param>
    /// <param name="getOutcome">
    /// Looks up the <i>discarded</i> stream's diary: why it lost, and by what.
    /// </param>
    /// <param name="toWorldCoordinate">
    /// An optional function that translates chunk coordinates at this scale into world
    /// coordinates, so they are shown alongside. Null when not needed.
    /// </param>
    /// <returns>
    /// The full report, or null when there was no potential stream here at all.
    /// </returns>
    private string BuildPotentialStreamReport<TCoordinate>(
        ChunkScale childScale,
        string scaleLabel,
        TCoordinate chunkCoordinate,
        ConcurrentHashSet<TCoordinate> potentialDrains,
        Func<TCoordinate, StreamSystem<TCoordinate>?> getLiveStream,
        Func<TCoordinate, StreamValidationOutcome<TCoordinate>?> getOutcome,
        Func<TCoordinate, WorldMapCoordinate>? toWorldCoordinate)
        where TCoordinate : struct, IChunkCoordinate
    {
        // No drains means no report for this scale, including when none were recorded because the
        // chunk or its pathing data was missing.
        if (potentialDrains == null || potentialDrains.Count == 0)
        {
            return null;
        }

        StreamReportData<TCoordinate>? largestStream = null;
        // Starting at double.MinValue lets the first resolved stream win whatever its flow. The
        // strict comparison keeps the earlier stream on ties: flows 4.0, 7.5, 7.5 select the first
        // 7.5 in the set's enumeration order. A NaN flow never replaces anything.
        var largestFlow = double.MinValue;

        foreach (var drain in potentialDrains)
        {
            // Each drain is resolved on its own, so in one pass some drains can come from live
            // streams and others from their outcomes.
            var report = ResolveStreamReport(drain, getLiveStream, getOutcome);
            if (report == null)
            {
                // Skip if there is none.
                continue;
            }

            if (report.Value.TotalFlow > largestFlow)
            {
                largestFlow = report.Value.TotalFlow;
                largestStream = report;
            }
        }

        // Stays null when every drain resolved to nothing, so a non-empty set can still yield no
        // report.
        if (largestStream != null)
        {
            return RenderStreamReport(childScale, scaleLabel, chunkCoordinate, largestStream.Value, toWorldCoordinate);
        }

        return null;
    }

    /// <summary>
    /// Prefers the live stream and falls back to the retained outcome, returning null when neither
    /// lookup finds the drain.
    /// </summary>
    private static StreamReportData<TCoordinate>? ResolveStreamReport<TCoordinate>(
        TCoordinate drain,
        Func<TCoordinate, StreamSystem<TCoordinate>?> getLiveStream,
        Func<TCoordinate, StreamValidationOutcome<TCoordinate>?> getOutcome)
        where TCoordinate : struct, IChunkCoordinate
    {
        // Checked first, so a stream still in storage is reported from its current state even if
        // an outcome was also recorded for it.
        var live = getLiveStream(drain);
        if (live != null)
        {
            // Status and override details come from the live stream's Validation record; the rest
            // comes from the stream itself.
            var validation = live.Validation;
            return new StreamReportData<TCoordinate>
            {
                IsLive = true,
                Status = validation.Status,
                DrainCoordinate = live.DrainCoordinate,
                SourceCoordinate = live.TopOfMainStreamCoordinate,
                Length = live.MainStreamChunkCoordinatesContainer.Count,
                TotalFlow = live.TotalFlow,
                FirstOverriddenAt = validation.FirstOverriddenAt,
                DrainCoordinateOfOverridingChunk = validation.DrainCoordinateOfOverridingChunk,
                TotalFlowOfOverridingChunk = validation.TotalFlowOfOverridingChunk,
                ParentConnection = live.ParentConnection,
                TruncationsReceived = live.TruncationsReceivedHistory,
                TruncationsCaused = live.TruncationsCausedHistory,
            };
        }

        // Reached only when no live copy exists; the outcome carries the same fields directly, so
        // the report has the same shape.
        var outcome = getOutcome(drain);
        if (outcome != null)
        {
            return new StreamReportData<TCoordinate>
            {
                IsLive = false,
                Status = outcome.Status,
                DrainCoordinate = outcome.DrainCoordinate,
                SourceCoordinate = outcome.SourceCoordinate,
                Length = outcome.Length,
                TotalFlow = outcome.TotalFlow,
                FirstOverriddenAt = outcome.FirstOverriddenAt,
                DrainCoordinateOfOverridingChunk = outcome.DrainCoordinateOfOverridingChunk,
                TotalFlowOfOverridingChunk = outcome.TotalFlowOfOverridingChunk,
                ParentConnection = outcome.ParentConnection,
                TruncationsReceived = outcome.TruncationsReceived,
                TruncationsCaused = outcome.TruncationsCaused,
            };
        }

        return null;
    }

    /// <summary>
    /// Renders one stream's facts, plus for a discarded stream the <i>why</i>: what
    /// overrode it, where, and the whole history of truncations either way.
    /// </summary>
    /// <param name="childScale">The scale of <paramref name="report"/>'s coordinates.</param>
    /// <param name="toWorldCoordinate">
    /// Present for the large scale, whose chunks are translated to the world coordinate of
    /// their <i>centre</i>. Null at the small scale.
    /// </param>
    private string RenderStreamReport<TCoordinate>(
        ChunkScale childScale,
        string scaleLabel,
        TCoordinate chunkCoordinate,
        in StreamReportData<TCoordinate> report,
        Func<TCoordinate, WorldMapCoordinate>? toWorldCoordinate)
        where TCoordinate : struct, IChunkCoordinate
    {
        var output = new StringBuilder();

        // The header names the player's chunk at this scale, not the drain, since the chosen
        // stream may drain elsewhere.
        output.AppendLine(
            $"The largest potential {scaleLabel} stream on the chunk at X:{chunkCoordinate.X},Z:{chunkCoordinate.Z}");
        output.AppendLine($"  Length: {report.Length} chunks");
        output.AppendLine($"  Drain: X:{report.DrainCoordinate.X}, Z:{report.DrainCoordinate.Z}");
        // Flows are printed with two decimals, so 3.14159 shows as 3.14.
        output.AppendLine($"  Flow: {report.TotalFlow:F2}");
        output.AppendLine($"  Current Source: X:{report.SourceCoordinate.X}, Z:{report.SourceCoordinate.Z}");

        // Shows the parent's scale and drain only when the stream branches off another stream.
        if (report.ParentConnection != null)
        {
            output.AppendLine(
                $"  Branches off a {report.ParentConnection.ParentScale} stream " +
                $"(parent drain X:{report.ParentConnection.ParentDrainX}, Z:{report.ParentConnection.ParentDrainZ})");
        }

        // Marks a report built from the outcome snapshot, so the reader knows the stream is no
        // longer in storage.
        if (!report.IsLive)
        {
            output.AppendLine(
                "  (Discarded during validation — reported from the retained outcome snapshot.)");
        }

        // The order is fixed: received truncations, then caused truncations, then the status
        // block, which always starts after a blank line.
        AppendTruncations(output, "Truncations Received", report.TruncationsReceived, received: true);
        AppendTruncations(output, "Truncations Caused", report.TruncationsCaused, received: false);
        AppendStatus(output, childScale, report, toWorldCoordinate);

        return output.ToString();
    }

    private static void AppendTruncations<TCoordinate>(
        StringBuilder output,
        string title,
        IReadOnlyList<TruncationEvent<TCoordinate>> truncations,
        bool received)
        where TCoordinate : struct, IChunkCoordinate
    {
        // Nothing is written, not even a heading, for a null or empty list.
        if (truncations == null || truncations.Count == 0)
        {
            return;
        }

        output.AppendLine();
        output.AppendLine($"{title} ({truncations.Count}):");

        // Entries are numbered from 1 in list order.
        for (var i = 0; i < truncations.Count; i++)
        {
            var event_ = truncations[i];
            // For received truncations, the other party is the stronger stream that cut this one;
            // for caused ones, it is the weaker stream that this one cut. Either way, the flow
            // shown is the other stream's.
            var otherStream = received ? event_.StrongerStreamDrainCoordinate : event_.WeakerStreamDrainCoordinate;
            var verb = received ? "Truncated by" : "Truncated";

            output.AppendLine(
                $"  {i + 1}. {verb} stream at X:{otherStream.X}, Z:{otherStream.Z} (flow: {event_.OtherStreamTotalFlow:F2})");
            output.AppendLine(
                $"     Conflict at X:{event_.ConflictCoordinate.X}, Z:{event_.ConflictCoordinate.Z}");

            // For pre and post statuses for stream truncation.
            if (received)
            {
                output.AppendLine(
                    $"     From: {event_.PreTruncationLength} chunks, source X:{event_.PreTruncationSourceCoordinate.X}, Z:{event_.PreTruncationSourceCoordinate.Z}, flow {event_.PreTruncationTotalFlow:F2}");
                output.AppendLine(
                    $"     To: {event_.PostTruncationLength} chunks, source X:{event_.PostTruncationSourceCoordinate.X}, Z:{event_.PostTruncationSourceCoordinate.Z}, flow {event_.PostTruncationTotalFlow:F2}");
            }
            else
            {
                output.AppendLine(
                    $"     From: {event_.PreTruncationLength} chunks, source X:{event_.PreTruncationSourceCoordinate.X}, Z:{event_.PreTruncationSourceCoordinate.Z}");
                output.AppendLine(
                    $"     To: {event_.PostTruncationLength} chunks, source X:{event_.PostTruncationSourceCoordinate.X}, Z:{event_.PostTruncationSourceCoordinate.Z}");
            }
        }
    }

    /// <summary>
    /// Writes one status line per outcome and hands the three override cases to AppendOverriddenBy,
    /// along with the overrider's scale.
    /// </summary>
    private void AppendStatus<TCoordinate>(
        StringBuilder output,
        ChunkScale childScale,
        in StreamReportData<TCoordinate> report,
        Func<TCoordinate, WorldMapCoordinate>? toWorldCoordinate)
        where TCoordinate : struct, IChunkCoordinate
    {
        output.AppendLine();

        switch (report.Status)
        {
            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.Valid:
                output.AppendLine("Status: Valid to generate.");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.NotYetDetermined:
                output.AppendLine("Status: Not yet validated (still an unresolved potential stream).");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.TooShort:
                output.AppendLine("Status: Too short therefore invalid to generate.");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.InvalidStream:
                output.AppendLine("Status: Invalid to generate.");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.NearOutOfBoundsArea:
                output.AppendLine("Status: Invalid (too near an out-of-bounds area).");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.ByStrongerStreamChainSafeguard:
                output.AppendLine(
                    "Status: Overridden due to a lengthy chain of stronger streams that override eachother sequentially.");
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.ByLargerStream:
                // A null overrider scale marks a same-scale override, whose drain needs no
                // projection.
                AppendOverriddenBy(output, childScale, overriderScale: null, "a stronger same-scale stream",
                    report, toWorldCoordinate);
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.ByLargeScaleStream:
                // Large and massive overrides pass their scale so the child-scale drain can be
                // projected into that scale's coordinates.
                AppendOverriddenBy(output, childScale, ChunkScale.Large, "a large-scale stream buffer zone",
                    report, toWorldCoordinate);
                break;

            case StreamSystem<TCoordinate>.ValidToGenerate.OverrideType.ByMassiveScaleStream:
                AppendOverriddenBy(output, childScale, ChunkScale.Massive, "a massive-scale stream buffer zone",
                    report, toWorldCoordinate);
                break;

            default:
                // Any status without its own case prints the enum member's name.
                output.AppendLine($"Status: {report.Status}");
                break;
        }
    }

    /// <summary>
    /// The override records coordinates <i>at the stream's own scale</i>, so a stream hit
    /// by a <i>larger</i> stream carries drain coordinates at the smaller scale.
    ///
    /// Dividing through by the ratio of the two scales' block sizes gives the <i>coarse</i>
    /// chunk containing the overriding drain, and indexing the matching container then
    /// yields the actual stream.
    /// </summary>
    /// <param name="overriderScale">Null when the overrider is a same-scale stream.</param>
    private void AppendOverriddenBy<TCoordinate>(
        StringBuilder output,
        ChunkScale childScale,
        ChunkScale? overriderScale,
        string overriderDescription,
        in StreamReportData<TCoordinate> report,
        Func<TCoordinate, WorldMapCoordinate>? toWorldCoordinate)
        where TCoordinate : struct, IChunkCoordinate
    {
        // The override line is always written first; what follows depends on the overrider's scale
        // and on whether world coordinates are available.
        output.AppendLine($"Status: Overridden (fully discarded, not truncated) by {overriderDescription}.");

        var firstOverriddenAt = report.FirstOverriddenAt;
        var overridingDrain = report.DrainCoordinateOfOverridingChunk;

        // World coordinates appear only when a translation function was given, which only the
        // large-scale report passes.
        if (toWorldCoordinate != null)
        {
            var overriddenWorld = toWorldCoordinate(firstOverriddenAt);
            output.AppendLine(
                $"  First override at X:{firstOverriddenAt.X}, Z:{firstOverriddenAt.Z} " +
                $"(world X:{overriddenWorld.X}, Z:{overriddenWorld.Z})");
        }
        else
        {
            output.AppendLine($"  First override at X:{firstOverriddenAt.X}, Z:{firstOverriddenAt.Z}");
        }

        // In a same-scale override, the recorded drain already identifies the overrider, so it is
        // printed with the recorded flow and the method returns.
        if (overriderScale == null)
        {
            if (toWorldCoordinate != null)
            {
                var overridingWorld = toWorldCoordinate(overridingDrain);
                output.AppendLine(
                    $"  By stream at X:{overridingDrain.X}, Z:{overridingDrain.Z} " +
                    $"(world X:{overridingWorld.X}, Z:{overridingWorld.Z}, flow: {report.TotalFlowOfOverridingChunk:F2})");
            }
            else
            {
                output.AppendLine(
                    $"  By stream at X:{overridingDrain.X}, Z:{overridingDrain.Z} " +
                    $"(flow: {report.TotalFlowOfOverridingChunk:F2})");
            }

            return;
        }

        // Dividing the two block sizes as ints gives how many child chunks span one overrider
        // chunk. For example, an overrider block size eight times the child's gives 8, and drain X
        // 37 then projects to 37 / 8 = 4.
        var scaleRatio = overriderScale.Value.BlockSize() / childScale.BlockSize();
        // Integer division yields 0 when the overrider's block size is smaller than the child's.
        if (scaleRatio <= 0)
        {
            // Guard rather than dividing by zero.
            scaleRatio = 1;
        }

        var coarseDrainX = overridingDrain.X / scaleRatio;
        var coarseDrainZ = overridingDrain.Z / scaleRatio;

        // The coarse coordinate is used to look the overrider up in its own scale's container.
        var describeStream = DescribeCoarseOverrider(overriderScale.Value, coarseDrainX, coarseDrainZ);

        if (toWorldCoordinate != null)
        {
            // The world position shown belongs to the child-scale drain recorded by the override,
            // not to the coarse chunk.
            var overridingWorld = toWorldCoordinate(overridingDrain);
            output.AppendLine(
                $"  By {describeStream} (world X:{overridingWorld.X}, Z:{overridingWorld.Z})");
        }
        else
        {
            output.AppendLine($"  By {describeStream}");
        }
    }

    /// <summary>
    /// Looks up which stream a projected drain chunk actually is, so the player names a
    /// stream to go and find. Massive and large streams are looked up in their containers;
    /// any other scale is only named.
    /// </summary>
    private string DescribeCoarseOverrider(ChunkScale overriderScale, int coarseDrainX, int coarseDrainZ)
    {
        var storage = watershedsMod.watershedGeneration.chunkStorage;

        // Massive and large overriders are looked up by the projected drain; a missing stream is
        // named with a not-in-memory note instead of its flow, length and status.
        switch (overriderScale)
        {
            case ChunkScale.Massive:
                var massive = storage.GetMassiveStreamSystem((coarseDrainX, coarseDrainZ));
                return massive != null
                    ? $"massive stream at drain X:{coarseDrainX}, Z:{coarseDrainZ} " +
                      $"(flow {massive.TotalFlow:F2}, length {massive.MainStreamChunkCoordinatesContainer.Count}, " +
                      $"status {massive.Validation.Status})"
                    : $"massive stream at drain X:{coarseDrainX}, Z:{coarseDrainZ} (not currently in memory)";

            case ChunkScale.Large:
                var large = storage.GetLargeStreamSystem((coarseDrainX, coarseDrainZ));
                return large != null
                    ? $"large stream at drain X:{coarseDrainX}, Z:{coarseDrainZ} " +
                      $"(flow {large.TotalFlow:F2}, length {large.MainStreamChunkCoordinatesContainer.Count}, " +
                      $"status {large.Validation.Status})"
                    : $"large stream at drain X:{coarseDrainX}, Z:{coarseDrainZ} (not currently in memory)";

            // Other scales have no lookup here and are named by their enum value only.
            default:
                return $"{overriderScale} stream at drain X:{coarseDrainX}, Z:{coarseDrainZ}";
        }
    }
}
