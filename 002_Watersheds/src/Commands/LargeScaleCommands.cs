/*
 * Provides admin-only server command handlers that report and visualise the large-scale stage of
 * watershed generation around the calling player. Each handler truncates the player's X and Z to
 * whole blocks and uses the mod's shared generation object from the injected mod instance. The
 * info commands walk from world position to small map-chunk coordinate to large chunk, force
 * generation up to the stage they need, and build a text report. The map commands create debug map
 * layers from the world seed and repeatedly draw bitmaps centred on the player. A generation
 * failure during drawing is reported as an error result rather than thrown to the server.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.DebugMaps;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.Commands;

/// <summary>
/// This class contains methods for commands related to the large chunk/large scale generation stage of the mod.
/// </summary>
public class LargeScaleCommands
{
    /// <summary>
    /// Mod instance supplying the generation pipeline, the core and server APIs, and the world
    /// seed. All four commands read it and none of them replace it.
    /// </summary>
    private readonly WatershedsMod watershedsMod;

    /// <summary>
    /// Instantiates this class.
    /// </summary>
    /// <param name="watershedsMod">The watersheds mod object.</param>
    public LargeScaleCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }

    /// <summary>
    /// Gets information about the large chunk at the player's position.
    /// </summary>
    public TextCommandResult CmdLargeChunkInfo(TextCommandCallingArgs args)
    {
        // Callers with neither privilege get a plain message, wrapped as a success result, and
        // nothing is generated or drawn.
        if (!(args.Caller.Player.HasPrivilege("admin") | args.Caller.Player.HasPrivilege("root")))
            return TextCommandResult.Success("This command is for admins only.");

        var playerPos = args.Caller.Player.Entity.Pos;
        // The casts truncate toward zero, so a position such as -0.5 maps to block 0 rather than
        // -1.
        int worldX = (int)playerPos.X;
        int worldZ = (int)playerPos.Z;

        var smallPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // The large coordinate is derived from the small map-chunk coordinate, so both lines of
        // the report describe the same location.
        var largePos = smallPos.ToLargeChunkCoordinate();

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"Large Chunk Info at World Position ({worldX}, {worldZ}):");
        sb.AppendLine($"Large Chunk Coordinate: ({largePos.X}, {largePos.Z})");
        sb.AppendLine($"Small Chunk Coordinate: ({smallPos.X}, {smallPos.Z})");
        sb.AppendLine();

        // Generation is driven up to the drain-pressure stage. A null result ends the report after
        // the header lines with a single error line.
        LargeWatershedChunk? largeChunk = watershedsMod.watershedGeneration.EnsureLargeChunkAtStage(largePos.X, largePos.Z, GenerationStage.LargeDrainPressure);

        if (largeChunk == null)
        {
            sb.AppendLine("ERROR: Large chunk is out of bounds or failed to generate");
            return TextCommandResult.Success(sb.ToString());
        }

        sb.AppendLine($"Large Chunk Status: Found");
        sb.AppendLine($"Last Completed Stage: {largeChunk.LastCompletedStageGroup}");
        sb.AppendLine();

        // Slope Sample Data
        if (largeChunk.SlopeSampleData != null)
        {
            SlopeSampleData slopeData = largeChunk.SlopeSampleData;
            sb.AppendLine("=== Large Chunk Slope Sample Data ===");
            // The stored angle is printed twice, once as an ordinal direction and once as degrees
            // with two decimals.
            sb.AppendLine($"Slope Direction: {Mapping.DegreeAngleToOrdinalDirection(slopeData.SlopeSampleFlowStage.Slope.DegreesAngle)}");
            sb.AppendLine($"Slope Angle: {slopeData.SlopeSampleFlowStage.Slope.DegreesAngle:F2}°");
            sb.AppendLine($"Slope Magnitude: {slopeData.SlopeSampleFlowStage.Slope.Magnitude:F2}");
            sb.AppendLine($"Median Height: {slopeData.SlopeSampleFlowStage.Slope.Height}");
            sb.AppendLine($"Height Range: {slopeData.HeightRange}");
            sb.AppendLine($"Terrain Too Rough: {slopeData.IsTerrainTooRoughForStreams}");
            sb.AppendLine($"Lowest Point: ({slopeData.LowestSampledPointOnChunk.X}, {slopeData.LowestSampledPointOnChunk.Z})");
        }
        else
        {
            sb.AppendLine("No slope sample data (chunk not at SlopeSample stage)");
        }

        sb.AppendLine();

        // Drain Pressure Data
        if (largeChunk.DrainPressureData != null)
        {
            DrainPressureData drainData = largeChunk.DrainPressureData;
            sb.AppendLine("=== Large Chunk Drain Pressure Data ===");

            // ClosestDrainChunk is nullable, so its Value is read only after this check. The null
            // case covers both having no nearby drain and the chunk being a drain itself.
            if (drainData.ClosestDrainChunk != null)
            {
                var closestDrain = drainData.ClosestDrainChunk.Value;
                sb.AppendLine($"Closest Drain: ({closestDrain.Coordinate.X}, {closestDrain.Coordinate.Z})");
                sb.AppendLine($"Distance to Drain: {closestDrain.DistanceAway} chunks");
            }
            else
            {
                sb.AppendLine("No nearby drain found (or this IS a drain)");
            }

            sb.AppendLine($"Drain Pressure Direction: {Mapping.DegreeAngleToOrdinalDirection(drainData.DrainchunkPressureFlowStage.Slope.DegreesAngle)}");
            sb.AppendLine($"Drain Pressure Angle: {drainData.DrainchunkPressureFlowStage.Slope.DegreesAngle:F2}°");
            sb.AppendLine($"Drain Pressure Magnitude: {drainData.DrainchunkPressureFlowStage.Slope.Magnitude:F2}");
        }
        else
        {
            sb.AppendLine("No drain pressure data (chunk not at DrainPressure stage)");
        }

        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// Gets information about the 4 small chunks contained in the large chunk at the player's position.
    /// </summary>
    public TextCommandResult CmdLargeChunkContainedSmallChunks(TextCommandCallingArgs args)
    {
        if (!(args.Caller.Player.HasPrivilege("admin") | args.Caller.Player.HasPrivilege("root")))
            return TextCommandResult.Success("This command is for admins only.");

        var playerPos = args.Caller.Player.Entity.Pos;
        int worldX = (int)playerPos.X;
        int worldZ = (int)playerPos.Z;

        var smallPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        var largePos = smallPos.ToLargeChunkCoordinate();

        StringBuilder sb = new StringBuilder();
        // The header always says four, whatever length GetContainedSmallChunks actually returns.
        sb.AppendLine($"Large Chunk ({largePos.X}, {largePos.Z}) contains 4 small chunks:");
        sb.AppendLine();

        SmallChunkMapCoordinate[] containedSmallChunks = largePos.GetContainedSmallChunks();

        for (int i = 0; i < containedSmallChunks.Length; i++)
        {
            var containedCoord = containedSmallChunks[i];
            // The labels depend on the array order being northwest, northeast, southwest,
            // southeast. Any index beyond 3 is labelled Unknown.
            string quadrant = i switch
            {
                0 => "Northwest",
                1 => "Northeast",
                2 => "Southwest",
                3 => "Southeast",
                _ => "Unknown"
            };

            sb.AppendLine($"{quadrant}: ({containedCoord.X}, {containedCoord.Z})");

            // Only the small slope-sample stage is requested. That stage is enough for the slope,
            // height range and type printed below.
            SmallWatershedChunk? smallChunk = watershedsMod.watershedGeneration.EnsureSmallChunkAtStage(
                containedCoord.X,
                containedCoord.Z,
                GenerationStage.SmallSlopeSample
            );

            if (smallChunk != null)
            {
                // A generated chunk without slope data prints just its coordinate line and a blank
                // line, with no status message.
                if (smallChunk.SlopeSampleData != null)
                {
                    sb.AppendLine($"  Slope: {Mapping.DegreeAngleToOrdinalDirection(smallChunk.SlopeSampleData.SlopeSampleFlowStage.Slope.DegreesAngle)} " +
                                  $"({smallChunk.SlopeSampleData.SlopeSampleFlowStage.Slope.DegreesAngle:F1}°)");
                    sb.AppendLine($"  Height Range: {smallChunk.SlopeSampleData.HeightRange}");
                    sb.AppendLine($"  Type: {smallChunk.Type}");
                }
            }
            else
            {
                sb.AppendLine($"  Status: Not generated");
            }

            sb.AppendLine();
        }

        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// Creates maps of the large chunk waterflow iterations.
    /// </summary>
    public TextCommandResult CmdLargeChunkFlowIterationMaps(TextCommandCallingArgs args)
    {
        if (!(args.Caller.Player.HasPrivilege("admin") | args.Caller.Player.HasPrivilege("root")))
            return TextCommandResult.Success("This command is for admins only.");

        var playerPos = args.Caller.Player.Entity.Pos;
        int worldX = (int)playerPos.X;
        int worldZ = (int)playerPos.Z;

        try
        {
            // The bound is inclusive, so a final stage index of 3 draws four maps, for iterations
            // 0 through 3.
            for (int flowIteration = 0; flowIteration <= WatershedsConfigAccess.FINAL_WATERFLOW_STAGE_INDEX; flowIteration++)
            {
                // A fresh layer is built for every iteration. The iteration index tells the layer
                // which flow state to render.
                MapLayerDebugLargeChunkFlowIteration debugLayer = new MapLayerDebugLargeChunkFlowIteration(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration, flowIteration);

                // This static debug flag is set on every pass and is never reset here, so it stays
                // true after the command finishes.
                NoiseBase.Debug = true;
                // Each image is drawn centred on the player's block position at the configured
                // pixel resolution. The name embeds the iteration number, so successive maps do
                // not overwrite one another.
                debugLayer.DebugDrawBitmap(
                    DebugDrawMode.RGB,
                    worldX,
                    worldZ,
                    WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                    string.Format($"LargeFlowMapOnIteration{flowIteration}")
                );
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // The first out-of-range failure stops the loop. Maps drawn for earlier iterations
            // remain, and the caller gets an error result asking them to explore more terrain.
            return TextCommandResult.Error("WatershedsMod: Not enough large chunks generated around the player for the waterflow iteration debug maps to be created. Move around to generate enough chunks in the area for the maps.");
        }

        return TextCommandResult.Success("Large-scale flow iteration maps generated.");
    }

    /// <summary>
    /// Generates maps of the large stream path iteration process.
    /// </summary>
    public TextCommandResult CmdLargeChunkStreamPathingIterationMaps(TextCommandCallingArgs args)
    {
        if (!(args.Caller.Player.HasPrivilege("admin") | args.Caller.Player.HasPrivilege("root")))
            return TextCommandResult.Success("This command is for admins only.");

        var playerPos = args.Caller.Player.Entity.Pos;
        int worldX = (int)playerPos.X;
        int worldZ = (int)playerPos.Z;

        try
        {
            // Unlike the flow loop, this bound is exclusive. A distance of 5 draws iterations 0
            // through 4.
            for (int i = 0; i < WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE; i++)
            {
                // The final argument is false here and true in the final-map command. That command
                // passes iteration 0 instead of a loop index.
                MapLayerDebugLargeChunkStreamPathingIteration debugLayer = new MapLayerDebugLargeChunkStreamPathingIteration(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration, i, false);

                NoiseBase.Debug = true;
                debugLayer.DebugDrawBitmap(
                    DebugDrawMode.RGB,
                    worldX,
                    worldZ,
                    WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                    string.Format($"LargeStreamPathingIteration{i}")
                );
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // As with the flow maps, any images written before the failure stay in place, and only
            // this error message is returned.
            return TextCommandResult.Error("WatershedsMod: Not enough large chunks generated around the player for the stream pathing iteration debug maps to be created. Move around to generate enough chunks in the area for the maps.");
        }

        return TextCommandResult.Success("Large-scale stream pathing iteration maps generated.");
    }

    /// <summary>
    /// Generates a map of the final large stream paths.
    /// </summary>
    public TextCommandResult CmdLargeChunkStreamPathingFinalMap(TextCommandCallingArgs args)
    {
        if (!(args.Caller.Player.HasPrivilege("admin") | args.Caller.Player.HasPrivilege("root")))
            return TextCommandResult.Success("This command is for admins only.");

        var playerPos = args.Caller.Player.Entity.Pos;
        int worldX = (int)playerPos.X;
        int worldZ = (int)playerPos.Z;

        try
        {
            // A single layer with the final flag set draws one image. The iteration index passed
            // alongside it is fixed at 0.
            MapLayerDebugLargeChunkStreamPathingIteration debugLayer = new MapLayerDebugLargeChunkStreamPathingIteration(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration, 0, true);

            NoiseBase.Debug = true;
            debugLayer.DebugDrawBitmap(
                DebugDrawMode.RGB,
                worldX,
                worldZ,
                WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                "LargeStreamPathingFinal"
            );
        }
        catch (ArgumentOutOfRangeException)
        {
            // Only ArgumentOutOfRangeException is mapped to this message. Any other exception from
            // generation or drawing propagates to the command system.
            return TextCommandResult.Error("WatershedsMod: Not enough large chunks generated around the player for the final stream path debug map to be created. Move around to generate enough chunks in the area for the map.");
        }

        // Success is reported only after the single draw call returns without throwing.
        return TextCommandResult.Success("Large-scale final stream path map generated.");
    }
}
