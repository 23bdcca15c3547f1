/*
 * Exposes private fields of the client's chunk renderer and mesh pools as static read accessors,
 * each backed by a Harmony field reference built once when the class initialises. Callers start
 * from a ClientMain to reach its ChunkRenderer, then pass a MeshDataPoolManager or MeshDataPool to
 * read its pool list, pool locations, mesh reference, origin and dimension id. The returned lists
 * are the game's own objects, not copies, so changing them changes live renderer state.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using HarmonyLib;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace IxviBex.Core.Utils;

/// The client's per-chunk mesh-pool machinery — fields on ChunkRenderer, MeshDataPool
/// and MeshDataPoolManager — made reachable through cached Harmony field refs as
/// named accessors.
[EngineBinding(ModFeature.TerrainPools)]
internal static class TerrainPoolAccess
{
    /// <summary>
    /// The accessors below never check this flag themselves, so it has to be checked before any of
    /// them is called.
    /// </summary>
    internal static bool Available => EngineCompat.IsAvailable(ModFeature.TerrainPools);

    /// <summary>
    /// Each field ref is created once per class and reused by every call, which avoids a reflection
    /// lookup on each frame.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClientMain, ChunkRenderer> ChunkRendererRef =
        AccessTools.FieldRefAccess<ClientMain, ChunkRenderer>("chunkRenderer");
    private static readonly AccessTools.FieldRef<MeshDataPoolManager, List<MeshDataPool>> PoolsRef =
        AccessTools.FieldRefAccess<MeshDataPoolManager, List<MeshDataPool>>("pools");
    private static readonly AccessTools.FieldRef<MeshDataPool, List<ModelDataPoolLocation>> LocationsRef =
        AccessTools.FieldRefAccess<MeshDataPool, List<ModelDataPoolLocation>>("poolLocations");
    private static readonly AccessTools.FieldRef<MeshDataPool, MeshRef> ModelRefRef =
        AccessTools.FieldRefAccess<MeshDataPool, MeshRef>("modelRef");
    private static readonly AccessTools.FieldRef<MeshDataPool, Vec3i> PoolOriginRef =
        AccessTools.FieldRefAccess<MeshDataPool, Vec3i>("poolOrigin");
    private static readonly AccessTools.FieldRef<MeshDataPool, int> DimensionIdRef =
        AccessTools.FieldRefAccess<MeshDataPool, int>("dimensionId");

    internal static ChunkRenderer ChunkRenderer(ClientMain game) => ChunkRendererRef.Invoke(game);
    internal static List<MeshDataPool> Pools(MeshDataPoolManager manager) => PoolsRef.Invoke(manager);
    internal static List<ModelDataPoolLocation> Locations(MeshDataPool pool) => LocationsRef.Invoke(pool);
    /// <summary>
    /// This is the only accessor declared nullable, so callers must handle a pool that has no
    /// MeshRef.
    /// </summary>
    internal static MeshRef? ModelRef(MeshDataPool pool) => ModelRefRef.Invoke(pool);
    internal static Vec3i PoolOrigin(MeshDataPool pool) => PoolOriginRef.Invoke(pool);
    internal static int DimensionId(MeshDataPool pool) => DimensionIdRef.Invoke(pool);
}
