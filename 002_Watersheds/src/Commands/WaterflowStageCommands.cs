/*
 * Admin chat command handlers that expose the water flow stage of watershed generation for
 * inspection. Each handler checks the caller for the admin or root privilege and truncates the
 * player's X and Z to whole world coordinates. It then either draws one debug bitmap per flow
 * iteration centred on that point, or finds the small watershed chunk holding it through Mapping
 * and the chunk storage on the shared WatershedsMod instance. Every outcome comes back as
 * TextCommandResult text, so it can be read in chat or checked by tests.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.DebugMaps;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;

namespace Watersheds.Commands;

/// <summary>
/// Contains only the commands for testing how the different primary stages are doing what they claim to. In this case waterflow.
/// </summary>
public class WaterflowStageCommands
{
    /// <summary>
    /// Mod instance that supplies the world seed, the server API and the watershed generation state
    /// used by every handler; it is set once in the constructor.
    /// </summary>
    WatershedsMod watershedsMod;
    public WaterflowStageCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }


    /// <summary>
    /// Generates debug maps for each iteration of the waterflow stage. Intended for developers to visually inspect the behavior of 
    /// the waterflow stage.
    /// </summary>
    public TextCommandResult CmdWatershedFlowIterationMaps(TextCommandCallingArgs args)
    {
        // Either privilege is enough. A caller with neither gets a Success result carrying a
        // refusal message, and nothing is drawn or looked up.
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var pos = args.Caller.Player.Entity.Pos;
        // The cast truncates toward zero, so an X of -3.7 becomes -3 rather than -4.
        int worldX = (int)pos.X;
        int worldZ = (int)pos.Z;

        try
        {

            // The bound is inclusive, so a final index of 3 draws four maps, for iterations 0, 1,
            // 2 and 3.
            for (int i = 0; i <= WatershedsConfigAccess.FINAL_WATERFLOW_STAGE_INDEX; i++)
            {
                // A fresh map layer is built for each iteration index, and each bitmap is named
                // FlowMapOnIteration followed by that index, so every iteration gets its own name.
                var map = new MapLayerDebugSmallChunkFlowIteration(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration, i);
                // The engine's global noise debug flag is switched on before each draw, and it is
                // never reset here.
                Vintagestory.ServerMods.NoiseBase.Debug = true;
                map.DebugDrawBitmap(
                    Vintagestory.ServerMods.DebugDrawMode.RGB,
                    worldX,
                    worldZ,
                    WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS,
                    $"FlowMapOnIteration{i}"
                );
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // An out-of-range index while drawing is taken to mean the area lacks generated
            // chunks. Maps already drawn for lower iterations are left as they are.
            return TextCommandResult.Error($"WatershedsMod: Not enough chunks generated around the player for the waterflow iteration debug maps to be created. Move around to generate enough chunks in the area for the maps.");
        }
        return TextCommandResult.Success();
    }


    /// <summary>
    /// A command that will tell you the magnitude for the chunk you're standing in. Mostly for testing that your changes to the values aren't breaking anything and tests can use it.
    /// </summary>
    public TextCommandResult CmdChunkDisplayInitialFlow(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var pos = args.Caller.Player.Entity.Pos;
        int worldX = (int)pos.X;
        int worldZ = (int)pos.Z;
        // Converts the world position to the map chunk grid; the chunk storage is keyed by that
        // coordinate's X and Z as a tuple.
        SmallChunkMapCoordinate smallChunkPosWithPlayer = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        SmallWatershedChunk? chunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((smallChunkPosWithPlayer.X, smallChunkPosWithPlayer.Z));

        // A missing chunk is reported as a Success message, not as an error.
        if (chunk == null)
        {
            return TextCommandResult.Success($"No chunk found at X:{smallChunkPosWithPlayer.X},Z:{smallChunkPosWithPlayer.Z}.");
        }

        return TextCommandResult.Success($"SmallWatershedChunk initial flow magnitude:{chunk.TerrainSampleStage.Magnitude}");
    }

    /// <summary>
    /// A command that will tell you the magnitude of every flow iteration for the chunk you're standing in. Mostly for testing that your changes to the values aren't breaking anything and tests can use it.
    /// </summary>
    public TextCommandResult CmdChunkDisplayAllFlow(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        var pos = args.Caller.Player.Entity.Pos;
        int worldX = (int)pos.X;
        int worldZ = (int)pos.Z;
        SmallChunkMapCoordinate smallChunkPosWithPlayer = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        SmallWatershedChunk? chunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((smallChunkPosWithPlayer.X, smallChunkPosWithPlayer.Z));

        if (chunk == null)
        {
            return TextCommandResult.Success($"No chunk found at X:{smallChunkPosWithPlayer.X},Z:{smallChunkPosWithPlayer.Z}.");
        }

        // WaterFlowData is null for a chunk whose generation stopped below the water flow stage,
        // so it must be checked before the loop reads FlowStageCount.
        if (chunk.WaterFlowData == null)
        {
            return TextCommandResult.Success(
                $"Chunk at X:{smallChunkPosWithPlayer.X},Z:{smallChunkPosWithPlayer.Z} has no water flow data (it stopped below the WaterFlow stage).");
        }

        string iterationDetail = "";
        // Loops over the stages the chunk actually holds, as given by FlowStageCount, not over the
        // configured final index.
        for (int i = 0; i < chunk.WaterFlowData.FlowStageCount; i++)
        {
            chunk.WaterFlowData.TryGetFlowStage(i, out WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage? flowStage);
            // Each stage adds a new line, so two stages give the header followed by an "Iteration
            // 0" line and an "Iteration 1" line.
            iterationDetail += $"{Environment.NewLine}Iteration {i}: {flowStage!.Magnitude}";
        }
        return TextCommandResult.Success("Flow iterations for this chunk: " + iterationDetail);
    }


}
