/*
 * Every command follows the same path. It checks the caller's privileges, truncates the player's
 * position to whole blocks and maps it to a small chunk coordinate, converting up to a large or
 * massive chunk coordinate for the bigger scales. It then looks that chunk up in the mod's chunk
 * storage and, for each stream drain coordinate recorded as influencing the chunk, fetches the
 * cached stream map by waiting synchronously on the async lookup. Depending on the command, each
 * map is rendered to a PNG, sampled at the player's pixel position, or asked for its profiling
 * report. The decoration check runs both the small and large scales through shared helpers with
 * fixed alpha thresholds, while the example image command builds a hand-made chunk path without
 * touching storage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Vintagestory.API.Common.Entities;

namespace Watersheds.Commands;

/// <summary>
/// Groups all instance commands around one mod reference and holds no other state, so every call
/// reads storage fresh and nothing carries over from one call to the next.
/// </summary>
public class StreamMappingCommands
{
    /// <summary>
    /// The only route to generated data: every instance command reaches chunks, stream systems and
    /// cached stream maps through watershedGeneration.chunkStorage on this object. The static
    /// example command never uses it.
    /// </summary>
    private readonly WatershedsMod watershedsMod;
    
    /// <summary>
    /// Only stores the reference; no storage is read during construction, so chunk data is first
    /// touched when a command runs.
    /// </summary>
    public StreamMappingCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }
    
    /// <summary>
    /// Static because it reads no storage. It fabricates a short stream path around a fixed drain,
    /// builds a small stream map from it and writes that map as a PNG, so its output does not
    /// depend on any generated world.
    /// </summary>
    public static TextCommandResult CmdCreateExampleStreamMapImageInfo(TextCommandCallingArgs args)
    {
        // The non-short-circuit | evaluates both privilege checks every time, and either the
        // "admin" privilege or the root privilege is enough to pass. Comparing each result with
        // false leaves the bool unchanged.
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            // The denial comes back as a Success result carrying a message, so the caller sees
            // ordinary chat output rather than an error status.
            return TextCommandResult.Success("This command is for admins only.");
        }

        // Map side length in chunks: the maximum stream length in each direction plus the drain
        // chunk itself. For example, a maximum length of 10 gives k = 21, and the transformer
        // below then receives 21 * 32 = 672 for both its width and its height.
        int k = WatershedsConfigAccess.MAX_STREAM_LENGTH * 2 + 1;
        // The drain is fixed at chunk (16000, 16000), and the first section in the list uses the
        // same coordinate, so the hand-made path begins at the drain.
        SmallChunkMapCoordinate drainCoord = new SmallChunkMapCoordinate(16000, 16000);
        // Every section's pixel coordinate is computed by this one transformer, so all sections
        // share the frame defined by the drain, the size and the maximum stream length.
        SmallStreamCoordinateTransformer coordTransformer = new(drainCoord, k * 32, k * 32, WatershedsConfigAccess.MAX_STREAM_LENGTH);
        
        // Create an example set of chunk as the stream chunk set
        StreamChunkSection<SmallChunkMapCoordinate>[] streamChunkSections = [
            new(new(16000, 16000), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16000, 16000))),
            new(new(16001, 16000), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16001, 16000))),
            new(new(16002, 16000), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16002, 16000))),
            new(new(16003, 16000), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16003, 16000))),
            new(new(16003, 16001), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16003, 16001))),
            new(new(16004, 16001), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16004, 16001))),
            new(new(16004, 16002), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16004, 16002))),
            new(new(16004, 16003), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16004, 16003))),
            new(new(16003, 16003), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16003, 16003))),
            new(new(16002, 16003), 0f, 0, coordTransformer.WorldToPixelCoordinate(new(16002, 16003))),
            new(new(16002, 16004), 0f,0, coordTransformer.WorldToPixelCoordinate(new(16002, 16004)))];
        
        // The eleven sections form one connected path. It runs east from (16000, 16000) to (16003,
        // 16000), then steps in Z and X to (16004, 16003), back west to (16002, 16003) and finally
        // to (16002, 16004), each step moving exactly one chunk. All coordinates are distinct, so
        // the hash set keeps every section.
        var concurrentHashSet = new WorldGen.Storage.ConcurrentHashSet<StreamChunkSection<SmallChunkMapCoordinate>>(streamChunkSections);

        // The main stream gets the same drain coordinate that the transformer was built with, so
        // the stream's drain and the map's reference chunk coincide.
        MainStreamMap<SmallChunkMapCoordinate> mainStreamMap = new(drainCoord, concurrentHashSet);
        // Passed alongside the main stream; nothing is added to it here, so all stream sections
        // come from mainStreamMap.
        var streamSystem = new StreamSystem<SmallChunkMapCoordinate>();
        SmallStreamMap gmap = SmallStreamMap.FromStreamSystem(streamSystem, mainStreamMap);
        
        Bitmap streamMap = gmap.RenderToImage();
        
        // The file name is relative, so the PNG lands in the process's current working directory,
        // and every run writes to the same name.
        streamMap.Save("example_stream_map.png", ImageFormat.Png);
        
        return TextCommandResult.Success("Example StreamMap image created in game directory.");
    }
    
    /// <summary>
    /// Renders the cached map of every small stream that influences the player's small chunk and
    /// saves each one as stream_map_N.png, numbering only the maps that were actually found.
    /// </summary>
    public TextCommandResult CmdCreateStreamMapImageInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        // The cast truncates toward zero, so X = -3.7 becomes -3 rather than -4. On the negative
        // side, a position just past a block boundary is therefore counted in the block nearer
        // zero.
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        // Gives the small chunk containing the block; its X and Z form the storage key used next.
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // GetSmall returns null when no small chunk is stored for the key, and the next check
        // handles that case.
        SmallWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunkPos.X, chunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No chunk found at X:{chunkPos.X},Z:{chunkPos.Z}.");
        }

        // Only a null set stops the command here. An empty set falls through, the loop writes
        // nothing, and the success message below is still returned.
        if (watershedChunk.StreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No stream on chunk at X:{chunkPos.X},Z:{chunkPos.Z}.");
        }

        // i counts written files, not streams: it advances only after a save, so files are
        // numbered 1 to n without gaps even when some maps are missing.
        int i = 1;
        foreach (SmallChunkMapCoordinate streamDrainCoordinate in watershedChunk.StreamsInfluencingThisChunk.Value)
        {
            // .Result waits on the calling thread until the lookup completes. A null result means
            // no map is available for this drain, and the stream is skipped without producing a
            // file or using up a number.
            SmallStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedStreamMapAsync(streamDrainCoordinate).Result;
            if (gmap != null)
            {
                Bitmap streamMap = gmap.RenderToImage();
                
                // Numbering restarts at 1 on each call, so a later run reuses the same file names
                // in the working directory.
                streamMap.Save($"stream_map_{i}.png", ImageFormat.Png);
                i++;
            }
        }


        // The message is the same whether zero, one or several images were written.
        return TextCommandResult.Success("StreamMap image(s) for the stream(s) on the chunk at your position created in game directory.");
    }
    
   /// <summary>
   /// Builds a multi-line report for every stream influencing the player's small chunk. It samples
   /// each stream map at the player's pixel position and reads the per-curve-point arrays of the
   /// stream that the sample came from, then joins the reports of all streams into one result.
   /// </summary>
   public TextCommandResult CmdStreamMapInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        SmallWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunkPos.X, chunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No chunk found at X:{chunkPos.X},Z:{chunkPos.Z}.");
        }

        if (watershedChunk.StreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No stream on chunk at X:{chunkPos.X},Z:{chunkPos.Z}.");
        }

        // Transform player's world position to pixel position
        WorldMapCoordinate playerWorldPos = new(worldX, worldZ);
        // Collects one text block per stream with a cached map. If it is still empty after the
        // loop, no stream produced a sample.
        string extraInfo = "";
        
        foreach (SmallChunkMapCoordinate streamDrainCoordinate in watershedChunk.StreamsInfluencingThisChunk.Value)
        {
            // Same blocking cache lookup as in the image command; drains whose map is null add
            // nothing to the report.
            SmallStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedStreamMapAsync(streamDrainCoordinate).Result;
            if (gmap != null)
            {
                // Transform to pixel coordinates
                PixelMapCoordinate? pixelPos = gmap.coordinateTransformer.WorldToPixelCoordinate(playerWorldPos);
                
                // The transformer returns null when the position lies outside this map. Returning
                // here ends the whole command, so text already built for earlier streams is not
                // shown and later streams are not examined.
                if (!pixelPos.HasValue)
                {
                    return TextCommandResult.Success($"Position X:{worldX},Z:{worldZ} is outside the stream map bounds.");
                }
                
                // Sample at the pixel position
                StreamMapSampleWithStream<SmallChunkMapCoordinate> sample = gmap.SampleAtPoint(pixelPos.Value);
                
                // WidthFactor is printed further down as the stream width factor, where 0.0 marks
                // the source.
                float streamLengthPercentage = sample.WidthFactor;

                // Determine which layer we're in
                string layerInfo = $"Region: {sample.streamLayer}";
                // The default text stays when the drain chunk has no stream record or that record
                // has no parent connection; the null-conditional access folds both cases into a
                // null.
                string parentConnectionInfo = "Parent connection: none (ocean/lake/river drain)";
                // Parent data comes from the stream record stored on the drain chunk, looked up by
                // the drain coordinate, and not from the map.
                var parentCoords = watershedsMod.watershedGeneration.chunkStorage.GetDrainChunksStream((streamDrainCoordinate.X, streamDrainCoordinate.Z))?.ParentConnection;
                if (parentCoords != null)
                {
                    parentConnectionInfo = $"Parent connection: branch of {parentCoords.ParentScale} stream at ({parentCoords.ParentDrainX}, {parentCoords.ParentDrainZ})";
                    // The mouth report is read from the map's main stream, apart from the parent
                    // record; when it is null, the fallback text is appended instead.
                    string? mouthReport = gmap.MainStreamOfStreamSystem?.ParentConnectionResolutionReport;
                    parentConnectionInfo += "\nMouth resolution: " + (mouthReport ?? "unavailable (record predates mouth-resolution diagnostics)");
                }

                // Show center stream line info
                string centerLineInfo = "";
                // The nearest center-line point is optional. When it is absent, centerLineInfo
                // stays empty and the report shows a blank line in its place.
                if (sample.nearestPointOnCurveLine.HasValue)
                {
                    centerLineInfo = $"Nearest point on stream center: X:{sample.nearestPointOnCurveLine.Value.X},Z:{sample.nearestPointOnCurveLine.Value.Z}";
                }
                // F2 rounds to two decimals for display only; the sample itself keeps full
                // precision.
                string distanceFromCenterInfo = $"Distance from stream center: {sample.blockDistanceFromCentreStreamLine:F2} blocks";
                string heightDisplacementInfo = $"Height displacement: {sample.totalHeightDisplacement:F2} blocks";
                string slopeDisplacementInfo = $"Slope-based displacement: {sample.slopeBasedDisplacement:F2} blocks (curve point #{sample.nearestCurvePointIndex})";
                string regionDisplacementInfo = $"Region-based displacement: {sample.regionBasedDisplacement:F2}";
                
                // Envelope carve info (raw vs scaled)
                string envelopeCarveInfo = "Envelope carve: N/A (disabled or no data)";
                // Three guards apply before indexing: the sample must carry its stream, the array
                // must exist, and the nearest index must lie inside it. If any of them fails, the
                // N/A text stays, so a negative index or a short array never throws.
                if (sample.SampledStream != null && sample.SampledStream.CurvePointEnvelopeCarves != null 
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointEnvelopeCarves.Length)
                {
                    float rawCarve = sample.SampledStream.CurvePointEnvelopeCarves[sample.nearestCurvePointIndex];
                    // Shows the sampled displacement next to the raw carve of the same curve
                    // point, so the effect of scaling can be read off directly.
                    envelopeCarveInfo = $"Envelope carve: {sample.envelopeCarveDisplacement:F2} blocks (raw: {rawCarve:F2}, scaled by bed alpha & mouth fade)";
                }
                
                // Sea-level fade support: raw terrain height and computed fade factor
                string seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2}";
                // The same three-part guard as for the envelope carve, applied to the raw terrain
                // height array; without that data only the fade value is shown.
                if (sample.SampledStream != null && sample.SampledStream.CurvePointRawTerrainHeights != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointRawTerrainHeights.Length)
                {
                    // Sea level minus terrain height, so a positive value means the raw terrain
                    // lies below sea level. For example, sea level 110 and terrain 104 give 6.0,
                    // while terrain 115 gives -5.0, which is 5 blocks above sea.
                    float rawHeight = WatershedsMod.SeaLevel - sample.SampledStream.CurvePointRawTerrainHeights[sample.nearestCurvePointIndex];
                    seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2} " +
                                       $"(target bed depth {WatershedsConfigAccess.TARGET_BED_DEPTH_BELOW_SEA_LEVEL:F1} below sea, " +
                                       $"raw terrain {rawHeight:F1} below sea at point #{sample.nearestCurvePointIndex})";
                }
                
                // Pool depth boost support: raw pool depth, attenuation factors, and effective contribution
                string poolDepthBoostInfo = "Pool depth boost: N/A (disabled or no data)";
                // The same guard again, for the pool depth array.
                if (sample.SampledStream != null && sample.SampledStream.CurvePointPoolDepths != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointPoolDepths.Length)
                {
                    float rawPoolDepth = sample.SampledStream.CurvePointPoolDepths[sample.nearestCurvePointIndex];
                    // The effective boost is recomputed here from the sample's alphas rather than
                    // read from the sample. For example, raw depth 2.0, bed alpha 0.5 and mouth
                    // fade 0.25 give 2.0 * 0.5 * 0.75 = 0.75 blocks, and a mouth fade of 1 drives
                    // the boost to zero.
                    float effectivePoolDepthBoost = rawPoolDepth * sample.bedAlpha * (1f - sample.streamMouthFade);
                    poolDepthBoostInfo = $"Pool depth boost: {effectivePoolDepthBoost:F2} blocks (raw: {rawPoolDepth:F2}, scaled by bed alpha & mouth fade)";
                }
                
                // Raw terrain height and smoothed height difference at the nearest curve point
                string curvePointHeightsInfo = "Curve point terrain heights - Raw: ";
                // Needs only the stream and a non-negative index. Otherwise the line stays as the
                // bare prefix with no numbers after it.
                if (sample.SampledStream != null && sample.nearestCurvePointIndex >= 0)
                {
                    // Each array is checked separately, and a missing or short array leaves its
                    // value at 0, so a printed 0.0 can mean either a real zero or no data.
                    float rawTerrainHeight = 0f;
                    float smoothedHeightDifference = 0f;
                    if (sample.SampledStream.CurvePointRawTerrainHeights != null && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointRawTerrainHeights.Length)
                    {
                        rawTerrainHeight = sample.SampledStream.CurvePointRawTerrainHeights[sample.nearestCurvePointIndex];
                    }
                    if (sample.SampledStream.CurvePointSmoothedHeightDifferences != null && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointSmoothedHeightDifferences.Length)
                    {
                        smoothedHeightDifference = sample.SampledStream.CurvePointSmoothedHeightDifferences[sample.nearestCurvePointIndex];
                    }
                    curvePointHeightsInfo += $"{rawTerrainHeight:F1}, Smoothed difference: {smoothedHeightDifference:F2}";
                }
                
                string currentInfluenceInfo = $"Stream Influence at point: {sample.streamInfluenceOnTerrain}";
                string bedWidthInfo = $"Stream width factor: {streamLengthPercentage:F3} (0.0=source, varies by stream length)";
                
                // Calculate streambed width at curve point (used for meandering wavelength/amplitude and expanded bank)
                string curvePointBedWidthInfo = "Calculated streambed width at curve point: N/A";
                if (sample.SampledStream != null && sample.nearestCurvePointIndex >= 0)
                {
                    // Both counts default to 0 when their arrays are null, which makes the
                    // condition below false and keeps the N/A text.
                    int chunkCount = sample.SampledStream.ChunkPoints?.Length ?? 0;
                    Config.StreamType streamType2 = sample.SampledStream.StreamType;
                    float maxBedWidth = WatershedsConfigAccess.STREAM_BED_WIDTH_AT_ANCHOR(streamType2);
                    float minBedWidth = WatershedsConfigAccess.STREAM_MINIMUM_BED_WIDTH(streamType2);
                    // Integer division: a chunk size of 64 gives 2, and any size from 32 to 63
                    // gives 1.
                    int actualChunkSizePixels = sample.SampledStream.ChunkSize / 32;
                    // The division is done in float so fractions survive; for example, an anchor
                    // length of 18 divided by 2 gives 9.
                    float scalingAnchorLengthPixels = (float)WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH / actualChunkSizePixels;
                    int curvePointsCount = sample.SampledStream.CurvePoints?.Length ?? 0;
                    
                    if (curvePointsCount > 0 && chunkCount > 0)
                    {
                        // Treats the stream as chunkCount + 2 chunk lengths long, with curve
                        // points spread evenly along it. Worked through: 120 curve points and 10
                        // chunks give 120 / 12 = 10 points per chunk. Nearest index 30 then gives
                        // a distance from source of 3 and a distance from mouth of 12 - 3 = 9.
                        // With a scaling anchor of 18, the length fraction is 0.5, and bed widths
                        // of 2 at minimum and 6 at the anchor give 2 + 4 * 0.5 = 4 blocks.
                        float pointsPerChunk = (float)curvePointsCount / (chunkCount + 2);
                        float distanceFromSource = sample.nearestCurvePointIndex / pointsPerChunk;
                        float distanceFromMouth = (chunkCount + 2) - distanceFromSource;
                        float lengthPercentage = distanceFromMouth / scalingAnchorLengthPixels;
                        float calculatedBedWidth = minBedWidth + (maxBedWidth - minBedWidth) * lengthPercentage;
                        // Only a lower bound is applied. When distanceFromMouth exceeds the scaled
                        // anchor length, the fraction passes 1 and the width goes beyond the
                        // configured anchor width.
                        calculatedBedWidth = Math.Max(minBedWidth, calculatedBedWidth);
                        curvePointBedWidthInfo = $"Streambed width at curve point: {calculatedBedWidth:F2} blocks (used for meandering wavelength/amplitude)";
                    }
                }
                
                // Also display the three alpha values directly from the pixel
                string bedAlphaInfo = $"Bed opacity at point: {sample.bedAlpha}";
                string bankAlphaInfo = $"Bank opacity at point: {sample.bankAlpha}";
                string valleyAlphaInfo = $"Valley opacity at point: {sample.valleyAlpha}";
                string streamMouthInfo = $"Stream mouth opacity at point: {sample.streamMouthFade}";
                string bedInfluenceInfo = $"Bed influence modifier: {sample.bedInfluenceModifier}.";
                string bankInfluenceInfo = $"Bank influence modifier: {sample.bankInfluenceModifier}.";
                string nearestBankPositions = $"Nearest bank positions: left: {sample.nearestLeftBankPoint} right: {sample.nearestRightBankPoint}.";
                
                // Each stream adds one block, headed by the player's position, in the order the
                // loop visits the drains. The lines appear in a fixed order, with the region
                // displacement listed before the slope displacement.
                extraInfo += $"Stream map info for position X:{worldX},Z:{worldZ}:" +
                             $"\n{layerInfo}" +
                             $"\n{parentConnectionInfo}" +
                             $"\n{centerLineInfo}" +
                             $"\n{distanceFromCenterInfo}" +
                             $"\n{heightDisplacementInfo}" +
                             $"\n{regionDisplacementInfo}" +
                             $"\n{slopeDisplacementInfo}" +
                             $"\n{envelopeCarveInfo}" +
                             $"\n{seaLevelFadeInfo}" +
                             $"\n{poolDepthBoostInfo}" +
                             $"\n{curvePointHeightsInfo}" +
                             $"\n{curvePointBedWidthInfo}" +
                             $"\n{currentInfluenceInfo}" +
                             $"\n{bedWidthInfo}" +
                             $"\n{bedAlphaInfo}" +
                             $"\n{bankAlphaInfo}" +
                             $"\n{valleyAlphaInfo}" +
                             $"\n{streamMouthInfo}" +
                             $"\n{bedInfluenceInfo}" +
                             $"\n{bankInfluenceInfo}" +
                             $"\n{nearestBankPositions}";
            }
        }

        // The report is empty only when the set had no drains or no drain had a cached map; the
        // out-of-bounds case has already returned.
        if(extraInfo == ""){
            extraInfo = "No stream on this chunk.";
        }

        return TextCommandResult.Success(extraInfo);
    }

    /// <summary>
    /// Reports profiling data for every stream influencing the player's small chunk, with one
    /// numbered section per drain whether or not its map or profiling data exists.
    /// </summary>
    public TextCommandResult CmdStreamProfile(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        SmallWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunkPos.X, chunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No watershed data found for chunk ({chunkPos.X}, {chunkPos.Z})");
        }

        if (watershedChunk.StreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No streams influence chunk ({chunkPos.X}, {chunkPos.Z})");
        }

        string output = $"Stream Profiling Data for chunk ({chunkPos.X}, {chunkPos.Z}):\n";
        // The count covers every recorded drain, including those whose map turns out to be missing
        // below.
        output += $"Streams affecting this chunk: {watershedChunk.StreamsInfluencingThisChunk.Value.Count}\n\n";

        // Unlike in the image commands, streamIndex advances on every branch, so stream #N always
        // refers to the Nth drain in the loop even when its map is missing.
        int streamIndex = 1;
        foreach (SmallChunkMapCoordinate streamDrainCoordinate in watershedChunk.StreamsInfluencingThisChunk.Value)
        {
            SmallStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedStreamMapAsync(streamDrainCoordinate).Result;
            // Three outcomes: a map with profiling gives the full report, a map without profiling
            // gives a short note, and a null map means the cache lookup returned nothing.
            if (gmap != null && gmap.Profiling != null)
            {
                output += $"=== Stream #{streamIndex} ===\n";
                // The text from GetProfilingReport is inserted as it comes, followed by a blank
                // line to separate streams.
                output += gmap.Profiling.GetProfilingReport();
                output += "\n\n";
            }
            else if (gmap != null)
            {
                output += $"=== Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  No profiling data available (stream may have been generated before profiling was added)\n\n";
            }
            else
            {
                output += $"=== Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  Stream map not in cache\n\n";
            }
            streamIndex++;
        }

        return TextCommandResult.Success(output);
    }

    /// <summary>
    /// Large-scale counterpart of the small image command. The player's small chunk is converted to
    /// its large chunk, and every large stream influencing that chunk is rendered to
    /// large_stream_map_N.png.
    /// </summary>
    public TextCommandResult CmdCreateLargeStreamMapImageInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // Converts the small chunk coordinate to the large chunk that contains it; every lookup
        // from here on uses the large key.
        LargeChunkMapCoordinate largeChunkPos = chunkPos.ToLargeChunkCoordinate();
        
        // GetLarge returns null when no large chunk is stored at the key.
        LargeWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeChunkPos.X, largeChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No large chunk found at X:{largeChunkPos.X},Z:{largeChunkPos.Z}.");
        }

        // As with small chunks, an empty set is not caught here; it leads to a success message
        // reporting a total of 0.
        if (watershedChunk.LargeStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No large stream on chunk at X:{largeChunkPos.X},Z:{largeChunkPos.Z}.");
        }

        int i = 1;
        foreach (LargeChunkMapCoordinate streamDrainCoordinate in watershedChunk.LargeStreamsInfluencingThisChunk.Value)
        {
            // Large maps are keyed by a tuple built from the drain coordinate. .Result blocks
            // until the lookup finishes, and null maps are skipped.
            LargeStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null)
            {
                Bitmap streamMap = gmap.RenderToImage();
                
                streamMap.Save($"large_stream_map_{i}.png", ImageFormat.Png);
                i++;
            }
        }

        // i starts at 1 and advances after each saved file, so i - 1 is the number of images
        // written, and it reports 0 when no map was found.
        return TextCommandResult.Success($"Large StreamMap image(s) for the large stream(s) on the chunk at your position created in game directory. Total: {i - 1}");
    }
    
   /// <summary>
   /// Large-scale variant of the map info report. It leaves out the curve point height and computed
   /// bed width lines of the small report and adds a line naming the scale.
   /// </summary>
   public TextCommandResult CmdLargeStreamMapInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        LargeChunkMapCoordinate largeChunkPos = chunkPos.ToLargeChunkCoordinate();
        
        LargeWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeChunkPos.X, largeChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No large chunk found at X:{largeChunkPos.X},Z:{largeChunkPos.Z}.");
        }

        if (watershedChunk.LargeStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No large stream on chunk at X:{largeChunkPos.X},Z:{largeChunkPos.Z}.");
        }

        // Transform player's world position to pixel position
        WorldMapCoordinate playerWorldPos = new(worldX, worldZ);
        string extraInfo = "";
        
        foreach (LargeChunkMapCoordinate streamDrainCoordinate in watershedChunk.LargeStreamsInfluencingThisChunk.Value)
        {
            LargeStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null)
            {
                // Transform to pixel coordinates
                PixelMapCoordinate? pixelPos = gmap.coordinateTransformer.WorldToPixelCoordinate(playerWorldPos);
                
                // Returning here ends the command for all large streams and drops any text
                // gathered for earlier ones.
                if (!pixelPos.HasValue)
                {
                    return TextCommandResult.Success($"Position X:{worldX},Z:{worldZ} is outside the large stream map bounds.");
                }
                
                // Sample at the pixel position
                StreamMapSampleWithStream<LargeChunkMapCoordinate> sample = gmap.SampleAtPoint(pixelPos.Value);
                
                // Get the stream that influenced the map's creation
                float streamLengthPercentage = sample.WidthFactor;
                
                // Large streams don't use per-stream-type config values, so just mark as LARGE
                string streamTypeInfo = "Stream Scale: LARGE (64x64 chunks)";

                // Determine which layer we're in
                string layerInfo = $"Region: {sample.streamLayer}";
                // Starts from the no-parent text; only a stream system with a parent connection
                // replaces it.
                string parentConnectionInfo = "Parent connection: none (ocean/lake/river drain)";
                // Parent data here comes from the large stream system in storage, looked up by the
                // drain, rather than from a drain chunk's stream record as in the small report.
                var largeStreamSystem = watershedsMod.watershedGeneration.chunkStorage.GetLargeStreamSystem((streamDrainCoordinate.X, streamDrainCoordinate.Z));
                var parentCoords = largeStreamSystem?.ParentConnection;
                if (parentCoords != null)
                {
                    parentConnectionInfo = $"Parent connection: branch of {parentCoords.ParentScale} stream at ({parentCoords.ParentDrainX}, {parentCoords.ParentDrainZ})";
                    string? mouthReport = gmap.MainStreamOfStreamSystem?.ParentConnectionResolutionReport;
                    parentConnectionInfo += "\nMouth resolution: " + (mouthReport ?? "unavailable (record predates mouth-resolution diagnostics)");
                }

                // Show center stream line info
                string centerLineInfo = "";
                if (sample.nearestPointOnCurveLine.HasValue)
                {
                    centerLineInfo = $"Nearest point on stream center: X:{sample.nearestPointOnCurveLine.Value.X},Z:{sample.nearestPointOnCurveLine.Value.Z}";
                }
                string distanceFromCenterInfo = $"Distance from stream center: {sample.blockDistanceFromCentreStreamLine:F2} blocks";
                string heightDisplacementInfo = $"Height displacement: {sample.totalHeightDisplacement:F2} blocks";
                string slopeDisplacementInfo = $"Slope-based displacement: {sample.slopeBasedDisplacement:F2} blocks (curve point #{sample.nearestCurvePointIndex})";
                string regionDisplacementInfo = $"Region-based displacement: {sample.regionBasedDisplacement:F2}";
                
                // Envelope carve info (raw vs scaled)
                string envelopeCarveInfo = "Envelope carve: N/A (disabled or no data)";
                // Guarded indexing as in the small report: a missing stream, a missing array or an
                // out-of-range index keeps the N/A text.
                if (sample.SampledStream != null && sample.SampledStream.CurvePointEnvelopeCarves != null 
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointEnvelopeCarves.Length)
                {
                    float rawCarve = sample.SampledStream.CurvePointEnvelopeCarves[sample.nearestCurvePointIndex];
                    envelopeCarveInfo = $"Envelope carve: {sample.envelopeCarveDisplacement:F2} blocks (raw: {rawCarve:F2}, scaled by bed alpha & mouth fade)";
                }
                
                // Sea-level fade support: raw terrain height and computed fade factor
                string seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2}";
                if (sample.SampledStream != null && sample.SampledStream.CurvePointRawTerrainHeights != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointRawTerrainHeights.Length)
                {
                    // Positive means the raw terrain lies below sea level, negative means above
                    // it.
                    float rawHeight = WatershedsMod.SeaLevel - sample.SampledStream.CurvePointRawTerrainHeights[sample.nearestCurvePointIndex];
                    seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2} " +
                                       $"(target bed depth {WatershedsConfigAccess.TARGET_BED_DEPTH_BELOW_SEA_LEVEL:F1} below sea, " +
                                       $"raw terrain {rawHeight:F1} below sea at point #{sample.nearestCurvePointIndex})";
                }
                
                // Pool depth boost support: raw pool depth, attenuation factors, and effective contribution
                string poolDepthBoostInfo = "Pool depth boost: N/A (disabled or no data)";
                if (sample.SampledStream != null && sample.SampledStream.CurvePointPoolDepths != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointPoolDepths.Length)
                {
                    float rawPoolDepth = sample.SampledStream.CurvePointPoolDepths[sample.nearestCurvePointIndex];
                    // The same recomputation as in the small report: raw depth times bed alpha
                    // times one minus mouth fade, so a fully faded mouth yields zero.
                    float effectivePoolDepthBoost = rawPoolDepth * sample.bedAlpha * (1f - sample.streamMouthFade);
                    poolDepthBoostInfo = $"Pool depth boost: {effectivePoolDepthBoost:F2} blocks (raw: {rawPoolDepth:F2}, scaled by bed alpha & mouth fade)";
                }
                
                string currentInfluenceInfo = $"Stream Influence at point: {sample.streamInfluenceOnTerrain}";
                string bedWidthInfo = $"Stream width factor: {streamLengthPercentage:F3} (0.0=source, varies by stream length)";
                
                // Also display the three alpha values directly from the pixel
                string bedAlphaInfo = $"Bed opacity at point: {sample.bedAlpha}";
                string bankAlphaInfo = $"Bank opacity at point: {sample.bankAlpha}";
                string valleyAlphaInfo = $"Valley opacity at point: {sample.valleyAlpha}";
                string streamMouthInfo = $"Stream mouth opacity at point: {sample.streamMouthFade}";
                string bedInfluenceInfo = $"Bed influence modifier: {sample.bedInfluenceModifier}";
                string bankInfluenceInfo = $"Bank influence modifier: {sample.bankInfluenceModifier}";
                string nearestBankPositions = $"Nearest bank positions: left: {sample.nearestLeftBankPoint} right: {sample.nearestRightBankPoint}";
                
                // The header names the large scale; blocks for several large streams are appended
                // in loop order.
                extraInfo += $"Large stream map info for position X:{worldX},Z:{worldZ}:" +
                             $"\n{streamTypeInfo}" +
                             $"\n{layerInfo}" +
                             $"\n{parentConnectionInfo}" +
                             $"\n{centerLineInfo}" +
                             $"\n{distanceFromCenterInfo}" +
                             $"\n{heightDisplacementInfo}" +
                             $"\n{regionDisplacementInfo}" +
                             $"\n{slopeDisplacementInfo}" +
                             $"\n{envelopeCarveInfo}" +
                             $"\n{seaLevelFadeInfo}" +
                             $"\n{poolDepthBoostInfo}" +
                             $"\n{currentInfluenceInfo}" +
                             $"\n{bedWidthInfo}" +
                             $"\n{bedAlphaInfo}" +
                             $"\n{bankAlphaInfo}" +
                             $"\n{valleyAlphaInfo}" +
                             $"\n{streamMouthInfo}" +
                             $"\n{bedInfluenceInfo}" +
                             $"\n{bankInfluenceInfo}" +
                             $"\n{nearestBankPositions}";
            }
        }

        // Reached only when the set was empty or no large map was cached, since the out-of-bounds
        // case returns earlier.
        if(extraInfo == ""){
            extraInfo = "No large stream on this chunk.";
        }

        return TextCommandResult.Success(extraInfo);
    }

    /// <summary>
    /// Prints a checklist of what decoration placement relies on at the player's block: the small
    /// and large chunks, their storage references, influencing streams, map retrieval, the
    /// coordinate transform and the sampled alphas. Each step is marked [OK], [FAIL], [INFO],
    /// [SKIP] or [--]. Chunk-level failures are only reported and never end the command, while the
    /// analysis of a single stream stops at its first failing step.
    /// </summary>
    public TextCommandResult CmdDecorationPrerequisites(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        // One world coordinate is shared by the small and large analyses, so both scales sample
        // the same block.
        WorldMapCoordinate worldCoord = new(worldX, worldZ);
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        LargeChunkMapCoordinate largeChunkPos = chunkPos.ToLargeChunkCoordinate();
        
        // The report grows across both sections and all streams, so one builder is filled in place
        // and passed to the helpers.
        StringBuilder output = new();
        output.AppendLine("=== Decoration Prerequisites Debug ===");
        output.AppendLine($"World Position: X:{worldX}, Z:{worldZ}");
        output.AppendLine($"Small Chunk Coordinate: X:{chunkPos.X}, Z:{chunkPos.Z}");
        output.AppendLine($"Large Chunk Coordinate: X:{largeChunkPos.X}, Z:{largeChunkPos.Z}");
        output.AppendLine();
        
        // Set when either scale has at least one influencing stream. It decides which summary is
        // printed, whether or not any map could actually be sampled.
        bool hasAnyStreams = false;
        
        // Section 1: Small-scale streams (32x32)
        output.AppendLine("========== SMALL-SCALE STREAMS (32x32) ==========");
        // A missing small chunk is reported but does not end the command; the large section still
        // runs.
        var smallChunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((chunkPos.X, chunkPos.Z));
        if (smallChunk == null)
        {
            output.AppendLine("[FAIL] SmallWatershedChunk: NULL - chunk not found in storage");
        }
        else
        {
            output.AppendLine($"[OK] SmallWatershedChunk: EXISTS");
            output.AppendLine($"     Completed work unit: {smallChunk.CompletedWorkUnit}");
            
            // Only reported: a missing reference does not skip the stream count that follows.
            bool hasReference = smallChunk.HasWatershedChunkStorageReference();
            if (!hasReference)
            {
                output.AppendLine("[FAIL] Storage Reference: NULL - chunk cannot load stream influence data!");
            }
            else
            {
                output.AppendLine("[OK] Storage Reference: SET");
            }
            
            var smallStreams = smallChunk.StreamsInfluencingThisChunk;
            // The null-conditional access treats a missing wrapper or a null set as zero streams,
            // so absent data lands in the EMPTY branch instead of throwing.
            var smallCount = smallStreams?.Value?.Count ?? 0;
            if (smallCount == 0)
            {
                output.AppendLine("[INFO] StreamsInfluencingThisChunk: EMPTY (0 small streams)");
            }
            else
            {
                hasAnyStreams = true;
                output.AppendLine($"[OK] StreamsInfluencingThisChunk: {smallCount} small stream(s)");
                output.AppendLine();
                output.AppendLine("--- Small Stream Analysis ---");
                
                int streamIndex = 1;
                // smallStreams.Value is non-null here because the count was above zero.
                foreach (SmallChunkMapCoordinate streamDrainCoordinate in smallStreams.Value)
                {
                    output.AppendLine($"\nSmall Stream #{streamIndex} (drain at X:{streamDrainCoordinate.X}, Z:{streamDrainCoordinate.Z}):");
                    // Each stream writes its own indented lines into the shared builder. A failure
                    // inside the helper returns only from that helper, and the loop moves on to
                    // the next stream.
                    AnalyzeSmallStream(output, streamDrainCoordinate, worldCoord);
                    streamIndex++;
                }
            }
        }
        
        output.AppendLine();
        
        // Section 2: Large-scale streams (64x64)
        output.AppendLine("========== LARGE-SCALE STREAMS (64x64) ==========");
        // The large chunk is looked up independently of the small result, so this section runs
        // even when the small chunk was missing.
        var largeChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeChunkPos.X, largeChunkPos.Z));
        if (largeChunk == null)
        {
            output.AppendLine("[FAIL] LargeWatershedChunk: NULL - chunk not found in storage");
        }
        else
        {
            output.AppendLine($"[OK] LargeWatershedChunk: EXISTS");
            output.AppendLine($"     Completed work unit: {largeChunk.CompletedWorkUnit}");
            
            // As in the small section, the reference state is printed but does not gate the stream
            // count.
            bool hasReference = largeChunk.HasWatershedChunkStorageReference();
            if (!hasReference)
            {
                output.AppendLine("[FAIL] Storage Reference: NULL - chunk cannot load stream influence data!");
            }
            else
            {
                output.AppendLine("[OK] Storage Reference: SET");
            }
            
            var largeStreams = largeChunk.LargeStreamsInfluencingThisChunk;
            var largeCount = largeStreams?.Value?.Count ?? 0;
            if (largeCount == 0)
            {
                output.AppendLine("[INFO] LargeStreamsInfluencingThisChunk: EMPTY (0 large streams)");
            }
            else
            {
                hasAnyStreams = true;
                output.AppendLine($"[OK] LargeStreamsInfluencingThisChunk: {largeCount} large stream(s)");
                output.AppendLine();
                output.AppendLine("--- Large Stream Analysis ---");
                
                int streamIndex = 1;
                // largeStreams.Value is non-null here because the count was above zero.
                foreach (LargeChunkMapCoordinate streamDrainCoordinate in largeStreams.Value)
                {
                    output.AppendLine($"\nLarge Stream #{streamIndex} (drain at X:{streamDrainCoordinate.X}, Z:{streamDrainCoordinate.Z}):");
                    AnalyzeLargeStream(output, streamDrainCoordinate, worldCoord);
                    streamIndex++;
                }
            }
        }
        
        output.AppendLine();
        output.AppendLine("=== Summary ===");
        // When neither scale reported streams, the summary says decoration placement skips the
        // chunk; otherwise it lists config and climate settings to look at.
        if (!hasAnyStreams)
        {
            output.AppendLine("[INFO] No streams (small or large) influence this position.");
            output.AppendLine("       Decoration placement will skip this chunk.");
        }
        else
        {
            output.AppendLine("If all checks pass but decorations don't appear:");
            output.AppendLine("- Check if STREAMBED_DECORATION_ENABLED config is true");
            output.AppendLine("- Check if STREAMBANK_VEGETATION_ENABLED config is true");
            output.AppendLine("- Check climate requirements (temp/rain) for specific decoration types");
            output.AppendLine("- Check if terrain height is within allowed range above water");
        }
        
        return TextCommandResult.Success(output.ToString());
    }
    
    /// <summary>
    /// Checks one small stream: it fetches the map from the cache, transforms the player's
    /// position, samples the map and hands the alphas to the threshold check, stopping at the first
    /// step that fails.
    /// </summary>
    private void AnalyzeSmallStream(StringBuilder output, SmallChunkMapCoordinate streamDrainCoordinate, WorldMapCoordinate worldCoord)
    {
        // Simulate the decoration process - use cache-only first
        SmallStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.TryGetCachedStreamMap(streamDrainCoordinate);
        
        // On a cache miss, the helper inspects the drain chunk to narrow down the cause: the chunk
        // is missing, the chunk has no drain stream, or both are present but no map came back.
        if (gmap == null)
        {
            output.AppendLine("  [FAIL] StreamMap: NULL - could not retrieve from cache or generate");
            
            // Check why - is the drain chunk missing?
            var drainChunk = watershedsMod.watershedGeneration.chunkStorage.GetSmall((streamDrainCoordinate.X, streamDrainCoordinate.Z));
            // The drain chunk is looked up by the stream's own drain coordinate, which can differ
            // from the player's chunk.
            if (drainChunk == null)
            {
                output.AppendLine("         Drain chunk does not exist in storage");
            }
            else if (drainChunk.MainStreamPathingData?.DrainChunkStream == null)
            {
                output.AppendLine("         Drain chunk exists but DrainChunkStream is null");
            }
            else
            {
                output.AppendLine("         Drain chunk and stream exist but map generation failed");
            }
            // Nothing else is checked for this stream once its map is missing.
            return;
        }
        
        output.AppendLine("  [OK] StreamMap: Retrieved successfully");
        
        // Convert world coordinates to pixel coordinates
        PixelMapCoordinate? pixelCoord = gmap.coordinateTransformer.WorldToPixelCoordinate(worldCoord);
        
        // Null means the player's block lies outside this stream's map.
        if (pixelCoord == null)
        {
            output.AppendLine("  [FAIL] Coordinate Transform: Position outside stream map bounds");
            return;
        }
        
        // Pixel coordinates are shown with one decimal, so fractional positions within a pixel are
        // visible.
        output.AppendLine($"  [OK] Coordinate Transform: Pixel ({pixelCoord.Value.X:F1}, {pixelCoord.Value.Z:F1})");
        
        // Sample at the exact position
        StreamMapSampleWithStream<SmallChunkMapCoordinate> sample = gmap.SampleAtPoint(pixelCoord.Value);
        
        // Only the layer and the three alphas are passed to the shared threshold check.
        OutputSampleResults(output, sample.streamLayer, sample.bedAlpha, sample.bankAlpha, sample.valleyAlpha);
    }
    
    /// <summary>
    /// Large-scale counterpart of AnalyzeSmallStream. It first skips stream systems whose
    /// validation status is anything other than Valid, and it uses the async cache lookup with
    /// .Result instead of the cache-only call.
    /// </summary>
    private void AnalyzeLargeStream(StringBuilder output, LargeChunkMapCoordinate largeStreamDrainCoordinate, WorldMapCoordinate worldCoord)
    {
        // Skip overridden large streams
        var largeStreamSystem = watershedsMod.watershedGeneration.chunkStorage.GetLargeStreamSystem(largeStreamDrainCoordinate);
        // A null stream system does not count as overridden; the analysis continues and depends on
        // the map lookup that follows.
        if (largeStreamSystem != null && largeStreamSystem.Validation.Status != StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
        {
            output.AppendLine($"  [SKIP] Stream is overridden (status: {largeStreamSystem.Validation.Status})");
            return;
        }

        // Simulate the decoration process
        LargeStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync((largeStreamDrainCoordinate.X, largeStreamDrainCoordinate.Z)).Result;
        
        // The same fallback diagnosis as for small streams, but reading the large drain chunk's
        // LargeMainStreamPathingData.
        if (gmap == null)
        {
            output.AppendLine("  [FAIL] LargeStreamMap: NULL - could not retrieve from cache or generate");
            
            // Check why
            var drainChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeStreamDrainCoordinate.X, largeStreamDrainCoordinate.Z));
            if (drainChunk == null)
            {
                output.AppendLine("         Drain chunk does not exist in storage");
            }
            else if (drainChunk.LargeMainStreamPathingData?.DrainChunkStream == null)
            {
                output.AppendLine("         Drain chunk exists but DrainChunkStream is null");
            }
            else
            {
                output.AppendLine("         Drain chunk and stream exist but map generation failed");
            }
            return;
        }
        
        output.AppendLine("  [OK] LargeStreamMap: Retrieved successfully");
        
        // Convert world coordinates to pixel coordinates
        PixelMapCoordinate? pixelCoord = gmap.coordinateTransformer.WorldToPixelCoordinate(worldCoord);
        
        // Null means the player's block lies outside this large map; the thresholds are then never
        // checked for this stream.
        if (pixelCoord == null)
        {
            output.AppendLine("  [FAIL] Coordinate Transform: Position outside stream map bounds");
            return;
        }
        
        output.AppendLine($"  [OK] Coordinate Transform: Pixel ({pixelCoord.Value.X:F1}, {pixelCoord.Value.Z:F1})");
        
        // Sample at the exact position
        StreamMapSampleWithStream<LargeChunkMapCoordinate> sample = gmap.SampleAtPoint(pixelCoord.Value);
        
        OutputSampleResults(output, sample.streamLayer, sample.bedAlpha, sample.bankAlpha, sample.valleyAlpha);
    }
    
    /// <summary>
    /// Applies fixed thresholds to the sampled alphas and prints each value together with a verdict
    /// for bed and bank decorations. The thresholds are written directly in this method, not read
    /// from configuration.
    /// </summary>
    private static void OutputSampleResults(StringBuilder output, StreamLayerType streamLayer, float bedAlpha, float bankAlpha, float valleyAlpha)
    {
        output.AppendLine($"  Sample Results:");
        output.AppendLine($"       Stream Layer: {streamLayer}");
        output.AppendLine($"       Bed Alpha: {bedAlpha:F3} (need >0.3 for bed decorations)");
        output.AppendLine($"       Bank Alpha: {bankAlpha:F3} (need >0.1 for bank decorations)");
        output.AppendLine($"       Valley Alpha: {valleyAlpha:F3} (need >0.75 for bank decorations if bank<0.1)");
        
        // Check decoration eligibility
        bool bedEligible = bedAlpha > 0.3f;
        // Bank eligibility needs a bank alpha above 0.1 or a valley alpha above 0.75, and in both
        // cases a bed alpha below 0.4. The bed and bank ranges overlap: bed alpha 0.35 with bank
        // alpha 0.2 passes both checks, while a bed alpha of 0.5 fails the bank check whatever the
        // other alphas are.
        bool bankEligible = (bankAlpha > 0.1f || valleyAlpha > 0.75f) && bedAlpha < 0.4f;
        
        if (bedEligible)
        {
            output.AppendLine("  [OK] Eligible for BED decorations (rocks, aquatic plants, etc.)");
        }
        else
        {
            output.AppendLine("  [--] NOT eligible for bed decorations (bedAlpha <= 0.3)");
        }
        
        if (bankEligible)
        {
            output.AppendLine("  [OK] Eligible for BANK decorations (reeds, driftwood, etc.)");
        }
        else
        {
            // The reason follows the condition's order: a bed alpha of 0.4 or more is reported
            // first, even when bank and valley alphas are also too low.
            if (bedAlpha >= 0.4f)
            {
                output.AppendLine("  [--] NOT eligible for bank decorations (bedAlpha >= 0.4, in streambed)");
            }
            else
            {
                output.AppendLine("  [--] NOT eligible for bank decorations (bankAlpha <= 0.1 and valleyAlpha <= 0.75)");
            }
        }
    }

    /// <summary>
    /// Large-scale counterpart of CmdStreamProfile: one numbered section per large stream drain
    /// influencing the player's large chunk.
    /// </summary>
    public TextCommandResult CmdLargeStreamProfile(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // Small to large conversion, as in the other large commands.
        LargeChunkMapCoordinate largeChunkPos = chunkPos.ToLargeChunkCoordinate();
        
        LargeWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetLarge((largeChunkPos.X, largeChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No large watershed data found for chunk ({largeChunkPos.X}, {largeChunkPos.Z})");
        }

        if (watershedChunk.LargeStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No large streams influence chunk ({largeChunkPos.X}, {largeChunkPos.Z})");
        }

        string output = $"Large Stream Profiling Data for chunk ({largeChunkPos.X}, {largeChunkPos.Z}):\n";
        // Counts every recorded large drain, including those whose map turns out to be missing
        // below.
        output += $"Large streams affecting this chunk: {watershedChunk.LargeStreamsInfluencingThisChunk.Value.Count}\n\n";

        int streamIndex = 1;
        foreach (LargeChunkMapCoordinate streamDrainCoordinate in watershedChunk.LargeStreamsInfluencingThisChunk.Value)
        {
            // Blocking lookup; streamIndex advances in all three branches, so section numbers
            // follow loop order.
            LargeStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null && gmap.Profiling != null)
            {
                output += $"=== Large Stream #{streamIndex} ===\n";
                output += gmap.Profiling.GetProfilingReport();
                output += "\n\n";
            }
            else if (gmap != null)
            {
                output += $"=== Large Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  No profiling data available (stream may have been generated before profiling was added)\n\n";
            }
            else
            {
                output += $"=== Large Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  Large stream map not in cache\n\n";
            }
            streamIndex++;
        }

        return TextCommandResult.Success(output);
    }

    /// <summary>
    /// Massive-scale image export. The small chunk is converted to large and then to massive, and
    /// each massive stream influencing that chunk is rendered to massive_stream_map_N.png.
    /// </summary>
    public TextCommandResult CmdCreateMassiveStreamMapImageInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        // Two conversions in sequence: first the large chunk containing the small chunk, then the
        // massive chunk containing that.
        MassiveChunkMapCoordinate massiveChunkPos = chunkPos.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
        
        MassiveWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetMassive((massiveChunkPos.X, massiveChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No massive chunk found at X:{massiveChunkPos.X},Z:{massiveChunkPos.Z}.");
        }
        
        // An empty set is not caught here either; it leads to a success message reporting a total
        // of 0.
        if (watershedChunk.MassiveStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No massive stream on chunk at X:{massiveChunkPos.X},Z:{massiveChunkPos.Z}.");
        }

        int i = 1;
        // var resolves to the set's element type, and its X and Z form the tuple key for the
        // massive map cache.
        foreach (var streamDrainCoordinate in watershedChunk.MassiveStreamsInfluencingThisChunk.Value)
        {
            MassiveStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null)
            {
                Bitmap streamMap = gmap.RenderToImage();
                // Relative file name, numbered only for maps that were found, with the same reuse
                // of names across runs as at the other scales.
                streamMap.Save($"massive_stream_map_{i}.png", ImageFormat.Png);
                i++;
            }
        }

        // i - 1 is the number of images actually written.
        return TextCommandResult.Success($"Massive StreamMap image(s) for the massive stream(s) on the chunk at your position created in game directory. Total: {i - 1}");
    }
    
    /// <summary>
    /// Massive-scale info report. Compared with the large report, it has no mouth resolution line
    /// under the parent connection.
    /// </summary>
    public TextCommandResult CmdMassiveStreamMapInfo(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        MassiveChunkMapCoordinate massiveChunkPos = chunkPos.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
        
        MassiveWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetMassive((massiveChunkPos.X, massiveChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No massive chunk found at X:{massiveChunkPos.X},Z:{massiveChunkPos.Z}.");
        }
        
        if (watershedChunk.MassiveStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No massive stream on chunk at X:{massiveChunkPos.X},Z:{massiveChunkPos.Z}.");
        }

        WorldMapCoordinate playerWorldPos = new(worldX, worldZ);
        string extraInfo = "";
        
        foreach (var streamDrainCoordinate in watershedChunk.MassiveStreamsInfluencingThisChunk.Value)
        {
            MassiveStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null)
            {
                PixelMapCoordinate? pixelPos = gmap.coordinateTransformer.WorldToPixelCoordinate(playerWorldPos);
                
                // The same early return as at the other scales: text for earlier massive streams
                // is dropped.
                if (!pixelPos.HasValue)
                {
                    return TextCommandResult.Success($"Position X:{worldX},Z:{worldZ} is outside the massive stream map bounds.");
                }
                
                // var resolves to the massive map's sample type, which exposes the same fields
                // read below.
                var sample = gmap.SampleAtPoint(pixelPos.Value);
                float streamLengthPercentage = sample.WidthFactor;
                
                string streamTypeInfo = "Stream Scale: MASSIVE (128x128 chunks)";
                string layerInfo = $"Region: {sample.streamLayer}";
                string parentConnectionInfo = "Parent connection: none (ocean/lake/river drain)";
                // Parent connection from the massive stream system; only its scale and drain are
                // shown, with no mouth report.
                var massiveStreamSystem = watershedsMod.watershedGeneration.chunkStorage.GetMassiveStreamSystem((streamDrainCoordinate.X, streamDrainCoordinate.Z));
                var parentCoords = massiveStreamSystem?.ParentConnection;
                if (parentCoords != null)
                {
                    parentConnectionInfo = $"Parent connection: branch of {parentCoords.ParentScale} stream at ({parentCoords.ParentDrainX}, {parentCoords.ParentDrainZ})";
                }

                string centerLineInfo = "";
                if (sample.nearestPointOnCurveLine.HasValue)
                {
                    centerLineInfo = $"Nearest point on stream center: X:{sample.nearestPointOnCurveLine.Value.X},Z:{sample.nearestPointOnCurveLine.Value.Z}";
                }
                string distanceFromCenterInfo = $"Distance from stream center: {sample.blockDistanceFromCentreStreamLine:F2} blocks";
                string heightDisplacementInfo = $"Height displacement: {sample.totalHeightDisplacement:F2} blocks";
                string slopeDisplacementInfo = $"Slope-based displacement: {sample.slopeBasedDisplacement:F2} blocks (curve point #{sample.nearestCurvePointIndex})";
                string regionDisplacementInfo = $"Region-based displacement: {sample.regionBasedDisplacement:F2}";
                
                string envelopeCarveInfo = "Envelope carve: N/A (disabled or no data)";
                // Guarded indexing as at the other scales: a missing stream, a missing array or an
                // out-of-range index keeps the N/A text.
                if (sample.SampledStream != null && sample.SampledStream.CurvePointEnvelopeCarves != null 
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointEnvelopeCarves.Length)
                {
                    float rawCarve = sample.SampledStream.CurvePointEnvelopeCarves[sample.nearestCurvePointIndex];
                    envelopeCarveInfo = $"Envelope carve: {sample.envelopeCarveDisplacement:F2} blocks (raw: {rawCarve:F2}, scaled by bed alpha & mouth fade)";
                }
                
                string seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2}";
                if (sample.SampledStream != null && sample.SampledStream.CurvePointRawTerrainHeights != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointRawTerrainHeights.Length)
                {
                    // Positive means the raw terrain lies below sea level, negative means above
                    // it.
                    float rawHeight = WatershedsMod.SeaLevel - sample.SampledStream.CurvePointRawTerrainHeights[sample.nearestCurvePointIndex];
                    seaLevelFadeInfo = $"Sea-level fade: {sample.seaLevelFade:F2} " +
                                       $"(target bed depth {WatershedsConfigAccess.TARGET_BED_DEPTH_BELOW_SEA_LEVEL:F1} below sea, " +
                                       $"raw terrain {rawHeight:F1} below sea at point #{sample.nearestCurvePointIndex})";
                }
                
                string poolDepthBoostInfo = "Pool depth boost: N/A (disabled or no data)";
                if (sample.SampledStream != null && sample.SampledStream.CurvePointPoolDepths != null
                    && sample.nearestCurvePointIndex >= 0 && sample.nearestCurvePointIndex < sample.SampledStream.CurvePointPoolDepths.Length)
                {
                    float rawPoolDepth = sample.SampledStream.CurvePointPoolDepths[sample.nearestCurvePointIndex];
                    // Same formula as the other scales; for example, raw depth 3.0 with bed alpha
                    // 1.0 and mouth fade 0 gives the full 3.0 blocks.
                    float effectivePoolDepthBoost = rawPoolDepth * sample.bedAlpha * (1f - sample.streamMouthFade);
                    poolDepthBoostInfo = $"Pool depth boost: {effectivePoolDepthBoost:F2} blocks (raw: {rawPoolDepth:F2}, scaled by bed alpha & mouth fade)";
                }
                
                string currentInfluenceInfo = $"Stream Influence at point: {sample.streamInfluenceOnTerrain}";
                string bedWidthInfo = $"Stream width factor: {streamLengthPercentage:F3} (0.0=source, varies by stream length)";
                
                // Also display the three alpha values directly from the pixel
                string bedAlphaInfo = $"Bed opacity at point: {sample.bedAlpha}";
                string bankAlphaInfo = $"Bank opacity at point: {sample.bankAlpha}";
                string valleyAlphaInfo = $"Valley opacity at point: {sample.valleyAlpha}";
                string streamMouthInfo = $"Stream mouth opacity at point: {sample.streamMouthFade}";
                string bedInfluenceInfo = $"Bed influence modifier: {sample.bedInfluenceModifier}";
                string bankInfluenceInfo = $"Bank influence modifier: {sample.bankInfluenceModifier}";
                string nearestBankPositions = $"Nearest bank positions: left: {sample.nearestLeftBankPoint} right: {sample.nearestRightBankPoint}";
                
                extraInfo += $"Massive stream map info for position X:{worldX},Z:{worldZ}:" +
                             $"\n{streamTypeInfo}" +
                             $"\n{layerInfo}" +
                             $"\n{parentConnectionInfo}" +
                             $"\n{centerLineInfo}" +
                             $"\n{distanceFromCenterInfo}" +
                             $"\n{heightDisplacementInfo}" +
                             $"\n{regionDisplacementInfo}" +
                             $"\n{slopeDisplacementInfo}" +
                             $"\n{envelopeCarveInfo}" +
                             $"\n{seaLevelFadeInfo}" +
                             $"\n{poolDepthBoostInfo}" +
                             $"\n{currentInfluenceInfo}" +
                             $"\n{bedWidthInfo}" +
                             $"\n{bedAlphaInfo}" +
                             $"\n{bankAlphaInfo}" +
                             $"\n{valleyAlphaInfo}" +
                             $"\n{streamMouthInfo}" +
                             $"\n{bedInfluenceInfo}" +
                             $"\n{bankInfluenceInfo}" +
                             $"\n{nearestBankPositions}";
            }
        }

        // Reached only when the set was empty or no massive map was cached.
        if (extraInfo == "")
        {
            extraInfo = "No massive stream on this chunk.";
        }

        return TextCommandResult.Success(extraInfo);
    }

    /// <summary>
    /// Massive-scale counterpart of CmdStreamProfile, using the massive chunk that contains the
    /// player's large chunk.
    /// </summary>
    public TextCommandResult CmdMassiveStreamProfile(TextCommandCallingArgs args)
    {
        bool canrun = args.Caller.Player.HasPrivilege("admin") != false | args.Caller.Player.HasPrivilege(Privilege.root) != false;
        if (!canrun)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        EntityPos position = args.Caller.Player.Entity.Pos;
        int worldX = (int)position.X;
        int worldZ = (int)position.Z;
        
        SmallChunkMapCoordinate chunkPos = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        MassiveChunkMapCoordinate massiveChunkPos = chunkPos.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();
        
        MassiveWatershedChunk? watershedChunk = watershedsMod.watershedGeneration.chunkStorage.GetMassive((massiveChunkPos.X, massiveChunkPos.Z));
        
        if (watershedChunk == null)
        {
            return TextCommandResult.Success($"No massive watershed data found for chunk ({massiveChunkPos.X}, {massiveChunkPos.Z})");
        }

        if (watershedChunk.MassiveStreamsInfluencingThisChunk.Value == null)
        {
            return TextCommandResult.Success($"No massive streams influence chunk ({massiveChunkPos.X}, {massiveChunkPos.Z})");
        }

        string output = $"Massive Stream Profiling Data for chunk ({massiveChunkPos.X}, {massiveChunkPos.Z}):\n";
        // Counts every recorded massive drain, including those without a cached map.
        output += $"Massive streams affecting this chunk: {watershedChunk.MassiveStreamsInfluencingThisChunk.Value.Count}\n\n";

        int streamIndex = 1;
        foreach (var streamDrainCoordinate in watershedChunk.MassiveStreamsInfluencingThisChunk.Value)
        {
            // Blocking lookup. Each drain gets a numbered section whatever its outcome, since
            // streamIndex advances in every branch.
            MassiveStreamMap? gmap = watershedsMod.watershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync((streamDrainCoordinate.X, streamDrainCoordinate.Z)).Result;
            if (gmap != null && gmap.Profiling != null)
            {
                output += $"=== Massive Stream #{streamIndex} ===\n";
                output += gmap.Profiling.GetProfilingReport();
                output += "\n\n";
            }
            else if (gmap != null)
            {
                output += $"=== Massive Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  No profiling data available (stream may have been generated before profiling was added)\n\n";
            }
            else
            {
                output += $"=== Massive Stream #{streamIndex} ===\n";
                output += $"  Drain at ({streamDrainCoordinate.X}, {streamDrainCoordinate.Z})\n";
                output += $"  Massive stream map not in cache\n\n";
            }
            streamIndex++;
        }

        return TextCommandResult.Success(output);
    }
}
