/*
 * Builds one debug map tile as an int colour buffer from a grid of small chunks centred on the
 * requested position. For each chunk it asks WatershedGeneration to bring the chunk, and its large
 * and massive parents, to the needed stage, then stamps squares and lines into the buffer with a
 * Bresenham plotter. Drain chunks get a solid block, chunks on massive or large main streams get
 * sand, and stream chunks get a highlight, while the last water flow stage adds a height-hued
 * pixel and a slope line. Main-stream highlights in final-path mode are queued and painted after
 * every cell, and GenerateColor gives each drain a stable colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.DebugMaps
{
#pragma warning disable CA1815

    /// <summary>
    /// Map layer whose GenLayer output is the debug tile. The constructor fixes, for the layer's
    /// lifetime, which pathing iteration is shown and whether final main-stream membership replaces
    /// it.
    /// </summary>
    public class MapLayerDebugSmallChunkStreamPathingIteration : MapLayerBase
    {
        /// <summary>
        /// Holds one deferred PlotLine call so it can be replayed, argument for argument, after
        /// every grid cell has been drawn.
        /// </summary>
        public class PlotLineParams
        {
            public required int[] Map { get; set; }
            public required int SizeX { get; set; }
            public required int X0 { get; set; }
            public required int Y0 { get; set; }
            public required int X1 { get; set; }
            public required int Y1 { get; set; }

            public required int SlopeColorRGB { get; set; }
            public required int StrokeSize {  get; set; }
            public required bool DrawOverExistingPixel { get; set; }
        }

        /// <summary>
        /// Set by the constructor and used for the world size in chunks and for MapSizeY when
        /// scaling heights.
        /// </summary>
        private ICoreServerAPI api = null!;
        /// <summary>
        /// Source of every chunk and stream system read in GenLayer; each chunk is requested at the
        /// stage its fields need.
        /// </summary>
        private WatershedGeneration generation = null!;
        /// <summary>
        /// When true, chunks lying on a small drain's main stream are marked with the influence
        /// colour plus a per-drain colour, in place of the iteration-stage stream colour.
        /// </summary>
        private bool drawFinalStreamPathInstead;

        /// <summary>
        /// Iteration key passed to TryGetStreams; a chunk with no streams under this key gets no
        /// stage highlight.
        /// </summary>
        public readonly int streamPathingIterationStage;

        public MapLayerDebugSmallChunkStreamPathingIteration(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration, int streamPathingIterationStage, bool drawFinalStreamPathInstead) : base(seed)
        {
            this.api = api;
            generation = watershedGeneration;
            this.drawFinalStreamPathInstead = drawFinalStreamPathInstead;
            this.streamPathingIterationStage = streamPathingIterationStage;
        }

        //cube worldmap is 1024x1024
        public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
        {
            //VintageStory map chunk = 32x32 block chunk size
            int worldMapSizeX = api.WorldManager.MapSizeX / 32;
            int worldMapSizeZ = api.WorldManager.MapSizeZ / 32;

            //4 pixels per chunk is 1024x1024 / 32 / 4 / 4 = 16x16
            //8 pixels per chunk is 1024x1024 / 32 / 8 / 8 = 32x32
            int gridSize = Watersheds.Config.WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1;
            // Worked example with a 512-pixel tile and gridSize 31: padding is (512 / 31) / 2 = 16
            // / 2 = 8 and displayStep is (512 - 16) / 31 = 16. Samples therefore fall at x = 8,
            // 24, ..., 504, which is thirty-two per axis, each centred in a 16-pixel cell.
            int pixelPadding = (mapSizeX / gridSize) / 2;
            int displayStep = (mapSizeX - (pixelPadding * 2)) / gridSize;

            // Local function that captures api, generation and the mode fields. It fills one fresh
            // row-major buffer (index z * sizeX + x, where 0 means unpainted) and returns it.
            int[] GenerateStreamPathingIterationVectorMap(int sizeX, int sizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, SmallChunkMapCoordinate initialChunkCoord)
            {
                int[] reusableVectorBuffer = new int[sizeX * sizeZ];

                int slopeFlatColor = 170;
                int deadCol= ColorUtil.ColorFromRgba(121, 0, 2, 255);
                int drainChunkCol = ColorUtil.ColorFromRgba(200, 100, 50, 255);
                int influenceCol = ColorUtil.ColorFromRgba(255, 180, 0, 255);
                int influenceError = ColorUtil.ColorFromRgba(180, 0, 100, 255);
                int sandColor = ColorUtil.ColorFromRgba(235, 206, 160, 255);
                int perPixelSandColor = ColorUtil.ColorFromRgba(235, 206, 160, 255);

                // Main-stream highlights wait here until both loops finish; drawn in place, a
                // later cell's flow line could paint over them.
                Queue<PlotLineParams> plotLinesToDrawLast = new Queue<PlotLineParams>();

                // Both loops use <= so the last sample at sizeX - pixelPadding is included; each
                // sample point is the centre pixel of one chunk cell.
                for (int x = pixelPadding; x <= sizeX - pixelPadding; x += displayStep)
                {
                    for (int z = pixelPadding; z <= sizeZ - pixelPadding; z += displayStep)
                    {
                        // Dividing by displayStep turns a pixel position into a grid index. With
                        // displayStep 16, x = 8 gives 0 and x = 504 gives 31, so offsets run from
                        // 0 to gridSize from the grid's origin chunk.
                        SmallChunkMapCoordinate oneOffChunk = new SmallChunkMapCoordinate(x / displayStep, z / displayStep);
                        SmallChunkMapCoordinate mapCoordinate = initialChunkCoord + oneOffChunk;

                        // Chunks outside the world, measured in 32-block chunks, leave their cell
                        // unpainted.
                        if (mapCoordinate.X < 0 || mapCoordinate.Z < 0 || mapCoordinate.X > chunkBorderX || mapCoordinate.Z > chunkBorderZ)
                        {
                            continue;
                        }

                        // Brings the chunk at least to SmallMainStreamPathing so that Type, stream
                        // sets and pathing data exist; a null result leaves the cell blank.
                        SmallWatershedChunk? smallChunk = generation.EnsureSmallChunkAtStage(mapCoordinate.X, mapCoordinate.Z, GenerationStage.SmallMainStreamPathing);
                        if (smallChunk == null)
                        {
                            continue;
                        }

                        // Out-of-bounds cells stay blank, and drain cells get a solid square and
                        // nothing else. Only LAND, or any other value, falls through to the stream
                        // and flow drawing below.
                        switch (smallChunk.Type)
                        {
                            case ChunkType.OUT_OF_BOUNDS: continue;
                            case ChunkType.DRAIN:
                                // A two-point diagonal from (x, z) to (x+1, z+1), stamped with
                                // half-step squares, covers about one displayStep square. Passing
                                // false keeps pixels that earlier cells already painted.
                                PlotLine(reusableVectorBuffer, sizeX, x, z, x + 1, z + 1, deadCol, displayStep / 2, false);
                                continue;
                            case ChunkType.RIVER_DRAIN:
                                PlotLine(reusableVectorBuffer, sizeX, x, z, x + 1, z + 1, drainChunkCol, displayStep / 2, false);
                                continue;
                            case ChunkType.LAND: break;
                            default: break;//should never happen
                        }

                        // The massive chunk holding this small chunk is reached through its large
                        // chunk, and it must reach MassiveFinalPreparation before its influencing
                        // stream list is read.
                        MassiveChunkMapCoordinate m = mapCoordinate.ToLargeChunkCoordinate().ToMassiveChunkCoordinate();

                        MassiveWatershedChunk? massiveChunk = generation.EnsureMassiveChunkAtStage(m.X, m.Z, GenerationStage.MassiveFinalPreparation);
                        // Any massive stream whose main path includes this massive chunk paints
                        // the whole cell sand; one match is enough, hence the break.
                        if (massiveChunk?.MassiveStreamsInfluencingThisChunk.Value != null)
                        {
                            foreach (MassiveChunkMapCoordinate otherMassiveChunk in massiveChunk.MassiveStreamsInfluencingThisChunk.Value)
                            {
                                WorldGen.StreamSystems.StreamSystem<MassiveChunkMapCoordinate>? stream = generation.chunkStorage.GetMassiveStreamSystem(otherMassiveChunk);
                                if (stream == null)
                                {
                                    continue;
                                }

                                if (stream.MainStreamChunkCoordinatesContainer.Contains(m))
                                {
                                    PlotLine(reusableVectorBuffer, sizeX, x, z, x + 1, z + 1, perPixelSandColor, displayStep / 2, true);
                                    break;
                                }
                            }
                        }

                        // Same test one level down: a large stream whose main path includes this
                        // large chunk also paints the cell sand, drawn over the massive-level
                        // result.
                        LargeChunkMapCoordinate l = mapCoordinate.ToLargeChunkCoordinate();
                        LargeWatershedChunk? largeChunk = generation.EnsureLargeChunkAtStage(l.X, l.Z, GenerationStage.LargeFinalPreparation);
                        if (largeChunk?.LargeStreamsInfluencingThisChunk.Value != null)
                        {
                            foreach (LargeChunkMapCoordinate largeChunkCoord in largeChunk.LargeStreamsInfluencingThisChunk.Value)
                            {
                                WorldGen.StreamSystems.StreamSystem<LargeChunkMapCoordinate>? stream = generation.chunkStorage.GetLargeStreamSystem(largeChunkCoord);
                                if (stream == null)
                                {
                                    continue;
                                }

                                if (stream.MainStreamChunkCoordinatesContainer.Contains(l))
                                {
                                    PlotLine(reusableVectorBuffer, sizeX, x, z, x + 1, z + 1, sandColor, displayStep / 2, true);
                                    break;
                                }
                            }
                        }

                        if (smallChunk.MainStreamPathingData != null)
                        {
                            // The return value is ignored. If no streams exist for the chosen
                            // iteration, streams stays null or empty and the stage highlight below
                            // is skipped.
                            smallChunk.MainStreamPathingData.TryGetStreams(streamPathingIterationStage, out ConcurrentHashSet<SmallChunkMapCoordinate>? streams);

                            bool isInfluenceError = false;
                            SmallChunkMapCoordinate? inflencingStreamMouth = null;
                            // Finds the first small drain stream whose main path contains this
                            // chunk and records that drain's coordinate. Both the influence list
                            // and each stream system are taken as non-null here.
                            foreach (SmallChunkMapCoordinate influencingStreamChunkCoordinate in smallChunk.StreamsInfluencingThisChunk.Value!)
                            {
                                WorldGen.StreamSystems.StreamSystem<SmallChunkMapCoordinate> streamSystem = generation.chunkStorage.GetDrainChunksStream(influencingStreamChunkCoordinate)!;

                                if (streamSystem.MainStreamChunkCoordinatesContainer.Contains(smallChunk.Coordinate))
                                {
                                    isInfluenceError = true;
                                    inflencingStreamMouth = streamSystem.DrainCoordinate;
                                    break;
                                }
                            }

                            // In final-path mode, a main-stream chunk gets two queued squares: a
                            // wide one in the influence colour, then a narrower one (displayStep /
                            // 8) on top in the drain's colour, so all chunks of one stream share a
                            // centre colour. Otherwise, any streams at the chosen iteration give
                            // the error colour.
                            if (drawFinalStreamPathInstead && smallChunk.StreamsInfluencingThisChunk.Value != null && isInfluenceError)
                            {
                                plotLinesToDrawLast.Enqueue(new PlotLineParams()
                                {
                                    Map = reusableVectorBuffer,
                                    SizeX = sizeX,
                                    X0 = x,
                                    Y0 = z,
                                    X1 = x + 1,
                                    Y1 = z + 1,
                                    SlopeColorRGB = influenceCol,
                                    StrokeSize = displayStep / 2,
                                    DrawOverExistingPixel = true,
                                });

                                // inflencingStreamMouth is set in the same step that sets
                                // isInfluenceError, so .Value is only reached when a drain
                                // coordinate was recorded.
                                int inflencingStreamMouthColor = GenerateColor(inflencingStreamMouth!.Value.X, inflencingStreamMouth.Value.Z);
                                plotLinesToDrawLast.Enqueue(new PlotLineParams()
                                {
                                    Map = reusableVectorBuffer,
                                    SizeX = sizeX,
                                    X0 = x,
                                    Y0 = z,
                                    X1 = x + 1,
                                    Y1 = z + 1,
                                    SlopeColorRGB = inflencingStreamMouthColor,
                                    StrokeSize = displayStep / 8,
                                    DrawOverExistingPixel = true,
                                });
                            }
                            else if (streams != null && streams.Count > 0)
                            {
                                //if multiple streams occupy the same chunk, we purposefully buffer the error visually
                                int streamSystemError = influenceError;

                                //vintage story y is z in coordinates
                                PlotLine(reusableVectorBuffer, sizeX, x, z, x + 1, z + 1, streamSystemError, displayStep / 2, true);
                            }

                            // Only the last recorded flow stage is drawn; a chunk with no stages
                            // keeps whatever stream colour it already has.
                            if(smallChunk.WaterFlowData !=null && smallChunk.WaterFlowData.FlowStageCount > 0)
                            {
                                WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage? flowStage = smallChunk.WaterFlowData.CurrentLastFlowStage;

                                if (flowStage != null)
                                {
                                    WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Slope slope = flowStage.Slope;
                                    double magnitude = flowStage.Magnitude;
                                    // The damped magnitude only sets the stroke width below, while
                                    // the raw slope.Magnitude sets the line length.
                                    double magnitudeVis = FlowMagnitudeDamping(magnitude);

                                    // Hue 170 is kept for heights at or below sea level; higher
                                    // ground gets a hue from 85 down to 0.
                                    int flowMapSeaLevel = slopeFlatColor;
                                    int height = slope.Height;
                                    if (height > WatershedsMod.SeaLevel)
                                    {
                                        double heightVisScaleMin = 0;
                                        double heightVisScaleMax = 85;

                                        // The height cap is two thirds of world height in integer
                                        // maths: with MapSizeY 256 it is 256 - 85 = 171.
                                        double heightValueMax = api.WorldManager.MapSizeY - (api.WorldManager.MapSizeY / 3);
                                        double heightValueMin = WatershedsMod.SeaLevel;

                                        if(height > heightValueMax)
                                        {
                                            height = api.WorldManager.MapSizeY - (api.WorldManager.MapSizeY / 3);
                                        }

                                        if(height < heightValueMin)
                                        {
                                            height = WatershedsMod.SeaLevel;
                                        }

                                        // Scale ends of 0 and 85 flip the range, so sea level maps
                                        // to 85 and the cap maps to 0. A height two thirds of the
                                        // way from sea level to the cap gives 85 - 56.7, which
                                        // truncates to 28.
                                        flowMapSeaLevel = (int)Normalize(height, heightVisScaleMin, heightVisScaleMax, heightValueMax, heightValueMin);
                                    }

                                    // Saturation and value are fixed at 255, so only height
                                    // changes the colour.
                                    int slopeColorRgb = ColorUtil.HsvToRgb(flowMapSeaLevel, 255, 255);

                                    //a HSV value of 0 means the slope is 100% grey
                                    //reset our pixel to the calculated slope color
                                    if (x < sizeX && z < sizeZ)
                                    {
                                        // Writes the centre pixel directly in the height colour;
                                        // the guard keeps the write inside the buffer.
                                        reusableVectorBuffer[z * sizeX + x] = slopeColorRgb;
                                    }

                                    // Worked example: magnitude 1 at 0 degrees gives offsets (-10,
                                    // 0), a line ten pixels toward -x. At 90 degrees the cosine
                                    // term truncates to 0 and the line runs ten pixels toward -z.
                                    double angleRadians = Math.PI * slope.DegreesAngle / 180.0D;

                                    //angle is a normal to the slope, we want to draw on the opposite side, so we negate it
                                    int offsetX = -(int)(slope.Magnitude * Math.Cos(angleRadians) * 10f);
                                    int offsetZ = -(int)(slope.Magnitude * Math.Sin(angleRadians) * 10f);

                                    double strokeSizeMin = 10;
                                    double strokeSizeMax = 0;

                                    double magnitudeMin = 0;
                                    double magnitudeMax = 1000;
                                    // Maps a damped magnitude of 0..1000 onto a stroke of 0..10.
                                    // Magnitude 1000 gives 10, while magnitude 100 damps to about
                                    // 398 and truncates to stroke 3.
                                    int strokeSize = (int)Normalize(magnitudeVis, strokeSizeMin, strokeSizeMax, magnitudeMax, magnitudeMin);

                                    // The flow line is drawn three times: a thick stroke in the
                                    // height colour, a black outline of radius one, then a
                                    // single-pixel core in the height colour, so the line stands
                                    // out against its own thick stroke.
                                    PlotLine(reusableVectorBuffer, sizeX, x, z, x + offsetX, z + offsetZ, slopeColorRgb, strokeSize, true);

                                    // Colour 0 is also the unpainted value, so a later square
                                    // drawn without overwrite, such as a neighbouring drain cell,
                                    // can cover this outline.
                                    PlotLine(reusableVectorBuffer, sizeX, x, z, x + offsetX, z + offsetZ, 0, 1, true);
                                    PlotLine(reusableVectorBuffer, sizeX, x, z, x + offsetX, z + offsetZ, slopeColorRgb, 0, true);
                                }
                            }
                        }

                    }
                }

                //draw these last to overwrite any other pixels they feel like sitting on
                foreach (PlotLineParams p in plotLinesToDrawLast)
                {
                    // Replays the queued highlights in enqueue order with overwrite on, so they
                    // sit above every stroke drawn in the loops.
                    PlotLine(p.Map, p.SizeX, p.X0, p.Y0, p.X1, p.Y1, p.SlopeColorRGB, p.StrokeSize, p.DrawOverExistingPixel);
                }

                return reusableVectorBuffer;
            }

            SmallChunkMapCoordinate layerOrigin = new SmallChunkMapCoordinate(xCoord, zCoord);
            // Converts the layer's origin into a small chunk coordinate through Mapping before the
            // grid is positioned around it.
            SmallChunkMapCoordinate currentChunk = Mapping.WorldToMapChunkCoordinate(layerOrigin.X, layerOrigin.Z);
            // Shifts back by round(gridSize / 2) in both axes so the origin chunk lies mid-grid.
            // gridSize 31 gives 15.5, which Math.Round's default to-even rule turns into 16.
            SmallChunkMapCoordinate upLeftBorder = new SmallChunkMapCoordinate(-(int)Math.Round(gridSize / 2.0), -(int)Math.Round(gridSize / 2.0));
            SmallChunkMapCoordinate initialChunkCoordinate = upLeftBorder + currentChunk;
            return GenerateStreamPathingIterationVectorMap(mapSizeX, mapSizeZ, worldMapSizeX, worldMapSizeZ, pixelPadding, displayStep, initialChunkCoordinate);
        }

        /// <summary>
        /// Compresses flow magnitudes with a 0.4 power, scaled so that 1000 maps to 1000. An input
        /// of 10 becomes about 158, 100 becomes about 398, and 0 stays 0; a negative input gives
        /// NaN from Math.Pow.
        /// </summary>
        private static double FlowMagnitudeDamping(double flowToDampen)
        {
            double powerBasis = 0.4;
            //should be max magnitude found
            double dampBasisValue = 1000;
            double dampBasisOutput = 1000;

            double numerator = Math.Pow(flowToDampen, powerBasis);
            double denominator = Math.Pow(dampBasisValue, powerBasis);
            return numerator / denominator * dampBasisOutput;
        }

        //i forgot what expanding/compressing values is called in math
        private static double Normalize(double value, double scaleMax, double scaleMin, double valueMax, double valueMin)
        {
            // Linear map of value from [valueMin, valueMax] onto [scaleMin, scaleMax]: valueMin
            // returns scaleMin and valueMax returns scaleMax. Out-of-range values are not clamped,
            // and equal value ends divide by zero, giving infinity or NaN.
            double valueDistance = valueMax - valueMin;

            double scaleDistance = scaleMax - scaleMin;

            double ratio = ((scaleDistance) * (value - valueMin)) / valueDistance;

            return ratio + scaleMin;
        }

        /// <summary>
        /// Stamps a square of side 2 * strokeSize + 1 at every Bresenham point from (x0, y0) to
        /// (x1, y1), both ends included, so strokeSize 0 gives single pixels. With
        /// drawOverExistingPixel false, only pixels still 0 are written, so the first writer wins.
        /// </summary>
        private static void PlotLine(int[] map, int sizeX, int x0, int y0, int x1, int y1, int slopeColorRBG, int strokeSize, bool drawOverExistingPixel)
        {
            // Bresenham's line algorithm
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            // err is the line's error term, with dy kept negative; e2 = 2 * err decides on each
            // step whether to move in x, in y, or in both.
            int err = dx + dy, e2;

            // Array index bounds that the stamp loop checks against, so stamp pixels computed
            // before the first or past the last element are dropped.
            int upperBound = map.GetUpperBound(0);
            int lowerBound = map.GetLowerBound(0);

            while (true)
            {
                //watershed map: 4x4 pixels per stream chunk, so 128x128 for a 512x512 map 
                //watershed map: 5x5 pixels per stream chunk, so 160x160 for a 512x512 map 
                //generated map: 8x8 pixels per stream chunk, so 256x256 for a 512x512 map 

                //if NOT (force overwrite AND pixel is already colored)
                //set pixel color
                //else...
                //don't!
                if (x0 >= 0 && x0 < sizeX && y0 >= 0 && y0 < sizeX)
                {
                    // Square stamp around the current point; a stroke of 2 covers a 5 by 5 block.
                    for(int i = - strokeSize; i <= strokeSize; i++)
                    {
                        for (int v = -strokeSize; v <= strokeSize; v++)
                        {
                            // Row-major index with y as the row, matching the buffer layout used
                            // by GenLayer.
                            int index = (y0 + v) * sizeX + x0 + i;
                            if (index < upperBound && index > lowerBound)
                            {
                                if (drawOverExistingPixel || map[index] == 0)
                                {
                                    map[index] = slopeColorRBG; // Set the pixel color
                                }
                            }
                        }
                    }
                }

                // Stops after the endpoint is plotted, so a line from a point to itself gives one
                // stamp.
                if (x0 == x1 && y0 == y1) break;
                e2 = 2 * err;
                // Steps in x, in y, or both. A diagonal such as (x, z) to (x+1, z+1) gets both
                // steps at once and plots exactly two stamps.
                if (e2 >= dy) { err += dy; x0 += sx; } // sx is going to change x0
                if (e2 <= dx) { err += dx; y0 += sy; } // sy is future change y0
            }
        }

        /// <summary>
        /// Deterministic colour from two ints, so a drain coordinate gets the same colour on every
        /// tile. Each seed goes through a multiply-add step (int arithmetic wraps on overflow by
        /// default), then a shift-and-XOR mix so that nearby seeds land far apart.
        /// </summary>
        public static int GenerateColor(int seed1, int seed2)
        {
            // Generate RNG values from the seeds
            uint state1 = (uint)(seed1 * 1103515245 + 12345);
            uint state2 = (uint)(seed2 * 1103515245 + 12345);

            // XOR-shift operations to scramble the RNG state
            state1 = state1 ^ (state1 << 13) ^ (state1 >> 17) ^ (state1 << 5);
            state2 = state2 ^ (state2 << 13) ^ (state2 >> 17) ^ (state2 << 5);

            // Generate full RGB range (0-255 for each channel)
            int r = (int)(state1 % 256);               // Red channel (0-255)
            int g = (int)(state2 % 256);               // Green channel (0-255)
            int b = (int)((state1 ^ state2) % 256);    // Blue channel (0-255)

            // Each channel takes the low byte of a mixed state, and the third XORs both states so
            // that both seeds affect it; the three bytes are packed with full alpha.
            return ColorUtil.ColorFromRgba(b, g, r, 255);
        }

    }//!class
}//!namespace
