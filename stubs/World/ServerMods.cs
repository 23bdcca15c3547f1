// The game's stand-in (not the game): the built-in world-generation mod systems and helpers the mods derive from,
// patch or reflect on. Member and parameter names are the ones the patches bind; bodies are plain: the map
// generator fills region maps from seeded noise, the other passes only do what the mods' patches rely on.
using System.IO.Compression;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods.NoObf;

namespace Vintagestory.ServerMods
{
    public enum DebugDrawMode { RGB, FirstByteGrayscale }

    public abstract partial class NoiseBase
    {
        /// <summary>When true, debug maps are written as PNG files.</summary>
        public static bool Debug;
        public long worldSeed;
        protected NoiseBase(long worldSeed) { this.worldSeed = worldSeed; }
    }

    public abstract partial class MapLayerBase : NoiseBase
    {
        protected MapLayerBase(long seed) : base(seed) { }
        public abstract int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ);
        /// <summary>Gives a layer that derives its values from another map that map (and the map it will fill).</summary>
        public virtual void SetInputMap(IntDataMap2D inputMap, IntDataMap2D outputMap) { }

        /// <summary>Generates a size by size map at the position and writes it as name.png in the working folder.</summary>
        public void DebugDrawBitmap(DebugDrawMode mode, int startX, int startZ, int size, string name)
        {
            if (!Debug) return;
            int[] values = GenLayer(startX, startZ, size, size);
            var rgb = new byte[size * size * 3];
            for (int i = 0; i < size * size; i++)
            {
                int v = values[i];
                if (mode == DebugDrawMode.FirstByteGrayscale) { byte g = (byte)(v & 0xff); rgb[i * 3] = rgb[i * 3 + 1] = rgb[i * 3 + 2] = g; }
                else { rgb[i * 3] = (byte)((v >> 16) & 0xff); rgb[i * 3 + 1] = (byte)((v >> 8) & 0xff); rgb[i * 3 + 2] = (byte)(v & 0xff); }
            }
            File.WriteAllBytes(name + ".png", PngWriter.Encode(size, size, rgb));
        }
    }

    /// <summary>Writes 8-bit RGB images as PNG.</summary>
    public static partial class PngWriter
    {
        public static byte[] Encode(int width, int height, byte[] rgb)
        {
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteInt(header, 0, width); WriteInt(header, 4, height);
            header[8] = 8; header[9] = 2;
            Chunk(ms, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                {
                    for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(rgb, y * width * 3, width * 3); }
                }
                Chunk(ms, "IDAT", raw.ToArray());
            }
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static void WriteInt(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteInt(len, 0, data.Length); s.Write(len);
            var typeAndData = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(typeAndData);
            var c = new byte[4]; WriteInt(c, 0, (int)Crc32(typeAndData)); s.Write(c);
        }

        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc32(byte[] data)
        {
            uint crc = 0xffffffff;
            foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffff;
        }
    }

    /// <summary>Noise turned into map values: a value 0..255 per channel from seeded simplex octaves.</summary>
    public partial class MapLayerNoiseStandIn : MapLayerBase
    {
        readonly NormalizedSimplexNoise[] channels;
        readonly double scale;
        public MapLayerNoiseStandIn(long seed, int channelCount, double scale) : base(seed)
        {
            this.scale = scale;
            channels = new NormalizedSimplexNoise[channelCount];
            for (int i = 0; i < channelCount; i++) channels[i] = NormalizedSimplexNoise.FromDefaultOctaves(3, 1.0, 0.5, seed + 31 * i);
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var result = new int[sizeX * sizeZ];
            for (int z = 0; z < sizeZ; z++)
                for (int x = 0; x < sizeX; x++)
                {
                    int value = 0;
                    for (int c = 0; c < channels.Length; c++)
                    {
                        int v = (int)(channels[c].Noise((xCoord + x) / scale, (zCoord + z) / scale) * 255);
                        value |= Math.Clamp(v, 0, 255) << (8 * (channels.Length - 1 - c));
                    }
                    result[z * sizeX + x] = value;
                }
            return result;
        }
    }

    public partial class ModStdWorldGen : ModSystem
    {
        public GlobalConfig gcfg;
        public override double ExecuteOrder() => 0.1;
        /// <summary>Reads the block ids the world generators share, from the registered blocks.</summary>
        public void LoadGlobalConfig(ICoreServerAPI api)
        {
            gcfg = new GlobalConfig();
            int Id(string code) => api.World.GetBlock(new AssetLocation(code))?.BlockId ?? 0;
            gcfg.waterBlockId = Id("game:water-still-7");
            gcfg.saltWaterBlockId = Id("game:saltwater-still-7");
            gcfg.lakeIceBlockId = Id("game:lakeice");
            gcfg.defaultRockId = Id("game:rock-granite");
            gcfg.mantleBlockId = Id("game:mantle");
            gcfg.waterRapidsBlockId = Id("game:rapidwater-still-7");
        }
    }

    public partial class GlobalConfig
    {
        public int waterBlockId, saltWaterBlockId, lakeIceBlockId, defaultRockId, mantleBlockId, waterRapidsBlockId;
    }

    public static partial class TerraGenConfig
    {
        public static int seaLevel = 110;
        public static int oceanMapScale = 32;
        public static int landformMapScale = 16;
        public static int climateMapScale = 32;
        public static int forestMapScale = 32;
        public static int shrubMapScale = 16;
        public static int geoUpheavelMapScale = 64;
        public static int landformMapPadding = 4;
        public static int landFormSmoothingRadius = 3;
        public static double terrainNoiseVerticalScale = 2.0;
        public static bool DoDecorationPass = true;
        public static int GetTerrainOctaveCount(int worldHeight) => 9 + (int)Math.Log2(Math.Max(1, worldHeight / 256));
    }

    public static partial class Climate
    {
        public static int Sealevel = 110;
        /// <summary>Temperature in °C from the 0..255 climate value, cooler with height above sea level.</summary>
        public static int GetAdjustedTemperature(int unscaledTemp, int distToSealevel) => Math.Clamp(unscaledTemp - Math.Max(0, distToSealevel) / 2, 0, 255);
        public static float GetScaledAdjustedTemperatureFloat(int unscaledTemp, int distToSealevel) => GetAdjustedTemperature(unscaledTemp, distToSealevel) / 255f * 70f - 20f;
        /// <summary>Rain 0..255, drier with height above sea level.</summary>
        public static int GetRainFall(int rainfall, int y) => Math.Clamp(rainfall - Math.Max(0, y - Sealevel) / 4, 0, 255);
    }

    public partial class NoiseClimate
    {
        public long Seed;
        public NoiseClimate(long seed) { Seed = seed; }
    }

    public partial struct WeightedIndex
    {
        public int Index;
        public float Weight;
        public WeightedIndex(int index, float weight) { Index = index; Weight = weight; }
    }

    /// <summary>Per position, the map's indexes within a radius weighted by how many cells hold each.</summary>
    public partial class LerpedWeightedIndex2DMap
    {
        readonly int[] data;
        readonly int size;
        readonly int radius;
        public int topleftPadding, botRightPadding;
        public LerpedWeightedIndex2DMap(int[] rawData, int rawSize, int smoothRadius, int topleftPadding, int botRightPadding)
        {
            data = rawData; size = rawSize; radius = smoothRadius; this.topleftPadding = topleftPadding; this.botRightPadding = botRightPadding;
        }

        public WeightedIndex[] this[float x, float z]
        {
            get
            {
                var weights = new Dictionary<int, float>();
                // The fractional part of x and z is dropped and botRightPadding is not read, so
                // the weights are plain counts over the square around one cell. The game's map
                // blends the weights by the fractional position.
                int cx = (int)x + topleftPadding, cz = (int)z + topleftPadding;
                int count = 0;
                for (int dz = -radius; dz <= radius; dz++)
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int px = Math.Clamp(cx + dx, 0, size - 1), pz = Math.Clamp(cz + dz, 0, size - 1);
                        int index = data.Length == 0 ? 0 : data[pz * size + px];
                        weights[index] = weights.GetValueOrDefault(index) + 1;
                        count++;
                    }
                return weights.Select(kv => new WeightedIndex(kv.Key, kv.Value / count)).ToArray();
            }
        }
    }

    /// <summary>The built-in map generator: region maps (climate, forest, shrubs, upheaval, ocean, landforms) from noise layers.</summary>
    public partial class GenMaps : ModSystem
    {
        protected ICoreServerAPI sapi;
        public MapLayerBase climateGen, forestGen, bushGen, beachGen, landformsGen, upheavelGen, oceanGen;
        public int noiseSizeClimate, noiseSizeOcean, noiseSizeForest, noiseSizeShrubs, noiseSizeLandform, noiseSizeUpheavel;
        public List<XZ> requireLandAt = new();

        public override bool ShouldLoad(EnumAppSide side) => true;
        public override double ExecuteOrder() => 0;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.InitWorldGenerator(InitWorldGen, "standard");
            api.Event.MapRegionGeneration(OnMapRegionGen, "standard");
        }

        public override void StartClientSide(API.Client.ICoreClientAPI api) { }

        public virtual void InitWorldGen()
        {
            long seed = sapi.WorldManager.Seed;
            int region = sapi.WorldManager.RegionSize;
            noiseSizeClimate = region / TerraGenConfig.climateMapScale;
            noiseSizeForest = region / TerraGenConfig.forestMapScale;
            noiseSizeShrubs = region / TerraGenConfig.shrubMapScale;
            noiseSizeOcean = region / TerraGenConfig.oceanMapScale;
            noiseSizeLandform = region / TerraGenConfig.landformMapScale;
            noiseSizeUpheavel = region / TerraGenConfig.geoUpheavelMapScale;
            climateGen = new MapLayerNoiseStandIn(seed + 1, 3, 24);
            forestGen = new MapLayerNoiseStandIn(seed + 2, 1, 16);
            bushGen = new MapLayerNoiseStandIn(seed + 3, 1, 16);
            upheavelGen = new MapLayerNoiseStandIn(seed + 4, 1, 12);
            // requireLandAt is passed, but GetOceanMapGen ignores it and requiresSpawnOffset in
            // this stub, so no land is forced at those positions. The game's ocean map keeps land
            // there.
            oceanGen = GetOceanMapGen(seed + 5, 0.9f, TerraGenConfig.oceanMapScale, 1f, requireLandAt, false);
            landformsGen = new MapLayerLandformsStandIn(seed + 6, sapi);
        }

        /// <summary>Ocean opacity 0..255: zero on land; land covers landcover of the world.</summary>
        public static MapLayerBase GetOceanMapGen(long seed, float landcover, int oceanMapScale, float oceanScaleMul, List<XZ> requireLandAt, bool requiresSpawnOffset)
            => new MapLayerOceanStandIn(seed, landcover, oceanMapScale * oceanScaleMul);

        public virtual void OnMapRegionGen(IMapRegion mapRegion, int regionX, int regionZ, ITreeAttribute chunkGenParams = null)
        {
            mapRegion.ClimateMap = Generate(climateGen, regionX, regionZ, noiseSizeClimate, 1);
            mapRegion.ForestMap = Generate(forestGen, regionX, regionZ, noiseSizeForest, 1);
            mapRegion.ShrubMap = Generate(bushGen, regionX, regionZ, noiseSizeShrubs, 1);
            mapRegion.UpheavelMap = Generate(upheavelGen, regionX, regionZ, noiseSizeUpheavel, 1);
            mapRegion.OceanMap = Generate(oceanGen, regionX, regionZ, noiseSizeOcean, 1);
            mapRegion.LandformMap = Generate(landformsGen, regionX, regionZ, noiseSizeLandform, TerraGenConfig.landformMapPadding);
            mapRegion.DirtyForSaving = true;
        }

        /// <summary>A region's map of the layer: size cells per side plus padding on both edges.</summary>
        public static IntDataMap2D Generate(MapLayerBase layer, int regionX, int regionZ, int size, int padding)
        {
            if (layer == null || size <= 0) return new IntDataMap2D();
            int full = size + 2 * padding;
            return new IntDataMap2D
            {
                Data = layer.GenLayer(regionX * size - padding, regionZ * size - padding, full, full),
                Size = full,
                TopLeftPadding = padding,
                BottomRightPadding = padding,
            };
        }
    }

    public partial class MapLayerOceanStandIn : MapLayerBase
    {
        readonly NormalizedSimplexNoise noise;
        readonly float landcover;
        readonly double scale;
        public MapLayerOceanStandIn(long seed, float landcover, double scale) : base(seed)
        {
            noise = NormalizedSimplexNoise.FromDefaultOctaves(3, 1.0, 0.5, seed);
            this.landcover = landcover;
            this.scale = Math.Max(1, scale);
        }
        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var result = new int[sizeX * sizeZ];
            for (int z = 0; z < sizeZ; z++)
                for (int x = 0; x < sizeX; x++)
                {
                    double n = noise.Noise((xCoord + x) / scale, (zCoord + z) / scale);
                    result[z * sizeX + x] = n < landcover ? 0 : (int)Math.Clamp((n - landcover) / Math.Max(1e-6, 1 - landcover) * 255, 0, 255);
                }
            return result;
        }
    }

    /// <summary>Landform indexes: each cell picks a landform by noise among those loaded.</summary>
    public partial class MapLayerLandformsStandIn : MapLayerBase
    {
        readonly NormalizedSimplexNoise noise;
        readonly ICoreServerAPI api;
        readonly int count;
        /// <summary>Counts the landforms of worldgen/landforms.json, each variant and its mutations.</summary>
        public MapLayerLandformsStandIn(long seed, ICoreServerAPI api) : base(seed)
        {
            noise = NormalizedSimplexNoise.FromDefaultOctaves(2, 1.0, 0.5, seed);
            this.api = api;
            var landforms = api.Assets.TryGet(new AssetLocation("worldgen/landforms.json"))?.ToObject<LandformsWorldProperty>();
            count = Math.Max(1, landforms?.Variants?.Sum(v => 1 + (v.Mutations?.Length ?? 0)) ?? 1);
        }
        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var result = new int[sizeX * sizeZ];
            for (int z = 0; z < sizeZ; z++)
                for (int x = 0; x < sizeX; x++)
                    result[z * sizeX + x] = Math.Min(count - 1, (int)(noise.Noise((xCoord + x) / 8.0, (zCoord + z) / 8.0) * count));
            return result;
        }
    }

    /// <summary>The built-in terrain generator; Watersheds turns it off.</summary>
    public partial class GenTerra : ModStdWorldGen
    {
        /// <summary>
        /// No terrain pass is registered in this stub. The game's GenTerra fills the rock of each
        /// chunk column.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
    }

    public partial class BlockLayerConfig
    {
        public float blockLayerTransitionSize;
        public LakeBedLayerProperties LakeBedLayer = new();
    }

    /// <summary>The built-in surface layering pass (soil over rock). Watersheds replaces OnChunkColumnGeneration.</summary>
    public partial class GenBlockLayers : ModStdWorldGen
    {
        private ICoreServerAPI api;
        private int mapheight;
        private LCGRandom rnd;
        public BlockLayerConfig blockLayerConfig;
        private SimplexNoise distort2dx;
        private SimplexNoise distort2dz;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
        public override double ExecuteOrder() => 0.4;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;
            api.Event.InitWorldGenerator(InitWorldGen, "standard");
            api.Event.ChunkColumnGeneration(OnChunkColumnGeneration, EnumWorldGenPass.Terrain, "standard");
        }

        public void InitWorldGen()
        {
            LoadGlobalConfig(api);
            mapheight = api.WorldManager.MapSizeY;
            rnd = new LCGRandom(api.WorldManager.Seed);
            blockLayerConfig = new BlockLayerConfig { blockLayerTransitionSize = 4 };
            var lakeBed = new LakeBedBlockCodeByMin { BlockCode = new AssetLocation("game:gravel") };
            lakeBed.ResolveBlockIds(api.World);
            blockLayerConfig.LakeBedLayer.BlockCodeByMin = new[] { lakeBed };
            distort2dx = new SimplexNoise(new[] { 14.0, 9, 6, 3 }, new[] { 1 / 100.0, 1 / 50.0, 1 / 25.0, 1 / 12.5 }, api.WorldManager.Seed + 20980);
            distort2dz = new SimplexNoise(new[] { 14.0, 9, 6, 3 }, new[] { 1 / 100.0, 1 / 50.0, 1 / 25.0, 1 / 12.5 }, api.WorldManager.Seed + 20981);
        }

        public static int ChunkIndex3d(int x, int y, int z) => (y * 32 + z) * 32 + x;

        /// <summary>
        /// Empty in this stub, so the standard pass lays no soil, sand or gravel. In the game this
        /// handler lays each column's surface layers, and PutLayers, GenBeach and PlaceTallGrass
        /// only serve it there.
        /// </summary>
        private void OnChunkColumnGeneration(IChunkColumnGenerateRequest request) { }

        /// <summary>
        /// Empty in this stub, so isOcean stays false and PutLayers never chooses sand. The game's
        /// pass picks the column's block layers from climate and height here.
        /// </summary>
        private void LoadBlockLayers(double posRand, int rainRel, int temperature, int unscaledTemp, int posY, ref bool isOcean) { }

        /// <summary>
        /// Places the surface layers of one column, the plainest form: from pos.Y down to the first solid block, then
        /// the top of the rock becomes lakebed (gravel) under water, sand where the column counts as ocean, else soil,
        /// three to five blocks deep by rain, as the game's soil runs a few blocks deep. Returns the y of the top solid
        /// block.
        /// </summary>
        private int PutLayers(double posRand, int lx, int lz, int posyoffs, BlockPos pos, IServerChunk[] chunks, float rainRel, float temp, int unscaledTemp, ushort[] heightMap, int biome)
        {
            bool isOcean = false;
            LoadBlockLayers(posRand, (int)(rainRel * 255), (int)temp, unscaledTemp, pos.Y, ref isOcean);
            int y = Math.Min(pos.Y, chunks.Length * 32 - 1);
            bool underWater = false;
            for (; y > 0 && chunks[y / 32].Data[ChunkIndex3d(lx, y % 32, lz)] == 0; y--) underWater |= chunks[y / 32].Data.GetFluid(ChunkIndex3d(lx, y % 32, lz)) != 0;
            int rockId = chunks[y / 32].Data[ChunkIndex3d(lx, y % 32, lz)];
            if (api.World.Blocks[rockId].BlockMaterial != EnumBlockMaterial.Stone) return y;

            int seaLevel = api.World.SeaLevel;
            int layerId = underWater
                ? blockLayerConfig.LakeBedLayer.GetSuitable(temp, rainRel, (float)(y - seaLevel) / Math.Max(1, mapheight - seaLevel), rnd, rockId)
                : api.World.GetBlock(new AssetLocation(isOcean ? "game:sand-" + api.World.Blocks[rockId].LastCodePart() : "game:soil-medium-normal"))?.BlockId ?? 0;
            if (layerId == 0) return y;
            int depth = underWater ? 1 : 3 + (int)(rainRel * 2.99f);
            for (int i = 0; i < depth && y - i > 0; i++)
            {
                var data = chunks[(y - i) / 32].Data;
                int index = ChunkIndex3d(lx, (y - i) % 32, lz);
                if (api.World.Blocks[data[index]].BlockMaterial == EnumBlockMaterial.Stone) data[index] = layerId;
            }
            return y;
        }

        /// <summary>Where the beach map is strong, the top block at sea level becomes sand of the rock.</summary>
        private void GenBeach(int x, int posY, int z, IServerChunk[] chunks, float rainRel, float temp, float beachRel, int topRockId)
        {
            var data = chunks[posY / 32].Data;
            int index = ChunkIndex3d(x, posY % 32, z);
            var sand = api.World.GetBlock(new AssetLocation("game:sand-" + api.World.Blocks[topRockId].LastCodePart()));
            if (beachRel > 0.5f && sand != null && data[index] != 0) data[index] = sand.BlockId;
        }

        /// <summary>
        /// Empty in this stub, so no tall grass is placed here. The game's pass puts grass on the
        /// surface by climate and forest.
        /// </summary>
        public void PlaceTallGrass(int x, int posY, int z, IServerChunk[] chunks, float rainRel, float tempRel, float temp, float forestRel, int biome) { }
    }

    /// <summary>
    /// The built-in vegetation pass in its plainest form: per chunk column, a few trees by the region's forest map (an
    /// oak, a bamboo or a fern tree) and a few block patches (tall grass on land, seaweed under water), each on the top
    /// solid block of a random block column (for an underwater patch, one with water over it).
    /// </summary>
    public partial class GenVegetationAndPatches : ModStdWorldGen
    {
        ICoreServerAPI sapi;
        IWorldGenBlockAccessor blockAccessor;
        LCGRandom rnd;
        TreeGen treeGen;
        GameContent.BlockBamboo bamboo;
        GameContent.BlockFernTree fernTree;
        BlockPatch[] patches = Array.Empty<BlockPatch>();

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
        public override double ExecuteOrder() => 0.5;
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.InitWorldGenerator(InitWorldGen, "standard");
            api.Event.GetWorldgenBlockAccessor(chunkProvider => blockAccessor = chunkProvider.GetBlockAccessor(true));
            api.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.Vegetation, "standard");
        }

        void InitWorldGen()
        {
            rnd = new LCGRandom(sapi.WorldManager.Seed + 87);
            Block Get(string code) => sapi.World.GetBlock(new AssetLocation(code));
            treeGen = new TreeGen { LogBlockId = Get("game:log-oak")?.BlockId ?? 0, LeavesBlockId = Get("game:leaves-oak")?.BlockId ?? 0 };
            bamboo = Get("game:bamboo") as GameContent.BlockBamboo;
            fernTree = Get("game:ferntree") as GameContent.BlockFernTree;
            patches = new[]
            {
                new BlockPatch { blockCodes = new[] { new AssetLocation("game:tallgrass") } },
                new BlockPatch { blockCodes = new[] { new AssetLocation("game:seaweed") }, Underwater = true },
            };
            foreach (var patch in patches) patch.Blocks = patch.blockCodes.Select(sapi.World.GetBlock).Where(b => b != null).ToArray();
        }

        private void OnChunkColumnGen(IChunkColumnGenerateRequest request)
        {
            if (blockAccessor == null || rnd == null) return;
            rnd.InitPositionSeed(request.ChunkX, request.ChunkZ);
            var forestMap = request.Chunks[0].MapChunk?.MapRegion?.ForestMap;
            int regionChunks = sapi.WorldManager.RegionSize / 32;
            float forest = forestMap?.Data.Length > 0
                ? forestMap.GetUnpaddedColorLerped((float)(request.ChunkX % regionChunks) / regionChunks * forestMap.InnerSize, (float)(request.ChunkZ % regionChunks) / regionChunks * forestMap.InnerSize) / 255f
                : 0;
            int trees = (int)(forest * 8 + rnd.NextFloat());
            for (int i = 0; i < trees; i++)
            {
                var pos = TopSolid(request, rnd.NextInt(32), rnd.NextInt(32));
                if (pos == null) continue;
                switch (rnd.NextInt(3))
                {
                    case 0: treeGen.GrowTree(blockAccessor, pos, new TreeGenParams(), rnd); break;
                    case 1: bamboo?.GrowTree(blockAccessor, pos, new TreeGenParams(), rnd); break;
                    default: fernTree?.GrowTree(blockAccessor, pos, new TreeGenParams(), rnd); break;
                }
            }
            foreach (var patch in patches.Where(p => p.Blocks.Length > 0))
            {
                for (int i = 0; i < 4; i++)
                {
                    BlockPos pos = null;
                    for (int tries = 0; tries < 16 && (pos == null || (patch.Underwater && blockAccessor.GetBlock(pos.AddCopy(0, 1, 0), BlockLayersAccess.Fluid).BlockId == 0)); tries++)
                        pos = TopSolid(request, rnd.NextInt(32), rnd.NextInt(32));
                    if (pos != null) patch.Generate(blockAccessor, rnd, pos.X, pos.Y, pos.Z, patch.Blocks[0].BlockId);
                }
            }
        }

        /// <summary>The top solid block of the block column, or null when the column has none.</summary>
        static BlockPos TopSolid(IChunkColumnGenerateRequest request, int lx, int lz)
        {
            for (int y = request.Chunks.Length * 32 - 1; y > 0; y--)
            {
                if (request.Chunks[y / 32].Data[GenBlockLayers.ChunkIndex3d(lx, y % 32, lz)] != 0) return new BlockPos(request.ChunkX * 32 + lx, y, request.ChunkZ * 32 + lz);
            }
            return null;
        }
    }

    public partial class GenRockStrataNew : ModStdWorldGen
    {
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
        /// <summary>
        /// Empty in this stub, so no rock strata are generated. The game's pass lays the rock
        /// layers of each column.
        /// </summary>
        public void initWorldGen() { }
    }

    public partial class TreeGenParams
    {
        public float size = 1;
    }

    public partial class BlockPatchAttributes
    {
        public float Chance;
    }

    /// <summary>A tree: a trunk of logs on the ground block at pos, crowned with leaves where the space is replaceable.</summary>
    public partial class TreeGen
    {
        public int LogBlockId, LeavesBlockId;

        public virtual void GrowTree(IBlockAccessor ba, BlockPos pos, TreeGenParams treeGenParams, IRandom random)
        {
            int height = (int)((4 + random.NextInt(3)) * treeGenParams.size);
            for (int y = 1; y <= height; y++) PlaceIfReplaceable(ba, LogBlockId, pos.AddCopy(0, y, 0));
            for (int dy = height - 1; dy <= height + 1; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                        if (Math.Abs(dx) + Math.Abs(dz) <= 3 - Math.Max(0, dy - height)) PlaceIfReplaceable(ba, LeavesBlockId, pos.AddCopy(dx, dy, dz));
        }

        /// <summary>Sets the block where the space holds a block of replaceability 6000 or more (air among them).</summary>
        public static void PlaceIfReplaceable(IBlockAccessor ba, int blockId, BlockPos pos)
        {
            if (blockId != 0 && ba.GetBlock(pos).Replaceable >= 6000) ba.SetBlock(blockId, pos);
        }
    }

    /// <summary>A patch of blocks around its origin: each on the top solid block near a spot, on land or under water.</summary>
    public partial class BlockPatch
    {
        public AssetLocation[] blockCodes;
        public Block[] Blocks = Array.Empty<Block>();
        public bool Underwater;
        public int Quantity = 8;

        public virtual void Generate(IBlockAccessor blockAccessor, IRandom rnd, int posX, int posY, int posZ, int firstBlockId)
        {
            for (int i = 0; i < Quantity; i++)
            {
                var pos = new BlockPos(posX + rnd.NextInt(7) - 3, posY + 8, posZ + rnd.NextInt(7) - 3);
                while (pos.Y > posY - 8 && blockAccessor.GetBlock(pos, BlockLayersAccess.Solid).BlockId == 0) pos.Y--;
                pos.Y++;
                Block block = i == 0 ? Blocks.FirstOrDefault(b => b.BlockId == firstBlockId) ?? Blocks[0] : Blocks[rnd.NextInt(Blocks.Length)];
                if (Underwater) block.TryPlaceBlockForWorldGenUnderwater(blockAccessor, pos, BlockFacing.UP, rnd, 1, 6);
                else block.TryPlaceBlockForWorldGen(blockAccessor, pos, BlockFacing.UP, rnd);
            }
        }
    }

    public partial class LakeBedBlockCodeByMin
    {
        public AssetLocation BlockCode;
        public float MinTemp = -30, MinRain, MaxRain = 1, MinY, MaxY = 1;
        readonly Dictionary<int, int> blockIdByMotherRock = new();
        public bool Suitable(float temp, float rainRel, float yRel, float rnd)
            => temp >= MinTemp && rainRel >= MinRain && rainRel <= MaxRain && yRel >= MinY && yRel <= MaxY;
        public int GetBlockForMotherRock(int rockBlockid) => blockIdByMotherRock.TryGetValue(rockBlockid, out var id) ? id : 0;
        /// <summary>Maps each rock-NAME block to the block CODE-NAME (e.g. gravel-granite) where that exists.</summary>
        public void ResolveBlockIds(IWorldAccessor world)
        {
            foreach (var rock in world.Blocks.Where(b => b.Code?.Path.StartsWith("rock-") == true))
            {
                var block = world.GetBlock(new AssetLocation(BlockCode.Domain, BlockCode.Path + "-" + rock.LastCodePart()));
                if (block != null) blockIdByMotherRock[rock.BlockId] = block.BlockId;
            }
        }
    }

    public partial class LakeBedLayerProperties
    {
        public LakeBedBlockCodeByMin[] BlockCodeByMin = Array.Empty<LakeBedBlockCodeByMin>();
        public int GetSuitable(float temp, float rainRel, float yRel, LCGRandom rand, int rockBlockId)
        {
            foreach (var entry in BlockCodeByMin)
            {
                if (entry.Suitable(temp, rainRel, yRel, rand.NextFloat())) return entry.GetBlockForMotherRock(rockBlockId);
            }
            return 0;
        }
    }

    /// <summary>
    /// The built-in /wgen command, its regen part only: `/wgen regen [RANGE]` regenerates the chunk columns within RANGE
    /// (default 1) of the calling player's column through the world generators. RegenChunks and Regen are the parts
    /// Watersheds wraps.
    /// </summary>
    public partial class WgenCommands : ModSystem
    {
        ICoreServerAPI api;
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;
            api.ChatCommands.Create("wgen")
                .WithDescription("World generation commands.")
                .RequiresPrivilege(Privilege.root)
                .BeginSubCommand("regen")
                    .WithDescription("Regenerates the chunk columns around you. Usage: regen [range]")
                    .WithArgs(api.ChatCommands.Parsers.OptionalWord("range"))
                    .HandleWith(OnRegen)
                .EndSubCommand();
        }

        TextCommandResult OnRegen(TextCommandCallingArgs args)
        {
            if (args.Caller.Entity == null) return TextCommandResult.Error("Only a player can regenerate the chunks around them.");
            if (!int.TryParse(args[0] as string ?? "1", out int range) || range < 0) return TextCommandResult.Error("The range must be a whole number, 0 or more.");
            var center = args.Caller.Entity.Pos.AsBlockPos;
            int regionChunks = api.WorldManager.RegionSize / 32;
            var coords = new List<Vec2i>();
            var regCoords = new HashSet<Vec2i>();
            for (int dx = -range; dx <= range; dx++)
                for (int dz = -range; dz <= range; dz++)
                {
                    var coord = new Vec2i((center.X >> 5) + dx, (center.Z >> 5) + dz);
                    coords.Add(coord);
                    regCoords.Add(new Vec2i(coord.X / regionChunks, coord.Y / regionChunks));
                }
            return RegenChunks(args.Caller, coords, regCoords, null, true);
        }

        private TextCommandResult RegenChunks(Caller caller, List<Vec2i> coords, HashSet<Vec2i> regCoords, string landform = null, bool aroundPlayer = false, bool deleteRegion = false)
            => Regen(caller, false, landform, coords, regCoords, aroundPlayer, deleteRegion);

        /// <summary>Drops each column (its chunks and map chunk, with deleteRegion its region too), generates it anew, then raises "wgenregendone".</summary>
        private TextCommandResult Regen(Caller caller, bool nodeco, string landform, List<Vec2i> coords, HashSet<Vec2i> regCoords, bool aroundPlayer, bool deleteRegion)
        {
            // nodeco, landform, aroundPlayer and regCoords are not read in this stub. The game's
            // regen uses them, for example nodeco to skip the decoration pass and landform to
            // force one landform.
            var map = ((Vintagestory.Server.ServerCoreAPI)api).WorldMap;
            foreach (var coord in coords) map.RegenerateChunkColumn(coord.X, coord.Y, deleteRegion);
            api.Event.PushEvent("wgenregendone");
            return TextCommandResult.Success($"Regenerated {coords.Count} chunk columns");
        }
    }
}

namespace Vintagestory.ServerMods.NoObf
{
    public partial class LandformVariant
    {
        public AssetLocation Code;
        public int Index;
        public float[] TerrainYKeyPositions = Array.Empty<float>();
        public float[] TerrainYKeyThresholds = Array.Empty<float>();
        public double[] TerrainOctaves = Array.Empty<double>();
        public double[] TerrainOctaveThresholds = Array.Empty<double>();
        public float Weight = 1;
        public float MinTemp = -255, MaxTemp = 255, MinRain = 0, MaxRain = 255;
        public float[] TerrainYThresholds;
        public LandformVariant[] Mutations = Array.Empty<LandformVariant>();
        public float Chance;

        /// <summary>Expands the key positions into one threshold per block height, interpolating between keys.</summary>
        public void Init(IWorldManagerAPI api, int index)
        {
            Index = index;
            int height = api.MapSizeY;
            TerrainYThresholds = new float[height];
            for (int y = 0; y < height; y++)
            {
                float rel = (float)y / height;
                TerrainYThresholds[y] = 1 - rel;
                for (int k = 0; k + 1 < TerrainYKeyPositions.Length; k++)
                {
                    float a = TerrainYKeyPositions[k], b = TerrainYKeyPositions[k + 1];
                    if (rel >= a && rel <= b && b > a)
                    {
                        float t = (rel - a) / (b - a);
                        TerrainYThresholds[y] = 1 - (TerrainYKeyThresholds[k] + (TerrainYKeyThresholds[k + 1] - TerrainYKeyThresholds[k]) * t);
                    }
                }
            }
        }
    }

    public partial class LandformsWorldProperty
    {
        public string Code;
        public LandformVariant[] Variants = Array.Empty<LandformVariant>();
        public LandformVariant[] LandFormsByIndex = Array.Empty<LandformVariant>();
    }

    /// <summary>Applies the JSON patches of every mod to the assets; the stand-in's assets have none to apply.</summary>
    public partial class ModJsonPatchLoader : ModSystem
    {
        public void ApplyPatches(string forPartialPath = null) { }
    }
}

namespace Vintagestory.Server
{
    public static partial class MagicNum
    {
        public static int ChunkRegionSizeInChunks = 16;
    }
}
