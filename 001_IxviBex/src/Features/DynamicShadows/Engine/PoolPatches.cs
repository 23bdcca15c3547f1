/*
 * Harmony postfixes that report terrain mesh pool edits and chunk-transparent texture binds to
 * handlers set elsewhere. Each add or removal in a MeshDataPool goes to OnEdit, together with the
 * chunk coordinates it falls in. Those come from the model origin when one is given, and from the
 * location's culling sphere otherwise. The texture patch hands the transparent chunk shader to
 * Feed right after texture unit 0 is bound. Both patches do nothing while their handler is null or
 * EngineCompat reports the feature unavailable, and they report failures there.
 */
using System;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;

namespace IxviBex.Features.DynamicShadows.Engine;

// The terrain index: the casters' own view of the pool edits. TryAdd returns
// the new location, RemoveLocation hands the removed location back.
[EngineBinding(ModFeature.ShadowPoolEdits)]
[HarmonyPatch(typeof(MeshDataPool))]
internal static class PoolEditPatch
{
    // The mutating half of a pool's life: adds and removals, with the chunk
    // coordinates of the edited location.
    internal delegate void Handler(MeshDataPool pool, ModelDataPoolLocation location,
        MeshData mesh, bool added, int chunkX, int chunkY, int chunkZ);

    internal static Handler OnEdit;

    /// <summary>
    /// Shifting a block coordinate right by 5 divides by 32, rounding toward negative infinity: x
    /// 70 gives chunk 2, and x -1 gives chunk -1.
    /// </summary>
    private const int ChunkShift = 5;

    [HarmonyPostfix]
    [HarmonyPatch("TryAdd")]
    static void AfterAdd(MeshDataPool __instance, ModelDataPoolLocation __result,
        Vec3i modelOrigin, MeshData modeldata)
    {
        Handler edit = OnEdit;
        // A null result means TryAdd placed nothing, so there is no location to report.
        if (__result == null || edit == null) return;
        if (!EngineCompat.IsAvailable(ModFeature.ShadowPoolEdits)) return;
        try
        {
            if (modelOrigin != null)
                edit(__instance, __result, modeldata, true,
                    modelOrigin.X >> ChunkShift, modelOrigin.Y >> ChunkShift,
                    modelOrigin.Z >> ChunkShift);
            else EditAtSphere(edit, __instance, __result, modeldata, true);
        }
        catch (Exception ex) { EngineCompat.Failed(ModFeature.ShadowPoolEdits, ex); }
    }

    [HarmonyPostfix]
    [HarmonyPatch("RemoveLocation")]
    static void AfterRemove(MeshDataPool __instance, ModelDataPoolLocation location)
    {
        Handler edit = OnEdit;
        if (location == null || edit == null) return;
        if (!EngineCompat.IsAvailable(ModFeature.ShadowPoolEdits)) return;
        // A removal carries no mesh, so the handler gets a null mesh and added set to false.
        try { EditAtSphere(edit, __instance, location, null, false); }
        catch (Exception ex) { EngineCompat.Failed(ModFeature.ShadowPoolEdits, ex); }
    }

    /// The chunk coordinates come from the location's frustum culling sphere.
    static void EditAtSphere(Handler edit, MeshDataPool pool, ModelDataPoolLocation location,
        MeshData mesh, bool added)
    {
        // The centre is floored before shifting: -0.5 floors to -1 and lands in chunk -1, where a
        // plain int cast would give 0 and chunk 0.
        Vintagestory.API.MathTools.Sphere s = location.FrustumCullSphere;
        edit(pool, location, mesh, added,
            (int)Math.Floor(s.x) >> ChunkShift,
            (int)Math.Floor(s.y) >> ChunkShift,
            (int)Math.Floor(s.z) >> ChunkShift);
    }
}

[EngineBinding(ModFeature.ShadowTransparentReceivers)]
[HarmonyPatch(typeof(ShaderProgramBase), nameof(ShaderProgramBase.BindTexture2D),
    new[] { typeof(string), typeof(int), typeof(int) })]
internal static class TransparentReceiverPatch
{
    internal static Action<ShaderProgram> Feed;

    [HarmonyPostfix]
    static void Postfix(ShaderProgramBase __instance, int textureNumber)
    {
        // Only the bind to unit 0 triggers the feed, so binds to other units on the same program
        // don't feed again.
        if (textureNumber != 0) return;
        if (!(__instance is ShaderProgramChunktransparent p)) return;
        Action<ShaderProgram> feed = Feed;
        if (feed == null || !EngineCompat.IsAvailable(ModFeature.ShadowTransparentReceivers)) return;
        if (!ConflictReport.Supports("dynamicshadows", p)) return;
        try { feed(p); }
        catch (Exception ex) { EngineCompat.Failed(ModFeature.ShadowTransparentReceivers, ex); }
        finally { GL.ActiveTexture(TextureUnit.Texture0 + textureNumber); }
    }
}
