/*
 * Renders a square debug image in which each grid cell stands for one massive watershed chunk,
 * sampled on a fixed grid centred on the requested position. The debug vector grid setting sets
 * the grid size. Each sampled chunk is brought to the MassiveFinalPreparation stage through the
 * shared WatershedGeneration and then drawn in one of three ways. Drains get a full-cell square. A
 * chunk on a stream system's main stream path gets a full-cell square in that system's colour. Any
 * other chunk gets a small hue marker for its sampled terrain height. All drawing goes through
 * PlotSquare, which clips to the image, so later squares overwrite earlier ones.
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

public class MapLayerDebugMassiveChunkFinalStreamPath : MapLayerBase
{
    /// <summary>
    /// Read for the world dimensions used for the sampling bounds and the height colour range.
    /// </summary>
    private ICoreServerAPI sapi;
    /// <summary>
    /// Shared generator, used both to request chunks and to look up stream systems in its chunk
    /// storage.
    /// </summary>
    private WatershedGeneration watershedGeneration;

    public MapLayerDebugMassiveChunkFinalStreamPath(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration) : base(seed)
    {
        sapi = api;
        this.watershedGeneration = watershedGeneration;
    }

    /// <summary>
    /// Returns a row-major mapSizeX by mapSizeZ image (index z * mapSizeX + x); pixels nothing
    /// draws on stay 0.
    /// </summary>
    public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
    {
        // Highest massive-chunk index accepted on each axis; the bounds check uses >, so an index
        // equal to this value is still sampled.
        int borderX = sapi.WorldManager.MapSizeX / 128;
        int borderZ = sapi.WorldManager.MapSizeZ / 128;

        // Worked grid: with mapSizeX 512 and a grid setting of 17, sampleGridSize is 16,
        // pixelPadding is 512 / 16 / 2 = 16 and displayStep is (512 - 32) / 16 = 30, giving sample
        // pixels 16, 46, ..., 496, which is 17 per axis.
        int sampleGridSize = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1;
        int pixelPadding = mapSizeX / sampleGridSize / 2;
        int displayStep = (mapSizeX - pixelPadding * 2) / sampleGridSize;

        SmallChunkMapCoordinate smallChunkCenter = new SmallChunkMapCoordinate(xCoord, zCoord);

        MassiveChunkMapCoordinate currentMassiveChunk = Mapping.WorldToMapChunkCoordinate(smallChunkCenter.X, smallChunkCenter.Z)
            .ToLargeChunkCoordinate().ToMassiveChunkCoordinate();

        // Shifts the grid so the current massive chunk sits near the middle: for sampleGridSize 16
        // the base is current - 8, and the pixel-derived offsets 0..16 then cover current - 8 to
        // current + 8.
        MassiveChunkMapCoordinate upLeftBorder = new(-(int)Math.Round((double)sampleGridSize / 2), -(int)Math.Round((double)sampleGridSize / 2));
        MassiveChunkMapCoordinate mapOffsetMassiveChunkBaseCoordinate = new(upLeftBorder.X + currentMassiveChunk.X, upLeftBorder.Z + currentMassiveChunk.Z);

        int[] img = new int[mapSizeX * mapSizeZ];

        int iconRedColor = ColorUtil.ColorFromRgba(121, 0, 2, 255);
        int iconBlackColor = ColorUtil.ColorFromRgba(80, 80, 80, 255);

        // Full squares reach half a step each side, so neighbouring cells just meet; height
        // markers use a fifth of a step, at least 1 so they always show.
        int halfChunkSize = displayStep / 2;
        int halfIndicatorSize = Math.Max(1, displayStep / 5);

        for (int pixelX = pixelPadding; pixelX <= mapSizeX - pixelPadding; pixelX += displayStep)
        {
            for (int pixelZ = pixelPadding; pixelZ <= mapSizeZ - pixelPadding; pixelZ += displayStep)
            {
                // Integer division maps each sample pixel back to its grid index, e.g. pixel 46 /
                // 30 = 1 and pixel 496 / 30 = 16.
                MassiveChunkMapCoordinate chunkSampleRelativeOffset = new MassiveChunkMapCoordinate(pixelX / displayStep, pixelZ / displayStep);

                MassiveChunkMapCoordinate massiveChunkSampleCoord = new(
                    mapOffsetMassiveChunkBaseCoordinate.X + chunkSampleRelativeOffset.X,
                    mapOffsetMassiveChunkBaseCoordinate.Z + chunkSampleRelativeOffset.Z);

                if (massiveChunkSampleCoord.X < 0 || massiveChunkSampleCoord.Z < 0 || massiveChunkSampleCoord.X > borderX || massiveChunkSampleCoord.Z > borderZ)
                {
                    continue;// skip out of world bounds
                }

                // Requests the chunk at the MassiveFinalPreparation stage; null results and
                // OUT_OF_BOUNDS chunks leave the cell blank.
                MassiveWatershedChunk? chunk = watershedGeneration.EnsureMassiveChunkAtStage(
                    massiveChunkSampleCoord.X, massiveChunkSampleCoord.Z, GenerationStage.MassiveFinalPreparation);

                if (chunk == null)
                {
                    continue;
                }

                if (chunk.Type == ChunkType.OUT_OF_BOUNDS)
                {
                    continue;
                }

                // Drains fill the whole cell, red when IsOceanDrain is set and grey otherwise, and
                // get no stream or height drawing.
                if (chunk.Type.IsDrainType())
                {
                    int drainColor = chunk.IsOceanDrain ? iconRedColor : iconBlackColor;
                    PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfChunkSize, drainColor);
                    continue;
                }

                bool ingnoreStreamRender = false;

                // Only stream systems listed as influencing this chunk are checked; the first
                // whose main stream path contains the chunk colours it and ends the search, so a
                // chunk on several paths takes the first listed system's colour.
                if (chunk.MassiveStreamsInfluencingThisChunk.Value != null)
                {
                    //is in stream?
                    foreach (MassiveChunkMapCoordinate streamInfluenceCoordinate in chunk.MassiveStreamsInfluencingThisChunk.Value)
                    {
                        var streamSystem = watershedGeneration.chunkStorage.GetMassiveStreamSystem(streamInfluenceCoordinate);

                        if (streamSystem == null)
                        {
                            continue;
                        }

                        //if in stream path, create debug color
                        if (streamSystem.MainStreamChunkCoordinatesContainer.Contains(massiveChunkSampleCoord))
                        {
                            // Colour is keyed on the stream system's coordinate, so every chunk on
                            // the same main stream gets the same colour.
                            int color = GenerateColor(streamInfluenceCoordinate.X, streamInfluenceCoordinate.Z);
                            PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfChunkSize, color);
                            ingnoreStreamRender = true;
                            break;
                        }
                    }
                }
                // Chunks drawn as part of a stream path get no height marker on top.
                if (ingnoreStreamRender)
                {
                    continue;
                }
                int heightColor = MedianHeightToColor(chunk);
                PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfIndicatorSize, heightColor);
            }
        }

        return img;



    }

    /// <summary>
    /// Turns the chunk's sampled terrain height into an HSV hue. At or below sea level, or with no
    /// TerrainSampleStage, the hue is 170. Above sea level the height is capped at MapSizeY -
    /// MapSizeY / 3 and scaled linearly from 85 at sea level down to 0 at the cap. With a world
    /// height of 256 the cap is 256 - 85 = 171.
    /// </summary>
    private int MedianHeightToColor(MassiveWatershedChunk watershedChunk)
    {
        int colorHeight;

        int gen_HEIGHT = watershedChunk.TerrainSampleStage?.Slope.Height ?? WatershedsMod.SeaLevel;

        if (gen_HEIGHT <= WatershedsMod.SeaLevel)
        {
            colorHeight = 170;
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
            colorHeight = (int)Normalize(gen_HEIGHT, norm_scale_max, norm_scale_min, norm_value_max, norm_value_min);
        }

        return ColorUtil.HsvToRgb(colorHeight, 255, 255);
    }

    /// <summary>
    /// Linear map taking valueMin to scaleMin and valueMax to scaleMax; called with scale 0 and 85
    /// swapped, so greater heights give smaller hues.
    /// </summary>
    static private double Normalize(double value, double scaleMax, double scaleMin, double valueMax, double valueMin)
    {
        double valueRange = valueMax - valueMin;
        double scaleRange = scaleMax - scaleMin;
        return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
    }

    /// <summary>
    /// Deterministic colour from two integers. Each seed goes through one LCG step and an xorshift
    /// mix, and the low 8 bits of r1, r2 and r1 ^ r2 become the channels. The int multiplication
    /// wraps on overflow in the default unchecked context before the cast to uint.
    /// </summary>
    static private int GenerateColor(int seed1, int seed2)
    {
        // Generate two independent 32-bit LCG values from the seeds
        uint r1 = (uint)(seed1 * 1103515245 + 12345);
        uint r2 = (uint)(seed2 * 1103515245 + 12345);

        // xorshift mixing per seed to avoid linear correlation across channels
        r1 = r1 ^ (r1 << 13) ^ (r1 >> 17) ^ (r1 << 5);
        r2 = r2 ^ (r2 << 13) ^ (r2 >> 17) ^ (r2 << 5);

        int red = (int)(r1 % 256);
        int blue = (int)(r2 % 256);
        int green = (int)((r1 ^ r2) % 256);

        return ColorUtil.ColorFromRgba(green, blue, red, 255);
    }

    /// <summary>
    /// Fills a (2 * halfSize + 1)-pixel square centred on the given pixel, overwriting existing
    /// colour and skipping pixels outside sizeX by sizeZ; halfSize 0 sets a single pixel.
    /// </summary>
    static void PlotSquare(int[] map, int sizeX, int sizeZ, int centerX, int centerZ, int halfSize, int color)
    {
        for (int offsetX = -halfSize; offsetX <= halfSize; offsetX++)
        {
            int plotX = centerX + offsetX;
            if (plotX < 0 || plotX >= sizeX)
            {
                continue;
            }
            for (int offsetZ = -halfSize; offsetZ <= halfSize; offsetZ++)
            {
                int plotZ = centerZ + offsetZ;
                if (plotZ < 0 || plotZ >= sizeZ)
                {
                    continue;
                }
                map[plotZ * sizeX + plotX] = color;
            }
        }
    }
}
