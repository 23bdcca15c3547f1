/*
 * Resolves private engine fields and methods into Harmony accessor delegates, so the shadow code
 * can read terrain mesh pools, entity renderers, and the state of held-item and dropped-item
 * renderers. Terrain access and entity access are each resolved lazily, and only once, by
 * EnsureTerrain and EnsureEntities. Their flags then gate the rest, and the thin pool accessors
 * assume EnsureTerrain has already returned true. While a sink is set, the held-item patch hands
 * every RenderItem call to it, which lets the engine's own held-item path be replayed into a
 * capture.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using IxviBex.Core;

namespace IxviBex.Features.DynamicShadows.Engine;

// Private engine state, reached through access tools. Extraction is lazy and
// catches: a missing field turns the dependent part of the feature off.
internal static class EngineAccess
{
    /// <summary>
    /// Once set, EnsureTerrain returns the stored TerrainOk without looking again, whether the
    /// earlier lookup succeeded or failed.
    /// </summary>
    private static bool _terrainResolved;
    private static bool _entitiesResolved;
    private static AccessTools.FieldRef<ClientMain, ChunkRenderer> _chunkRenderer;
    private static AccessTools.FieldRef<MeshDataPoolManager, List<MeshDataPool>> _pools;
    private static AccessTools.FieldRef<MeshDataPool, List<ModelDataPoolLocation>> _locations;
    private static AccessTools.FieldRef<MeshDataPool, MeshRef> _modelRef;
    private static AccessTools.FieldRef<MeshDataPool, Vec3i> _poolOrigin;
    private static AccessTools.FieldRef<MeshDataPool, int> _dimensionId;
    private static AccessTools.FieldRef<ClientMain, Dictionary<long, EntityRenderer>> _entityRenderers;

    internal static bool TerrainOk { get; private set; }
    internal static bool EntitiesOk { get; private set; }

    internal static bool EnsureTerrain(ILogger logger)
    {
        if (_terrainResolved) return TerrainOk;
        // Marked before the lookup so that the catch path also counts as resolved: a failure is
        // warned about once, not on every call.
        _terrainResolved = true;
        try
        {
            _chunkRenderer = AccessTools.FieldRefAccess<ClientMain, ChunkRenderer>("chunkRenderer");
            _pools = AccessTools.FieldRefAccess<MeshDataPoolManager, List<MeshDataPool>>("pools");
            _locations = AccessTools.FieldRefAccess<MeshDataPool, List<ModelDataPoolLocation>>("poolLocations");
            _modelRef = AccessTools.FieldRefAccess<MeshDataPool, MeshRef>("modelRef");
            _poolOrigin = AccessTools.FieldRefAccess<MeshDataPool, Vec3i>("poolOrigin");
            _dimensionId = AccessTools.FieldRefAccess<MeshDataPool, int>("dimensionId");
            // Reached only when all six terrain accessors resolved; one missing field leaves
            // TerrainOk false for the whole group.
            TerrainOk = true;
        }
        catch (Exception ex)
        {
            logger.Warning("[IxviBex] Dynamic shadows cannot reach the terrain pools (" + ex.Message + "); the feature is off.");
            TerrainOk = false;
        }
        return TerrainOk;
    }

    internal static bool EnsureEntities(ILogger logger)
    {
        if (_entitiesResolved) return EntitiesOk;
        // Same one-shot rule as terrain: a failed lookup keeps EntitiesOk false without retrying.
        _entitiesResolved = true;
        try
        {
            _entityRenderers = AccessTools.FieldRefAccess<ClientMain, Dictionary<long, EntityRenderer>>("EntityRenderers");
            EntitiesOk = true;
        }
        catch (Exception ex)
        {
            logger.Warning("[IxviBex] Dynamic shadows: cannot reach entity renderers (" + ex.Message + "); creatures cast no shadow.");
            EntitiesOk = false;
        }
        return EntitiesOk;
    }

    /// <summary>
    /// Returns null both when terrain access is off and when the read throws, so callers have a
    /// single value to check.
    /// </summary>
    internal static ChunkRenderer ChunkRenderer(ClientMain game)
    {
        if (!TerrainOk) return null;
        try { return _chunkRenderer(game); }
        catch { return null; }
    }
    /// <summary>
    /// No TerrainOk check here: callers must already have seen EnsureTerrain return true (or
    /// EnsureEntities, for EntityRenderers), otherwise the delegate is still null and the call
    /// throws.
    /// </summary>
    internal static List<MeshDataPool> Pools(MeshDataPoolManager m) => _pools(m);
    internal static List<ModelDataPoolLocation> Locations(MeshDataPool p) => _locations(p);
    internal static MeshRef ModelRef(MeshDataPool p) => _modelRef(p);
    internal static Vec3i PoolOrigin(MeshDataPool p) => _poolOrigin(p);
    internal static int DimensionId(MeshDataPool p) => _dimensionId(p);
    internal static Dictionary<long, EntityRenderer> EntityRenderers(ClientMain game) => _entityRenderers(game);
}

// Capture for held items drawn through EntityShapeRenderer.RenderItem. While a
// capture sink is set, the sink receives the item and the engine's own draw is
// skipped.
[EngineBinding(ModFeature.ShadowHeldItems)]
[HarmonyPatch(typeof(EntityShapeRenderer), "RenderItem")]
internal static class HeldItemCapturePatch
{
    /// <summary>
    /// Receives exactly the arguments of the intercepted RenderItem call, plus the renderer it was
    /// called on.
    /// </summary>
    internal delegate void Sink(EntityShapeRenderer holder, ItemStack stack,
        AttachmentPointAndPose apap, ItemRenderInfo renderInfo);

    // The engine's RenderHeldItem(float, bool, bool), callable for a replay.
    internal static readonly Action<EntityShapeRenderer, float, bool, bool> RenderHeldItem =
        AccessTools.MethodDelegate<Action<EntityShapeRenderer, float, bool, bool>>(
            AccessTools.Method(typeof(EntityShapeRenderer), "RenderHeldItem",
                new[] { typeof(float), typeof(bool), typeof(bool) }));

    // The renderer's isSpectator flag.
    internal static readonly AccessTools.FieldRef<EntityShapeRenderer, bool> IsSpectator =
        AccessTools.FieldRefAccess<EntityShapeRenderer, bool>("isSpectator");

    /// <summary>
    /// While non-null, every RenderItem call is diverted to this sink; setting it back to null
    /// restores the engine's own drawing.
    /// </summary>
    internal static Sink Capture;

    [HarmonyPrefix]
    static bool Prefix(EntityShapeRenderer __instance, ItemStack stack,
        AttachmentPointAndPose apap, ItemRenderInfo renderInfo)
    {
        // Read once into a local so the null check and the call use the same delegate, even if
        // Capture changes in between.
        Sink sink = Capture;
        if (sink == null) return true;
        try { sink(__instance, stack, apap, renderInfo); }
        catch (Exception ex) { EngineCompat.Failed(ModFeature.ShadowHeldItems, ex); }
        // Returning false makes Harmony skip the original RenderItem; this happens even when the
        // sink threw, so a failing capture draws nothing instead of falling back to the engine.
        return false;
    }
}

// Private state of the engine's dropped-item renderer: its interpolated position,
// rotation angles and model matrix setup.
[EngineBinding(ModFeature.ShadowDroppedItems)]
internal static class DroppedItemAccess
{
    /// <summary>
    /// Each FieldRef returns a reference into the live renderer, so assigning through it changes
    /// the renderer's own field.
    /// </summary>
    internal static readonly AccessTools.FieldRef<EntityItemRenderer, Vec3d> LerpedPos =
        AccessTools.FieldRefAccess<EntityItemRenderer, Vec3d>("lerpedPos");
    internal static readonly AccessTools.FieldRef<EntityItemRenderer, float> XAngle =
        AccessTools.FieldRefAccess<EntityItemRenderer, float>("xangle");
    internal static readonly AccessTools.FieldRef<EntityItemRenderer, float> YAngle =
        AccessTools.FieldRefAccess<EntityItemRenderer, float>("yangle");
    internal static readonly AccessTools.FieldRef<EntityItemRenderer, float> ZAngle =
        AccessTools.FieldRefAccess<EntityItemRenderer, float>("zangle");
    // The model matrix only, bound as a non-virtual call.
    internal static readonly Action<EntityItemRenderer, ItemRenderInfo, bool, float> LoadModelMatrix =
        AccessTools.MethodDelegate<Action<EntityItemRenderer, ItemRenderInfo, bool, float>>(
            AccessTools.Method(typeof(EntityItemRenderer), "LoadModelMatrix",
                new[] { typeof(ItemRenderInfo), typeof(bool), typeof(float) }), null, false);
}
