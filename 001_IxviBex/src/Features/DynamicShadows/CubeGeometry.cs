/*
 * Holds the fixed geometry of a six-face shadow cube around a point light. Each face index pairs a
 * look direction with an up vector, and BuildView turns the light position and that pair into a
 * look-at view matrix through two scratch arrays owned by the instance. The static tests return a
 * six-bit mask, bit f for face f, of the faces whose 90° view pyramid a sphere or box at an offset
 * from the light reaches. Separate near-plane and cull-range values apply to placed lights and to
 * the carried one.
 */
using OpenTK.Graphics.OpenGL;

namespace IxviBex.Features.DynamicShadows
{
    /// <summary>
    /// Geometry shared by every shadow cube: the face cameras' view basis and
    /// the tests for which faces a block reaches.
    /// </summary>
    internal sealed class CubeGeometry
    {
        internal const int Count = 6;
        /// <summary>
        /// 63: one bit per face.
        /// </summary>
        internal const int AllFaces = (1 << Count) - 1;

        /// <summary>
        /// The order and up vectors follow OpenGL's cube-map face convention (+X, −X, +Y, −Y, +Z,
        /// −Z); the ±Y faces take a ±Z up because up cannot be parallel to the look direction.
        /// </summary>
        private static readonly double[][] Dir =
        {
            new double[] { 1, 0, 0 }, new double[] { -1, 0, 0 },
            new double[] { 0, 1, 0 }, new double[] { 0, -1, 0 },
            new double[] { 0, 0, 1 }, new double[] { 0, 0, -1 },
        };
        private static readonly double[][] Up =
        {
            new double[] { 0, -1, 0 }, new double[] { 0, -1, 0 },
            new double[] { 0, 0, 1 },  new double[] { 0, 0, -1 },
            new double[] { 0, -1, 0 }, new double[] { 0, -1, 0 },
        };

        /// <summary>
        /// Scratch reused by every BuildView call, so calls on one instance must not overlap.
        /// </summary>
        private readonly double[] _eye = new double[3];
        private readonly double[] _center = new double[3];

        /// <summary>Near plane of the face cameras: placed lights vs the carried one.</summary>
        internal static double NearPlaneFor(bool placed)
            => placed ? NearPlaneBlock : NearPlaneCarried;
        private const double NearPlaneCarried = 0.08;
        private const double NearPlaneBlock = 0.45;

        /// <summary>Cull cutoff, not the near plane: placed lights vs the carried one.</summary>
        internal static double MinRangeFor(bool placed)
            => placed ? MinRangePlaced : 0.16;
        private const double MinRangePlaced = 1.1;

        /// <summary>
        /// View matrix of one cube face, looking from the given eye along the face direction.
        /// </summary>
        internal void BuildView(int face, double eyeX, double eyeY, double eyeZ, double[] view) {
            // The face index must be 0..5.
            double[] d = Dir[face];
            _eye[0] = eyeX; _eye[1] = eyeY; _eye[2] = eyeZ;
            _center[0] = eyeX + d[0]; _center[1] = eyeY + d[1]; _center[2] = eyeZ + d[2];
            Vintagestory.API.MathTools.Mat4d.LookAt(view, _eye, _center, Up[face]);
        }

        /// <summary>
        /// Faces reached by a sphere of the given radius at offset
        /// (dx,dy,dz) from the light. Bit f = face f, CubeGeometry.Dir order.
        /// </summary>
        internal static int FacesTouchedBySphere(double dx, double dy, double dz, double radius) {
            // Face +x covers points with x ≥ |y| and x ≥ |z|; a sphere centre lies within r of the
            // plane x = y when x − y ≥ −r·√2, so the tests are widened by that amount. Example:
            // offset (0,3,0) with radius 1 gives only +y (mask 4), because for +x, 0 − 3 < −1.41.
            double rad = -radius * 1.4142135623730951;
            double ax = System.Math.Abs(dx), ay = System.Math.Abs(dy), az = System.Math.Abs(dz);
            int mask = 0;
            if (dx - ay >= rad && dx - az >= rad) mask |= 1 << 0;
            if (-dx - ay >= rad && -dx - az >= rad) mask |= 1 << 1;
            if (dy - ax >= rad && dy - az >= rad) mask |= 1 << 2;
            if (-dy - ax >= rad && -dy - az >= rad) mask |= 1 << 3;
            if (dz - ax >= rad && dz - ay >= rad) mask |= 1 << 4;
            if (-dz - ax >= rad && -dz - ay >= rad) mask |= 1 << 5;
            return mask;
        }

        /// <summary>Faces reached by a box spanning [x0..x1], [y0..y1], [z0..z1]
        /// relative to the light. Bit f = face f, CubeGeometry.Dir order.</summary>
        internal static int FacesTouchedByBox(double x0, double x1, double y0, double y1, double z0, double z1) {
            // Compares the box's farthest reach along the face axis with its nearest approach on
            // the other two. Example: x 2..3, y −1..1, z 0.5..1 gives ay 0 and az 0.5, so only +x
            // passes (mask 1).
            double ax = MinAbs(x0, x1), ay = MinAbs(y0, y1), az = MinAbs(z0, z1);
            int mask = 0;
            if (x1 >= ay && x1 >= az) mask |= 1 << 0;
            if (-x0 >= ay && -x0 >= az) mask |= 1 << 1;
            if (y1 >= ax && y1 >= az) mask |= 1 << 2;
            if (-y0 >= ax && -y0 >= az) mask |= 1 << 3;
            if (z1 >= ax && z1 >= ay) mask |= 1 << 4;
            if (-z0 >= ax && -z0 >= ay) mask |= 1 << 5;
            return mask;
        }

        // Minimum |a| over the interval, 0 if it spans zero.
        private static double MinAbs(double lo, double hi) => lo > 0 ? lo : (hi < 0 ? -hi : 0);
    }
}
