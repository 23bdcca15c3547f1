// The game's stand-in (not the game): finds mod folders and runs their mod systems in the game's order.
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Common;

/// <summary>A mod as found on disk: its modinfo.json, folder, assemblies and mod system types.</summary>
public partial class ModSource
{
    public ModInfo Info;
    public string Folder;
    public List<Assembly> Assemblies = new();
    public List<Type> SystemTypes = new();

    /// <summary>The built-in mod "game": the mod systems of the stand-in itself.</summary>
    public static ModSource BuiltIn()
    {
        var asm = typeof(ModSystem).Assembly;
        var src = new ModSource { Info = new ModInfo { ModID = "game", Name = "Game", Version = API.Config.GameVersion.ShortGameVersion }, Folder = null };
        src.Assemblies.Add(asm);
        src.SystemTypes.AddRange(SystemTypesOf(asm));
        return src;
    }

    /// <summary>Reads a mod folder the way the game does: modinfo.json, then every dll beside it.</summary>
    public static ModSource FromFolder(string folder)
    {
        var infoPath = Path.Combine(folder, "modinfo.json");
        if (!File.Exists(infoPath)) throw new FileNotFoundException("Mod folder has no modinfo.json", infoPath);
        var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(infoPath));
        if (string.IsNullOrEmpty(info.ModID)) throw new InvalidDataException("modinfo.json has no modid: " + infoPath);
        var src = new ModSource { Info = info, Folder = Path.GetFullPath(folder) };
        if (info.Type == "code")
        {
            foreach (var dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                var asm = LoadAssembly(dll);
                if (asm == null) continue;
                src.Assemblies.Add(asm);
                src.SystemTypes.AddRange(SystemTypesOf(asm));
            }
        }
        return src;
    }

    static IEnumerable<Type> SystemTypesOf(Assembly asm)
    {
        Type[] types;
        try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        return types.Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                    .OrderBy(t => t.FullName, StringComparer.Ordinal);
    }

    /// <summary>An assembly of that name that is already loaded (or that the running program references) is used as it is.</summary>
    static Assembly LoadAssembly(string path)
    {
        AssemblyName name;
        try { name = AssemblyName.GetAssemblyName(path); } catch (BadImageFormatException) { return null; }
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        if (loaded != null) return loaded;
        try { return Assembly.Load(name); } catch (FileNotFoundException) { } catch (FileLoadException) { }
        return Assembly.LoadFrom(path);
    }
}

public partial class ModLoader : IModLoader
{
    readonly ICoreAPI api;
    readonly List<Mod> mods = new();
    readonly List<ModSystem> systems = new();

    public IEnumerable<Mod> Mods => mods;
    public IEnumerable<ModSystem> Systems => systems;

    public ModLoader(ICoreAPI api, ILogger logger, IEnumerable<ModSource> sources)
    {
        this.api = api;
        var side = api.Side;
        foreach (var src in sources.Where(s => (s.Info.Side & side) != 0))
        {
            var mod = new Mod { Info = src.Info, FileName = src.Folder == null ? null : Path.GetFileName(src.Folder), SourcePath = src.Folder, Logger = ((Logger)logger).WithPrefix($"[{src.Info.ModID}] ") };
            mod.assemblies.AddRange(src.Assemblies);
            mods.Add(mod);
            foreach (var type in src.SystemTypes)
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                system.Mod = mod;
                mod.systems.Add(system);
            }
        }
        // ShouldLoad is asked once per side; the systems then run in ExecuteOrder (stable for equal orders).
        systems.AddRange(mods.SelectMany(m => m.systems).Where(s => s.ShouldLoad(api)).OrderBy(s => s.ExecuteOrder()));
    }

    public Mod GetMod(string modID) => mods.FirstOrDefault(m => m.Info.ModID == modID);
    public bool IsModEnabled(string modID) => GetMod(modID) != null;
    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        => (T)systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    public ModSystem GetModSystem(string fullName) => systems.FirstOrDefault(s => s.GetType().FullName == fullName);

    /// <summary>StartPre, Start, AssetsLoaded, AssetsFinalize, then the side's start, each over all systems in order.</summary>
    public void RunStart()
    {
        Each("StartPre", s => s.StartPre(api));
        Each("Start", s => s.Start(api));
        Each("AssetsLoaded", s => s.AssetsLoaded(api));
        Each("AssetsFinalize", s => s.AssetsFinalize(api));
        if (api is ICoreServerAPI sapi) Each("StartServerSide", s => s.StartServerSide(sapi));
        if (api is ICoreClientAPI capi) Each("StartClientSide", s => s.StartClientSide(capi));
        foreach (var s in systems.Where(s => s.Mod.Info.ModID != "game"))
            api.Logger.Notification("Started mod system {0} ({1})", s.GetType().FullName, s.Mod.Info.ModID);
    }

    public void DisposeAll() => Each("Dispose", s => s.Dispose());

    void Each(string step, Action<ModSystem> action)
    {
        foreach (var s in systems.ToList())
        {
            try { action(s); }
            catch (Exception e) { api.Logger.Error("Mod system {0} threw in {1}: {2}", s.GetType().FullName, step, e); }
        }
    }
}
