/*
 * Keeps one uplift map per region in ThreadSafeRegionCache under the key MapType.
 * CaptureAfterLandformGen stores a copy of the current thread's uplift values after a landform
 * pass has run for a region, but only when Active. GetUpheavalMap returns the cached map; on a
 * miss it runs the landform generator itself over the padded region and snapshots the values left
 * in TerraPretyThreadSafeState.
 */
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.Coordinates;
using static Watersheds.WorldGen.Mapping;

namespace Watersheds.Patches;

// Caches TerraPrety's uplift data per region.
internal static class TerraPretyUpliftBridge {
    public const string MapType = "tpuplift";

    // Detected once at assembly load.
    private static readonly bool _terraPretyProvidesUplift = DetectUpliftSupport();
    public static bool Active => _terraPretyProvidesUplift;

    private static bool DetectUpliftSupport() {
        if (!WatershedsMod.IsTerraPretyRiversGen) return false;

        var lhn = HarmonyLib.AccessTools.TypeByName(
            "TerraPrety.LandformHeights.LandformHeightNoise");
        if (lhn is null) return false;
        if (HarmonyLib.AccessTools.Method(lhn, "GetUpliftData") is null) return false;

        // SaveValueToHeightmap must accept the 3-arg form (height, opacity, uplift).
        var save3 = HarmonyLib.AccessTools.Method(lhn, "SaveValueToHeightmap");
        // This needs both GetUpliftData and the three-parameter SaveValueToHeightmap, the same
        // conditions under which the uplift and V3 save patches apply.
        return save3?.GetParameters().Length == 3;
    }

    public static void CaptureAfterLandformGen(int regionX, int regionZ) {
        if (!Active) return;
        // The values are copied into a new array, so later landform passes on this thread cannot
        // change the stored map.
        var copy = SnapshotThreadLocalUplift();
        if (copy is not null)
            ThreadSafeRegionCache.StoreRegionMap(MapType, new MapCoordinate(regionX, regionZ), copy);
    }

    public static IntDataMap2D GetUpheavalMap(MapCoordinate regionCoordinate, int regionSize) =>
        ThreadSafeRegionCache.GetOrAddRegionMap(MapType, regionCoordinate,
            () => GenerateForRegion(regionCoordinate, regionSize));

    // Runs the landform generator over the padded region so the uplift values are filled.
    private static IntDataMap2D GenerateForRegion(MapCoordinate regionCoordinate, int regionSize) {
        var landformLayer = WatershedsMod.Instance?.LandformsGenerator;
        if (landformLayer is null)
            throw new System.InvalidOperationException("Watersheds landforms generator is null.");

        int padding = TerraGenConfig.landformMapPadding;
        // The coordinates are in landform-map cells. For example, with regionSize 512, scale 4 and
        // padding 4, scaledSize is 128, and region (2, -1) starts at x 252 and z -132 and spans
        // 136 cells each way.
        int scaledSize = regionSize / TerraGenConfig.landformMapScale;
        // The lock serialises callers that share the one generator instance; the snapshot is taken
        // afterwards on the same thread, outside the lock.
        lock (landformLayer) {
            landformLayer.GenLayer(
                regionCoordinate.X * scaledSize - padding,
                regionCoordinate.Z * scaledSize - padding,
                scaledSize + 2 * padding,
                scaledSize + 2 * padding
            );
        }
        return SnapshotThreadLocalUplift();
    }

    // Copies the current thread's uplift values into a padded region map.
    private static IntDataMap2D SnapshotThreadLocalUplift() {
        var values = TerraPretyThreadSafeState.UpliftMapValues;
        // When nothing has been recorded, the result is null: Capture then stores nothing, and
        // GenerateForRegion returns null.
        if (values is null) return null;

        int padding = TerraGenConfig.landformMapPadding;
        var copy = new int[values.Length];
        values.CopyTo(copy, 0);
        // The padding on both sides is landformMapPadding, which matches the padded area that
        // GenerateForRegion asks the generator for.
        return new IntDataMap2D {
            Data = copy,
            Size = TerraPretyThreadSafeState.XSize,
            TopLeftPadding = padding,
            BottomRightPadding = padding,
        };
    }
}
