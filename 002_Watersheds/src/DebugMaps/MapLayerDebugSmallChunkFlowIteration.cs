/*
 * Draws a debug vector map of water flow for small watershed chunks around the requested position,
 * for one chosen flow iteration. GenLayer computes the sample grid and the top-left small chunk.
 * GenerateFlowIterationVectorMap then looks up each chunk through TryFindChunkWithCoordinates and
 * marks drain and river drain chunks with filled squares. For each land chunk it draws a line from
 * the sample pixel along the negated slope direction, coloured by terrain height and as thick as
 * the damped flow magnitude. All painting goes through PlotLine, which also works as a square
 * stamp when the end point is the diagonal neighbour.
 */
using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.DebugMaps;

public class MapLayerDebugSmallChunkFlowIteration : MapLayerBase
{
    /// <summary>
    /// Read for world dimensions: small-chunk bounds and the height colour cap.
    /// </summary>
    private ICoreServerAPI sapi;
    private WorldGen.WatershedGeneration watershedGeneration;
    /// <summary>
    /// Index of the flow stage read from each chunk's WaterFlowData.
    /// </summary>
    public readonly int flowIterationStage;

    public MapLayerDebugSmallChunkFlowIteration(long seed, ICoreServerAPI api, WorldGen.WatershedGeneration watershedGeneration, int flowIterationStage) : base(seed)
    {
        sapi = api;
        this.watershedGeneration = watershedGeneration;
        this.flowIterationStage = flowIterationStage;
    }

    public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
    {
        // Highest small-chunk index accepted per axis, inclusive, from world size divided by 32.
        int borderX = sapi.WorldManager.MapSizeX / 32;
        int borderZ = sapi.WorldManager.MapSizeZ / 32;

        // Same spacing as the massive layers: sampleGridSize + 1 samples per axis, displayStep
        // pixels apart.
        int sampleGridSize = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1;
        int pixelPadding = mapSizeX / sampleGridSize / 2;
        int displayStep = (mapSizeX - pixelPadding * 2) / sampleGridSize;

        SmallChunkMapCoordinate layerOrigin = new SmallChunkMapCoordinate(xCoord, zCoord);

        SmallChunkMapCoordinate currentChunk = WorldGen.Mapping.WorldToMapChunkCoordinate(layerOrigin.X, layerOrigin.Z);
        // The grid starts at the current small chunk minus round(sampleGridSize / 2) on each axis,
        // placing that chunk near the centre.
        SmallChunkMapCoordinate upLeftBorder = new(-(int)Math.Round((double)sampleGridSize / 2), -(int)Math.Round((double)sampleGridSize / 2));
        SmallChunkMapCoordinate initialChunkCoordinate = upLeftBorder + currentChunk;

        return GenerateFlowIterationVectorMap(mapSizeX, mapSizeZ, borderX, borderZ, pixelPadding, displayStep, initialChunkCoordinate);
    }

    /// <summary>
    /// Returns a row-major mapSizeX by mapSizeZ image; pixels nothing draws on stay 0.
    /// </summary>
    private int[] GenerateFlowIterationVectorMap(int mapSizeX, int mapSizeZ, int chunkBorderX, int chunkBorderZ, int pixelPadding, int displayStep, SmallChunkMapCoordinate initialChunkCoord)
    {
        int[] img = new int[mapSizeX * mapSizeZ];

        int slopeColorRBG;
        // Declared outside the loops and reassigned for every land chunk before it is used.
        int heightColor = 170;

        int iconRedColor = ColorUtil.ColorFromRgba(121, 0, 2, 255);
        int iconColorLakeStream = ColorUtil.ColorFromRgba(200, 100, 50, 255);

        for (int pixelX = pixelPadding; pixelX <= mapSizeX - pixelPadding; pixelX += displayStep)
        {
            for (int pixelZ = pixelPadding; pixelZ <= mapSizeZ - pixelPadding; pixelZ += displayStep)
            {
                SmallChunkMapCoordinate chunkSampleOffset = new SmallChunkMapCoordinate(pixelX / displayStep, pixelZ / displayStep);
                SmallChunkMapCoordinate smallChunkSampleCoord = initialChunkCoord + chunkSampleOffset;

                if (smallChunkSampleCoord.X < 0 || smallChunkSampleCoord.Z < 0 ||
                    smallChunkSampleCoord.X > chunkBorderX || smallChunkSampleCoord.Z > chunkBorderZ)
                {
                    continue;// skip out of world bounds
                }

                // Only Found is drawn; any other result skips the cell. After it chunk is used
                // without a null check.
                TryFindChunkResult findChunkResult = watershedGeneration.TryFindChunkWithCoordinates(smallChunkSampleCoord, out WorldGen.WatershedChunks.SmallWatershedChunk? chunk);

                if (!(
                    findChunkResult == TryFindChunkResult.Found))
                {
                    continue;
                }

                if (chunk.Type == ChunkType.OUT_OF_BOUNDS)
                {
                    continue;
                }

                // Drains and river drains get a cell-sized square, two overlapping stamps of half
                // a step. These squares fill only pixels still 0, so they leave vector lines
                // already drawn intact. Every other non-land type is skipped.
                if (chunk.Type == ChunkType.DRAIN)
                {
                    int drainColor = iconRedColor;
                    PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + 1, pixelZ + 1, drainColor, displayStep / 2, false);
                    continue;
                }

                if (chunk.Type == ChunkType.RIVER_DRAIN)
                {
                    PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + 1, pixelZ + 1, iconColorLakeStream, displayStep / 2, false);
                    continue;
                }

                if (chunk.Type != ChunkType.LAND)
                {
                    continue;
                }

                WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage? flowIteration;

                // Chunks without flow data or stages are skipped; a stage that TryGetFlowStage
                // does not find leaves flowIteration null, which is skipped below.
                if (chunk.WaterFlowData == null || chunk.WaterFlowData.FlowStageCount == 0)
                {
                    continue;
                }

                chunk.WaterFlowData.TryGetFlowStage(flowIterationStage, out flowIteration);

                // The slope drawn is the one stored with this flow stage.
                WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Slope? slope = flowIteration?.Slope;

                if (flowIteration == null)
                {
                    continue;
                }


                double gen_MAG = flowIteration.Magnitude;
                // Compresses the flow magnitude before it sets the stroke width.
                double gen_DAMP = FlowMagnitudeDamping(gen_MAG);

                int gen_HEIGHT = slope.Height;

                // Same height hue as the massive layers: 170 at or below sea level, otherwise 85
                // at sea level falling linearly to 0 at MapSizeY - MapSizeY / 3, where heights are
                // capped.
                if (gen_HEIGHT <= WatershedsMod.SeaLevel)
                {
                    heightColor = 170;
                }
                else
                {
                    float norm_scale_max = 0;
                    float norm_scale_min = 85;
                    double norm_value_max = (sapi.WorldManager.MapSizeY - (sapi.WorldManager.MapSizeY / 3));
                    double norm_value_min = WatershedsMod.SeaLevel;


                    if (gen_HEIGHT > norm_value_max)
                    {
                        gen_HEIGHT = sapi.WorldManager.MapSizeY - (sapi.WorldManager.MapSizeY / 3);
                    }
                    if (gen_HEIGHT < norm_value_min)
                    {
                        gen_HEIGHT = WatershedsMod.SeaLevel;
                    }

                    heightColor = (int)Normalize(gen_HEIGHT, norm_scale_max, norm_scale_min, norm_value_max, norm_value_min);
                }

                slopeColorRBG = ColorUtil.HsvToRgb(heightColor, 255, 255);

                // Marks the sample pixel itself, so a chunk whose vector has zero length still
                // shows its colour.
                if (pixelX < mapSizeX && pixelZ < mapSizeZ)
                {
                    img[pixelZ * mapSizeX + pixelX] = slopeColorRBG;
                }

                // Degrees to radians; the vector is negated and scaled by 10, so magnitude 2 at 0
                // degrees gives dx = -20, dz = 0. The int casts truncate toward zero, so
                // magnitudes under 0.1 always give a zero-length line.
                double gen_ANGLE_RAD = Math.PI * slope.DegreesAngle / 180;
                int dx = -(int)(slope.Magnitude * Math.Cos(gen_ANGLE_RAD) * 10);
                int dz = -(int)(slope.Magnitude * Math.Sin(gen_ANGLE_RAD) * 10);

                double scale_max = 10;
                double scale_min = 0;
                double value_max = 1000;
                double value_min = 0;

                // Maps damped values 0..1000 to stroke half-widths 0..10: a flow magnitude of 100
                // damps to about 398 and gives stroke 3, and magnitudes above 1000 give more than
                // 10.
                int normDampening = (int)Normalize(gen_DAMP, scale_max, scale_min, value_max, value_min);

                // Three overwriting passes over the same line: first a wide band in the height
                // colour, then a black band of half-width 1, then a one-pixel line in the height
                // colour. The result is a coloured core edged in black inside the wide band. The
                // black pass writes 0, which non-overwriting draws such as the drain squares treat
                // as empty.
                PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + dx, pixelZ + dz, slopeColorRBG, normDampening, true);

                PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + dx, pixelZ + dz, 0, 1, true);//black center stroke
                PlotLine(img, mapSizeX, pixelX, pixelZ, pixelX + dx, pixelZ + dz, slopeColorRBG, 0, true);
            }
        }

        return img;
    }

    /// <summary>
    /// Power curve, output = (flow / 1000)^0.4 * 1000, which keeps 0 at 0 and 1000 at 1000 while
    /// raising small values: 100 gives about 398 and 10 gives about 158.
    /// </summary>
    static private double FlowMagnitudeDamping(double flowToDampen)
    {
        double dampeningPower = 0.4;//0-1

        return Math.Pow(flowToDampen, dampeningPower) / Math.Pow(1000, dampeningPower) * 1000;
    }

    /// <summary>
    /// Linear map of valueMin to scaleMin and valueMax to scaleMax, used for both the height hue
    /// and the stroke width.
    /// </summary>
    static private double Normalize(double value, double scaleMax, double scaleMin, double valueMax, double valueMin)
    {
        double valueRange = (valueMax - valueMin);
        double scaleRange = (scaleMax - scaleMin);
        return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
    }

    /// <summary>
    /// Bresenham walk from (x0, y0) to (x1, y1) with both ends included, stamping a (2 * strokeSize
    /// + 1) square at each point. strokeSize 0 draws a one-pixel line and a negative value draws
    /// nothing. With drawOverExistingPixel false only pixels still 0 are painted.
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

            // Checked after plotting, so the end point is always drawn before the loop stops.
            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            // Doubled error avoids half-steps: x moves when 2 * error >= dy, y when 2 * error <=
            // dx, both on a diagonal step; from (0,0) to (1,1) the first pass goes straight to
            // (1,1).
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
