// The game's stand-in (not the game): the server's world events and the block accessors over the world map.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace Vintagestory.Common
{
    public partial class ServerEventManager
    {
        public event TrySpawnEntityDelegate OnTrySpawnEntity;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        public event ChunkColumnUnloadDelegate ChunkColumnUnloaded;
        public event SuspendServerDelegate ServerSuspend;
        public event ResumeServerDelegate ServerResume;

        readonly List<(EnumWorldGenPass pass, string worldType, ChunkColumnGenerationDelegate handler)> chunkColumnHandlers = new();
        readonly List<(string worldType, MapChunkGeneratorDelegate handler)> mapChunkHandlers = new();
        readonly List<(string worldType, MapRegionGeneratorDelegate handler)> mapRegionHandlers = new();
        readonly List<(string worldType, Action handler)> initWorldGenHandlers = new();
        readonly List<WorldGenThreadDelegate> worldgenBlockAccessorHandlers = new();
        readonly HashSet<string> initializedWorldTypes = new();
        ChunkProviderThreadStandIn chunkProviderThread;

        public void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType)
            => chunkColumnHandlers.Add((pass, forWorldType, handler));
        public void MapChunkGeneration(MapChunkGeneratorDelegate handler, string forWorldType) => mapChunkHandlers.Add((forWorldType, handler));
        public void MapRegionGeneration(MapRegionGeneratorDelegate handler, string forWorldType) => mapRegionHandlers.Add((forWorldType, handler));
        public void InitWorldGenerator(Action handler, string forWorldType) => initWorldGenHandlers.Add((forWorldType, handler));
        public void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler) => worldgenBlockAccessorHandlers.Add(handler);

        /// <summary>Runs every world generator's init again (the game does this on /wgen regen).</summary>
        public void TriggerInitWorldGen()
        {
            foreach (var worldType in initializedWorldTypes.ToList()) RunInit(worldType);
        }

        /// <summary>Before the first generated chunk: hands out the worldgen block accessor, then runs the inits.</summary>
        public void EnsureWorldGenInitialized(string worldType)
        {
            if (!initializedWorldTypes.Add(worldType)) return;
            chunkProviderThread ??= new ChunkProviderThreadStandIn(game.Server);
            foreach (var h in worldgenBlockAccessorHandlers.ToList()) h(chunkProviderThread);
            RunInit(worldType);
        }

        void RunInit(string worldType)
        {
            foreach (var (type, h) in initWorldGenHandlers.ToList()) if (type == null || type == worldType) h();
        }

        public void RunMapRegionGenerators(string worldType, IMapRegion region, int regionX, int regionZ)
        {
            foreach (var (type, h) in mapRegionHandlers.ToList()) if (type == null || type == worldType) h(region, regionX, regionZ);
        }

        public void RunMapChunkGenerators(string worldType, IMapChunk mapChunk, int chunkX, int chunkZ)
        {
            foreach (var (type, h) in mapChunkHandlers.ToList()) if (type == null || type == worldType) h(mapChunk, chunkX, chunkZ);
        }

        /// <summary>The passes in the game's order; within a pass, in registration order.</summary>
        public void RunChunkColumnPasses(string worldType, IChunkColumnGenerateRequest request)
        {
            foreach (EnumWorldGenPass pass in Enum.GetValues<EnumWorldGenPass>())
            {
                foreach (var (p, type, h) in chunkColumnHandlers.ToList())
                {
                    if (p == pass && (type == null || type == worldType)) h(request);
                }
            }
        }

        public void TriggerChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks) => ChunkColumnLoaded?.Invoke(chunkCoord, chunks);
        public void TriggerChunkColumnUnloaded(Vec3i chunkCoord) => ChunkColumnUnloaded?.Invoke(chunkCoord);
        public void TriggerDidPlaceBlock(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel, ItemStack withItemStack)
            => DidPlaceBlock?.Invoke(byPlayer, oldBlockId, blockSel, withItemStack);

        /// <summary>Asks every handler whether the entity may spawn; false as soon as one refuses.</summary>
        public bool TriggerTrySpawnEntity(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d position, long herdId)
        {
            if (OnTrySpawnEntity == null) return true;
            foreach (TrySpawnEntityDelegate h in OnTrySpawnEntity.GetInvocationList())
            {
                if (!h(blockAccessor, ref properties, position, herdId)) return false;
            }
            return true;
        }

        /// <summary>Suspends the server: ready only when every handler is ready.</summary>
        public EnumSuspendState TriggerServerSuspend()
        {
            var state = EnumSuspendState.Ready;
            if (ServerSuspend != null) foreach (SuspendServerDelegate h in ServerSuspend.GetInvocationList()) if (h() == EnumSuspendState.Wait) state = EnumSuspendState.Wait;
            return state;
        }
        public void TriggerServerResume() => ServerResume?.Invoke();
    }

    /// <summary>Block access through the world map, used both by world generation and by the running world.</summary>
    public partial class BlockAccessorStandIn
    {
        WorldMapStandIn Map => game.Server?.ServerApi.WorldMap;
        readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
        public List<BlockPos> DirtyBlocks { get; } = new();

        public int ChunkSize => 32;
        public int MapSizeX => Map?.MapSizeX ?? 1024000;
        public int MapSizeY => Map?.MapSizeY ?? 256;
        public int MapSizeZ => Map?.MapSizeZ ?? 1024000;

        public Block GetBlock(BlockPos pos, int layer)
        {
            int solid = GetBlockId(pos);
            if (layer == BlockLayersAccess.Fluid || (layer == BlockLayersAccess.Default && solid == 0)) return game.BlockById(Map?.GetBlockId(pos.X, pos.Y, pos.Z, BlockLayersAccess.Fluid) ?? 0);
            return game.BlockById(solid);
        }

        /// <summary>Writes the block into the chunk's fluid layer, or else its solid layer.</summary>
        public void SetBlock(int blockId, BlockPos pos, int layer)
        {
            Map?.SetBlockId(pos.X, pos.Y, pos.Z, blockId, layer == BlockLayersAccess.Fluid ? layer : BlockLayersAccess.Solid, createChunk: true);
            game.Server?.BlockChangedAt(pos);
        }

        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => Map?.GetChunk(chunkX, chunkY, chunkZ);
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => Map?.GetMapChunk(chunkX, chunkZ);
        public IMapRegion GetMapRegion(int regionX, int regionZ) => Map?.GetMapRegion(regionX, regionZ);

        public BlockEntity GetBlockEntity(BlockPos position) => blockEntities.TryGetValue(position, out var be) ? be : null;
        public List<BlockPos> BlockEntityPositions => blockEntities.Keys.ToList();
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        /// <summary>Creates the registered block entity class at the position and initializes it on the server.</summary>
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var api = game.Server.ServerApi;
            var be = api.CreateBlockEntity(classname);
            if (be == null) return;
            be.Pos = position.Copy();
            be.CreateBehaviors(GetBlock(position), game.Server);
            blockEntities[be.Pos] = be;
            be.Initialize(api);
            be.OnBlockPlaced(byItemStack);
            foreach (var client in game.Clients) _ = client.BlockAccessor;
            foreach (var view in ClientViews) view.Spawn(be, classname);
        }

        public void RemoveBlockEntity(BlockPos position)
        {
            if (blockEntities.Remove(position, out var be)) be.OnBlockRemoved();
            foreach (var view in ClientViews) view.Remove(position);
        }

        /// <summary>
        /// Only a copy of the position is kept in DirtyBlocks, and skipPlayer is ignored. In the
        /// game, marking a block dirty sends the block to the clients to be redrawn, and skipPlayer
        /// is the one player left out.
        /// </summary>
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => DirtyBlocks.Add(pos.Copy());
        /// <summary>The server's block entity changed: its clients' copies are refreshed from it.</summary>
        public void MarkBlockEntityDirty(BlockPos pos)
        {
            DirtyBlocks.Add(pos.Copy());
            if (GetBlockEntity(pos) is { } be) foreach (var view in ClientViews) view.Refresh(be);
        }
        /// <summary>
        /// This only records the position. Unlike the game, no neighbouring block is told of the
        /// change here.
        /// </summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos) => DirtyBlocks.Add(pos.Copy());
        /// <summary>
        /// mode and totalDays are ignored, so the result is always the region's climate map value.
        /// In the game, the NowValues mode also applies the season's change to the climate.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
            => ClimateStandIn.At(game.Server.ServerApi.WorldMap, pos);
        public void BeginColumn() { }
    }

    /// <summary>What world generation writes into: the chunks of the world map; block updates are queued.</summary>
    public partial class WorldGenBlockAccessorStandIn : IWorldGenBlockAccessor
    {
        readonly ServerMain server;
        public WorldGenBlockAccessorStandIn(ServerMain server) { this.server = server; }
        WorldMapStandIn Map => server.ServerApi.WorldMap;
        public List<BlockPos> ScheduledUpdates { get; } = new();

        public int ChunkSize => 32;
        public int MapSizeX => Map.MapSizeX;
        public int MapSizeY => Map.MapSizeY;
        public int MapSizeZ => Map.MapSizeZ;
        /// <summary>The default layer: the solid block, or the fluid where the solid layer is empty.</summary>
        public Block GetBlock(BlockPos pos) => GetBlock(pos, BlockLayersAccess.Default);
        public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        public int GetBlockId(BlockPos pos) => Map.GetBlockId(pos.X, pos.Y, pos.Z, BlockLayersAccess.Solid);
        public Block GetBlock(BlockPos pos, int layer) => server.Game.BlockAccessor.GetBlock(pos, layer);
        public void SetBlock(int blockId, BlockPos pos) => Map.SetBlockId(pos.X, pos.Y, pos.Z, blockId, BlockLayersAccess.Solid);
        public void SetBlock(int blockId, BlockPos pos, int layer) => Map.SetBlockId(pos.X, pos.Y, pos.Z, blockId, layer == BlockLayersAccess.Fluid ? layer : BlockLayersAccess.Solid);
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => Map.GetChunk(chunkX, chunkY, chunkZ);
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => Map.GetMapChunk(chunkX, chunkZ);
        public IMapRegion GetMapRegion(int regionX, int regionZ) => Map.GetMapRegion(regionX, regionZ);
        public BlockEntity GetBlockEntity(BlockPos position) => server.Game.BlockAccessor.GetBlockEntity(position);
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null) => server.Game.BlockAccessor.SpawnBlockEntity(classname, position, byItemStack);
        public void RemoveBlockEntity(BlockPos position) => server.Game.BlockAccessor.RemoveBlockEntity(position);
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) { }
        public void MarkBlockEntityDirty(BlockPos pos) { }
        /// <summary>
        /// As in the other accessor, neighbours are not told of the change. The position is only
        /// queued in ScheduledUpdates.
        /// </summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos) => ScheduledUpdates.Add(pos.Copy());
        /// <summary>
        /// mode and totalDays are ignored here too, unlike the game, so season and time never
        /// change the result.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => ClimateStandIn.At(Map, pos);
        public void BeginColumn() { }
        public void ScheduleBlockUpdate(BlockPos pos) => ScheduledUpdates.Add(pos.Copy());
    }

    /// <summary>Climate at a position, read from the region's climate map (temperature in the red byte, rain in the green byte).</summary>
    public static partial class ClimateStandIn
    {
        public static ClimateCondition At(WorldMapStandIn map, BlockPos pos)
        {
            int regionBlocks = map.RegionSize;
            var region = map.GetMapRegion(pos.X / regionBlocks, pos.Z / regionBlocks);
            int climate = 0x7f7f7f;
            var cmap = region?.ClimateMap;
            if (cmap?.Data != null && cmap.Data.Length > 0 && cmap.InnerSize > 0)
            {
                float fx = (float)(pos.X % regionBlocks) / regionBlocks * cmap.InnerSize;
                float fz = (float)(pos.Z % regionBlocks) / regionBlocks * cmap.InnerSize;
                climate = cmap.GetUnpaddedInt((int)fx, (int)fz);
            }
            int temp = (climate >> 16) & 0xff, rain = (climate >> 8) & 0xff;
            return new ClimateCondition
            {
                Temperature = temp / 255f * 70f - 20f,
                WorldGenTemperature = temp / 255f * 70f - 20f,
                Rainfall = rain / 255f,
                WorldgenRainfall = rain / 255f,
            };
        }
    }
}
