// Vanity's jobs, run as the start runs them: hotkey, dialog, switches, the player's shape as each client
// builds it, the server's mask and the config sync between players.
using HarmonyLib;
using Newtonsoft.Json;
using Vanity;
using System.Reflection;
using Vanity.Gui;
using Vanity.System;
using Vanity.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Xunit;

/// <summary>
/// Each test starts its own game with using, so the game is disposed when the test ends.
/// </summary>
public class VanityTests
{
    /// <summary>
    /// Without a server mask, Host.DataFolder gets no file entries; with one, the mask is
    /// serialized into Vanity-Server.json first. With no mods named, only Vanity is loaded.
    /// serverLoads is passed on as given.
    /// </summary>
    static StandInGame Start(Dictionary<string, bool> serverMask = null, Func<string, bool> serverLoads = null, params string[] mods)
    {
        string dataPath = serverMask == null ? Host.DataFolder() : Host.DataFolder(("Vanity-Server.json", JsonConvert.SerializeObject(serverMask)));
        return StandInGame.Start(Host.Mods(mods.Length == 0 ? ["Vanity"] : mods), dataPath: dataPath, serverLoads: serverLoads);
    }

    /// <summary>
    /// V is pressed only when no dialog is open, so a second call while the options dialog is up
    /// does not toggle it shut. The switches come back in element order.
    /// </summary>
    static List<GuiElementSwitch> OpenOptions(ClientMain client)
    {
        if (!client.ClientApi.Gui.OpenedGuis.Any()) Assert.True(client.KeyDown(GlKeys.V));
        return client.OpenDialogElements().OfType<GuiElementSwitch>().ToList();
    }

    /// <summary>Clicks the switch that follows the label with that text.</summary>
    static void ClickSwitch(ClientMain client, string label)
    {
        // Called only to make sure the dialog is open; its switch list is not used because the
        // label search needs every element, labels included.
        OpenOptions(client);
        var elements = client.OpenDialogElements();
        // The switch is taken to be the element right after its label; if no label matches,
        // FindIndex gives -1 and the click lands on element 0.
        int labelIndex = elements.FindIndex(e => e is GuiElementStaticText t && t.Text == label);
        client.ClickElement(labelIndex + 1);
    }

    /// <summary>
    /// The player is found among those the viewer knows, so this reads that viewer's own
    /// tesselation of the player; First throws if the name is not online for that viewer.
    /// </summary>
    static List<string> ShapeOf(ClientMain viewer, string playerName) =>
        viewer.AllOnlinePlayers.First(p => ((ClientPlayer)p).PlayerName == playerName).Entity.TesselatedShape.ElementNames().ToList();

    [Fact]
    public void HotkeyOpensOptionsWithSixteenSwitchesInThreeColumns()
    {
        using var game = Start();
        // Startup must have logged no error and no exception before patches and dialogs are
        // checked.
        Assert.DoesNotContain(game.Lines, l => l.Contains("[Error]") || l.Contains("threw"));
        // addGearToShape, both OnTesselation, reloadSkin, OnGuiOpened and OnGuiClosed
        Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("vanity")));

        var switches = OpenOptions(game.Client);
        Assert.IsType<GuiDialogVanityOptions>(Assert.Single(game.Client.ClientApi.Gui.OpenedGuis));
        Assert.Equal(16, switches.Count);
        // Three distinct render X positions put the sixteen switches in three columns.
        Assert.Equal(3, switches.Select(s => s.Bounds.renderX).Distinct().Count());
        // With no saved config and no server mask, every switch starts on and clickable.
        Assert.All(switches, s => Assert.True(s.On && s.Enabled));

        // A second V closes the dialog that the first one opened.
        game.Client.KeyDown(GlKeys.V);
        Assert.Empty(game.Client.ClientApi.Gui.OpenedGuis);
    }

    [Fact]
    public void SwitchHidesGearThroughThePatchedGameMethods()
    {
        using var game = Start();
        Assert.Contains("BodyArmor", ShapeOf(game.Client, "Player1"));
        // Each click turns one switch off; Head and Shirt are the ones the hat and shirt checks
        // below depend on.
        foreach (string label in new[] { "Body armor", "Backpack", "Head", "Shirt" }) ClickSwitch(game.Client, label);

        // The clicks are already saved in Vanity.json under ModConfig, keyed by gear type;
        // ArmorHead stays true, so the Head label is not that type.
        var config = JsonConvert.DeserializeObject<Dictionary<EnumGearType, bool>>(File.ReadAllText(Path.Combine(GamePaths.ModConfig, "Vanity.json")));
        Assert.False(config[EnumGearType.ArmorBody]);
        Assert.True(config[EnumGearType.ArmorHead]);

        var shape = ShapeOf(game.Client, "Player1");
        Assert.DoesNotContain("BodyArmor", shape);   // addGearToShape
        Assert.DoesNotContain("Backpack", shape);    // EntityBehaviorPlayerInventory.OnTesselation
        Assert.DoesNotContain("StrawHat", shape);
        Assert.Contains("Hair", shape);              // the hidden hat no longer covers the hair
        Assert.Contains("Boots", shape);
        var skin = game.Client.player.Entity.GetBehavior<EntityBehaviorTexturedClothing>().SkinTextureLayers;
        Assert.DoesNotContain("game:entity/humanoid/clothes/linenshirt", skin);   // reloadSkin
        Assert.Contains("game:entity/humanoid/clothes/trousers", skin);

        // The character dialog shows the player's own gear while it is open.
        game.Client.OpenCharacterDialog();
        // While the character dialog is open, the player's own shape includes the hidden body
        // armor again.
        Assert.Contains("BodyArmor", ShapeOf(game.Client, "Player1"));
        game.Client.KeyDown(GlKeys.Escape);
        game.Client.KeyDown(GlKeys.Escape);
        // After two Escape presses the armor is hidden once more.
        Assert.DoesNotContain("BodyArmor", ShapeOf(game.Client, "Player1"));
    }

    [Fact]
    public void PlayerModelLibHookHidesGear()
    {
        using var game = Start(mods: ["PlayerModelLib", "Vanity"]);
        // A patched method named RemoveHiddenElements must exist once PlayerModelLib is loaded
        // next to Vanity.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "RemoveHiddenElements");
        foreach (string label in new[] { "Body armor", "Backpack", "Head" }) ClickSwitch(game.Client, label);

        var shape = ShapeOf(game.Client, "Player1");
        Assert.DoesNotContain("BodyArmor", shape);
        Assert.DoesNotContain("Backpack", shape);
        Assert.DoesNotContain("StrawHat", shape);
        Assert.Contains("Hair", shape);             // RemoveHiddenElements skips the hidden hat
    }

    [Fact]
    public void JoiningPlayerGetsConfigsAndLaterEntries()
    {
        using var game = Start();
        // Body armor is hidden before Bob joins, so Bob must receive Player1's config on joining,
        // not as a later entry.
        ClickSwitch(game.Client, "Body armor");
        var bob = game.JoinPlayer("Bob");

        Assert.DoesNotContain("BodyArmor", ShapeOf(bob, "Player1"));
        Assert.Contains("Backpack", ShapeOf(bob, "Player1"));
        Assert.Contains("BodyArmor", ShapeOf(bob, "Bob"));   // Bob's own choices are his

        // A later switch reaches Bob as an entry, and Bob's own switches stay his.
        ClickSwitch(game.Client, "Backpack");
        Assert.DoesNotContain("Backpack", ShapeOf(bob, "Player1"));
        ClickSwitch(bob, "Shoes");
        // Bob's Shoes switch hides boots on Bob as Player1 sees him, while Player1's own boots
        // stay.
        Assert.DoesNotContain("Boots", ShapeOf(game.Client, "Bob"));
        Assert.Contains("Boots", ShapeOf(game.Client, "Player1"));
    }

    [Fact]
    public void ServerMaskDisablesSwitchesAndRefusesEntries()
    {
        // Keys are enum names, as in the server file; every type is allowed except ArmorBody.
        var mask = Enum.GetValues<EnumGearType>().ToDictionary(t => t.ToString(), t => t != EnumGearType.ArmorBody);
        using var game = Start(mask.ToDictionary(p => p.Key, p => p.Value));
        var bob = game.JoinPlayer("Bob");

        var switches = OpenOptions(game.Client);
        // Only the switch of the one masked type is disabled.
        Assert.Single(switches, s => !s.Enabled);
        ClickSwitch(game.Client, "Body armor");
        // Clicking the disabled switch changes nothing: every switch stays on.
        Assert.All(switches, s => Assert.True(s.On));

        // Sent past the disabled switch: the client still draws it, and the server drops the entry,
        // so Bob's copy of Player1's config keeps it visible.
        game.Client.ClientApi.Activate();
        // Activate chooses which client the static VanitySystem.Client refers to: Player1's here,
        // Bob's further down.
        VanitySystem.Client.SetGearVisible(EnumGearType.ArmorBody, false);
        // Pump lets the entry reach the server and, if passed on, Bob before the checks.
        game.Pump();
        Assert.Contains("BodyArmor", ShapeOf(game.Client, "Player1"));
        bob.ClientApi.Activate();
        // Bob's copies of other players' configs are read by reflection from the private
        // playerConfigs field, keyed by player uid.
        var bobsConfigs = (Dictionary<string, VanityConfig>)typeof(VanitySystemClient)
            .GetField("playerConfigs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(VanitySystem.Client);
        Assert.True(bobsConfigs["uid-Player1"].IsGearVisible(EnumGearType.ArmorBody));
    }

    [Fact]
    public void ConfigFilesLackingAGearTypeStillWork()
    {
        // Both files were written before Waist existed; Player1's file names two types only.
        var mask = Enum.GetValues<EnumGearType>().Where(t => t != EnumGearType.Waist).ToDictionary(t => t.ToString(), t => true);
        // The server mask omits Waist, and Player1's file names only ArmorBody and Waist; loading
        // must cope with types a file leaves out.
        string dataPath = Host.DataFolder(("Vanity-Server.json", JsonConvert.SerializeObject(mask)), ("Vanity.json", "{ \"ArmorBody\": false, \"Waist\": false }"));
        using var game = StandInGame.Start(Host.Mods("Vanity"), dataPath: dataPath);
        var bob = game.JoinPlayer("Bob");
        Assert.DoesNotContain("BodyArmor", ShapeOf(bob, "Player1"));
        Assert.Contains("Backpack", ShapeOf(bob, "Player1"));
        // A mask that omits Waist disables no switch.
        Assert.All(OpenOptions(game.Client), s => Assert.True(s.Enabled));
    }

    [Fact]
    public void WithoutTheModOnTheServerEverythingMayBeHidden()
    {
        var mask = Enum.GetValues<EnumGearType>().ToDictionary(t => t.ToString(), t => false);
        // The server does not load vanity, so the mask that would disable every switch never takes
        // effect.
        using var game = Start(mask, serverLoads: id => id != "vanity");
        // The client then posts the servermissingvanity message to chat and leaves every switch
        // enabled.
        Assert.Contains(game.Client.ChatLines, l => l == Lang.Get("vanity:servermissingvanity"));
        Assert.All(OpenOptions(game.Client), s => Assert.True(s.Enabled));
        ClickSwitch(game.Client, "Body armor");
        Assert.DoesNotContain("BodyArmor", ShapeOf(game.Client, "Player1"));
    }

    [Fact]
    public void UnreadableConfigIsReplacedWithDefaults()
    {
        // The JSON stops mid-object, so it cannot be parsed.
        string dataPath = Host.DataFolder(("Vanity.json", "{ \"Head\": "));
        using var game = StandInGame.Start(Host.Mods("Vanity"), dataPath: dataPath);
        // The failure is logged, and the file is then rewritten with sixteen entries set true.
        Assert.Contains(game.Lines, l => l.Contains("Failed to load config 'Vanity.json'"));
        var config = JsonConvert.DeserializeObject<Dictionary<EnumGearType, bool>>(File.ReadAllText(Path.Combine(dataPath, "ModConfig", "Vanity.json")));
        Assert.Equal(16, config.Count(pair => pair.Value));
    }
}
