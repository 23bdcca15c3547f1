/*
 * Debug maps of small (32-block) watershed chunks around a position, one pixel per block column,
 * every column of a chunk in that chunk's colour, black where the chunk is missing:
 * - ProfiledGenTime: hue from the chunk's total profiled generation time (capped at 2000 ms);
 * - IterationNumbers: hue from how far through its work units the chunk has got;
 * - Slopes: the chunk's raw sampled slope, hue from the direction and brightness from the steepness.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.DebugMaps
{
    /// <summary>Colours a size × size map centred on the position with one colour per small chunk.</summary>
    public abstract class MapLayerDebugSmallChunkMapBase : MapLayerBase
    {
        protected MapLayerDebugSmallChunkMapBase(long seed) : base(seed) { }

        /// <summary>The chunk's colour, or null to leave it black.</summary>
        protected abstract int? ChunkColor(SmallChunkMapCoordinate chunkCoordinate);

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var map = new int[sizeX * sizeZ];
            var colorByChunk = new Dictionary<SmallChunkMapCoordinate, int?>();
            int startX = xCoord - sizeX / 2, startZ = zCoord - sizeZ / 2;
            for (int z = 0; z < sizeZ; z++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    var chunk = new SmallChunkMapCoordinate((startX + x) >> 5, (startZ + z) >> 5);
                    if (chunk.X < 0 || chunk.Z < 0) continue;
                    if (!colorByChunk.TryGetValue(chunk, out int? color))
                    {
                        color = ChunkColor(chunk);
                        colorByChunk[chunk] = color;
                    }
                    if (color.HasValue) map[z * sizeX + x] = color.Value;
                }
            }
            return map;
        }
    }

    public class MapLayerDebugSmallChunkProfiledGenTime(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration)
        : MapLayerDebugSmallChunkMapBase(seed)
    {
        protected override int? ChunkColor(SmallChunkMapCoordinate chunkCoordinate)
        {
            SmallWatershedChunk? chunk = watershedGeneration.chunkStorage.GetSmall((chunkCoordinate.X, chunkCoordinate.Z));
            if (chunk == null || chunk.Type == ChunkType.OUT_OF_BOUNDS) return null;
            double millis = Math.Min(chunk.Profile.GetTotalTime(), 2000.0);
            return ColorUtil.HsvToRgb((int)(millis / 2000.0 * 170), 255, 255);
        }
    }

    public class MapLayerDebugSmallChunkIterationNumbers(long seed, ICoreServerAPI api, WatershedGeneration watershedGeneration)
        : MapLayerDebugSmallChunkMapBase(seed)
    {
        protected override int? ChunkColor(SmallChunkMapCoordinate chunkCoordinate)
        {
            SmallWatershedChunk? chunk = watershedGeneration.chunkStorage.GetSmall((chunkCoordinate.X, chunkCoordinate.Z));
            if (chunk == null) return null;
            int total = Math.Max(1, WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT - 1);
            double progress = Math.Clamp((chunk.CompletedWorkUnit + 1) / (double)total, 0, 1);
            return ColorUtil.HsvToRgb((int)(progress * 170), 255, 255);
        }
    }

    public class MapLayerDebugSmallChunkSlopes(long seed, ICoreServerAPI api, GenTerraSampler terrainSampler)
        : MapLayerDebugSmallChunkMapBase(seed)
    {
        protected override int? ChunkColor(SmallChunkMapCoordinate chunkCoordinate)
        {
            RawSlopeGenerationResult? result = SmallSlopeSampleStage.TryGenerateRawChunkSlope(chunkCoordinate, terrainSampler);
            if (result == null) return null;
            Slope slope = result.Value.ChunkSlope;
            int hue = (int)(((slope.DegreesAngle % 360) + 360) % 360 / 360.0 * 255);
            int value = (int)Math.Clamp(64 + slope.Magnitude * 16, 64, 255);
            return ColorUtil.HsvToRgb(hue, 255, value);
        }
    }
}
