/*
 * Decorates stream beds during the vegetation pass of world generation, by placing loose boulders,
 * stones or flint and submerged plants in columns where a stream is strong enough. At
 * world-generator init it scans the registered blocks once and fills rock-to-decoration lookup
 * tables, fallback ids and a table of decoration types. For each generated chunk column it samples
 * the small, large and (when enabled) massive stream maps to get the strongest bed strength and
 * the nearest stream point. Columns above the threshold, not too far above the stream water level
 * and inside a type's climate range, roll for patches, which then spread to nearby columns. The
 * seeded random source, the shared block accessor and the placed-position set are instance state
 * used by every step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.Coordinates;
using static Watersheds.WorldGen.Mapping;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.Config;

namespace Watersheds.WorldGen.DecorationPlacement
{
    /// <summary>
    /// Server-only world-gen system; all its lookup tables are filled once in InitWorldGen and then
    /// only read by the per-chunk pass, except placedDecorations, which is reset for every chunk
    /// column.
    /// </summary>
    public class GenStreamBedDecoration : ModStdWorldGen
    {
        /// <summary>
        /// Kept from StartServerSide so that InitWorldGen, which is called later, can reach the
        /// block registry, seed and region size.
        /// </summary>
        private ICoreServerAPI api;
        /// <summary>
        /// Seeded once in InitWorldGen and re-seeded per chunk position in OnChunkColumnGen, so
        /// every roll in one column depends on the order in which the methods below draw from it.
        /// </summary>
        private LCGRandom rand;
        /// <summary>
        /// Supplied by the world-gen accessor event and not at construction; OnChunkColumnGen
        /// returns early while it is still null.
        /// </summary>
        private IWorldGenBlockAccessor blockAccessor;
        /// <summary>
        /// Loose stone id used when a rock has no matching stone; 0 means none was found, and the
        /// stone type is then not registered.
        /// </summary>
        private int fallbackStoneId;
        /// <summary>
        /// Loose flint id used when a rock has no matching flint; 0 means none was found.
        /// </summary>
        private int fallbackFlintId;

        // Core decoration system
        private readonly Dictionary<string, DecorationType> decorationTypes = new();
        /// <summary>
        /// Positions that got a decoration during the current chunk column; patch spreading skips
        /// positions already listed here.
        /// </summary>
        private readonly HashSet<BlockPos> placedDecorations = new();
        /// <summary>
        /// Maps a rock block id to every free, non-snow loose boulder id of the same rock type, so
        /// GetDecorationBlockId can pick one variant at random.
        /// </summary>
        private readonly Dictionary<int, int[]> rockToBoulderIds = new();
        /// <summary>
        /// Maps a rock block id to one loose stone id of the same rock type; when several stones
        /// share a type, the last one seen wins.
        /// </summary>
        private readonly Dictionary<int, int> rockToStoneId = new();
        /// <summary>
        /// Maps a rock block id to one loose flint id of the same rock type, used only when a stone
        /// roll turns into flint.
        /// </summary>
        private readonly Dictionary<int, int> rockToFlintId = new();
        /// <summary>
        /// Boulder ids used when the column's rock has no entry in rockToBoulderIds; empty when no
        /// boulders exist, and in that case boulders are never registered.
        /// </summary>
        private int[] fallbackBoulderIds = Array.Empty<int>();

        // Aquatic plant cached IDs
        private int[] hornwortSectionIds = Array.Empty<int>();
        /// <summary>
        /// Each aquatic array holds zero or one block id, as produced by BlockIdOrEmpty; the top
        /// arrays are read only by the name switch in TryPlaceAquaticPlant.
        /// </summary>
        private int[] hornwortTopIds = Array.Empty<int>();
        private int[] northernMilfoilSectionIds = Array.Empty<int>();
        private int[] northernMilfoilTopIds = Array.Empty<int>();
        private int[] spikedMilfoilSectionIds = Array.Empty<int>();
        private int[] spikedMilfoilTopIds = Array.Empty<int>();
        private int[] muskgrassSectionIds = Array.Empty<int>();
        private int[] muskgrassTopIds = Array.Empty<int>();
        private int[] featherMilfoilIds = Array.Empty<int>();
        private int[] waterCrowfootSectionIds = Array.Empty<int>();
        private int[] waterCrowfootTopIds = Array.Empty<int>();

        // Decoration type definition
        private class DecorationType
        {
            /// <summary>
            /// Key matched by string in GetDecorationBlockId and TryPlaceAquaticPlant, so it must
            /// equal the registered dictionary key.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// For aquatic plants only element 0 is used, as the section block or the single
            /// feather milfoil block.
            /// </summary>
            public int[] BlockIds { get; set; }
            /// <summary>
            /// Multiplied by the column's bed strength to give the spawn chance, e.g. weight 0.2 at
            /// strength 0.5 gives a 0.1 chance per column.
            /// </summary>
            public float Weight { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// Inclusive bounds; GenerateSingleDecorationPatch picks a target count from
            /// MinPatchSize to MaxPatchSize.
            /// </summary>
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            /// <summary>
            /// Half-width of the square that spread attempts are drawn from around the patch
            /// centre.
            /// </summary>
            public int PatchSpreadRadius { get; set; }
            /// <summary>
            /// Inclusive band compared against the scaled adjusted temperature of the column.
            /// </summary>
            public float MinTemp { get; set; }
            public float MaxTemp { get; set; }
            /// <summary>
            /// Inclusive band compared against rainfall divided by 255, so it lies between 0 and 1.
            /// </summary>
            public float MinRain { get; set; }
            public float MaxRain { get; set; }
            /// <summary>
            /// Chance, compared with NextDouble, that a stone placement uses flint instead; only
            /// the stone type sets it.
            /// </summary>
            public float FlintConversionChance { get; set; }

            // Aquatic plant properties
            public bool IsAquaticPlant { get; set; } = false;
            /// <summary>
            /// Inclusive depth band, counted in water blocks directly above the ground block.
            /// </summary>
            public int MinWaterDepth { get; set; } = 1;
            /// <summary>
            /// Also caps the depth scan, so water deeper than this reads as exactly MaxWaterDepth.
            /// </summary>
            public int MaxWaterDepth { get; set; } = 10;
            /// <summary>
            /// Plant height is the truncated value of AverageHeight plus a random fraction of
            /// HeightVariation, clamped to the water depth and to at least 1.
            /// </summary>
            public float AverageHeight { get; set; } = 2.0f;
            public float HeightVariation { get; set; } = 1.0f;
        }

        /// <summary>
        /// Orders this system among the other world-gen mod systems; it has to run after the
        /// terrain and stream systems whose data it reads.
        /// </summary>
        public override double ExecuteOrder()
        {
            return 0.66;
        }

        /// <summary>
        /// World generation happens only on the server, so the client never loads this system.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side)
        {
            return side == EnumAppSide.Server;
        }

        /// <summary>
        /// Handlers are registered only when the decoration pass is enabled; otherwise no
        /// decoration code runs at all.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;

            if (TerraGenConfig.DoDecorationPass)
            {
                api.Event.InitWorldGenerator(InitWorldGen, "standard");
                // Decorations are placed in the vegetation pass, when terrain heights and the rock
                // map of the column already exist.
                api.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.Vegetation, "standard");
                api.Event.GetWorldgenBlockAccessor(OnWorldGenBlockAccessor);
            }
        }

        private void OnWorldGenBlockAccessor(IChunkProviderThread chunkProvider)
        {
            // The accessor is created by the chunk provider thread; it is stored in one field that
            // all placement methods share.
            blockAccessor = chunkProvider.GetBlockAccessor(true);
        }

        /// <summary>
        /// Runs once when the standard world generator starts, before any chunk column is
        /// generated.
        /// </summary>
        public void InitWorldGen()
        {
            // Loads the standard world-gen config that ModStdWorldGen provides, before any block
            // ids are looked up.
            LoadGlobalConfig(api);
            // Deriving the seed from the world seed makes the same world place the same
            // decorations each time.
            rand = new LCGRandom(api.WorldManager.Seed + 43);
            // Cache order sets the insertion order of decorationTypes: boulder, then stone, then
            // the aquatic plants, and GenerateDecorationPatches rolls in that order.
            CacheBoulderBlockIds();
            CacheStoneAndFlintBlockIds();
            CacheAquaticPlantBlockIds();
        }

        /// <summary>
        /// First groups boulder ids by rock type parsed from the block code, then links each rock
        /// block to the group of its own rock type.
        /// </summary>
        private void CacheBoulderBlockIds()
        {
            // Rock type (second dash-separated part of the code path) mapped to every boulder id
            // of that type.
            var typeIds = new Dictionary<string, List<int>>();
            var graniteIds = new List<int>();

            // Dynamically find existing boulder blocks that match our criteria
            foreach (var block in api.World.Blocks)
            {
                // Blocks without a code are skipped in every pass.
                if (block?.Code == null) continue;

                // Must be looseboulders, free, non-snow blocks
                if (!block.Code.Path.StartsWith("looseboulders-")) continue;
                // Only free, non-snow variants whose material is stone and that have a collision
                // box are accepted.
                if (block.Code.Path.Contains("snow")) continue;
                if (!block.Code.Path.EndsWith("-free")) continue;
                if (block.IsLiquid()) continue;
                if (block.BlockMaterial != EnumBlockMaterial.Stone) continue;
                if (block.CollisionBoxes == null || block.CollisionBoxes.Length == 0) continue;

                // Extract boulder type from path (e.g., "looseboulders-granite-free" -> "granite")
                var pathParts = block.Code.Path.Split('-');
                // A path with no dash has no type part and cannot be grouped.
                if (pathParts.Length < 2) continue;
                
                // Example: a path with parts "looseboulders", "granite" and "free" gives the type
                // "granite".
                var boulderType = pathParts[1]; // "granite", "basalt", etc.
                
                if (!typeIds.ContainsKey(boulderType))
                {
                    typeIds[boulderType] = new List<int>();
                }
                
                // A type can collect several ids, which GetDecorationBlockId later chooses between
                // at random.
                typeIds[boulderType].Add(block.BlockId);
                
                // Also add to granite list if it's granite
                if (boulderType == "granite")
                {
                    // Granite ids are kept apart because they form the preferred fallback.
                    graniteIds.Add(block.BlockId);
                }
            }

            // Pass 2: Create rock-to-boulder mapping and fallback
            foreach (var block in api.World.Blocks)
            {
                // Second pass: only rock blocks with a "rock" variant can be linked, and rocks
                // whose type has no boulders are left out of the map.
                if (block?.Code == null) continue;
                if (!block.Code.Path.StartsWith("rock-")) continue;
                if (block.Variant == null || !block.Variant.ContainsKey("rock")) continue;

                // Get the rock type from variant
                var rockType = block.Variant["rock"];
                if (typeIds.TryGetValue(rockType, out var ids))
                {
                    // Each rock block gets its own array copy of the type's ids.
                    rockToBoulderIds[block.BlockId] = ids.ToArray();
                }
            }

            // Set fallback to granite or first available
            fallbackBoulderIds = graniteIds.Count > 0 ? graniteIds.ToArray() : 
                                typeIds.Count > 0 ? typeIds.First().Value.ToArray() : Array.Empty<int>();

            // Only register boulders if we found any blocks
            if (fallbackBoulderIds.Length > 0)
            {
                // BlockIds holds only the fallback set; the actual boulder is chosen per rock in
                // GetDecorationBlockId.
                decorationTypes["boulder"] = new DecorationType
                {
                    Name = "boulder",
                    BlockIds = fallbackBoulderIds,
                    Weight = WatershedsConfigAccess.STREAMBED_BOULDERS_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBED_BOULDERS_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBED_BOULDERS_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBED_BOULDERS_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_BOULDERS_PATCH_SPREAD_RADIUS,
                    MinTemp = WatershedsConfigAccess.STREAMBED_BOULDERS_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBED_BOULDERS_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBED_BOULDERS_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBED_BOULDERS_MAX_RAIN
                };
            }
        }

        /// <summary>
        /// Same two-pass approach as the boulder cache, but keeps one stone id and one flint id per
        /// rock type and picks granite ones as fallbacks.
        /// </summary>
        private void CacheStoneAndFlintBlockIds()
        {
            // Rock type to stone id; a later block of the same type overwrites an earlier one.
            var stoneIds = new Dictionary<string, int>();
            var flintIds = new Dictionary<string, int>();

            // First pass: discover all stone and flint blocks by type
            foreach (var block in api.World.Blocks)
            {
                // Only free, non-snow paths with at least two dash-separated parts are considered
                // for either kind.
                if (block?.Code == null) continue;

                // Filter for valid loose stone blocks only
                if (!block.Code.Path.Contains("snow") && block.Code.Path.EndsWith("-free"))
                {
                    // Extract rock type from path (e.g., "loosestones-granite-free" -> "granite")
                    var pathParts = block.Code.Path.Split('-');
                    // Example: a path with parts "loosestones", "basalt" and "free" gives the rock
                    // type "basalt".
                    if (pathParts.Length >= 2)
                    {
                        var rockType = pathParts[1]; // "granite", "basalt", etc.

                        // Stones must also be stone material; flints are accepted without the
                        // material check.
                        if (block.Code.Path.StartsWith("loosestones-") && !block.IsLiquid() && block.BlockMaterial == EnumBlockMaterial.Stone)
                        {
                            stoneIds[rockType] = block.BlockId;
                            // Use granite as fallback
                            if (rockType == "granite")
                            {
                                // Granite stone is taken as the fallback no matter where it
                                // appears in the block list.
                                fallbackStoneId = block.BlockId;
                            }
                        }
                        else if (block.Code.Path.StartsWith("looseflints-") && !block.IsLiquid())
                        {
                            // Flint ids are keyed the same way, so a rock can later map to flint
                            // of its own type.
                            flintIds[rockType] = block.BlockId;
                            // Use granite as fallback
                            if (rockType == "granite")
                            {
                                fallbackFlintId = block.BlockId;
                            }
                        }
                    }
                }
            }

            // Second pass: Create rock-to-stone mappings using variant info
            foreach (var block in api.World.Blocks)
            {
                // Second pass links each rock block with a "rock" variant to the stone and flint
                // of that variant's type, each on its own, so a rock may have one and not the
                // other.
                if (block?.Code == null) continue;
                if (!block.Code.Path.StartsWith("rock-")) continue;
                if (block.Variant == null || !block.Variant.ContainsKey("rock")) continue;

                // Get the rock type from variant
                var rockType = block.Variant["rock"];

                // Create stone mapping
                if (stoneIds.TryGetValue(rockType, out var stoneId))
                {
                    rockToStoneId[block.BlockId] = stoneId;
                }

                // Create flint mapping
                if (flintIds.TryGetValue(rockType, out var flintId))
                {
                    rockToFlintId[block.BlockId] = flintId;
                }
            }

            // Ensure we have fallbacks for any type that wasn't found
            if (fallbackStoneId == 0 && stoneIds.Count > 0)
            {
                // With no granite stone, the first type the dictionary enumerates becomes the
                // fallback.
                fallbackStoneId = stoneIds.First().Value;
            }
            if (fallbackFlintId == 0 && flintIds.Count > 0)
            {
                // Same rule for flint; if no flint exists at all, fallbackFlintId stays 0.
                fallbackFlintId = flintIds.First().Value;
            }

            // Only register stone if we found any
            if (fallbackStoneId != 0)
            {
                // One stone type covers both stones and flint; the real id is chosen per rock and
                // per roll in GetDecorationBlockId.
                decorationTypes["stone"] = new DecorationType
                {
                    Name = "stone",
                    BlockIds = new int[] { fallbackStoneId },
                    Weight = WatershedsConfigAccess.STREAMBED_STONES_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBED_STONES_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBED_STONES_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBED_STONES_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_STONES_PATCH_SPREAD_RADIUS,
                    MinTemp = WatershedsConfigAccess.STREAMBED_STONES_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBED_STONES_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBED_STONES_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBED_STONES_MAX_RAIN,
                    FlintConversionChance = WatershedsConfigAccess.STREAMBED_STONES_FLINT_CONVERSION_CHANCE
                };
            }
        }

        /// <summary>
        /// Per chunk column: gathers stream data at three scales, and when any stream touches the
        /// column, scores every column of the chunk and hands the qualifying ones to
        /// GenerateDecorationPatches.
        /// </summary>
        private void OnChunkColumnGen(IChunkColumnGenerateRequest request)
        {
            var mod = WatershedsMod.Instance;
            // The mod instance and config are needed for everything below; without them the column
            // is left undecorated.
            if (mod == null || WatershedsConfigAccess.InstanceOrNull == null)
            {
                return;
            }

            if (!WatershedsConfigAccess.STREAMBED_DECORATION_ENABLED) return;

            // Get references to required systems
            var watershedGeneration = mod.watershedGeneration;
            // The shared world-gen accessor; it stays null until OnWorldGenBlockAccessor has run.
            var map = blockAccessor;
            var climateZoneGenerator = mod.ClimateZoneGenerator;
            var chunkStorage = watershedGeneration?.chunkStorage;

            // Validate essential dependencies
            if (watershedGeneration == null || map == null ||
                climateZoneGenerator == null || chunkStorage == null)
            {
                // Any missing system means no stream or climate data, so the chunk is skipped
                // rather than decorated in part.
                return;
            }

            int chunkX = request.ChunkX;
            int chunkZ = request.ChunkZ;

            // Get stream data for all three scales
            var smallChunkCoordinate = new SmallChunkMapCoordinate(chunkX, chunkZ);
            // The climate region holding this chunk, found by integer division of the chunk
            // coordinate by the region size in chunks.
            var climateZoneCoordinate = new MapCoordinate(
                smallChunkCoordinate.X / MagicNum.ChunkRegionSizeInChunks,
                smallChunkCoordinate.Z / MagicNum.ChunkRegionSizeInChunks
            );

            // Makes sure the small watershed chunk is available for this chunk and returns it; its
            // list of influencing streams is read below.
            var watershedChunk = watershedGeneration.EnsureSmallChunkToCeiling(
                smallChunkCoordinate.X, smallChunkCoordinate.Z
            );

            // Also get large and massive chunks
            var largeChunkCoordinate = smallChunkCoordinate.ToLargeChunkCoordinate();
            // Large-scale streams are looked up through the large chunk that contains this small
            // chunk.
            var largeWatershedChunk = watershedGeneration.EnsureLargeChunkToCeiling(
                largeChunkCoordinate.X, largeChunkCoordinate.Z
            );

            // Stays null when massive streams are disabled, and the null checks below then skip
            // that scale.
            MassiveWatershedChunk massiveWatershedChunk = null;
            if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                var massiveChunkCoordinate = largeChunkCoordinate.ToMassiveChunkCoordinate();
                massiveWatershedChunk = watershedGeneration.EnsureMassiveChunkToCeiling(
                    massiveChunkCoordinate.X, massiveChunkCoordinate.Z
                );
            }

            // Check if any stream data exists in this chunk
            bool hasStreamData = watershedChunk?.StreamsInfluencingThisChunk?.Value?.Count > 0 ||
                                largeWatershedChunk?.LargeStreamsInfluencingThisChunk?.Value?.Count > 0 ||
                                massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk?.Value?.Count > 0;

            if (hasStreamData)
            {
                // Inside this block the climate map is fetched, the placed set is cleared so that
                // dedup covers only this column, and the random source is re-seeded from the chunk
                // position so that results do not depend on generation order.
                map.BeginColumn();

                // Get climate data
                var climateMap = ThreadSafeRegionCache.GetRegionMap(climateZoneCoordinate, api.WorldManager.RegionSize,
                    2, TerraGenConfig.climateMapScale, climateZoneGenerator, "climate");

                // Clear placed decorations for this chunk
                placedDecorations.Clear();

                // Set up deterministic random seed
                rand.InitPositionSeed(chunkX, chunkZ);

                // Check every column of the chunk
                for (int localX = 0; localX < 32; localX++)
                {
                    // Visits all 32 by 32 columns, X outer and Z inner; this order fixes the
                    // random sequence and so the exact layout.
                    for (int localZ = 0; localZ < 32; localZ++)
                    {
                        // World block coordinates of the column, e.g. chunkX 3 and localX 5 give
                        // worldX 101.
                        int worldX = chunkX * 32 + localX;
                        int worldZ = chunkZ * 32 + localZ;

                        // Get stream influence for this column
                        var (alpha, nearestStreamPoint) = GetStreambedAlpha(chunkStorage, worldX, worldZ,
                            watershedChunk, largeWatershedChunk, massiveWatershedChunk);

                        // Columns with a bed strength of 0.3 or less are left bare; this gate
                        // comes before any height or climate work.
                        if (alpha > 0.3f)
                        {
                            // Row-major index into the 32 by 32 height and rock maps, e.g. localX
                            // 5 and localZ 2 give 69.
                            int mapIndex = localZ * 32 + localX;
                            // Uses the height map of the chunk column's first chunk, which
                            // describes the whole column.
                            int terrainHeight = request.Chunks[0].MapChunk.WorldGenTerrainHeightMap[mapIndex];

                            // Get rock block for this column
                            int rockBlockId = request.Chunks[0].MapChunk.TopRockIdMap[mapIndex];

                            // Skip columns that lie too far above the nearest stream's water level
                            if (nearestStreamPoint.HasValue)
                            {
                                // A value of int.MaxValue means the water height could not be
                                // read, and the height limit is then not applied.
                                int streamWaterHeight = GetWaterHeightAtNearestStreamPoint(nearestStreamPoint.Value);
                                if (streamWaterHeight != int.MaxValue)
                                {
                                    // Example: water surface at 110 and a limit of 3 allow ground
                                    // up to 113; ground at 114 skips the column.
                                    int maxAllowedHeight = streamWaterHeight + WatershedsConfigAccess.STREAMBED_MAX_HEIGHT_ABOVE_WATER;
                                    if (terrainHeight > maxAllowedHeight)
                                    {
                                        continue;
                                    }
                                }
                            }

                            // Get 2D climate data
                            int chunkSize = api.WorldManager.RegionSize / 32;
                            // chunkSize on the previous line is chunks per region side;
                            // climateStep is how many climate pixels one chunk spans in the
                            // unpadded map.
                            float climateStep = (float)climateMap.InnerSize / chunkSize;
                            // Chunk position within its region, e.g. with 16 chunks per region,
                            // chunk 35 sits at 3.
                            int climateChunkX = chunkX % chunkSize;
                            int climateChunkZ = chunkZ % chunkSize;

                            // Bilinear sample at the column's fractional position inside the
                            // chunk's slice of the region climate map.
                            int climateColor = climateMap.GetUnpaddedColorLerped(
                                climateChunkX * climateStep + climateStep * localX / 32,
                                climateChunkZ * climateStep + climateStep * localZ / 32
                            );

                            // The byte at bits 16 to 23 is passed as temperature, adjusted for
                            // height above sea level.
                            float temp = Climate.GetScaledAdjustedTemperatureFloat(
                                (climateColor >> 16) & 0xff, terrainHeight - WatershedsMod.SeaLevel);
                            // The byte at bits 8 to 15 is passed as rainfall; dividing by 255
                            // brings it into the 0 to 1 range used by MinRain and MaxRain.
                            float rainRelative = Climate.GetRainFall(
                                (climateColor >> 8) & 0xff, terrainHeight) / 255f;

                            // The same nearest-point water height, passed on so that spread
                            // positions of a patch get the same height limit.
                            int waterHeight = nearestStreamPoint.HasValue
                                ? GetWaterHeightAtNearestStreamPoint(nearestStreamPoint.Value)
                                : int.MaxValue;

                            // The column's ground height becomes the patch centre height.
                            GenerateDecorationPatches(worldX, terrainHeight, worldZ, temp, rainRelative,
                                rockBlockId, alpha, waterHeight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to safely get block IDs for a given asset path
        /// </summary>
        private int[] BlockIdOrEmpty(string assetPath)
        {
            // Looks up a single block by code; a missing asset yields an empty array, which
            // callers use to skip registering the plant.
            var block = api.World.GetBlock(new AssetLocation(assetPath));
            if (block == null) return Array.Empty<int>();
            return new[] { block.BlockId };
        }

        /// <summary>
        /// Cache block IDs for aquatic plants
        /// </summary>
        private void CacheAquaticPlantBlockIds()
        {
            // Section ids form the stem and top ids the final block; every plant type is
            // registered only when its section block exists.
            hornwortSectionIds = BlockIdOrEmpty("aquatic-hornwort-section");
            hornwortTopIds = BlockIdOrEmpty("aquatic-hornwort-top");
            
            northernMilfoilSectionIds = BlockIdOrEmpty("aquatic-milfoilnorthern-section");
            northernMilfoilTopIds = BlockIdOrEmpty("aquatic-milfoilnorthern-top");
            
            spikedMilfoilSectionIds = BlockIdOrEmpty("aquatic-milfoilspiked-section");
            spikedMilfoilTopIds = BlockIdOrEmpty("aquatic-milfoilspiked-top");
            
            muskgrassSectionIds = BlockIdOrEmpty("aquatic-muskgrass-section");
            muskgrassTopIds = BlockIdOrEmpty("aquatic-muskgrass-top");
            
            // Feather milfoil has a single block and no section/top pair.
            featherMilfoilIds = BlockIdOrEmpty("aquaticplant-milfoilfeather");
            
            waterCrowfootSectionIds = BlockIdOrEmpty("aquatic-watercrowfoot-section");
            waterCrowfootTopIds = BlockIdOrEmpty("aquatic-watercrowfoot-top");

            // Register aquatic plant decoration types
            if (hornwortSectionIds.Length > 0)
            {
                // A plant with a section but no top block is still registered;
                // TryPlaceAquaticPlant then uses the section block as its top.
                decorationTypes["hornwort"] = new DecorationType
                {
                    Name = "hornwort",
                    BlockIds = hornwortSectionIds,
                    Weight = WatershedsConfigAccess.STREAMBED_HORNWORT_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBED_HORNWORT_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBED_HORNWORT_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBED_HORNWORT_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_HORNWORT_PATCH_SPREAD_RADIUS,
                    MinTemp = WatershedsConfigAccess.STREAMBED_HORNWORT_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBED_HORNWORT_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBED_HORNWORT_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBED_HORNWORT_MAX_RAIN,
                    IsAquaticPlant = true,
                    MinWaterDepth = WatershedsConfigAccess.STREAMBED_HORNWORT_MIN_WATER_DEPTH,
                    MaxWaterDepth = WatershedsConfigAccess.STREAMBED_HORNWORT_MAX_WATER_DEPTH,
                    AverageHeight = WatershedsConfigAccess.STREAMBED_HORNWORT_AVG_HEIGHT,
                    HeightVariation = WatershedsConfigAccess.STREAMBED_HORNWORT_HEIGHT_VAR
                };
            }

            // Registered the same way as hornwort, from its own set of config values.
            if (northernMilfoilSectionIds.Length > 0)
            {
                decorationTypes["northernmilfoil"] = new DecorationType
                {
                    Name = "northernmilfoil",
                    BlockIds = northernMilfoilSectionIds,
                    Weight = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_WEIGHT,
                        Enabled = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_ENABLED,
                        MinPatchSize = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MIN_PATCH_SIZE,
                        MaxPatchSize = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MAX_PATCH_SIZE,
                        PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_PATCH_SPREAD_RADIUS,
                        MinTemp = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MIN_TEMP,
                        MaxTemp = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MAX_TEMP,
                        MinRain = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MIN_RAIN,
                        MaxRain = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MAX_RAIN,
                        IsAquaticPlant = true,
                        MinWaterDepth = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MIN_WATER_DEPTH,
                        MaxWaterDepth = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_MAX_WATER_DEPTH,
                        AverageHeight = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_AVG_HEIGHT,
                        HeightVariation = WatershedsConfigAccess.STREAMBED_NORTHERN_MILFOIL_HEIGHT_VAR
                    };
            }

            // Registered the same way as hornwort, from its own set of config values.
            if (spikedMilfoilSectionIds.Length > 0)
            {
                decorationTypes["spikedmilfoil"] = new DecorationType
                {
                    Name = "spikedmilfoil",
                    BlockIds = spikedMilfoilSectionIds,
                    Weight = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_WEIGHT,
                        Enabled = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_ENABLED,
                        MinPatchSize = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MIN_PATCH_SIZE,
                        MaxPatchSize = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MAX_PATCH_SIZE,
                        PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_PATCH_SPREAD_RADIUS,
                        MinTemp = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MIN_TEMP,
                        MaxTemp = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MAX_TEMP,
                        MinRain = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MIN_RAIN,
                        MaxRain = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MAX_RAIN,
                        IsAquaticPlant = true,
                        MinWaterDepth = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MIN_WATER_DEPTH,
                        MaxWaterDepth = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_MAX_WATER_DEPTH,
                        AverageHeight = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_AVG_HEIGHT,
                        HeightVariation = WatershedsConfigAccess.STREAMBED_SPIKED_MILFOIL_HEIGHT_VAR
                    };
            }

            // Registered the same way as hornwort, from its own set of config values.
            if (muskgrassSectionIds.Length > 0)
            {
                decorationTypes["muskgrass"] = new DecorationType
                {
                    Name = "muskgrass",
                    BlockIds = muskgrassSectionIds,
                    Weight = WatershedsConfigAccess.STREAMBED_MUSKGRASS_WEIGHT,
                        Enabled = WatershedsConfigAccess.STREAMBED_MUSKGRASS_ENABLED,
                        MinPatchSize = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MIN_PATCH_SIZE,
                        MaxPatchSize = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MAX_PATCH_SIZE,
                        PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_MUSKGRASS_PATCH_SPREAD_RADIUS,
                        MinTemp = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MIN_TEMP,
                        MaxTemp = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MAX_TEMP,
                        MinRain = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MIN_RAIN,
                        MaxRain = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MAX_RAIN,
                        IsAquaticPlant = true,
                        MinWaterDepth = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MIN_WATER_DEPTH,
                        MaxWaterDepth = WatershedsConfigAccess.STREAMBED_MUSKGRASS_MAX_WATER_DEPTH,
                        AverageHeight = WatershedsConfigAccess.STREAMBED_MUSKGRASS_AVG_HEIGHT,
                        HeightVariation = WatershedsConfigAccess.STREAMBED_MUSKGRASS_HEIGHT_VAR
                    };
            }

            // Registered with the same fields, but placed as a single emergent block in
            // TryPlaceAquaticPlant.
            if (featherMilfoilIds.Length > 0)
            {
                decorationTypes["feathermilfoil"] = new DecorationType
                {
                    Name = "feathermilfoil",
                    BlockIds = featherMilfoilIds,
                    Weight = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_WEIGHT,
                        Enabled = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_ENABLED,
                        MinPatchSize = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MIN_PATCH_SIZE,
                        MaxPatchSize = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MAX_PATCH_SIZE,
                        PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_PATCH_SPREAD_RADIUS,
                        MinTemp = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MIN_TEMP,
                        MaxTemp = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MAX_TEMP,
                        MinRain = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MIN_RAIN,
                        MaxRain = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MAX_RAIN,
                        IsAquaticPlant = true,
                        MinWaterDepth = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MIN_WATER_DEPTH,
                        MaxWaterDepth = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_MAX_WATER_DEPTH,
                        AverageHeight = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_AVG_HEIGHT,
                        HeightVariation = WatershedsConfigAccess.STREAMBED_FEATHER_MILFOIL_HEIGHT_VAR
                    };
            }

            // Registered the same way as hornwort, from its own set of config values.
            if (waterCrowfootSectionIds.Length > 0)
            {
                decorationTypes["watercrowfoot"] = new DecorationType
                {
                    Name = "watercrowfoot",
                    BlockIds = waterCrowfootSectionIds,
                    Weight = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_WEIGHT,
                        Enabled = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_ENABLED,
                        MinPatchSize = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MIN_PATCH_SIZE,
                        MaxPatchSize = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MAX_PATCH_SIZE,
                        PatchSpreadRadius = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_PATCH_SPREAD_RADIUS,
                        MinTemp = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MIN_TEMP,
                        MaxTemp = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MAX_TEMP,
                        MinRain = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MIN_RAIN,
                        MaxRain = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MAX_RAIN,
                        IsAquaticPlant = true,
                        MinWaterDepth = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MIN_WATER_DEPTH,
                        MaxWaterDepth = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_MAX_WATER_DEPTH,
                        AverageHeight = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_AVG_HEIGHT,
                        HeightVariation = WatershedsConfigAccess.STREAMBED_WATER_CROWFOOT_HEIGHT_VAR
                    };
            }
        }

        /// <summary>
        /// Get stream influence at a specific point.
        /// Also returns the nearest stream point for height-based decoration restrictions
        /// </summary>
        private static (float alpha, WorldMapCoordinate? nearestStreamPoint) GetStreambedAlpha(WatershedChunkStorage chunkStorage, int worldX, int worldZ,
            SmallWatershedChunk watershedChunk, LargeWatershedChunk largeWatershedChunk, MassiveWatershedChunk massiveWatershedChunk)
        {
            // Running maximum over all scales; it stays 0 when no map covers the point, which then
            // fails the 0.3 gate in the caller.
            float maxAlpha = 0f;
            WorldMapCoordinate? nearestStreamPoint = null;
            // Built once and reused for every map sample below.
            var worldCoord = new WorldMapCoordinate(worldX, worldZ);

            // Check small-scale streams
            if (watershedChunk?.StreamsInfluencingThisChunk?.Value != null)
            {
                // Each entry names a small stream map; TryGetCachedStreamMap may return null, and
                // FoldStrongestSample ignores null.
                foreach (var chunkCoords in watershedChunk.StreamsInfluencingThisChunk.Value)
                {
                    var streamMap = chunkStorage.TryGetCachedStreamMap(((int, int))chunkCoords);
                    FoldStrongestSample(streamMap, worldCoord, ref maxAlpha, ref nearestStreamPoint);
                }
            }

            // Check large-scale streams
            if (largeWatershedChunk?.LargeStreamsInfluencingThisChunk?.Value != null)
            {
                // Large stream systems whose validation status is not Valid are skipped; a null
                // system still goes on to the map lookup.
                foreach (var chunkCoords in largeWatershedChunk.LargeStreamsInfluencingThisChunk.Value)
                {
                    var largeStreamSystem = chunkStorage.GetLargeStreamSystem(chunkCoords);
                    if (largeStreamSystem != null && largeStreamSystem.Validation.Status !=
                        Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid) continue;

                    // Blocks on the async map lookup, so this call waits until the map is ready.
                    var streamMap = chunkStorage.GetCachedLargeStreamMapAsync(
                        new ValueTuple<int, int>(chunkCoords.X, chunkCoords.Z)).Result;
                    FoldStrongestSample(streamMap, worldCoord, ref maxAlpha, ref nearestStreamPoint);
                }
            }

            // Check massive-scale streams
            if (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk?.Value != null)
            {
                // Same filtering and blocking lookup as the large scale, for massive streams.
                foreach (var chunkCoords in massiveWatershedChunk.MassiveStreamsInfluencingThisChunk.Value)
                {
                    var massiveStreamSystem = chunkStorage.GetMassiveStreamSystem(chunkCoords);
                    if (massiveStreamSystem != null && massiveStreamSystem.Validation.Status !=
                        Watersheds.WorldGen.StreamSystems.StreamSystem<Watersheds.WorldGen.Coordinates.MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid) continue;

                    var streamMap = chunkStorage.GetCachedMassiveStreamMapAsync(
                        new ValueTuple<int, int>(chunkCoords.X, chunkCoords.Z)).Result;
                    FoldStrongestSample(streamMap, worldCoord, ref maxAlpha, ref nearestStreamPoint);
                }
            }

            // Scales are folded in the order small, large, massive; on a tie the earlier sample is
            // kept, because the fold compares strictly.
            return (maxAlpha, nearestStreamPoint);
        }

        /// <summary>
        /// Raises maxBedAlpha to this map's bed strength at the point when that is higher, and
        /// takes the map's nearest curve point along with it.
        /// </summary>
        private static void FoldStrongestSample<TCoordinate>(StreamMap<TCoordinate>? streamMap, WorldMapCoordinate worldCoordinate,
            ref float maxBedAlpha, ref WorldMapCoordinate? nearestStreamPoint)
            where TCoordinate : IChunkCoordinate
        {
            if (streamMap == null)
            {
                return;
            }

            // Null when the world point lies outside this map, which then contributes nothing.
            var pixelCoord = streamMap.coordinateTransformer.WorldToPixelCoordinate(worldCoordinate);
            if (pixelCoord == null)
            {
                return;
            }

            var sample = streamMap.SampleAtPoint(pixelCoord.Value);
            // Only a strictly stronger sample replaces the current one.
            if (sample.bedAlpha <= maxBedAlpha)
            {
                return;
            }

            maxBedAlpha = sample.bedAlpha;
            // When the stronger sample has no nearest point, the point from an earlier, weaker
            // sample is kept.
            if (sample.nearestPointOnCurveLine != null)
            {
                nearestStreamPoint = sample.nearestPointOnCurveLine.Value;
            }
        }

        /// <summary>
        /// Get the water height (rain height map = water surface height) at a world position
        /// </summary>
        private int GetWaterHeightAtNearestStreamPoint(WorldMapCoordinate nearestStreamPoint)
        {
            // Calculate chunk coordinates from world coordinates
            int chunkX = nearestStreamPoint.X >> 5;
            // A shift by 5 is floor division by 32, so negative coordinates land in the right
            // chunk, e.g. Z -1 gives chunk -1.
            int chunkZ = nearestStreamPoint.Z >> 5;

            // Get the chunk using the blockAccessor
            var chunk = blockAccessor.GetChunk(chunkX, 0, chunkZ) as IServerChunk;
            // The chunk may not be reachable through the world-gen accessor; int.MaxValue then
            // tells callers to skip the height limit.
            if (chunk?.MapChunk == null)
            {
                return int.MaxValue; // No water data available
            }

            // Calculate local coordinates within the chunk (0-31)
            int localX = nearestStreamPoint.X & 31;
            // Masking with 31 gives the local offset 0 to 31, e.g. X 70 gives 6 in chunk 2, and X
            // -1 gives 31.
            int localZ = nearestStreamPoint.Z & 31;
            int mapIndex = localZ * 32 + localX;

            // Get water level from rain height map (this is the "height above water" reference)
            return chunk.MapChunk.RainHeightMap[mapIndex];
        }

        /// <summary>
        /// Rolls each registered type once per qualifying column; a type that passes its climate
        /// band and its roll grows one patch centred on the column.
        /// </summary>
        private void GenerateDecorationPatches(int centerX, int centerY, int centerZ,
            float temp, float rainRel, int rockBlockId, float bedAlpha, int waterHeight)
        {
            // Dictionary enumeration order, which follows the cache order in InitWorldGen, decides
            // how random draws are shared between types.
            foreach (var decorationType in decorationTypes.Values)
            {
                if (!decorationType.Enabled) continue;
                // Non-aquatic types with no ids are skipped; aquatic types go on to
                // TryPlaceAquaticPlant's own checks.
                if (decorationType.BlockIds.Length == 0 && !decorationType.IsAquaticPlant) continue;

                // Check if conditions are suitable for this decoration type
                if (temp < decorationType.MinTemp || temp > decorationType.MaxTemp ||
                    rainRel < decorationType.MinRain || rainRel > decorationType.MaxRain)
                    continue;

                // Calculate spawn probability
                float spawnChance = decorationType.Weight * bedAlpha;

                // Check if we should spawn this decoration
                if (rand.NextFloat() < spawnChance)
                {
                    GenerateSingleDecorationPatch(centerX, centerY, centerZ, decorationType, rockBlockId, waterHeight);
                }
            }
        }

        /// <summary>
        /// Places the centre decoration, then draws random offsets within PatchSpreadRadius until
        /// the target count is reached or the attempts run out.
        /// </summary>
        private void GenerateSingleDecorationPatch(int centerX, int centerY, int centerZ,
            DecorationType decorationType, int rockBlockId, int waterHeight)
        {
            // Determine patch size
            int sizeRange = decorationType.MaxPatchSize - decorationType.MinPatchSize + 1;
            // The previous line is the inclusive width of the size band; e.g. min 2 and max 5 give
            // NextInt(4), which yields a target of 2 to 5.
            int targetSize = decorationType.MinPatchSize + rand.NextInt(sizeRange);

            // The centre counts toward the target only when its placement works.
            int placedCount = 0;

            // Place the main decoration at the center
            if (TryPlaceDecorationOfType(centerX, centerY, centerZ, decorationType, rockBlockId))
            {
                placedCount++;
            }

            // Spread to neighboring positions
            int maxAttempts = targetSize * 4; // Allow multiple attempts per target size
            // The attempt cap is four times the target, e.g. 12 for a target of 3, so blocked
            // terrain cannot loop forever.
            int attempts = 0;

            // Skipped and failed positions still use up attempts.
            while (placedCount < targetSize && attempts < maxAttempts)
            {
                attempts++;

                // Pick a random position within the spread radius
                int offsetX = rand.NextInt(decorationType.PatchSpreadRadius * 2 + 1) - decorationType.PatchSpreadRadius;
                // NextInt(2r+1) - r gives offsets from -r to r, e.g. radius 2 gives -2 to 2, so
                // the patch spreads over a (2r+1) square.
                int offsetZ = rand.NextInt(decorationType.PatchSpreadRadius * 2 + 1) - decorationType.PatchSpreadRadius;

                int targetX = centerX + offsetX;
                int targetZ = centerZ + offsetZ;

                // Skip if already placed
                var targetPos = new BlockPos(targetX, centerY, targetZ);
                // The lookup uses the centre height, while placements are recorded at each
                // position's own ground height.
                if (placedDecorations.Contains(targetPos)) continue;

                // Check if this is suitable terrain
                int chunkX = targetX >> 5;
                int chunkZ = targetZ >> 5;
                int localX = targetX & 31;
                int localZ = targetZ & 31;

                // Spread positions can fall in neighbouring chunks; those not reachable through
                // the accessor are skipped.
                var serverChunk = blockAccessor.GetChunk(chunkX, 0, chunkZ) as IServerChunk;
                if (serverChunk?.MapChunk == null) continue;

                int mapIndex = localZ * 32 + localX;
                // Each spread position uses its own ground height, not the centre's.
                int terrainHeight = serverChunk.MapChunk.WorldGenTerrainHeightMap[mapIndex];

                // Check height restriction if water level is available
                if (waterHeight != int.MaxValue)
                {
                    // The same water-based height limit as in OnChunkColumnGen, applied to every
                    // spread position.
                    int maxAllowedHeight = waterHeight + WatershedsConfigAccess.STREAMBED_MAX_HEIGHT_ABOVE_WATER;
                    if (terrainHeight > maxAllowedHeight)
                    {
                        continue; // Skip this position, too high up
                    }
                }

                // Try to place decoration at this ground height
                if (TryPlaceDecorationOfType(targetX, terrainHeight, targetZ, decorationType, rockBlockId))
                {
                    // Only positions where placement worked count toward the patch size.
                    placedCount++;
                }
            }
        }

        /// <summary>
        /// Sends aquatic types to TryPlaceAquaticPlant and everything else to TryPlaceDecoration,
        /// recording the ground position when placement works.
        /// </summary>
        private bool TryPlaceDecorationOfType(int x, int y, int z, DecorationType decorationType, int rockBlockId)
        {
            // Handle aquatic plants differently
            if (decorationType.IsAquaticPlant)
            {
                var placed = TryPlaceAquaticPlant(x, y, z, decorationType);
                if (placed)
                {
                    // The recorded position is the ground block, not the block set above it.
                    placedDecorations.Add(new BlockPos(x, y, z));
                }
                return placed;
            }

            // Chooses the rock-matched id first; see GetDecorationBlockId for the fallbacks.
            int decorationBlockId = GetDecorationBlockId(decorationType, rockBlockId);
            var placed2 = TryPlaceDecoration(x, y, z, decorationBlockId);
            
            // Track successful placements to prevent overlapping
            if (placed2)
            {
                placedDecorations.Add(new BlockPos(x, y, z));
            }
            
            return placed2;
        }

        /// <summary>
        /// Gets the appropriate decoration block ID for the given decoration type and rock.
        /// 
        /// Rock-to-Decoration Mapping System:
        /// - Each rock type (granite, basalt, sandstone, etc.) has its own boulder variants
        /// - Example: granite rock gets granite boulders (looseboulders-granite-free-*)
        /// - Falls back to granite boulders if rock type unknown or no matching boulders found
        /// - Stones may turn into flint by the configured conversion chance
        /// 
        /// Technical implementation:
        /// - rockToBoulderIds: Maps &lt;rock_block_id, boulder_variant_id[]&gt;
        /// - Random selection ensures natural variation even within same rock type
        /// </summary>
        private int GetDecorationBlockId(DecorationType decorationType, int rockBlockId)
        {
            // Stays 0 for types other than boulder and stone, and when no fallback exists.
            int decorationBlockId = 0;
            if (decorationType.Name == "boulder")
            {
                // Try to find the specific boulder type for this rock
                if (rockToBoulderIds.TryGetValue(rockBlockId, out var boulderVariants) && boulderVariants.Length > 0)
                {
                    // Use a random boulder variant from the matching type
                    decorationBlockId = boulderVariants[rand.NextInt(boulderVariants.Length)];
                }
                // If no matching boulder found for the rock type, use fallback (granite)
                else if (fallbackBoulderIds.Length > 0)
                {
                    // Used when the rock has no boulder list, e.g. a rock type with no loose
                    // boulder blocks.
                    decorationBlockId = fallbackBoulderIds[rand.NextInt(fallbackBoulderIds.Length)];
                }
            }
            else if (decorationType.Name == "stone")
            {
                // Check if we should convert to flint
                if (decorationType.FlintConversionChance > 0 && rand.NextDouble() <= decorationType.FlintConversionChance)
                {
                    // Try to find the specific flint type for this rock
                    if (rockToFlintId.TryGetValue(rockBlockId, out var flintVariants))
                    {
                        // Rock-matched flint; when the rock has no mapping, the fallback below is
                        // used.
                        decorationBlockId = flintVariants;
                    }
                    // An id of 0 still means unset here, so the granite or first-found flint fills
                    // the gap.
                    if (decorationBlockId == 0 && fallbackFlintId != 0)
                    {
                        decorationBlockId = fallbackFlintId;
                    }
                }
                else
                {
                    // Try to find the specific stone type for this rock
                    if (rockToStoneId.TryGetValue(rockBlockId, out var stoneVariants))
                    {
                        // Rock-matched loose stone for the column's top rock.
                        decorationBlockId = stoneVariants;
                    }
                    // Falls back to the granite or first-found stone when the rock has no mapping.
                    if (decorationBlockId == 0 && fallbackStoneId != 0)
                    {
                        decorationBlockId = fallbackStoneId;
                    }
                }
            }
            return decorationBlockId;
        }

        /// <summary>
        /// The y value is the ground block; the decoration goes one block higher, on top of it.
        /// </summary>
        private bool TryPlaceDecoration(int x, int y, int z, int decorationBlockId)
        {
            // Check what's at our placement position
            var belowBlock = blockAccessor.GetBlock(new BlockPos(x, y, z));
            var aboveBlock = blockAccessor.GetBlock(new BlockPos(x, y + 1, z));

            // Only place if the block above is replaceable AND we have solid ground below
            if (belowBlock != null && aboveBlock != null &&
                aboveBlock.Replaceable >= 6000 && belowBlock.SideSolid[BlockFacing.UP.Index])
            {
                // Placement needs the block above to report Replaceable of at least 6000 and the
                // ground's top face to be solid.
                blockAccessor.SetBlock(decorationBlockId, new BlockPos(x, y + 1, z));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Try to place an aquatic plant at the given position
        /// </summary>
        private bool TryPlaceAquaticPlant(int x, int y, int z, DecorationType decorationType)
        {
            // Check if the terrain is suitable (solid surface)
            var terrainBlock = blockAccessor.GetBlock(new BlockPos(x, y, z));
            // A plant needs a solid upward face on the ground block.
            if (terrainBlock == null || !terrainBlock.SideSolid[BlockFacing.UP.Index])
            {
                return false;
            }

            // Count water blocks above this position
            int waterDepth = 0;
            // Counts contiguous water blocks upward from y + 1 and stops at the first non-water
            // block, e.g. three water blocks under air give a depth of 3.
            for (int i = 1; i <= decorationType.MaxWaterDepth; i++)
            {
                var aboveBlock = blockAccessor.GetBlock(new BlockPos(x, y + i, z));
                if (aboveBlock == null || aboveBlock.LiquidCode != "water")
                {
                    break;
                }
                waterDepth = i;
            }

            // Check if we have enough water for this plant
            if (waterDepth < decorationType.MinWaterDepth || waterDepth > decorationType.MaxWaterDepth)
            {
                return false;
            }

            // Determine plant height (with some randomness)
            int plantHeight = Math.Min(waterDepth,
                (int)(decorationType.AverageHeight + (rand.NextFloat() * decorationType.HeightVariation)));
            // Example: average 2, variation 1 and a roll of 0.6 give 2.6, truncated to 2, then
            // limited to the water depth and raised to at least 1.
            plantHeight = Math.Max(1, plantHeight); // At least 1 block tall

            // Special handling for feather milfoil (emergent plant)
            if (decorationType.Name == "feathermilfoil")
            {
                // Feather milfoil needs at least 3 blocks of water
                if (waterDepth >= 3 && decorationType.BlockIds.Length > 0)
                {
                    // A single block placed right above the ground, and only when the water is at
                    // least 3 deep.
                    var emergentBlockId = decorationType.BlockIds[0]; // feathermilfoil block
                    blockAccessor.SetBlock(emergentBlockId, new BlockPos(x, y + 1, z));
                    return true;
                }
            }
            else
            {
                // Standard aquatic plant placement: section blocks + top block
                int sectionBlockId = decorationType.BlockIds.Length > 0 ? decorationType.BlockIds[0] : 0;
                // Each plant's top id is taken from its own cached array, or the section id when
                // that top block is missing.
                int topBlockId;

                // Select appropriate top block based on plant type
                switch (decorationType.Name)
                {
                    case "hornwort":
                        topBlockId = hornwortTopIds.Length > 0 ? hornwortTopIds[0] : sectionBlockId;
                        break;
                    case "northernmilfoil":
                        topBlockId = northernMilfoilTopIds.Length > 0 ? northernMilfoilTopIds[0] : sectionBlockId;
                        break;
                    case "spikedmilfoil":
                        topBlockId = spikedMilfoilTopIds.Length > 0 ? spikedMilfoilTopIds[0] : sectionBlockId;
                        break;
                    case "muskgrass":
                        topBlockId = muskgrassTopIds.Length > 0 ? muskgrassTopIds[0] : sectionBlockId;
                        break;
                    case "watercrowfoot":
                        topBlockId = waterCrowfootTopIds.Length > 0 ? waterCrowfootTopIds[0] : sectionBlockId;
                        break;
                    default:
                        topBlockId = sectionBlockId;
                        break;
                }

                // No section block means nothing is placed and the position counts as a failure.
                if (sectionBlockId == 0) return false;

                // Place section blocks (all except the last one)
                for (int i = 1; i < plantHeight; i++)
                {
                    // Sections fill y + 1 up to y + plantHeight - 1; at height 1 this loop does
                    // nothing.
                    blockAccessor.SetBlock(sectionBlockId, new BlockPos(x, y + i, z));
                }

                // Place top block (if we have one)
                if (topBlockId != 0)
                {
                    // The top block always sits at y + plantHeight, which never goes above the
                    // last counted water block.
                    blockAccessor.SetBlock(topBlockId, new BlockPos(x, y + plantHeight, z));
                }
                else
                {
                    // If no specific top block, use section block
                    blockAccessor.SetBlock(sectionBlockId, new BlockPos(x, y + plantHeight, z));
                }

                return true;
            }

            // Reached only for feather milfoil when the water is shallower than 3 or the plant has
            // no block id.
            return false;
        }
    }
}
