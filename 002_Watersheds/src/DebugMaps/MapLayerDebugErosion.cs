/*
 * Builds a pixel array for a map region, one pixel per world column, showing the erosion filter's
 * effect. For each pixel it samples terrain height (skipped in RidgeMap mode), computes an
 * interpolated slope through MultiResolutionSlopeCalculator, and turns the slope into a flow
 * direction. It then runs RidgeGullyErosionFilter.Evaluate, normalizes the filter's height change,
 * and picks a color function by mode. The slope cache is created inside each GenLayer call, so
 * reuse happens only within one region.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.Terrain.Erosion;
using static Watersheds.WorldGen.Mapping;

namespace Watersheds.DebugMaps
{
    /// <summary>
    /// Debug map layer that visualizes the erosion system as colors.
    /// Samples erosion values at each grid point and converts to RGB colors.
    /// </summary>
    public class MapLayerDebugErosion : MapLayerBase
    {
        private readonly ICoreServerAPI api;
        private readonly GenTerraSampler terrainSampler;
        private readonly ErosionDebugMode mode;

        /// <summary>
        /// Initializes the debug map layer with world generation context.
        /// </summary>
        /// <param name="seed">World generation seed.</param>
        /// <param name="api">Server API for world access and parameters.</param>
        /// <param name="terrainSampler">Terrain sampler for height sampling.</param>
        /// <param name="mode">Erosion visualization mode.</param>
        public MapLayerDebugErosion(
            long seed,
            ICoreServerAPI api,
            GenTerraSampler terrainSampler,
            ErosionDebugMode mode)
            : base(seed)
        {
            this.api = api;
            this.terrainSampler = terrainSampler;
            this.mode = mode;
        }

        /// <summary>
        /// Generates erosion visualization data for the specified map region.
        /// </summary>
        /// <param name="xCoordinate">Map X coordinate of the region center.</param>
        /// <param name="zCoordinate">Map Z coordinate of the region center.</param>
        /// <param name="mapSizeX">Pixel width of the region.</param>
        /// <param name="mapSizeZ">Pixel height of the region.</param>
        /// <returns>Array of RGB values representing erosion data.</returns>
        public override int[] GenLayer(int xCoordinate, int zCoordinate, int mapSizeX, int mapSizeZ)
        {
            // Row-major with Z as rows, matching the write index at the end of the loop.
            var data = new int[mapSizeX * mapSizeZ];

            // Calculate world coordinates from center of map
            int centerX = mapSizeX / 2;
            int centerZ = mapSizeZ / 2;
            // The region is centred on the given coordinate. Example: xCoordinate 1000 with a
            // width of 256 starts at world X 872.
            int worldStartX = xCoordinate - centerX;
            int worldStartZ = zCoordinate - centerZ;

            // Pass real water level and peak so terrain band classification matches the
            // runtime erosion surface expression.
            int seaLevel = WatershedsMod.SeaLevel;
            // Sea level is the band floor, and the map height is used as the peak.
            float waterLevel = seaLevel;
            float peakAltitude = api.WorldManager.MapSizeY;

            // New for each call and shared by every pixel of this region.
            var cache = new ConcurrentDictionary<(int, int, TerrainChunkSize), MultiResolutionSlopeResult>();
            // The ridge coloring ignores terrain height, so sampling is skipped and the height
            // stays 0.
            bool needsTerrainHeight = mode != ErosionDebugMode.RidgeMap;
            int seed = api.World.Seed;

            for (int localZ = 0; localZ < mapSizeZ; localZ++)
            {
                for (int localX = 0; localX < mapSizeX; localX++)
                {
                    int worldX = worldStartX + localX;
                    int worldZ = worldStartZ + localZ;

                    int terrainHeight = needsTerrainHeight
                        ? terrainSampler.SampleTerrainHeight(worldX, worldZ)
                        : 0;
                    var slopeResult = MultiResolutionSlopeCalculator.CalculateInterpolatedSlope(
                        worldX, worldZ, WatershedsConfigAccess.EROSION_SLOPE_RESOLUTION, terrainSampler, seed,
                        cache, true);
                    // The X and Y of this vector become the flow direction passed to the filter.
                    Vec2d flowDir = SlopeToCardinalVector(slopeResult.Slope);

                    RidgeGullyErosionFilter.ErosionResult result =
                        RidgeGullyErosionFilter.Evaluate(
                            worldX, worldZ, slopeResult.Slope.Height, waterLevel, peakAltitude,
                            (float)flowDir.X, (float)flowDir.Y);

                    // Longitudinal delta normalized over the terrain mapped range
                    float terrainRange = peakAltitude - waterLevel;
                    // The guard avoids dividing by a near-zero range. Example: peak 256 and water
                    // 110 give a range of 146, so a change of 14.6 blocks becomes 0.01.
                    float heightOffset = terrainRange > 0.001f
                        ? (float)((result.AbsoluteHeight - slopeResult.Slope.Height) / terrainRange * 0.1f)
                        : 0.0f;

                    // An unknown mode yields a pixel value of 0.
                    int color = mode switch
                    {
                        ErosionDebugMode.HeightDisplacement => HeightDisplacementToColor(heightOffset, terrainHeight, seaLevel, peakAltitude),
                        ErosionDebugMode.RidgeMap => RidgeMapToColor(result.RidgeMap),
                        ErosionDebugMode.Combined => CombinedToColor(heightOffset, result.RidgeMap, terrainHeight, seaLevel, peakAltitude),
                        _ => 0
                    };

                    data[localZ * mapSizeX + localX] = color;
                }
            }

            return data;
        }

        /// <summary>
        /// Converts height offset to grayscale/blue visualization.
        /// </summary>
        private static int HeightDisplacementToColor(float heightOffset, int terrainHeight, int seaLevel, float peakAltitude)
        {
            // Water: dark blue
            if (terrainHeight < seaLevel - 1)
            {
                // Columns more than one block below sea level are drawn as water, whatever their
                // erosion.
                return unchecked((int)0xFF1E3296);
            }

            // Scale terrain grayscale to the actual peak of the map, not the theoretical MapSizeY
            float heightFraction = Math.Clamp((float)(terrainHeight - seaLevel) / (peakAltitude - seaLevel), 0f, 1f);
            // Example: sea level 110, peak 256 and height 183 give a fraction of 0.5 and a
            // brightness of 140.
            int baseBrightness = (int)(80 + (heightFraction * 120));

            // Modulate with erosion displacement
            float normalized = Math.Clamp(heightOffset * 10.0f, -1.0f, 1.0f);
            // The offset is scaled by 10 and clamped to -1..1, then shifted to 0..1. Example: an
            // offset of 0.05 becomes 0.5 and then 0.75.
            float blueFactor = (normalized + 1.0f) * 0.5f;

            int r = (int)(baseBrightness * (0.3f + blueFactor * 0.7f));
            int g = (int)(baseBrightness * (0.3f + blueFactor * 0.6f));
            // A higher blueFactor raises red and green and lowers blue. Continuing the example,
            // 140 with 0.75 gives r 115, g 105 and b 70.
            int b = (int)(baseBrightness * (0.8f - blueFactor * 0.4f));

            // Packs opaque ARGB, with each channel clamped to 0..255.
            return unchecked((int)(0xFF000000 | (uint)(Math.Clamp(r, 0, 255) << 16) | (uint)(Math.Clamp(g, 0, 255) << 8) | (uint)Math.Clamp(b, 0, 255)));
        }

        /// <summary>
        /// Converts ridge map value to visualization.
        /// </summary>
        private static int RidgeMapToColor(float ridgeMap)
        {
            // Convert ridge map to grayscale with color overlay
            // Negative values (valleys) = dark blue
            // Positive values (peaks) = bright
            float normalized = Math.Clamp(ridgeMap * 3.0f, -1.0f, 1.0f);
            // Example: ridgeMap -0.1 scales to -0.3, giving an overlay of 0.35.
            float overlay = (normalized + 1.0f) * 0.5f;

            int r, g, b;

            if (overlay < 0.5f)
            {
                // Valleys to mid: dark blue to gray
                float t = overlay / 0.5f;
                // Continuing the example, t of 0.7 gives (90, 100, 134). Both branches meet at
                // (120, 130, 140) at overlay 0.5, so the ramp has no jump.
                r = (int)(20 + (t * 100));
                g = (int)(30 + (t * 100));
                b = (int)(120 + (t * 20));
            }
            else
            {
                // Mid to peaks: gray to bright
                float t = (overlay - 0.5f) / 0.5f;
                r = (int)(120 + (t * 115));
                g = (int)(130 + (t * 90));
                b = (int)(140 - (t * 60));
            }

            return unchecked((int)(0xFF000000 | (uint)(Math.Clamp(r, 0, 255) << 16) | (uint)(Math.Clamp(g, 0, 255) << 8) | (uint)Math.Clamp(b, 0, 255)));
        }

        /// <summary>
        /// Converts combined height and ridge to visualization.
        /// </summary>
        private static int CombinedToColor(float heightOffset, float ridgeMap, int terrainHeight, int seaLevel, float peakAltitude)
        {
            // Water: dark blue
            if (terrainHeight < seaLevel - 1)
            {
                return unchecked((int)0xFF1E3296);
            }

            // Scale terrain grayscale to the actual peak of the map, not the theoretical MapSizeY
            float heightFraction = Math.Clamp((float)(terrainHeight - seaLevel) / (peakAltitude - seaLevel), 0f, 1f);

            // Base terrain gradient not overly bright to allow colors to pop
            int baseR = (int)(60 + (heightFraction * 140));
            int baseG = (int)(100 + (heightFraction * 60));
            // At sea level this starts from (60, 100, 40) and rises to (200, 160, 80) at the peak.
            int baseB = (int)(40 + (heightFraction * 40));

            // Apply height displacement as brightness modulation
            float heightMod = Math.Clamp(1.0f + heightOffset * 12.0f, 0.6f, 1.4f);
            baseR = (int)(baseR * heightMod);
            baseG = (int)(baseG * heightMod);
            baseB = (int)(baseB * heightMod);

            // Overlay valleys from the ridge map as a blue tint
            float ridgeNormalized = ridgeMap * 3.0f;
            // The tint begins below a scaled value of -0.2, which means ridgeMap below about
            // -0.067, and reaches full strength at a scaled value of -1.
            if (ridgeNormalized < -0.2f)
            {
                // Example: ridgeMap -0.2 scales to -0.6, giving a strength of 0.5, so red is
                // multiplied by 0.75, green by 0.85, and 50 is added to blue.
                float valleyStrength = Math.Clamp((-ridgeNormalized - 0.2f) / 0.8f, 0f, 1f);
                baseR = (int)(baseR * (1.0f - valleyStrength * 0.5f));
                baseG = (int)(baseG * (1.0f - valleyStrength * 0.3f));
                baseB = Math.Min(255, baseB + (int)(valleyStrength * 100));
            }

            // Final channels are clamped to 0..255, because the brightness and tint scaling can
            // push red and green past the byte range.
            return unchecked((int)(0xFF000000 | (uint)(Math.Clamp(baseR, 0, 255) << 16) | (uint)(Math.Clamp(baseG, 0, 255) << 8) | (uint)Math.Clamp(baseB, 0, 255)));
        }
    }
}
