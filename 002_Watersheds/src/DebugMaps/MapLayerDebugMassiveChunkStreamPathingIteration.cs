/*
 * Draws a debug grid of massive watershed chunks around the requested position for one chosen
 * iteration of main-stream pathing. Each sampled chunk is brought to the MassiveMainStreamPathing
 * stage through WatershedGeneration. Drains fill their cell, red for ocean drains and grey
 * otherwise. Chunks whose pathing data holds a non-empty stream set for
 * streamPathingIterationStage fill their cell in a purple tone. Every non-drain chunk then gets a
 * small terrain-height hue marker on top. The grid layout, height colouring and square plotting
 * match the final stream path layer.
 */
using System;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.DebugMaps;

public class MapLayerDebugMassiveChunkStreamPathingIteration : MapLayerBase
{
    /// <summary>
    /// Read for world dimensions: sampling bounds and the height colour cap.
    /// </summary>
    private ICoreServerAPI sapi;
    private WatershedGeneration watershedGeneration;
    /// <summary>
    /// Selects which pathing iteration's stream set is inspected; passed unchanged to TryGetStreams
    /// for every chunk.
    /// </summary>
    private int streamPathingIterationStage;

    public MapLayerDebugMassiveChunkStreamPathingIteration(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration
        , int streamPathingIterationStage) : base(seed)
    {
        sapi = api;
        this.watershedGeneration = watershedGeneration;
        this.streamPathingIterationStage = streamPathingIterationStage;
    }

    public override int[] GenLayer(int xCoord, int zCoord, int mapSizeX, int mapSizeZ)
    {
        // Highest massive-chunk index accepted per axis; equal values still pass the > check
        // below.
        int borderX = sapi.WorldManager.MapSizeX / 128;
        int borderZ = sapi.WorldManager.MapSizeZ / 128;

        // With mapSizeX 256 and a grid setting of 9: sampleGridSize is 8, pixelPadding is 256 / 8
        // / 2 = 16 and displayStep is (256 - 32) / 8 = 28, so samples sit at pixels 16, 44, ...,
        // 240, nine per axis.
        int sampleGridSize = WatershedsConfigAccess.DEBUG_MAP_VECTOR_GRID_SIZE - 1;
        int pixelPadding = mapSizeX / sampleGridSize / 2;
        int displayStep = (mapSizeX - pixelPadding * 2) / sampleGridSize;

        SmallChunkMapCoordinate smallChunkCenter = new SmallChunkMapCoordinate(xCoord, zCoord);

        MassiveChunkMapCoordinate currentMassiveChunk = WorldGen.Mapping.WorldToMapChunkCoordinate(smallChunkCenter.X, smallChunkCenter.Z)
            .ToLargeChunkCoordinate().ToMassiveChunkCoordinate();

        // The base coordinate is current - round(sampleGridSize / 2), e.g. current - 4 for
        // sampleGridSize 8, so offsets 0..8 span current - 4 to current + 4.
        MassiveChunkMapCoordinate upLeftBorder = new(-(int)Math.Round((double)sampleGridSize / 2), -(int)Math.Round((double)sampleGridSize / 2));
        MassiveChunkMapCoordinate mapOffsetMassiveChunkBaseCoordinate = new(upLeftBorder.X + currentMassiveChunk.X, upLeftBorder.Z + currentMassiveChunk.Z);

        int[] img = new int[mapSizeX * mapSizeZ];

        int iconRedColor = ColorUtil.ColorFromRgba(121, 0, 2, 255);
        int iconBlackColor = ColorUtil.ColorFromRgba(80, 80, 80, 255);
        int iconColorLeakingLake = ColorUtil.ColorFromRgba(180, 0, 100, 255);

        // Full cells reach half a step each side; the height marker reaches a fifth of a step,
        // never less than 1.
        int halfChunkSize = displayStep / 2;
        int halfIndicatorSize = Math.Max(1, displayStep / 5);

        for (int pixelX = pixelPadding; pixelX <= mapSizeX - pixelPadding; pixelX += displayStep)
        {
            for (int pixelZ = pixelPadding; pixelZ <= mapSizeZ - pixelPadding; pixelZ += displayStep)
            {
                // Integer division turns the sample pixel into its grid index, e.g. 44 / 28 = 1.
                MassiveChunkMapCoordinate massiveChunkSampleRelativeOffset = new MassiveChunkMapCoordinate(pixelX / displayStep, pixelZ / displayStep);

                MassiveChunkMapCoordinate massiveChunkSampleCoord = new(
                    mapOffsetMassiveChunkBaseCoordinate.X + massiveChunkSampleRelativeOffset.X,
                    mapOffsetMassiveChunkBaseCoordinate.Z + massiveChunkSampleRelativeOffset.Z);

                if (massiveChunkSampleCoord.X < 0 || massiveChunkSampleCoord.Z < 0 || massiveChunkSampleCoord.X > borderX || massiveChunkSampleCoord.Z > borderZ)
                {
                    continue;// skip out of world bounds
                }

                // Only pathing data is read, so the chunk is requested at the
                // MassiveMainStreamPathing stage; null and OUT_OF_BOUNDS chunks stay blank.
                MassiveWatershedChunk? chunk = watershedGeneration.EnsureMassiveChunkAtStage(
                    massiveChunkSampleCoord.X, massiveChunkSampleCoord.Z, GenerationStage.MassiveMainStreamPathing);

                if (chunk == null)
                {
                    continue;
                }

                if (chunk.Type == WorldGen.WatershedChunks.ChunkType.OUT_OF_BOUNDS)
                {
                    continue;
                }


                // Drains fill the whole cell and skip the stream check and the height marker.
                if (chunk.Type.IsDrainType())
                {
                    int drainColor = chunk.IsOceanDrain ? iconRedColor : iconBlackColor;
                    PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfChunkSize, drainColor);
                    continue;
                }

                //is in stream?
                if (chunk.MassiveMainStreamPathingData != null)
                {
                    // A chunk is highlighted only when pathing data exists, the iteration is found
                    // and its stream set is non-empty; otherwise the cell shows only the height
                    // marker.
                    if (chunk.MassiveMainStreamPathingData.TryGetStreams(streamPathingIterationStage, out ConcurrentHashSet<MassiveChunkMapCoordinate>? streams))
                    {
                        if (streams?.Count > 0)
                        {
                            PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfChunkSize, iconColorLeakingLake);
                        }
                    }
                }

                // Drawn for every non-drain chunk, including highlighted ones, so stream cells
                // show the height marker in their centre.
                int heightColor = MedianHeightToColor(chunk);
                PlotSquare(img, mapSizeX, mapSizeZ, pixelX, pixelZ, halfIndicatorSize, heightColor);
            }
        }

        return img;
    }

    /// <summary>
    /// Hue 170 at or below sea level, including chunks with no TerrainSampleStage, which default to
    /// sea level; above it the height is capped at MapSizeY - MapSizeY / 3 and mapped from 85 at
    /// sea level down to 0 at the cap.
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
    /// Linear map of valueMin to scaleMin and valueMax to scaleMax; with the swapped 0..85 scale, a
    /// height halfway between sea level and the cap gives 42.5, truncated to 42 by the caller.
    /// </summary>
    static private double Normalize(double value, double scaleMax, double scaleMin, double valueMax, double valueMin)
    {
        double valueRange = valueMax - valueMin;
        double scaleRange = scaleMax - scaleMin;
        return (scaleRange * (value - valueMin) / valueRange) + scaleMin;
    }

    /// <summary>
    /// Fills a (2 * halfSize + 1)-pixel square around the centre, overwriting existing colour and
    /// skipping pixels outside sizeX by sizeZ.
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
