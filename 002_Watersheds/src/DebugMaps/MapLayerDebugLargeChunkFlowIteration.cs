/*
 * Renders one debug map tile showing, for each large chunk in a square grid centred on the
 * requested position, the water-flow state at one fixed flow iteration. GenLayer turns the tile
 * size and the configured grid size into a pixel padding and step, works out the top-left large
 * chunk, and passes these to GenerateFlowIterationVectorMap. That method walks the grid, looks
 * each chunk up in the watershed generation, and paints drains as filled blocks and land as a
 * height-coloured arrow. Normalize and FlowMagnitudeDamping turn height and flow into hue and
 * stroke width, and PlotLine does every pixel write into the single int array that is returned.
 */
using System;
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

namespace Watersheds.DebugMaps
{
    /// <summary>
    /// A map layer whose output is a tile of packed colours; all its state is set in the
    /// constructor, so an instance always shows the same flow iteration.
    /// </summary>
    public class MapLayerDebugLargeChunkFlowIteration : MapLayerBase
    {
        private readonly ICoreServerAPI coreServerAPI;
        private readonly WatershedGeneration watershedGeneration;
        /// <summary>
        /// Index passed to TryGetFlowStage for every land chunk; a chunk with no stage at this
        /// index is left blank.
        /// </summary>
        public readonly int flowIterationStage;

        public MapLayerDebugLargeChunkFlowIteration(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration, int flowIterationStage)
            : base(seed)
        {
            this.coreServerAPI = api;
            this.watershedGeneration = watershedGeneration;
            this.flowIterationStage = flowIterationStage;
        }

        public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
        {
            // Inclusive upper bound for large-chunk coordinates, i.e. map size / 64; a world
            // 1,024,000 blocks wide gives 16000.
            var massiveChunkBorderX = coreServerAPI.WorldManager.MapSizeX / 32 / 2;
            var massiveChunkBorderZ = coreServerAPI.WorldManager.MapSizeZ / 32 / 2;

            var gridCount = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1; //each square of white border will be 1px wide, effectively this is how many 1px by 1px squares there are. rest will be black space.
            // With mapSizeX 256 and a grid size of 17: gridCount is 16, pixelPerGrid is 256/16/2 =
            // 8 and displayStep is (256 - 16)/16 = 15, so cells start at x = 8, 23, ..., 248,
            // which is 17 cells per row.
            var pixelPerGrid = mapSizeX / gridCount / 2;
            var displayStep = (mapSizeX - pixelPerGrid * 2) / gridCount;

            var coord = new SmallChunkMapCoordinate(xCoord, zCoord);
            // The large chunk under the tile position; it ends up in the middle cell of the grid.
            var initialChunkCoord = Mapping.WorldToMapChunkCoordinate(coord.X, coord.Z).ToLargeChunkCoordinate();

            //top left
            var middleOffset = new LargeChunkMapCoordinate(-(int)Math.Round(gridCount / 2.0), -(int)Math.Round(gridCount / 2.0));

            // middleOffset is -round(gridCount/2), e.g. -8 for 16, so local cell 8 lands on
            // initialChunkCoord. Math.Round rounds halves to even by default, so gridCount 13
            // gives -6 and 15 gives -8.
            var mapCoord = middleOffset + initialChunkCoord;
            return GenerateFlowIterationVectorMap(mapSizeX, mapSizeZ, massiveChunkBorderX, massiveChunkBorderZ, pixelPerGrid, displayStep, mapCoord);
        }

        /// <summary>
        /// The array starts all zero, which PlotLine treats as unpainted. Cells are visited column
        /// by column, and a later stroke covers an earlier one only where it is drawn with
        /// drawOverExistingPixel true.
        /// </summary>
        private int[] GenerateFlowIterationVectorMap(int mapSizeX, int mapSizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, LargeChunkMapCoordinate initialChunkCoord)
        {
            var map = new int[mapSizeX * mapSizeZ];
            var seaLevelHue = 170;
            var driftColor = ColorUtil.ColorFromRgba(121, 0, 2, 255);
            var mainRiverDrainColor = ColorUtil.ColorFromRgba(200, 100, 50, 255); // orange
            // The <= bound includes the last cell at mapSizeX - pixelPadding (248 in the example
            // above).
            for (var x = pixelPadding; x <= mapSizeX - pixelPadding; x += displayStep)
            {
                for (var z = pixelPadding; z <= mapSizeZ - pixelPadding; z += displayStep)
                {
                    // Pixel to cell index by integer division: 8/15 = 0, 23/15 = 1, ..., 248/15 =
                    // 16, so the padding never shifts a cell onto its neighbour's index.
                    var initialLocalCoord = new LargeChunkMapCoordinate(x / displayStep, z / displayStep);
                    var chunkCoord = initialChunkCoord + initialLocalCoord;
                    // Negative coordinates and those past the border stay black; the border value
                    // itself is still drawn.
                    if (chunkCoord.X < 0 || chunkCoord.Z < 0 || chunkCoord.X > chunkBorderX || chunkCoord.Z > chunkBorderZ)
                    { continue; } //if chunks out of scope, skip
                    // Only a found result is drawn; any other lookup result leaves the cell empty.
                    var result = watershedGeneration.TryFindLargeChunkWithCoordinates(chunkCoord, out var chunkBase);
                    if (result == TryFindChunkResult.Found)
                    {
                        switch (chunkBase.Type)
                        {
                            case ChunkType.OUT_OF_BOUNDS: //nothing to do
                                continue;
                            case ChunkType.DRAIN:
                                // A line from (x,z) to (x+1,z+1) with stroke displayStep/2 stamps
                                // two overlapping squares, e.g. 15 pixels wide for step 15, giving
                                // a filled block. It paints only pixels that are still zero.
                                PlotLine(map, mapSizeX, x, z, x + 1, z + 1, driftColor, displayStep / 2, false); //color the drain
                                continue;
                            case ChunkType.RIVER_DRAIN:
                                PlotLine(map, mapSizeX, x, z, x + 1, z + 1, mainRiverDrainColor, displayStep / 2, false); //color the drain
                                continue;
                            case ChunkType.LAND:
                                // Land without any flow stages has nothing to show and stays
                                // blank.
                                if (chunkBase.WaterFlowData == null || chunkBase.WaterFlowData.FlowStageCount == 0)
                                {
                                    continue;
                                }
                                // If the chunk never reached this iteration the out value is null
                                // and the cell is skipped just below.
                                chunkBase.WaterFlowData.TryGetFlowStage(flowIterationStage, out FlowStage? flowStage);
                                var sampleSlope = flowStage?.Slope;

                                if (flowStage == null)
                                {
                                    continue; //there's no data to display
                                }
                                var currentFlow = flowStage.Magnitude;
                                // Damping flattens large flows: 32 becomes 32^0.4 / 1000^0.4 *
                                // 1000, about 252, while 1000 stays 1000 and 0 stays 0.
                                var flowMagnitude = FlowMagnitudeDamping(currentFlow);

                                //use the current height on land as the hue
                                var height = sampleSlope.Height;
                                int slopeHue;
                                // Every cell at or below sea level gets the same hue, 170, instead
                                // of a point on the height scale.
                                if (height <= WatershedsMod.SeaLevel)
                                {
                                    slopeHue = seaLevelHue;
                                }
                                else
                                {
                                    var hslScaleMax = 0;
                                    var hslScaleMin = 85;
                                    // Heights are clamped to the range from SeaLevel to two thirds
                                    // of MapSizeY before scaling; MapSizeY 256 gives a cap of 256
                                    // - 85 = 171.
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
                                    // scaleRange is 0 - 85 = -85, so the hue runs from 85 at sea
                                    // level down to 0 at the cap; a height halfway between gives
                                    // 42.5, truncated to 42.
                                    slopeHue = (int)Normalize(height, hslScaleMax, hslScaleMin, hslValueMax, hslValueMin);
                                }
                                var slopeColorRBG = ColorUtil.HsvToRgb(slopeHue, 255, 255);

                                //block marker for height under:
                                if (x < mapSizeX && z < mapSizeZ)
                                {
                                    // Marks the cell origin with the height colour; the arrow
                                    // drawn next starts on this same pixel.
                                    map[z * mapSizeX + x] = slopeColorRBG;
                                }

                                //direction marker:
                                var angleRadians = (Math.PI * sampleSlope.DegreesAngle) / 180.0; //180 is PI in radians
                                // The arrow follows the negated slope vector at 10 pixels per unit
                                // of slope magnitude, so magnitude 1 at 0 degrees gives (-10, 0).
                                // The int cast truncates toward zero, so magnitudes under 0.1 give
                                // a zero-length arrow that is only a stamp at (x,z).
                                var xMagnitude = -(int)(sampleSlope.Magnitude * Math.Cos(angleRadians) * 10.0); //relationshiop to magnitude of slope
                                var zMagnitude = -(int)(sampleSlope.Magnitude * Math.Sin(angleRadians) * 10.0);

                                var sizeMaxRange = 10.0;
                                var noFlowMagnitudeRange = 0.0;
                                var flowMagnitudeRange = 1000.0;
                                var flowMagnitudeNormalizedValue = 0.0;
                                // Stroke half-width is damped flow / 100: damped flow 252 gives 2
                                // (a 5-pixel-wide stroke) and 1000 gives 10. Values above 1000 are
                                // not clamped and give wider strokes.
                                var size = (int)Normalize(flowMagnitude, sizeMaxRange, noFlowMagnitudeRange, flowMagnitudeRange, flowMagnitudeNormalizedValue); //has to be an int cuz image shenanigans

                                // Three overwriting passes on the same path: the wide coloured
                                // stroke, a 3-pixel black band (stroke 1) over its centre, then a
                                // 1-pixel coloured core (stroke 0). When size is 0 or 1, the black
                                // pass fully covers the first stroke.
                                PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, slopeColorRBG, size, true);

                                // add a black border around the lines to increase readability
                                PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, 0, 1, true);
                                PlotLine(map, mapSizeX, x, z, x + xMagnitude, z + zMagnitude, slopeColorRBG, 0, true);

                                break;
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Computes 1000 * (f/1000)^0.4, so 1000 maps to itself, smaller flows are raised and
        /// larger ones compressed.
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
            // Linear map that sends valueMin to scaleMin and valueMax to scaleMax. scaleMax may be
            // below scaleMin to invert the scale, and inputs outside the value range are
            // extrapolated, not clamped.
            var valueRange = valueMax - valueMin;
            var scaleRange = scaleMax - scaleMin;
            return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
        }

        /// <summary>
        /// Bresenham's algorithm, thank you! This code instead of Imaging library because it's faster.
        /// </summary>
        private static void PlotLine(int[] map, int sizeX, int x0, int y0, int x1, int y1, int slopeColorRBG, int strokeSize, bool drawOverExistingPixel)
        {
            // Integer Bresenham: dx is positive, dy is kept negative, and err decides whether the
            // next step moves x, y or both. For (0,0) to (1,1): dx 1, dy -1, err 0; after plotting
            // (0,0), e2 = 0 passes both tests, and the next point (1,1) is plotted and ends the
            // loop.
            var dx = Math.Abs(x1 - x0);
            var sx = x0 < x1 ? 1 : -1;
            var dy = -Math.Abs(y1 - y0);
            var sy = y0 < y1 ? 1 : -1;
            var err = dx + dy;

            while (true)
            {
                // At each point a square (2*strokeSize+1) pixels wide is stamped, so strokeSize 0
                // writes one pixel and 1 writes a 3x3 block.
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
                                // With drawOverExistingPixel false only zero pixels are written,
                                // and black (0) counts as empty, so such a stroke can still fill
                                // black band pixels.
                                if (drawOverExistingPixel || map[index] == 0)
                                {
                                    map[index] = slopeColorRBG; //assumes RBG values
                                }
                            }
                        }
                    }
                }
                // The current point is plotted before this check, so the endpoint is always drawn
                // when it is in bounds.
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
    }
}
