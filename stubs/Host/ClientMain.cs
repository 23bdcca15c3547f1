// The game's stand-in (not the game): a client's world object, its core API, players and input.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientPlayer : IClientPlayer
    {
        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public string[] Privileges { get; set; }
        public ClientPlayer(string uid, string name, string[] privileges, EntityPlayer entity) { PlayerUID = uid; PlayerName = name; Privileges = privileges; Entity = entity; }
        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(Privilege.root) || Privileges.Contains(privilegeCode);
    }

    public partial class InputAPI : IInputAPI
    {
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        /// <summary>
        /// Only a stored string in this stub, unlike the game, whose input API reads and writes the
        /// system clipboard.
        /// </summary>
        public string ClipboardText { get; set; } = "";
        /// <summary>
        /// The host sets these here, unlike the game, where they follow the real mouse cursor.
        /// </summary>
        public int MouseX { get; set; }
        public int MouseY { get; set; }
        /// <summary>
        /// This stub ignores the hotkey type, unlike the game, which keeps it to sort the hotkey
        /// into its group in the controls settings.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hk)) hk.Handler = handler;
        }
    }

    public partial class ClientCoreAPI : CoreAPIBase, ICoreClientAPI
    {
        readonly ClientMain client;
        public ClientCoreAPI(ClientMain client) { this.client = client; }
        public EnumAppSide Side => EnumAppSide.Client;
        public override ILogger Logger => client.Logger;
        public IModLoader ModLoader => client.ModLoader;
        public IAssetManager Assets => client.Game.Assets;
        public IClientEventAPI Event => client.eventManager;
        IEventAPI ICoreAPI.Event => client.eventManager;
        public IClientWorldAccessor World => client;
        IWorldAccessor ICoreAPI.World => client;
        public IChatCommandApi ChatCommands => client.ChatCommandApi;
        public ClientNetworkAPI NetworkApi { get; internal set; }
        public IClientNetworkAPI Network => NetworkApi;
        public IInputAPI Input => client.Input;
        public bool IsSinglePlayer => client.Game.IsSinglePlayer;
        public void ShowChatMessage(string message) => client.ShowChat(message);
    }

    public partial class ClientMain : IClientWorldAccessor
    {
        public StandInGame Game { get; }
        public ClientCoreAPI ClientApi { get; }
        public ClientEventManager eventManager;
        public ModLoader ModLoader { get; internal set; }
        public Logger Logger { get; }
        public ChatCommandApi ChatCommandApi { get; } = new();
        public InputAPI Input { get; } = new();
        public List<string> ChatLines { get; } = new();
        internal readonly List<ClientPlayer> players = new();
        public ClientPlayer player;

        public ClientMain(StandInGame game, string playerName)
        {
            Game = game;
            Logger = new Logger("Client " + playerName, game.WriteLine);
            eventManager = new ClientEventManager(game);
            ClientApi = new ClientCoreAPI(this);
            ClientApi.NetworkApi = new ClientNetworkAPI(game, this);
        }

        public void ShowChat(string message)
        {
            ChatLines.Add(message);
            Game.WriteLine($"[Chat {player?.PlayerName}] {message}");
        }

        public ICoreAPI Api => ClientApi;
        public EnumAppSide Side => EnumAppSide.Client;
        ILogger IWorldAccessor.Logger => Logger;
        public IClientPlayer Player => player;
        public EntityPlayer EntityPlayer => player?.Entity;
        public long ElapsedMilliseconds => Game.ElapsedMilliseconds;
        public int Seed => Game.Server.Seed;
        public Random Rand { get; } = new Random();
        public IPlayer[] AllOnlinePlayers => players.ToArray();
        public IPlayer[] AllPlayers => players.ToArray();
        public IPlayer PlayerByUid(string playerUid) => players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public IBlockAccessor BlockAccessor => blockAccessorView ??= (IBlockAccessor)ClientBlockAccessorView.For(this, Game.BlockAccessor);
        IBlockAccessor blockAccessorView;
        public IList<Block> Blocks => Game.Blocks;
        public Block GetBlock(int blockId) => Game.BlockById(blockId);
        public Block GetBlock(AssetLocation blockCode) => Game.BlockByCode(blockCode);
    }
}
