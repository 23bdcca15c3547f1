// The game's stand-in (not the game): the host that loads the mod folders, runs one server and its clients
// in this process, joins players, keeps the clock and hands out chat commands.
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace Vintagestory.Common;

public partial class StandInGame : IDisposable
{
    readonly Queue<Action> queue = new();
    public List<ModSource> Sources { get; } = new();
    public AssetManager Assets { get; } = new();
    public ServerMain Server { get; private set; }
    public List<ClientMain> Clients { get; } = new();
    public ClientMain Client => Clients.FirstOrDefault();
    /// <summary>
    /// The clock moves only when Tick advances it, unlike the game, whose elapsed milliseconds
    /// follow real time.
    /// </summary>
    public long ElapsedMilliseconds { get; private set; }
    public bool IsSinglePlayer { get; set; }
    /// <summary>Every line the game printed (log and chat), in order.</summary>
    public List<string> Lines { get; } = new();
    public Action<string> Output { get; set; }
    public List<Block> Blocks { get; } = new() { new Block { BlockId = 0, Code = new AssetLocation("game:air"), Replaceable = 9999 } };
    public BlockAccessorStandIn BlockAccessor { get; }
    /// <summary>Decides which mods the server loads (by mod id); all when null.</summary>
    public Func<string, bool> ServerLoads { get; set; }

    public StandInGame(string dataPath = null, Action<string> output = null)
    {
        Output = output;
        // Without a data path, each game gets a fresh folder under the system temp directory,
        // unlike the game, which keeps one user data folder.
        GamePaths.DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(GamePaths.ModConfig);
        BlockAccessor = new BlockAccessorStandIn(this);
    }

    /// <summary>Loads the mod folders, starts the server and lets one player join with a client.</summary>
    public static StandInGame Start(IEnumerable<string> modFolders, Action<string> output = null, string dataPath = null, Func<string, bool> serverLoads = null, string playerName = "Player1")
    {
        var game = new StandInGame(dataPath, output) { ServerLoads = serverLoads };
        game.LoadMods(modFolders);
        game.StartServer();
        game.JoinPlayer(playerName);
        return game;
    }

    public void WriteLine(string line)
    {
        lock (Lines) Lines.Add(line);
        Output?.Invoke(line);
    }

    public void LogError(Exception e) => WriteLine("[Error] " + e);

    public Block BlockById(int id) => id >= 0 && id < Blocks.Count ? Blocks[id] : Blocks[0];
    public Block BlockByCode(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code == code);

    public void LoadMods(IEnumerable<string> modFolders)
    {
        Sources.Add(ModSource.BuiltIn());
        Assets.AddOrigin(Path.Combine(Path.GetDirectoryName(typeof(StandInGame).Assembly.Location), "assets"));
        foreach (var folder in modFolders)
        {
            var src = ModSource.FromFolder(folder);
            Sources.Add(src);
            Assets.AddOrigin(Path.Combine(src.Folder, "assets"));
            WriteLine($"[Host] Found mod {src.Info.ModID} {src.Info.Version} in {src.Folder}");
        }
        Lang.Load(Assets);
    }

    public void StartServer()
    {
        Server = new ServerMain(this);
        Server.ModLoader = new ModLoader(Server.ServerApi, Server.Logger, Sources.Where(s => ServerLoads == null || s.Info.ModID == "game" || ServerLoads(s.Info.ModID)));
        Server.ModLoader.RunStart();
        foreach (var phase in new[] { EnumServerRunPhase.GameReady, EnumServerRunPhase.WorldReady, EnumServerRunPhase.RunGame }) Server.eventManager.TriggerRunPhase(phase);
        Pump();
    }

    /// <summary>A player joins: the server adds them, a client starts its mods, and both sides raise their join events.</summary>
    public ClientMain JoinPlayer(string name, string[] privileges = null)
    {
        privileges ??= Server.players.Count == 0 ? Privilege.AllCodes : new[] { Privilege.chat, Privilege.build, Privilege.useblock };
        string uid = "uid-" + name;
        var sentity = new EntityPlayer { PlayerUID = uid, Code = new AssetLocation("game:player") };
        sentity.Initialize(Server.ServerApi);
        var splayer = new ServerPlayer(this, uid, name, privileges, sentity);
        Server.players.Add(splayer);

        var client = new ClientMain(this, name);
        Clients.Add(client);
        client.ModLoader = new ModLoader(client.ClientApi, client.Logger, Sources);
        foreach (var other in Server.players)
        {
            var centity = new EntityPlayer { PlayerUID = other.PlayerUID, Code = new AssetLocation("game:player") };
            centity.Initialize(client.ClientApi);
            var cp = new ClientPlayer(other.PlayerUID, other.PlayerName, other.Privileges, centity);
            client.players.Add(cp);
            client.LoadedEntities[centity.EntityId] = centity;
            if (other == splayer) client.player = cp;
        }
        foreach (var c in Clients.Where(c => c != client))
        {
            var centity = new EntityPlayer { PlayerUID = uid, Code = new AssetLocation("game:player") };
            centity.Initialize(c.ClientApi);
            c.players.Add(new ClientPlayer(uid, name, privileges, centity));
            c.LoadedEntities[centity.EntityId] = centity;
        }
        client.ModLoader.RunStart();

        Server.eventManager.TriggerPlayerJoin(splayer);
        Server.eventManager.TriggerPlayerNowPlaying(splayer);
        Pump();
        client.Activate();
        client.BlockAtlasManager.InsertBlockTextures(Blocks, client.RenderApi.AtlasTextureId);
        client.eventManager.TriggerBlockTexturesLoaded();
        client.EnsureShadersLoaded();
        client.eventManager.TriggerLevelFinalize();
        foreach (var c in Clients) { c.Activate(); c.eventManager.TriggerPlayerJoin(c.players.First(p => p.PlayerUID == uid)); }
        Pump();
        WriteLine($"[Host] {name} joined");
        return client;
    }

    public ClientMain ClientOf(string playerUid) => Clients.FirstOrDefault(c => c.player?.PlayerUID == playerUid);

    /// <summary>
    /// Packets and tasks wait here and run on the caller's thread when Pump is called, unlike the
    /// game, which carries them between its server and client over a network connection.
    /// </summary>
    public void Enqueue(Action action) { lock (queue) queue.Enqueue(action); }

    /// <summary>Hands over every queued packet and task, including those that they queue in turn.</summary>
    public void Pump()
    {
        // Pump stops after 100000 actions and leaves any still queued for the next call.
        for (int i = 0; i < 100000; i++)
        {
            Action next;
            lock (queue) { if (queue.Count == 0) return; next = queue.Dequeue(); }
            try { next(); } catch (Exception e) { LogError(e); }
        }
    }

    /// <summary>Advances the clock by ms, running each side's tick listeners and callbacks when they fall due.</summary>
    public void Tick(int ms)
    {
        // Listeners fall due only inside this loop, so a callback that is due between two Tick
        // calls runs no earlier than the next Tick.
        long target = ElapsedMilliseconds + ms;
        while (true)
        {
            var managers = new List<EventManager> { Server.eventManager };
            managers.AddRange(Clients.Select(c => c.eventManager));
            long due = managers.Min(m => m.NextDue);
            if (due > target) break;
            ElapsedMilliseconds = Math.Max(ElapsedMilliseconds, due);
            Server.eventManager.RunDue(ElapsedMilliseconds);
            foreach (var c in Clients) { c.Activate(); c.eventManager.RunDue(ElapsedMilliseconds); }
            Pump();
        }
        ElapsedMilliseconds = target;
        Pump();
    }

    /// <summary>A chat line starting with "/" from a player to the server; the reply goes to that player's chat and is returned.</summary>
    public string ServerCommand(string line, ClientMain from = null)
    {
        from ??= Client;
        var player = from == null ? null : Server.ServerPlayerByUid(from.player.PlayerUID);
        var result = Run(Server.ChatCommandApi, line.TrimStart('/'), player);
        if (player != null && !string.IsNullOrEmpty(result)) player.SendMessage(0, result, EnumChatType.CommandSuccess);
        Pump();
        return result;
    }

    /// <summary>A chat line starting with "." for a client's own commands; the reply is shown in its chat and returned.</summary>
    public string ClientCommand(string line, ClientMain client = null)
    {
        client ??= Client;
        client.Activate();
        var result = Run(client.ChatCommandApi, line.TrimStart('.'), client.player);
        if (!string.IsNullOrEmpty(result)) client.ShowChat(result);
        Pump();
        return result;
    }

    static string Run(ChatCommandApi api, string line, IPlayer player)
    {
        var name = line.Split(' ', 2)[0];
        var args = new TextCommandCallingArgs
        {
            Caller = new Caller { Player = player, Type = player == null ? EnumCallerType.Console : EnumCallerType.Player },
            RawArgs = new CmdArgs(line.Length > name.Length ? line.Substring(name.Length + 1) : "")
        };
        return api.Execute(name, args).StatusMessage;
    }

    public void Dispose()
    {
        foreach (var c in Clients) { c.Activate(); c.eventManager.TriggerLeaveWorld(); c.ModLoader?.DisposeAll(); }
        Server?.ModLoader?.DisposeAll();
    }

    /// <summary>The repository's built mod folders (out/mods/*), found from the running program's folder upwards.</summary>
    public static string[] DefaultModFolders()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "WorldOfMe.slnx"))) dir = dir.Parent;
        if (dir == null) return Array.Empty<string>();
        var mods = Path.Combine(dir.FullName, "out", "mods");
        return Directory.Exists(mods) ? Directory.GetDirectories(mods).Where(d => File.Exists(Path.Combine(d, "modinfo.json"))).OrderBy(d => d, StringComparer.Ordinal).ToArray() : Array.Empty<string>();
    }
}
