// The game's stand-in (not the game): the server's world map (chunks, map chunks, map regions) and world generation
// run on request: a new region runs the map-region generators, a new map chunk the map-chunk generators, then the
// chunk-column passes run in the game's order (Terrain, TerrainFeatures, Vegetation) and the column is loaded.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.ServerMods;

namespace Vintagestory.Server
{
    public partial class ChunkDataStandIn : IChunkBlocks
    {
        public const int Size = 32;
        readonly int[] solid = new int[Size * Size * Size];
        readonly int[] fluid = new int[Size * Size * Size];
        public int this[int index3d] { get => solid[index3d]; set => solid[index3d] = value; }
        public int Length => solid.Length;
        public void SetFluid(int index3d, int value) => fluid[index3d] = value;
        public int GetFluid(int index3d) => fluid[index3d];
        /// <summary>Fills lenX by lenZ columns of one layer starting at index3d.</summary>
        public void SetBlockBulk(int index3d, int lenX, int lenZ, int value)
        {
            for (int z = 0; z < lenZ; z++)
                for (int x = 0; x < lenX; x++) solid[index3d + z * Size + x] = value;
        }
        public void SetBlockUnsafe(int index3d, int value) => solid[index3d] = value;
        public int GetBlockIdUnsafe(int index3d) => solid[index3d];
    }

    public abstract partial class ModdataHolder
    {
        readonly Dictionary<string, byte[]> moddata = new();
        public byte[] GetModdata(string key) { lock (moddata) return moddata.TryGetValue(key, out var d) ? d : null; }
        public void SetModdata(string key, byte[] data) { lock (moddata) moddata[key] = data; }
        public void RemoveModdata(string key) { lock (moddata) moddata.Remove(key); }
        public T GetModdata<T>(string key, T defaultValue = default)
        {
            var data = GetModdata(key);
            return data == null ? defaultValue : API.Util.SerializerUtil.Deserialize<T>(data);
        }
        public void SetModdata<T>(string key, T data) => SetModdata(key, API.Util.SerializerUtil.Serialize(data));
    }

    public partial class ServerChunkStandIn : ModdataHolder, IServerChunk
    {
        public ServerChunkStandIn(IMapChunk mapChunk) { MapChunk = mapChunk; }
        public IMapChunk MapChunk { get; internal set; }
        public IChunkBlocks Data { get; } = new ChunkDataStandIn();
        public void MarkModified() { }
    }

    public partial class MapChunkStandIn : ModdataHolder, IServerMapChunk
    {
        public MapChunkStandIn(IMapRegion region) { MapRegion = region; }
        public IMapRegion MapRegion { get; }
        public ushort[] RainHeightMap { get; } = new ushort[32 * 32];
        public ushort[] WorldGenTerrainHeightMap { get; } = new ushort[32 * 32];
        public int[] TopRockIdMap { get; } = new int[32 * 32];
        public ushort YMax { get; set; }
        public bool Dirty { get; private set; }
        public void MarkDirty() => Dirty = true;
    }

    public partial class MapRegionStandIn : ModdataHolder, IMapRegion
    {
        public IntDataMap2D ClimateMap { get; set; } = new();
        public IntDataMap2D ForestMap { get; set; } = new();
        public IntDataMap2D ShrubMap { get; set; } = new();
        public IntDataMap2D FlowerMap { get; set; } = new();
        public IntDataMap2D OceanMap { get; set; } = new();
        public IntDataMap2D UpheavelMap { get; set; } = new();
        public IntDataMap2D BeachMap { get; set; } = new();
        public IntDataMap2D LandformMap { get; set; } = new();
        public IntDataMap2D GeologicProvinceMap { get; set; } = new();
        public Dictionary<string, IntDataMap2D> ModMaps { get; } = new();
        public bool DirtyForSaving { get; set; }
    }

    public partial class SaveGameStandIn : ISaveGame
    {
        public string WorldType { get; set; } = "standard";
        public int Seed { get; set; }
    }

    /// <summary>The server's world map; generates what is asked for on first request.</summary>
    public partial class WorldMapStandIn : IWorldManagerAPI, IChunkProvider
    {
        public const int ChunkSizeConst = 32;
        readonly ServerMain server;
        readonly Dictionary<(int, int, int), ServerChunkStandIn> chunks = new();
        readonly Dictionary<(int, int), MapChunkStandIn> mapChunks = new();
        readonly Dictionary<long, IMapRegion> regions = new();
        readonly object sync = new();

        public WorldMapStandIn(ServerMain server) { this.server = server; }

        public int MapSizeX { get; set; } = 1024000;
        public int MapSizeY { get; set; } = 256;
        public int MapSizeZ { get; set; } = 1024000;
        /// <summary>The block accessor's region size, the one the game has.</summary>
        public int RegionSize => ((IBlockAccessor)server.Game.BlockAccessor).RegionSize;
        public int ChunkSize => ChunkSizeConst;
        public int Seed => server.Seed;
        public int SeaLevel { get; private set; } = 110;
        public ISaveGame SaveGame => saveGame;
        readonly SaveGameStandIn saveGame = new();
        public Dictionary<long, IMapRegion> AllLoadedMapRegions => regions;
        public int ChunkColumnHeight => MapSizeY / ChunkSizeConst;

        public long MapRegionIndex2D(int regionX, int regionZ) => (long)regionZ * (MapSizeX / RegionSize) + regionX;
        public Vec3i MapRegionPosFromIndex2D(long index)
        {
            long perRow = MapSizeX / RegionSize;
            return new Vec3i((int)(index % perRow), 0, (int)(index / perRow));
        }
        public void SetSeaLevel(int sealevel) => SeaLevel = sealevel;

        public IServerChunk GetChunk(int chunkX, int chunkY, int chunkZ)
        {
            lock (sync) return chunks.TryGetValue((chunkX, chunkY, chunkZ), out var c) ? c : null;
        }
        IWorldChunk IChunkProvider.GetChunk(int chunkX, int chunkY, int chunkZ) => GetChunk(chunkX, chunkY, chunkZ);
        public IServerMapChunk GetMapChunk(int chunkX, int chunkZ)
        {
            lock (sync) return mapChunks.TryGetValue((chunkX, chunkZ), out var c) ? c : null;
        }
        public IMapRegion GetMapRegion(int regionX, int regionZ)
        {
            lock (sync) return regions.TryGetValue(MapRegionIndex2D(regionX, regionZ), out var r) ? r : null;
        }

        /// <summary>Generates the chunk column (and its region and map chunk when new) and loads it; returns its chunks.</summary>
        public IServerChunk[] GenerateChunkColumn(int chunkX, int chunkZ)
        {
            saveGame.Seed = server.Seed;
            var events = server.eventManager;
            events.EnsureWorldGenInitialized(saveGame.WorldType);
            int regionChunks = RegionSize / ChunkSizeConst;
            int regionX = chunkX / regionChunks, regionZ = chunkZ / regionChunks;
            long regionIndex = MapRegionIndex2D(regionX, regionZ);
            IMapRegion region;
            bool newRegion;
            lock (sync)
            {
                newRegion = !regions.TryGetValue(regionIndex, out region);
                if (newRegion) regions[regionIndex] = region = new MapRegionStandIn();
            }
            if (newRegion) events.RunMapRegionGenerators(saveGame.WorldType, region, regionX, regionZ);

            MapChunkStandIn mapChunk;
            bool newMapChunk;
            lock (sync)
            {
                newMapChunk = !mapChunks.TryGetValue((chunkX, chunkZ), out mapChunk);
                if (newMapChunk) mapChunks[(chunkX, chunkZ)] = mapChunk = new MapChunkStandIn(region);
            }
            if (newMapChunk) events.RunMapChunkGenerators(saveGame.WorldType, mapChunk, chunkX, chunkZ);

            var column = new ServerChunkStandIn[ChunkColumnHeight];
            lock (sync)
            {
                for (int y = 0; y < column.Length; y++)
                {
                    if (!chunks.TryGetValue((chunkX, y, chunkZ), out column[y])) chunks[(chunkX, y, chunkZ)] = column[y] = new ServerChunkStandIn(mapChunk);
                    else column[y].MapChunk ??= mapChunk;
                }
            }
            var request = new ChunkColumnGenerateRequestStandIn(column, chunkX, chunkZ);
            server.SupplyChunks.runGenerators(request, saveGame.WorldType);
            lock (sync) { generatedColumns.Add((chunkX, chunkZ)); Version++; }
            events.TriggerChunkColumnLoaded(new Vec2i(chunkX, chunkZ), column);
            return column;
        }

        /// <summary>Unloads a chunk column: raises the unload event and forgets its chunks.</summary>
        public void UnloadChunkColumn(int chunkX, int chunkZ)
        {
            lock (sync)
            {
                for (int y = 0; y < ChunkColumnHeight; y++) chunks.Remove((chunkX, y, chunkZ));
                generatedColumns.Remove((chunkX, chunkZ));
                Version++;
            }
            server.eventManager.TriggerChunkColumnUnloaded(new Vec3i(chunkX, 0, chunkZ));
        }

        /// <summary>Forgets the column's chunks, block entities and map chunk (with deleteRegion its map region too) and generates it anew.</summary>
        public IServerChunk[] RegenerateChunkColumn(int chunkX, int chunkZ, bool deleteRegion)
        {
            var blockAccessor = server.Game.BlockAccessor;
            foreach (var pos in blockAccessor.BlockEntityPositions.Where(p => p.X >> 5 == chunkX && p.Z >> 5 == chunkZ)) blockAccessor.RemoveBlockEntity(pos);
            UnloadChunkColumn(chunkX, chunkZ);
            int regionChunks = RegionSize / ChunkSizeConst;
            lock (sync)
            {
                mapChunks.Remove((chunkX, chunkZ));
                if (deleteRegion) regions.Remove(MapRegionIndex2D(chunkX / regionChunks, chunkZ / regionChunks));
            }
            return GenerateChunkColumn(chunkX, chunkZ);
        }

        /// <summary>The block id at a world position on the given layer (0 where nothing is generated).</summary>
        public int GetBlockId(int x, int y, int z, int layer)
        {
            if (y < 0 || y >= MapSizeY) return 0;
            var chunk = GetChunk(x >> 5, y >> 5, z >> 5);
            if (chunk == null) return 0;
            int index = ((y & 31) * 32 + (z & 31)) * 32 + (x & 31);
            return layer == BlockLayersAccess.Fluid ? chunk.Data.GetFluid(index) : chunk.Data[index];
        }

        /// <summary>Sets the block id on the layer; where no chunk is, nothing, or with createChunk an empty chunk takes it.</summary>
        public bool SetBlockId(int x, int y, int z, int blockId, int layer, bool createChunk = false)
        {
            if (y < 0 || y >= MapSizeY) return false;
            var chunk = GetChunk(x >> 5, y >> 5, z >> 5);
            if (chunk == null && createChunk && blockId != 0) lock (sync) chunks[(x >> 5, y >> 5, z >> 5)] = (ServerChunkStandIn)(chunk = new ServerChunkStandIn(null));
            if (chunk == null) return false;
            int index = ((y & 31) * 32 + (z & 31)) * 32 + (x & 31);
            if (layer == BlockLayersAccess.Fluid) chunk.Data.SetFluid(index, blockId); else chunk.Data[index] = blockId;
            chunk.MarkModified();
            lock (sync) Version++;
            return true;
        }

        /// <summary>Counts every change of a block (and every generated or unloaded column), for what is built from the blocks.</summary>
        public long Version { get; private set; }
        readonly HashSet<(int, int)> generatedColumns = new();
        public bool IsGenerated(int chunkX, int chunkZ) { lock (sync) return generatedColumns.Contains((chunkX, chunkZ)); }
        /// <summary>Each chunk with its chunk coordinates.</summary>
        public List<((int X, int Y, int Z) Pos, ServerChunkStandIn Chunk)> AllChunks() { lock (sync) return chunks.Select(kv => (kv.Key, kv.Value)).ToList(); }
    }

    public partial class ChunkColumnGenerateRequestStandIn : IChunkColumnGenerateRequest
    {
        public ChunkColumnGenerateRequestStandIn(IServerChunk[] chunks, int chunkX, int chunkZ) { Chunks = chunks; ChunkX = chunkX; ChunkZ = chunkZ; }
        public IServerChunk[] Chunks { get; }
        public int ChunkX { get; }
        public int ChunkZ { get; }
        public ITreeAttribute ChunkGenParams { get; } = new TreeAttribute();
        public bool RequiresChunkBorderSmoothing => false;
    }

    public partial class ChunkProviderThreadStandIn : IChunkProviderThread
    {
        readonly ServerMain server;
        public ChunkProviderThreadStandIn(ServerMain server) { this.server = server; }
        public IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap) => new WorldGenBlockAccessorStandIn(server);
    }

    public partial class ServerConfigStandIn : IServerConfig
    {
        public bool HostedMode { get; set; }
    }

    /// <summary>The server program's own controls: config, run phase, shutdown, pausing named threads (no thread of its own to pause).</summary>
    public partial class ServerAPI : IServerAPI
    {
        readonly ServerMain server;
        public ServerAPI(ServerMain server) { this.server = server; }
        public IServerConfig Config { get; } = new ServerConfigStandIn();
        public bool ReducedServerThreads { get; set; }
        public EnumServerRunPhase CurrentRunPhase { get; set; } = EnumServerRunPhase.RunGame;
        public bool IsShuttingDown { get; private set; }
        public void ShutDown()
        {
            IsShuttingDown = true;
            CurrentRunPhase = EnumServerRunPhase.Shutdown;
            server.Logger.Notification("Server shutting down");
        }
        public bool PauseThread(string threadname, int waitTimeoutMs = 5000) => true;
        public void ResumeThread(string threadname) { }
    }

    public partial class ServerCoreAPI
    {
        WorldMapStandIn worldMap;
        ServerAPI serverApi;
        public WorldMapStandIn WorldMap => worldMap ??= new WorldMapStandIn(server);
        public IWorldManagerAPI WorldManager => WorldMap;
        public ServerAPI ServerControls => serverApi ??= new ServerAPI(server);
        public IServerAPI Server => ServerControls;
    }

    public partial class ServerMain
    {
        public int SeaLevel => ServerApi.WorldMap.SeaLevel;
        public string SavegameIdentifier { get; set; } = "standin-save";
        public IChunkProvider ChunkProvider => ServerApi.WorldMap;
        public IList<Item> Items => Game.Items;
        public Item GetItem(AssetLocation itemCode) => Game.Items.FirstOrDefault(i => i.Code == itemCode);
        public List<string> PlayedSounds { get; } = new();
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => PlayedSounds.Add($"{location} at {pos}");
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var entity = new EntityItem { Itemstack = itemstack, Code = new AssetLocation("game:item") };
            entity.Pos.SetPos(position.X, position.Y, position.Z);
            entity.Initialize(ServerApi);
            return entity;
        }
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>An item lying in the world.</summary>
    public partial class EntityItem : Entities.Entity
    {
        public ItemStack Itemstack;
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class ClientMain
    {
        public int SeaLevel => Game.Server.SeaLevel;
        public string SavegameIdentifier => Game.Server.SavegameIdentifier;
        public IChunkProvider ChunkProvider => Game.Server.ServerApi.WorldMap;
        public IList<Item> Items => Game.Items;
        public Item GetItem(AssetLocation itemCode) => Game.Items.FirstOrDefault(i => i.Code == itemCode);
        public List<string> PlayedSounds { get; } = new();
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => PlayedSounds.Add($"{location} at {pos}");
        public API.Common.Entities.Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null) => null;
        public int ParticlesSpawned { get; private set; }
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) => ParticlesSpawned++;
    }
}

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        public List<Item> Items { get; } = new();

        /// <summary>Registers a block under its code (the next free id) and returns it.</summary>
        public Block RegisterBlock(Block block)
        {
            block.BlockId = Blocks.Count;
            Blocks.Add(block);
            return block;
        }

        public Item RegisterItem(Item item)
        {
            item.Id = Items.Count + 1;
            Items.Add(item);
            return item;
        }

        /// <summary>Generates a chunk column through the registered world generators, unless it is generated already, and returns it.</summary>
        public IServerChunk[] GenerateChunkColumn(int chunkX, int chunkZ)
        {
            var map = Server.ServerApi.WorldMap;
            if (map.IsGenerated(chunkX, chunkZ)) return Enumerable.Range(0, map.ChunkColumnHeight).Select(y => map.GetChunk(chunkX, y, chunkZ)).ToArray();
            var column = map.GenerateChunkColumn(chunkX, chunkZ);
            Pump();
            return column;
        }
    }
}

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        /// <summary>
        /// A 32 x 32 top view of a generated chunk column (north up): per column its surface, '~' for water on top,
        /// else the top block's material (# stone, : soil, . sand, , gravel, " plant, ? other), followed by the
        /// height range of the surface and of the water on top, and how many water columns lie over each material (the
        /// stream bed, or a loose stone or plant on it).
        /// </summary>
        public string ChunkColumnTopView(int chunkX, int chunkZ)
        {
            var map = Server.ServerApi.WorldMap;
            var sb = new System.Text.StringBuilder();
            int min = int.MaxValue, max = int.MinValue, water = 0, waterMin = int.MaxValue, waterMax = int.MinValue;
            var beds = new SortedDictionary<string, int>();
            for (int z = 0; z < 32; z++)
            {
                for (int x = 0; x < 32; x++)
                {
                    int wx = chunkX * 32 + x, wz = chunkZ * 32 + z;
                    char c = ' ';
                    for (int y = map.MapSizeY - 1; y >= 0; y--)
                    {
                        int fluid = map.GetBlockId(wx, y, wz, BlockLayersAccess.Fluid);
                        int solid = map.GetBlockId(wx, y, wz, BlockLayersAccess.Solid);
                        if (fluid == 0 && solid == 0) continue;
                        if (fluid != 0)
                        {
                            c = '~'; water++; waterMin = Math.Min(waterMin, y); waterMax = Math.Max(waterMax, y);
                            int bedY = y;
                            while (bedY > 0 && map.GetBlockId(wx, bedY, wz, BlockLayersAccess.Solid) == 0) bedY--;
                            string bed = BlockById(map.GetBlockId(wx, bedY, wz, BlockLayersAccess.Solid)).BlockMaterial.ToString().ToLowerInvariant();
                            beds[bed] = beds.GetValueOrDefault(bed) + 1;
                        }
                        else c = BlockById(solid).BlockMaterial switch
                        {
                            EnumBlockMaterial.Stone => '#', EnumBlockMaterial.Soil => ':', EnumBlockMaterial.Sand => '.',
                            EnumBlockMaterial.Gravel => ',', EnumBlockMaterial.Plant or EnumBlockMaterial.Leaves => '"', _ => '?',
                        };
                        min = Math.Min(min, y); max = Math.Max(max, y);
                        break;
                    }
                    sb.Append(c);
                }
                sb.AppendLine();
            }
            sb.Append($"surface y {min}..{max}, {water} water columns" + (water > 0 ? $" (water y {waterMin}..{waterMax}; under the water: {string.Join(", ", beds.Select(b => $"{b.Value} {b.Key}"))})" : ""));
            return sb.ToString();
        }
    }
}

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        /// <summary>
        /// The player (the first when none is named) places the block with the code at the position, with its block entity
        /// when it has one; then the server raises DidPlaceBlock.
        /// </summary>
        public Block PlaceBlock(string code, BlockPos pos, string playerName = null)
        {
            Block block = BlockByCode(new AssetLocation(code)) ?? throw new ArgumentException("No block " + code);
            var player = Server.players.FirstOrDefault(p => playerName == null || p.PlayerName == playerName);
            int oldBlockId = BlockAccessor.GetBlock(pos, block.IsLiquid() ? BlockLayersAccess.Fluid : BlockLayersAccess.Solid).BlockId;
            BlockAccessor.SetBlock(block.BlockId, pos);
            if (block.EntityClass != null) BlockAccessor.SpawnBlockEntity(block.EntityClass, pos);
            Server.eventManager.TriggerDidPlaceBlock(player, oldBlockId, new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP }, new ItemStack(block));
            Pump();
            return block;
        }

        /// <summary>Moves the player to the position (feet), on the server and on every client, and tells the fluid at the feet.</summary>
        public void MovePlayer(string playerName, double x, double y, double z)
        {
            var player = Server.players.First(p => p.PlayerName == playerName);
            player.Entity.Pos.SetPos(x, y, z);
            foreach (var client in Clients) client.players.FirstOrDefault(p => p.PlayerUID == player.PlayerUID)?.Entity?.Pos.SetPos(x, y, z);
            Block fluid = BlockAccessor.GetBlock(new BlockPos((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z)), BlockLayersAccess.Fluid);
            WriteLine($"[Host] {playerName} at {x} {y} {z}, at the feet: {(fluid?.BlockId > 0 ? fluid.Code.ToString() : "no fluid")}");
        }

        /// <summary>The player's hand: the stack in the active hotbar slot on the server (null empties it), synced to every client's view of the player.</summary>
        public void SetHeld(string playerName, ItemStack stack)
        {
            var player = Server.players.First(p => p.PlayerName == playerName);
            player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;
            foreach (var client in Clients)
            {
                var slot = client.PlayerByUid(player.PlayerUID).InventoryManager.ActiveHotbarSlot;
                Enqueue(() => slot.Itemstack = stack?.Clone());
            }
            Pump();
        }

        /// <summary>
        /// The player uses (right-clicks) the block at the position, holding ctrl or not, as the game runs an
        /// interaction: it starts on the player's client and on the server; while the button is held (holdMs of game
        /// time) both sides step it every 50 ms until one side ends it; on release both sides stop it. The client's
        /// hand is not mirrored here, so the server's start decides whether the block took the interaction.
        /// </summary>
        public bool UseBlock(string playerName, BlockPos pos, bool ctrl = false, int holdMs = 0)
        {
            var player = Server.players.First(p => p.PlayerName == playerName);
            var client = Clients.FirstOrDefault(c => c.Player.PlayerName == playerName);
            player.Entity.Controls.CtrlKey = ctrl;
            if (client != null) client.Player.Entity.Controls.CtrlKey = ctrl;
            var selection = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP };
            Block block = BlockAccessor.GetBlock(pos);
            if (client != null) block.OnBlockInteractStart(client, client.Player, selection);
            bool handled = block.OnBlockInteractStart(Server, player, selection);
            // What the block leaves alone goes to the held item, as a rope tying itself to the block.
            if (!handled && player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible is Vintagestory.GameContent.ItemRope rope)
            {
                handled = rope.TieTo(Server.Api, pos);
                foreach (var c in Clients) rope.TieTo(c.Api, pos);
            }
            Pump();
            if (!handled) return false;

            float secondsUsed = 0;
            for (int held = 0; held < holdMs; held += 50)
            {
                secondsUsed += 0.05f;
                bool clientGoesOn = client == null || block.OnBlockInteractStep(secondsUsed, client, client.Player, selection);
                bool serverGoesOn = block.OnBlockInteractStep(secondsUsed, Server, player, selection);
                Tick(50);
                if (!clientGoesOn || !serverGoesOn) break;
            }
            if (client != null) block.OnBlockInteractStop(secondsUsed, client, client.Player, selection);
            block.OnBlockInteractStop(secondsUsed, Server, player, selection);
            Pump();
            return true;
        }

        public ItemStack StackOf(string code, int size = 1)
        {
            var location = new AssetLocation(code);
            CollectibleObject collectible = (CollectibleObject)BlockByCode(location) ?? Items.FirstOrDefault(i => i.Code == location);
            return collectible == null ? null : new ItemStack { Collectible = collectible, StackSize = size };
        }
    }
}

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        /// <summary>The player breaks the block at the position: its behaviours hear of it, then it becomes air.</summary>
        public void BreakBlock(string playerName, BlockPos pos)
        {
            var player = Server.players.First(p => p.PlayerName == playerName);
            Block block = BlockAccessor.GetBlock(pos);
            var handling = EnumHandling.PassThrough;
#pragma warning disable CS0618
            foreach (var behavior in block.BlockBehaviors) behavior.OnBlockBroken(Server, pos, player, ref handling);
#pragma warning restore CS0618
            if (handling != EnumHandling.PreventDefault)
            {
                block.OnBlockRemoved(Server, pos);
                BlockAccessor.SetBlock(0, pos);
            }
            Pump();
        }

        /// <summary>The entity types the stand-in knows: a freshwater and a saltwater fish, a sea creature and a land animal.</summary>
        public List<EntityProperties> EntityTypes { get; } = new()
        {
            new EntityProperties { Code = new AssetLocation("game:fish-freshwater-trout"), Habitat = EnumHabitat.Underwater },
            new EntityProperties { Code = new AssetLocation("game:fish-saltwater-tuna"), Habitat = EnumHabitat.Underwater },
            new EntityProperties { Code = new AssetLocation("game:jellyfish"), Habitat = EnumHabitat.Sea },
            new EntityProperties { Code = new AssetLocation("game:wolf"), Habitat = EnumHabitat.Land },
        };

        /// <summary>The server's spawn check for an entity of the type standing in the block at the position: false when a handler refuses it.</summary>
        public bool TrySpawnEntity(string code, BlockPos pos)
        {
            var properties = EntityTypes.FirstOrDefault(t => t.Code == new AssetLocation(code)) ?? throw new ArgumentException("No entity type " + code);
            return Server.eventManager.TriggerTrySpawnEntity(BlockAccessor, ref properties, new Vec3d(pos.X + 0.5, pos.Y, pos.Z + 0.5), 0);
        }
    }
}
