// IxviBex joined to the renderer: the features run in the frame, the post-process hook, the Harmony patches,
// the block-light family's unpatch and repatch, and the shader defines the patches inject.
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Xunit;

/// <summary>
/// Starts StandInGame with the IxviBex mod and checks what reaches the renderer. The checks read
/// the report that RenderFrames returns, counters on the client platform, tesselator and world map,
/// the uniform values and prefix code kept by ShaderRegistry, and texture uploads counted on
/// OpenTK's GL. Small helpers send a chunk column, lay a granite roof over x and z 0..15 at height
/// 104, wait out the real-time settle window, and parse a frame report's program lines. Settings
/// change by writing ixvibex.json and running .evvirix reload, then rendering enough frames to pass
/// the fade before asserting.
/// </summary>
public class IxviBexRenderTests
{
    /// <summary>
    /// Loads only the IxviBex mod folder, with a data folder from Host.DataFolder() that is given
    /// no files, so IxviBex starts from its defaults.
    /// </summary>
    static Vintagestory.Common.StandInGame Start() => Vintagestory.Common.StandInGame.Start(Host.Mods("IxviBex"), dataPath: Host.DataFolder());

    /// <summary>The start's `chunk` verb: the server sends its column to the client.</summary>
    static void Chunk(Vintagestory.Common.StandInGame game, int chunkX, int chunkZ)
    {
        // Sending alone is not enough for client-side checks; the Pump that follows runs the game
        // before the caller continues.
        game.Server.SendChunkColumn(game.Client, chunkX, chunkZ);
        game.Pump();
    }

    /// <summary>A rock roof over one corner of column 0,0 (blocks 0..15 at height 104), placed as the start's `place` does.</summary>
    static void Roof(Vintagestory.Common.StandInGame game)
    {
        // Lays 16 by 16, that is 256, granite blocks. A player at x,z 4,4 stands under the roof,
        // while one at 24,24 or 16,16 stands outside it but still in column 0,0.
        for (int x = 0; x < 16; x++)
            for (int z = 0; z < 16; z++) game.PlaceBlock("game:rock-granite", new Vintagestory.API.MathTools.BlockPos(x, 104, z));
    }

    /// <summary>
    /// GetPatchInfo gives null for a method nothing has patched; the ?. and == true turn that into
    /// false. A method patched only by other Harmony owners also gives false.
    /// </summary>
    static bool PatchedByIxviBex(Type type, string method)
        => Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains("ixvibex") == true;

    [Fact]
    public void FeaturesRunInTheFrameAndThePostProcessHookReplacesEngineSsao()
    {
        using var game = Start();
        Chunk(game, 0, 0);
        // RenderFrames returns the report lines of the frames it drew; report[0] is the "Before:"
        // line listing the runners in the order they ran.
        var report = game.RenderFrames(3);
        // Every feature's frame work ran without failing (sun shadows with its view hull, deferred, dynamic shadows...).
        Assert.DoesNotContain(game.Lines, l => l.Contains("[IxviBex]") && (l.Contains("failed") || l.Contains("[Error]")));
        // Pins the head of that order: the feature host, then its AfterCamera step, then the sun
        // shadows' Before runner. A change in registration order breaks this check.
        Assert.StartsWith("Before: EvvirixFeatureHost (0), EvvirixFeatureHost.AfterCamera (0.005), Evvirix.sunshadows.Before", report[0]);
        foreach (var runner in new[] { "Evvirix.deferred.Opaque", "Evvirix.cloudshadows.OIT", "Evvirix.waterssr.AfterOIT", "Evvirix.mechshadows.ShadowFar", "Evvirix.dynamicshadows.Opaque" })
            Assert.Contains(report, line => line.Contains(runner));

        // GTAO's post-processing step draws its own AO and turns the engine's SSAO off for the frame.
        var platform = game.Client.Platform;
        // Three frames give three post-processing runs and three final compositions, but no engine
        // SSAO run. This shows the hook replaced SSAO in every frame, not only in some.
        Assert.Equal(3, platform.PostprocessingRuns);
        Assert.Equal(0, platform.SSAORuns);
        Assert.Equal(3, platform.FinalCompositionRuns);

        // With GTAO switched off its step stops (after the half-second fade) and the engine's SSAO is back.
        File.WriteAllText(Path.Combine(Vintagestory.API.Config.GamePaths.ModConfig, "ixvibex.json"), "{ \"Gtao\": { \"Enabled\": false } }");
        game.ClientCommand(".evvirix reload");
        // Forty frames are drawn to get past the fade before SSAO is checked again.
        game.RenderFrames(40);
        // Only asks for some SSAO run, not one per frame, so frames still inside the fade do not
        // matter.
        Assert.True(platform.SSAORuns > 0);
    }

    [Fact]
    public void EveryPatchClassIsApplied()
    {
        using var game = Start();
        Assert.True(PatchedByIxviBex(typeof(ClientPlatformWindows), "RenderPostprocessingEffects"));
        Assert.True(PatchedByIxviBex(typeof(ShaderRegistry), "LoadShader"));
        Assert.True(PatchedByIxviBex(typeof(MeshDataPool), "TryAdd"));
        Assert.True(PatchedByIxviBex(typeof(Vintagestory.GameContent.EntityShapeRenderer), "RenderItem"));
        // Counts every method in the process that has ixvibex among its Harmony owners. Adding or
        // removing any patch changes this number and this assertion.
        Assert.Equal(23, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("ixvibex")));
        // A patch target that cannot be found shows up as an "unavailable" log line, which would
        // fail the test even when the count matches.
        Assert.DoesNotContain(game.Lines, l => l.Contains("[IxviBex]") && l.Contains("unavailable"));
    }

    [Fact]
    public void BlockLightSwitchUnpatchesAndRepatchesItsFamily()
    {
        using var game = Start();
        // Precondition: the block-light family is patched at start, so the first click below turns
        // it off.
        Assert.True(PatchedByIxviBex(typeof(TCTCache), "CalcBlockFaceLight"));
        game.Client.KeyDown(GlKeys.F8);
        IxviBexTests.OpenTab(game, "BlockLight");
        // The switch's index is looked up again on each call, so each click uses the dialog's
        // element list as it stands at that moment.
        int Switch() => game.Client.OpenDialogElements().FindIndex(e => e is GuiElementSwitch);

        // Switched off, both members of the family lose their patch, while LoadShader, which is
        // outside the family, keeps its own.
        game.Client.ClickElement(Switch());
        Assert.False(PatchedByIxviBex(typeof(TCTCache), "CalcBlockFaceLight"));
        Assert.False(PatchedByIxviBex(typeof(Vintagestory.Common.WorldMap), "GetLightRGBSVec4f"));
        Assert.True(PatchedByIxviBex(typeof(ShaderRegistry), "LoadShader"));

        // The second click restores both family patches.
        game.Client.ClickElement(Switch());
        Assert.True(PatchedByIxviBex(typeof(TCTCache), "CalcBlockFaceLight"));
        Assert.True(PatchedByIxviBex(typeof(Vintagestory.Common.WorldMap), "GetLightRGBSVec4f"));

        // Once the client's world meshes, the roof's faces are lit through the patched face light.
        Assert.Equal(0, game.Client.TerrainChunkTesselator.LitFaces);
        Roof(game);
        Chunk(game, 0, 0);
        // Two hundred ticks give the client time to mesh the column it was sent.
        game.Tick(200);
        Assert.True(game.Client.TerrainChunkTesselator.LitFaces > 0);
    }

    [Fact]
    public void DeferredDefineIsInjectedIntoTheTerrainShaders()
    {
        using var game = Start();
        game.RenderFrames(1);
        Assert.Contains("#define EVVIRIX_DEFERRED 1", ShaderRegistry.GetProgramByName("chunkopaque").FragmentShader.PrefixCode);
        Assert.Contains("#define EVVIRIX_DEFERRED 1", ShaderRegistry.GetProgramByName("entityanimated").VertexShader.PrefixCode);
        Assert.DoesNotContain("EVVIRIX_DEFERRED", ShaderRegistry.GetProgramByName("chunkliquid").FragmentShader.PrefixCode ?? "");
    }

    [Fact]
    public void ANewlyLoadedColumnIsBakedAndRedrawn()
    {
        using var game = Start();
        var map = game.Client.WorldMap;
        Roof(game);
        Chunk(game, 0, 0);
        // DirtyChunks only grows here, so its count just after loading marks where the bake's
        // redraw entries begin.
        int loaded = map.DirtyChunks.Count;
        // A column just loaded settles for 400 ms of real time before its sun bake is queued.
        game.Tick(1000);
        Assert.Equal(loaded, map.DirtyChunks.Count);
        // Four hundred fifty milliseconds is 50 more than the 400 ms window, so the ticks that
        // follow run the bake.
        Thread.Sleep(450);
        game.Tick(2000);
        var redrawn = map.DirtyChunks.Skip(loaded).ToList();
        // Sorting drops the order in which the chunks were queued. Comparing to the full range
        // then requires exactly one redraw per vertical chunk of column 0,0, with none missing,
        // none repeated and none from other columns.
        Assert.Equal(Enumerable.Range(0, map.ChunkMapSizeY).Select(y => map.ChunkIndex3D(0, y, 0)), redrawn.OrderBy(i => i));
    }

    /// <summary>
    /// A uniform never set reads as null, which does not equal 0, so a pass that never ran fails
    /// these checks instead of passing them.
    /// </summary>
    static object DeferredUniform(string name) => ShaderRegistry.GetProgramByName("deferredlighting").UniformValues.GetValueOrDefault(name);

    /// <summary>A column just loaded or changed settles for 400 ms of real time, then its sun bake runs on the relight ticks.</summary>
    static void Settle(Vintagestory.Common.StandInGame game)
    {
        game.Tick(1000);
        Thread.Sleep(450);
        game.Tick(2000);
    }

    [Fact]
    public void ChangesNearThePlayerReachTheClientWhereTheyAreRebakedRemeshedAndHeard()
    {
        using var game = Start();
        var client = game.Client;
        var map = client.WorldMap;
        // At x,z 16,16 the player stands just outside the roof's corner, in column 0,0, so changes
        // nearby count as near the player.
        client.EntityPlayer.Pos.SetPos(16, 101, 16);
        Roof(game);
        Chunk(game, 0, 0);
        Settle(game);
        game.RenderFrames(2);
        // No light has been placed yet, so the deferred pass sees no dynamic lights.
        Assert.Equal(0, DeferredUniform("dl_count"));
        var column = Enumerable.Range(0, map.ChunkMapSizeY).Select(y => map.ChunkIndex3D(0, y, 0));

        // A rock placed beside the roof.
        game.PlaceBlock("game:rock-granite", new Vintagestory.API.MathTools.BlockPos(20, 104, 20));
        game.Tick(200);
        // These counts are taken before settling, so everything added after them comes from the
        // placed rock.
        int dirty = map.DirtyChunks.Count, meshed = client.TerrainChunkTesselator.ChunksTesselated;
        // The sun kick re-bakes the column, which is redrawn and meshed again.
        Settle(game);
        // Order sorts the new dirty entries. The bake must redraw exactly the chunks of the
        // column, each once.
        Assert.Equal(column, map.DirtyChunks.Skip(dirty).Order());
        // Uses >= because meshing may also handle other chunks; the column's own chunks must be
        // among those meshed again.
        Assert.True(client.TerrainChunkTesselator.ChunksTesselated >= meshed + column.Count());

        // A light placed near the player: the dynamic shadows hear of it.
        var lightPos = game.PlaceLight(14, 2, 0, 0);
        game.RenderFrames(2);
        // Two frames are enough for the new light to show up as a single dynamic light.
        Assert.Equal(1, DeferredUniform("dl_count"));

        // Broken, it is gone from the dynamic shadows.
        game.BreakBlock(client.Player.PlayerName, lightPos);
        game.RenderFrames(2);
        Assert.Equal(0, DeferredUniform("dl_count"));
    }

    [Fact]
    public void ADoorOpenedOnTheClientRebakesItsColumn()
    {
        using var game = Start();
        var map = game.Client.WorldMap;
        game.Client.EntityPlayer.Pos.SetPos(16, 101, 16);
        Roof(game);
        var door = new Vintagestory.API.MathTools.BlockPos(16, 101, 10);
        game.PlaceBlock("game:door", door);
        Chunk(game, 0, 0);
        // The first settle absorbs the bake caused by loading the column.
        Settle(game);
        int dirty = map.DirtyChunks.Count;
        // A second settle with nothing changed must add no dirty chunks. This proves that the
        // entries checked at the end come from the door alone.
        Settle(game);
        Assert.Equal(dirty, map.DirtyChunks.Count);

        Assert.True(game.UseBlock(game.Client.Player.PlayerName, door));
        Assert.True(game.Client.BlockAccessor.GetBlockEntity(door).GetBehavior<Vintagestory.GameContent.BEBehaviorDoor>().Opened);
        Settle(game);
        Assert.Equal(Enumerable.Range(0, map.ChunkMapSizeY).Select(y => map.ChunkIndex3D(0, y, 0)), map.DirtyChunks.Skip(dirty).Order());
    }

    [Fact]
    public void AHeldLightIsAPointLightForTheDynamicShadows()
    {
        using var game = Start();
        game.RenderFrames(2);
        Assert.Equal(0, DeferredUniform("dl_count"));
        // Nothing is placed in the world; holding a torch alone makes the player's light the
        // single dynamic light counted below.
        game.SetHeld(game.Client.Player.PlayerName, game.StackOf("game:torch"));
        game.RenderFrames(2);
        Assert.Equal(1, DeferredUniform("dl_count"));
    }

    [Fact]
    public void DistantVistasTurnsOffTheTerrainEdgeFade()
    {
        // The mod is only a modinfo with the modid distantvistas. Its presence alone is what
        // switches the define on.
        string vistas = Host.ContentMod("{ \"type\": \"content\", \"modid\": \"distantvistas\", \"name\": \"Distant Vistas\" }");
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("IxviBex").Append(vistas), dataPath: Host.DataFolder());
        game.RenderFrames(1);
        // The define goes only into the terrain vertex shader. The terrain fragment shader and the
        // standard program's vertex shader stay without it.
        Assert.Contains("#define SM_NO_EDGE_FADE 1", ShaderRegistry.GetProgramByName("chunkopaque").VertexShader.PrefixCode);
        Assert.DoesNotContain("SM_NO_EDGE_FADE", ShaderRegistry.GetProgramByName("chunkopaque").FragmentShader.PrefixCode);
        Assert.DoesNotContain("SM_NO_EDGE_FADE", ShaderRegistry.GetProgramByName("standard").VertexShader.PrefixCode);
    }

    [Fact]
    public void AnotherModsTerrainVertexShaderIsReplacedByIxviBexsOwn()
    {
        // The other mod ships its own game:shaders/chunkopaque.vsh with an empty main.
        string other = Host.ContentMod("{ \"type\": \"content\", \"modid\": \"othershaders\", \"name\": \"Other Shaders\" }",
            ("game/shaders/chunkopaque.vsh", "#version 330 core\n// another mod's terrain vertex shader\nvoid main() { }\n"));
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("IxviBex").Append(other), dataPath: Host.DataFolder());
        // The asset system still holds the other mod's text. The replacement therefore happens
        // when the program is built, not by overriding the asset.
        Assert.Contains("another mod's", game.Client.ClientApi.Assets.TryGet(new AssetLocation("game:shaders/chunkopaque.vsh")).ToText());
        game.RenderFrames(1);
        Assert.Contains("IxviBex: vendored engine chunkopaque.vsh", ShaderRegistry.GetProgramByName("chunkopaque").VertexShader.Code);
        // The topsoil program also gets the vendored vertex source, even though the other mod did
        // not replace its file.
        Assert.Contains("IxviBex: vendored engine chunktopsoil.vsh", ShaderRegistry.GetProgramByName("chunktopsoil").VertexShader.Code);
    }

    [Fact]
    public void PlacedLightsWithoutShadowCubesAreBakedIntoTheUnshadowedVolume()
    {
        // Turning off placed-light shadows sends placed lights to the unshadowed volume instead of
        // the dynamic shadow cubes.
        string data = Host.DataFolder(("ixvibex.json", "{ \"DynamicShadows\": { \"PlacedLightShadows\": false } }"));
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("IxviBex"), dataPath: data);
        var client = game.Client;
        client.EntityPlayer.Pos.SetPos(16, 101, 16);
        // The torch goes in before the column is sent, so the client receives it as part of the
        // column.
        game.PlaceBlock("game:torch", new Vintagestory.API.MathTools.BlockPos(20, 101, 20));
        Chunk(game, 0, 0);

        // The baker works on its own thread; the volume (the newest 3D texture) uploads what it finished each frame.
        for (int i = 0; i < 20; i++) { game.RenderFrames(1); Thread.Sleep(50); }
        // ul_on set to 1 shows that the deferred pass samples the unshadowed volume.
        Assert.Equal(1, ShaderRegistry.GetProgramByName("deferredlighting").UniformValues["ul_on"]);
        // SubImageUploads is keyed by texture id. Among the ids bound as 3D textures, the largest
        // one is taken as the volume.
        int volume = OpenTK.Graphics.OpenGL.GL.SubImageUploads.Keys.Where(t => OpenTK.Graphics.OpenGL.GL.TargetOf(t) == OpenTK.Graphics.OpenGL.TextureTarget.Texture3D).Max();
        // The torch (light 14) reaches its own chunk and the chunks beside it that lie within 14 blocks.
        Assert.InRange(OpenTK.Graphics.OpenGL.GL.SubImageUploads[volume], 2, 8);
    }

    /// <summary>The programs the report's last frame used, each with what was set on it ("name" or "name=value").</summary>
    static Dictionary<string, HashSet<string>> ProgramsUsed(List<string> report)
        => report.Where(l => l.StartsWith("  ")).Select(l => l.Trim().Split(": ", 2))
            .ToDictionary(p => p[0], p => p[1].Split(' ').ToHashSet());

    /// <summary>
    /// Convert.ToSingle accepts a boxed int or a boxed float. A uniform never set reads as 0, so a
    /// pass that stopped and one that set 0 look the same.
    /// </summary>
    static float Value(string pass, string uniform) => Convert.ToSingle(ShaderRegistry.GetProgramByName(pass).UniformValues.GetValueOrDefault(uniform, 0f));

    [Fact]
    public void TheFogRunsAtTheCameraInTheOpenAndStopsUnderARoofOrWithTheEyesUnderWater()
    {
        using var game = Start();
        Chunk(game, 0, 0);
        Roof(game);
        string name = game.Client.Player.PlayerName;
        game.MovePlayer(name, 24, 100, 24);
        // Forty frames are drawn in the open before the fog program is expected.
        Assert.True(ProgramsUsed(game.RenderFrames(40)).ContainsKey("vfscatter"));
        game.MovePlayer(name, 4, 100, 4);
        // Under the roof at x,z 4,4, a single frame is already enough to find the fog pass gone.
        Assert.False(ProgramsUsed(game.RenderFrames(1)).ContainsKey("vfscatter"));
        game.MovePlayer(name, 24, 100, 24);
        game.PlaceBlock("game:saltwater-still-7", new Vintagestory.API.MathTools.BlockPos(24, 101, 24));
        Assert.False(ProgramsUsed(game.RenderFrames(1)).ContainsKey("vfscatter"));
        // At feet y 99, the eyes are at 100.6, below the water block, so the fog runs again.
        game.MovePlayer(name, 24, 99, 24);
        Assert.True(ProgramsUsed(game.RenderFrames(1)).ContainsKey("vfscatter"));
    }

    [Fact]
    public void TheWaterSsrFollowsThePlayersEyes()
    {
        using var game = Start();
        string name = game.Client.Player.PlayerName;
        game.MovePlayer(name, 24, 100, 24);
        game.RenderFrames(2);
        game.MovePlayer(name, 26, 101, 24);
        var used = ProgramsUsed(game.RenderFrames(1));
        // Moving from (24,100,24) to (26,101,24) puts the eyes at 101 + 1.6 = 102.6. The camera
        // delta is the move itself, (2,1,0), and the flat fog start is the negated eye height.
        Assert.Contains("ssr_playerPos=(26,102.6,24)", used["ssrcomposite"]);
        Assert.Contains("ssr_flatFogStart=-102.6", used["ssrcomposite"]);
        Assert.Contains("ssr_camDelta=(2,1,0)", used["ssrtaa"]);
    }

    [Fact]
    public void EachFeatureDrawsWithItsProgramFromTheFrameAndStopsWhenSwitchedOff()
    {
        // World fog and colour grading are turned on here. World fog is off by default, as the
        // reload output in IxviBexTests shows.
        string data = Host.DataFolder(("ixvibex.json", "{ \"ColorGrading\": { \"Enabled\": true }, \"WorldFog\": { \"Enabled\": true } }"));
        string config = Path.Combine(data, "ModConfig", "ixvibex.json");
        // FluffyClouds and Watersheds are loaded alongside IxviBex.
        using var game = Vintagestory.Common.StandInGame.Start(Host.Mods("IxviBex", "FluffyClouds", "Watersheds"), dataPath: data);
        var client = game.Client;
        // A placed lamp in the column the client holds (dynamic shadows), a water wheel (mechanical shadows), a stream to walk into.
        game.MovePlayer(client.Player.PlayerName, 16, 200, 16);
        // Only column 0,0 is sent; the lamp and the water wheel are placed in it near the player
        // at height 200.
        game.Server.SendChunkColumn(client, 0, 0);
        game.PlaceLight(14, 4, 0, 4);
        game.PlaceBlock("game:waterwheel-north", new Vintagestory.API.MathTools.BlockPos(18, 200, 16));
        // Twenty frames near the lamp and the wheel must use the dynamic-shadow and
        // mechanical-shadow programs.
        var near = ProgramsUsed(game.RenderFrames(20));
        Assert.True(near.ContainsKey("deferredlightshadow"));
        Assert.True(near.ContainsKey("mechshadowmap"));
        Host.GenerateTheStream(game);
        // The player moves three times, each move followed by 10 frames, and only the last frame's
        // programs are kept.
        game.MovePlayer(client.Player.PlayerName, 509850.5, 137, 511044.5);
        game.RenderFrames(10);
        game.MovePlayer(client.Player.PlayerName, 509850.5, 135, 511044.5);
        game.RenderFrames(10);
        game.MovePlayer(client.Player.PlayerName, 509850.5, 135, 511045.5);
        var used = ProgramsUsed(game.RenderFrames(10));
        // Also fails on any IxviBex line that reports "no" together with "composite".
        Assert.DoesNotContain(game.Lines, l => l.Contains("[IxviBex]") && (l.Contains("failed") || l.Contains("[Error]") || l.Contains("no ") && l.Contains("composite")));

        // Features drawing with their own programs.
        foreach (var program in new[] { "chunksunshadow", "deferredlighting", "gtao", "godrays_pass", "bloom", "cloudshadowmap", "ssr", "ssrcomposite" })
            Assert.True(used.ContainsKey(program), program + " was not used");
        // Their results composited in the game's programs, with values from the frame.
        Assert.Contains("sm_bloomEnabled=1", used["final"]);
        Assert.Equal(1f, Value("final", "cg_enabled"));
        Assert.True(Value("simpleraymarching", "lf_Intensity") > 0);
        Assert.Contains(used["simpleraymarching"], u => u.StartsWith("sunPosScreenIn="));
        Assert.True(Value("chunktopsoil", "tl_Strength") > 0);
        Assert.True(Value("chunkopaque", "wf_Intensity") > 0);
        Assert.True(Value("instanced", "ox_Strength") > 0);
        Assert.Contains("sc_on=1", used["instanced"]);
        Assert.Contains("cs_on=1", used["chunkliquid"]);
        Assert.True(Value("chunkliquid", "rp_count") > 0);
        Assert.True(Value("ssrcomposite", "rp_count") > 0);
        Assert.Contains("sm_specMapOn=1", used["chunkopaque"]);
        // The oak planks' specular map is on its own page beside the block atlas, bound when the atlas is.
        int specularUnit = (int)ShaderRegistry.GetProgramByName("chunkopaque").UniformValues["specularTex"];
        Assert.True(OpenTK.Graphics.OpenGL.GL.SubImageUploads.GetValueOrDefault(OpenTK.Graphics.OpenGL.GL.BoundTexture(OpenTK.Graphics.OpenGL.TextureUnit.Texture0 + specularUnit, OpenTK.Graphics.OpenGL.TextureTarget.Texture2D)) > 0);

        // Switched off, each stops (after its half-second fade).
        File.WriteAllText(config, "{" + string.Join(",", new[] { "SubSurface", "WorldFog", "LensFlare", "VolumetricFog", "Specular", "Water", "WaterRipples", "Bloom", "Gtao", "GodRays",
            "ColorGrading", "MechShadows", "Deferred", "Overexposure", "DynamicShadows", "SunShadows", "ShadowColor", "CloudShadows" }.Select(s => $"\"{s}\": {{ \"Enabled\": false }}")) + "}");
        game.ClientCommand(".evvirix reload");
        // Forty frames pass the fade; only the single frame after them is checked.
        game.RenderFrames(40);
        used = ProgramsUsed(game.RenderFrames(1));
        foreach (var program in new[] { "chunksunshadow", "deferredlighting", "gtao", "godrays_pass", "bloom", "vfscatter", "mechshadowmap", "cloudshadowmap", "deferredlightshadow", "ssr", "ssrcomposite" })
            Assert.False(used.ContainsKey(program), program + " was still used");
        // Each value must read 0, whether the feature set 0 or stopped setting it at all, since
        // Value reads a missing uniform as 0.
        Assert.Equal(0f, Value("final", "cg_enabled"));
        Assert.Equal(0f, Value("final", "vf_Enabled"));
        Assert.Equal(0f, Value("final", "sm_bloomEnabled"));
        Assert.Equal(0f, Value("simpleraymarching", "lf_Intensity"));
        Assert.Equal(0f, Value("chunkopaque", "wf_Intensity"));
        Assert.Equal(0f, Value("chunktopsoil", "tl_Strength"));
        Assert.Equal(0f, Value("instanced", "ox_Strength"));
        Assert.Equal(0f, Value("chunkliquid", "rp_count"));
    }
}
