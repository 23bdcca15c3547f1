// DarkVision's jobs, run through the mod as the start loads it: config, sync, commands, the tick, the renderer, the patches, the API.
using DarkVision;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Xunit;

public class DarkVisionTests
{
    /// <summary>
    /// Expression-bodied, so the path is rebuilt from GamePaths.ModConfig on each access and
    /// follows whichever game the current test has started.
    /// </summary>
    static string ConfigPath => Path.Combine(GamePaths.ModConfig, "darkvision.yaml");

    /// <summary>Starts the game with DarkVision; <paramref name="prepare"/> may first write files into the mod config folder.</summary>
    static StandInGame Start(Action<string> prepare = null)
    {
        // Each test gets a fresh temporary data folder, so config files written by one test never
        // reach another.
        string data = Host.DataFolder();
        // The callback runs before the game starts, so files it writes are already there when
        // DarkVision loads its config.
        prepare?.Invoke(Path.Combine(data, "ModConfig"));
        return StandInGame.Start(Host.Mods("DarkVision"), dataPath: data);
    }

    /// <summary>
    /// Every config a test writes carries the version line that the freshly created file has (see
    /// the first test), so only the listed keys differ; Yaml("a: 1") gives "version: 7\na: 1\n".
    /// </summary>
    static string Yaml(params string[] lines) => string.Join("\n", lines.Prepend("version: 7")) + "\n";

    /// <summary>Rewrites the config file with a later write time, so both sides see an edit.</summary>
    static void EditConfig(params string[] lines)
    {
        string text = File.ReadAllText(ConfigPath);
        // The key is the text before the first colon and the value is the second piece, trimmed:
        // "exposure-lag: 3" sets key "exposure-lag" to "3" in the current file text through
        // ConfigTemplate.SetValueLine.
        foreach (var line in lines) text = ConfigTemplate.SetValueLine(text, line.Split(':')[0], line.Split(':')[1].Trim());
        File.WriteAllText(ConfigPath, text);
        // The callers tick 3000 ms after an edit; a write time 5 seconds ahead keeps the new
        // timestamp distinct from the previous one even when both writes fall close together.
        File.SetLastWriteTime(ConfigPath, DateTime.Now.AddSeconds(5));
    }

    static string Dump(StandInGame game)
    {
        game.ClientCommand(".dvconfigdump");
        // One logged entry holds the whole multi-line dump; taking the last match skips dumps
        // printed earlier in the same game.
        return game.Lines.Last(l => l.Contains("DarkVision config dump"));
    }

    /// <summary>
    /// Matching the key followed by a space keeps "max-brightness" from matching a longer key that
    /// starts with it; the tests then look for "= value " on the found line.
    /// </summary>
    static string DumpLine(string dump, string key) => dump.Split('\n').First(l => l.TrimStart().StartsWith(key + " "));

    static DarkVisionAPI Api(StandInGame game) => game.Client.ModLoader.GetModSystem<DarkVisionAPI>();

    [Fact]
    public void ConfigFileIsCreatedFromTheTemplateWithTheClassDefaults()
    {
        using var game = Start();
        string text = File.ReadAllText(ConfigPath);
        Assert.Equal(7, ConfigYaml.GetVersion(text));
        var defaults = new DarkVisionConfig();
        var parsed = ConfigYaml.Parse(text);
        // Every schema field, shown through Display, must read the same in the parsed file as in a
        // new DarkVisionConfig, and every key must have a raw value in the text.
        Assert.All(ConfigSchema.Fields, f => Assert.Equal(f.Display(defaults), f.Display(parsed)));
        Assert.All(ConfigSchema.Fields, f => Assert.NotNull(ConfigTemplate.ReadRawValue(text, f.Key)));
        Assert.Contains("= 60 ", DumpLine(Dump(game), "adaptation-time"));
    }

    [Fact]
    public void OldConfigIsMigratedWithTheArraysFileAndValidated()
    {
        using var game = Start(dir =>
        {
            // A version 5 file with the old key exposure-mult, plus a separate arrays file,
            // exercises the migration path.
            File.WriteAllText(Path.Combine(dir, "darkvision.yaml"), "version: 5\nadaptation-time: 90\nexposure-mult: 1.5\nmax-brightness: 2\nramp-time: 200\n");
            File.WriteAllText(Path.Combine(dir, "darkvision-arrays.yaml"), "transparent-blocks: glass, ice\n");
        });
        string text = File.ReadAllText(ConfigPath);
        Assert.Equal(7, ConfigYaml.GetVersion(text));
        Assert.Equal("90", ConfigTemplate.ReadRawValue(text, "adaptation-time"));
        // The old exposure-mult value now sits under exposure-multiplier, and the arrays file's
        // list is merged into the main file, which is then deleted.
        Assert.Equal("1.5", ConfigTemplate.ReadRawValue(text, "exposure-multiplier"));
        Assert.Equal("glass, ice", ConfigTemplate.ReadRawValue(text, "transparent-blocks"));
        Assert.False(File.Exists(Path.Combine(GamePaths.ModConfig, "darkvision-arrays.yaml")));

        string dump = Dump(game);
        // The dump shows validated values: max-brightness 2 is loaded as 1 and ramp-time 200 as
        // 90.
        Assert.Contains("= 1 ", DumpLine(dump, "max-brightness"));
        Assert.Contains("= 90 ", DumpLine(dump, "ramp-time"));
        Assert.Contains("= 1.5 ", DumpLine(dump, "exposure-multiplier"));
    }

    [Fact]
    public void MinBrightnessAtItsCapOf32IsValidated()
    {
        using var game = Start(dir => File.WriteAllText(Path.Combine(dir, "darkvision.yaml"), Yaml("min-brightness-level: 40")));
        string dump = Dump(game);
        // The file sets 40, the dump shows the cap of 32, and the unadaptation level, which the
        // file leaves unset, also reads 32.
        Assert.Contains("= 32 ", DumpLine(dump, "min-brightness-level"));
        Assert.Contains("= 32 ", DumpLine(dump, "min-unadaptation-brightness-level"));
    }

    [Fact]
    public void ServerSendsItsGameplaySettingsAndTheClientFollowsThemOnlyWhileEnforced()
    {
        using var game = Start();
        string dump = Dump(game);
        // With the default config the server enforces: gameplay keys such as adaptation-time are
        // tagged [SERVER], and client keys such as exposure-lag are tagged [CLIENT].
        Assert.Contains("Server enforcement: True", dump);
        Assert.Contains("[SERVER]", DumpLine(dump, "adaptation-time"));
        Assert.Contains("[CLIENT]", DumpLine(dump, "exposure-lag"));

        // A client setting reaches the client through its own poll of the file, enforcement or not.
        EditConfig("exposure-lag: 3");
        game.Tick(3000);
        Assert.Contains("= 3 ", DumpLine(Dump(game), "exposure-lag"));

        // With enforcement off, the client's own adaptation-time of 45 applies and is tagged
        // [CLIENT].
        EditConfig("enforce-server-config: false", "adaptation-time: 45");
        game.Tick(3000);
        dump = Dump(game);
        Assert.Contains("Server enforcement: False", dump);
        Assert.Contains("= 45 ", DumpLine(dump, "adaptation-time"));
        Assert.Contains("[CLIENT]", DumpLine(dump, "adaptation-time"));

        // In single player the file's enforce-server-config: true still reports False, and the
        // edited 120 is used.
        game.IsSinglePlayer = true;
        EditConfig("enforce-server-config: true", "adaptation-time: 120");
        game.Tick(3000);
        dump = Dump(game);
        Assert.Contains("= 120 ", DumpLine(dump, "adaptation-time"));
        Assert.Contains("Server enforcement: False", dump);
    }

    [Fact]
    public void PlayerStatsOverrideTheSettingsTheyStandFor()
    {
        using var game = Start();
        // A player stat set under the source "trait" overrides max-brightness after one tick and
        // is tagged [STATS ]; settings without a set stat keep their [SERVER] source.
        game.Client.EntityPlayer.Stats.Set("dv-maxBrightness", "trait", 0.5f);
        game.Tick(200);
        string dump = Dump(game);
        Assert.Contains("Stats: True", dump);
        Assert.Contains("= 0.5 ", DumpLine(dump, "max-brightness"));
        Assert.Contains("[STATS ]", DumpLine(dump, "max-brightness"));
        Assert.Contains("[SERVER]", DumpLine(dump, "adaptation-time"));
    }

    [Fact]
    public void ClientCommandsToggleTheDebugViews()
    {
        using var game = Start();
        var client = game.Client;
        game.EncloseInRoom(5);
        game.PlaceLight(14, 3, 0, 0);
        game.Tick(1000);

        // Runs an optional command, ticks for ms, and returns how many particles spawned in that
        // window only.
        long Particles(string command, int ms = 1000)
        {
            if (command != null) game.ClientCommand(command);
            long before = client.ParticlesSpawned;
            game.Tick(ms);
            return client.ParticlesSpawned - before;
        }

        Assert.Equal(0, Particles(null));
        // Each debug command toggles: the first call turns particles on and the second turns them
        // off again.
        Assert.True(Particles(".dvraycast") > 0);
        Assert.Equal(0, Particles(".dvraycast"));
        Assert.True(Particles(".dvtraversal") > 0);
        Assert.Equal(0, Particles(".dvtraversal"));
        // .dvdynamic alone draws the first ring; .dvshowrings adds more, so the same one-second
        // window spawns more particles.
        long firstRingOnly = Particles(".dvdynamic");
        Assert.True(firstRingOnly > 0);
        Assert.True(Particles(".dvshowrings") > firstRingOnly);
        Assert.Contains("Dynamic light debug ring visualization enabled (requires .dvdynamic)", client.ChatLines);

        game.ClientCommand(".dvdebug");
        // Slightly over a second of ticking gives the debug log time to write its adaptation and
        // dynamic-light lines.
        game.Tick(1100);
        Assert.Contains(game.Lines, l => l.Contains("[DarkVision] Adaptation="));
        Assert.Contains(game.Lines, l => l.Contains("[DarkVision] Dynamic light:"));

        // The "file" argument writes the dump to darkvision-configdump.txt in the mod config
        // folder instead of only the log.
        game.ClientCommand(".dvconfigdump file");
        Assert.Contains("GAMEPLAY (syncable)", File.ReadAllText(Path.Combine(GamePaths.ModConfig, "darkvision-configdump.txt")));
    }

    [Fact]
    public void TickAdaptsTheEyesToTheLightAroundThePlayer()
    {
        using var game = Start();
        game.EncloseInRoom(3);
        game.Tick(20000);
        float adapted = Api(game).GetAdaptationLevel();
        Assert.True(adapted > 0.6f, $"adaptation {adapted}");
        // The published minimum unlit brightness is adaptation times 0.25, so an adaptation of 0.8
        // gives 0.2; the desaturation strength reads 0.8.
        Assert.Equal(adapted * 0.25f, Api(game).GetCurrentMinUnlitBright(), 3);
        Assert.Equal(0.8f, Api(game).GetDesaturationStrength(), 3);

        // `hold` of a torch: the held stack reaches the client's view of the player, and its light caps the adaptation.
        game.SetHeld(game.Client.Player.PlayerName, game.StackOf("game:torch"));
        // After a minute holding a torch, adaptation settles at 0.3 instead of climbing higher.
        game.Tick(60000);
        Assert.Equal(0.3f, Api(game).GetAdaptationLevel(), 2);
        game.SetHeld(game.Client.Player.PlayerName, null);

        var device = new Item { Code = new AssetLocation("game:nightvisiondevice") };
        // A night vision device in slot 12 of the character inventory drops adaptation to 0 within
        // 2.5 seconds.
        game.Client.player.InventoryManager.GetOwnInventory("character")[12].Itemstack = new ItemStack(device);
        game.Tick(2500);
        Assert.Equal(0f, Api(game).GetAdaptationLevel());
        game.Client.player.InventoryManager.GetOwnInventory("character")[12].Itemstack = null;

        game.Tick(10000);
        // After ten seconds to readapt, a light placed in the room brings adaptation back to 0
        // within two seconds.
        game.PlaceLight(14, 2, 0, 0);
        game.Tick(2000);
        Assert.Equal(0f, Api(game).GetAdaptationLevel());
    }

    [Fact]
    public void NoSkyAccessKeepsTheEyesUnadapted()
    {
        using var game = Start(dir => File.WriteAllText(Path.Combine(dir, "darkvision.yaml"), Yaml("enable-sky-check: true")));
        // With the sky check enabled, the open start has sky access; walling the player in removes
        // it, and adaptation stays 0 even after 20 seconds of dark.
        Assert.True(Api(game).HasSkyAccess(game.Client.EntityPlayer));
        game.EncloseInRoom(3);
        game.Tick(20000);
        Assert.False(Api(game).HasSkyAccess(game.Client.EntityPlayer));
        Assert.Equal(0f, Api(game).GetAdaptationLevel());
    }

    [Fact]
    public void DynamicLightsInViewKeepTheEyesFromAdapting()
    {
        using var game = Start();
        // The yaw is set before the room and light are placed; with that light in view, adaptation
        // stays below 0.01 after 20 seconds.
        game.Client.EntityPlayer.Pos.Yaw = MathF.PI;
        game.EncloseInRoom(5);
        game.PlaceLight(8, 4, 0, 0);
        game.Tick(20000);
        float adaptation = Api(game).GetAdaptationLevel();
        Assert.True(adaptation < 0.01f, $"adaptation {adaptation}");
    }

    [Fact]
    public void RendererRunsEachFrameAndThePatchesFeedTheGamePasses()
    {
        using var game = Start();
        var client = game.Client;
        // Startup installs a Harmony patch on ShaderProgramBase.Use.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ShaderProgramBase), "Use")));
        game.EncloseInRoom(3);
        game.Tick(10000);
        long meshes = client.RenderApi.MeshesRendered;
        var report = game.RenderFrames(3);
        Assert.Contains("AfterBlit: DarkVisionRenderer (0.01)", report);
        // Grading, seed and copy, three directions of four blur passes and a composite, and the final add.
        Assert.Equal(3 * 19, client.RenderApi.MeshesRendered - meshes);
        // The glow texture the renderer captured is the second colour attachment of frame buffer
        // 0.
        Assert.Equal(client.RenderApi.FrameBuffers[0].ColorTextureIds[1], DarkVisionMod.CapturedGlowTexId);

        // The game's passes draw before the renderer, so they get the value it published in the frame before.
        float published = DarkVisionMod.SmoothedMinUnlitBright;
        Assert.True(published > 0);
        game.RenderFrames(1);
        var chunks = ShaderRegistry.GetProgramByName("chunkopaque");
        Assert.Equal(published, chunks.UniformValues["minUnlitBright"]);
        Assert.Equal(DarkVisionMod.DesaturationStrength, chunks.UniformValues["desaturationStrength"]);
        // The uniform is not given to programs like findbright.
        Assert.False(ShaderRegistry.GetProgramByName("findbright").HasUniform("minUnlitBright"));
        // Blending and depth testing are still on after the renderer's frame.
        Assert.True(GL.IsEnabled(EnableCap.Blend) && GL.IsEnabled(EnableCap.DepthTest));

        // After the shaders are reloaded, chunkopaque declares the uniform again and the next
        // frame sets it.
        Assert.True(client.ReloadShaders());
        Assert.True(chunks.HasUniform("minUnlitBright"));
        game.RenderFrames(1);
        Assert.True(chunks.UniformValues.ContainsKey("minUnlitBright"));

        int textures = GL.LiveTextures;
        game.Dispose();
        // Disposing the game frees five textures, removes the AfterBlit renderer and drops the
        // patch registered under the mod's Harmony id.
        Assert.Equal(textures - 5, GL.LiveTextures);
        Assert.Empty(client.eventManager.Renderers[EnumRenderStage.AfterBlit]);
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ShaderProgramBase), "Use"))?.Postfixes.FirstOrDefault(p => p.owner == "com.darkvision.mod"));
    }

    [Fact]
    public void ApiAnswersAnotherModsCalls()
    {
        using var game = Start();
        var api = game.Client.ModLoader.GetModSystem<DarkVisionAPI>();
        // HasSkyAccess returns null here because the sky check is off by default; the sky-access
        // test turns it on and gets true or false.
        Assert.Null(api.HasSkyAccess(game.Client.EntityPlayer));
        api.SetForcedLag(1.5f);
        Assert.True(api.IsLagForced());
        game.RenderFrames(1);
        var grading = (ShaderProgram)game.Client.ShaderApi.GetProgramByName("darkvision_desat");
        // A forced lag of 1.5 reaches the grading shader as 1.
        Assert.Equal(1f, grading.UniformValues["exposureLag"]);
        api.ClearForcedLag();
        Assert.False(api.IsLagForced());
        // With no player given, the look-target light reports a distance of -1.
        Assert.Equal(-1, api.GetLookTargetLight(null).Distance);
    }
}
