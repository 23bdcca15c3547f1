/*
 * Lowers terrain height near coasts toward a target height read from the companion terrain mod's
 * static config. Init must run first. It reads three config values, builds the ocean map
 * generator, and wraps that generator's CoastOpacity method in a map layer. All of this is stored
 * in static state, and Available is set only once every step has succeeded. LowerHeight then
 * samples that layer through a per-region cached map, interpolates bilinearly inside the map
 * chunk, and blends the height toward the target. Reset clears the state so that LowerHeight
 * returns heights unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Vintagestory.Server;
using Watersheds.Config;
using Watersheds.WorldGen;
using Watersheds.WorldGen.Coordinates;
using static Watersheds.WorldGen.Mapping;

namespace Watersheds.Patches;

// Lowers terrain toward TerraPrety's coast target landform height where the coast
// opacity, sampled from the ocean map generator, reads open. The TerraPrety settings
// are read through reflection.
internal static class TerraPretyCoastField
{
    const string MapType = "tpcoast";

    /// <summary>
    /// Padding in map cells passed to the region cache along with the region size.
    /// </summary>
    const int CoastPadding = 5;

    static int _regionSize;
    static double _coastTargetHeight;
    static double _coastMinOpacity;
    static double _coastFullOpacity;

    /// <summary>
    /// True only after a full, successful Init. Any failed step leaves it false, because Reset runs
    /// first.
    /// </summary>
    public static bool Available { get; private set; }

    // The coast-opacity layer the region maps are generated from.
    public static MapLayerBase Generator { get; private set; }

    public static void Init(ICoreServerAPI sapi, long oceanSeed, float landcover, float oceanScaleMul,
        List<XZ> requireLandAt, bool requiresSpawnOffset)
    {
        Reset();

        // Reflective, not a direct reference, so TerraPrety stays an optional dependency.
        if (!WatershedsMod.IsTerraPretyLoaded) return;

        var configType = AccessTools.TypeByName("TerraPrety.TerraPretyModSystem");
        // The config is read from a static field, so it is fetched with a null instance.
        var config = (configType == null ? null : AccessTools.Field(configType, "config")?.GetValue(null));
        if (config == null) return;

        var fields = config.GetType();
        var targetField =
            AccessTools.Field(fields, "coastTargetLandformHeight");
        var minOpacityField = AccessTools.Field(fields, "coastMinOpacity");
        var fullOpacityField = AccessTools.Field(fields, "coastFullOpacity");
        // If any of the three config fields is missing, Init stops and coast lowering stays off.
        if (targetField == null || minOpacityField == null || fullOpacityField == null) return;

        var ocean = GenMaps.GetOceanMapGen(oceanSeed, landcover, TerraGenConfig.oceanMapScale, oceanScaleMul,
            requireLandAt, requiresSpawnOffset);
        if (ocean == null) return;

        // Compiled delegate that takes the ocean layer as an object, so no compile-time reference
        // to its concrete type is needed. If no method with this signature exists, it yields null
        // and Init stops.
        var coastOpacity = CompiledReflection.InstanceMethodCaller<Func<object, int, int, double>>(
            ocean.GetType(), "CoastOpacity", typeof(double), new[] { typeof(int), typeof(int) });
        if (coastOpacity == null) return;

        _coastTargetHeight = Convert.ToDouble(targetField.GetValue(config));
        _coastMinOpacity = Convert.ToDouble(minOpacityField.GetValue(config));
        _coastFullOpacity = Convert.ToDouble(fullOpacityField.GetValue(config));
        _regionSize = sapi.WorldManager.RegionSize;
        Generator = new TpCoastMapLayer(oceanSeed, ocean, coastOpacity);
        Available = true;
    }

    public static void Reset()
    {
        Available = false;
        Generator = null;
        _regionSize = 0;
    }

    // Lowers rawHeight toward the coast target height by the coast opacity at (worldX, worldZ).
    // Otherwise returns it unchanged. Sampled via region corners so the gradient is
    // smooth and consistent across neighbouring chunks.
    public static double LowerHeight(double rawHeight, int worldX, int worldZ)
    {
        // Heights at or below the target are never raised, and the opacity lookup is skipped for
        // them.
        if (!Available || rawHeight <= _coastTargetHeight) return rawHeight;

        double opacity = SampleCoastOpacity(worldX, worldZ);
        // minOpacity and below -> 0, fullOpacity and above -> 1.
        var fade = Math.Clamp((opacity - _coastMinOpacity) / (_coastFullOpacity - _coastMinOpacity), 0, 1);
        return GameMath.Lerp(rawHeight, _coastTargetHeight, fade);
    }

    static double SampleCoastOpacity(int worldX, int worldZ)
    {
        var mapChunk = Mapping.WorldToMapChunkCoordinate(worldX, worldZ);
        var regionChunkSize = MagicNum.ChunkRegionSizeInChunks;
        // Division gives the region and the remainder gives the chunk within it. For example, with
        // 16 chunks per region, map chunk 37 is region 2, chunk 5.
        var mapRegion = new MapCoordinate(mapChunk.X / regionChunkSize, mapChunk.Z / regionChunkSize);
        var chunkInRegion = new MapCoordinate(mapChunk.X % regionChunkSize, mapChunk.Z % regionChunkSize);

        // One generated map per region, keyed by MapType, is shared by every chunk in that region.
        var regionMap = ThreadSafeRegionCache.GetRegionMap(mapRegion, _regionSize, CoastPadding,
            TerraGenConfig.oceanMapScale, Generator, MapType);
        var corners = new RegionMapCorners(regionMap, regionChunkSize, chunkInRegion);

        // Block offset inside this map chunk.
        var lx = worldX - mapChunk.X * 32;
        var lz = worldZ - mapChunk.Z * 32;
        const float localScale = 1f / 32;
        // Fractions run 0 to just under 1 across the chunk. A block 16 in gets 0.5, halfway
        // between the two corner values.
        var raw = GameMath.BiLerp(corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight,
            lx * localScale, lz * localScale);

        // The layer stores values in 0..255, so dividing by 255 brings the opacity back to the
        // 0..1 range that the fade thresholds use.
        return raw / 255d;
    }

    // Samples CoastOpacity on the ocean layer and scales it to 0..255.
    sealed class TpCoastMapLayer : MapLayerBase
    {
        readonly object oceanLayer;
        readonly Func<object, int, int, double> coastOpacity;

        public TpCoastMapLayer(long seed, object oceanLayer, Func<object, int, int, double> coastOpacity) : base(seed)
        {
            this.oceanLayer = oceanLayer;
            this.coastOpacity = coastOpacity;
        }

        /// <summary>
        /// The output is row-major with x fastest, matching the z * sizeX + x index below.
        /// </summary>
        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var output = new int[sizeX * sizeZ];
            for (var x = 0; x < sizeX; x++)
            {
                for (var z = 0; z < sizeZ; z++)
                {
                    var opacity = coastOpacity(oceanLayer, xCoord + x, zCoord + z);
                    // Truncates toward zero and then clamps. For example, 0.5 becomes 127, a value
                    // above 1 becomes 255, and a negative value becomes 0.
                    var value = (int)(opacity * 255d);
                    if (value < 0) value = 0;
                    else if (value > 255) value = 255;
                    output[z * sizeX + x] = value;
                }
            }

            return output;
        }
    }
}
