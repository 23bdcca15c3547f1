/*
 * Replaces the wgen RegenChunks command so that regeneration uses this mod's landforms and starts
 * from empty region caches. The prefix lets only one regen run at a time, using an interlocked
 * flag that a wgenregendone event clears. It pauses the chunk database thread, reloads worldgen
 * assets and patches, reinitialises landforms, rock strata and world gen, clears
 * ThreadSafeRegionCache, and then calls the command's private Regen method by reflection. The
 * stock command runs only when the mod's server API is unavailable.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using System.Collections.Generic;
using System.Threading;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using static Watersheds.WorldGen.Mapping;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.Water;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches;

public class WgenCommandsPatches {

    [HarmonyPatch(typeof(WgenCommands), "RegenChunks")]
    public class RegenChunksPatch {
        /// <summary>
        /// This is 0 when idle and 1 while a regen is in progress, and it is changed only through
        /// Interlocked.
        /// </summary>
        private static int _running;
        /// <summary>
        /// The server whose event bus holds the listener. Each world has its own bus, so a later
        /// world in the same process registers the listener again.
        /// </summary>
        private static ICoreServerAPI _eventRegisteredOn;

        public static bool Prefix(WgenCommands __instance, ref TextCommandResult __result, Caller caller, List<Vec2i> coords, HashSet<Vec2i> regCoords, string landform = null, bool aroundPlayer = false, bool deleteRegion = false) {
            var sapi = WatershedsMod.Instance?.serverAPI;
            if (sapi == null) return true;

            if (_eventRegisteredOn != sapi)
            {
                // The listener resets _running when a regen reports it is done; the failure paths
                // below reset it themselves.
                sapi.Event.RegisterEventBusListener(
                    (string _, ref EnumHandling _, IAttribute _) => Interlocked.Exchange(ref _running, 0),
                    0.5, "wgenregendone");
                _eventRegisteredOn = sapi;
            }

            // This atomically sets the flag from 0 to 1; any other caller sees 1 and gets a
            // message back without the original command running.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                __result = TextCommandResult.Success("A wgen regen is already running. Try again after it's finished.");
                return false;
            }

            if (caller.Player is IServerPlayer sp)
                sp.SendMessage(GlobalConstants.CurrentChatGroup, "Waiting for chunk thread to pause...", EnumChatType.Notification, null);

            bool paused = false;
            try
            {
                // Waits up to 5000 ms for the chunk thread to pause; if it does not, the flag is
                // released and nothing is regenerated.
                paused = sapi.Server.PauseThread("chunkdbthread", 5000);
                if (!paused)
                {
                    Interlocked.Exchange(ref _running, 0);
                    __result = TextCommandResult.Success(
                        "Unable to regenerate chunks. Was not able to pause the chunk gen thread");
                    return false;
                }

                // Assets and their JSON patches are reloaded before the landform, strata and
                // world-gen steps that follow.
                sapi.Assets.Reload(new AssetLocation("worldgen/"));
                sapi.ModLoader.GetModSystem<ModJsonPatchLoader>(true)?.ApplyPatches("worldgen/");
                WatershedsNoiseLandforms.LoadLandforms(sapi);
                sapi.ModLoader.GetModSystem<GenRockStrataNew>(true)?.initWorldGen();
                sapi.Event.TriggerInitWorldGen();

                // The caches are cleared after reinitialising and before Regen, so the regenerated
                // chunks do not pick up region maps stored earlier.
                ThreadSafeRegionCache.ClearMasterCache();

                // The private Regen method is found by its exact parameter list, and false is
                // passed as its second argument.
                __result = Traverse.Create(__instance)
                    .Method("Regen", new[] { typeof(Caller), typeof(bool), typeof(string),
                        typeof(List<Vec2i>), typeof(HashSet<Vec2i>), typeof(bool), typeof(bool) })
                    .GetValue<TextCommandResult>(caller, false, landform, coords, regCoords, aroundPlayer, deleteRegion);
            }
            catch
            {
                // If an exception is thrown, the flag is released here before the exception is
                // rethrown.
                Interlocked.Exchange(ref _running, 0);
                throw;
            }
            finally
            {
                // The chunk thread is resumed on every exit path, but only if this call paused it.
                if (paused)
                    sapi.Server.ResumeThread("chunkdbthread");
            }

            return false;
        }
    }
}
