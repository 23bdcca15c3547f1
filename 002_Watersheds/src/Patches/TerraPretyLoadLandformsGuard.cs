/*
 * Makes the add-on's landform loading run once across all threads until it is reset. Prepare
 * resolves the landform noise type and, as a side step, caches a compiled caller for its
 * oceanicity comparison method in the shared thread-safe state. The prefix lets only the first
 * caller through.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

namespace Watersheds.Patches
{
    [HarmonyPatch]
    public class TerraPretyLoadLandformsGuard
    {
        private static int _loaded;

        private static Type _landformHeightNoiseType;

        public static void Reset()
        {
            Interlocked.Exchange(ref _loaded, 0);
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch. The same check guarantees that
        /// TargetMethod's lookup is not null.
        /// </summary>
        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            if (AccessTools.Method(_landformHeightNoiseType, "LoadLandforms") == null) return false;

            CacheOceanicityComparisonThresholdDelegate();

            return true;
        }

        private static void CacheOceanicityComparisonThresholdDelegate()
        {
            var typed = CompiledReflection.InstanceMethodCaller<Func<object, int, int, float, float>>(
                _landformHeightNoiseType, "GetCompValueForOceanicity",
                typeof(float), typeof(int), typeof(int), typeof(float));

            // When the method is missing, IsComparisonThresholdAvailable stays false and threshold
            // queries return 1f.
            if (typed == null) return;

            TerraPretyThreadSafeState.GetComparisonThresholdDelegate = typed;
            TerraPretyThreadSafeState.IsComparisonThresholdAvailable = true;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "LoadLandforms");
        }

        static bool Prefix()
        {
            // Exchange sets the flag to 1 atomically and returns the old value. Only the call that
            // saw 0 runs the method body, and later calls are skipped until Reset stores 0.
            return Interlocked.Exchange(ref _loaded, 1) == 0;
        }
    }
}
