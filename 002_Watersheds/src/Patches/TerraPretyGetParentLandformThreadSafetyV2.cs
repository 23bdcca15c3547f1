/*
 * Replaces the seven-parameter parent-landform lookup used in the rivers generation mode, which
 * adds mountain-range uplift to the sampled height. Prepare resolves either the weighted Height
 * and CoastalMapLoweredHeight methods, which return a height together with its mountain-range
 * effect, or their plain double forms, plus the forced-landform check and the lift helper. The
 * prefix samples a coast-lowered height, lifts it toward the mountain range, saves height, opacity
 * and uplift blocks to the thread buffers, and picks a variant with a position-seeded RNG. Which
 * branch runs depends on the delegates Prepare found.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches
{
    [HarmonyPatch]
    public class TerraPretyGetParentLandformThreadSafetyV2
    {
        private static Type _landformHeightNoiseType;

        private static FieldInfo _landformsField;
        private static FieldInfo _heightNoiseField;
        private static FieldInfo _fallbackParentLandformIdField;
        private static FieldInfo _mapGenSeedField;

        private static Func<object, int, int, double> _heightFunc;
        private static Func<object, int, int, (double height, double mountainRangeEffect)> _weightedHeightFunc;
        private static Func<object, int, int, bool> _isInForcedLandformFunc;
        private static Func<object, double, double, double> _liftTowardMountainRangeFunc;
        private static Func<object, int, int, double> _coastLoweredHeightFunc;
        private static Func<object, int, int, (double height, double mountainRangeEffect)> _weightedCoastLoweredHeightFunc;
        private static TerraPretyLandformHeightWindows _heightWindows;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyRiversGen) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            var getParentMethod = AccessTools.Method(_landformHeightNoiseType, "GetParentLandformIndexAt");
            var parameters = getParentMethod?.GetParameters();
            // Requires seven parameters with a double at position 4, the mountain-range opacity.
            // This keeps the six-parameter form with the other class.
            if (parameters == null || parameters.Length != 7 || parameters[4].ParameterType != typeof(double))
                return false;

            _landformsField = AccessTools.Field(_landformHeightNoiseType, "landforms");
            _heightNoiseField = AccessTools.Field(_landformHeightNoiseType, "heightNoise");
            _fallbackParentLandformIdField = AccessTools.Field(_landformHeightNoiseType, "fallbackParentLandformID");
            _mapGenSeedField = AccessTools.Field(_landformHeightNoiseType, "mapGenSeed");

            if (_landformsField == null
                || _heightNoiseField == null
                || _fallbackParentLandformIdField == null
                || _mapGenSeedField == null)
                return false;

            _heightWindows = TerraPretyLandformHeightWindows.TryBuild(_landformHeightNoiseType);

            var heightType = _heightNoiseField.FieldType;
            _weightedHeightFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, (double, double)>>(
                heightType, "Height", typeof((double, double)),
                typeof(int), typeof(int));
            _weightedCoastLoweredHeightFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, (double, double)>>(
                _landformHeightNoiseType, "CoastalMapLoweredHeight", typeof((double, double)),
                typeof(int), typeof(int));
            // Plain double forms are resolved only when the weighted Height is missing, so the
            // weighted coast-lowered caller can still be set while Height is plain.
            if (_weightedHeightFunc == null)
            {
                _heightFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, double>>(
                    heightType, "Height", typeof(double),
                    typeof(int), typeof(int));
                _coastLoweredHeightFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, double>>(
                    _landformHeightNoiseType, "CoastalMapLoweredHeight", typeof(double),
                    typeof(int), typeof(int));
            }
            _isInForcedLandformFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, bool>>(
                heightType, "IsInForcedLandform", typeof(bool),
                typeof(int), typeof(int));
            _liftTowardMountainRangeFunc = CompiledReflection.InstanceMethodCaller<Func<object, double, double, double>>(
                heightType, "LiftTowardMountainRangeTargetHeight", typeof(double),
                typeof(double), typeof(double));

            // The patch needs a height sampler, a way to decide how much to lift (the weighted
            // effect or the forced-landform check), and the lift helper; otherwise Harmony skips
            // it.
            bool hasHeightSelector = _weightedHeightFunc != null || _isInForcedLandformFunc != null;
            if ((_weightedHeightFunc == null && _heightFunc == null)
                || !hasHeightSelector
                || _liftTowardMountainRangeFunc == null)
            {
                return false;
            }

            return true;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "GetParentLandformIndexAt");
        }

        static bool Prefix(
            NoiseBase __instance,
            int xpos,
            int zpos,
            int unscaledXpos,
            int unscaledZpos,
            double mountainRangeOpacity,
            int temp,
            int rain,
            ref int __result)
        {
            object noiseLandforms = TerraPretyThreadSafeState.ThreadLocalNoiseLandforms ?? __instance;
            long mapGenSeed = (long)_mapGenSeedField.GetValue(noiseLandforms);

            long rngState = PositionalLcgRng.ThreadLocalPositionSeed(mapGenSeed, xpos, zpos);

            object heightNoise = _heightNoiseField.GetValue(noiseLandforms);
            var (height, heightMountainRange) = SampleCoastLoweredLandformHeight(
                noiseLandforms,
                heightNoise,
                unscaledXpos,
                unscaledZpos);
            int upliftBlocks = 0;

            if (_weightedHeightFunc != null || _weightedCoastLoweredHeightFunc != null)
            {
                // Only the opacity the sample does not already carry is applied. For opacity 0.9
                // and effect 0.2, upliftAmount is 0.7, which CalcUpliftBlocks turns into -25.
                double upliftAmount = mountainRangeOpacity - heightMountainRange;
                height = _liftTowardMountainRangeFunc(heightNoise, height, upliftAmount);
                upliftBlocks = CalcUpliftBlocks(upliftAmount);
            }
            else if (!_isInForcedLandformFunc(heightNoise, unscaledXpos, unscaledZpos))
            {
                height = _liftTowardMountainRangeFunc(heightNoise, height, mountainRangeOpacity);
            }

            // Stores height, clamped opacity and uplift, then advances this thread's cursor once.
            TerraPretyThreadSafeState.SaveNextHeightmapValue(height, mountainRangeOpacity, upliftBlocks);

            var landforms = (LandformsWorldProperty)_landformsField.GetValue(null);
            LandformHeightWindowFilter heightWindow =
                _heightWindows?.FilterForHeight(height) ?? default;
            int fallbackId = (int)_fallbackParentLandformIdField.GetValue(noiseLandforms);
            __result = LandformWeightedSelection.PickVariantIndex(
                landforms,
                temp,
                rain,
                in heightWindow,
                ref rngState,
                mapGenSeed,
                fallbackId);

            return false;
        }

        private static int CalcUpliftBlocks(double mountainRangeBeyondForcedPoint)
        {
            // Amounts up to 0.5 give 0; above that the result scales linearly to -64 at 1.0. For
            // example, 0.75 gives blendT 0.5 and -32, truncated toward zero.
            if (mountainRangeBeyondForcedPoint <= 0.5) return 0;
            double blendT = (mountainRangeBeyondForcedPoint - 0.5) / 0.5;
            return (int)(blendT * -64.0);
        }

        private static (double height, double mountainRangeEffect) SampleCoastLoweredLandformHeight(
            object instance,
            object heightNoise,
            int unscaledXpos,
            int unscaledZpos)
        {
            // Priority is the weighted coast-lowered method, then the plain one (both called on
            // the landform noise instance), then a height-noise sample. Only the last path applies
            // the coast field here.
            if (_weightedCoastLoweredHeightFunc != null)
            {
                return _weightedCoastLoweredHeightFunc(instance, unscaledXpos, unscaledZpos);
            }
            if (_coastLoweredHeightFunc != null)
            {
                // The plain form carries no mountain-range effect, so 0 is reported.
                return (_coastLoweredHeightFunc(instance, unscaledXpos, unscaledZpos), 0.0);
            }
            var (height, mountainRangeEffect) = _weightedHeightFunc == null
                ? (_heightFunc(heightNoise, unscaledXpos, unscaledZpos), 0.0)
                : _weightedHeightFunc(heightNoise, unscaledXpos, unscaledZpos);

            if (TerraPretyCoastField.Available)
            {
                int blockX = unscaledXpos * TerraGenConfig.landformMapScale;
                int blockZ = unscaledZpos * TerraGenConfig.landformMapScale;
                height = TerraPretyCoastField.LowerHeight(height, blockX, blockZ);
            }

            return (height, mountainRangeEffect);
        }
    }
}
