/*
 * Replaces the add-on's landform-noise methods with versions that read and write only per-thread
 * state, and whose landform picks depend on position and seed rather than thread timing. Preparing
 * a heightmap allocates the thread's buffers. Each parent-landform lookup samples height, may
 * lower it near coasts, saves it at the thread cursor, and picks a variant with an RNG seeded from
 * the map seed and position. A landform-index lookup scales its coordinates, runs that parent
 * lookup, then picks a mutation or keeps the parent. Height-data requests copy the thread buffer.
 * Every prefix returns false, so the target body never runs, and each Prepare checks signatures so
 * Harmony skips a patch whose target does not match.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches
{
    [HarmonyPatch]
    public class TerraPretyGetParentLandformThreadSafety
    {
        private static Type _landformHeightNoiseType;

        private static FieldInfo _landformsField;
        private static FieldInfo _heightNoiseField;
        private static FieldInfo _fallbackParentLandformIdField;
        private static FieldInfo _mapGenSeedField;

        /// <summary>
        /// A compiled caller for the height noise's Height method, so each sample avoids
        /// MethodInfo.Invoke.
        /// </summary>
        private static Func<object, int, int, double> _heightFunc;
        /// <summary>
        /// May be null when the height-window fields are absent, and then selection uses a default
        /// filter.
        /// </summary>
        private static TerraPretyLandformHeightWindows _heightWindows;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            var getParentMethod = AccessTools.Method(_landformHeightNoiseType, "GetParentLandformIndexAt");
            // Only the six-parameter form is handled here; the seven-parameter form with
            // mountain-range opacity is patched by the V2 class.
            if (getParentMethod == null || getParentMethod.GetParameters().Length != 6) return false;

            _landformsField = AccessTools.Field(_landformHeightNoiseType, "landforms");
            _heightNoiseField = AccessTools.Field(_landformHeightNoiseType, "heightNoise");
            _fallbackParentLandformIdField = AccessTools.Field(_landformHeightNoiseType, "fallbackParentLandformID");
            _mapGenSeedField = AccessTools.Field(_landformHeightNoiseType, "mapGenSeed");

            if (_landformsField == null
                || _heightNoiseField == null
                || _fallbackParentLandformIdField == null
                || _mapGenSeedField == null)
                return false;

            // A null result does not block the patch; it only means height windows are not
            // applied.
            _heightWindows = TerraPretyLandformHeightWindows.TryBuild(_landformHeightNoiseType);
            _heightFunc = CompiledReflection.InstanceMethodCaller<Func<object, int, int, double>>(
                _heightNoiseField.FieldType, "Height",
                typeof(double), typeof(int), typeof(int));

            if (_heightFunc == null) return false;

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
            int temp,
            int rain,
            ref int __result)
        {
            // Prefers the instance captured by this thread's constructor guard and falls back to
            // the patched instance, so seed and height noise come from the thread's own layer.
            object noiseLandforms = TerraPretyThreadSafeState.ThreadLocalNoiseLandforms ?? __instance;
            long mapGenSeed = (long)_mapGenSeedField.GetValue(noiseLandforms);
            // The seed depends only on the map seed and scaled position, so a position gets the
            // same pick whichever thread samples it and in whatever order.
            long rngState = PositionalLcgRng.ThreadLocalPositionSeed(mapGenSeed, xpos, zpos);

            object heightNoise = _heightNoiseField.GetValue(noiseLandforms);
            double height = _heightFunc(heightNoise, unscaledXpos, unscaledZpos);

            if (TerraPretyCoastField.Available)
            {
                // Unscaled coordinates are multiplied by the landform map scale to get block
                // coordinates for the coast field: at scale s, unscaled 10 becomes block 10s.
                int blockX = unscaledXpos * TerraGenConfig.landformMapScale;
                int blockZ = unscaledZpos * TerraGenConfig.landformMapScale;
                height = TerraPretyCoastField.LowerHeight(height, blockX, blockZ);
            }

            // Saving advances the thread cursor. Calls must therefore come in the cursor's
            // Z-then-X order after a prepare call, or values land in the wrong cells.
            TerraPretyThreadSafeState.SaveNextHeightmapValue(height);

            // The landforms field is read with a null instance, so every thread sees the same
            // static landform list.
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

            // False skips the target body, since __result is already set.
            return false;
        }
    }

    [HarmonyPatch]
    public class TerraPretyGetLandformIndexAtThreadSafety
    {
        private static Type _landformHeightNoiseType;
        private static FieldInfo _scaleField;
        private static FieldInfo _landformsField;
        private static FieldInfo _mapGenSeedField;
        private static MethodInfo _getParentMethod;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            var method = AccessTools.Method(_landformHeightNoiseType, "GetLandformIndexAt");
            if (method == null || method.GetParameters().Length != 4) return false;

            _scaleField = AccessTools.Field(_landformHeightNoiseType, "scale");
            _landformsField = AccessTools.Field(_landformHeightNoiseType, "landforms");
            _mapGenSeedField = AccessTools.Field(_landformHeightNoiseType, "mapGenSeed");
            _getParentMethod = AccessTools.Method(_landformHeightNoiseType, "GetParentLandformIndexAt");

            if (_scaleField == null
                || _landformsField == null
                || _mapGenSeedField == null
                || _getParentMethod == null
                || _getParentMethod.GetParameters().Length != 6)
                return false;

            return true;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "GetLandformIndexAt");
        }

        static bool Prefix(
            NoiseBase __instance,
            int unscaledXpos,
            int unscaledZpos,
            int temp,
            int rain,
            ref int __result)
        {
            // Scale is read from the patched instance, while the seed below comes from the
            // thread-local instance when there is one. With scale 2.5, unscaled 100 becomes 40;
            // the int cast truncates toward zero, so -7 at scale 2 becomes -3.
            float scale = (float)_scaleField.GetValue(__instance);
            int scaledX = (int)(unscaledXpos / scale);
            int scaledZ = (int)(unscaledZpos / scale);

            // Invoking the method through reflection runs the Harmony-patched body, so the parent
            // prefix above executes: it samples height, saves one heightmap value and advances
            // this thread's cursor.
            int parentIndex = (int)_getParentMethod.Invoke(__instance, new object[]
            {
                scaledX, scaledZ, unscaledXpos, unscaledZpos, temp, rain
            });

            var landforms = (LandformsWorldProperty)_landformsField.GetValue(null);

            object noiseLandforms = TerraPretyThreadSafeState.ThreadLocalNoiseLandforms ?? __instance;
            long mapGenSeed = (long)_mapGenSeedField.GetValue(noiseLandforms);
            // The mutation choice is seeded from the map seed and unscaled position, and it either
            // returns a mutation index or keeps the parent.
            __result = LandformWeightedSelection.PickMutationOrParentIndex(
                landforms,
                parentIndex,
                unscaledXpos,
                unscaledZpos,
                temp,
                rain,
                mapGenSeed);
            return false;
        }
    }

    [HarmonyPatch]
    public class TerraPretyPrepareHeightmapThreadSafety
    {
        private static Type _landformHeightNoiseType;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            return _landformHeightNoiseType != null;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "PrepareForNewHeightmap");
        }

        /// <summary>
        /// Fresh arrays are allocated on every call, so buffers are never shared between threads or
        /// reused across heightmaps. The mountain-range buffer is allocated only in the rivers
        /// generation mode, and the uplift buffer only when the uplift bridge is active.
        /// </summary>
        static bool Prefix(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            TerraPretyThreadSafeState.HeightMapValues = new int[sizeX * sizeZ];

            if (WatershedsMod.IsTerraPretyRiversGen)
            {
                TerraPretyThreadSafeState.MountainRangeMapValues = new int[sizeX * sizeZ];
            }

            if (TerraPretyUpliftBridge.Active)
            {
                TerraPretyThreadSafeState.UpliftMapValues = new int[sizeX * sizeZ];
            }

            // Resetting the cursor to the origin lines up the following saves with cell 0.
            TerraPretyThreadSafeState.XPos = 0;
            TerraPretyThreadSafeState.ZPos = 0;
            TerraPretyThreadSafeState.XSize = sizeX;
            TerraPretyThreadSafeState.ZSize = sizeZ;

            return false;
        }
    }

    [HarmonyPatch]
    public class TerraPretySaveHeightValueThreadSafety
    {
        private static Type _landformHeightNoiseType;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            var method = AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");
            if (method == null || method.GetParameters().Length != 1) return false;

            return true;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");
        }

        /// <summary>
        /// Routes the add-on's own height saves into the same per-thread buffer and cursor used by
        /// the parent lookup.
        /// </summary>
        static bool Prefix(double height)
        {
            TerraPretyThreadSafeState.SaveNextHeightmapValue(height);
            return false;
        }
    }

    [HarmonyPatch]
    public class TerraPretyGetHeightDataThreadSafety
    {
        private static Type _landformHeightNoiseType;
        private static FieldInfo _sapiField;

        static bool Prepare()
        {
            if (!WatershedsMod.IsTerraPretyLoaded) return false;

            _landformHeightNoiseType = AccessTools.TypeByName(
                "TerraPrety.LandformHeights.LandformHeightNoise");

            if (_landformHeightNoiseType == null) return false;

            _sapiField = AccessTools.Field(_landformHeightNoiseType, "sapi");

            if (_sapiField == null) return false;

            return true;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(_landformHeightNoiseType, "GetHeightData");
        }

        static bool Prefix(NoiseBase __instance, ref IntDataMap2D __result)
        {
            var heightmap = TerraPretyThreadSafeState.HeightMapValues;

            // Without a prepare call on this thread there is no buffer, so the result is null
            // rather than another thread's data.
            if (heightmap == null)
            {
                __result = null;
                return false;
            }

            var sapi = (Vintagestory.API.Server.ICoreServerAPI)_sapiField.GetValue(__instance);
            // The server API is read from the patched instance and used only for the region size.
            __result = TerraPretyThreadSafeState.CopyToLandformRegionMap(heightmap, sapi);

            return false;
        }
    }

    /// <summary>
    /// Reads each landform's minHeight and maxHeight through cached reflection, so a sampled height
    /// can narrow which landforms are eligible.
    /// </summary>
    internal sealed class TerraPretyLandformHeightWindows
    {
        private readonly FieldInfo _landformsHeightsField;
        private readonly FieldInfo _heightWindowsByIndexField;
        private readonly Func<object, double> _readMinHeight;
        private readonly Func<object, double> _readMaxHeight;

        private TerraPretyLandformHeightWindows(
            FieldInfo landformsHeightsField,
            FieldInfo heightWindowsByIndexField,
            Func<object, double> readMinHeight,
            Func<object, double> readMaxHeight)
        {
            _landformsHeightsField = landformsHeightsField;
            _heightWindowsByIndexField = heightWindowsByIndexField;
            _readMinHeight = readMinHeight;
            _readMaxHeight = readMaxHeight;
        }

        /// <summary>
        /// Walks from the noise type's landformsHeights field to its LandformHeightsByIndex array
        /// and then to the array's element type. It returns null at the first missing piece.
        /// </summary>
        public static TerraPretyLandformHeightWindows TryBuild(Type landformHeightNoiseType)
        {
            var landformsHeightsField = AccessTools.Field(landformHeightNoiseType, "landformsHeights");
            if (landformsHeightsField == null) return null;

            var heightWindowsByIndexField = AccessTools.Field(
                landformsHeightsField.FieldType,
                "LandformHeightsByIndex");
            if (heightWindowsByIndexField == null) return null;

            var elementType = heightWindowsByIndexField.FieldType.GetElementType();
            if (elementType == null) return null;

            var readMinHeight = CompiledReflection.ObjectFieldGetter<double>(elementType, "minHeight");
            var readMaxHeight = CompiledReflection.ObjectFieldGetter<double>(elementType, "maxHeight");
            if (readMinHeight == null || readMaxHeight == null) return null;

            return new TerraPretyLandformHeightWindows(
                landformsHeightsField,
                heightWindowsByIndexField,
                readMinHeight,
                readMaxHeight);
        }

        public LandformHeightWindowFilter FilterForHeight(double sampledHeight)
        {
            // The static field is read on every call, so landform heights loaded after Prepare are
            // picked up. When it is null, the filter carries a null array.
            object landformsHeights = _landformsHeightsField.GetValue(null);
            var heightWindowsByIndex =
                landformsHeights == null
                    ? null
                    : _heightWindowsByIndexField.GetValue(landformsHeights) as Array;

            return new LandformHeightWindowFilter(
                heightWindowsByIndex,
                _readMinHeight,
                _readMaxHeight,
                sampledHeight);
        }
    }
}
