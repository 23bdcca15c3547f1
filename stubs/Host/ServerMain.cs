// The game's stand-in (not the game): the server's world object, its core API and its players.
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Common
{
    /// <summary>What both sides' core APIs share: config files under ModConfig, data paths.</summary>
    public abstract partial class CoreAPIBase
    {
        public abstract ILogger Logger { get; }
        public string GetOrCreateDataPath(string foldername)
        {
            var path = Path.Combine(GamePaths.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>Reads ModConfig/filename with Newtonsoft.Json; default when the file is absent.</summary>
        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(GamePaths.ModConfig, filename);
            if (!File.Exists(path)) return default;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var path = Path.Combine(GamePaths.ModConfig, filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
    }

    /// <summary>
    /// The server's block accessor over the world map's chunks: a position reads the chunk's solid layer, then its fluid
    /// layer where the solid one is air (id 0 where no chunk is). SetBlock is the one write path of every block change;
    /// where no chunk holds the position yet, writing makes an empty one.
    /// </summary>
    public partial class BlockAccessorStandIn : IBlockAccessor
    {
        readonly StandInGame game;
        public BlockAccessorStandIn(StandInGame game) { this.game = game; }
        public Block GetBlock(BlockPos pos) => GetBlock(pos, BlockLayersAccess.Default);
        public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        public int GetBlockId(BlockPos pos) => Map?.GetBlockId(pos.X, pos.Y, pos.Z, BlockLayersAccess.Solid) ?? 0;
        /// <summary>A liquid goes into the fluid layer, anything else into the solid layer.</summary>
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, game.BlockById(blockId).IsLiquid() ? BlockLayersAccess.Fluid : BlockLayersAccess.Solid);
    }
}

namespace Vintagestory.Server
{
    public partial class ServerPlayer : IServerPlayer
    {
        readonly StandInGame game;
        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public string[] Privileges { get; set; }
        public ServerPlayer(StandInGame game, string uid, string name, string[] privileges, EntityPlayer entity) { this.game = game; PlayerUID = uid; PlayerName = name; Privileges = privileges; Entity = entity; }
        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(Privilege.root) || Privileges.Contains(privilegeCode);
        /// <summary>The message reaches this player's client chat.</summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            var client = game.ClientOf(PlayerUID);
            if (client != null) game.Enqueue(() => client.ShowChat(message));
        }
    }

    public partial class ServerCoreAPI : CoreAPIBase, ICoreServerAPI
    {
        readonly ServerMain server;
        public ServerCoreAPI(ServerMain server) { this.server = server; }
        public EnumAppSide Side => EnumAppSide.Server;
        public override ILogger Logger => server.Logger;
        public IModLoader ModLoader => server.ModLoader;
        public IAssetManager Assets => server.Game.Assets;
        public ServerEventManager EventManager => server.eventManager;
        public IServerEventAPI Event => server.eventManager;
        IEventAPI ICoreAPI.Event => server.eventManager;
        public IServerWorldAccessor World => server;
        IWorldAccessor ICoreAPI.World => server;
        public IChatCommandApi ChatCommands => server.ChatCommandApi;
        public ServerNetworkAPI NetworkApi { get; internal set; }
        public IServerNetworkAPI Network => NetworkApi;
    }

    public partial class ServerMain : IServerWorldAccessor
    {
        public StandInGame Game { get; }
        public ServerCoreAPI ServerApi { get; }
        public ServerEventManager eventManager;
        public ModLoader ModLoader { get; internal set; }
        public Logger Logger { get; }
        public ChatCommandApi ChatCommandApi { get; } = new();
        internal readonly List<ServerPlayer> players = new();

        public ServerMain(StandInGame game)
        {
            Game = game;
            Logger = new Logger("Server", game.WriteLine);
            eventManager = new ServerEventManager(game);
            ServerApi = new ServerCoreAPI(this) { NetworkApi = new ServerNetworkAPI(game) };
        }

        public ICoreAPI Api => ServerApi;
        public EnumAppSide Side => EnumAppSide.Server;
        ILogger IWorldAccessor.Logger => Logger;
        public long ElapsedMilliseconds => Game.ElapsedMilliseconds;
        public int Seed { get; set; } = 12345;
        public Random Rand { get; } = new Random(12345);
        public IEnumerable<IServerPlayer> OnlinePlayers => players;
        public IPlayer[] AllOnlinePlayers => players.ToArray();
        public IPlayer[] AllPlayers => players.ToArray();
        public IPlayer PlayerByUid(string playerUid) => players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public ServerPlayer ServerPlayerByUid(string playerUid) => players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public IBlockAccessor BlockAccessor => Game.BlockAccessor;
        public IList<Block> Blocks => Game.Blocks;
        public Block GetBlock(int blockId) => Game.BlockById(blockId);
        public Block GetBlock(AssetLocation blockCode) => Game.BlockByCode(blockCode);
    }
}
