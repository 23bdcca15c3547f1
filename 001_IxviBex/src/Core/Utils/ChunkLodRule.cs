/*
 * Captures the player's block X and Z and the frustum culler's squared LOD biases once per frame.
 * Draws then decides per chunk whether a LOD level shows, using the flat horizontal distance to
 * the chunk's bounding-sphere centre.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core.Utils;

/// The vanilla chunk-LOD choice for this frame's player position, factored so the pass that
/// renders the chunks and any other consumer agree on which chunks show at which detail.
internal readonly struct ChunkLodRule
{
    /// <summary>
    /// This is false only in a default instance, which draws every level.
    /// </summary>
    private readonly bool _known;
    private readonly double _px, _pz;
    private readonly float _lod0BiasSq;
    private readonly double _lod2BiasSq;
    private readonly bool _withDetail;

    private ChunkLodRule(int blockX, int blockZ, float lod0BiasSq, double lod2BiasSq, bool withDetail)
    {
        _known = true;
        _px = blockX;
        _pz = blockZ;
        _lod0BiasSq = lod0BiasSq;
        _lod2BiasSq = lod2BiasSq;
        _withDetail = withDetail;
    }

    internal static ChunkLodRule For(ClientMain game, bool withDetail)
    {
        FrustumCulling culling = game.frustumCuller;
        EntityPos? playerPos = game.EntityPlayer?.Pos;
        // Without a culler or player, the default struct is returned so that Draws lets everything
        // through.
        if (culling == null || playerPos == null) return default;
        return new ChunkLodRule((int)playerPos.X, (int)playerPos.Z,
            culling.lod0BiasSq, culling.lod2BiasSq, withDetail);
    }

    internal bool Draws(int lodLevel, in Sphere sphere)
    {
        // LOD 1 is always drawn, whatever the distance.
        if (lodLevel == 1 || !_known) return true;

        double dx = sphere.x - _px, dz = sphere.z - _pz;
        double flatDistSq = dx * dx + dz * dz;

        // LOD 2 draws at or inside lod2BiasSq and LOD 3 only beyond it, so exactly one of the two
        // shows at any distance. LOD 0 needs detail to be requested, a positive bias, and a
        // distance squared under the bias plus 1024. For example, a bias of 4096 gives 5120, about
        // 71.5 blocks.
        return lodLevel switch
        {
            0 => _withDetail && _lod0BiasSq > 0 && flatDistSq < _lod0BiasSq + 1024f,
            2 => flatDistSq <= _lod2BiasSq,
            3 => flatDistSq > _lod2BiasSq,
            _ => true
        };
    }
}
