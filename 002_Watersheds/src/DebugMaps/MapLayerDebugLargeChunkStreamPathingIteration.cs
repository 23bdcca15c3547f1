/*
 * Renders a debug map tile of stream paths for each large chunk in a grid centred on the requested
 * position. It shows either the local stream at one pathing iteration, or the final main stream
 * with a coloured dot for each drain. GenerateStreamPathingIterationVectorMap asks the watershed
 * generation for each large chunk at the LargeWaterFlow stage and for its massive chunk at
 * MassiveFinalPreparation. It then paints drain blocks, a massive-stream block, a large-stream
 * block and the latest water-flow arrow. Final-path blocks are queued as PlotLineParams and drawn
 * after all cells, and GenerateColor gives each drain coordinate a stable colour.
 */
using System;
using System.Collections.Generic;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Vintagestory.API;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.WorldGen.Storage;

namespace Watersheds.DebugMaps
{
    /// <summary>
    /// The iteration and the mode are both fixed at construction, so an instance always shows the
    /// same view.
    /// </summary>
    public class MapLayerDebugLargeChunkStreamPathingIteration : MapLayerBase
    {
        private readonly ICoreServerAPI coreServerAPI;
        private readonly WatershedGeneration watershedGeneration;
        /// <summary>
        /// Iteration index handed to TryGetStreams for each land chunk.
        /// </summary>
        public readonly int streamPathingIterationStage;
        /// <summary>
        /// When true, chunks on a large main stream path get the yellow block and drain dot instead
        /// of the iteration view.
        /// </summary>
        private readonly bool drawFinalStreamPathInstead;

        public MapLayerDebugLargeChunkStreamPathingIteration(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration, int streamPathingIterationStage, bool drawFinalStreamPathInstead)
            : base(seed)
        {
            this.coreServerAPI = api;
            this.watershedGeneration = watershedGeneration;
            this.drawFinalStreamPathInstead = drawFinalStreamPathInstead;
            this.streamPathingIterationStage = streamPathingIterationStage;
        }

        public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
        {
            // Inclusive large-chunk coordinate bound, map size / 64; chunks beyond it are not
            // drawn.
            var massiveChunkBorderX = coreServerAPI.WorldManager.MapSizeX / 64;
            var massiveChunkBorderZ = coreServerAPI.WorldManager.MapSizeZ / 64;

            var gridCount = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1; //each square of white border will be 1px wide, effectively this is how many 1px by 1px squares there are. rest will be black space.
            var pixelPerGrid = mapSizeX / gridCount / 2;
            // A 256-pixel tile with grid size 17 gives padding 8 and step 15, with cells at x = 8,
            // 23, ..., 248.
            var displayStep = (mapSizeX - pixelPerGrid * 2) / gridCount;

            var coord = new SmallChunkMapCoordinate(xCoord, zCoord);
            var initialChunkCoord = Mapping.WorldToMapChunkCoordinate(coord.X, coord.Z).ToLargeChunkCoordinate();

            //top left
            var middleOffset = new LargeChunkMapCoordinate(-(int)Math.Round(gridCount / 2.0), -(int)Math.Round(gridCount / 2.0));

            // Top-left chunk of the grid: the chunk under the tile position minus
            // round(gridCount/2) in both axes, e.g. 8 for gridCount 16.
            var chunkCoord = new LargeChunkMapCoordinate(middleOffset.X + initialChunkCoord.X, middleOffset.Z + initialChunkCoord.Z);

            return GenerateStreamPathingIterationVectorMap(mapSizeX, mapSizeZ, massiveChunkBorderX, massiveChunkBorderZ, pixelPerGrid, displayStep, chunkCoord);
        }

        /// <summary>
        /// Arguments for one deferred PlotLine call. Map holds the tile's own array, so replaying
        /// the call writes into the map that is returned.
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
            public required int StrokeSize { get; set; }
            public required bool DrawOverExistingPixel { get; set; }
        }


        /// <summary>
        /// Paint order within a cell matters: the massive block, the red iteration block and the
        /// flow arrow all overwrite, so each one covers the one before it. Queued final-path draws
        /// are replayed last and overwrite everything in their square, including arrows from
        /// neighbouring cells.
        /// </summary>
        private int[] GenerateStreamPathingIterationVectorMap(int mapSizeX, int mapSizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, LargeChunkMapCoordinate initialChunkCoord)
        {
            var map = new int[mapSizeX * mapSizeZ];
            var seaLevelHue = 170;
            var defaultDriftColor = ColorUtil.ColorFromRgba(121, 0, 2, 255); //infant (val 0) stream color
            var mainRiverDrainColor = ColorUtil.ColorFromRgba(200, 100, 50, 255); // orange

            var normalStreamColor = ColorUtil.ColorFromRgba(255, 180, 0, 255); //yellow
            var selectedStreamColor = ColorUtil.ColorFromRgba(180, 0, 100, 255); // red
            var massiveSelectedStreamColor = ColorUtil.ColorFromRgba(235, 206, 160, 255); // string
            // Filled during the grid pass and replayed in queue order after it.
            Queue<PlotLineParams> dontDrawFirst = new Queue<PlotLineParams>();
            for (var x = pixelPadding; x <= mapSizeX - pixelPadding; x += displayStep)
            {
                for (var z = pixelPadding; z <= mapSizeZ - pixelPadding; z += displayStep)
                {
                    var initialLocalCoord = new LargeChunkMapCoordinate(x / displayStep, z / displayStep);
                    var chunkCoord = new LargeChunkMapCoordinate(initialChunkCoord.X + initialLocalCoord.X, initialChunkCoord.Z + initialLocalCoord.Z);

                    if (chunkCoord.X < 0 || chunkCoord.Z < 0 || chunkCoord.X > chunkBorderX || chunkCoord.Z > chunkBorderZ)
                    { continue; } //if out of bounds, skip

                    // Requests the chunk at the LargeWaterFlow stage; a null result leaves the
                    // cell blank.
                    var chunk = watershedGeneration.EnsureLargeChunkAtStage(chunkCoord.X, chunkCoord.Z, GenerationStage.LargeWaterFlow);
                    if (chunk != null)
                    {
                        switch (chunk.Type)
                        {
                            case ChunkType.OUT_OF_BOUNDS: //nothing to do
                                continue;
                            case ChunkType.DRAIN:
                                // Drain blocks use non-overwriting strokes, so they only fill
                                // pixels that are still zero.
                                PlotLine(map, mapSizeX, x, z, x + 1, z + 1, defaultDriftColor, displayStep / 2, false); //color the drain
                                continue;
                            case ChunkType.RIVER_DRAIN:
                                PlotLine(map, mapSizeX, x, z, x + 1, z + 1, mainRiverDrainColor, displayStep / 2, false); //color the drain
                                continue;
                            case ChunkType.LAND:
                                var massiveChunk = chunkCoord.ToMassiveChunkCoordinate();
                                // The massive chunk that contains this large chunk, requested at
                                // MassiveFinalPreparation so that its list of influencing massive
                                // streams can be read.
                                var massiveChunkBase = watershedGeneration.EnsureMassiveChunkAtStage(massiveChunk.X, massiveChunk.Z, GenerationStage.MassiveFinalPreparation);
                              
                                if (massiveChunkBase?.MassiveStreamsInfluencingThisChunk.Value != null)
                                {
                                    // The first influencing massive stream system whose main path
                                    // contains this massive chunk triggers a full block, and the
                                    // loop then stops, so several matching systems still draw only
                                    // once.
                                    foreach (var massiveMainStreamCoord in massiveChunkBase.MassiveStreamsInfluencingThisChunk.Value)
                                    {
                                        var stream = watershedGeneration.chunkStorage.GetMassiveStreamSystem(massiveMainStreamCoord);
                                        if (stream != null && stream.MainStreamChunkCoordinatesContainer.Contains(massiveChunk))
                                        {
                                            PlotLine(map, mapSizeX, x, z, x + 1, z + 1 , massiveSelectedStreamColor, displayStep / 2, true);
                                            break;
                                        }
                                    }
                                }

                                // When pathing data is null, no stream block is drawn and only the
                                // flow arrow below is added.
                                var streamingData = chunk.LargeMainStreamPathingData;
                                if (streamingData != null)
                                {
                                    // localStream is null or empty when the chunk has no stream at
                                    // this iteration; in that case the red block is skipped.
                                    streamingData.TryGetStreams(this.streamPathingIterationStage, out ConcurrentHashSet<LargeChunkMapCoordinate>? localStream);
                                    LargeChunkMapCoordinate? drain = null;
                                    var doesOverlap = false;

                                    // Finds the first large stream system whose main path contains
                                    // this chunk and records its drain. doesOverlap and drain are
                                    // set together, so drain.Value below is read only when a match
                                    // was found.
                                    foreach (var largeMainStreamCoord in chunk.LargeStreamsInfluencingThisChunk.Value)
                                    {
                                        var stream = watershedGeneration.chunkStorage.GetLargeStreamSystem(largeMainStreamCoord);

                                        if (stream.MainStreamChunkCoordinatesContainer.Contains(chunkCoord))
                                        {
                                            doesOverlap = true;
                                            drain = stream.DrainCoordinate;
                                            break;
                                        }
                                    }

                                    // Final-path mode needs an overlap; without one, or with the
                                    // mode off, the code falls back to the iteration view.
                                    if (this.drawFinalStreamPathInstead && chunk.LargeStreamsInfluencingThisChunk.Value != null && doesOverlap)
                                    {
                                        //draw selected stream and then a dot in the center for the drain point
                                        var color = normalStreamColor;
                                        // Queued instead of drawn now, so that blocks and arrows
                                        // from later cells, which are drawn with overwrite, cannot
                                        // cover it.
                                        dontDrawFirst.Enqueue(new PlotLineParams()
                                        {
                                            Map = map,
                                            SizeX = mapSizeX,
                                            X0 = x,
                                            Y0 = z,
                                            X1 = x + 1,
                                            Y1 = z + 1,
                                            SlopeColorRGB = color,
                                            StrokeSize = displayStep / 2,
                                            DrawOverExistingPixel = true
                                        }); // selected stream
                                        // The colour depends only on the drain coordinate, so
                                        // every chunk draining to the same point gets the same dot
                                        // colour.
                                        var drainColor = GenerateColor(drain.Value.X, drain.Value.Z);
                                        // Stroke displayStep/8 (1 for step 15) gives a small
                                        // centred dot; it is queued after the yellow block so it
                                        // stays on top.
                                        dontDrawFirst.Enqueue(new PlotLineParams()
                                        {
                                            Map = map,
                                            SizeX = mapSizeX,
                                            X0 = x,
                                            Y0 = z,
                                            X1 = x + 1,
                                            Y1 = z + 1,
                                            SlopeColorRGB = drainColor,
                                            StrokeSize = displayStep / 8,
                                            DrawOverExistingPixel = true
                                        }); // bright dot in the center for drain
                                    }
                                    else if (localStream != null && localStream.Count > 0) //if there's a valid last stream on this chunk, draw it, otherwise too many valid options to display
                                    {
                                        var color = selectedStreamColor;
                                        // Red block for chunks that have a stream at the chosen
                                        // iteration.
                                        PlotLine(map, mapSizeX, x, z, x + 1, z + 1, color, displayStep / 2, true);
                                    }
                                }
                                if (chunk.WaterFlowData != null && chunk.WaterFlowData.FlowStageCount > 0)
                                {
                                    // Unlike the flow-iteration layer, this always uses the most
                                    // recent flow stage.
                                    var flowStage = chunk.WaterFlowData.CurrentLastFlowStage;
                                    if (flowStage != null)
                                    {
                                        var sampleSlope = flowStage.Slope;
                                        var currentFlow = flowStage.Magnitude;
                                        // Damped as 1000 * (f/1000)^0.4, so a flow of 32 becomes
                                        // about 252.
                                        var flowMagnitude = FlowMagnitudeDamping(currentFlow);

                                        //use the current height on land as the hue
                                        var height = sampleSlope.Height;

                                        int slopeHue;
                                        // Every cell at or below sea level gets hue 170.
                                        if (height <= WatershedsMod.SeaLevel)
                                        {
                                            slopeHue = seaLevelHue;
                                        }
                                        else
                                        {
                                            var hslScaleMax = 0;
                                            var hslScaleMin = 85;
                                            // Above sea level the height is clamped to the range
                                            // from SeaLevel to MapSizeY - MapSizeY/3, then mapped
                                            // from hue 85 at sea level to 0 at the cap.
                                            var hslValueMax = coreServerAPI.WorldManager.MapSizeY - (coreServerAPI.WorldManager.MapSizeY / 3); //cap the high end bc it gets muddy imo
                                            var hslValueMin = WatershedsMod.SeaLevel;
                                            if (height > hslValueMax)
                                            {
                                                height = coreServerAPI.WorldManager.MapSizeY - (coreServerAPI.WorldManager.MapSizeY / 3);
                                            }
                                            if (height < hslValueMin)
                                            {
                                                height = WatershedsMod.SeaLevel;
                                            }
                                            // scaleRange is -85, so the hue falls as height rises;
                                            // halfway up gives 42.5, truncated to 42.
                                            slopeHue = (int)Normalize(height, hslScaleMax, hslScaleMin, hslValueMax, hslValueMin);
                                        }
                                        var slopeColorRBG = ColorUtil.HsvToRgb(slopeHue, 255, 255);

                                        //block marker for height under:
                                        if (x < mapSizeX && z < mapSizeZ)
                                        {
                                            map[z * mapSizeX + x] = slopeColorRBG;
                                        }

                                        //direction marker:
                                        var angleRadians = Math.PI * sampleSlope.DegreesAngle / 180.0; //180 is PI in radians
                                        // The arrow vector is minus the slope direction at 10 px
                                        // per unit of magnitude, truncated toward zero: magnitude
                                        // 0.5 at 90 degrees gives (0, -5).
                                        var xMagnitude = -(int)(sampleSlope.Magnitude * Math.Cos(angleRadians) * 10.0); //relationshiop to magnitude of slope
                                        var zMagnitude = -(int)(sampleSlope.Magnitude * Math.Sin(angleRadians) * 10.0);

                                        var sizeMaxRange = 10.0;
                                        var noFlowMagnitudeRange = 0.0;
                                        var flowMagnitudeRange = 1000.0;
                                        var flowMagnitudeNormalizedValue = 0.0;
                                        // Half-width is damped flow / 100, so 252 gives 2 and 1000
                                        // gives 10.
                                        var size = (int)Normalize(flowMagnitude, sizeMaxRange, noFlowMagnitudeRange, flowMagnitudeRange, flowMagnitudeNormalizedValue); //has to be an int cuz image shenanigans

                                        // A wide coloured stroke, then a 3-pixel black band
                                        // (stroke 1), then a 1-pixel coloured core (stroke 0), all
                                        // overwriting.
                                        PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, slopeColorRBG, size, true);

                                        // add a black border around the lines to increase readability
                                        PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, 0, 1, true);
                                        PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, slopeColorRBG, 0, true);
                                    }
                                }

                                break;
                        }
                    }
                }
            }

            // Replays the deferred draws in enqueue order, so each drain dot lands after its own
            // yellow block.
            foreach (var q in dontDrawFirst)
            {
                PlotLine(q.Map, q.SizeX, q.X0, q.Y0, q.X1, q.Y1, q.SlopeColorRGB, q.StrokeSize, q.DrawOverExistingPixel);
            }

            return map;
        }

        /// <summary>
        /// 1000 maps to itself; flows below it are raised and flows above it compressed, e.g. 32
        /// becomes about 252.
        /// </summary>
        private static double FlowMagnitudeDamping(double flowToDampen)
        {
            var pow = 0.4;
            var baseline = 1000;
            var multplier = 1000;
            return Math.Pow(flowToDampen, pow) / Math.Pow(baseline, pow) * multplier;
        }

        /// <summary>
        /// Normalize a value to a new range - e.g. a value from 0 1000 normalized to 0 - 100.
        /// Value must be withing the given range.
        /// </summary>
        /// <param name="value"> value from 0 - 1000</param>
        /// <param name="valueMin">minimum value the first value can be</param>
        /// <param name="valueMax">maximum value the first value can be</param>
        /// <param name="scaleMax">maximum the value can be reached in the new scale</param>
        /// <param name="scaleMin">minimum the value can be reached in the new scale</param>
        private static double Normalize(double value, double scaleMax, double scaleMin, double valueMax, double valueMin)
        {
            // Linear map that sends valueMin to scaleMin and valueMax to scaleMax; inputs outside
            // the value range are extrapolated, not clamped.
            var valueRange = valueMax - valueMin;
            var scaleRange = scaleMax - scaleMin;
            return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
        }

        /// <summary>
        /// Bresenham's algorithm, thank you! This code instead of Imaging library because it's faster.
        /// </summary>
        private static void PlotLine(int[] map, int sizeX, int x0, int y0, int x1, int y1, int slopeColorRBG, int strokeSize, bool drawOverExistingPixel)
        {
            // Bresenham stepper: err = dx + dy, with dy negative, decides whether to step x, y or
            // both, and each visited point gets a square of half-width strokeSize. From (0,0) to
            // (1,1) it plots (0,0), then (1,1), then stops.
            var dx = Math.Abs(x1 - x0);
            var sx = x0 < x1 ? 1 : -1;
            var dy = -Math.Abs(y1 - y0);
            var sy = y0 < y1 ? 1 : -1;
            var err = dx + dy;

            while (true)
            {
                if (x0 >= 0 && x0 < sizeX && y0 >= 0 && y0 < sizeX) //make sure within bounds
                {
                    for (int xOffset = -strokeSize; xOffset <= strokeSize; xOffset++)
                    {
                        for (int yOffset = -strokeSize; yOffset <= strokeSize; yOffset++)
                        {
                            var index = ((y0 + yOffset) * sizeX) + x0 + xOffset;
                            var upperMapLimit = map.GetUpperBound(0);
                            var lowerMapLimit = map.GetLowerBound(0);
                            if (index < upperMapLimit && index > lowerMapLimit)
                            {
                                // Non-overwriting strokes fill only zero pixels, and black counts
                                // as zero.
                                if (drawOverExistingPixel || map[index] == 0)
                                {
                                    map[index] = slopeColorRBG; //assumes RBG values
                                }
                            }
                        }
                    }
                }
                if (x0 == x1 && y0 == y1) break;
                var e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Deterministic colour from two ints: each goes through a wrapping multiply-add and a
        /// shift-xor mix. Red, green and blue then come from the low 8 bits of hash1, hash2 and
        /// their xor. unchecked lets the multiply wrap instead of throwing in a checked context.
        /// </summary>
        public static int GenerateColor(int seed1, int seed2)
        {
            unchecked
            {
                uint hash1 = (uint)(seed1 * 1103515245 + 12345);
                uint hash2 = (uint)(seed2 * 1103515245 + 12345);

                hash1 = hash1 ^ (hash1 << 13) ^ (hash1 >> 17) ^ (hash1 << 5);
                hash2 = hash2 ^ (hash2 << 13) ^ (hash2 >> 17) ^ (hash2 << 5);

                byte r = (byte)(hash1 % 256);
                byte g = (byte)(hash2 % 256);
                byte b = (byte)((hash1 ^ hash2) % 256);

                // The components are passed in b, g, r order, so the r byte goes into
                // ColorFromRgba's third argument.
                return ColorUtil.ColorFromRgba(b, g, r, 255);
            }
        }
    }
}
