// Watersheds' Harmony patches: every target is found in the game, Watersheds' generation is ready for a suspend (its
// pause holds until the resume), and the suspend hook clears its pause once a suspend that another system keeps
// waiting on gives up; the vegetation prefixes keep trees and patches out of stream beds while the bank and bed
// decoration places plants (bank plants no deeper in water than their config allows, aquatic plants in the bed) and
// stones, and the forest map that the stream bank raises is raised no further by a regen.
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Watersheds.Config;
using Watersheds.Patches;
using Xunit;

public class PatchesTests
{
    [Fact]
    public void EveryPatchFindsItsTargetAndAFailedSuspendLeavesNoPause()
    {
        var log = new List<string>();
        using var game = StandInGame.Start(Host.Mods("Watersheds"), log.Add);
        Assert.DoesNotContain(log, line => line.Contains("Couldn't find"));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("ServerSystemSupplyChunks.runGenerators", patched);
        Assert.Contains("ServerMain.Suspend", patched);

        Assert.True(game.Server.Suspend(true, 50));
        Assert.True(WorldgenPauseCoordination.PauseRequested);
        Assert.True(game.Server.Suspend(false));
        Assert.False(WorldgenPauseCoordination.PauseRequested);

        game.Server.eventManager.ServerSuspend += () => EnumSuspendState.Wait;
        Assert.False(game.Server.Suspend(true, 50));
        Assert.False(WorldgenPauseCoordination.PauseRequested);
    }

    [Fact]
    public void ARegenOfTheStreamLeavesTheForestMapAsItsFirstGenerationRaisedIt()
    {
        using var game = Host.Start("Watersheds");
        Host.GenerateTheStream(game);
        var map = game.Server.ServerApi.WorldMap;
        int[] forest = map.GetMapRegion(15932 * 32 / map.RegionSize, 15970 * 32 / map.RegionSize).ForestMap.Data;
        int[] before = forest.ToArray();

        game.MovePlayer("Player1", 15932 * 32 + 8, 130, 15970 * 32 + 8);
        Assert.Equal("Regenerated 1 chunk columns", game.ServerCommand("/wgen regen 0"));
        Assert.Equal(before, forest);
    }

    [Fact]
    public void AGeneratedStreamHasBankPlantsAndBedStonesAndNoTreeOrPatchInItsBed()
    {
        using var game = Host.Start("Watersheds");
        Host.GenerateTheStream(game);
        string view = game.ChunkColumnTopView(15932, 15970);
        Assert.Contains("\"", view);
        Assert.Matches(@"under the water: .*\d+ stone", view);

        var map = game.Server.ServerApi.WorldMap;
        var inBed = typeof(Watersheds.WatershedsMod).Assembly.GetType("Watersheds.Patches.StreamInfluenceSampling").GetMethod("IsInsideAnyStreamBed");
        var vegetation = new[] { "log-oak", "leaves-oak", "tallgrass", "seaweed", "bamboo", "ferntree" };
        var maxDepth = new Dictionary<string, int>
        {
            ["coopersreed"] = WatershedsConfigAccess.STREAMBANK_CATTAILS_MAX_UNDERWATER_DEPTH, ["papyrus"] = WatershedsConfigAccess.STREAMBANK_PAPYRUS_MAX_UNDERWATER_DEPTH,
            ["tule"] = WatershedsConfigAccess.STREAMBANK_TULE_MAX_UNDERWATER_DEPTH, ["brownsedge"] = WatershedsConfigAccess.STREAMBANK_BROWNSEDGE_MAX_UNDERWATER_DEPTH,
        };
        int bankPlants = 0, aquaticPlants = 0, grown = 0;
        for (int x = 15932 * 32; x < 15933 * 32; x++)
            for (int z = 15970 * 32; z < 15971 * 32; z++)
            {
                bool streamBed = (bool)inBed.Invoke(null, new object[] { x, z });
                for (int y = map.MapSizeY - 1; y > 0; y--)
                {
                    string code = game.BlockById(map.GetBlockId(x, y, z, BlockLayersAccess.Solid)).Code.Path;
                    if (code.StartsWith("aquatic")) aquaticPlants++;
                    if (code.StartsWith("tallplant-"))
                    {
                        bankPlants++;
                        int depth = 0;
                        while (map.GetBlockId(x, y + depth, z, BlockLayersAccess.Fluid) != 0) depth++;
                        Assert.True(depth <= maxDepth[code.Split('-')[1]], $"{code} stands in {depth} water at {x} {y} {z}");
                    }
                    if (!vegetation.Contains(code)) continue;
                    grown++;
                    Assert.False(streamBed, $"{code} stands in the stream bed at {x} {y} {z}");
                }
            }
        Assert.True(bankPlants > 0);
        Assert.True(aquaticPlants > 0);
        Assert.True(grown > 0);
    }
}
