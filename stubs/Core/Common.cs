// The game's stand-in (not the game): mods, mod systems, the core API, logging and assets.
using Newtonsoft.Json;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

[Flags]
public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

public abstract partial class ModSystem
{
    public Mod Mod { get; internal set; }
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual bool ShouldLoad(ICoreAPI api) => ShouldLoad(api.Side);
    public virtual double ExecuteOrder() => 0.1;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsLoaded(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void StartServerSide(Server.ICoreServerAPI api) { }
    public virtual void StartClientSide(Client.ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

public partial class ModInfo
{
    [JsonProperty("type")] public string Type { get; set; } = "code";
    [JsonProperty("modid")] public string ModID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("version")] public string Version { get; set; } = "1.0.0";
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("side")] public EnumAppSide Side { get; set; } = EnumAppSide.Universal;
}

public partial class Mod
{
    public ModInfo Info { get; internal set; }
    /// <summary>The mod's folder name.</summary>
    public string FileName { get; internal set; }
    public string SourcePath { get; internal set; }
    public ILogger Logger { get; internal set; }
    public IReadOnlyCollection<ModSystem> Systems => systems;
    internal List<ModSystem> systems = new();
    internal List<System.Reflection.Assembly> assemblies = new();
}

public enum EnumLogType { Chat, Event, Build, VerboseDebug, Debug, Notification, Warning, Error, Fatal }

public delegate void LogEntryDelegate(EnumLogType logType, string message, params object[] args);

public partial interface ILogger
{
    event LogEntryDelegate EntryAdded;
    void Log(EnumLogType logType, string format, params object[] args);
    void Event(string format, params object[] args);
    void VerboseDebug(string format, params object[] args);
    void Debug(string format, params object[] args);
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
    void Error(Exception e);
}

/// <summary>Formats each entry as "[Side Level] text", hands it to a sink and raises EntryAdded.</summary>
public partial class Logger : ILogger
{
    readonly string side;
    readonly Action<string> sink;
    readonly Logger root;
    readonly string prefix;
    event LogEntryDelegate entryAdded;

    public Logger(string side, Action<string> sink) { this.side = side; this.sink = sink; }
    Logger(Logger root, string prefix) { this.root = root; this.prefix = prefix; side = root.side; sink = root.sink; }
    /// <summary>A logger whose lines start with the prefix; its entries reach the root's listeners.</summary>
    public Logger WithPrefix(string prefix) => new Logger(root ?? this, prefix);

    public event LogEntryDelegate EntryAdded
    {
        add { if (root != null) root.EntryAdded += value; else entryAdded += value; }
        remove { if (root != null) root.EntryAdded -= value; else entryAdded -= value; }
    }

    public void Log(EnumLogType logType, string format, params object[] args)
    {
        if (prefix != null) format = prefix + format;
        string text;
        try { text = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { text = format; }
        sink?.Invoke($"[{side} {logType}] {text}");
        (root ?? this).entryAdded?.Invoke(logType, format, args);
    }
    public void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
    public void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
    public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
    public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
    public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
    public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
    public void Error(Exception e) => Log(EnumLogType.Error, "{0}", e);
}

public partial interface IModLoader
{
    IEnumerable<Mod> Mods { get; }
    IEnumerable<ModSystem> Systems { get; }
    Mod GetMod(string modID);
    bool IsModEnabled(string modID);
    T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    ModSystem GetModSystem(string fullName);
}

public partial interface ICoreAPI
{
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IModLoader ModLoader { get; }
    IAssetManager Assets { get; }
    IEventAPI Event { get; }
    IWorldAccessor World { get; }
    IChatCommandApi ChatCommands { get; }
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
    string GetOrCreateDataPath(string foldername);
}

public partial class AssetLocation : IEquatable<AssetLocation>
{
    public const string DefaultDomain = "game";
    string domain;
    public string Domain { get => domain ?? DefaultDomain; set => domain = value?.ToLowerInvariant(); }
    public string Path { get; set; }

    public AssetLocation() { }
    public AssetLocation(string domainAndPath)
    {
        int colon = domainAndPath?.IndexOf(':') ?? -1;
        if (colon >= 0) { Domain = domainAndPath.Substring(0, colon); Path = domainAndPath.Substring(colon + 1).ToLowerInvariant(); }
        else Path = domainAndPath?.ToLowerInvariant();
    }
    public AssetLocation(string domain, string path) { Domain = domain; Path = path?.ToLowerInvariant(); }
    public static implicit operator AssetLocation(string s) => s == null ? null : new AssetLocation(s);
    public static AssetLocation Create(string domainAndPath, string defaultDomain = DefaultDomain)
        => domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);
    public AssetLocation Clone() => new AssetLocation(domain, Path);
    public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
    public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix)) Path += appendix; return this; }
    public string FirstCodePart() => Path?.Split('-')[0];
    public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
    public override bool Equals(object obj) => obj is AssetLocation a && Equals(a);
    public override int GetHashCode() => HashCode.Combine(Domain, Path);
    public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    public override string ToString() => Domain + ":" + Path;
}

public partial interface IAsset
{
    AssetLocation Location { get; }
    string Name { get; }
    byte[] Data { get; set; }
    string Origin { get; }
    string ToText();
    T ToObject<T>(JsonSerializerSettings settings = null);
}

public partial class Asset : IAsset
{
    public AssetLocation Location { get; }
    public string Name => System.IO.Path.GetFileName(Location.Path);
    public byte[] Data { get; set; }
    public string Origin { get; }
    public string FilePath { get; }
    public Asset(AssetLocation location, string filePath, string origin) { Location = location; FilePath = filePath; Origin = origin; }
    public string ToText() { Data ??= File.ReadAllBytes(FilePath); return System.Text.Encoding.UTF8.GetString(Data).TrimStart('\uFEFF'); }
    public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
}

public partial interface IAssetManager
{
    List<IAssetOrigin> Origins { get; }
    IAsset Get(AssetLocation location);
    T Get<T>(AssetLocation location);
    IAsset TryGet(AssetLocation location, bool loadAsset = true);
    IAsset TryGet(string location, bool loadAsset = true);
    bool Exists(AssetLocation location);
    List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
    Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null);
    List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null);
    int Reload(AssetLocation baseLocation);
}

/// <summary>Reads every loaded mod's assets/&lt;domain&gt;/... folder from disk.</summary>
public partial class AssetManager : IAssetManager
{
    readonly Dictionary<AssetLocation, Asset> assets = new();
    public List<IAssetOrigin> Origins { get; } = new();

    public void AddOrigin(string assetsFolder)
    {
        if (!Directory.Exists(assetsFolder)) return;
        Origins.Add(new Vintagestory.Common.FolderOrigin(assetsFolder));
        foreach (var domainDir in Directory.GetDirectories(assetsFolder))
        {
            string domain = System.IO.Path.GetFileName(domainDir).ToLowerInvariant();
            foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
            {
                var loc = new AssetLocation(domain, System.IO.Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                assets[loc] = new Asset(loc, file, assetsFolder);
            }
        }
    }

    public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new Exception("Asset " + location + " could not be found");
    public T Get<T>(AssetLocation location) => Get(location).ToObject<T>();
    public IAsset TryGet(AssetLocation location, bool loadAsset = true)
    {
        if (location == null || !assets.TryGetValue(location, out var a)) return null;
        if (loadAsset && a.Data == null) a.Data = File.ReadAllBytes(a.FilePath);
        return a;
    }
    public IAsset TryGet(string location, bool loadAsset = true) => TryGet(new AssetLocation(location), loadAsset);
    public bool Exists(AssetLocation location) => location != null && assets.ContainsKey(location);
    public List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null)
        => assets.Keys.Where(l => l.Path.StartsWith(fullPathBeginsWith) && (domain == null || l.Domain == domain)).OrderBy(l => l.ToString(), StringComparer.Ordinal).ToList();
    public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
        => GetLocations(pathBegins, domain).Select(l => TryGet(l, loadAsset)).ToList();
    public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null)
    {
        var result = new Dictionary<AssetLocation, T>();
        foreach (var asset in GetMany(pathBegins, domain))
        {
            try { result[asset.Location] = asset.ToObject<T>(); }
            catch (Exception e) { logger?.Error("Failed loading asset {0}: {1}", asset.Location, e.Message); }
        }
        return result;
    }
    public int Reload(AssetLocation baseLocation)
    {
        int n = 0;
        // Reload here only drops the cached bytes of the matching assets, so the next TryGet or
        // ToText reads each file again. Files added to or removed from disk since AddOrigin are
        // not picked up, unlike the game, whose Reload reads the assets again from its origins.
        foreach (var a in assets.Values.Where(a => a.Location.Domain == baseLocation.Domain && a.Location.Path.StartsWith(baseLocation.Path))) { a.Data = null; n++; }
        return n;
    }
}

public delegate bool ActionConsumable();
public delegate bool ActionBoolReturn();
public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, Datastructures.IAttribute data);
public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

public partial interface IEventAPI
{
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
    void UnregisterGameTickListener(long listenerId);
    long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null);
    void PushEvent(string eventName, Datastructures.IAttribute data = null);
    void EnqueueMainThreadTask(Action action, string code);
}

public partial interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
    string[] Privileges { get; }
    bool HasPrivilege(string privilegeCode);
}

public partial interface IWorldAccessor
{
    ICoreAPI Api { get; }
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    long ElapsedMilliseconds { get; }
    int Seed { get; }
    Random Rand { get; }
    IPlayer[] AllOnlinePlayers { get; }
    IPlayer[] AllPlayers { get; }
    IPlayer PlayerByUid(string playerUid);
    IBlockAccessor BlockAccessor { get; }
    IList<Block> Blocks { get; }
    Block GetBlock(int blockId);
    Block GetBlock(AssetLocation blockCode);
}

public partial class Block
{
    public int BlockId;
    public int Id { get => BlockId; set => BlockId = value; }
    public AssetLocation Code;
    /// <summary>Hue, saturation and brightness of the light the block gives off.</summary>
    public byte[] LightHsv = new byte[3];
    public int LightAbsorption;
    /// <summary>
    /// IsMissing is worked out from a null Code in this stub, while in the game it is a field that
    /// is set on its own and does not depend on Code.
    /// </summary>
    public bool IsMissing => Code == null;
    public override string ToString() => Code?.ToString() ?? "air";
}

public partial interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    Block GetBlock(int x, int y, int z);
    int GetBlockId(BlockPos pos);
    void SetBlock(int blockId, BlockPos pos);
}
