/*
 * Stand-in parts of the game's math (not the game): colour packing and the vector operations the
 * mods call.
 */

namespace Vintagestory.API.MathTools
{
    public static partial class ColorUtil
    {
        /// <summary>Packs four 0-255 components into one int, the first in the highest byte.</summary>
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | ((r & 255) << 16) | ((g & 255) << 8) | (b & 255);
    }

    public partial class Vec3d
    {
        public static Vec3d operator *(Vec3d v, double f) => new Vec3d(v.X * f, v.Y * f, v.Z * f);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public Vec3d Cross(Vec3d v) => new Vec3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }
}
