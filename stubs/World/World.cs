// The game's stand-in (not the game): the in-memory world the mods generate and read: 32-block chunks with a solid
// and a fluid layer, map chunks (32x32 columns), map regions with their maps, moddata, and the world-generation
// events (map region, chunk column passes in the game's order).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

namespace Vintagestory.API.Common
{
    public static partial class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
    }

    public partial interface IChunkBlocks
    {
        int this[int index3d] { get; set; }
        int Length { get; }
        void SetFluid(int index3d, int value);
        int GetFluid(int index3d);
        void SetBlockBulk(int index3d, int lenX, int lenZ, int value);
        void SetBlockUnsafe(int index3d, int value);
        int GetBlockIdUnsafe(int index3d);
    }

    public partial interface IWorldChunk
    {
        IMapChunk MapChunk { get; }
        IChunkBlocks Data { get; }
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        T GetModdata<T>(string key, T defaultValue = default);
        void SetModdata<T>(string key, T data);
        void RemoveModdata(string key);
        void MarkModified();
    }

    public partial interface IMapChunk
    {
        IMapRegion MapRegion { get; }
        ushort[] RainHeightMap { get; }
        ushort[] WorldGenTerrainHeightMap { get; }
        int[] TopRockIdMap { get; }
        ushort YMax { get; set; }
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        T GetModdata<T>(string key, T defaultValue = default);
        void SetModdata<T>(string key, T data);
        void MarkDirty();
    }

    public partial interface IMapRegion
    {
        IntDataMap2D ClimateMap { get; set; }
        IntDataMap2D ForestMap { get; set; }
        IntDataMap2D ShrubMap { get; set; }
        IntDataMap2D FlowerMap { get; set; }
        IntDataMap2D OceanMap { get; set; }
        IntDataMap2D UpheavelMap { get; set; }
        IntDataMap2D BeachMap { get; set; }
        IntDataMap2D LandformMap { get; set; }
        IntDataMap2D GeologicProvinceMap { get; set; }
        Dictionary<string, IntDataMap2D> ModMaps { get; }
        bool DirtyForSaving { get; set; }
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
    }

    public partial interface IBlockAccessor
    {
        int ChunkSize { get; }
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        Block GetBlock(BlockPos pos, int layer);
        void SetBlock(int blockId, BlockPos pos, int layer);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IMapChunk GetMapChunk(int chunkX, int chunkZ);
        IMapRegion GetMapRegion(int regionX, int regionZ);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        void BeginColumn();
    }

    public partial interface IWorldGenBlockAccessor : IBlockAccessor
    {
        void ScheduleBlockUpdate(BlockPos pos);
    }


    public partial interface IWorldAccessor
    {
        int SeaLevel { get; }
        string SavegameIdentifier { get; }
        IChunkProvider ChunkProvider { get; }
        IList<Item> Items { get; }
        Item GetItem(AssetLocation itemCode);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
    }

    public partial interface IParticlePropertiesProvider { }

    /// <summary>
    /// This stub declares only two climate modes, while the game's enum has more, such as
    /// WorldGenValues, so code that uses another mode or relies on the numeric value of NowValues
    /// or ForSuppliedDate_TemperatureRainfallOnly won't behave as it does in the game.
    /// </summary>
    public enum EnumGetClimateMode { NowValues, ForSuppliedDate_TemperatureRainfallOnly }

    public partial class ClimateCondition
    {
        public float Temperature;
        public float WorldGenTemperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float Fertility;
        public float ForestDensity;
        public float ShrubDensity;
    }

    public enum EnumHabitat { Land, Sea, Underwater, Air }

    public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);
    public delegate bool TrySpawnEntityDelegate(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d spawnPosition, long herdId);
    public delegate void ChunkColumnLoadedDelegate(Vec2i chunkCoord, IWorldChunk[] chunks);
    public delegate void ChunkColumnUnloadDelegate(Vec3i chunkCoord);
}

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityProperties
    {
        public AssetLocation Code;
        public EnumHabitat Habitat = EnumHabitat.Land;
    }
}

namespace Vintagestory.API.Server
{
    public enum EnumWorldGenPass { None = 0, Terrain = 1, TerrainFeatures = 2, Vegetation = 3, NeighbourSunLightFlood = 4, PreDone = 5, Done = 6 }

    public enum EnumSuspendState { Ready, Wait }

    public delegate void ChunkColumnGenerationDelegate(IChunkColumnGenerateRequest request);
    public delegate void MapChunkGeneratorDelegate(IMapChunk mapChunk, int chunkX, int chunkZ);
    public delegate void MapRegionGeneratorDelegate(IMapRegion mapRegion, int regionX, int regionZ, ITreeAttribute chunkGenParams = null);
    public delegate void WorldGenThreadDelegate(IChunkProviderThread chunkProvider);
    public delegate EnumSuspendState SuspendServerDelegate();
    public delegate void ResumeServerDelegate();

    public partial interface IServerChunk : IWorldChunk { }

    public partial interface IServerMapChunk : IMapChunk { }

    public partial interface IChunkColumnGenerateRequest
    {
        IServerChunk[] Chunks { get; }
        int ChunkX { get; }
        int ChunkZ { get; }
        ITreeAttribute ChunkGenParams { get; }
        bool RequiresChunkBorderSmoothing { get; }
    }

    public partial interface IChunkProviderThread
    {
        IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap);
    }

    public partial interface ISaveGame
    {
        string WorldType { get; }
        int Seed { get; }
    }

    public partial interface IWorldManagerAPI
    {
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int RegionSize { get; }
        int ChunkSize { get; }
        int Seed { get; }
        ISaveGame SaveGame { get; }
        Dictionary<long, IMapRegion> AllLoadedMapRegions { get; }
        IServerChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IServerMapChunk GetMapChunk(int chunkX, int chunkZ);
        IMapRegion GetMapRegion(int regionX, int regionZ);
        Vec3i MapRegionPosFromIndex2D(long index);
        long MapRegionIndex2D(int regionX, int regionZ);
        void SetSeaLevel(int sealevel);
    }

    public partial interface IServerConfig
    {
        bool HostedMode { get; }
    }

    public partial interface IServerAPI
    {
        IServerConfig Config { get; }
        bool ReducedServerThreads { get; }
        EnumServerRunPhase CurrentRunPhase { get; }
        void ShutDown();
        bool PauseThread(string threadname, int waitTimeoutMs = 5000);
        void ResumeThread(string threadname);
    }

    public partial interface IServerEventAPI
    {
        event TrySpawnEntityDelegate OnTrySpawnEntity;
        event BlockPlacedDelegate DidPlaceBlock;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        event ChunkColumnUnloadDelegate ChunkColumnUnloaded;
        event SuspendServerDelegate ServerSuspend;
        event ResumeServerDelegate ServerResume;
        void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType);
        void MapChunkGeneration(MapChunkGeneratorDelegate handler, string forWorldType);
        void MapRegionGeneration(MapRegionGeneratorDelegate handler, string forWorldType);
        void InitWorldGenerator(Action handler, string forWorldType);
        void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler);
        void TriggerInitWorldGen();
    }

    public partial interface ICoreServerAPI
    {
        IWorldManagerAPI WorldManager { get; }
        IServerAPI Server { get; }
    }
}

namespace Vintagestory.API.Server
{
    public partial interface IChunkProvider
    {
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
    }
}
