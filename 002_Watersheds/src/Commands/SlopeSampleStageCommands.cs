/*
 * Admin-only chat command handlers that inspect the watershed pipeline at the caller's position
 * and return what they find as chat text. They convert the player's block position into small,
 * large or massive chunk coordinates, run the matching raw slope sampler or the multi-resolution
 * slope calculator, and report angle, magnitude, height range and roughness against the threshold
 * for that scale. Other handlers ask the terrain generator for pre-watersheds and post-stream
 * column heights, list the sample positions used for a chunk's height sampling, or draw a slope
 * debug bitmap. The last handler rebuilds the whole column terrain calculation, from stream
 * influence through landform thresholds to per-octave noise, and prints each intermediate value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.DebugMaps;
using Watersheds.Patches;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Massive;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;

namespace Watersheds.Commands;

/// <summary>
/// Every handler repeats the same admin check and the same truncating cast of the player's X and Z,
/// so a change to either must be made in each method.
/// </summary>
public class SlopeSampleStageCommands
{
    private readonly WatershedsMod watershedsMod;

    public SlopeSampleStageCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }

    /// <summary>
    /// Shows a relative slopemap where arrows tell which direction the terrain slopes in to. A white arrow indicates an unusable slope vector.
    /// </summary>
    public TextCommandResult CmdWatershedMap(TextCommandCallingArgs args)
    {
        // Either privilege is enough. Other callers get a success result carrying a refusal text,
        // and the command does no work.
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        //IRONIC: Statically cast it to ints, lose precision
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        // This layer is built from the terrain sampler, not from the watershed generation object
        // that the stream path layers use.
        MapLayerDebugSmallChunkSlopes debugMapLayer = new(watershedsMod.api.World.Seed, watershedsMod.serverAPI, watershedsMod.terrainSampler);

        // A static flag that is set before drawing and stays set for later noise and map layer
        // use.
        NoiseBase.Debug = true;

        DebugDrawMode debugDrawMode = DebugDrawMode.RGB;
        int resolutionInPixels = WatershedsConfigAccess.DEBUG_MAP_RESOLUTION_IN_PIXELS;
        // The bitmap is named slopemap and centred on the player. The chat reply is an empty
        // success message.
        debugMapLayer.DebugDrawBitmap(debugDrawMode, startX, startZ, resolutionInPixels, "slopemap");

        return TextCommandResult.Success("");
    }

    /// <summary>
    /// Debug command to check raw slope vector (no smoothing) for the small chunk containing the player.
    /// </summary>
    public TextCommandResult CmdSmallChunkGenRawSlopeInfo(TextCommandCallingArgs args)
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

        // Maps the block column to the small chunk that contains it. The reply prints this chunk
        // index, not block coordinates.
        SmallChunkMapCoordinate chunkCoord = startX.WorldToMapChunkCoordinate(startZ);

        // Returns the unsmoothed slope for this single chunk together with the roughness measures
        // that decide whether a stream may path through it.
        RawSlopeGenerationResult result = SmallSlopeSampleStage.TryGenerateRawChunkSlope(chunkCoord, watershedsMod.terrainSampler!).Value;
        Slope slope = result.ChunkSlope;

        string roughnessMessage;
        // IsTerrainRough alone picks the message. The RMSE and the small-chunk threshold are
        // printed beside it so the decision can be checked by eye.
        if (result.IsTerrainRough)
        {
            roughnessMessage = "terrain is too rough for a stream path.";
        }
        else 
        {
            roughnessMessage = "terrain is smooth enough for a stream path.";
        }

        // DegreeAngleToOrdinalDirection turns the angle into a compass label, shown in brackets
        // before the raw degrees. Magnitude and height are printed unformatted, while RMSE is
        // rounded to two decimals.
        return TextCommandResult.Success($"Raw slope vector for the small chunk (32x32) at " +
            $"X:{chunkCoord.X}, Z:{chunkCoord.Z}, {Environment.NewLine}" +
            $"angle: ({slope.DegreesAngle.DegreeAngleToOrdinalDirection()}){slope.DegreesAngle}, {Environment.NewLine}" +
            $"length: {slope.Magnitude}, {Environment.NewLine}" +
            $"origin height:{slope.Height}, {Environment.NewLine}" +
            $"height range: {result.HeightRange}, {Environment.NewLine}" +
            $"roughness (RMSE): {result.RoughnessRMSE:F2} (threshold: {WatershedsConfigAccess.SMALL_CHUNK_ROUGHNESS_THRESHOLD}), {Environment.NewLine}" +
            $"{roughnessMessage}");
    }

    /// <summary>
    /// Debug command to check raw slope vector (no smoothing) for the large chunk containing the player.
    /// </summary>
    public TextCommandResult CmdLargeChunkGenRawSlopeInfo(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        //IRONIC: First find the small chunk containing the player, then get its parent large chunk
        SmallChunkMapCoordinate smallChunkCoord = startX.WorldToMapChunkCoordinate(startZ);
        // The large chunk is found through the small chunk, so the world-to-chunk mapping stays in
        // one place. The reply shows the large chunk's index.
        LargeChunkMapCoordinate largeChunkCoord = smallChunkCoord.ToLargeChunkCoordinate();

        int seed = watershedsMod.api.World.Seed;

        // Unlike the small-chunk sampler, the large and massive samplers also take the world seed.
        RawSlopeGenerationResult result = LargeSlopeSampleStage.TryGenerateRawLargeChunkSlope(largeChunkCoord, watershedsMod.terrainSampler!, seed).Value;
        Slope slope = result.ChunkSlope;

        string roughnessMessage;
        if (result.IsTerrainRough)
        {
            roughnessMessage = "terrain is too rough for a stream path.";
        }
        else
        {
            roughnessMessage = "terrain is smooth enough for a stream path.";
        }

        // Same report layout as the small-chunk command, but the RMSE is compared with the
        // large-chunk roughness threshold.
        return TextCommandResult.Success($"Raw slope vector for the large chunk (64x64) at " +
            $"X:{largeChunkCoord.X}, Z:{largeChunkCoord.Z}, {Environment.NewLine}" +
            $"angle: ({slope.DegreesAngle.DegreeAngleToOrdinalDirection()}){slope.DegreesAngle}, {Environment.NewLine}" +
            $"length: {slope.Magnitude}, {Environment.NewLine}" +
            $"origin height:{slope.Height}, {Environment.NewLine}" +
            $"height range: {result.HeightRange}, {Environment.NewLine}" +
            $"roughness (RMSE): {result.RoughnessRMSE:F2} (threshold: {WatershedsConfigAccess.LARGE_CHUNK_ROUGHNESS_THRESHOLD}), {Environment.NewLine}" +
            $"{roughnessMessage}");
    }

    /// <summary>
    /// Debug command to check raw slope vector (no smoothing) for the massive chunk containing the player.
    /// </summary>
    public TextCommandResult CmdMassiveChunkGenRawSlopeInfo(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        //IRONIC: First find the small chunk containing the player, then get its parent large chunk, then massive chunk
        SmallChunkMapCoordinate smallChunkCoord = startX.WorldToMapChunkCoordinate(startZ);
        // Two parent steps, small to large and then large to massive, give the index of the
        // massive chunk that holds the player.
        MassiveChunkMapCoordinate massiveChunkCoord = smallChunkCoord.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();

        int seed = watershedsMod.api.World.Seed;

        // Seeded like the large-chunk sampler. The reply below compares RMSE with the
        // massive-chunk threshold.
        RawSlopeGenerationResult result = MassiveSlopeSampleStage.TryGenerateRawMassiveChunkSlope(massiveChunkCoord, watershedsMod.terrainSampler!, seed).Value;
        Slope slope = result.ChunkSlope;

        string roughnessMessage;
        if (result.IsTerrainRough)
        {
            roughnessMessage = "terrain is too rough for a stream path.";
        }
        else
        {
            roughnessMessage = "terrain is smooth enough for a stream path.";
        }

        return TextCommandResult.Success($"Raw slope vector for the massive chunk (128x128) at " +
            $"X:{massiveChunkCoord.X}, Z:{massiveChunkCoord.Z}, {Environment.NewLine}" +
            $"angle: ({slope.DegreesAngle.DegreeAngleToOrdinalDirection()}){slope.DegreesAngle}, {Environment.NewLine}" +
            $"length: {slope.Magnitude}, {Environment.NewLine}" +
            $"origin height:{slope.Height}, {Environment.NewLine}" +
            $"height range: {result.HeightRange}, {Environment.NewLine}" +
            $"roughness (RMSE): {result.RoughnessRMSE:F2} (threshold: {WatershedsConfigAccess.MASSIVE_CHUNK_ROUGHNESS_THRESHOLD}), {Environment.NewLine}" +
            $"{roughnessMessage}");
    }

    /// <summary>
    /// Debug command to check the pre-stream column height at the player's position.
    /// This tests the TerrainSampler pipeline (pre-stream ground heights).
    /// </summary>
    public TextCommandResult CmdPreWatershedsColumnHeight(TextCommandCallingArgs args)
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

        // Only X and Z are used. The player's Y plays no part in a column height query.
        WorldMapCoordinate worldCoord = new(startX, startZ);

        // Height of the highest block as the terrain generator places it before any stream
        // carving.
        int preWatershedColumnHeight = watershedsMod.watershedsGenTerra.GetPreWatershedsBlockColumnHeight(worldCoord);

        return TextCommandResult.Success($"Highest block pre-watersheds at X:{worldCoord.X}, Z:{worldCoord.Z} is Y:{preWatershedColumnHeight}.");
    }

    /// <summary>
    /// Debug command to check the block heights generated by the stream pre-gen.
    /// </summary>
    public TextCommandResult CmdPostStreamPreGenBlockLayersColumnHeight(TextCommandCallingArgs args)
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

        WorldMapCoordinate worldCoord = new(startX, startZ);

        // The generation state comes from the static mod instance, not the injected field. The
        // returned height is the column top after stream carving.
        int postGenColumnHeight = watershedsMod.watershedsGenTerra.GetPostStreamBlockColumnHeight(worldCoord, WatershedsMod.Instance.watershedGeneration);

        return TextCommandResult.Success($"Highest post-stream block at X:{worldCoord.X}, Z:{worldCoord.Z} is Y:{postGenColumnHeight}.");
    }

    /// <summary>
    /// Debug command to check the Pre-Watersheds heightmap sample positions.
    /// Lists every sample of the player's chunk relative to the chunk origin.
    /// </summary>
    public TextCommandResult CmdPseudoRandomSampleCheck(TextCommandCallingArgs args)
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

        //IRONIC: Get the chunk coordinate containing the player
        SmallChunkMapCoordinate centerChunkCoord = startX.WorldToMapChunkCoordinate(startZ);

        //IRONIC: Sample heights from the chunk
        PreWatershedsHeightSamples heightSamples = watershedsMod.terrainSampler!.SamplePreWatershedsChunkHeights(centerChunkCoord);

        //IRONIC: Report all relX/relZ relative within the chunk
        string result = "";
        // Only sample positions are reported; the heights held in each pair's value are ignored.
        // Output order follows the collection's enumeration, and an empty collection gives an
        // empty reply.
        foreach (KeyValuePair<MapCoordinate, int> item in heightSamples.HeightSamples)
        {
            // Subtracting the chunk's first block gives the offset inside the chunk. With a chunk
            // size of 32, chunk X 3 starts at block 96, so a sample at X 100 reports relX 4.
            int relX = item.Key.X - (centerChunkCoord.X * SmallChunkMapCoordinate.CHUNK_SIZE);
            int relZ = item.Key.Z - (centerChunkCoord.Z * SmallChunkMapCoordinate.CHUNK_SIZE);

            // Each entry is appended directly after the previous one, with no separator.
            result += $"relX:{relX} relZ:{relZ}";
        }

        return TextCommandResult.Success(result);
    }

    /// <summary>
    /// Debug command for testing multi-resolution slope calculation.
    /// Samples elevation at a point and its neighbors based on the given resolution,
    /// then calculates a vector using the average elevation of the three points on each axis.
    /// </summary>
    public TextCommandResult CmdMultiResolutionSlope(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;

        //IRONIC: Get resolution from command args (returned as int by the command system)
        int resolutionInt = (int)args[0];

        //IRONIC: Validate resolution is one of the allowed values
        if (!Enum.IsDefined(typeof(TerrainChunkSize), resolutionInt))
        {
            // Enum.IsDefined accepts only a number equal to a declared TerrainChunkSize value, so
            // an input such as 3 is rejected before the calculator runs. The reply is still a
            // success result carrying the error text.
            return TextCommandResult.Success($"Invalid resolution: {resolutionInt}. Valid values: 2, 4, 8, 16, 32, 64.");
        }

        TerrainChunkSize resolution = (TerrainChunkSize)resolutionInt;

        // The enum's numeric value is the side of the square named in the report header and the
        // divisor for the region index below.
        int value = (int)resolution;
        int seed = watershedsMod.api.World.Seed;

        MultiResolutionSlopeResult slopeResult = MultiResolutionSlopeCalculator.CalculateSlope(
            startX, startZ, resolution, watershedsMod.terrainSampler!, seed);

        //IRONIC: Compute the region-aligned start position from worldPosX and worldPosZ using flooring
        //IRONIC: This gives us the start of the region containing (startX, startZ)
        int regionX = (int)Math.Floor((double)startX / (double)value);
        // Floor division keeps negative positions in the right region. X = -5 with size 8 gives
        // floor(-0.625) = -1, whereas integer division would give 0. The result is a region index;
        // multiply it by the size to get the region's first block.
        int regionZ = (int)Math.Floor((double)startZ / (double)value);

        Slope slope = slopeResult.Slope;
        // The height is reported as the median, and the sample count shows how many elevation
        // points went into the slope.
        return TextCommandResult.Success($"Multi-resolution slope ({value}x{value}) at " +
            $"region X:{regionX}, Z:{regionZ}, {Environment.NewLine}" +
            $"angle: ({slope.DegreesAngle.DegreeAngleToOrdinalDirection()}){slope.DegreesAngle:F2}, {Environment.NewLine}" +
            $"magnitude: {slope.Magnitude:F4}, {Environment.NewLine}" +
            $"median height: {slope.Height}, {Environment.NewLine}" +
            $"height range: {slopeResult.HeightRange}, {Environment.NewLine}" +
            $"samples: {slopeResult.SampleCount}");
    }

    /// <summary>
    /// Debug command to log detailed terrain height info at the player's position.
    /// Includes pre-watersheds height, post-stream height, river influence, stream influence,
    /// NoiseYThreshold computation details, and landform weights for the block column.
    /// </summary>
    public TextCommandResult CmdBlockColumnTerrainHeightInfo(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos startPos = args.Caller.Player.Entity.Pos;
        int startX = (int)startPos.X;
        int startZ = (int)startPos.Z;
        // Player Y is used only for the noise threshold and octave breakdown. The reported column
        // heights don't depend on it.
        int playerY = (int)startPos.Y;

        WorldMapCoordinate worldCoord = new(startX, startZ);

        //IRONIC: Get chunk and block coordinates
        SmallChunkMapCoordinate chunkCoord = startX.WorldToMapChunkCoordinate(startZ);
        // The block's offset inside its small chunk, used both to sample the column noise and to
        // index the landform map. For example, X 100 with a chunk size of 32 gives 4.
        MapCoordinate chunkBlockCoordinate = new(startX % SmallChunkMapCoordinate.CHUNK_SIZE, startZ % SmallChunkMapCoordinate.CHUNK_SIZE);

        WatershedsGenTerra watershedsGenTerra = watershedsMod.watershedsGenTerra;
        // The generation state again comes from the static mod instance. It serves both the chunk
        // lookups and the post-stream height.
        WatershedGeneration watershedGeneration = WatershedsMod.Instance.watershedGeneration;

        //IRONIC: Check small chunk stream influence
        bool isStreamInfluencedChunk = false;
        // The small chunk counts as stream-influenced only when the lookup succeeds and the chunk
        // holds a non-null stream influence value. On any other search result the flag stays
        // false, and resultChunk is still handed to the influence calculation below.
        if (watershedGeneration.TryFindChunkWithCoordinates(chunkCoord, out Watersheds.WorldGen.WatershedChunks.SmallWatershedChunk? resultChunk) is Watersheds.WorldGen.WatershedChunks.TryFindChunkResult.Found)
        {
            if (resultChunk?.StreamsInfluencingThisChunk.Value is not null)
            {
                isStreamInfluencedChunk = true;
            }
        }

        //IRONIC: Check for large chunk stream influence
        LargeChunkMapCoordinate mapChunkCoord = chunkCoord.ToLargeChunkCoordinate();
        // The large chunk is read directly from chunk storage by its X and Z. A null result passes
        // the null-conditional check below and leaves the flag as it was.
        Watersheds.WorldGen.WatershedChunks.LargeWatershedChunk? resultLargeChunk = watershedGeneration.chunkStorage.GetLarge((mapChunkCoord.X, mapChunkCoord.Z));

        if (resultLargeChunk?.LargeStreamsInfluencingThisChunk.Value is not null)
        {
            // Either scale is enough: a large-chunk stream marks the column even when the small
            // chunk has no stream.
            isStreamInfluencedChunk = true;
        }

        //IRONIC: Calculate stream influence at this position
        (float streamInfluenceMapSampleAtPoint, float heightDisplacement, float streamWidthFactor,
         float bedAlpha, float bankAlpha, float valleyAlpha, float valleyWidthMultiplier) =
            TerrainGenerationLib.CalculateStreamInfluenceForCoordinate(
                worldCoord,
                isStreamInfluencedChunk,
                resultChunk,
                watershedGeneration,
                resultLargeChunk,
                null,  //IRONIC: no massive chunk
                9);

        //IRONIC: Build terrain generation context
        TerrainGenerationLib.TerrainGenerationContext ctx = TerrainGenerationLib.CreateTerrainGenerationContext(
            chunkCoord,
            watershedsGenTerra.RegionChunkSize,
            watershedsGenTerra.RegionSize,
            watershedsGenTerra.LandformMapByRegion,
            watershedsGenTerra.RegionMapSize,
            watershedsGenTerra.landforms,
            watershedsGenTerra.NumberOfOctaves,
            SmallChunkMapCoordinate.CHUNK_SIZE,
            includeClimate: true);

        //IRONIC: Generate terrain noise data for this column
        (TerrainGenerationLib.TerrainOctavesSample terrainSample,
         TerrainGenerationLib.VectorXZ terrainDistortion,
         float heightDistortionFactor,
         float distToOcean,
         WatershedsNormalizedSimplexFractalNoise.ColumnNoise terrainGenColumn,
         float preParamsNoiseSign) = TerrainGenerationLib.GenerateTerrainNoiseDataForColumn(
            chunkBlockCoordinate,
            worldCoord,
            ctx,
            watershedsGenTerra,
            streamInfluenceMapSampleAtPoint,
            heightDisplacement,
            terrainDisplacementOverride: null);

        //IRONIC: Get heights
        int preWatershedHeight = watershedsGenTerra.GetPreWatershedsBlockColumnHeight(worldCoord);
        // Both heights come from the generator's own full-column routines, so their difference
        // shows how far stream generation moved the column top at this spot.
        int postStreamHeight = watershedsGenTerra.GetPostStreamBlockColumnHeight(worldCoord, watershedGeneration);

        //IRONIC: Check river influence
        bool isRiversLoaded = WatershedsMod.IsRiversLoaded;
        // River data is queried only when rivers support is loaded. Otherwise the neutral None
        // value fills the river section of the report.
        RiverTerrainInfluence riverInfluence = isRiversLoaded
            ? Watersheds.Patches.RiversCompatibility.GetRiverTerrainInfluenceAtWorldPosition(startX, startZ)
            : RiverTerrainInfluence.None;

        //IRONIC: Get landform weights at this position
        WeightedIndex[] landWeights = ctx.LandLerpMap[ctx.RegionMapChunkStartCoordinate.X + chunkBlockCoordinate.X * ctx.ChunkPixelSize * ctx.ChunkBlockDelta, ctx.RegionMapChunkStartCoordinate.Z + chunkBlockCoordinate.Z * ctx.ChunkPixelSize * ctx.ChunkBlockDelta];

        //IRONIC: Compute inverted thresholds helper function
        TerrainGenerationLib.StartSampleDisplacedYThreshold(
            playerY + heightDistortionFactor,
            TerrainGenerationLib.MaxThresholdSampleY(watershedsGenTerra.MapSizeY),
            out int curSample,
            out float remainder);

        //IRONIC: Sample thresholds and interpolate
        double terrainThresholdAtPlayerY = 0;
        // The displaced sample index and remainder are computed once above, from player Y plus
        // height distortion capped at the highest sampleable Y, and reused for every landform.
        // Each landform's threshold at that height is weighted and summed: weights 0.75 and 0.25
        // with thresholds 0.2 and 0.6 give 0.15 + 0.15 = 0.3.
        for (int i = 0; i < landWeights.Length; i++)
        {
            float weight = landWeights[i].Weight;
            // Zero-weight landforms are skipped because they add nothing to the sum.
            if (weight == 0) continue;

            // Thresholds are looked up by the landform index stored in the weight entry, so the
            // map's indices must match LandFormsByIndex.
            float[] terrainYThresholds = watershedsGenTerra.landforms.LandFormsByIndex[landWeights[i].Index].TerrainYThresholds;
            float sampledDisplacedYThreshold = TerrainGenerationLib.ContinueSampleDisplacedYThreshold(curSample, remainder, terrainYThresholds);
            terrainThresholdAtPlayerY += sampledDisplacedYThreshold * weight;
        }

        //IRONIC: Apply curve
        double curvedThresholdForStreamCarving = -WatershedsNormalizedSimplexFractalNoise.NoiseValueCurveInverse(terrainThresholdAtPlayerY);

        //IRONIC: Get detailed noise breakdown at player Y
        WatershedsNormalizedSimplexFractalNoise.NoiseSignDiagnostics noiseSignWithDiagnostics =
            terrainGenColumn.NoiseSignWithDiagnostics(startY: playerY, curvedThresholdForStreamCarving, streamInfluenceMapSampleAtPoint);

        //IRONIC: Build the diagnostic string
        float line;
        // Recomputes the same landform map position used to read landWeights above, only so it can
        // be printed. It feeds no calculation.
        line = ctx.RegionMapChunkStartCoordinate.X + chunkBlockCoordinate.X * ctx.ChunkPixelSize * ctx.ChunkBlockDelta;
        float col;
        col = ctx.RegionMapChunkStartCoordinate.Z + chunkBlockCoordinate.Z * ctx.ChunkPixelSize * ctx.ChunkBlockDelta;

        StringBuilder sb = new();
        sb.AppendLine($"=== Terrain Height Info at X:{startX}, Z:{startZ} ===");
        sb.AppendLine();
        sb.AppendLine("--- Heights ---");
        sb.AppendLine($"Pre-Watersheds Height: {preWatershedHeight}");
        sb.AppendLine($"Post-Stream Height: {postStreamHeight}");
        // Post minus pre. A negative value means the column top ended lower after streams, and a
        // positive value means higher.
        sb.AppendLine($"Height Difference: {postStreamHeight - preWatershedHeight}");
        sb.AppendLine($"Player Y: {playerY}");
        sb.AppendLine();
        sb.AppendLine("--- River Influence ---");
        sb.AppendLine($"Is Rivers Loaded: {isRiversLoaded}");
        sb.AppendLine($"River Lerp: {riverInfluence.RiverLerp:F4}");
        sb.AppendLine($"Is Inside Channel: {riverInfluence.IsInsideChannel}");
        sb.AppendLine($"Bank Factor: {riverInfluence.BankFactor:F4}");
        sb.AppendLine();
        sb.AppendLine("--- Region & Landform Info ---");
        sb.AppendLine($"Region: X:{ctx.RegionCoordinate.X}, Z:{ctx.RegionCoordinate.Z}");
        sb.AppendLine($"Chunk in Region: X:{ctx.ChunkInRegionCoordinate.X}, Z:{ctx.ChunkInRegionCoordinate.Z}");
        sb.AppendLine($"Block in Chunk: X:{chunkBlockCoordinate.X}, Z:{chunkBlockCoordinate.Z}");
        sb.AppendLine($"Landform Map Sample Position: X:{line:F4}, Z:{col:F4}");
        sb.AppendLine("Landform Weights:");
        // Only weights above 0.001 are listed, so tiny contributions that were still summed into
        // the threshold don't appear. Code.Path supplies the landform's name.
        for (int i = 0; i < landWeights.Length; i++)
        {
            if (landWeights[i].Weight > 0.001f)
            {
                int index = landWeights[i].Index;
                string landformName = watershedsGenTerra.landforms.LandFormsByIndex[index].Code.Path;
                sb.AppendLine($"  {landformName}: {landWeights[i].Weight:F4} (index {index})");
            }
        }
        sb.AppendLine();
        sb.AppendLine("--- Region Map Corner Values (at chunk corners) ---");
        sb.AppendLine($"Upheaval: UL={ctx.UpheavalMapCorners.UpLeft}, UR={ctx.UpheavalMapCorners.UpRight}, BL={ctx.UpheavalMapCorners.BotLeft}, BR={ctx.UpheavalMapCorners.BotRight}");
        sb.AppendLine($"Ocean: UL={ctx.OceanMapCorners.UpLeft}, UR={ctx.OceanMapCorners.UpRight}, BL={ctx.OceanMapCorners.BotLeft}, BR={ctx.OceanMapCorners.BotRight}");
        // The climate row is printed only when at least one corner is non-zero. All-zero corners
        // are treated as absent.
        if (ctx.ClimateMapCorners.UpLeft != 0 || ctx.ClimateMapCorners.UpRight != 0 || ctx.ClimateMapCorners.BotLeft != 0 || ctx.ClimateMapCorners.BotRight != 0)
        {
            sb.AppendLine($"Climate: UL={ctx.ClimateMapCorners.UpLeft}, UR={ctx.ClimateMapCorners.UpRight}, BL={ctx.ClimateMapCorners.BotLeft}, BR={ctx.ClimateMapCorners.BotRight}");
        }
        sb.AppendLine();
        sb.AppendLine("--- Stream Influence ---");
        sb.AppendLine($"Stream Influence: {streamInfluenceMapSampleAtPoint:F4}");
        sb.AppendLine($"Height Displacement from Stream: {heightDisplacement:F4}");
        sb.AppendLine($"Stream Width Factor: {streamWidthFactor:F4}");
        sb.AppendLine($"Bed Alpha: {bedAlpha:F4}");
        sb.AppendLine($"Bank Alpha: {bankAlpha:F4}");
        sb.AppendLine($"Valley Alpha: {valleyAlpha:F4}");
        // True when either the small or the large chunk carried stream influence.
        sb.AppendLine($"Is Chunk Influenced by Stream: {isStreamInfluencedChunk}");
        sb.AppendLine();
        sb.AppendLine("--- Config ---");
        sb.AppendLine($"STREAM_MOUND_CANYONING_STRENGTH: {WatershedsConfigAccess.STREAM_MOUND_CANYONING_STRENGTH}");
        sb.AppendLine($"STREAM_MOUND_CANYONING_FADE_END: {WatershedsConfigAccess.STREAM_MOUND_CANYONING_FADE_END}");
        // This line is fixed text, not a value read from config.
        sb.AppendLine($"STREAM_OCTAVE_CANYONING_FADE_CURVE: Exponential (hardcoded)");
        sb.AppendLine();
        sb.AppendLine("--- Terrain Distortion ---");
        sb.AppendLine($"Height Distortion: {heightDistortionFactor:F4}");
        sb.AppendLine($"Terrain Distortion X: {terrainDistortion.X:F4}, Z: {terrainDistortion.Z:F4}");
        sb.AppendLine($"Ocean Distortion: {distToOcean:F4}");
        sb.AppendLine();
        // This section shows the weighted threshold, then its negated inverse curve, which was
        // passed to the column noise as the carving threshold, then the noise sign that results at
        // player Y with the stream influence applied.
        sb.AppendLine($"--- Noise at Y={playerY} ---");
        sb.AppendLine($"Threshold at Y: {terrainThresholdAtPlayerY:F6}");
        sb.AppendLine($"Inverse Curved Threshold: {curvedThresholdForStreamCarving:F6}");
        sb.AppendLine($"Final NoiseSign: {noiseSignWithDiagnostics.FinalNoiseSign:F6}");
        sb.AppendLine($"Is Solid: {noiseSignWithDiagnostics.IsSolid}");
        sb.AppendLine();
        sb.AppendLine($"--- Octave Breakdown (at Y={playerY}) ---");

        // One entry for each octave held in the diagnostics, printed in stored order.
        for (int i = 0; i < noiseSignWithDiagnostics.OctaveDetails.Length; i++)
        {
            WatershedsNormalizedSimplexFractalNoise.OctaveDiagnostic octave = noiseSignWithDiagnostics.OctaveDetails[i];
            sb.AppendLine($"  Octave {octave.OctaveIndex}:");
            // Raw noise of exactly zero is labelled negative/valley, because only values above
            // zero count as mound.
            sb.AppendLine($"    Raw Noise: {octave.RawNoiseValue:F6} ({(octave.RawNoiseValue > 0 ? "positive/mound" : "negative/valley")})");
            sb.AppendLine($"    Amplitude: {octave.Amplitude:F6}");
            // The fade-in factor is shown both raw and as a percentage, so 0.35 prints as 35.00%.
            sb.AppendLine($"    Fade-In Factor: {octave.FadeInFactor:F6} ({(octave.FadeInFactor * 100):F2}% canyoning strength)");
            sb.AppendLine($"    Effective Amplitude: {octave.EffectiveAmplitude:F6}");
            sb.AppendLine($"    Canyoning Factor: {octave.CanyoningFactor:F6}");
            sb.AppendLine($"    Threshold: {octave.Threshold:F6}");
            sb.AppendLine($"    Carving Applied: {octave.CarvingApplied}");
            sb.AppendLine($"    Contribution: {octave.Contribution:F6}");
            sb.AppendLine($"    Accumulated Before: {octave.AccumulatedValueBefore:F6}");
            // Reports whether the early-exit condition was met at this octave. The loop prints
            // whatever entries OctaveDetails holds either way.
            sb.AppendLine($"    Early Exit Would Trigger: {octave.EarlyExitTriggered}");
        }

        // The whole multi-line report is returned as one success message.
        return TextCommandResult.Success(sb.ToString());
    }
}
