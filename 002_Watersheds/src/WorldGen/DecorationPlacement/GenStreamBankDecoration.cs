/*
 * Decorates stream banks during the terrain-features pass of world generation with tall water
 * plants, a dry-valley sedge, and driftwood or rotten-log debris. At start-up it registers
 * handlers for world init, for column generation and for the world-gen block accessor. Init loads
 * config, seeds a shared LCGRandom and caches block ids together with their climate, weight and
 * patch settings. For each generated column touched by a small, large or massive stream, all 32 by
 * 32 block columns are sampled across every stream map. Columns with enough bank or valley
 * strength, little bed strength and not too far above the nearby water are filtered by climate,
 * and each chosen type grows a small random patch there. A per-column set of used positions,
 * shared by plants and debris, keeps patches from stacking on one another.
 */
using System;
using System.Collections.Generic;
using Watersheds.Config;
using static Watersheds.WorldGen.Mapping;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.WatershedChunks;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

namespace Watersheds.WorldGen.DecorationPlacement
{
    /// <summary>
    /// World generation mod that adds reeds, sedges, and natural debris to river banks
    /// based on stream alpha values.
    /// </summary>
    public class GenStreamBankDecoration : ModStdWorldGen
    {
        /// <summary>
        /// Sets where this system starts among the other mod systems, which is when StartServerSide
        /// does its registration.
        /// </summary>
        public override double ExecuteOrder() { return 0.65; }
        /// <summary>
        /// Server API kept from StartServerSide; InitWorldGen, the cache methods and the climate
        /// lookup read the world, seed and region size through it.
        /// </summary>
        private ICoreServerAPI api;
        /// <summary>
        /// One random source is shared by every placement step and reseeded per chunk column in
        /// OnChunkColumnGen. The order of NextFloat and NextInt calls below therefore decides what
        /// a given seed produces, and reordering them changes generated worlds.
        /// </summary>
        private LCGRandom rand;
        /// <summary>
        /// Filled by OnWorldGenBlockAccessor. All block reads, chunk lookups and SetBlock calls go
        /// through it, and OnChunkColumnGen does nothing while it is null.
        /// </summary>
        private IWorldGenBlockAccessor blockAccessor;
        
        // Cache for loaded block types
        private readonly Dictionary<string, PlantType> plantTypes = new Dictionary<string, PlantType>();
        /// <summary>
        /// Debris kinds by key, each holding several block ids; a key is added only when at least
        /// one of its blocks resolved.
        /// </summary>
        private readonly Dictionary<string, DebrisType> debrisTypes = new Dictionary<string, DebrisType>();
        /// <summary>
        /// Positions already taken in the current chunk column, shared by plant and debris patches
        /// and cleared at the start of each column.
        /// </summary>
        private readonly HashSet<BlockPos> placedVegetation = new HashSet<BlockPos>();
        
        /// <summary>
        /// Cached settings for one plant block: a climate window for temperature and relative rain,
        /// the spawn chance per eligible column, the patch size range, the spread radius, how much
        /// liquid may stand over it, and the realm mask compared with the chunk's mask.
        /// </summary>
        private class PlantType
        {
            public string Name { get; set; }
            public int BlockId { get; set; }
            public float MinTemp { get; set; }
            public float MaxTemp { get; set; }
            public float MinRain { get; set; }
            public float MaxRain { get; set; }
            public float Weight { get; set; }
            public bool Enabled { get; set; }
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            public int PatchSpreadRadius { get; set; }
            public int MaxUnderwaterDepth { get; set; }
            public int RealmMask { get; set; }
        }
        
        /// <summary>
        /// Cached settings for one debris kind. Unlike plants it holds a palette of block ids,
        /// picked at random for driftwood and by position in the run for rotten logs.
        /// </summary>
        private class DebrisType
        {
            public string Name { get; set; }
            public int[] BlockIds { get; set; }
            public float Weight { get; set; }
            public bool Enabled { get; set; }
            public int MinPatchSize { get; set; }
            public int MaxPatchSize { get; set; }
            public int PatchSpreadRadius { get; set; }
            public float MinTemp { get; set; }
            public float MaxTemp { get; set; }
            public float MinRain { get; set; }
            public float MaxRain { get; set; }
        }
        
        /// <summary>
        /// Generation runs only on the server, so the system is never loaded on the client.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side)
        {
            return side == EnumAppSide.Server;
        }
        
        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;
            
            // Handlers are registered only when the decoration pass is on; otherwise none of them
            // run and the caches stay empty.
            if (TerraGenConfig.DoDecorationPass)
            {
                api.Event.InitWorldGenerator(InitWorldGen, "standard");
                // Columns are decorated in the TerrainFeatures pass for the "standard" world type;
                // the handler reads the column's terrain heightmap and gives up if it is missing.
                api.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.TerrainFeatures, "standard");
                api.Event.GetWorldgenBlockAccessor(OnWorldGenBlockAccessor);
            }
        }
        
        private void OnWorldGenBlockAccessor(IChunkProviderThread chunkProvider)
        {
            // Stored on the instance, so every later handler call uses this same accessor.
            blockAccessor = chunkProvider.GetBlockAccessor(true);
        }
        
        public void InitWorldGen()
        {
            // LoadGlobalConfig comes from the base world-gen class and runs before the random
            // source is built and the caches are filled.
            LoadGlobalConfig(api);
            // Seeding from the world seed plus a fixed offset makes decoration repeatable for a
            // given world.
            rand = new LCGRandom(api.WorldManager.Seed + 42);
            
            // Cache block IDs for vegetation using config settings
            CacheWaterPlantBlockIds();
            CacheDebrisBlockIds();
        }
        
        /// <summary>
        /// Resolves four tall plant blocks by asset code and stores each with its config values. A
        /// code that does not resolve leaves that plant out of the cache, so it is never placed.
        /// Brownsedge shares the dictionary, but GenerateVegetationPatches treats it by name as the
        /// dry-valley plant, so its key and Name must stay "brownsedge".
        /// </summary>
        private void CacheWaterPlantBlockIds()
        {
            // Cache cattail blocks
            var cattailBlock = api.World.GetBlock(new AssetLocation("tallplant-coopersreed-land-normal-free"));
            // Null means the block is not registered in this world, and the plant is left out
            // instead of failing.
            if (cattailBlock != null)
            {
                // RealmMask is derived from the block's code path; GetValidPlantTypes compares it
                // with the chunk's mask.
                plantTypes["cattail"] = new PlantType
                {
                    Name = "cattail",
                    BlockId = cattailBlock.BlockId,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_CATTAILS_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_CATTAILS_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_CATTAILS_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_CATTAILS_MAX_RAIN,
                    Weight = WatershedsConfigAccess.STREAMBANK_CATTAILS_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_CATTAILS_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_CATTAILS_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_CATTAILS_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_CATTAILS_PATCH_SPREAD_RADIUS,
                    MaxUnderwaterDepth = WatershedsConfigAccess.STREAMBANK_CATTAILS_MAX_UNDERWATER_DEPTH,
                    RealmMask = BiomesCompatibility.GetBlockRealmMask(cattailBlock.Code.Path)
                };
            }
            
            // Cache papyrus blocks
            var papyrusBlock = api.World.GetBlock(new AssetLocation("tallplant-papyrus-land-normal-free"));
            if (papyrusBlock != null)
            {
                plantTypes["papyrus"] = new PlantType
                {
                    Name = "papyrus",
                    BlockId = papyrusBlock.BlockId,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MAX_RAIN,
                    Weight = WatershedsConfigAccess.STREAMBANK_PAPYRUS_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_PAPYRUS_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_PAPYRUS_PATCH_SPREAD_RADIUS,
                    MaxUnderwaterDepth = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MAX_UNDERWATER_DEPTH,
                    RealmMask = BiomesCompatibility.GetBlockRealmMask(papyrusBlock.Code.Path)
                };
            }
            
            // Cache tule blocks
            var tuleBlock = api.World.GetBlock(new AssetLocation("tallplant-tule-land-normal-free"));
            if (tuleBlock != null)
            {
                plantTypes["tule"] = new PlantType
                {
                    Name = "tule",
                    BlockId = tuleBlock.BlockId,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_TULE_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_TULE_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_TULE_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_TULE_MAX_RAIN,
                    Weight = WatershedsConfigAccess.STREAMBANK_TULE_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_TULE_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_TULE_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_TULE_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_TULE_PATCH_SPREAD_RADIUS,
                    MaxUnderwaterDepth = WatershedsConfigAccess.STREAMBANK_TULE_MAX_UNDERWATER_DEPTH,
                    RealmMask = BiomesCompatibility.GetBlockRealmMask(tuleBlock.Code.Path)
                };
            }
            
            // Cache brownsedge blocks
            var brownsedgeBlock = api.World.GetBlock(new AssetLocation("tallplant-brownsedge-land-normal-free"));
            if (brownsedgeBlock != null)
            {
                plantTypes["brownsedge"] = new PlantType
                {
                    Name = "brownsedge",
                    BlockId = brownsedgeBlock.BlockId,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MAX_RAIN,
                    Weight = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_PATCH_SPREAD_RADIUS,
                    MaxUnderwaterDepth = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MAX_UNDERWATER_DEPTH,
                    RealmMask = BiomesCompatibility.GetBlockRealmMask(brownsedgeBlock.Code.Path)
                };
            }
        }
        
        /// <summary>
        /// Resolves the driftwood and rotten log block variants. Each variant that resolves is
        /// appended in array order, so BlockIds positions shift when one is missing, and the
        /// rotten-log placement picks pieces by those positions.
        /// </summary>
        private void CacheDebrisBlockIds()
        {
            // Cache driftwood blocks
            var driftwoodBlocks = new List<int>();
            var driftwoodTypes = new[] { "flotsam-driftwood-1", "flotsam-driftwood-2", "flotsam-driftwood-3", "flotsam-driftwood-4" };
            foreach (var driftwoodType in driftwoodTypes)
            {
                var block = api.World.GetBlock(new AssetLocation(driftwoodType));
                if (block != null)
                {
                    driftwoodBlocks.Add(block.BlockId);
                }
            }
            // An empty list means no variant exists, and the type is left out so later code never
            // indexes an empty palette.
            if (driftwoodBlocks.Count > 0)
            {
                debrisTypes["driftwood"] = new DebrisType
                {
                    Name = "driftwood",
                    BlockIds = driftwoodBlocks.ToArray(),
                    Weight = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_PATCH_SPREAD_RADIUS,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_DRIFTWOOD_MAX_RAIN
                };
            }
            
            // Cache rotten log blocks
            var rottenLogBlocks = new List<int>();
            // The order here sets the palette positions that GenerateSingleDebrisPatch picks the
            // mid and west pieces from.
            var rottenLogTypes = new[] { "rottenlog-east", "rottenlog-mid", "rottenlog-west" };
            foreach (var rottenLogType in rottenLogTypes)
            {
                var block = api.World.GetBlock(new AssetLocation(rottenLogType));
                if (block != null)
                {
                    rottenLogBlocks.Add(block.BlockId);
                }
            }
            if (rottenLogBlocks.Count > 0)
            {
                debrisTypes["rottenlog"] = new DebrisType
                {
                    Name = "rottenlog",
                    BlockIds = rottenLogBlocks.ToArray(),
                    Weight = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_WEIGHT,
                    Enabled = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_ENABLED,
                    MinPatchSize = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MIN_PATCH_SIZE,
                    MaxPatchSize = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MAX_PATCH_SIZE,
                    PatchSpreadRadius = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_PATCH_SPREAD_RADIUS,
                    MinTemp = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MIN_TEMP,
                    MaxTemp = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MAX_TEMP,
                    MinRain = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MIN_RAIN,
                    MaxRain = WatershedsConfigAccess.STREAMBANK_ROTTENLOG_MAX_RAIN
                };
            }
        }
        
        /// <summary>
        /// Per-column handler. It gathers the watershed chunks covering this column and bails out
        /// early when the mod, config, block accessor or climate generator is not ready, or when no
        /// stream touches the column. Otherwise it walks every block column, filters by stream
        /// strength, water height and climate, and hands eligible columns to the patch generators.
        /// </summary>
        private void OnChunkColumnGen(IChunkColumnGenerateRequest request)
        {
            WatershedsMod watershedsMod = WatershedsMod.Instance;
            // Either missing means watershed data or config is unavailable, so the column is left
            // undecorated.
            if (watershedsMod == null || Watersheds.Config.WatershedsConfigAccess.InstanceOrNull == null) return;
            
            if (!Watersheds.Config.WatershedsConfigAccess.STREAMBANK_VEGETATION_ENABLED) return;
            
            WatershedGeneration watershedGeneration = watershedsMod.watershedGeneration;
            IWorldGenBlockAccessor blockAccessor = this.blockAccessor;
            // The climate generator feeds the region climate map sampled further down.
            MapLayerBase climateGen = watershedsMod.ClimateZoneGenerator;
            
            // Any missing piece ends the handler quietly, and the column keeps its undecorated
            // terrain.
            if (watershedGeneration == null || blockAccessor == null || climateGen == null) return;
            
            int chunkX = request.ChunkX;
            int chunkZ = request.ChunkZ;
            
            // Get chunk coordinates
            var smallChunkCoord = new SmallChunkMapCoordinate(chunkX, chunkZ);
            // Integer division by the number of chunks per region side gives the region holding
            // this chunk; for example, chunk 37 with 16 chunks per region is region 2.
            var regionPos = new MapCoordinate(
                smallChunkCoord.X / Vintagestory.Server.MagicNum.ChunkRegionSizeInChunks,
                smallChunkCoord.Z / Vintagestory.Server.MagicNum.ChunkRegionSizeInChunks
            );
            // Small and large watershed chunks are always fetched. The massive one is fetched only
            // when massive streams are enabled and stays null otherwise, which the influence check
            // and GetStreamAlphas both tolerate through null checks.
            var watershedChunk = watershedGeneration.EnsureSmallChunkToCeiling(smallChunkCoord.X, smallChunkCoord.Z);
            
            // Get larger chunk coordinates
            var largeChunkCoord = smallChunkCoord.ToLargeChunkCoordinate();
            var largeWatershedChunk = watershedGeneration.EnsureLargeChunkToCeiling(largeChunkCoord.X, largeChunkCoord.Z);
            WatershedChunks.MassiveWatershedChunk massiveWatershedChunk = null;
            
            if (WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED)
            {
                var massiveChunkCoord = largeChunkCoord.ToMassiveChunkCoordinate();
                massiveWatershedChunk = watershedGeneration.EnsureMassiveChunkToCeiling(massiveChunkCoord.X, massiveChunkCoord.Z);
            }
            
            // Check if chunk has any streams that could influence it
            bool hasAnyStreams = (watershedChunk?.StreamsInfluencingThisChunk?.Value?.Count > 0) ||
                               (largeWatershedChunk?.LargeStreamsInfluencingThisChunk?.Value?.Count > 0) ||
                               (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk?.Value?.Count > 0);
            
            // Columns with no influencing stream at any scale end here without touching blocks or
            // the random source.
            if (hasAnyStreams)
            {
                blockAccessor.BeginColumn();
                
                // Get climate map for the region
                IntDataMap2D climateMapRel = Mapping.ThreadSafeRegionCache.GetRegionMap(
                    regionPos,
                    api.WorldManager.RegionSize,
                    2,
                    TerraGenConfig.climateMapScale,
                    climateGen,
                    "climate"
                );
                
                // Clear placed vegetation tracking for this chunk
                placedVegetation.Clear();
                
                // Seed random for this chunk
                rand.InitPositionSeed(chunkX, chunkZ);
                
                // Get terrain heightmap for this chunk
                ushort[] terrainHeightMap = request.Chunks[0]?.MapChunk?.WorldGenTerrainHeightMap;
                // Without the terrain heightmap there are no surface heights to work from, so the
                // whole column is skipped.
                if (terrainHeightMap == null) return;
                
                // The chunk's realm mask is computed once and passed down so each plant type can
                // be checked against it.
                int chunkRealmMask = BiomesCompatibility.GetChunkRealmMask(request.Chunks[0]?.MapChunk);
                
                // Process each block in the chunk
                for (int relPixelX = 0; relPixelX < 32; relPixelX++)
                {
                    for (int relPixelZ = 0; relPixelZ < 32; relPixelZ++)
                    {
                        // World coordinates of the block column; chunk 3 with offset 5 gives x =
                        // 101.
                        int worldX = chunkX * 32 + relPixelX;
                        int worldZ = chunkZ * 32 + relPixelZ;
                        
                        // Get stream alpha values from all chunk maps
                        var alphas = GetStreamAlphas(worldX, worldZ, watershedChunk, largeWatershedChunk, massiveWatershedChunk, watershedGeneration);
                        // The three alphas are maxima over all streams and may come from different
                        // streams; see StrongestStreamAlphas.Fold.
                        float bedAlpha = alphas.bedAlpha;
                        float bankAlpha = alphas.bankAlpha;
                        float valleyAlpha = alphas.valleyAlpha;
                        WorldMapCoordinate? nearestStreamPoint = alphas.nearestStreamPoint;
                        
                        // Require clear riverbank influence before a tile is eligible at all.
                        bool hasStrongBankInfluence = (bankAlpha > 0.1f || valleyAlpha > 0.75f) && bedAlpha < 0.4f;
                        
                        // For example, bank 0.2 with bed 0.3 passes, and bank 0.05 with valley 0.8
                        // and bed 0.1 passes on valley strength alone. Any bed alpha of 0.4 or
                        // more rejects the column.
                        if (hasStrongBankInfluence)
                        {
                            // Get terrain height from heightmap
                            int terrainY = terrainHeightMap[relPixelZ * 32 + relPixelX];
                            
                            // Skip if terrain is too high above nearest stream point
                            if (nearestStreamPoint != null)
                            {
                                // The nearest point comes from the stream with the strongest bank
                                // alpha. A result of int.MaxValue means its chunk or rain
                                // heightmap was unavailable, and the height check is then skipped.
                                int streamWaterHeight = GetWaterHeightAtNearestStreamPoint(nearestStreamPoint.Value);
                                if (streamWaterHeight != int.MaxValue)
                                {
                                    // With water at 110 and an allowed rise of 3 the limit is 113,
                                    // so terrain at 114 is skipped while terrain at 113 is kept.
                                    int maxAllowedHeight = streamWaterHeight + WatershedsConfigAccess.STREAMBANK_VEGETATION_MAX_HEIGHT_ABOVE_WATER;
                                    if (terrainY > maxAllowedHeight)
                                    {
                                        // Skips only this block column; the loop moves on to the
                                        // next Z.
                                        continue;
                                    }
                                }
                            }
                            
                            // Get climate at this position
                            int climateMapSizeRel = api.WorldManager.RegionSize / 32;
                            // Ratio between climate map cells and chunks. A region size of 512
                            // gives 16 chunks per side, and an inner map size of 32 would then
                            // give 2 cells per chunk.
                            float climateUpscale = (float)climateMapRel.InnerSize / climateMapSizeRel;
                            // Position of this chunk inside its region in chunk units; chunk 37
                            // with 16 chunks per region gives 5.
                            int mapRegionX = chunkX % climateMapSizeRel;
                            int mapRegionZ = chunkZ % climateMapSizeRel;
                            // Samples the climate map with interpolation at the column's
                            // fractional cell position: the chunk offset times the upscale plus
                            // the block's share of one chunk. With upscale 2, chunk offset 5 and
                            // relPixelX 16 this is 10 + 1 = 11.
                            int climate = climateMapRel.GetUnpaddedColorLerped(
                                (mapRegionX * climateUpscale) + (climateUpscale * relPixelX / 32f),
                                (mapRegionZ * climateUpscale) + (climateUpscale * relPixelZ / 32f)
                            );
                            
                            // Bits 16 to 23 of the packed climate value feed temperature, adjusted
                            // for height relative to sea level. Bits 8 to 15 feed rainfall, which
                            // is scaled to 0..1 by dividing by 255.
                            float temp = Climate.GetScaledAdjustedTemperatureFloat((climate >> 16) & 0xff, terrainY - WatershedsMod.SeaLevel);
                            float rainRel = Climate.GetRainFall((climate >> 8) & 0xff, terrainY) / 255f;
                            
                            // Determine which vegetation type to generate based on stream alpha
                            bool canSpawnWaterPlants = bankAlpha > 0.1f && bedAlpha < 0.4f;
                            // Water plants need bank strength and dry plants need valley strength.
                            // A column can satisfy both, and the outer check guarantees it
                            // satisfies at least one.
                            bool canSpawnDryPlants = valleyAlpha > 0.75f && bedAlpha < 0.4f;
                            
                            // Generate vegetation patches
                            int waterHeight = nearestStreamPoint != null ? GetWaterHeightAtNearestStreamPoint(nearestStreamPoint.Value) : int.MaxValue;
                            // Plants go first and debris second. Both draw from the same random
                            // source and the same used-position set, so debris avoids spots the
                            // plants just took.
                            GenerateVegetationPatches(worldX, terrainY, worldZ, temp, rainRel, canSpawnWaterPlants, canSpawnDryPlants, valleyAlpha, waterHeight, chunkRealmMask);
                            
                            // Generate debris patches
                            if (canSpawnWaterPlants)
                            {
                                // Debris goes only where the bank condition holds, never on
                                // columns that pass on valley strength alone.
                                GenerateDebrisPatches(worldX, terrainY, worldZ, temp, rainRel, waterHeight);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Running maximum of stream alphas across every stream map sampled for one block column.
        /// Each alpha starts at zero and the nearest point starts null.
        /// </summary>
        private struct StrongestStreamAlphas
        {
            public float BedAlpha;
            public float BankAlpha;
            public float ValleyAlpha;
            public WorldMapCoordinate? NearestStreamPoint;

            /// <summary>
            /// Each alpha is kept as its own maximum, so bed, bank and valley may come from
            /// different streams. The nearest point follows only a strictly higher bank alpha that
            /// also carries a point, so it belongs to the strongest bank, and on ties the first
            /// stream seen wins.
            /// </summary>
            public void Fold(StreamMapSample sample)
            {
                if (sample.bedAlpha > BedAlpha) BedAlpha = sample.bedAlpha;
                if (sample.bankAlpha > BankAlpha)
                {
                    BankAlpha = sample.bankAlpha;
                    if (sample.nearestPointOnCurveLine != null)
                        NearestStreamPoint = sample.nearestPointOnCurveLine;
                }
                if (sample.valleyAlpha > ValleyAlpha) ValleyAlpha = sample.valleyAlpha;
            }
        }

        /// <summary>
        /// Converts the world coordinate into the map's own pixel space and folds that sample into
        /// the running maxima. A null map or a null pixel coordinate adds nothing.
        /// </summary>
        private static void FoldStreamAlphaSample<TCoordinate>(
            StreamMap<TCoordinate> streamMap,
            WorldMapCoordinate worldCoordinate,
            ref StrongestStreamAlphas alphas)
            where TCoordinate : IChunkCoordinate
        {
            if (streamMap == null) return;

            PixelMapCoordinate? pixelCoordinate = streamMap.coordinateTransformer.WorldToPixelCoordinate(worldCoordinate);
            if (pixelCoordinate == null) return;

            alphas.Fold(streamMap.SampleAtPoint(pixelCoordinate.Value));
        }

        /// <summary>
        /// Samples every stream map that touches the block column at all three scales and returns
        /// the strongest alphas. Small stream maps are looked up in the cache by key. Large and
        /// massive stream systems are skipped when their validation status is not Valid, though a
        /// system that is not found is still sampled, and their maps are awaited synchronously
        /// through Result. All-zero alphas and a null point come back when no map applies.
        /// </summary>
        private static (float bedAlpha, float bankAlpha, float valleyAlpha, WorldMapCoordinate? nearestStreamPoint) GetStreamAlphas(
            int worldX, int worldZ,
            WatershedChunks.SmallWatershedChunk watershedChunk,
            WatershedChunks.LargeWatershedChunk largeWatershedChunk,
            WatershedChunks.MassiveWatershedChunk massiveWatershedChunk,
            WatershedGeneration watershedGeneration)
        {
            // Track the strongest stream-map alpha contribution across all layers.
            // 'nearestStreamPoint' is the bank-curve surface point, used to compare terrain
            // height against local water height.
            StrongestStreamAlphas alphas = new StrongestStreamAlphas();

            WorldMapCoordinate worldCoordinate = new WorldMapCoordinate(worldX, worldZ);

            if (watershedChunk?.StreamsInfluencingThisChunk?.Value != null)
            {
                foreach (var streamKey in watershedChunk.StreamsInfluencingThisChunk.Value)
                {
                    // The key is cast to an (int, int) tuple for the small stream map cache; a
                    // null result is ignored by FoldStreamAlphaSample.
                    var streamMap = watershedGeneration.chunkStorage.TryGetCachedStreamMap(((int, int))streamKey);
                    FoldStreamAlphaSample(streamMap, worldCoordinate, ref alphas);
                }
            }

            if (largeWatershedChunk?.LargeStreamsInfluencingThisChunk?.Value != null)
            {
                foreach (var streamKey in largeWatershedChunk.LargeStreamsInfluencingThisChunk.Value)
                {
                    var streamSystem = watershedGeneration.chunkStorage.GetLargeStreamSystem(streamKey);
                    if (streamSystem != null && streamSystem.Validation.Status != Watersheds.WorldGen.StreamSystems.StreamSystem<LargeChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
                        continue;

                    var streamMap = watershedGeneration.chunkStorage.GetCachedLargeStreamMapAsync(
                        new System.ValueTuple<int, int>(streamKey.X, streamKey.Z)).Result;
                    FoldStreamAlphaSample(streamMap, worldCoordinate, ref alphas);
                }
            }

            if (massiveWatershedChunk?.MassiveStreamsInfluencingThisChunk?.Value != null)
            {
                foreach (var streamKey in massiveWatershedChunk.MassiveStreamsInfluencingThisChunk.Value)
                {
                    var streamSystem = watershedGeneration.chunkStorage.GetMassiveStreamSystem(streamKey);
                    if (streamSystem != null && streamSystem.Validation.Status != Watersheds.WorldGen.StreamSystems.StreamSystem<MassiveChunkMapCoordinate>.ValidToGenerate.OverrideType.Valid)
                        continue;

                    var streamMap = watershedGeneration.chunkStorage.GetCachedMassiveStreamMapAsync(
                        new System.ValueTuple<int, int>(streamKey.X, streamKey.Z)).Result;
                    FoldStreamAlphaSample(streamMap, worldCoordinate, ref alphas);
                }
            }

            return (alphas.BedAlpha, alphas.BankAlpha, alphas.ValleyAlpha, alphas.NearestStreamPoint);
        }
        
        /// <summary>
        /// Reads the rain heightmap at the nearest stream point and returns it as the local water
        /// height. It returns int.MaxValue when the chunk or heightmap is unavailable, and callers
        /// treat that value as no height limit.
        /// </summary>
        private int GetWaterHeightAtNearestStreamPoint(WorldMapCoordinate nearestStreamPoint)
        {
            // Get the chunk containing the nearest stream point
            int nearestChunkX = nearestStreamPoint.X >> 5;
            int nearestChunkZ = nearestStreamPoint.Z >> 5;
            
            // Shifting by 5 divides by 32 and rounds down, and masking with 31 gives the offset
            // inside the chunk, also for negatives. For example, x = 70 gives chunk 2 with offset
            // 6, and x = -1 gives chunk -1 with offset 31.
            int relPixelX = nearestStreamPoint.X & 31;
            int relPixelZ = nearestStreamPoint.Z & 31;
            
            // The heightmaps hang off the map chunk of the whole column, so chunk Y 0 is enough to
            // reach them.
            IServerChunk chunk = (IServerChunk)blockAccessor.GetChunk(nearestChunkX, 0, nearestChunkZ);
            
            // Use the rain height map, which contains the height of the top solid/liquid block
            // This will let us detect if a block is submerged in water.
            ushort[] rainHeightMap = chunk?.MapChunk?.RainHeightMap;
            if (rainHeightMap == null) return int.MaxValue;
            
            // Same row-major layout as the terrain heightmap; z = 2 and x = 5 give index 69.
            int mapIndex = relPixelZ * 32 + relPixelX;
            return rainHeightMap[mapIndex];
        }
        
        /// <summary>
        /// For each plant type allowed by climate and realm, checks which stream condition it
        /// needs, rolls its spawn chance once, and on success grows one patch around this block
        /// column. Several types can each grow a patch from the same column.
        /// </summary>
        private void GenerateVegetationPatches(int centerX, int centerY, int centerZ, float temp, float rainRel, bool canSpawnWaterPlants, bool canSpawnDryPlants, float valleyAlpha, int waterHeight, int chunkRealmMask)
        {
            // Get all valid plant types for this position
            var validPlantTypes = GetValidPlantTypes(temp, rainRel, chunkRealmMask);
            
            foreach (var plantType in validPlantTypes)
            {
                // Check if this plant type can spawn based on stream alpha conditions
                if (plantType.Name == "brownsedge" && !canSpawnDryPlants) continue;
                // Brownsedge is the only plant tied to valley strength; every other type needs
                // bank strength.
                if (plantType.Name != "brownsedge" && !canSpawnWaterPlants) continue;
                
                // Apply valley alpha scaling for brownsedge spawn chance
                float effectiveWeight = plantType.Weight;
                // Squaring makes the chance fall off quickly away from the valley floor. A weight
                // of 0.5 at valley alpha 0.9 becomes 0.5 × 0.81 = 0.405, and at 0.8 it becomes
                // only 0.32.
                if (plantType.Name == "brownsedge")
                {
                    // Scale brownsedge spawn chance based on how deep in valley we are
                    effectiveWeight *= Math.Clamp(valleyAlpha * valleyAlpha, 0.0f, 1.0f);
                }
                // Random chance based on effective weight
                float randomValue = rand.NextFloat();
                // Weight acts as a probability. With weight 0.3, about 30% of eligible columns
                // roll a patch, and a weight of 0 or less never does.
                if (randomValue >= effectiveWeight) continue;
                
                // Generate patches for this plant type
                GenerateSinglePlantPatch(centerX, centerY, centerZ, plantType, waterHeight);
            }
        }
        
        /// Returns the world-generation terrain height at (worldX, worldZ) and whether that
        /// surface does not sit too far above the water at waterHeight. Returns false when
        /// the chunk's terrain heightmap is unavailable or the column rises too far above the
        /// water, which would make a plant there look like it is levitating over the water.
        private bool TryGetTerrainHeightBelowWaterCeiling(int worldX, int worldZ, int waterHeight, out int terrainY)
        {
            // Assigned first so the out value is defined even when the heightmap is missing.
            terrainY = 0;

            // A neighbouring column may lie in another chunk, so its chunk is looked up from the
            // world coordinate instead of reusing the current chunk's heightmap.
            IServerChunk chunk = (IServerChunk)blockAccessor.GetChunk(worldX >> 5, 0, worldZ >> 5);
            ushort[] terrainHeightMap = chunk?.MapChunk?.WorldGenTerrainHeightMap;
            if (terrainHeightMap == null) return false;

            terrainY = terrainHeightMap[(worldZ & 31) * 32 + (worldX & 31)];

            // An unknown water height (int.MaxValue) imposes no ceiling; otherwise the same
            // allowed rise as in OnChunkColumnGen applies.
            bool tooFarAboveWater = waterHeight != int.MaxValue &&
                                    terrainY > waterHeight + WatershedsConfigAccess.STREAMBANK_VEGETATION_MAX_HEIGHT_ABOVE_WATER;
            return !tooFarAboveWater;
        }
        
        /// <summary>
        /// Picks a patch size between MinPatchSize and MaxPatchSize and tries the center first. It
        /// then tries random offsets within the spread radius until the size is reached or four
        /// attempts per target block are used up. The center uses the height passed in, while each
        /// offset column uses its own terrain height and must pass the water ceiling.
        /// </summary>
        private void GenerateSinglePlantPatch(int centerX, int centerY, int centerZ, PlantType plantType, int waterHeight)
        {
            int patchRange = plantType.MaxPatchSize - plantType.MinPatchSize + 1;
            // For example, sizes 2 to 5 give a range of 4, so NextInt(4) yields 0 to 3, the target
            // is 2 to 5, and the loop allows 8 to 20 attempts.
            int targetPatchSize = plantType.MinPatchSize + rand.NextInt(patchRange);
            
            int placedBlocks = 0;
            int attemptAttempts = 0;
            int maxAttempts = targetPatchSize * 4; // Allow more attempts to fill the patch
            
            // Place the first block at the center
            if (TryPlacePlant(centerX, centerY, centerZ, plantType.BlockId, plantType.MaxUnderwaterDepth))
            {
                placedBlocks++;
                // Recorded so later patches in this chunk column skip the position.
                placedVegetation.Add(new BlockPos(centerX, centerY, centerZ));
            }
            
            // Generate additional blocks in the patch
            while (placedBlocks < targetPatchSize && attemptAttempts < maxAttempts)
            {
                attemptAttempts++;
                
                // Find a random position within spread radius
                int offsetX = rand.NextInt(plantType.PatchSpreadRadius * 2 + 1) - plantType.PatchSpreadRadius;
                // Each offset spans -radius to +radius; radius 2 gives NextInt(5) - 2, so -2 to 2,
                // and radius 0 always yields the center column.
                int offsetZ = rand.NextInt(plantType.PatchSpreadRadius * 2 + 1) - plantType.PatchSpreadRadius;
                
                int tryX = centerX + offsetX;
                int tryZ = centerZ + offsetZ;
                
                // Skip positions already used by vegetation in this chunk.
                if (placedVegetation.Contains(new BlockPos(tryX, centerY, tryZ))) continue;
                
                // Reject columns where terrain rises above the water ceiling.
                if (!TryGetTerrainHeightBelowWaterCeiling(tryX, tryZ, waterHeight, out int tryY)) continue;
                
                // A failed placement still uses up an attempt, which bounds the loop even on
                // unsuitable ground.
                if (TryPlacePlant(tryX, tryY, tryZ, plantType.BlockId, plantType.MaxUnderwaterDepth))
                {
                    placedBlocks++;
                    placedVegetation.Add(new BlockPos(tryX, tryY, tryZ));
                }
            }
        }
        
        /// <summary>
        /// Filters the cached plant types by enabled flag, by realm, and by the inclusive
        /// temperature and rain windows. The result can be empty, and then no plants are placed.
        /// Iteration follows the dictionary's order, which also fixes the order of the random
        /// rolls.
        /// </summary>
        private List<PlantType> GetValidPlantTypes(float temp, float rainRel, int chunkRealmMask)
        {
            var validTypes = new List<PlantType>();
            
            foreach (var plantType in plantTypes.Values)
            {
                if (!plantType.Enabled) continue;
                if (!BiomesCompatibility.IsRealmAllowed(chunkRealmMask, plantType.RealmMask)) continue;
                if (temp < plantType.MinTemp || temp > plantType.MaxTemp) continue;
                if (rainRel < plantType.MinRain || rainRel > plantType.MaxRain) continue;
                
                validTypes.Add(plantType);
            }
            
            return validTypes;
        }
        
        /// <summary>
        /// Places the plant on top of the block at y when the block above is replaceable enough, or
        /// into the block at y when that block is replaceable and the one below can hold a plant; y
        /// may therefore be either the ground block or the block just above it. Placement is
        /// refused when more liquid blocks than allowed stand at and above the chosen spot.
        /// </summary>
        private bool TryPlacePlant(int x, int y, int z, int plantBlockId, int maxUnderwaterDepth)
        {
            var currentBlock = blockAccessor.GetBlock(new BlockPos(x, y, z));
            var aboveBlock = blockAccessor.GetBlock(new BlockPos(x, y + 1, z));
            var belowBlock = blockAccessor.GetBlock(new BlockPos(x, y - 1, z));
            
            // Determine placement position (current block or one below)
            int placementY = -1;
            
            if (currentBlock != null && aboveBlock != null)
            {
                // Try placing at current position
                if (aboveBlock.Replaceable >= 6000 &&
                    (currentBlock.Fertility > 0 || 
                     currentBlock.BlockMaterial == EnumBlockMaterial.Soil || 
                     currentBlock.BlockMaterial == EnumBlockMaterial.Gravel))
                {
                    // Fertile, soil or gravel ground counts as able to hold the plant; the space
                    // above needs a Replaceable value of at least 6000.
                    placementY = y + 1;
                }
                // Try placing one block lower
                else if (currentBlock.Replaceable >= 6000 && belowBlock != null &&
                         (belowBlock.Fertility > 0 || 
                          belowBlock.BlockMaterial == EnumBlockMaterial.Soil || 
                          belowBlock.BlockMaterial == EnumBlockMaterial.Gravel))
                {
                    placementY = y;
                }
            }
            
            // -1 marks that neither layout fit.
            if (placementY == -1) return false;
            
            // Check underwater depth
            int waterDepth = 0;
            // Counts consecutive liquid blocks from the placement spot upward, up to ten. For
            // example, two water blocks over a plant with MaxUnderwaterDepth 1 reject it, and a
            // depth of 0 allows only dry spots.
            for (int checkY = placementY; checkY < placementY + 10; checkY++)
            {
                var checkBlock = blockAccessor.GetBlock(new BlockPos(x, checkY, z));
                if (checkBlock == null || !checkBlock.IsLiquid()) break;
                waterDepth++;
            }
            
            if (waterDepth > maxUnderwaterDepth) return false;
            
            // Place the plant
            blockAccessor.SetBlock(plantBlockId, new BlockPos(x, placementY, z));
            // True lets callers count the block toward the patch and record its position.
            return true;
        }
        
        /// <summary>
        /// Rolls each enabled debris type once for this block column after its temperature and rain
        /// window match, and grows a patch for each type that succeeds. The weight works as a
        /// chance, as plant weights do.
        /// </summary>
        private void GenerateDebrisPatches(int centerX, int centerY, int centerZ, float temp, float rainRel, int waterHeight)
        {
            foreach (var debrisType in debrisTypes.Values)
            {
                // Types with an empty palette are skipped, so GenerateSingleDebrisPatch never
                // indexes an empty array.
                if (!debrisType.Enabled || debrisType.BlockIds.Length == 0) continue;
                if (temp < debrisType.MinTemp || temp > debrisType.MaxTemp) continue;
                if (rainRel < debrisType.MinRain || rainRel > debrisType.MaxRain) continue;
                if (rand.NextFloat() >= debrisType.Weight) continue;
                
                GenerateSingleDebrisPatch(centerX, centerY, centerZ, debrisType, waterHeight);
            }
        }
        
        /// <summary>
        /// Rotten logs are laid as a straight run along +X from the center, one piece per target
        /// block, with no spread radius and no retries. Other debris is scattered like plant
        /// patches, with three attempts per target block and a fresh random variant per block.
        /// </summary>
        private void GenerateSingleDebrisPatch(int centerX, int centerY, int centerZ, DebrisType debrisType, int waterHeight)
        {
            int patchRange = debrisType.MaxPatchSize - debrisType.MinPatchSize + 1;
            int targetPatchSize = debrisType.MinPatchSize + rand.NextInt(patchRange);
            
            int placedBlocks = 0;
            
            // Special handling for rottenlog debris - create horizontal longpile
            if (debrisType.Name == "rottenlog")
            {
                // Create a horizontal longpile by placing blocks in sequence
                for (int i = 0; i < targetPatchSize; i++)
                {
                    // A center at x 100 with target 3 gives pieces at 100, 101 and 102; a skipped
                    // column leaves a gap instead of shifting the rest.
                    int offsetX = centerX + i;
                    int offsetZ = centerZ;
                    
                    // Skip if this position already has vegetation
                    if (placedVegetation.Contains(new BlockPos(offsetX, centerY, offsetZ))) continue;
                    
                    // Reject columns where terrain rises above the water ceiling.
                    if (!TryGetTerrainHeightBelowWaterCeiling(offsetX, offsetZ, waterHeight, out int offsetY)) continue;
                    
                    // Rottenlog palette indices: 0=east, 1=mid, 2=west
                    // The first block of a multi-block log is the west end, the rest are mid pieces.
                    int maxPaletteIndex = debrisType.BlockIds.Length - 1;
                    // Clamping keeps the indices inside the palette when fewer than three variants
                    // resolved. With two variants, both mid and west read index 1, and with one,
                    // every piece uses index 0.
                    int midIndex = Math.Min(1, maxPaletteIndex);
                    int westIndex = Math.Min(2, maxPaletteIndex);
                    // A one-piece log is a mid piece, since the west end is used only when the run
                    // is longer than one block.
                    bool isWestEnd = i == 0 && targetPatchSize > 1;
                    int debrisBlockId = isWestEnd ? debrisType.BlockIds[westIndex] : debrisType.BlockIds[midIndex];
                    
                    if (TryPlaceDebris(offsetX, offsetY, offsetZ, debrisBlockId))
                    {
                        placedBlocks++;
                        placedVegetation.Add(new BlockPos(offsetX, offsetY, offsetZ));
                    }
                }
            }
            else
            {
                // Normal random patch generation for driftwood and other debris
                int attemptAttempts = 0;
                // A target of 4 allows up to 12 attempts after the center try.
                int maxAttempts = targetPatchSize * 3;
                
                // Place first block at center
                int selectedDebrisBlockId = debrisType.BlockIds[rand.NextInt(debrisType.BlockIds.Length)];
                if (TryPlaceDebris(centerX, centerY, centerZ, selectedDebrisBlockId))
                {
                    placedBlocks++;
                    placedVegetation.Add(new BlockPos(centerX, centerY, centerZ));
                }
                
                // Generate additional blocks
                while (placedBlocks < targetPatchSize && attemptAttempts < maxAttempts)
                {
                    attemptAttempts++;
                    
                    int offsetX = rand.NextInt(debrisType.PatchSpreadRadius * 2 + 1) - debrisType.PatchSpreadRadius;
                    int offsetZ = rand.NextInt(debrisType.PatchSpreadRadius * 2 + 1) - debrisType.PatchSpreadRadius;
                    
                    int tryX = centerX + offsetX;
                    int tryZ = centerZ + offsetZ;
                    
                    // Skip if this position already has vegetation
                    if (placedVegetation.Contains(new BlockPos(tryX, centerY, tryZ))) continue;
                    
                    // Reject columns where terrain rises above the water ceiling.
                    if (!TryGetTerrainHeightBelowWaterCeiling(tryX, tryZ, waterHeight, out int tryY)) continue;
                    
                    // Random variation in debris type
                    selectedDebrisBlockId = debrisType.BlockIds[rand.NextInt(debrisType.BlockIds.Length)];
                    
                    if (TryPlaceDebris(tryX, tryY, tryZ, selectedDebrisBlockId))
                    {
                        placedBlocks++;
                        placedVegetation.Add(new BlockPos(tryX, tryY, tryZ));
                    }
                }
            }
        }
        
        /// <summary>
        /// Debris goes on the block above y. That needs a solid top face beneath it and a space
        /// above with a Replaceable value of at least 6000 that is not liquid, so unlike plants
        /// debris never goes into water.
        /// </summary>
        private bool TryPlaceDebris(int x, int y, int z, int debrisBlockId)
        {
            var currentBlock = blockAccessor.GetBlock(new BlockPos(x, y, z));
            var aboveBlock = blockAccessor.GetBlock(new BlockPos(x, y + 1, z));
            
            if (currentBlock != null && aboveBlock != null &&
                aboveBlock.Replaceable >= 6000 &&
                currentBlock.SideSolid[BlockFacing.UP.Index])
            {
                // Make sure the block above isn't liquid
                if (aboveBlock.IsLiquid()) return false;
                
                blockAccessor.SetBlock(debrisBlockId, new BlockPos(x, y + 1, z));
                return true;
            }
            
            return false;
        }
    }
}
