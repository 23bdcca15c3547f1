/*
 * Admin commands for inspecting the ridge/gully erosion filter at the player's position. Three map
 * commands share GenerateErosionMap, which builds a debug layer for one mode and saves a bitmap
 * centred on the small chunk that holds the player. CmdRidgeSample samples raw height and an
 * interpolated slope, then runs the filter twice on identical inputs: once with diagnostics and
 * once through the normal Evaluate. Both results are printed together so they can be compared
 * value by value.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.Commands
{
    public class ErosionCommands
    {
        /// <summary>
        /// Source of the terrain sampler, the world seed and the server API used by both the sample
        /// and map commands.
        /// </summary>
        private readonly WatershedsMod watershedsMod;

        public ErosionCommands(WatershedsMod watershedsMod)
        {
            this.watershedsMod = watershedsMod;
        }

        /// <summary>Saves a map of the height displacement applied by the erosion filter.</summary>
        public TextCommandResult CmdErosionMapHeightDisplacement(TextCommandCallingArgs args)
            => GenerateErosionMap(args, DebugMaps.ErosionDebugMode.HeightDisplacement, "ErosionHeightDisplacement");

        /// <summary>Saves a map of the erosion filter's ridge map.</summary>
        public TextCommandResult CmdErosionMapRidgeMap(TextCommandCallingArgs args)
            => GenerateErosionMap(args, DebugMaps.ErosionDebugMode.RidgeMap, "ErosionRidgeMap");

        /// <summary>Saves a map of the combined erosion output.</summary>
        public TextCommandResult CmdErosionMapCombined(TextCommandCallingArgs args)
            => GenerateErosionMap(args, DebugMaps.ErosionDebugMode.Combined, "ErosionCombined");

        /// <summary>Admin diagnostic: prints every internal erosion value at the player's position for tuning the ridge look.</summary>
        public TextCommandResult CmdRidgeSample(TextCommandCallingArgs args)
        {
            // Refusal is returned as a Success message, as in the other commands, so nothing is
            // reported to the game as a failure.
            bool hasPrivilege = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!hasPrivilege)
                return TextCommandResult.Success("This command is for admins only.");

            EntityPos pos = args.Caller.Player.Entity.Pos;
            int centreX = (int)pos.X, centreZ = (int)pos.Z;

            // Only printed for comparison; the filter itself is fed the interpolated height
            // computed below.
            int rawHeight = watershedsMod.terrainSampler.SampleTerrainHeight(centreX, centreZ);
            int seaLevel = WatershedsMod.SeaLevel;
            float seaLevelInput = seaLevel;

            // The world's MapSizeY is passed to the filter as its focus point and printed as "Peak
            // alt".
            float erosionMapFocusPoint = watershedsMod.serverAPI.WorldManager.MapSizeY;

            // Share a height/slope cache across the whole slope evaluation.
            System.Collections.Concurrent.ConcurrentDictionary<(int chunkX, int chunkZ, WorldGen.Terrain.TerrainChunkSize size), WorldGen.Terrain.MultiResolutionSlopeResult>
                resolvedChunksCache = new System.Collections.Concurrent.ConcurrentDictionary<(int chunkX, int chunkZ, WorldGen.Terrain.TerrainChunkSize size), WorldGen.Terrain.MultiResolutionSlopeResult>();

            // Use interpolated height/slope.
            WorldGen.Terrain.MultiResolutionSlopeResult freshSlope = WorldGen.Terrain.MultiResolutionSlopeCalculator.CalculateInterpolatedSlope(
                centreX, centreZ,
                Config.WatershedsConfigAccess.EROSION_SLOPE_RESOLUTION,
                watershedsMod.terrainSampler, watershedsMod.api.World.Seed, resolvedChunksCache,
                anchorAtCenter: true);

            // Height and slope both come from the same interpolated result, so the filter sees a
            // consistent height/slope pair.
            int interpolatedHeight = freshSlope.Slope.Height;
            // The slope's X and Y components become slopeX and slopeZ, the horizontal flow
            // direction handed to the filter.
            Vec2d slopeVector = Mapping.SlopeToCardinalVector(freshSlope.Slope);
            float slopeX = (float)slopeVector.X, slopeZ = (float)slopeVector.Y;

            // Both filter calls receive exactly the same arguments, so a gap between the
            // diagnostic height and the Evaluate height points to a divergence between the two
            // code paths.
            WorldGen.Terrain.Erosion.ErosionDiagnostics diag = WorldGen.Terrain.Erosion.RidgeGullyErosionFilter.EvaluateWithDiagnostics(
                centreX, centreZ, interpolatedHeight, seaLevelInput, erosionMapFocusPoint, slopeX, slopeZ);

            // Also get the normal Evaluate() result for comparison
            WorldGen.Terrain.Erosion.RidgeGullyErosionFilter.ErosionResult normalResult = WorldGen.Terrain.Erosion.RidgeGullyErosionFilter
                .Evaluate(centreX, centreZ, interpolatedHeight, seaLevelInput, erosionMapFocusPoint, slopeX, slopeZ);

            StringBuilder report = new StringBuilder();
            report.AppendLine($"=== Ridge Sample at ({centreX}, {centreZ}) ===");
            report.AppendLine($"Raw terrain height: {rawHeight}, Interpolated height: {interpolatedHeight}, Sea level: {seaLevel}, Peak alt: {erosionMapFocusPoint:F1}");
            report.AppendLine($"Interpolated slope: mag={freshSlope.Slope.Magnitude:F4}, angle={freshSlope.Slope.DegreesAngle:F1}°");
            report.AppendLine($"Slope vector: ({slopeX:F4}, {slopeZ:F4})");
            report.AppendLine($"Initial fade target: {diag.InitialFadeTarget:F6}");
            report.AppendLine($"Slope magnitude: {diag.SlopeMagnitude:F6}, Slope frequency scale: {diag.SlopeFrequencyScale:F6}");
            report.AppendLine($"Initial combi mask (slope sensitivity): {diag.InitialCombiMask:F6}");
            report.AppendLine($"Initial ridge map combi mask (slope sensitivity): {diag.InitialRidgeMapCombiMask:F6}");
            report.AppendLine();

            // One block per octave, in array order; an empty Octaves array prints no octave blocks
            // and goes straight to the final results.
            for (int i = 0; i < diag.Octaves.Length; i++)
            {
                WorldGen.Terrain.Erosion.OctaveDiagnostic oct = diag.Octaves[i];
                report.AppendLine($"--- Octave {oct.Octave} (freq={oct.Frequency:F3}, amp={oct.Amplitude:F4}) ---");
                report.AppendLine($"  Erosion space: ({oct.ErosionSpaceX:F3}, {oct.ErosionSpaceZ:F3})");
                report.AppendLine($"  Flow dir: ({oct.FlowDirectionX:F4}, {oct.FlowDirectionZ:F4}), len={oct.FlowLength:F4}");
                report.AppendLine($"  Stripe: cosHeight={oct.CosineHeight:F6}, sinSlope=({oct.SineSlopeX:F6}, {oct.SineSlopeZ:F6})");
                report.AppendLine($"  Gully slope: ({oct.GullySlopeX:F6}, {oct.GullySlopeZ:F6})");
                report.AppendLine($"  Raw gully height: {oct.RawGullyHeight:F6}");
                report.AppendLine($"  Rounded height: {oct.RoundedHeight:F6}");
                report.AppendLine($"  Fade target (before): {oct.FadeTargetBefore:F6}");
                report.AppendLine($"  Combi mask (before): {oct.CombiMaskBefore:F6}");
                report.AppendLine($"  Faded gully height: {oct.FadedGullyHeight:F6}");
                report.AppendLine($"  Sloping (sine slope len): {oct.Sloping:F6}");
                report.AppendLine($"  New mask (slope sensitivity): {oct.NewMask:F6}");
                report.AppendLine($"  Softened existing mask: {oct.SoftenedExistingMask:F6}");
                report.AppendLine($"  Combi mask (after): {oct.CombiMaskAfter:F6}");
                report.AppendLine($"  Ridge map combi mask (before): {oct.RidgeMapCombiMaskBefore:F6}");
                report.AppendLine($"  New ridge map mask: {oct.NewRidgeMapMask:F6}");
                report.AppendLine();
            }

            report.AppendLine($"=== Final Results ===");
            report.AppendLine($"Ridge map fade target: {diag.FinalRidgeMapFadeTarget:F6}");
            report.AppendLine($"Ridge map combi mask: {diag.FinalRidgeMapCombiMask:F6}");
            report.AppendLine($"Ridge map value: {diag.FinalRidgeMap:F6}");
            report.AppendLine($"Diagnostic absolute height: {diag.FinalAbsoluteHeight:F3}");
            report.AppendLine($"Normal Evaluate() result: absoluteHeight={normalResult.AbsoluteHeight:F3}, ridge={normalResult.RidgeMap:F6}");

            // Convert ridge map from [-1,1] to [0,1] for debug coloring
            float normalized = (diag.FinalRidgeMap + 1f) * 0.5f;
            // Example: a ridge value of -0.2 becomes 0.4, which falls exactly on the ridge side of
            // the 0.4 split described on the next line.
            report.AppendLine($"Ridge map normalized (0-1): {normalized:F6}");
            report.AppendLine($"  (< 0.4 = drainage/blue, >= 0.4 = ridge/warm)");

            return TextCommandResult.Success(report.ToString());
        }

        /// <summary>
        /// Checks privilege, snaps the player to the centre of their small chunk, builds a fresh
        /// debug layer for the requested mode and draws one RGB bitmap named after filename.
        /// </summary>
        private TextCommandResult GenerateErosionMap(TextCommandCallingArgs args, DebugMaps.ErosionDebugMode mode, string filename)
        {
            bool hasPrivilege = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!hasPrivilege)
                return TextCommandResult.Success("This command is for admins only.");

            EntityPos pos = args.Caller.Player.Entity.Pos;
            int playerWorldX = (int)pos.X;
            int playerWorldZ = (int)pos.Z;

            WorldMapCoordinate playerWorldCoord = new WorldMapCoordinate(playerWorldX, playerWorldZ);
            // Snapping to the chunk means any two positions inside the same small chunk produce an
            // image centred on the same point.
            SmallChunkMapCoordinate playerChunk = playerWorldCoord.ToSmallChunkCoordinate();
            WorldMapCoordinate smallChunkCenter = playerChunk.GetCenterWorldCoordinate();

            // A new layer is built for each call, seeded with the world seed and given the mode
            // that selects which erosion quantity is drawn.
            DebugMaps.MapLayerDebugErosion erosionDebugLayer = new DebugMaps.MapLayerDebugErosion(
                watershedsMod.api.World.Seed,
                watershedsMod.serverAPI,
                watershedsMod.terrainSampler,
                mode);

            // A static flag on the game's NoiseBase, switched on before drawing.
            Vintagestory.ServerMods.NoiseBase.Debug = true;
            // Draws a 96-sized RGB bitmap centred on the chunk centre and written under the given
            // file name.
            erosionDebugLayer.DebugDrawBitmap(
                Vintagestory.ServerMods.DebugDrawMode.RGB,
                smallChunkCenter.X, smallChunkCenter.Z, 96, filename);

            // The reported path is built from filename with .png appended, matching the name
            // passed to DebugDrawBitmap.
            return TextCommandResult.Success(
                $"Erosion map ({mode}) saved to game root folder as '{filename}.png'.");
        }
    }
}
