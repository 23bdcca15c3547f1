/*
 * Lists the engine capabilities that are checked one by one, so each effect or sub-part can switch
 * off when the running build lacks it.
 */
namespace IxviBex.Core;

/// Capabilities a build can lack, checked through EngineCompat.
internal enum ModFeature
{
    BlockLightMesh, BlockLightSun, BlockLightRelightThread, BlockLightEntities,
    BlockLightSmoothFaces, BlockLightSmoothCross, BlockLightSmoothWideShapes,
    BlockLightSmoothEntities, BlockLightDoors, BlockLightResend,
    Specular, Deferred, PostProcess,
    ShadowPoolEdits, ShadowTransparentReceivers, ShadowHeldItems, ShadowDroppedItems,
    /// <summary>
    /// TerrainPools gates every TerrainPoolAccess accessor.
    /// </summary>
    TerrainPools, MechShadows, TerrainVertexShaders,
}
