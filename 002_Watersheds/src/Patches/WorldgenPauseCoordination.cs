/*
 * Records, through Harmony patches on server methods looked up by name, whether all worldgen
 * threads are paused, the chunk database thread is paused, or the server is being suspended, and
 * merges these into one answer that background work can poll. Each hook only flips a volatile flag
 * or moves a per-thread counter, so the hooks share no lock. TryPatch must run once at startup;
 * until then every flag reads false and nothing ever yields.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Watersheds.Patches
{
    /// <summary>
    /// Tracks VS's worldgen pause/resume/suspend so our work gate can yield while any of them is in effect.
    /// 
    /// Hooked VS methods:
    ///   - ServerSystemSupplyChunks.PauseAllWorldgenThreads / ResumeAllWorldgenThreads
    ///   - ServerAPI.PauseThread / ResumeThread for "chunkdbthread"
    ///   - ServerMain.Suspend
    /// </summary>
    public static class WorldgenPauseCoordination
    {
        // Simple flag, not a nested-pause counter: set by PauseAllWorldgenThreads, cleared by ResumeAllWorldgenThreads.
        private static volatile bool _allWorldgenThreadsPaused;

        // Detects pause/resume specifically for the chunk database thread,
        // via ServerAPI.PauseThread("chunkdbthread") / ResumeThread("chunkdbthread").
        private static volatile bool _chunkThreadPaused;

        // True while ServerMain.Suspend(true) is in effect.
        private static volatile bool _serverSuspendInProgress;

        // Depth of VS's runGenerators on the calling thread, so our patches can tell
        // "thread generating a column" from any other thread.
        [ThreadStatic]
        private static int _columnGenerationDepth;

        private const string ChunkThreadName = "chunkdbthread";

        /// <summary>
        /// Any one flag is enough; for example, a chunk-thread pause with worldgen already resumed
        /// still reports true.
        /// </summary>
        public static bool PauseRequested =>
            _allWorldgenThreadsPaused || _chunkThreadPaused || _serverSuspendInProgress;

        /// <summary>
        /// Whether the calling thread is currently inside VS's runGenerators column generation.
        /// </summary>
        public static bool CurrentThreadIsGeneratingColumn => _columnGenerationDepth > 0;

        // True when a pause is in effect and the calling thread is not inside column generation.
        public static bool ShouldBailForPause => PauseRequested && !CurrentThreadIsGeneratingColumn;

        /// <summary>
        /// A target that cannot be found is skipped, with a warning only for runGenerators and
        /// Suspend, so the remaining hooks still install.
        /// </summary>
        public static void TryPatch(Harmony harmony, ILogger logger)
        {
            var systemSupplyChunksType = AccessTools.TypeByName("Vintagestory.Server.ServerSystemSupplyChunks");
            TryPatchOne(harmony, AccessTools.Method(systemSupplyChunksType, "PauseAllWorldgenThreads"), "PauseAllPrefix", logger);
            TryPatchOne(harmony, AccessTools.Method(systemSupplyChunksType, "ResumeAllWorldgenThreads"), "ResumeAllPrefix", logger);

            var serverApiType = AccessTools.TypeByName("Vintagestory.Server.ServerAPI");
            TryPatchOne(harmony, AccessTools.Method(serverApiType, "PauseThread"), "PauseThreadPrefix", logger);
            TryPatchOne(harmony, AccessTools.Method(serverApiType, "ResumeThread"), "ResumeThreadPrefix", logger);

            // Track whether we're inside runGenerators's column-gen pass.
            var runGeneratorsMethod = AccessTools.Method(systemSupplyChunksType, "runGenerators");
            if (runGeneratorsMethod != null)
            {
                harmony.Patch(
                    runGeneratorsMethod,
                    prefix: new HarmonyMethod(typeof(WorldgenPauseCoordination), nameof(RunGeneratorsPrefix)),
                    finalizer: new HarmonyMethod(typeof(WorldgenPauseCoordination), nameof(RunGeneratorsFinalizer))
                );
            }
            else
            {
                logger.Warning("[Watersheds] Couldn't find ServerSystemSupplyChunks.runGenerators to patch it");
            }

            var serverMainType = AccessTools.TypeByName("Vintagestory.Server.ServerMain");
            var suspendMethod = AccessTools.Method(serverMainType, "Suspend");
            if (suspendMethod != null)
            {
                harmony.Patch(
                    suspendMethod,
                    prefix: new HarmonyMethod(typeof(WorldgenPauseCoordination), nameof(SuspendPrefix)),
                    postfix: new HarmonyMethod(typeof(WorldgenPauseCoordination), nameof(SuspendPostfix))
                );
            }
            else
            {
                logger.Warning("[Watersheds]: Couldn't find ServerMain.Suspend to patch");
            }
        }

        private static int TryPatchOne(Harmony harmony, System.Reflection.MethodInfo target, string prefixName, ILogger logger)
        {
            if (target == null) return 0;

            // The prefixes are private statics, hence NonPublic plus Static; prefixName must match
            // one of the methods below exactly.
            var prefix = new HarmonyMethod(typeof(WorldgenPauseCoordination).GetMethod(
                prefixName,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic
            ));
            // Harmony matches prefix parameters to the original's arguments by name, so
            // PauseThreadPrefix and ResumeThreadPrefix receive the thread name through a parameter
            // called threadname.
            harmony.Patch(target, prefix);
            return 1;
        }

        private static void PauseAllPrefix()
        {
            _allWorldgenThreadsPaused = true;
        }

        private static void ResumeAllPrefix()
        {
            _allWorldgenThreadsPaused = false;
        }

        /// <summary>
        /// A counter rather than a bool, so a nested runGenerators call on the same thread keeps
        /// the depth above zero until the outermost call ends; because the field is ThreadStatic,
        /// each thread starts at zero and sees only its own count.
        /// </summary>
        private static void RunGeneratorsPrefix()
        {
            _columnGenerationDepth++;
        }

        /// <summary>
        /// A finalizer runs even when runGenerators throws, which keeps this decrement paired with
        /// the prefix's increment.
        /// </summary>
        private static void RunGeneratorsFinalizer()
        {
            _columnGenerationDepth--;
        }

        /// <summary>
        /// Only the chunk database thread counts; pauses of other named threads are ignored.
        /// </summary>
        private static void PauseThreadPrefix(string threadname)
        {
            if (threadname == ChunkThreadName) _chunkThreadPaused = true;
        }

        private static void ResumeThreadPrefix(string threadname)
        {
            if (threadname == ChunkThreadName) _chunkThreadPaused = false;
        }

        /// <summary>
        /// Set before Suspend runs, so work yields while the suspend is still under way; clearing
        /// is left to the postfix.
        /// </summary>
        private static void SuspendPrefix(bool newSuspendState)
        {
            if (newSuspendState) _serverSuspendInProgress = true;
        }

        /// <summary>
        /// __result is Harmony's name for the original's return value. Example: Suspend(true)
        /// returning false clears the flag the prefix set; returning true keeps it set until a
        /// later Suspend(false).
        /// </summary>
        private static void SuspendPostfix(bool newSuspendState, bool __result)
        {
            // Clear the flag on a resume, or when the request was rejected.
            if (!newSuspendState || !__result) _serverSuspendInProgress = false;
        }
    }
}
