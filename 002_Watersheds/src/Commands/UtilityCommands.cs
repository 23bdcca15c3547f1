/*
 * Admin chat command handlers that read world-generation state at the calling player's position
 * and turn it into text reports or debug bitmaps. Other handlers reset profiling counters, clear
 * stream map caches or regenerate climate maps. Most handlers follow one path: check for the admin
 * or root privilege, truncate the player's X and Z to whole blocks, map them to a small chunk
 * coordinate through Mapping, then fetch a watershed chunk, region map or river data and format it
 * as text. Instance handlers reach all shared generation state through the mod object given to the
 * constructor. The static profiling handlers use only static profilers and WatershedsMod.Instance.
 * Only the climate regeneration writes into world data, replacing climate maps of loaded regions
 * and marking them for saving.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.DebugMaps;
using Watersheds.Groundwater;
using Watersheds.Patches;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using static Watersheds.WorldGen.Mapping;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.Commands
{
    /// <summary>
    /// Holds no state besides watershedsMod, so handlers keep nothing between calls and each result depends
    /// only on the player's position and the shared generation state at call time.
    /// </summary>
    public class UtilityCommands
    {
        /// <summary>
        /// Mod object that every non-static handler goes through for the watershed generation,
        /// chunk storage, server API, region generators and world seed; it is set once in the
        /// constructor and never reassigned here.
        /// </summary>
        private WatershedsMod watershedsMod;

        public UtilityCommands(WatershedsMod watershedsMod)
        {
            this.watershedsMod = watershedsMod;
        }

        /// <summary>
        /// Reports the profile of the small watershed chunk under the player. Every lookup result
        /// other than Success, whatever its reason, ends in the same error naming the chunk
        /// coordinate; on success the chunk's own detailed report is returned unchanged.
        /// </summary>
        public TextCommandResult CmdSmallChunkProfile(TextCommandCallingArgs args)
        {
            // Either privilege is enough; anyone else gets only the refusal text and none of the
            // lookups below run. The same gate is repeated in most handlers of this class.
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            // The cast truncates toward zero, so X 100.9 becomes block 100 and -0.5 becomes 0
            // before the chunk mapping.
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north

            var mapCoordinate = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);

            TryFindChunkResult result = watershedsMod.watershedGeneration.TryFindChunkWithCoordinates(mapCoordinate, out SmallWatershedChunk chunk);
            if (result != TryFindChunkResult.Found)
            {
                return TextCommandResult.Error($"No small chunk found at X:{mapCoordinate.X}, Z:{mapCoordinate.Z}", "");
            }

            string report = chunk.Profile.GetDetailedReport();
            return TextCommandResult.Success(report, null);
        }

        /// <summary>
        /// Same flow as the small profile but one level up: the small chunk coordinate is converted
        /// to a large one and read straight from chunkStorage, where a null result means no large
        /// chunk is stored there.
        /// </summary>
        public TextCommandResult CmdLargeChunkProfile(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north

            var smallCoordinate = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);
            var largeCoordinate = smallCoordinate.ToLargeChunkCoordinate();
            
            // GetLarge takes a plain (X, Z) tuple rather than the coordinate type, so the
            // converted coordinate is unpacked here.
            LargeWatershedChunk largeChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeCoordinate.X, largeCoordinate.Z));
            if (largeChunk == null)
            {
                return TextCommandResult.Error($"No large chunk found at X:{largeCoordinate.X}, Z:{largeCoordinate.Z}", "");
            }

            string report = largeChunk.Profile.GetDetailedReport();
            return TextCommandResult.Success(report, null);
        }
        
        /// <summary>
        /// Massive-level version of the profile report; the player position is climbed through the
        /// small and large levels before the massive chunk is read from storage.
        /// </summary>
        public TextCommandResult CmdMassiveChunkProfile(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north

            var smallCoordinate = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);
            // The massive coordinate is reached only through the large one, so the conversion
            // always runs small, then large, then massive.
            var massiveCoordinate = smallCoordinate.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
            
            MassiveWatershedChunk massiveChunk = watershedsMod.watershedGeneration.chunkStorage.GetMassive((massiveCoordinate.X, massiveCoordinate.Z));
            if (massiveChunk == null)
            {
                return TextCommandResult.Error($"No massive chunk found at X:{massiveCoordinate.X}, Z:{massiveCoordinate.Z}", "");
            }

            string report = massiveChunk.Profile.GetDetailedReport();
            return TextCommandResult.Success(report, null);
        }

        /// <summary>
        /// Draws a bitmap of small chunk generation times, using the player's block X and Z as the
        /// drawing offsets and the configured pixel resolution.
        /// </summary>
        public TextCommandResult CmdWatershedChunkProfiledGenTimeMap(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }
            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north
            
            try
            {
                // The map layer is built fresh on every call from the world seed, the server API
                // and the shared watershed generation, so it reflects whatever chunks exist at
                // that moment.
                MapLayerDebugSmallChunkProfiledGenTime depth = new MapLayerDebugSmallChunkProfiledGenTime(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration);
                // The debug drawing is gated on this static flag, so it is switched on before the
                // draw; nothing here switches it back off.
                NoiseBase.Debug = true;
                depth.DebugDrawBitmap(DebugDrawMode.RGB, playerX, playerZ, WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS, "GenerationPerformanceMap");
            }
            catch (ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException from the layer is taken to mean the area around
                // the player lacks generated chunks; any other exception is not caught here and
                // leaves the handler.
                return TextCommandResult.Error("WatershedsMod: Not enough chunks generated around the player for the debug map to be created. Move around to generate enough chunks in the area for the map.", "");
            }

            // The reply text is empty on success; the result of the command is the written bitmap.
            return TextCommandResult.Success("", null);
        }

        /// <summary>
        /// Large chunk version of the generation time map, written under its own file name; the
        /// same out-of-range exception is read as missing large chunks.
        /// </summary>
        public TextCommandResult CmdLargeChunkProfiledGenTimeMap(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }
            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north
            
            try
            {
                MapLayerDebugLargeChunkProfiledGenTime depth = new MapLayerDebugLargeChunkProfiledGenTime(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration);
                NoiseBase.Debug = true;
                depth.DebugDrawBitmap(DebugDrawMode.RGB, playerX, playerZ, WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS, "LargeChunkGenerationPerformanceMap");
            }
            catch (ArgumentOutOfRangeException)
            {
                return TextCommandResult.Error("WatershedsMod: Not enough large chunks generated around the player for the debug map to be created. Move around to generate enough chunks in the area for the map.", "");
            }

            return TextCommandResult.Success("", null);
        }

        /// <summary>
        /// Massive chunk version of the generation time map; the flow and the error handling match
        /// the small and large versions.
        /// </summary>
        public TextCommandResult CmdMassiveChunkProfiledGenTimeMap(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }
            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z;

            try
            {
                MapLayerDebugMassiveChunkProfiledGenTime depth = new MapLayerDebugMassiveChunkProfiledGenTime(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration);
                NoiseBase.Debug = true;
                depth.DebugDrawBitmap(DebugDrawMode.RGB, playerX, playerZ, WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS, "MassiveChunkGenerationPerformanceMap");
            }
            catch (ArgumentOutOfRangeException)
            {
                return TextCommandResult.Error("WatershedsMod: Not enough massive chunks generated around the player for the debug map to be created. Move around to generate enough chunks in the area for the map.", "");
            }

            return TextCommandResult.Success("", null);
        }

        /// <summary>
        /// Draws the per-chunk iteration number map. Unlike the timing maps it has no try block, so
        /// a failure while drawing leaves the handler; it also draws at five times the configured
        /// resolution, e.g. 256 pixels becomes 1280.
        /// </summary>
        public TextCommandResult CmdIterationNumberMap(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }
            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z; // NOTE: Vintage Story uses Z as south/north
            
            MapLayerDebugSmallChunkIterationNumbers depth = new MapLayerDebugSmallChunkIterationNumbers(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.watershedGeneration);
            NoiseBase.Debug = true;
            depth.DebugDrawBitmap(DebugDrawMode.RGB, playerX, playerZ, WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS * 5, "iteration_number_map");
            
            return TextCommandResult.Success("", null);
        }
        /// <summary>
        /// Command to display groundwater flow info at player position.
        /// Access: /watersheds groundwaterflow
        /// </summary>
        public TextCommandResult CmdGroundwaterFlow(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            // The null-conditional check covers both a caller that is not a server player and a
            // player without an entity, so the position read below never dereferences null.
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player?.Entity == null)
            {
                return TextCommandResult.Error("Player entity not found", "");
            }

            // AsBlockPos gives whole block coordinates, which the local offsets and the moddata
            // index below rely on.
            BlockPos playerPos = player.Entity.Pos.AsBlockPos;
            int blockX = playerPos.X;
            int blockZ = playerPos.Z;

            // Get chunk and position within chunk
            SmallChunkMapCoordinate chunkCoord = Mapping.WorldToMapChunkCoordinate(blockX, blockZ);
            
            // Calculate interpolated flow to show actual sample point values
            double flow00 = GetChunkFlowMagnitude(chunkCoord.X, chunkCoord.Z);
            // Each corner is the flow of a whole chunk: the chunk under the player and its +X, +Z
            // and diagonal neighbours, so the player's own chunk supplies the north-west corner
            // value.
            double flow10 = GetChunkFlowMagnitude(chunkCoord.X + 1, chunkCoord.Z);
            double flow01 = GetChunkFlowMagnitude(chunkCoord.X, chunkCoord.Z + 1);
            double flow11 = GetChunkFlowMagnitude(chunkCoord.X + 1, chunkCoord.Z + 1);

            // Offset of the player inside the chunk, treating chunks as 32 blocks wide as the rest
            // of this method does.
            int localX = blockX - chunkCoord.X * 32;
            int localZ = blockZ - chunkCoord.Z * 32;
            
            // Normalize local position
            if (localX < 0) localX += 32;
            // A negative offset is shifted by 32 into 0..31, e.g. -5 becomes 27, so the
            // interpolation weights and the moddata index stay in range.
            if (localZ < 0) localZ += 32;

            // Dividing by 31 rather than 32 lets the last block reach the neighbour's value
            // exactly: local 0 gives 0, local 15 about 0.48, local 31 gives 1.
            float fx = localX / 31f;
            float fz = localZ / 31f;

            // Bilinear interpolation for actual value at this block
            double interpX0 = Lerp(flow00, flow10, fx);
            // Bilinear step: interpolate along X on the north and south rows, then blend those
            // along Z. With corners 0, 100, 0, 100 and fx 0.5, both rows give 50 and the result is
            // 50 for any fz.
            double interpX1 = Lerp(flow01, flow11, fx);
            double flow = Lerp(interpX0, interpX1, fz);

            double threshold = WatershedsConfigAccess.GROUNDWATER_FLOW_THRESHOLD;
            int maxDepth = WatershedsConfigAccess.GROUNDWATER_MAX_DEPTH;
            
            // Flow is taken as a share of the threshold, capped at 1. With threshold 1000, flow
            // 500 and max depth 20 the ratio is 0.5 and the depth 10; a drain chunk's 99999 always
            // clamps to the full depth.
            double flowRatio = Math.Min(flow / threshold, 1.0);
            // Zero flow, such as when all four chunks are missing, gives depth 0 without using the
            // ratio.
            int calcDepth = flow > 0 ? (int)(flowRatio * maxDepth) : 0;

            // Try to get stored groundwater data from the chunk
            string storedInfo = "";
            // Reads the server chunk at vertical index 0 of this column, where the groundwater
            // moddata is looked up.
            var serverChunk = watershedsMod.serverAPI.WorldManager.GetChunk(chunkCoord.X, 0, chunkCoord.Z);
            if (serverChunk != null)
            {
                // The pattern match skips the stored section quietly when the key is absent or
                // holds something other than a byte array.
                object moddata = serverChunk.GetModdata("watershedGroundwater");
                if (moddata is byte[] data)
                {
                    try
                    {
                        GroundwaterColumnData columnData = SerializerUtil.Deserialize<GroundwaterColumnData>(data);
                        // Row-major index into the 32 by 32 column arrays: Z picks the row of 32,
                        // X the entry, giving 0..1023.
                        int idx = localZ * 32 + localX;
                        int surfaceY = columnData.SurfaceY[idx];
                        int storedDepth = columnData.GroundwaterDepth[idx];
                        
                        // A stored depth of 2 or less is reported as no groundwater, matching the
                        // two blocks taken off in the other branch.
                        if (storedDepth <= 2)
                        {
                            storedInfo = $"\nStored Data:\n" +
                                         $"  Surface Y: {surfaceY}\n" +
                                         $"  Stored depth: {storedDepth} (no groundwater)\n" +
                                         $"  Player Y: {playerPos.Y}";
                        }
                        else
                        {
                            // The zone starts two blocks under the surface and spans depth minus
                            // two blocks: surface 110 and stored depth 7 give top 108, five
                            // blocks, bottom 103, shown as Y 104 to 108.
                            int topY = surfaceY - 2;
                            int effectiveDepth = storedDepth - 2;
                            int bottomY = topY - effectiveDepth;
                            // The bottom bound is exclusive and the top inclusive, so in the
                            // example a player at Y 103 is outside and one at Y 108 is inside.
                            bool inZone = playerPos.Y <= topY && playerPos.Y > bottomY;
                            
                            storedInfo = $"\nStored Data:\n" +
                                         $"  Surface Y: {surfaceY}\n" +
                                         $"  Stored depth: {storedDepth} ({effectiveDepth} groundwater blocks)\n" +
                                         $"  Groundwater zone: Y {bottomY + 1} to {topY}\n" +
                                         $"  Player Y: {playerPos.Y} ({(inZone ? "IN ZONE" : "outside zone")})";
                        }
                    }
                    catch
                    {
                        // Any failure, a bad payload or an index past the stored arrays, replaces
                        // only the stored section; the computed flow report is still returned.
                        storedInfo = "\n(Could not read stored groundwater data)";
                    }
                }
            }

            // The computed values come first and the stored chunk data last, so both can be
            // compared for the same block.
            string result = $"Groundwater Flow at ({blockX}, {blockZ}):\n" +
                           $"Chunk: ({chunkCoord.X}, {chunkCoord.Z})\n" +
                           $"Local pos: ({localX}, {localZ})\n" +
                           $"Corner flows:\n" +
                           $"  NW (current): {flow00:F1}\n" +
                           $"  NE (+X): {flow10:F1}\n" +
                           $"  SW (+Z): {flow01:F1}\n" +
                           $"  SE (+X+Z): {flow11:F1}\n" +
                           $"Interpolated flow: {flow:F1}\n" +
                           $"Flow threshold: {threshold:F1}\n" +
                           $"Calculated depth: {calcDepth} blocks" +
                           storedInfo;

            return TextCommandResult.Success(result, null);
        }

        /// <summary>
        /// Gets the flow magnitude for a chunk at given coordinates.
        /// </summary>
        private double GetChunkFlowMagnitude(int chunkX, int chunkZ)
        {
            // Find the watershed chunk
            var coord = new SmallChunkMapCoordinate(chunkX, chunkZ);
            // A missing chunk counts as zero flow, so corners outside the generated area pull the
            // interpolation down instead of failing the command.
            TryFindChunkResult result = watershedsMod.watershedGeneration.TryFindChunkWithCoordinates(coord, out SmallWatershedChunk chunk);
            
            if (result != TryFindChunkResult.Found || chunk == null)
            {
                return 0;
            }

            // Drain chunks have high flow
            if (chunk.Type.IsDrainType())
            {
                // Drain chunks get a fixed large value that always exceeds any threshold in the
                // depth calculation.
                return 99999;
            }

            // Try to get flow from chunk data
            if (chunk.WaterFlowData != null)
            {
                // Only the latest flow stage is used; chunks without flow data or without a last
                // stage fall through to zero.
                var lastStage = chunk.WaterFlowData.CurrentLastFlowStage;
                if (lastStage != null)
                {
                    return lastStage.Magnitude;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Plain linear interpolation: t 0 returns a, t 1 returns b, t 0.25 between 0 and 100 gives
        /// 25; callers here pass t in 0..1.
        /// </summary>
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }
        /// <summary>
        /// Command to clear all stream map caches and database
        /// Usage: /watersheds clearstreammaps
        /// </summary>
        public TextCommandResult CmdClearStreamMaps(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            try
            {
                // Any exception from clearing is reported back with its message instead of leaving
                // the handler.
                watershedsMod.watershedGeneration.chunkStorage.ClearStreamMapCache();
                return TextCommandResult.Success("Stream map caches and streammap db cleared successfully.\nStream maps will regenerate from existing watershed data on next access.",null);
            }
            catch (Exception e)
            {
                return TextCommandResult.Error("Failed to clear stream map cache: " + e.Message, "");
            }
        }
        /// <summary>
        /// World generation profiling report. Updates cache sizes before building the report.
        /// </summary>
        public static TextCommandResult CmdGlobalProfile(TextCommandCallingArgs args)
        {
            // Static handler, so it reaches the generation through WatershedsMod.Instance rather
            // than watershedsMod.
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            // Update actual cache sizes before building the report
            try
            {
                // If the instance, generation or coordinator is missing the update is skipped, and
                // any exception is swallowed, so the report is always built from whatever sizes
                // the profiler already holds.
                WatershedsMod.Instance?.watershedGeneration?.WorkCoordinator?.UpdateCacheSizesForProfiler();
            }
            catch
            {
                // Silently ignore if cache sizes are unavailable
            }

            string report = Watersheds.Profiling.GlobalProfileReport.Build();
            return TextCommandResult.Success(report);
        }

        /// <summary>
        /// Resets global profiling counters. Admin only.
        /// </summary>
        public static TextCommandResult CmdResetGlobalProfile(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            // Six profilers are reset one after another; the reply lists each area so it must be
            // kept in step with this list.
            Watersheds.Profiling.GlobalWorkUnitProfiler.Reset();
            Watersheds.Profiling.GlobalWorkCoordinatorProfiler.Reset();
            Watersheds.Profiling.GlobalStreamMapProfiler.Reset();
            Watersheds.Profiling.GlobalTerrainSampleProfiler.Reset();
            Watersheds.Profiling.GCAllocationProfiler.Reset();
            Watersheds.Profiling.GlobalMemoryCacheProfiler.Reset();
            return TextCommandResult.Success("Global profiling counters have been reset (work units, coordinator overhead, stream maps, terrain sampling, memory governance, and GC allocation tracking).");
        }
        
        public static TextCommandResult CmdCacheProfile(TextCommandCallingArgs args)
        {
            IPlayer player = args.Caller.Player;
            // A caller with no player counts as admin here, unlike the other handlers, which read
            // the player's privileges directly.
            bool isAdmin = player == null || player.HasPrivilege("admin") || player.HasPrivilege("root");
                
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.");
            }
                
            string report = Watersheds.Profiling.GlobalMemoryCacheProfiler.GetReport();
            return TextCommandResult.Success(report);
        }

        /// <summary>
        /// Returns the GC allocation profiler's accumulated report unchanged.
        /// </summary>
        public static TextCommandResult CmdGCProfile(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.");
            }

            string report = Watersheds.Profiling.GCAllocationProfiler.GetReport();
            return TextCommandResult.Success(report);
        }

        /// <summary>
        /// Manual GC allocation snapshot.
        /// </summary>
        public static TextCommandResult CmdGCSnapshot(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.");
            }

            // Takes one snapshot on demand; the data is only read back through the GC profile
            // report.
            Watersheds.Profiling.GCAllocationProfiler.TakeSnapshot();
            return TextCommandResult.Success("GC snapshot taken. Use /watersheds gcprofile to view accumulated data.");
        }

        /// <summary>
        /// Debug command to check ocean map opacity at player position.
        /// Ocean opacity: 0 = land, 255 = full ocean.
        /// Access: /watersheds oceanopacity
        /// </summary>
        public TextCommandResult CmdOceanMapOpacity(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z;

            // Convert to chunk coordinates
            var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);
            // Number of chunks per region side, used to split the chunk coordinate into a region
            // and a chunk within it.
            int regionChunkSize = MagicNum.ChunkRegionSizeInChunks;

            // Calculate region map coordinate
            MapCoordinate regionCoordinate = new MapCoordinate(
                chunkCoordinate.X / regionChunkSize,
                chunkCoordinate.Z / regionChunkSize
            );

            // Calculate block position within region
            MapCoordinate blockInRegionCoordinate = new MapCoordinate(
                chunkCoordinate.X % regionChunkSize,
                chunkCoordinate.Z % regionChunkSize
            );

            // Get ocean map with blur
            int regionSize = watershedsMod.serverAPI.WorldManager.RegionSize;
            // Fetches the ocean map for the region through the shared cache with a fixed blur of 5
            // and the ocean map scale; "ocean" names the cached map.
            IntDataMap2D oceanMap = ThreadSafeRegionCache.GetRegionMap(
                regionCoordinate, 
                regionSize, 
                5,
                TerraGenConfig.oceanMapScale, 
                watershedsMod.OceanDepthGenerator, 
                "ocean"
            );

            // Get corners
            RegionMapCorners corners = new RegionMapCorners(oceanMap, regionChunkSize, blockInRegionCoordinate);

            // Calculate position within chunk for BiLerp
            int blockInChunkX = playerX - chunkCoordinate.X * 32;
            int blockInChunkZ = playerZ - chunkCoordinate.Z * 32;

            // Step of 1/32 per block
            float step = 1f / 32f;
            // Block offsets are scaled by 1/32, so block 16 gives 0.5 and block 31 gives 31/32;
            // the far corners are approached but never reached. With regionChunkSize 16, chunk 37
            // lies in region 2 at chunk 5, which selects the corners.
            float oceanOpacity = GameMath.BiLerp(
                (float)corners.UpLeft, 
                (float)corners.UpRight, 
                (float)corners.BotLeft, 
                (float)corners.BotRight,
                blockInChunkX * step, 
                blockInChunkZ * step
            );

            // Interpret the value
            string interpretation;
            // Order matters: below 1 is land and above 254 full ocean before the 128 split, so
            // 127.5 is mostly land and 128 mostly ocean.
            if (oceanOpacity < 1f)
            {
                interpretation = "Land (no ocean)";
            }
            else if (oceanOpacity > 254f)
            {
                interpretation = "Full ocean";
            }
            else if (oceanOpacity < 128f)
            {
                interpretation = "Mostly land (coastal)";
            }
            else
            {
                interpretation = "Mostly ocean (coastal)";
            }

            // The raw corners are listed next to the interpolated value so the blend can be
            // checked by hand.
            string result = $"Ocean opacity at player position:\n" +
                           $"  World pos: X:{playerX}, Z:{playerZ}\n" +
                           $"  Chunk: X:{chunkCoordinate.X}, Z:{chunkCoordinate.Z}\n" +
                           $"  Block in chunk: X:{blockInChunkX}, Z:{blockInChunkZ}\n" +
                           $"  Corner values: UL:{corners.UpLeft}, UR:{corners.UpRight}, BL:{corners.BotLeft}, BR:{corners.BotRight}\n" +
                           $"  Ocean opacity (interpolated): {oceanOpacity:F1}/255\n" +
                           $"  Interpretation: {interpretation}";

            return TextCommandResult.Success(result, null);
        }

        /// <summary>
        /// Command to display work coordinator's current queue status.
        /// Access: /watersheds queuestatus
        /// </summary>
        public TextCommandResult CmdQueueStatus(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            try
            {
                string queuestatusreport = watershedsMod.watershedGeneration.WorkCoordinator.GetQueueStatusSummary();
                return TextCommandResult.Success(queuestatusreport);
            }
            catch (Exception e)
            {
                return TextCommandResult.Error("Failed to get queue status: " + e.Message, "");
            }
        }
        
        /// <summary>
        /// Debug command to check coastal erosion map opacity at player position.
        /// Coastal erosion opacity: 0 = land, 255 = max intensity coastal erosion (at ocean border).
        /// Uses blur radius from COASTAL_EROSION_SLOPE_BLUR_RADIUS
        /// and approximates what the distortion map would show with current config settings.
        /// </summary>
        public TextCommandResult CmdCoastalMapOpacity(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.", null);
            }

            // Check if the feature is enabled
            if (!WatershedsConfigAccess.COASTAL_EROSION_SLOPE_ENABLED)
            {
                // Returns a success message rather than an error when the feature is off, so no
                // maps are read.
                return TextCommandResult.Success("Coastal Erosion slope is disabled in config.", null);
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z;

            // Convert to chunk coordinates
            var chunkCoordinate = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);
            // Region and chunk-in-region are derived exactly as in the ocean command, so both
            // commands read the same map cell for a given position.
            int regionChunkSize = MagicNum.ChunkRegionSizeInChunks;

            // Calculate region map coordinate
            MapCoordinate regionCoordinate = new MapCoordinate(
                chunkCoordinate.X / regionChunkSize,
                chunkCoordinate.Z / regionChunkSize
            );

            // Calculate block position within region
            MapCoordinate blockInRegionCoordinate = new MapCoordinate(
                chunkCoordinate.X % regionChunkSize,
                chunkCoordinate.Z % regionChunkSize
            );

            // Get coastal erosion map with configured blur
            int blurRadius = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_BLUR_RADIUS;
            int regionSize = watershedsMod.serverAPI.WorldManager.RegionSize;
            // Uses the configured coastal blur instead of a fixed one, with the same map scale as
            // the ocean map; "coastal" names the cached map.
            IntDataMap2D coastalMap = ThreadSafeRegionCache.GetRegionMap(
                regionCoordinate, 
                regionSize, 
                blurRadius, 
                TerraGenConfig.oceanMapScale, 
                watershedsMod.CoastalGenerator, 
                "coastal"
            );

            // Get corners
            RegionMapCorners corners = new RegionMapCorners(coastalMap, regionChunkSize, blockInRegionCoordinate);

            // Calculate position within chunk for BiLerp
            int blockInChunkX = playerX - chunkCoordinate.X * 32;
            int blockInChunkZ = playerZ - chunkCoordinate.Z * 32;

            // Step of 1/32 per block
            float step = 1f / 32f;
            // Same block-to-weight scaling as the ocean command: each block adds 1/32 toward the
            // +X and +Z corners.
            float coastalOpacity = GameMath.BiLerp(
                (float)corners.UpLeft, 
                (float)corners.UpRight, 
                (float)corners.BotLeft, 
                (float)corners.BotRight,
                blockInChunkX * step, 
                blockInChunkZ * step
            );

            // Convert to 0.0-1.0 for zone calculation
            float normalizedValue = coastalOpacity / 255f;

            // Interpret the value with config settings
            float lowerPercentile = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_COASTLINE_PERCENTILE;
            // Config values used only for the zone labels and the printed summary; the distortion
            // itself comes from CalcCoastalErosionSlopeDistortion.
            float liftPercentile = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_LIFT_PERCENTILE;
            float maxRaise = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_MAX_RAISING;
            float maxLower = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_MAX_LOWERING;

            string zoneDescription;
            // Zones are tested from the coast inward: with coastline 0.6 and lift 0.3, a value of
            // 0.7 is coastal, 0.45 transition, 0.1 inland fading and exactly 0 full raising. The
            // transition zone exists only when the coastline percentile is above the lift
            // percentile.
            if (normalizedValue >= lowerPercentile)
            {
                zoneDescription = $"Coastal zone (full lowering)";
            }
            else if (normalizedValue >= liftPercentile)
            {
                zoneDescription = $"Transition zone (lowering fading in)";
            }
            else if (normalizedValue > 0.0f)
            {
                zoneDescription = $"Inland zone (raising fading out)";
            }
            else
            {
                zoneDescription = "Inland (full raising)";
            }

            // Calculate what the distortion map would show at this position
            float rawDistortion = TerrainGenerationLib.CalcCoastalErosionSlopeDistortion(normalizedValue);

            // Calculate landform blacklist fade
            var (fadeValue, effectiveDistortion, fadeDebug) = GetCoastalBlacklistFadeoutAt(chunkCoordinate, blockInChunkX, blockInChunkZ, rawDistortion);

            // Negative distortion is labelled raising and positive lowering; exactly zero is
            // neutral.
            string distortionDescription = $"Coastal Distortion:\n" +
                                           $"  Distortion before blacklist: {rawDistortion:F1} blocks ({(rawDistortion < 0 ? "raising" : rawDistortion > 0 ? "lowering" : "neutral")})\n" +
                                           $"  Landform blacklist fadeout: {fadeValue * 100f:F0}%{fadeDebug}\n" +
                                           $"  Effective distortion: {effectiveDistortion:F1} blocks ({(effectiveDistortion < 0 ? "raising" : effectiveDistortion > 0 ? "lowering" : "neutral")})\n" +
                                           $"  Max lowering: {maxLower:F1} blocks\n" +
                                           $"  Max raising: {maxRaise:F1} blocks";

            // The zone is reported from the normalized value, e.g. 127.5/255 shows as 50.0%.
            string result = $"Coastal map at player position:\n" +
                           $"  World pos: X:{playerX}, Z:{playerZ}\n" +
                           $"  Coastal opacity: {coastalOpacity:F1}/255 ({normalizedValue * 100f:F1}%)\n" +
                           $"  Zone: {zoneDescription}\n" +
                           $"{distortionDescription}\n" +
                           $"Config:\n" +
                           $"  Blur: {blurRadius}, Max lower: {maxLower}, Max raise: {maxRaise}\n" +
                           $"  Lowering %: {lowerPercentile * 100f:F0}%, Lift %: {liftPercentile * 100f:F0}%";

            return TextCommandResult.Success(result, null);
        }

        /// <summary>
        /// Calculates the landform blacklist fadeout value at the given chunk-local position.
        /// Returns fadeout (0.0 = full erosion, 1.0 = no erosion), effective distortion, and debug suffix.
        /// </summary>
        private (float fadeoutValue, float effectiveDistortion, string debugInfo) GetCoastalBlacklistFadeoutAt(
            SmallChunkMapCoordinate chunkCoordinate,
            int blockInChunkX,
            int blockInChunkZ,
            float rawDistortion)
        {
            // When the terrain generator is not set, no fade is applied and the raw distortion is
            // returned with a note.
            var gen = watershedsMod.watershedsGenTerra;
            if (gen == null)
            {
                return (0f, rawDistortion, " (terrain generator not ready)");
            }

            try
            {
                // Builds a terrain context for this one chunk from the generator's region sizes,
                // landform maps, landforms and octave count, so the fade comes from the same
                // landform data terrain generation reads.
                TerrainGenerationLib.TerrainGenerationContext terrainContext = TerrainGenerationLib.CreateTerrainGenerationContext(
                    chunkCoordinate,
                    gen.RegionChunkSize,
                    gen.RegionSize,
                    gen.LandformMapByRegion,
                    gen.RegionMapSize,
                    gen.landforms,
                    gen.NumberOfOctaves,
                    32,
                    false
                );

                MapCoordinate blockCoord = new MapCoordinate(blockInChunkX, blockInChunkZ);
                // Weight of coastal-blacklisted landforms at this block, read as the fadeout: 0
                // keeps full erosion, 1 removes it.
                float fadeoutValue = TerrainGenerationLib.GetCoastalBlacklistedLandformWeight(terrainContext, blockCoord);

                // Effective distortion scales by one minus the fade: raw 8 with fade 0.25 gives 6.
                return (fadeoutValue, rawDistortion * (1f - fadeoutValue), string.Empty);
            }
            catch (Exception ex)
            {
                // Any failure falls back to no fade with the exception message appended, so the
                // coastal report is still produced.
                return (0f, rawDistortion, $" (unavailable: {ex.Message})");
            }
        }
        
        /// <summary>
        /// Regenerates the climate map for all loaded regions.
        /// This updates the in-memory climate map data without touching terrain blocks.
        /// Use /wgen regen after this to fully regenerate terrain.
        /// Usage: /watersheds climateregen
        /// </summary>
        public TextCommandResult CmdRegenerateAllClimateMaps(TextCommandCallingArgs args)
        {
            bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
            if (!isAdmin)
            {
                return TextCommandResult.Success("This command is for admins only.");
            }

            // Null when the maps mod object or its climate generator is not set yet; the command
            // stops before touching any region.
            var climateGen = watershedsMod.watershedsGenMaps?.climateGen;
            if (climateGen == null)
            {
                return TextCommandResult.Error("Climate generator not initialized. WatershedsGenMaps may not have run InitWorldGen yet.");
            }

            int regionSize = watershedsMod.serverAPI.WorldManager.RegionSize;
            // Padding added on every side of each region's climate map.
            int blur = 2;
            // Climate cells per region side: a region size of 512 with a scale of 32 gives 16, so
            // each region requests 20 by 20 cells including the padding.
            int climateMapSize = regionSize / TerraGenConfig.climateMapScale;

            // Get loaded map regions from world manager
            var loadedRegions = watershedsMod.serverAPI.WorldManager.AllLoadedMapRegions;
            // Only regions loaded at this moment are updated; unloaded regions keep their stored
            // climate.
            if (loadedRegions == null || loadedRegions.Count == 0)
            {
                return TextCommandResult.Error("No map regions are currently loaded.");
            }

            int regenerated = 0;
            int failed = 0;

            // Each region is handled on its own, so one failure is counted and logged and the rest
            // still run.
            foreach (var kvp in loadedRegions)
            {
                long regionIndex = kvp.Key;
                IMapRegion mapRegion = kvp.Value;

                if (mapRegion == null)
                {
                    failed++;
                    continue;
                }

                // Converts the dictionary key to region X and Z, which place the region's block of
                // cells in the climate layer.
                Vec3i regionPos = watershedsMod.serverAPI.WorldManager.MapRegionPosFromIndex2D(regionIndex);
                int rx = regionPos.X;
                int rz = regionPos.Z;

                try
                {
                    int[] climateData;
                    // Only one GenLayer call from this command runs at a time on the generator,
                    // and it also excludes any other code that locks the same object.
                    lock (climateGen)
                    {
                        // The requested rectangle starts blur cells before the region and is
                        // widened by twice the blur, e.g. region X 3 with 16 cells starts at 46
                        // and spans 20.
                        climateData = climateGen.GenLayer(
                            rx * climateMapSize - blur,
                            rz * climateMapSize - blur,
                            climateMapSize + 2 * blur,
                            climateMapSize + 2 * blur
                        );
                    }

                    // Data, size and both paddings are set together so that the size and paddings
                    // describe the new array.
                    mapRegion.ClimateMap.Data = climateData;
                    mapRegion.ClimateMap.Size = climateMapSize + 2 * blur;
                    mapRegion.ClimateMap.TopLeftPadding = blur;
                    mapRegion.ClimateMap.BottomRightPadding = blur;
                    // Marks the region so the new climate is saved along with it.
                    mapRegion.DirtyForSaving = true;
                    regenerated++;
                }
                catch (Exception ex)
                {
                    // The failure is logged per region and counted; the loop goes on to the next
                    // region.
                    watershedsMod.serverAPI.Logger.Warning($"Failed to regenerate climate for region ({rx}, {rz}): {ex.Message}");
                    failed++;
                }
            }

            string result = $"Climate maps regenerated for {regenerated} loaded regions.";
            if (failed > 0)
            {
                result += $"\n{failed} regions failed to update.";
            }
            result += "\n\nNote: Existing terrain blocks are unchanged.\n" +
                      "Immediate effects on:\n" +
                      "  - Player body temperature\n" +
                      "  - Crop growth rates\n" +
                      "  - Beehive activity\n" +
                      "  - Ice/snow melting (random ticks)\n" +
                      "  - Entity spawn conditions\n\n" +
                      "Use /wgen regen to also regenerate terrain.";

            return TextCommandResult.Success(result);
        }

        /// <summary>
        /// Debug command to query the river chunk cache at the player's current chunk position.
        /// Usage: /watersheds riverchunk
        /// </summary>
        public TextCommandResult CmdRiverChunk(TextCommandCallingArgs args)
        {
            // Every query below goes through RiversCompatibility, so the command stops when the
            // rivers mod is absent.
            if (!WatershedsMod.IsRiversLoaded)
            {
                return TextCommandResult.Error("Rivers mod is not loaded.");
            }

            Vintagestory.API.Common.Entities.EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int playerX = (int)playerPos.X;
            int playerZ = (int)playerPos.Z;

            SmallChunkMapCoordinate chunkCoord = Mapping.WorldToMapChunkCoordinate(playerX, playerZ);

            // Diagnostics combine the cached river flag with a spatial segment query for the same
            // chunk.
            RiversCompatibility.RiverChunkDiagnostics diagnostics = RiversCompatibility.GetRiverDiagnostics(chunkCoord.X, chunkCoord.Z);

            string info = $"River chunk info at X:{chunkCoord.X}, Z:{chunkCoord.Z}\n";
            info += $"  Has river (cached): {diagnostics.HasRiver}\n";
            info += $"  Has segments (spatial query): {diagnostics.HasSegments}\n";
            // Node counts, width and stream length are shown only when segments were found near
            // the chunk.
            if (diagnostics.HasSegments)
            {
                info += $"  Segments near chunk: {diagnostics.SegmentCount}\n";
                info += $"  River total nodes: {diagnostics.TotalNodes}\n";
                info += $"  Downstream: {diagnostics.DownstreamNodes} nodes (~{diagnostics.DownstreamChunks} chunks)\n";
                info += $"  Upstream: {diagnostics.UpstreamNodes} nodes (~{diagnostics.UpstreamChunks} chunks)\n";

                float width = RiversCompatibility.GetRiverWidthAtChunk(chunkCoord.X, chunkCoord.Z);
                int maxStreamLength = RiversCompatibility.MaxStreamLengthForRiverDrainChunk(chunkCoord.X, chunkCoord.Z);
                info += $"  River width at chunk: {width:F1} blocks\n";
                info += $"  Max stream length for this width: {maxStreamLength} chunks";
            }
            else
            {
                info += "  No river segments found near this chunk.";
            }

            return TextCommandResult.Success(info);
        }

        /// <summary>
        /// Debug command to show why rivers aren't being carved at the player's position.
        /// Displays river compact data, carve thresholds, and block state at player Y.
        /// Usage: /watersheds riverblockdebug
        /// </summary>
        public TextCommandResult CmdRiverBlockDebug(TextCommandCallingArgs args)
        {
            if (!WatershedsMod.IsRiversLoaded)
            {
                return TextCommandResult.Error("Rivers mod is not loaded.");
            }
            // The pattern match gives a server API for the world, block accessor and map height
            // reads below.
            if (watershedsMod.api is not ICoreServerAPI sapi)
            {
                return TextCommandResult.Error("Server API not available.");
            }

            EntityPos playerPos = args.Caller.Player.Entity.Pos;
            int worldX = (int)playerPos.X;
            int worldZ = (int)playerPos.Z;
            int playerY = (int)playerPos.Y;

            // Chunk and local position by plain division and remainder by 32, with no separate
            // handling of negative coordinates.
            int chunkX = worldX / 32;
            int chunkZ = worldZ / 32;
            int localX = worldX % 32;
            int localZ = worldZ % 32;
            // Row-major column index, Z row of 32 then X, used for the cached influence, moddata
            // and height maps alike.
            int mapIndex = localZ * 32 + localX;

            int mapSizeY = sapi.WorldManager.MapSizeY;
            int seaLevel = WatershedsMod.SeaLevel;

            string output = $"=== River Block Debug at X:{worldX}, Z:{worldZ} (Player Y:{playerY}) ===\n";
            output += $"Chunk: X:{chunkX}, Z:{chunkZ} | Local: X:{localX}, Z:{localZ} | MapIndex: {mapIndex}\n";
            output += $"SeaLevel: {seaLevel} | MapSizeY: {mapSizeY}\n\n";

            // 1. Query spatial index directly (live, not cached)
            output += "--- Spatial Query (live computation) ---\n";
            // Computed live from the spatial data, so it can be set beside the cached values taken
            // at terrain generation.
            RiverTerrainInfluence liveInfluence = RiversCompatibility.GetRiverTerrainInfluenceAtWorldPosition(worldX, worldZ);
            output += $"  RiverLerp: {liveInfluence.RiverLerp:F6}\n";
            output += $"  IsInsideChannel: {liveInfluence.IsInsideChannel}\n";
            output += $"  BankFactor: {liveInfluence.BankFactor:F6}\n\n";

            // 2. Check cached river influence from the chunk's data
            output += "--- Cached Chunk River Data (from terrain gen) ---\n";
            RiverColumnInfluence[] cachedData = RiversCompatibility.GetCachedRiverInfluence(chunkX, chunkZ);
            // The length check keeps a short or missing cache from throwing; either case falls to
            // the not-found lines.
            if (cachedData != null && mapIndex < cachedData.Length)
            {
                RiverColumnInfluence ci = cachedData[mapIndex];
                output += $"  RiverDistance: {ci.RiverDistance:F4}\n";
                output += $"  BankFactor: {ci.BankFactor:F6}\n";
                output += $"  RiverLerp: {ci.RiverLerp:F6}\n";
                output += $"  FlowVector: ({ci.FlowVectorX:F4}, {ci.FlowVectorZ:F4})\n";

                // 3. Calculate carve thresholds
                output += "\n--- Carve Range (ShouldBeCarved) ---\n";
                // Range derived here for display: with map height 256, sea level 110 and bank
                // factor 0.05, 146 times 0.05 is 7.3, truncated to 7, giving 103 to 117.
                int aboveSeaLevel = mapSizeY - seaLevel;
                int bankFactorBlocks = (int)(ci.BankFactor * aboveSeaLevel);
                int carveBottom = seaLevel - bankFactorBlocks;
                int carveTop = seaLevel + bankFactorBlocks;
                output += $"  aboveSeaLevel (mapSizeY - seaLevel): {aboveSeaLevel}\n";
                output += $"  bankFactorBlocks (BankFactor * aboveSeaLevel): {bankFactorBlocks}\n";
                output += $"  Carve bottom (seaLevel - bankFactorBlocks): {carveBottom}\n";
                output += $"  Carve top (seaLevel + bankFactorBlocks): {carveTop}\n";
                output += $"  Inside channel (RiverDistance <= 0): {ci.RiverDistance <= 0}\n";

                // Check at various Y positions
                output += "\n--- ShouldBeCarved at key Y positions ---\n";
                // The listed Y range is the derived range widened by 5 each way and clamped to
                // 1..mapSizeY-2.
                int rangeLow = Math.Max(1, carveBottom - 5);
                int rangeHigh = Math.Min(mapSizeY - 2, carveTop + 5);
                for (int y = rangeLow; y <= rangeHigh; y++)
                {
                    // Each verdict comes from ShouldBeCarved itself, so it can be compared with
                    // the derived range above.
                    bool carved = RiversCompatibility.ShouldBeCarved(ci, y, seaLevel, mapSizeY);
                    string marker = y == playerY ? " <-- player" : "";
                    string seaMarker = y == seaLevel ? " [SEA LEVEL]" : "";
                    output += $"  Y={y}: {(carved ? "CARVE" : "skip")}{marker}{seaMarker}\n";
                }
            }
            else
            {
                output += "  No cached river influence found for this chunk.\n";
                output += "  (Chunk may not have been generated with river compat enabled)\n";
            }

            // 4. Check chunk moddata (riverDistance ushort array written during terrain gen)
            output += "\n--- Chunk Moddata (riverDistance) ---\n";
            // Reads the chunk at vertical index 0; a missing chunk or map chunk is reported as not
            // loaded.
            IWorldChunk serverChunk = sapi.World.BlockAccessor.GetChunk(chunkX, 0, chunkZ);
            if (serverChunk?.MapChunk != null)
            {
                // The moddata is read as a ushort array; null and a short array are told apart in
                // the output.
                ushort[] riverMod = serverChunk.MapChunk.GetModdata<ushort[]>("riverDistance");
                if (riverMod != null && mapIndex < riverMod.Length)
                {
                    output += $"  riverDistance[{mapIndex}]: {riverMod[mapIndex]}\n";
                }
                else
                {
                    output += $"  riverDistance moddata: {(riverMod == null ? "NOT SET" : "set but index out of range")}\n";
                }

                // Also check WorldGenTerrainHeightMap (terrain height before carving)
                if (mapIndex < serverChunk.MapChunk.WorldGenTerrainHeightMap.Length)
                {
                    // Both height maps are read at the same index, with only the terrain height
                    // map's length checked first.
                    output += $"  WorldGenTerrainHeightMap: {serverChunk.MapChunk.WorldGenTerrainHeightMap[mapIndex]}\n";
                    output += $"  RainHeightMap: {serverChunk.MapChunk.RainHeightMap[mapIndex]}\n";
                }
            }
            else
            {
                output += "  Chunk not loaded.\n";
            }

            // 5. Check actual blocks at player Y and around sea level
            output += "\n--- Actual Blocks (around player Y) ---\n";
            IBlockAccessor blockAccessor = sapi.World.BlockAccessor;
            // Scans 10 blocks above and below the player, clamped to 1..mapSizeY-2.
            int scanLow = Math.Max(1, playerY - 10);
            int scanHigh = Math.Min(mapSizeY - 2, playerY + 10);
            BlockPos blockPos = new BlockPos(worldX, 0, worldZ);

            // Runs from top to bottom so the listing reads like a vertical section of the column.
            for (int y = scanHigh; y >= scanLow; y--)
            {
                // One BlockPos is reused and only its Y changes, so the loop makes no new position
                // per row.
                blockPos.Y = y;
                Block block = blockAccessor.GetBlock(blockPos);
                // The fluid layer is read separately, so water sharing a position with a solid or
                // air block still shows.
                Block fluidBlock = blockAccessor.GetBlock(blockPos, BlockLayersAccess.Fluid);
                // Block id 0 is shown as air; a block without a code shows a question mark.
                string blockName = block.Id != 0 ? $"{block.Code?.ToShortString() ?? "?"} (id:{block.Id})" : "air";
                string fluidName = (fluidBlock != null && fluidBlock.Id != 0) ? $" | fluid: {fluidBlock.Code?.ToShortString() ?? "?"}" : "";
                string playerMarker = y == playerY ? " <-- player" : "";
                string seaMarker = y == seaLevel ? " [SEA LEVEL]" : "";
                output += $"  Y={y}: {blockName}{fluidName}{playerMarker}{seaMarker}\n";
            }

            return TextCommandResult.Success(output);
        }
    }
}
