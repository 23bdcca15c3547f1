/*
 * The game's stand-in (not the game): 4x4 matrix helpers in column-major order (as GL reads them),
 * in double (Mat4d) and float (Mat4f), and a float matrix builder (Matrixf).
 */
namespace Vintagestory.API.MathTools
{
    public static partial class Mat4d
    {
        public static double[] Create() => Identity(new double[16]);
        public static double[] Identity(double[] o) { Array.Clear(o); o[0] = o[5] = o[10] = o[15] = 1; return o; }

        /// <summary>o = a·b.</summary>
        public static double[] Mul(double[] o, double[] a, double[] b)
        {
            var r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            Array.Copy(r, o, 16);
            return o;
        }
        public static double[] Multiply(double[] o, double[] a, double[] b) => Mul(o, a, b);
        public static double[] Mul(double[] o, float[] a, double[] b) => Mul(o, Array.ConvertAll(a, v => (double)v), b);

        public static double[] MulWithVec4(double[] m, double[] v) => MulWithVec4(m, v, new double[4]);
        public static double[] MulWithVec4(double[] m, double[] v, double[] o)
        {
            var r = new double[4];
            for (int row = 0; row < 4; row++) r[row] = m[row] * v[0] + m[4 + row] * v[1] + m[8 + row] * v[2] + m[12 + row] * v[3];
            Array.Copy(r, o, 4);
            return o;
        }
        public static void MulWithVec4(double[] m, double[] v, Vec4d o) { var r = MulWithVec4(m, v); o.Set(r[0], r[1], r[2], r[3]); }
        public static double[] Translate(double[] o, double[] a, double[] v) => Translate(o, a, v[0], v[1], v[2]);
        public static Vec4d MulWithVec4(double[] m, Vec4d v) { var r = MulWithVec4(m, new[] { v.X, v.Y, v.Z, v.W }); return new Vec4d(r[0], r[1], r[2], r[3]); }

        public static double[] Translate(double[] o, double[] a, double x, double y, double z)
        {
            if (o != a) Array.Copy(a, o, 16);
            for (int row = 0; row < 4; row++) o[12 + row] = a[row] * x + a[4 + row] * y + a[8 + row] * z + a[12 + row];
            return o;
        }
        public static double[] Scale(double[] o, double[] a, double[] v)
        {
            for (int i = 0; i < 12; i++) o[i] = a[i] * v[i / 4];
            for (int i = 12; i < 16; i++) o[i] = a[i];
            return o;
        }

        public static double[] Invert(double[] o, double[] a)
        {
            double[] inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0) return null;
            for (int i = 0; i < 16; i++) o[i] = inv[i] / det;
            return o;
        }

        public static double[] Ortho(double[] o, double left, double right, double bottom, double top, double near, double far)
        {
            Identity(o);
            o[0] = 2 / (right - left); o[5] = 2 / (top - bottom); o[10] = -2 / (far - near);
            o[12] = -(right + left) / (right - left); o[13] = -(top + bottom) / (top - bottom); o[14] = -(far + near) / (far - near);
            return o;
        }

        public static double[] Perspective(double[] o, double fovy, double aspect, double near, double far)
        {
            double f = 1 / Math.Tan(fovy / 2);
            Array.Clear(o);
            o[0] = f / aspect; o[5] = f; o[10] = (far + near) / (near - far); o[11] = -1; o[14] = 2 * far * near / (near - far);
            return o;
        }

        public static double[] LookAt(double[] o, double[] eye, double[] center, double[] up)
        {
            double zx = eye[0] - center[0], zy = eye[1] - center[1], zz = eye[2] - center[2];
            double l = Math.Sqrt(zx * zx + zy * zy + zz * zz); if (l == 0) return Identity(o);
            zx /= l; zy /= l; zz /= l;
            double xx = up[1] * zz - up[2] * zy, xy = up[2] * zx - up[0] * zz, xz = up[0] * zy - up[1] * zx;
            l = Math.Sqrt(xx * xx + xy * xy + xz * xz); if (l > 0) { xx /= l; xy /= l; xz /= l; }
            double yx = zy * xz - zz * xy, yy = zz * xx - zx * xz, yz = zx * xy - zy * xx;
            o[0] = xx; o[1] = yx; o[2] = zx; o[3] = 0;
            o[4] = xy; o[5] = yy; o[6] = zy; o[7] = 0;
            o[8] = xz; o[9] = yz; o[10] = zz; o[11] = 0;
            o[12] = -(xx * eye[0] + xy * eye[1] + xz * eye[2]);
            o[13] = -(yx * eye[0] + yy * eye[1] + yz * eye[2]);
            o[14] = -(zx * eye[0] + zy * eye[1] + zz * eye[2]);
            o[15] = 1;
            return o;
        }
    }

    public static partial class Mat4f
    {
        public static float[] Create() { var o = new float[16]; o[0] = o[5] = o[10] = o[15] = 1; return o; }
        public static float[] Identity(float[] o) { Array.Clear(o); o[0] = o[5] = o[10] = o[15] = 1; return o; }
        static double[] D(float[] a) => Array.ConvertAll(a, v => (double)v);
        static float[] Put(float[] o, double[] r) { if (r == null) return null; for (int i = 0; i < 16; i++) o[i] = (float)r[i]; return o; }
        /// <summary>
        /// The float operations here widen every input to double, do the work in Mat4d and round
        /// each result back to float only once, so a result can differ in its last bits from the
        /// game's Mat4f, which computes in float throughout; a test that compares floats exactly
        /// may see that difference.
        /// </summary>
        public static float[] Mul(float[] o, float[] a, float[] b) => Put(o, Mat4d.Mul(new double[16], D(a), D(b)));
        public static float[] Multiply(float[] o, float[] a, float[] b) => Mul(o, a, b);
        public static float[] Invert(float[] o, float[] a) => Put(o, Mat4d.Invert(new double[16], D(a)));
        public static float[] MulWithVec4(float[] m, float[] v) => MulWithVec4(m, v, new float[4]);
        public static float[] MulWithVec4(float[] m, float[] v, float[] o)
        {
            var r = Mat4d.MulWithVec4(D(m), Array.ConvertAll(v, x => (double)x));
            for (int i = 0; i < 4; i++) o[i] = (float)r[i];
            return o;
        }
        public static void MulWithVec4(float[] m, Vec4f v, Vec4f o) { var r = MulWithVec4(m, new[] { v.X, v.Y, v.Z, v.W }); o.Set(r[0], r[1], r[2], r[3]); }
        public static float[] Translate(float[] o, float[] a, float x, float y, float z) => Put(o, Mat4d.Translate(new double[16], D(a), x, y, z));
        public static float[] Scale(float[] o, float[] a, float[] v) => Put(o, Mat4d.Scale(new double[16], D(a), D(v)));
    }

    /// <summary>A float matrix that each call multiplies on the right, as GL's matrix stack does.</summary>
    public partial class Matrixf
    {
        public float[] Values = Mat4f.Create();
        public Matrixf() { }
        public Matrixf(float[] values) { Values = (float[])values.Clone(); }
        public Matrixf Identity() { Mat4f.Identity(Values); return this; }
        public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }
        public Matrixf Set(double[] values) { for (int i = 0; i < 16; i++) Values[i] = (float)values[i]; return this; }
        public Matrixf Mul(float[] matrix) { Mat4f.Mul(Values, Values, matrix); return this; }
        public Matrixf Mul(Matrixf matrix) => Mul(matrix.Values);
        public Matrixf Translate(float x, float y, float z) { Mat4f.Translate(Values, Values, x, y, z); return this; }
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Scale(float x, float y, float z) { Mat4f.Scale(Values, Values, new[] { x, y, z }); return this; }
        public Matrixf Rotate(float radX, float radY, float radZ) => RotateX(radX).RotateY(radY).RotateZ(radZ);
        public Matrixf Rotate(Vec3f rad) => Rotate(rad.X, rad.Y, rad.Z);
        public Matrixf RotateX(float rad) { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Mul(new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateY(float rad) { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateZ(float rad) { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Mul(new float[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
    }
}
