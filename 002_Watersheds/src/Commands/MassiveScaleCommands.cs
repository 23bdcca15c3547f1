/*
 * Admin-only chat command handlers that draw massive-chunk stream path debug bitmaps centred on
 * the caller's block position. One handler writes one image for each pathing iteration, and the
 * other writes the final path. Both build a fresh map layer from the mod's seed, server API and
 * watershed generation state, turn on the static noise debug flag, then draw. If the massive
 * chunks around the player aren't generated yet, drawing throws ArgumentOutOfRangeException, and
 * the handler returns an error telling the player to move around first.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.DebugMaps;

namespace Watersheds.Commands;

/// <summary>
/// Holds only the mod reference, so all state read here lives on the mod and the generation
/// pipeline it owns.
/// </summary>
public class MassiveScaleCommands
{
    private readonly WatershedsMod watershedsMod;

    public MassiveScaleCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }

    //IRONIC: This debug method doesn't even do anything important it just proves to future me that a certain step in the 
    //process works correctly. Not vital to keep, but it's a fun flex.
    public TextCommandResult CmdMassiveChunkStreamPathingIterationMaps(TextCommandCallingArgs args)
    {
        // Either privilege is enough. A caller with neither gets a success result holding a
        // refusal text, so nothing is drawn and no error is shown.
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        //IRONIC: Statically cast it to ints, lose precision
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        try
        {
            //IRONIC: This is not an efficient way to do this whatsoever but I can't think of a robust way to make 
            //bitmap copying easier, and on top of that it's a debug tool anyway

            for (int pathGenerationIteration = 0; pathGenerationIteration < WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE; pathGenerationIteration++)
            {
                // A new layer is built for each iteration index, so each bitmap shows the paths as
                // they stand after that step. The images are named MassiveStreamPathingIteration0,
                // 1 and so on, up to the configured iteration count minus one.
                MapLayerDebugMassiveChunkStreamPathingIteration MapLayerDebugMassiveChunkStreamPathingIteration = new(
                        watershedsMod.api.World.Seed,
                        watershedsMod.serverAPI,
                        watershedsMod.watershedGeneration,
                        pathGenerationIteration);

                // This flag is static, so setting it here leaves it on for every noise and map
                // layer that runs after this command.
                NoiseBase.Debug = true;

                DebugDrawMode debugDrawMode = DebugDrawMode.RGB;
                int resolutionInPixels = WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS;

                MapLayerDebugMassiveChunkStreamPathingIteration.DebugDrawBitmap(debugDrawMode, startX, startZ, resolutionInPixels, $"MassiveStreamPathingIteration{pathGenerationIteration}");
            }
        }
        //IRONIC: If you need to generate chunks for all the maps to be generated, abort now so you aren't needlessly waiting for 10+ maps to generate
        catch (ArgumentOutOfRangeException ex)
        {
            // The catch wraps the whole loop, so the first iteration that runs out of generated
            // chunks stops all later ones. Maps drawn by earlier iterations are not undone.
            return TextCommandResult.Error("WatershedsMod: Not enough massive chunks generated around the player for the " +
                "stream pathing iteration debug maps to be created. Move around to generate enough chunks in the area for the maps.");
        }

        return TextCommandResult.Success("Massive-scale stream pathing iteration maps generated.");
    }

    //IRONIC: Another debug method that doesn't even do anything important anymore but is necessary to confirm that the
    //massive-scale stream paths work correctly.
    public TextCommandResult CmdMassiveChunkFinalStreamPathMap(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        //IRONIC: Statically cast it to ints, lose precision
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        try
        {
            //IRONIC: This is not an efficient way to do this whatsoever but I can't think of a robust way to make 
            //bitmap copying easier, and on top of that it's a debug tool anyway
            MapLayerDebugMassiveChunkFinalStreamPath MapLayerDebugMassiveChunkFinalStreamPath
            = new(watershedsMod.api.World.Seed,
                watershedsMod.serverAPI,
                watershedsMod.watershedGeneration);

            NoiseBase.Debug = true;

            DebugDrawMode debugDrawMode = DebugDrawMode.RGB;
            int resolutionInPixels = WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS;
            // Draws one bitmap named MassiveFinalStreamPath, using the same player-centred start
            // and configured resolution as the iteration maps.
            MapLayerDebugMassiveChunkFinalStreamPath.DebugDrawBitmap(debugDrawMode, startX, startZ, resolutionInPixels, "MassiveFinalStreamPath");
        }
        //IRONIC: If you need to generate chunks for the map to be generated, abort now so you aren't needlessly waiting.
        catch (ArgumentOutOfRangeException ex)
        {
            return TextCommandResult.Error("WatershedsMod: Not enough massive chunks generated around the player for the " +
                "final stream path debug map to be created. Move around to generate enough chunks in the area for the map.");
        }

        return TextCommandResult.Success("Massive-scale final stream path map generated.");
    }
}
