/*
 * holds the block light switches and values as static properties. They are recomputed only in
 * Update, so hot loops read plain properties. A switch is on only when the feature is enabled and
 * every engine capability it needs is available. Refresh re-runs Update with the last config, e.g.
 * after availability changes, and Clear returns everything to off and defaults.
 */
using System;
using IxviBex.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Features.BlockLight;

/// <summary>live switches read on hot paths, computed once per config update
/// so the loops read plain fields.</summary>
internal static class BlockLightGates {
    /// <summary>
    /// remembered so Refresh can re-apply it; null after Clear.
    /// </summary>
    private static BlockLightConfig lastConfig;

    internal static bool DirectionalSun { get; private set; }
    internal static bool SmoothFaces { get; private set; }
    internal static bool SmoothCross { get; private set; }
    internal static bool SmoothWideShapes { get; private set; }
    internal static bool SmoothEntities { get; private set; }
    /// <summary>
    /// true if any in-mesh smoothing switch is on; entity smoothing is not part of it.
    /// </summary>
    internal static bool SmoothInMesh => SmoothFaces || SmoothCross || SmoothWideShapes;
    internal static int Range { get; private set; } = 96;
    internal static float ShadowBrightness { get; private set; } = 0.7f;
    internal static float AmbientFloor { get; private set; } = 0.3f;
    /// <summary>debug build with the bake log toggle on</summary>
    internal static bool BakeLog { get; private set; }

    internal static void Update(BlockLightConfig config) {
        lastConfig = config;
        // directional sun needs all three engine capabilities; if any is missing it stays off.
        DirectionalSun = config.Enabled
            && EngineCompat.IsAvailable(ModFeature.BlockLightMesh)
            && EngineCompat.IsAvailable(ModFeature.BlockLightRelightThread)
            && EngineCompat.IsAvailable(ModFeature.BlockLightSun);
        SmoothFaces = config.Enabled
            && EngineCompat.IsAvailable(ModFeature.BlockLightSmoothFaces);
        SmoothCross = config.Enabled
            && EngineCompat.IsAvailable(ModFeature.BlockLightSmoothCross);
        SmoothWideShapes = config.Enabled
            && EngineCompat.IsAvailable(ModFeature.BlockLightSmoothWideShapes);
        SmoothEntities = config.Enabled
            && EngineCompat.IsAvailable(ModFeature.BlockLightSmoothEntities);
        // at least 32 blocks, e.g. a configured 16 becomes 32.
        Range = Math.Max(32, config.RangeBlocks);
        // clamped to 0..1, e.g. 1.3 becomes 1.
        ShadowBrightness = System.Math.Clamp(config.ShadowBrightness, 0f, 1f);
        AmbientFloor = System.Math.Clamp(config.AmbientFloor, 0f, 1f);
        BakeLog = IxviBexSystem.Debug && config.DebugBakeLog;
    }

    /// <summary>re-applies the last config</summary>
    internal static void Refresh() {
        // does nothing if Update was never called or Clear ran last.
        if (lastConfig != null) Update(lastConfig);
    }

    /// <summary>
    /// defaults match BlockLightConfig's own defaults, with every switch off.
    /// </summary>
    internal static void Clear() {
        lastConfig = null;
        DirectionalSun = false;
        SmoothFaces = false;
        SmoothCross = false;
        SmoothWideShapes = false;
        SmoothEntities = false;
        Range = 96;
        ShadowBrightness = 0.7f;
        AmbientFloor = 0.3f;
        BakeLog = false;
    }
}
