/*
 * Reroutes several methods of the third-party landform height noise class through shared helper
 * state so they can be called from several threads, and swaps one field read in its coast map
 * constructor for a bridge call. Each patch class looks up its target type by name in Prepare and
 * checks the parameter count and any fields it reads; returning false there makes Harmony skip
 * that patch, which is why TargetMethod can repeat the lookup without null checks. Every Prefix
 * returns false, so the original body never runs and only what is written to __result or to
 * TerraPretyThreadSafeState takes effect. Nothing is patched unless
 * WatershedsMod.IsTerraPretyRiversGen is true.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace Watersheds.Patches;

// Thread-safe replacements for TerraPrety's landform height noise methods, backed by
// per-thread state. Each patch is skipped when the target method's signature does not
// match, so versions of TerraPrety with different signatures are left alone.

[HarmonyPatch]
public class TerraPretyGetLandformIndexAtThreadSafetyV2 {
    /// <summary>
    /// These static fields are filled by Prepare and then read by TargetMethod and every Prefix
    /// call, so they are shared by all instances and threads once patching has run.
    /// </summary>
    private static Type _landformHeightNoiseType;
    private static FieldInfo _scaleField;
    private static FieldInfo _landformsField;
    private static FieldInfo _mapGenSeedField;
    private static MethodInfo _getParentMethod;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _landformHeightNoiseType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
        if (_landformHeightNoiseType is null) return false;
        var method = AccessTools.Method(_landformHeightNoiseType, "GetLandformIndexAt");
        // Only the five-parameter form is patched; a missing method gives a null length, which
        // also fails this check.
        if (method?.GetParameters().Length != 5) return false;
        _scaleField = AccessTools.Field(_landformHeightNoiseType, "scale");
        _landformsField = AccessTools.Field(_landformHeightNoiseType, "landforms");
        _mapGenSeedField = AccessTools.Field(_landformHeightNoiseType, "mapGenSeed");
        _getParentMethod = AccessTools.Method(_landformHeightNoiseType, "GetParentLandformIndexAt");
        // GetParentLandformIndexAt must take exactly seven parameters because Prefix invokes it
        // with seven values in a fixed order.
        return _scaleField is not null && _landformsField is not null && _mapGenSeedField is not null && _getParentMethod?.GetParameters().Length == 7;
    }

    static MethodBase TargetMethod() => AccessTools.Method(_landformHeightNoiseType, "GetLandformIndexAt");

    static bool Prefix(
        NoiseBase __instance,
        int unscaledXpos,
        int unscaledZpos,
        double mountainRangeOpacity,
        int temp,
        int rain,
        ref int __result
    ) {
        var scale = (float)_scaleField.GetValue(__instance);
        // The division truncates toward zero rather than flooring: with scale 64, unscaled x 1000
        // gives 15 and unscaled x -1000 gives -15.
        var xPos = (int)(unscaledXpos / scale);
        var zPos = (int)(unscaledZpos / scale);
        // The parent index still comes from the instance's own method, invoked by reflection with
        // both the scaled and the unscaled coordinates.
        var parent = (int)_getParentMethod.Invoke(__instance, [xPos, zPos, unscaledXpos, unscaledZpos, mountainRangeOpacity, temp, rain]);
        // The landforms field is read with a null target, so it is a static value shared by every
        // instance.
        var landforms = (LandformsWorldProperty)_landformsField.GetValue(null);
        // The seed comes from TerraPretyThreadSafeState.ThreadLocalNoiseLandforms when that is
        // set, and from the patched instance otherwise.
        var source = TerraPretyThreadSafeState.ThreadLocalNoiseLandforms ?? __instance;
        long mapGenSeed = (long)_mapGenSeedField.GetValue(source);
        // The final index is chosen by LandformWeightedSelection from the parent, the unscaled
        // position, the climate values and the seed.
        __result = LandformWeightedSelection.PickMutationOrParentIndex(landforms, parent, unscaledXpos, unscaledZpos, temp, rain, mapGenSeed);
        return false;
    }
}

/// <summary>
/// Covers the two-parameter SaveValueToHeightmap; the V3 class below covers the three-parameter
/// form, and because both check the same lookup, at most one of them applies.
/// </summary>
[HarmonyPatch]
public class TerraPretySaveHeightValueThreadSafetyV2 {
    private static Type _landformHeightNoiseType;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _landformHeightNoiseType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
        if (_landformHeightNoiseType is null) return false;
        var p = AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");
        return p?.GetParameters().Length == 2;
    }

    static MethodBase TargetMethod() => AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");

    /// <summary>
    /// Harmony binds these arguments by name, so the names must match the target's parameters; the
    /// values go to TerraPretyThreadSafeState instead of the original body.
    /// </summary>
    static bool Prefix(double height, double mountainRangeOpacity) {
        TerraPretyThreadSafeState.SaveNextHeightmapValue(height, mountainRangeOpacity);
        return false;
    }
}

[HarmonyPatch]
public class TerraPretySaveHeightValueThreadSafetyV3 {
    private static Type _landformHeightNoiseType;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _landformHeightNoiseType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
        if (_landformHeightNoiseType is null) return false;
        var p = AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");
        return p?.GetParameters().Length == 3;
    }

    static MethodBase TargetMethod() => AccessTools.Method(_landformHeightNoiseType, "SaveValueToHeightmap");

    /// <summary>
    /// Same as the two-parameter patch, with the uplift amount forwarded as well.
    /// </summary>
    static bool Prefix(double height, double mountainRangeOpacity, int upliftAmount) {
        TerraPretyThreadSafeState.SaveNextHeightmapValue(height, mountainRangeOpacity, upliftAmount);
        return false;
    }
}

[HarmonyPatch]
public class TerraPretyGetUpliftDataThreadSafety {
    private static Type _landformHeightNoiseType;
    private static FieldInfo _sapiField;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _landformHeightNoiseType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
        if (_landformHeightNoiseType is null) return false;
        if (AccessTools.Method(_landformHeightNoiseType, "GetUpliftData") is null) return false;
        _sapiField = AccessTools.Field(_landformHeightNoiseType, "sapi");
        return _sapiField is not null;
    }

    static MethodBase TargetMethod() => AccessTools.Method(_landformHeightNoiseType, "GetUpliftData");

    /// <summary>
    /// Builds a new region map from TerraPretyThreadSafeState.UpliftMapValues instead of running
    /// the original.
    /// </summary>
    static bool Prefix(NoiseBase __instance, ref IntDataMap2D __result) {
        var values = TerraPretyThreadSafeState.UpliftMapValues;
        // When no values have been recorded, the caller gets null.
        if (values is null) {
            __result = null;
            return false;
        }
        // The server API is read from the instance only so that it can be passed on to
        // CopyToLandformRegionMap.
        var sapi = (ICoreServerAPI)_sapiField.GetValue(__instance);
        __result = TerraPretyThreadSafeState.CopyToLandformRegionMap(values, sapi);
        return false;
    }
}

[HarmonyPatch]
public class TerraPretyGetMountainRangeDataThreadSafety {
    private static Type _landformHeightNoiseType;
    private static FieldInfo _sapiField;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _landformHeightNoiseType = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise");
        if (_landformHeightNoiseType is null) return false;
        if (AccessTools.Method(_landformHeightNoiseType, "GetMountainRangeData") is null) return false;
        _sapiField = AccessTools.Field(_landformHeightNoiseType, "sapi");
        return _sapiField is not null;
    }

    static MethodBase TargetMethod() => AccessTools.Method(_landformHeightNoiseType, "GetMountainRangeData");

    /// <summary>
    /// Same as the uplift patch, but built from the mountain range values.
    /// </summary>
    static bool Prefix(NoiseBase __instance, ref IntDataMap2D __result) {
        var values = TerraPretyThreadSafeState.MountainRangeMapValues;
        if (values is null) {
            __result = null;
            return false;
        }
        var sapi = (ICoreServerAPI)_sapiField.GetValue(__instance);
        __result = TerraPretyThreadSafeState.CopyToLandformRegionMap(values, sapi);
        return false;
    }
}

// Replace the first read of GenMaps.oceanGen in TerraPrety's CoastMap constructor with a
// call to TerraPretyCoastMapBridge.ResolveOceanGen.
[HarmonyPatch]
public class TerraPretyCoastMapCtorPatch {
    private static Type _coastMapType;

    static bool Prepare() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;
        _coastMapType = AccessTools.TypeByName("TerraPrety.Rivers.CoastMap");
        if (_coastMapType is null) return false;
        // This constructor signature must match the one in TargetMethod exactly, or the patch is
        // skipped.
        var ctor = AccessTools.Constructor(_coastMapType, [typeof(long), typeof(int), typeof(ICoreServerAPI)]);
        if (ctor is null) return false;
        var field = AccessTools.Field(typeof(GenMaps), "oceanGen");
        return field is not null;
    }

    static MethodBase TargetMethod() => AccessTools.Constructor(_coastMapType, [typeof(long), typeof(int), typeof(ICoreServerAPI)]);

    /// <summary>
    /// Ldfld pops the object reference and pushes the field's value, so turning it into a call
    /// keeps the stack balanced only if ResolveOceanGen takes that GenMaps reference as its single
    /// argument and returns the field's type. Later reads of the field are left as they are, and if
    /// no read is found, the instructions come back unchanged.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
        var field = AccessTools.Field(typeof(GenMaps), "oceanGen");
        var method = AccessTools.Method(typeof(TerraPretyCoastMapBridge), nameof(TerraPretyCoastMapBridge.ResolveOceanGen));
        var list = instructions.ToList();
        for (int i = 0; i < list.Count; i++) {
            if (list[i].opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(list[i].operand, field)) {
                list[i].opcode = System.Reflection.Emit.OpCodes.Call;
                list[i].operand = method;
                return list;
            }
        }
        return list;
    }
}
