/*
 * Renders a debug map tile that colours each large chunk in a grid, centred on the requested
 * position, by how long that chunk took to generate. GenLayer computes the same grid layout as the
 * other debug layers and passes the top-left chunk to GenerateLargeChunkPerformanceMap. That
 * method reads chunks straight from storage, turns each chunk's total profiled time into a hue
 * through Normalize, and stamps a filled block with PlotLine into the returned int array.
 */
using System;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Vintagestory.API;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace Watersheds.DebugMaps
{
    public class MapLayerDebugLargeChunkProfiledGenTime : MapLayerBase
    {
        private readonly ICoreServerAPI coreServerAPI;
        private readonly WatershedGeneration watershedGeneration;

        public MapLayerDebugLargeChunkProfiledGenTime(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration)
           : base(seed)
        {
            this.coreServerAPI = api;
            this.watershedGeneration = watershedGeneration;
        }

        public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
        {
            // Inclusive upper bound for large-chunk coordinates, map size / 64; chunks beyond it
            // are not drawn.
            var massiveChunkBorderX = coreServerAPI.WorldManager.MapSizeX / 64;
            var massiveChunkBorderZ = coreServerAPI.WorldManager.MapSizeZ / 64;

            var gridCount = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1; //each square of white border will be 1px wide, effectively this is how many 1px by 1px squares there are. rest will be black space.
            var pixelPerGrid = mapSizeX / gridCount / 2;
            // A 256-pixel tile with grid size 17 gives padding 8 and step 15, i.e. 17 cells per
            // row at x = 8, 23, ..., 248.
            var displayStep = (mapSizeX - (pixelPerGrid * 2)) / gridCount;

            var initialChunkCoord = Mapping.WorldToMapChunkCoordinate(xCoord, zCoord).ToLargeChunkCoordinate();

            //top left
            var middleOffset = new LargeChunkMapCoordinate(-(int)Math.Round(gridCount / 2.0), -(int)Math.Round(gridCount / 2.0));

            // Shifts back by round(gridCount/2) cells in both axes so the chunk under the
            // requested position sits in the middle cell.
            var chunkCoord = new LargeChunkMapCoordinate(middleOffset.X + initialChunkCoord.X, middleOffset.Z + initialChunkCoord.Z);

            return GenerateLargeChunkPerformanceMap(mapSizeX, mapSizeZ, massiveChunkBorderX, massiveChunkBorderZ, pixelPerGrid, displayStep, chunkCoord);
        }

        /// <summary>
        /// Each cell is independent: it reads one stored chunk, computes one colour and paints one
        /// block. The map starts all zero, so skipped cells stay black.
        /// </summary>
        private int[] GenerateLargeChunkPerformanceMap(int mapSizeX, int mapSizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, LargeChunkMapCoordinate initialChunkCoordinate)
        {
            var map = new int[mapSizeX * mapSizeZ];
            for (var x = pixelPadding; x <= mapSizeX - pixelPadding; x += displayStep)
            {
                for (var z = pixelPadding; z <= mapSizeZ - pixelPadding; z += displayStep)
                {
                    var initialLocalCoord = new LargeChunkMapCoordinate(x / displayStep, z / displayStep);

                    var chunkCoord = new LargeChunkMapCoordinate(initialChunkCoordinate.X + initialLocalCoord.X, initialChunkCoordinate.Z + initialLocalCoord.Z);

                    if (chunkCoord.X < 0 || chunkCoord.Z < 0 || chunkCoord.X > chunkBorderX || chunkCoord.Z > chunkBorderZ)
                    { continue; } // if out of bounds, skip
                    // Reads storage directly, so only chunks that already exist are shown; a null
                    // result leaves the cell blank.
                    var chunk = watershedGeneration.chunkStorage.GetLarge(new ValueTuple<int, int>(chunkCoord.X, chunkCoord.Z));
                    if (chunk != null && chunk.Type != ChunkType.OUT_OF_BOUNDS)
                    {
                        //base the color as a percentage of the maximum time in the pipeline for a single chunk and a selected max millis
                        var profiling = chunk.Profile;
                        var totalTime = profiling.GetTotalTime();
                        // Total time is capped at 100 ms before it is turned into a hue.
                        var effectiveMillis = Math.Min(totalTime, 100.0);
                        var excessUpperHueRange = 90;

                        // With valueMin 0 and valueMax 100 the hue is 0.9 per millisecond: 0 ms
                        // gives hue 0, 50 ms gives 45 and 100 ms gives 90. Longer times
                        // share the hue 90 of the cap.
                        var fraction = Normalize(effectiveMillis, excessUpperHueRange, 0, 0, 100);

                        int color;
                        color = ColorUtil.HsvToRgb((int)fraction, 255, 255);

                        // A line from (x,z) to (x+1,z+1) with stroke displayStep/2 fills a block
                        // about one step wide; it paints only pixels that are still zero.
                        PlotLine(map, mapSizeX, x, z, x + 1, z + 1, color, displayStep / 2, false);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Normalize a value to a new range - e.g. a value from 0 1000 normalized to 0 - 100
        /// </summary>
        /// <param name="value"> value from 0 - 1000</param>
        /// <param name="valueMin">minimum value the first value can be</param>
        /// <param name="valueMax">maximum value the first value can be</param>
        /// <param name="scaleMax">maximum the value can be reached in the new scale</param>
        /// <param name="scaleMin">minimum the value can be reached in the new scale</param>
        private static double Normalize(double value, double scaleMax, double scaleMin, double valueMin, double valueMax)
        {
            // Here the parameters are ordered valueMin then valueMax, unlike the copies in the
            // other layers. The formula is the same linear map that sends valueMin to scaleMin and
            // valueMax to scaleMax, with no clamping.
            var valueRange = valueMax - valueMin;
            var scaleRange = scaleMax - scaleMin;
            return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
        }

        /// <summary>
        /// Bresenham's algorithm, thank you! This code instead of Imaging library because it's faster.
        /// </summary>
        private static void PlotLine(int[] map, int sizeX, int x0, int y0, int x1, int y1, int slopeColorRBG, int strokeSize, bool drawOverExistingPixel)
        {
            // Bresenham stepper: dx is positive, dy is negative, and err decides whether to
            // advance x, y or both. At every visited point, endpoints included, a square of
            // half-width strokeSize is stamped.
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
                                // A false drawOverExistingPixel keeps any pixel that is already
                                // non-zero.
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
    }
}
