// IxviBex's jobs, run through the mod as the start loads it: config and presets, the .evvirix commands,
// the F8 settings menu (dashboard, status, feature pages, Reset/Reset All/Save), the shader-slot capacity
// and the conflict report.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Xunit;

public class IxviBexTests
{
    /// <summary>Starts the game with IxviBex (and the given extra mod folders); <paramref name="config"/> is written as ixvibex.json first.</summary>
    static StandInGame Start(string config = null, params string[] extraMods)
    {
        string data = Path.Combine(Path.GetTempPath(), "ix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        if (config != null) File.WriteAllText(Path.Combine(data, "ModConfig", "ixvibex.json"), config);
        return StandInGame.Start(Host.Mods("IxviBex").Concat(extraMods), dataPath: data);
    }

    static JObject SavedConfig(StandInGame game)
    {
        game.ClientCommand(".evvirix save");
        return JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
    }

    static List<(GuiDialog Dialog, GuiElement Element)> Elements(StandInGame game) => game.Client.OpenDialogElements();

    /// <summary>Clicks the first open-dialog element of type T after the text element that reads <paramref name="label"/>.</summary>
    static void ClickAfter<T>(StandInGame game, string label) where T : GuiElement
    {
        var all = Elements(game);
        int at = all.FindIndex(e => e.Element.Describe() == "Text \"" + label + "\"");
        Assert.True(at >= 0, "no element " + label);
        game.Client.ClickElement(all.FindIndex(at, e => e.Element is T));
    }

    static void ClickButton(StandInGame game, string text)
        => game.Client.ClickElement(Elements(game).FindIndex(e => e.Element.Describe() == "Button \"" + text + "\""));

    static void OpenTab(StandInGame game, string name)
    {
        var all = Elements(game);
        int strip = all.FindIndex(e => e.Element is GuiElementVerticalTabs);
        var tabs = ((GuiElementVerticalTabs)all[strip].Element).tabs;
        game.Client.ClickElement(strip, Array.FindIndex(tabs, t => t.Name == name));
        Assert.Contains("IxviBex - " + name, Elements(game).Select(e => e.Element.Describe()).First(d => d.StartsWith("Title")));
    }

    [Fact]
    public void ConfigComesFromOwnFileElseFromTheDefaultPreset()
    {
        using (var game = Start())
        {
            Assert.StartsWith("Reloaded: SubSurface=1.30 | WorldFog=False", game.ClientCommand(".evvirix reload"));
        }
        using (var game = Start("{ \"WorldFog\": { \"Enabled\": true }, \"SubSurface\": { \"Strength\": 2.5 } }"))
        {
            Assert.StartsWith("Reloaded: SubSurface=2.50 | WorldFog=True", game.ClientCommand(".evvirix reload"));
        }
    }

    [Fact]
    public void SaveAndReloadCommands()
    {
        using var game = Start();
        Assert.Equal("Config Saved.", game.ClientCommand(".evvirix save"));
        Assert.Contains("[IxviBex] Settings Saved.", game.Client.ChatLines);
        string path = Path.Combine(GamePaths.ModConfig, "ixvibex.json");
        var saved = JObject.Parse(File.ReadAllText(path));
        Assert.False((bool)saved["WorldFog"]["Enabled"]);

        saved["WorldFog"]["Enabled"] = true;
        File.WriteAllText(path, saved.ToString());
        Assert.Contains("WorldFog=True", game.ClientCommand(".evvirix reload"));
    }

    [Fact]
    public void F8AndGuiCommandToggleTheSettingsMenu()
    {
        using var game = Start();
        Assert.True(game.Client.PressKey(GlKeys.F8));
        Assert.Single(game.Client.GuiApi.OpenedGuis);
        Assert.Contains(Elements(game), e => e.Element.Describe() == "Text \"What's new\"");
        Assert.Equal("GUI toggled.", game.ClientCommand(".evvirix gui"));
        Assert.Empty(game.Client.GuiApi.OpenedGuis);
        game.ClientCommand(".evvirix gui");
        Assert.Single(game.Client.GuiApi.OpenedGuis);
        game.Client.PressKey(GlKeys.F8);
        Assert.Empty(game.Client.GuiApi.OpenedGuis);
    }

    [Fact]
    public void PresetCardAppliesThePresetToEveryPage()
    {
        using var game = Start();
        game.Client.PressKey(GlKeys.F8);
        var before = Elements(game).Select(e => e.Element.Describe()).ToList();
        Assert.Equal("Text \"Active\"", before[before.IndexOf("Text \"Default\"") + 1]);

        // A preset card is its click area, then its name.
        var cards = Elements(game);
        int name = cards.FindIndex(e => e.Element.Describe() == "Text \"Performance only\"");
        game.Client.ClickElement(cards.FindLastIndex(name, e => e.Element is IxviBex.Gui.Utils.ClickArea));
        var after = Elements(game).Select(e => e.Element.Describe()).ToList();
        Assert.Equal("Text \"Active\"", after[after.IndexOf("Text \"Performance only\"") + 1]);

        // The page shows the preset's value, and the config the features read holds it.
        OpenTab(game, "VolumetricFog");
        Assert.Equal("Switch off", Elements(game).Select(e => e.Element.Describe()).First(d => d.StartsWith("Switch")));
        var saved = SavedConfig(game);
        Assert.False((bool)saved["VolumetricFog"]["Enabled"]);
        Assert.True((bool)saved["Gtao"]["Enabled"]);
    }

    [Fact]
    public void RowChangesReachTheConfigAndResetSaveButtonsWork()
    {
        using var game = Start();
        game.Client.PressKey(GlKeys.F8);
        OpenTab(game, "Bloom");
        ClickAfter<GuiElementSlider>(game, "Intensity");
        float changed = (float)SavedConfig(game)["Bloom"]["Intensity"];
        Assert.NotEqual(0.6f, changed, 3);

        ClickButton(game, "Reset");
        Assert.Equal(0.6f, (float)SavedConfig(game)["Bloom"]["Intensity"], 3);

        ClickAfter<GuiElementSlider>(game, "Intensity");
        OpenTab(game, "WorldFog");
        ClickAfter<GuiElementSwitch>(game, "Enabled");
        var saved = SavedConfig(game);
        Assert.True((bool)saved["WorldFog"]["Enabled"]);
        // Turning world fog on switches volumetric fog off.
        Assert.False((bool)saved["VolumetricFog"]["Enabled"]);

        File.Delete(Path.Combine(GamePaths.ModConfig, "ixvibex.json"));
        ClickButton(game, "Reset All");
        ClickButton(game, "Save");
        saved = JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
        Assert.False((bool)saved["WorldFog"]["Enabled"]);
        Assert.Equal(0.6f, (float)saved["Bloom"]["Intensity"], 3);
    }

    [Fact]
    public void ShaderSlotCapacityIsRaised()
    {
        using var game = Start();
        var programs = (Array)typeof(ShaderRegistry).GetField("shaderPrograms", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(programs.Length >= 1024);
    }

    [Fact]
    public void ConflictReportWritesItsLogAndTheStatusPageCopiesIt()
    {
        using var game = Start();
        string log = Path.Combine(GamePaths.DataPath, "IxviBexLogs", "conflicts.log");
        Assert.True(File.Exists(log));

        game.Client.PressKey(GlKeys.F8);
        OpenTab(game, "Status");
        Assert.Contains(Elements(game), e => e.Element.Describe() == "Text \"IxviBex found no conflicts.\"");
        ClickButton(game, "Copy to Clipboard");
        Assert.Equal(File.ReadAllText(log).Trim(), game.Client.Input.ClipboardText.Trim());
    }

    [Fact]
    public void AnotherModsCopyOfAVendoredShaderIsReportedAsAConflict()
    {
        string other = Path.Combine(Path.GetTempPath(), "ix-other-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(other, "assets", "game", "shaders"));
        File.WriteAllText(Path.Combine(other, "modinfo.json"), "{ \"type\": \"content\", \"modid\": \"othershaders\", \"name\": \"Other Shaders\", \"version\": \"2.0.0\" }");
        File.WriteAllText(Path.Combine(other, "assets", "game", "shaders", "chunkopaque.fsh"), "#version 330 core\nvoid main() { }\n");

        using var game = Start(null, other);
        Assert.Contains("chunkopaque.fsh", File.ReadAllText(Path.Combine(GamePaths.DataPath, "IxviBexLogs", "conflicts.log")));
        game.Client.PressKey(GlKeys.F8);
        OpenTab(game, "Status");
        Assert.DoesNotContain(Elements(game), e => e.Element.Describe() == "Text \"IxviBex found no conflicts.\"");
    }
}
