/*
 * Builds a debug image of how long generation took for each massive watershed chunk, on a grid
 * centred on the requested position. GenLayer works out the grid spacing and the top-left massive
 * chunk. GenerateMassiveChunkPerformanceMap then reads each chunk straight from chunkStorage,
 * turns its total profiled time into a hue and stamps a square through PlotLine. Cells whose chunk
 * storage does not return stay blank, since this layer only reads storage and never calls
 * EnsureMassiveChunkAtStage.
 */
using System;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;

namespace Watersheds.DebugMaps;

public class MapLayerDebugMassiveChunkProfiledGenTime : MapLayerBase
{
    /// <summary>
    /// Read only for the world size used in the bounds check.
    /// </summary>
    private ICoreServerAPI sapi;
    /// <summary>
    /// Source of the chunk storage read for every sample.
    /// </summary>
    private WorldGen.WatershedGeneration watershedGeneration;

    public MapLayerDebugMassiveChunkProfiledGenTime(long seed, ICoreServerAPI api, WorldGen.WatershedGeneration watershedGeneration) : base(seed)
    {
        sapi = api;
        this.watershedGeneration = watershedGeneration;
    }

    public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
    {
        // Highest massive-chunk index accepted per axis, inclusive.
        int borderX = sapi.WorldManager.MapSizeX / 128;
        int borderZ = sapi.WorldManager.MapSizeZ / 128;

        // Same spacing as the other grid layers: sampleGridSize + 1 samples per axis, displayStep
        // pixels apart, with about half a cell of padding on each side.
        int sampleGridSize = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1;
        int pixelPadding = mapSizeX / sampleGridSize / 2;
        int displayStep = (mapSizeX - pixelPadding * 2) / sampleGridSize;

        WorldGen.Coordinates.MassiveChunkMapCoordinate currentChunk = WorldGen.Mapping.WorldToMapChunkCoordinate(xCoord, zCoord)
            .ToLargeChunkCoordinate().ToMassiveChunkCoordinate();


        // An offset of -round(sampleGridSize / 2) puts the current massive chunk near the centre
        // of the grid.
        WorldGen.Coordinates.MassiveChunkMapCoordinate upLeftBorder = new(-(int)Math.Round((double)sampleGridSize / 2), -(int)Math.Round((double)sampleGridSize / 2));
        WorldGen.Coordinates.MassiveChunkMapCoordinate initialChunkCoordinate = new(upLeftBorder.X + currentChunk.X, upLeftBorder.Z + currentChunk.Z);

        return GenerateMassiveChunkPerformanceMap(mapSizeX, mapSizeZ, borderX, borderZ, pixelPadding, displayStep, initialChunkCoordinate);
    }

    /// <summary>
    /// Maps each sample pixel to a massive chunk relative to initialChunkCoordinate and paints its
    /// profiled-time marker; out-of-range, missing and OUT_OF_BOUNDS chunks are skipped.
    /// </summary>
    private int[] GenerateMassiveChunkPerformanceMap(int mapSizeX, int mapSizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, WorldGen.Coordinates.MassiveChunkMapCoordinate initialChunkCoordinate)
    {
        int[] img = new int[mapSizeX * mapSizeZ];

        for (int pixelX = pixelPadding; pixelX <= mapSizeX - pixelPadding; pixelX += displayStep)
        {
            for (int pixelZ = pixelPadding; pixelZ <= mapSizeZ - pixelPadding; pixelZ += displayStep)
            {
                WorldGen.Coordinates.MassiveChunkMapCoordinate relativeMassiveChunkOffset = new(pixelX / displayStep, pixelZ / displayStep);
                WorldGen.Coordinates.MassiveChunkMapCoordinate massiveChunkCoordinate = new(
                    initialChunkCoordinate.X + relativeMassiveChunkOffset.X,
                    initialChunkCoordinate.Z + relativeMassiveChunkOffset.Z);

                if (massiveChunkCoordinate.X < 0 || massiveChunkCoordinate.Z < 0 || massiveChunkCoordinate.X > chunkBorderX || massiveChunkCoordinate.Z > chunkBorderZ)
                {
                    continue;// skip out of world bounds
                }

                // Reads only what storage already holds for this coordinate; a null result leaves
                // the cell blank.
                WorldGen.WatershedChunks.MassiveWatershedChunk? chunk = watershedGeneration.chunkStorage.GetMassive((massiveChunkCoordinate.X, massiveChunkCoordinate.Z));

                if (chunk == null)
                {
                    continue;
                }

                if (chunk.Type == WorldGen.WatershedChunks.ChunkType.OUT_OF_BOUNDS)
                {
                    continue;
                }


                double totalChunkTime = chunk.Profile.GetTotalTime();

                // Totals above 100 are capped, so all very slow chunks share one colour.
                double maxTime = Math.Min(totalChunkTime, 100);

                // Uses this class's Normalize argument order (valueMin before valueMax): a total
                // of 0 gives hue 0 and each unit adds 0.9, so a total of 50 gives hue 45.
                int hsvColor = (int)Normalize(maxTime, 90, 0, 0, 100);

                int profileColor = ColorUtil.HsvToRgb(hsvColor, 255, 255);

                // A line from the sample pixel to its diagonal neighbour with stroke displayStep /
                // 2 paints two overlapping squares covering about one cell; with
                // drawOverExistingPixel false it only fills pixels still 0.
                PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + 1, pixelZ + 1, profileColor, displayStep / 2, false);
            }
        }

        return img;
    }


    /// <summary>
    /// Unlike the Normalize of the other layers, this one takes valueMin before valueMax; it maps
    /// valueMin to scaleMin and valueMax to scaleMax.
    /// </summary>
    static private double Normalize(double value, double scaleMax, double scaleMin, double valueMin, double valueMax)
    {
        double valueRange = (valueMax - valueMin);
        double scaleRange = (scaleMax - scaleMin);
        return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
    }

    /// <summary>
    /// Walks the integer points from (x0, y0) to (x1, y1) with Bresenham's error term and stamps a
    /// (2 * strokeSize + 1) square of colour at each point. When drawOverExistingPixel is false
    /// only pixels still 0 are painted, so the first colour written to a pixel stays.
    /// </summary>
    static void PlotLine(int[] map, int sizeX, int x0, int y0, int x1, int y1, int slopeColorRBG, int strokeSize, bool drawOverExistingPixel)
    {
        //Bresenham's line algorithm
        int dx = Math.Abs(x1 - x0);
        int sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0);
        int sy = y0 < y1 ? 1 : -1;
        // error tracks the distance from the ideal line; dy is stored negative so one sum serves
        // both axes.
        int error = dx + dy;

        int upperBound = map.GetUpperBound(0);
        int lowerBound = map.GetLowerBound(0);

        while (true)
        {
            //plot xy
            if (x0 >= 0 && x0 < sizeX && y0 >= 0 && y0 < sizeX)
            {
                //paint a square around the point to make it more visible
                for (int squareX = -strokeSize; squareX <= strokeSize; squareX++)
                {
                    for (int squareY = -strokeSize; squareY <= strokeSize; squareY++)
                    {
                        int index = (y0 + squareY) * sizeX + x0 + squareX;

                        // safety: don't draw if out of bounds
                        if (index >= upperBound || index <= lowerBound)
                        {
                            continue;
                        }

                        if (drawOverExistingPixel || map[index] == 0)
                        {
                            map[index] = slopeColorRBG;
                        }
                    }
                }
            }

            // The end point is plotted before this check, so both ends of the line are drawn.
            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            // Doubling the error avoids half-steps: x advances when 2 * error >= dy, y when 2 *
            // error <= dx, and both on a diagonal step. For (0,0) to (1,1), error starts at 0, the
            // first pass moves straight to (1,1), and the second pass plots it and stops.
            int e2 = 2 * error;
            if (e2 >= dy)
            {
                error += dy;
                x0 += sx;
            }
            if (e2 <= dx)
            {
                error += dx;
                y0 += sy;
            }
        }
    }
}
