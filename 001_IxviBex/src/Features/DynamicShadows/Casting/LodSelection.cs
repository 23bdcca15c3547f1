/*
 * For reads the player position and the culler's biases once, truncating the position to whole
 * blocks. Draws then applies the level rules per chunk without touching the game again. When the
 * culler or the player position is missing, For returns default, whose _known is false.
 */
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Casting
{
    // Chunk LOD selection, shared by both shadow passes.
    //
    // Decides from the player's horizontal position and the frustum culler's
    // LOD biases whether a chunk at a given LOD level is drawn:
    //     level 1                                          → always
    //     level 0: lod0BiasSq > 0 and distSq < lod0BiasSq + 1024
    //     level 2: distSq <= lod2BiasSq
    //     level 3: distSq >  lod2BiasSq
    // with the squared distance measured to the chunk sphere center in float32.
    // While the camera is unknown every level draws.

    internal readonly struct LodSelection
    {
        private readonly bool _known;       // false → camera unknown → every level draws
        private readonly double _px, _pz;
        private readonly float _lod0BiasSq; // level 0 gate is armed only when > 0
        private readonly double _lod2BiasSq;

        private LodSelection(int blockX, int blockZ, float lod0BiasSq, double lod2BiasSq)
        {
            _known = true;
            _px = blockX; _pz = blockZ;
            _lod0BiasSq = lod0BiasSq;
            _lod2BiasSq = lod2BiasSq;
        }

        internal static LodSelection For(ClientMain game)
        {
            var fc = game.frustumCuller;
            var player = game.EntityPlayer?.Pos;
            if (fc == null || player == null) return default;
            // The int casts truncate toward zero, so an x of -0.5 becomes 0.
            return new LodSelection((int)player.X, (int)player.Z, fc.lod0BiasSq, fc.lod2BiasSq);
        }

        // Does a chunk at engine level `lodLevel`, bounded by `sphere`, draw?
        internal bool Draws(int lodLevel, in Sphere sphere)
        {
            if (lodLevel == 1 || !_known) return true;
            double dx = sphere.x - _px, dz = sphere.z - _pz;
            // Only x and z count. For example, a sphere 30 blocks east and 40 north gives distSq
            // 2500, so level 2 draws when lod2BiasSq is at least 2500 and level 3 draws otherwise.
            float distSq = (float)(dx * dx + dz * dz);
            // Levels 2 and 3 split exactly at lod2BiasSq, so a chunk position draws at exactly one
            // of them. Any level outside 0 to 3 always draws.
            return lodLevel switch
            {
                0 => _lod0BiasSq > 0 && distSq < _lod0BiasSq + 1024,
                2 => distSq <= _lod2BiasSq,
                3 => distSq > _lod2BiasSq,
                _ => true,
            };
        }
    }
}
