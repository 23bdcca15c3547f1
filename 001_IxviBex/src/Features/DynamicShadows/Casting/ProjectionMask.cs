/*
 * BeginFrame must run before NeededFaces in each frame. It multiplies projection by view and
 * extracts six clip planes into _plane, four coefficients each. NeededFaces then builds a
 * five-point pyramid for each face, from the cube center and that face's corners, and tests it
 * against those planes. _valid stays false until a frame supplies both matrices, and until then
 * every cube reports all six faces.
 */
using Vintagestory.API.MathTools;

namespace IxviBex.Features.DynamicShadows.Casting
{
    // Which cube faces of a target cube are worth drawing — geometry from this
    // frame's projection and view alone.
    //
    // Bit f is set when the volume spanned by the cube's center and the four
    // corners of face f reaches inside the view frustum:
    // f = (axis << 1) | (0 for the positive direction, 1 for the negative).
    internal sealed class ProjectionMask
    {
        private readonly double[] _mvp = Mat4d.Create();
        private readonly double[] _plane = new double[24];
        private readonly double[] _px = new double[5], _py = new double[5], _pz = new double[5];
        private bool _valid;

        internal void BeginFrame(double[] projection, double[] view)
        {
            if (projection == null || view == null) { _valid = false; return; }
            // Frustum planes from the combined matrix: a point is inside when
            // -w <= x <= w, -w <= y <= w and -w <= z <= w.
            Mat4d.Multiply(_mvp, projection, view);
            var m = _mvp;
            // Indexing is column-major: m[3], m[7], m[11], m[15] form the w row. Adding or
            // subtracting the x, y or z row gives the left/right, bottom/top and near/far planes
            // in that order.
            SetPlane(0, m[3] + m[0], m[7] + m[4], m[11] + m[8], m[15] + m[12]);
            SetPlane(1, m[3] - m[0], m[7] - m[4], m[11] - m[8], m[15] - m[12]);
            SetPlane(2, m[3] + m[1], m[7] + m[5], m[11] + m[9], m[15] + m[13]);
            SetPlane(3, m[3] - m[1], m[7] - m[5], m[11] - m[9], m[15] - m[13]);
            SetPlane(4, m[3] + m[2], m[7] + m[6], m[11] + m[10], m[15] + m[14]);
            SetPlane(5, m[3] - m[2], m[7] - m[6], m[11] - m[10], m[15] - m[14]);
            _valid = true;
        }

        private void SetPlane(int i, double a, double b, double c, double d)
        { int o = i * 4; _plane[o] = a; _plane[o + 1] = b; _plane[o + 2] = c; _plane[o + 3] = d; }

        // Faces (bits) worth drawing for the cube centered at (lx,ly,lz) with
        // half-width reach. 63 = draw all six (no frustum data).
        internal int NeededFaces(double lx, double ly, double lz, double reach)
        {
            if (!_valid) return 0b11_1111;

            _px[0] = lx; _py[0] = ly; _pz[0] = lz;            // cube center
            int visible = 0;
            for (int f = 0; f < 6; f++)
            {
                int axis = f >> 1;
                // For example, f = 3 gives axis 1 and normal -reach, which is the face at ly -
                // reach.
                double normal = (f & 1) == 0 ? reach : -reach;
                // i0 and i2 are the two axes other than axis: axis 0 uses 1 and 2, axis 1 uses 0
                // and 2, and axis 2 uses 0 and 1.
                int i0 = axis == 0 ? 1 : 0, i2 = axis == 2 ? 1 : 2;
                // Bits 0 and 1 of k choose the sign on each in-plane axis, which yields the face's
                // four corners.
                for (int k = 0; k < 4; k++)
                {
                    double x = 0, y = 0, z = 0;
                    SetAxis(ref x, ref y, ref z, axis, normal);
                    SetAxis(ref x, ref y, ref z, i0, (k & 1) == 0 ? reach : -reach);
                    SetAxis(ref x, ref y, ref z, i2, (k & 2) == 0 ? reach : -reach);
                    _px[1 + k] = lx + x; _py[1 + k] = ly + y; _pz[1 + k] = lz + z;
                }
                if (VolumeIntersectsFrustum()) visible |= 1 << f;
            }
            return visible;

            // The volume is culled when all five points lie behind any one plane.
            bool VolumeIntersectsFrustum()
            {
                for (int p = 0; p < 6; p++)
                {
                    int j = p * 4;
                    double a = _plane[j], b = _plane[j + 1], c = _plane[j + 2], d = _plane[j + 3];
                    bool outside = true;
                    for (int k = 0; k < 5; k++)
                        if (a * _px[k] + b * _py[k] + c * _pz[k] + d >= 0) { outside = false; break; }
                    if (outside) return false;
                }
                return true;
            }
        }

        private static void SetAxis(ref double x, ref double y, ref double z, int axis, double v)
        {
            if (axis == 0) x = v; else if (axis == 1) y = v; else z = v;
        }
    }
}
