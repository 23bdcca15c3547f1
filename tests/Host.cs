// Test helpers: start the stand-in game with the built mod folders, as the start does.
using Vintagestory.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Host
{
    /// <summary>The built mod folders, all or those named (by folder name, e.g. "Vanity").</summary>
    public static string[] Mods(params string[] names)
        => StandInGame.DefaultModFolders().Where(d => names.Length == 0 || names.Contains(Path.GetFileName(d))).ToArray();

    public static StandInGame Start(params string[] modNames) => StandInGame.Start(Mods(modNames));

    /// <summary>A new data folder for the game, its ModConfig holding the given files (name, text).</summary>
    public static string DataFolder(params (string name, string text)[] modConfig)
    {
        string data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        foreach (var (name, text) in modConfig)
        {
            string path = Path.Combine(data, "ModConfig", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
        return data;
    }

    /// <summary>The land stream the tests use: a shore of the lake it drains into (15930 15967) first, so that the stream
    /// is pathed, then the column on the stream (15932 15970), which is returned.</summary>
    public static Vintagestory.API.Server.IServerChunk[] GenerateTheStream(StandInGame game)
    {
        game.GenerateChunkColumn(15930, 15967);
        return game.GenerateChunkColumn(15932, 15970);
    }

    /// <summary>A new content mod folder: its modinfo.json and the given assets (path under assets/, text).</summary>
    public static string ContentMod(string modinfo, params (string asset, string text)[] assets)
    {
        string folder = Path.Combine(Path.GetTempPath(), "standin-mod-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "modinfo.json"), modinfo);
        foreach (var (asset, text) in assets)
        {
            string path = Path.Combine(folder, "assets", asset);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
        return folder;
    }
}
