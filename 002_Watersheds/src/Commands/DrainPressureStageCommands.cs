/*
 * Builds text reports for admin commands that show how the map chunk under the player drains, at
 * small, large or massive scale. Each public command first checks privilege. It then derives the
 * chunk coordinate at its scale, always starting from the small coordinate and converting upward,
 * and looks that chunk up in the shared chunk storage. The result goes to BuildDrainReport, which
 * adds the persisted and effective type and stream-drain detail when a LAND chunk is promoted
 * across scales. It finishes with an ocean-map check and the closest-drain data. Everything here
 * only reads storage and the ocean generator; no chunk is changed.
 */
using Vintagestory.API.Common;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.Commands
{
    public class DrainPressureStageCommands
    {
        /// <summary>
        /// Mod instance whose watershedGeneration.chunkStorage is read by every lookup and by the
        /// report helpers.
        /// </summary>
        private WatershedsMod watershedsMod;

        public DrainPressureStageCommands(WatershedsMod watershedsMod)
        {
            this.watershedsMod = watershedsMod;
        }

        public TextCommandResult CmdChunkDisplayDrainInfoSmall(TextCommandCallingArgs args)
        {
            // A caller without the privilege gets a Success result carrying a refusal message, so
            // the command never reports an error to the game.
            if (!HasAdminPrivilege(args)) return TextCommandResult.Success("This command is for admins only.");
            (int worldX, int worldZ) = PlayerBlockPosition(args);

            SmallChunkMapCoordinate chunk = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
            // A chunk that is not in memory comes back as null. Then stored?.Type is also null,
            // and BuildDrainReport prints the not-in-memory line.
            SmallWatershedChunk? stored = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunk.X, chunk.Z));

            return TextCommandResult.Success(BuildDrainReport(ChunkScale.Small, chunk.X, chunk.Z,
                chunk.GetCenterWorldCoordinate(), stored?.Type, stored));
        }

        public TextCommandResult CmdChunkDisplayDrainInfoLarge(TextCommandCallingArgs args)
        {
            if (!HasAdminPrivilege(args)) return TextCommandResult.Success("This command is for admins only.");
            (int worldX, int worldZ) = PlayerBlockPosition(args);

            // The large coordinate is derived from the small one, so it follows the same
            // conversion chain as the small command.
            LargeChunkMapCoordinate chunk = Mapping.WorldToMapChunkCoordinate(worldX, worldZ).ToLargeChunkCoordinate();
            LargeWatershedChunk? stored = watershedsMod.watershedGeneration.chunkStorage.GetLarge((chunk.X, chunk.Z));

            return TextCommandResult.Success(BuildDrainReport(ChunkScale.Large, chunk.X, chunk.Z,
                chunk.GetCenterWorldCoordinate(), stored?.Type, stored));
        }

        public TextCommandResult CmdChunkDisplayDrainInfoMassive(TextCommandCallingArgs args)
        {
            if (!HasAdminPrivilege(args)) return TextCommandResult.Success("This command is for admins only.");
            (int worldX, int worldZ) = PlayerBlockPosition(args);

            // The massive coordinate is derived through the large one, so all three scales agree
            // on which chunk contains the player.
            MassiveChunkMapCoordinate chunk = Mapping.WorldToMapChunkCoordinate(worldX, worldZ)
                .ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
            MassiveWatershedChunk? stored = watershedsMod.watershedGeneration.chunkStorage.GetMassive((chunk.X, chunk.Z));

            return TextCommandResult.Success(BuildDrainReport(ChunkScale.Massive, chunk.X, chunk.Z,
                chunk.GetCenterWorldCoordinate(), stored?.Type, stored));
        }

        private static bool HasAdminPrivilege(TextCommandCallingArgs args)
            => args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");

        /// <summary>
        /// The casts truncate toward zero, so a player at X = -0.5 maps to block 0, not -1.
        /// </summary>
        private static (int worldX, int worldZ) PlayerBlockPosition(TextCommandCallingArgs args)
        {
            Vintagestory.API.Common.Entities.EntityPos pos = args.Caller.Player.Entity.Pos;
            return ((int)pos.X, (int)pos.Z);
        }

        /// <summary>
        /// Writes the header, then returns early when rawType is null. Otherwise it computes the
        /// effective type and picks one of three drain explanations. The ocean-map and
        /// closest-drain sections are appended for every chunk that was found.
        /// </summary>
        private string BuildDrainReport(ChunkScale scale, int chunkX, int chunkZ,
            WorldMapCoordinate worldCentre, ChunkType? rawType, WatershedChunk? chunk)
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine(
                $"Drain info [{scale}] for chunk X:{chunkX}, Z:{chunkZ} (world centre {worldCentre.X}, {worldCentre.Z}):");

            // rawType is null exactly when no chunk was found, so returning here keeps the later
            // code from reading a null chunk.
            if (!rawType.HasValue)
            {
                report.AppendLine("  Chunk not in memory (not yet generated, or evicted).");
                return report.ToString();
            }

            report.AppendLine($"  Persisted type: {rawType.Value}");

            if (chunk is MassiveWatershedChunk massive)
                report.AppendLine($"  Ocean drain flag: {massive.IsOceanDrain}");

            WatershedChunkStorage storage = watershedsMod.watershedGeneration.chunkStorage;
            // The effective type can differ from the persisted one because GetEffectiveType also
            // consults other scales in storage, not just this chunk.
            ChunkType effective = CrossScaleStreamDrains.GetEffectiveType(rawType.Value, chunkX, chunkZ, scale, storage);
            report.AppendLine($"  Effective type: {effective}");

            // Only a chunk persisted as LAND but effectively STREAM_DRAIN gets the cross-scale
            // detail; every other combination is judged by effective.IsDrainType().
            if (rawType.Value == ChunkType.LAND && effective == ChunkType.STREAM_DRAIN)
            {
                AppendCrossScaleStreamDrainDetail(report, scale, chunkX, chunkZ, worldCentre, storage);
            }
            else if (effective.IsDrainType())
            {
                report.AppendLine("  This chunk drains on its own (ocean/lake/river) - not a cross-scale stream drain.");
            }
            else
            {
                report.AppendLine("  Not a drain.");
            }

            AppendOceanMapDiagnostic(report, scale, chunkX, chunkZ);
            AppendClosestDrainPressureInfo(report, chunk);

            return report.ToString();
        }

        private static void AppendOceanMapDiagnostic(System.Text.StringBuilder report,
            ChunkScale scale, int chunkX, int chunkZ)
        {
            // Read through the static WatershedsMod.Instance rather than watershedsMod; a null instance or
            // generator prints the unavailable line and skips the section.
            Vintagestory.ServerMods.MapLayerBase? oceanGen = WatershedsMod.Instance?.OceanDepthGenerator;
            if (oceanGen is null)
            {
                report.AppendLine("  Ocean map: depth generator unavailable.");
                return;
            }

            // Compared with opacity values on the 0-255 scale printed below.
            int threshold = Config.WatershedsConfigAccess.DRAIN_DETECTION_OCEAN_OPACITY_THRESHOLD;

            // Massive always uses the coarse raw-layer check.
            if (scale == ChunkScale.Massive)
            {
                AppendMassiveOceanDiagnostic(report, oceanGen, chunkX, chunkZ);
                return;
            }

            // With that mod loaded, Small and Large report the fast path as disabled before any
            // sampling; Massive was already handled above.
            if (WatershedsMod.IsWilderlandsSeaLevelLoaded)
            {
                report.AppendLine("  Ocean fast-path: DISABLED (Wilderlands Sea Level loaded) - terrain is always sampled.");
                return;
            }

            // Small/Large use the blurred-opacity fast-path (Mapping.SampleOceanOpacity).
            if (scale == ChunkScale.Small)
            {
                // Small chunks are judged on a single sample at the chunk centre, and the raw
                // pre-blur value is shown beside it.
                WorldMapCoordinate centre = new SmallChunkMapCoordinate(chunkX, chunkZ).GetCenterWorldCoordinate();
                float opacity = Mapping.SampleOceanOpacity(centre.X, centre.Z);
                AppendFastPathVerdict(report, opacity >= threshold,
                    $"  Ocean map (blurred opacity at chunk centre): {opacity:F1} of 255 " +
                    $"(raw pre-blur bit: {RawOceanBit(oceanGen, centre.X, centre.Z)}).",
                    $"centre at least {threshold}");
                return;
            }

            // Large: the minimum over the footprint (corners + centre).
            int chunkSize = 64;
            // Example with chunkX = 2 and a width of 64: start 128, end 191 and centre 160, so the
            // samples sit at the four corners and the middle.
            int chunkStartX = chunkX * chunkSize, chunkStartZ = chunkZ * chunkSize;
            int chunkEndX = chunkStartX + chunkSize - 1, chunkEndZ = chunkStartZ + chunkSize - 1;
            int centreX = chunkStartX + chunkSize / 2, centreZ = chunkStartZ + chunkSize / 2;

            (int X, int Z)[] samplePoints = new (int, int)[]
            {
                (chunkStartX, chunkStartZ), (chunkEndX, chunkStartZ),
                (chunkStartX, chunkEndZ), (chunkEndX, chunkEndZ),
                (centreX, centreZ),
            };

            // Starts at float.MaxValue so the first sample always replaces it; samplePoints always
            // holds five entries, so MaxValue is never printed.
            float minOpacity = float.MaxValue;
            foreach ((int sampleX, int sampleZ) in samplePoints)
                minOpacity = System.Math.Min(minOpacity, Mapping.SampleOceanOpacity(sampleX, sampleZ));

            // The fast path fires only if the least opaque of the five points meets the threshold,
            // so one shallow corner is enough to turn it off.
            AppendFastPathVerdict(report, minOpacity >= threshold,
                $"  Ocean map (blurred opacity, min over footprint corners+centre): {minOpacity:F1} of 255.",
                $"all at least {threshold}");
        }

        /// <summary>
        /// Prints the value line, then a verdict whose wording depends on fires: stamped without
        /// terrain sampling, or sampled normally.
        /// </summary>
        private static void AppendFastPathVerdict(System.Text.StringBuilder report, bool fires,
            string valueLine, string rule)
        {
            report.AppendLine(valueLine);
            report.AppendLine(
                $"      Ocean fast-path ({rule}): {fires}" +
                (fires ? " - chunk stamped DRAIN at height 1 WITHOUT sampling terrain."
                       : " - terrain is sampled normally, so any DRAIN here came from a real below-sea-level height."));
        }

        /// <summary>Raw, un-blurred ocean-map value at the given world position, or -1 if none was returned.</summary>
        private static int RawOceanBit(Vintagestory.ServerMods.MapLayerBase oceanGen, int worldX, int worldZ)
        {
            // World coordinates are integer-divided by the ocean map scale to get a map cell; for
            // example, if the scale were 32, world X 100 would fall in cell 3.
            int scale = Vintagestory.ServerMods.TerraGenConfig.oceanMapScale;
            int[]? values;
            // The lock on the generator object serialises this GenLayer call with any other code
            // that locks the same generator.
            lock (oceanGen) values = oceanGen.GenLayer(worldX / scale, worldZ / scale, 1, 1);
            // -1 lies outside the 0-255 range, so it cannot be mistaken for a real map value.
            return values is { Length: > 0 } ? values[0] : -1;
        }

        private static void AppendMassiveOceanDiagnostic(System.Text.StringBuilder report,
            Vintagestory.ServerMods.MapLayerBase oceanGen, int chunkX, int chunkZ)
        {
            int scale = Vintagestory.ServerMods.TerraGenConfig.oceanMapScale;
            // The massive chunk is treated as 128 units wide. For example, if the scale were 32,
            // the box would start at chunkX * 4 and span 4 cells.
            int boxX1 = (chunkX * 128) / scale, boxZ1 = (chunkZ * 128) / scale;
            // Clamped to at least 1, so a scale above 128 still requests one sample instead of an
            // empty box.
            int sampleSize = System.Math.Max(1, 128 / scale);

            int[]? values;
            lock (oceanGen) values = oceanGen.GenLayer(boxX1, boxZ1, sampleSize, sampleSize);
            // A null or empty result prints a line and returns, so min and max are never reported
            // from their starting sentinels.
            if (values is null || values.Length == 0)
            {
                report.AppendLine("  Ocean map: no samples returned.");
                return;
            }

            int min = int.MaxValue, max = int.MinValue;
            foreach (int value in values)
            {
                if (value < min) min = value;
                if (value > max) max = value;
            }

            report.AppendLine($"  Ocean map (raw): scale {scale}, {sampleSize}x{sampleSize} sample(s), min {min}, max {max} of 255.");
            // Only ever sets the ocean-drain flag - the DRAIN type itself is decided by sampled terrain height.
            report.AppendLine($"      IsDrainInOcean (1 or more anywhere): {max >= 1} - only sets the ocean-drain flag; the DRAIN type is decided by sampled terrain height.");
        }

        /// <summary>
        /// Asks storage again for the stream-drain info and prints the parent stream and connection
        /// point. It then measures how far the point lies from this chunk's centre and flags the
        /// marking when that distance exceeds one chunk width.
        /// </summary>
        private void AppendCrossScaleStreamDrainDetail(System.Text.StringBuilder report, ChunkScale scale,
            int chunkX, int chunkZ, WorldMapCoordinate worldCentre, WatershedChunkStorage storage)
        {
            StreamDrainInfo? drainInfo = CrossScaleStreamDrains.GetStreamDrainInfo(chunkX, chunkZ, scale, storage);
            if (!drainInfo.HasValue)
            {
                // GetEffectiveType and GetStreamDrainInfo are separate lookups, so the info can
                // resolve null even though the effective type was STREAM_DRAIN.
                report.AppendLine("  Effective STREAM_DRAIN, but StreamDrainInfo now resolves null (parent unsettled or evicted).");
                return;
            }

            StreamDrainInfo info = drainInfo.Value;
            report.AppendLine("  Marked STREAM_DRAIN by a larger-scale stream's centerline:");
            report.AppendLine($"      Parent: {info.ParentScale} stream at drain ({info.ParentDrain.Item1}, {info.ParentDrain.Item2})");
            report.AppendLine($"      Connection curve point: #{info.ConnectionCurvePointIndex} of {info.ParentCurvePointCount}");

            WorldMapCoordinate? connectionCentre = ResolveConnectionCurvePointWorld(info, storage);
            if (!connectionCentre.HasValue)
            {
                report.AppendLine("      Connection curve point world position: unavailable (parent map evicted).");
                return;
            }

            // Chebyshev distance, the larger of the two axis gaps. Example: centre (100, 100) and
            // point (130, 90) give max(30, 10) = 30 blocks.
            int worldDistance = System.Math.Max(
                System.Math.Abs(connectionCentre.Value.X - worldCentre.X),
                System.Math.Abs(connectionCentre.Value.Z - worldCentre.Z));
            int chunkBlockSize = scale.BlockSize();

            report.AppendLine($"      Connection curve point world position: ({connectionCentre.Value.X}, {connectionCentre.Value.Z})");
            report.AppendLine($"      Distance chunk-centre to curve point: {worldDistance} blocks (chunk is {chunkBlockSize} blocks wide)");
            // The warning fires only when the distance is strictly greater than one chunk width; a
            // point exactly one width away passes.
            if (worldDistance > chunkBlockSize)
            {
                report.AppendLine(
                    $"      SPURIOUS: the connecting curve point is more than one chunk ({chunkBlockSize} blocks) from this cell - the centerline marking is stale or mis-mapped.");
            }
        }

        /// <summary>
        /// Resolves the connection curve point's world position from the parent stream map
        /// cached in storage, or null if the map or point is unavailable.
        /// </summary>
        private static WorldMapCoordinate? ResolveConnectionCurvePointWorld(StreamDrainInfo drainInfo, WatershedChunkStorage storage)
        {
            // An index below zero or past the curve's end yields null instead of throwing.
            int connectionIndex = drainInfo.ConnectionCurvePointIndex;

            if (drainInfo.ParentScale == ChunkScale.Massive)
            {
                // .Result blocks the command's thread until the cached stream-map task completes.
                MainStreamMap<MassiveChunkMapCoordinate>? parentMap =
                    storage.GetCachedMassiveStreamMapAsync(drainInfo.ParentDrain).Result?.MainStreamOfStreamSystem;
                System.Numerics.Vector2[]? curvePoints = parentMap?.CurvePoints;
                if (curvePoints is null || connectionIndex < 0 || connectionIndex >= curvePoints.Length)
                    return null;

                System.Numerics.Vector2 curvePoint = curvePoints[connectionIndex];
                // Curve points are truncated to whole pixels before the transform. The ! is safe
                // because non-null curvePoints implies a non-null parentMap.
                return parentMap!.CoordinateTransformer.PixelToWorldCoordinate(
                    new PixelMapCoordinate((int)curvePoint.X, (int)curvePoint.Y));
            }

            // Otherwise the parent is a large-scale stream.
            MainStreamMap<LargeChunkMapCoordinate>? parentLargeMap =
                storage.GetCachedLargeStreamMapAsync(drainInfo.ParentDrain).Result?.MainStreamOfStreamSystem;
            // Same lookup as the massive branch, but reads the large-scale cached map for
            // ParentDrain.
            System.Numerics.Vector2[]? parentLargeCurvePoints = parentLargeMap?.CurvePoints;
            if (parentLargeCurvePoints is null || connectionIndex < 0 || connectionIndex >= parentLargeCurvePoints.Length)
                return null;

            System.Numerics.Vector2 largeCurvePoint = parentLargeCurvePoints[connectionIndex];
            return parentLargeMap!.CoordinateTransformer.PixelToWorldCoordinate(
                new PixelMapCoordinate((int)largeCurvePoint.X, (int)largeCurvePoint.Y));
        }

        private static void AppendClosestDrainPressureInfo(System.Text.StringBuilder report, WatershedChunk? chunk)
        {
            // Returns silently when there is no chunk, no drain-pressure data or no closest drain;
            // comparing with != true also covers a null DrainPressureData.
            if (chunk is null || chunk.DrainPressureData?.ClosestDrainChunk.HasValue != true) return;

            WorldGen.WatershedGenerationPipeline.DrainPressureStages.ClosestDrainChunk closestDrain = chunk.DrainPressureData.ClosestDrainChunk.Value;
            report.AppendLine(
                $"  Closest known drain chunk: X:{closestDrain.Coordinate.X}, Z:{closestDrain.Coordinate.Z} " +
                $"({closestDrain.DistanceAway} chunks away; searched up to {chunk.DrainPressureData.ChunkDistanceSearchedForNearbyDrain} chunks).");

            // Compare this chunk's own down-slope with the flow implied by reaching its nearest drain.
            if (chunk.DrainPressureData.DrainchunkPressureFlowStage != null &&
                chunk.TerrainSampleStage != null)
            {
                report.AppendLine(
                    $"  Slope angle: {chunk.TerrainSampleStage.Slope.DegreesAngle}; " +
                    $"drain-pressure angle: {chunk.DrainPressureData.DrainchunkPressureFlowStage.Slope.DegreesAngle}");
            }
        }
    }
}
