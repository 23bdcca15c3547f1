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

/// <summary>
/// Runs IxviBex inside StandInGame and checks its settings paths: the config file and presets, the
/// .evvirix commands, the F8 dialog and its pages, and the shader registry's capacity. Tests drive
/// the dialog by reading its elements in order, finding one by its label, and clicking it by index
/// or by screen point. They read settings back by saving to ixvibex.json and parsing the JSON, so
/// each check sees the config that the features read.
/// </summary>
public class IxviBexTests
{
    /// <summary>Starts the game with IxviBex (and the given extra mod folders); <paramref name="config"/> is written as ixvibex.json first.</summary>
    static StandInGame Start(string config = null, params string[] extraMods)
    {
        // With no config, the data folder holds no ixvibex.json, and settings fall back to the
        // default preset.
        string data = config == null ? Host.DataFolder() : Host.DataFolder(("ixvibex.json", config));
        return StandInGame.Start(Host.Mods("IxviBex").Concat(extraMods), dataPath: data);
    }

    static JObject SavedConfig(StandInGame game)
    {
        // Saving first means the file read next reflects the settings held in memory, including
        // changes made in the dialog.
        game.ClientCommand(".evvirix save");
        return JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
    }

    static List<GuiElement> Elements(StandInGame game) => game.Client.OpenDialogElements();

    /// <summary>What an element reads: a text's or a button's text, else its kind.</summary>
    static string Label(GuiElement e) => e switch
    {
        GuiElementStaticText t => t.Text,
        GuiElementDynamicText t => t.Text,
        GuiElementTextButton b => "[" + b.Text + "]",
        _ => e.GetType().Name,
    };

    /// <summary>
    /// Button texts are bracketed, so a label such as "Reset" never matches the "[Reset]" button.
    /// </summary>
    static List<string> Labels(StandInGame game) => Elements(game).Select(Label).ToList();

    /// <summary>Clicks the first open-dialog element of type T after the text element that reads <paramref name="label"/>.</summary>
    static void ClickAfter<T>(StandInGame game, string label) where T : GuiElement
    {
        var all = Elements(game);
        int at = all.FindIndex(e => Label(e) == label);
        Assert.True(at >= 0, "no element " + label);
        // FindIndex starting at the label's own index finds the nearest element of type T at or
        // after it. ClickElement must report that the click was taken.
        Assert.True(game.Client.ClickElement(all.FindIndex(at, e => e is T)));
    }

    static void ClickButton(StandInGame game, string text)
        => game.Client.ClickElement(Labels(game).IndexOf("[" + text + "]"));

    internal static void OpenTab(StandInGame game, string name)
    {
        var strip = Elements(game).OfType<GuiElementVerticalTabs>().First();
        // The strip is clicked at the tab's centre, the same way a mouse click would reach it.
        var (x, y) = strip.TabCentre(Array.FindIndex(strip.tabs, t => t.Name == name));
        game.Client.ClickAt(x, y);
        // The title bar changes to "IxviBex - " plus the tab name only once that tab is open.
        Assert.Equal("IxviBex - " + name, Elements(game).OfType<GuiElementDialogTitleBar>().First().Text);
    }

    [Fact]
    public void ConfigComesFromOwnFileElseFromTheDefaultPreset()
    {
        using (var game = Start())
        {
            // Defaults come from the preset: SubSurface strength 1.30 and world fog off.
            Assert.StartsWith("Reloaded: SubSurface=1.30 | WorldFog=False", game.ClientCommand(".evvirix reload"));
        }
        using (var game = Start("{ \"WorldFog\": { \"Enabled\": true }, \"SubSurface\": { \"Strength\": 2.5 } }"))
        {
            // Values in the file override the preset, and strength 2.5 prints with two decimals.
            Assert.StartsWith("Reloaded: SubSurface=2.50 | WorldFog=True", game.ClientCommand(".evvirix reload"));
        }
    }

    [Fact]
    public void SaveCommandWritesTheConfigFile()
    {
        using var game = Start();
        Assert.Equal("Config Saved.", game.ClientCommand(".evvirix save"));
        Assert.Contains("[IxviBex] Settings Saved.", game.Client.ChatLines);
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
        // A save with no changes writes the defaults, including world fog off.
        Assert.False((bool)saved["WorldFog"]["Enabled"]);
    }

    [Fact]
    public void F8AndGuiCommandToggleTheSettingsMenu()
    {
        using var game = Start();
        Assert.True(game.Client.KeyDown(GlKeys.F8));
        Assert.Single(game.Client.ClientApi.Gui.OpenedGuis);
        // "What's new" is on the dashboard, the page the menu opens on.
        Assert.Contains("What's new", Labels(game));
        // The command and F8 toggle the same dialog, so either one closes what the other opened.
        Assert.Equal("GUI toggled.", game.ClientCommand(".evvirix gui"));
        Assert.Empty(game.Client.ClientApi.Gui.OpenedGuis);
        game.ClientCommand(".evvirix gui");
        Assert.Single(game.Client.ClientApi.Gui.OpenedGuis);
        game.Client.KeyDown(GlKeys.F8);
        Assert.Empty(game.Client.ClientApi.Gui.OpenedGuis);
    }

    [Fact]
    public void PresetCardAppliesThePresetToEveryPage()
    {
        using var game = Start();
        game.Client.KeyDown(GlKeys.F8);
        var before = Labels(game);
        // On a card, the "Active" label comes right after the preset's name.
        Assert.Equal("Active", before[before.IndexOf("Default") + 1]);

        // A preset card is its click area, then its name.
        var cards = Elements(game);
        int name = cards.FindIndex(e => Label(e) == "Performance only");
        // FindLastIndex searching backward from the name finds the card's click area, which comes
        // just before it.
        game.Client.ClickElement(cards.FindLastIndex(name, e => e is IxviBex.Gui.Utils.ClickArea));
        var after = Labels(game);
        Assert.Equal("Active", after[after.IndexOf("Performance only") + 1]);

        // The page shows the preset's value, and the config the features read holds it.
        OpenTab(game, "VolumetricFog");
        // The page shows the switch off under the chosen preset, while the default preset leaves
        // it on.
        Assert.False(Elements(game).OfType<GuiElementSwitch>().First().On);
        var saved = SavedConfig(game);
        Assert.False((bool)saved["VolumetricFog"]["Enabled"]);
        Assert.True((bool)saved["Gtao"]["Enabled"]);
    }

    [Fact]
    public void RowChangesReachTheConfigAndResetSaveButtonsWork()
    {
        using var game = Start();
        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "Bloom");
        ClickAfter<GuiElementSlider>(game, "Intensity");
        float changed = (float)SavedConfig(game)["Bloom"]["Intensity"];
        // A slider click must move the value away from 0.6 by more than 3 decimals' worth.
        Assert.NotEqual(0.6f, changed, 3);

        ClickButton(game, "Reset");
        Assert.Equal(0.6f, (float)SavedConfig(game)["Bloom"]["Intensity"], 3);

        // Bloom is changed again so that Reset All below has a changed value to restore.
        ClickAfter<GuiElementSlider>(game, "Intensity");
        OpenTab(game, "WorldFog");
        ClickAfter<GuiElementSwitch>(game, "Enabled");
        var saved = SavedConfig(game);
        Assert.True((bool)saved["WorldFog"]["Enabled"]);
        // Turning world fog on switches volumetric fog off.
        Assert.False((bool)saved["VolumetricFog"]["Enabled"]);

        // Deleting the file means that the file read below can only have been written by the Save
        // button.
        File.Delete(Path.Combine(GamePaths.ModConfig, "ixvibex.json"));
        ClickButton(game, "Reset All");
        ClickButton(game, "Save");
        saved = JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
        // Reset All brings world fog back to off and Bloom intensity back to 0.6.
        Assert.False((bool)saved["WorldFog"]["Enabled"]);
        Assert.Equal(0.6f, (float)saved["Bloom"]["Intensity"], 3);
    }

    [Fact]
    public void VolumetricFogSwitchShowsTheConfigAndTurnsOnAndOff()
    {
        using var game = Start();
        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "VolumetricFog");
        // Under the default preset the fog switch starts on; each click then flips the saved
        // value.
        Assert.True(Elements(game).OfType<GuiElementSwitch>().First().On);
        ClickAfter<GuiElementSwitch>(game, "Enabled");
        Assert.False((bool)SavedConfig(game)["VolumetricFog"]["Enabled"]);
        ClickAfter<GuiElementSwitch>(game, "Enabled");
        Assert.True((bool)SavedConfig(game)["VolumetricFog"]["Enabled"]);
    }

    [Fact]
    public void TheWheelScrollsALongPageSoItsLastRowCanBeChanged()
    {
        using var game = Start();
        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "VolumetricFog");
        var dialog = game.Client.ClientApi.Gui.OpenedGuis.Single().Composers.Values.Single().Bounds;
        var saturation = Elements(game).OfType<GuiElementSlider>().Last();
        // Before scrolling, the page's last slider lies outside the dialog's bounds.
        Assert.False(dialog.PointInside(saturation.Bounds.renderX, saturation.Bounds.renderY));

        // Over a row's label, not a slider: the page scrolls to its end.
        var label = Elements(game).First(e => Label(e) == "Brightness").Bounds;
        // Scrolling by -100 over a label, 5 pixels into it, moves the page to its end; the wheel
        // must report that it was handled.
        Assert.True(game.Client.MouseWheel((int)label.renderX + 5, (int)label.renderY + 5, -100));
        // Afterwards the slider's bottom edge lies inside the dialog.
        Assert.True(dialog.PointInside(saturation.Bounds.renderX, saturation.Bounds.renderY + saturation.Bounds.OuterHeight));

        Assert.True(game.Client.ClickElement(Elements(game).IndexOf(saturation)));
        ClickAfter<GuiElementSwitch>(game, "Room fog");
        ClickButton(game, "Save");
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "ixvibex.json")));
        // The saved value is the slider's value divided by 2, and it must differ from 8 to show
        // the click changed it.
        Assert.Equal(saturation.GetValue() / 2f, (float)saved["VolumetricFog"]["ColoredGlassSaturation"]);
        Assert.NotEqual(8f, (float)saved["VolumetricFog"]["ColoredGlassSaturation"]);
        Assert.False((bool)saved["VolumetricFog"]["RoomColoredGlass"]);
    }

    [Fact]
    public void ARowOfTheOpenModeDropDownBelowThePagesLastRowIsChosenByAClick()
    {
        using var game = Start();
        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "Water Ripples");
        var mode = Elements(game).OfType<GuiElementDropDown>().Single();
        game.Client.ClickElement(Elements(game).IndexOf(mode));
        // RowCentre(1) is the centre of the dropdown's second row, which lies below the page's
        // last row.
        var (x, y) = mode.RowCentre(1);
        Assert.True(game.Client.ClickAt(x, y));
        // Choosing that row saves the mode as "Ssr".
        Assert.Equal("Ssr", (string)SavedConfig(game)["WaterRipples"]["Mode"]);
    }

    [Fact]
    public void ShaderSlotCapacityIsRaised()
    {
        using var game = Start();
        // Reads the private static array of ShaderRegistry through reflection; its length is the
        // number of program slots.
        var programs = (Array)typeof(ShaderRegistry).GetField("shaderPrograms", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(programs.Length >= 1024);
    }

    [Fact]
    public void ConflictReportWritesItsLogAndTheStatusPageCopiesIt()
    {
        using var game = Start();
        // The conflict log is written during start, before the menu is opened.
        string log = Path.Combine(GamePaths.DataPath, "IxviBexLogs", "conflicts.log");
        Assert.True(File.Exists(log));

        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "Status");
        Assert.Contains("IxviBex found no conflicts.", Labels(game));
        ClickButton(game, "Copy to Clipboard");
        // Both texts are trimmed before comparing, so trailing whitespace and newlines do not
        // count.
        Assert.Equal(File.ReadAllText(log).Trim(), game.Client.Input.ClipboardText.Trim());
    }

    [Fact]
    public void AnotherModsCopyOfAVendoredShaderIsReportedAsAConflict()
    {
        // The other mod carries version 2.0.0, which the log is expected to print after its name.
        string other = Host.ContentMod("{ \"type\": \"content\", \"modid\": \"othershaders\", \"name\": \"Other Shaders\", \"version\": \"2.0.0\" }",
            ("game/shaders/chunkopaque.fsh", "#version 330 core\nvoid main() { }\n"),
            // Its final composition lacks the uniforms Bloom needs.
            ("game/shaders/final.fsh", "#version 330 core\nuniform sampler2D primaryScene;\nout vec4 outColor;\nvoid main() { outColor = texture(primaryScene, vec2(0.5)); }\n"));

        using var game = Start(null, other);
        string log = File.ReadAllText(Path.Combine(GamePaths.DataPath, "IxviBexLogs", "conflicts.log"));
        Assert.Contains("chunkopaque.fsh", log);
        // The log gives the file, then the mod's name and version, and on the next indented line
        // "off:" followed by the features turned off, starting with Bloom.
        Assert.Matches(@"final\.fsh +Other Shaders 2\.0\.0\r?\n +off: Bloom,", log);
        game.Client.KeyDown(GlKeys.F8);
        OpenTab(game, "Status");
        var labels = Labels(game);
        Assert.DoesNotContain("IxviBex found no conflicts.", labels);
        // The status page shows the same report as labels: the line right after "final.fsh" lists
        // "Off: Bloom,".
        Assert.Contains("Off: Bloom,", labels[labels.IndexOf("final.fsh") + 1]);
    }
}
