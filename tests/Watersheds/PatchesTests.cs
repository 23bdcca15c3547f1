// Watersheds' Harmony patches: every target is found in the game, and the suspend hook clears its pause once a
// suspend that Watersheds' generation keeps waiting on gives up.
using HarmonyLib;
using Vintagestory.Common;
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

        Assert.False(game.Server.Suspend(true, 50));
        Assert.False(WorldgenPauseCoordination.PauseRequested);
    }
}
