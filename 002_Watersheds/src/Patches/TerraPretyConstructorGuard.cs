/*
 * Serialises construction of the landform map layer and captures the landform noise instance that
 * its constructor writes into a static field. The prefix takes a process-wide Monitor and pushes
 * the field's current value onto a per-thread stack. The postfix pops that value, records the
 * newly built instance as this thread's instance (and as the shared one if none is set), puts the
 * previous value back, and releases the lock. Prefix and postfix must pair on the same thread,
 * because the Monitor is held across the constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.ServerMods;

namespace Watersheds.Patches
{
    [HarmonyPatch]
    public class TerraPretyConstructorGuard
    {
        private static readonly object _constructorLock = new object();
        private static Type _mapLayerType;
        private static FieldInfo _noiseLandformsField;

        [ThreadStatic]
        private static Stack<object> _savedConstructorStack;

        public static void Reset()
        {
            // Clears the static field itself. The field is read and written with a null instance,
            // so it is static.
            _noiseLandformsField?.SetValue(null, null);
        }

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _mapLayerType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.MapLayerLandformsSmooth");

            if (_mapLayerType == null) return false;

            _noiseLandformsField = AccessTools.Field(_mapLayerType, "noiseLandforms");

            return _noiseLandformsField != null;
        }

        static MethodBase TargetMethod()
        {
            var constructors = AccessTools.GetDeclaredConstructors(_mapLayerType);
            foreach (var ctor in constructors)
            {
                var parameters = ctor.GetParameters();
                // Picks the five-parameter constructor that starts with long and NoiseClimate.
                // Returning null leaves Harmony with no target.
                if (parameters.Length == 5
                    && parameters[0].ParameterType == typeof(long)
                    && parameters[1].ParameterType == typeof(NoiseClimate))
                {
                    return ctor;
                }
            }
            return null;
        }

        static void Prefix()
        {
            Monitor.Enter(_constructorLock);

            if (_savedConstructorStack == null)
                _savedConstructorStack = new Stack<object>();

            var currentValue = _noiseLandformsField.GetValue(null);
            _savedConstructorStack.Push(currentValue);
        }

        static void Postfix()
        {
            try
            {
                object newValue = _noiseLandformsField.GetValue(null);
                object savedValue = _savedConstructorStack.Pop();

                // Reference comparison: only a fresh instance that differs from the one saved
                // before construction is recorded.
                if (newValue != null && newValue != savedValue)
                {
                    TerraPretyThreadSafeState.ThreadLocalNoiseLandforms = newValue;
                    if (TerraPretyThreadSafeState.SharedNoiseLandforms == null)
                    {
                        TerraPretyThreadSafeState.SharedNoiseLandforms = newValue;
                    }
                }

                // When the saved value was null, the new instance stays in the static field, so
                // the first construction leaves it set.
                if (savedValue != null)
                {
                    _noiseLandformsField.SetValue(null, savedValue);
                }
            }
            finally
            {
                // The finally block releases the lock even when a reflection call or Pop throws.
                Monitor.Exit(_constructorLock);
            }
        }
    }
}
