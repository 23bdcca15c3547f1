/*
 * Places one sun-shadow cascade as a texel-snapped orthographic box around the camera in a basis
 * aligned to the light. From it the code builds view, projection and shadow-space matrices, and it
 * tests casters against the box. Build must run before anything else each time: it sets the basis,
 * moves the anchor only when the camera strays far enough, snaps the box edges, sets the depth
 * bounds and writes the matrices, which also switches the view hull off. SetViewHull may then
 * narrow ProjCull and turn the hull test back on. Casts, Project, ClipToReceivers, RectMvp and the
 * map conversions all read the state these two leave behind.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.SunShadows;

/// <summary>
/// One cascade: the light's orthographic box around the camera. Proj covers the whole box; ProjCull
/// can be narrowed to the camera frustum's outline in light view, for deciding what casts.
///
/// The box snaps to a whole number of shadow texels relative to a slowly moving anchor, so the
/// shadow map does not shimmer as the camera moves.
/// </summary>
internal sealed partial class ShadowLevel
{
    // The anchor only moves once the camera leaves this radius around it, and then snaps to a grid
    // half that size.
    private static double AnchorRadiusFor(double halfSize) => Math.Max(4.0, halfSize / 8.0);
    /// <summary>
    /// For example, halfSize 64 gives radius max(4, 8) = 8 and cell 4, and halfSize 16 gives radius
    /// 4 and cell 2.
    /// </summary>
    private static double AnchorCellFor(double halfSize) => AnchorRadiusFor(halfSize) / 2.0;

    internal readonly double[] View = Mat4d.Create();     // view-space offset = 0
    /// <summary>
    /// Its translation is the negated camera position in light view, so absolute world points come
    /// out camera-relative, the same as through View.
    /// </summary>
    internal readonly double[] ViewAbs = Mat4d.Create();  // world-space offset (camera position)
    internal readonly double[] Proj = Mat4d.Create();
    internal readonly double[] ProjCull = Mat4d.Create();
    /// <summary>
    /// Float copies for upload: Mvp is Proj·View, and ToShadowSpace also applies Offset, which maps
    /// clip space into the map's 0..1 range.
    /// </summary>
    internal readonly float[] Mvp = new float[16];
    internal readonly float[] ToShadowSpace = new float[16];

    // Light-view x-y of the camera frustum's corners and of their convex hull.
    private readonly double[] _hullX = new double[6];
    private readonly double[] _hullY = new double[6];
    /// <summary>
    /// Index 0 is the camera apex, and indices 1 to 4 are the frustum corners at the chosen
    /// distance, written by Corner.
    /// </summary>
    private readonly double[] _ptX = new double[5];
    private readonly double[] _ptY = new double[5];

    private readonly double[] _mvp = Mat4d.Create();
    private readonly double[] _shadowSpace = Mat4d.Create();
    private readonly double[] _rectProj = Mat4d.Create();
    private readonly double[] _rectMvp = Mat4d.Create();
    internal double HalfSize;
    /// <summary>
    /// Light-view depths, with z growing towards the light: the written top, the culling top, and
    /// the negative far side.
    /// </summary>
    private double _zTop, _zCullTop, _zBottom;
    private double _anchorX, _anchorY, _anchorZ;    // world position of shadow texel (0,0)
    private bool _anchorValid;

    // The light basis: x horizontal, z towards the light, y completing it. The _a fields hold the
    // absolute values, used to turn a sphere's radii into light-view extents.
    private double Xx, Xz;
    private double Yx, Yy, Yz;
    private double Zx, Zy, Zz;
    private double _aXx, _aXz;
    private double _aYx, _aYy, _aYz;
    private double _aZx, _aZy, _aZz;
    private double _left, _right, _bottom, _top; // the light-view box

    // The camera hull in light view, its bounds and the disc around the camera, set by SetViewHull.
    // A hull count of zero disables the hull test.
    private int _hullCount;
    private double _hullX0, _hullX1, _hullY0, _hullY1;
    private double _discX, _discY, _discR2;

    /// <summary>
    /// Build the box for the light direction around the camera position: basis, anchor, texel-snapped
    /// bounds, depth range and matrices.
    /// </summary>
    internal void Build(double lx, double ly, double lz, Vec3d cam,
        double halfSize, int resolution, double sunwardDepth, double cullReach)
    {
        HalfSize = halfSize;
        SetBasis(lx, ly, lz);

        // The anchor test is per axis, so the camera may drift up to radius along each axis at
        // once. Math.Round rounds halves to even.
        double radius = AnchorRadiusFor(halfSize);
        double cell = AnchorCellFor(halfSize);
        if (!_anchorValid
            || Math.Abs(cam.X - _anchorX) > radius
            || Math.Abs(cam.Y - _anchorY) > radius
            || Math.Abs(cam.Z - _anchorZ) > radius)
        {
            // For example, with cell 4 a camera at x = 100.3 gives an anchor at 100. The anchor
            // stays there until x passes 108 or drops below 92.
            _anchorX = cell * Math.Round(cam.X / cell);
            _anchorY = cell * Math.Round(cam.Y / cell);
            _anchorZ = cell * Math.Round(cam.Z / cell);
            _anchorValid = true;
        }

        // Snap the box to a whole number of texels in light view, relative to the anchor.
        double texel = 2.0 * halfSize / resolution;
        double camRelX = cam.X - _anchorX, camRelY = cam.Y - _anchorY, camRelZ = cam.Z - _anchorZ;
        double u = Xx * camRelX + Xz * camRelZ;
        double v = Yx * camRelX + Yy * camRelY + Yz * camRelZ;
        // Floor keeps du in [0, texel) even when u is negative. With u = 0.15, du = 0.15 -
        // 0.0625·2 = 0.025.
        double du = u - texel * Math.Floor(u / texel);
        double dv = v - texel * Math.Floor(v / texel);

        // Shifting by -du puts left + u on a whole texel from the anchor. In the example, -64.025
        // + 0.15 = -63.875, which is -1022 texels.
        _left = -halfSize - du;
        _right = halfSize - du;
        _bottom = -halfSize - dv;
        _top = halfSize - dv;

        _zTop = halfSize + sunwardDepth;
        // Culling may reach farther towards the light than the written depth range.
        _zCullTop = halfSize + Math.Max(cullReach, sunwardDepth);
        // For example, halfSize 64 gives -(67.2 + 8) = -75.2.
        _zBottom = -(halfSize * FarSideScale + FarSideMargin);

        WriteMatrices(cam);
    }

    /// <summary>
    /// The light-view depth range Build writes for these parameters.
    /// </summary>
    internal static double DepthRange(double halfSize, double sunwardDepth)
        => halfSize + sunwardDepth + halfSize * FarSideScale + FarSideMargin;

    /// <summary>The depth range actually used.</summary>
    internal double DepthSpan => _zTop - _zBottom;

    /// <summary>
    /// Z is taken as given, so the basis is orthonormal only for a unit-length light direction. X =
    /// (lz, 0, -lx) is perpendicular to Z by construction.
    /// </summary>
    private void SetBasis(double lx, double ly, double lz)
    {
        Zx = lx; Zy = ly; Zz = lz;

        // x is horizontal and perpendicular to the light. With the light straight overhead it falls
        // back to the world x axis.
        Xx = lz;
        Xz = -lx;
        double xLen = Math.Sqrt(Xx * Xx + Xz * Xz);
        // A light of (0, 1, 0) gives a zero length here, so X becomes (1, 0, 0) and Y works out to
        // (0, 0, -1).
        if (xLen < 1e-6)
        {
            Xx = 1; Xz = 0;
        }
        else
        {
            Xx /= xLen; Xz /= xLen;
        }

        // y completes the basis.
        Yx = ly * Xz;
        Yy = lz * Xx - lx * Xz;
        Yz = -ly * Xx;

        // A box with half-extents (radius, radiusY, radiusZ) reaches Σ|axis component|·half-extent
        // along each light axis. X has no y component, so it needs no y term.
        _aXx = Math.Abs(Xx); _aXz = Math.Abs(Xz);
        _aYx = Math.Abs(Yx); _aYy = Math.Abs(Yy); _aYz = Math.Abs(Yz);
        _aZx = Math.Abs(Zx); _aZy = Math.Abs(Zy); _aZz = Math.Abs(Zz);
    }

    /// <summary>
    /// The camera frustum in light view: its apex and four corners at the given distance, their
    /// convex hull, and a disc of that radius around the camera. With fewer than three hull points
    /// the hull test is off.
    /// invView is the camera's inverse view; tanX/tanY are the projection's.
    /// </summary>
    internal void SetViewHull(double[] invView, double tanX, double tanY, double radius)
    {
        _hullCount = 0;
        Corner(invView, 0, 0, 0, 0);
        // View-space points at depth -radius, spread by the tangents, give the four frustum
        // corners.
        Corner(invView, -tanX * radius, -tanY * radius, -radius, 1);
        Corner(invView, tanX * radius, -tanY * radius, -radius, 2);
        Corner(invView, tanX * radius, tanY * radius, -radius, 3);
        Corner(invView, -tanX * radius, tanY * radius, -radius, 4);

        _discX = _ptX[0];
        _discY = _ptY[0];
        _discR2 = radius * radius;
        ConvexHull();
        // When the hull is off, ProjCull keeps the full box that WriteMatrices wrote.
        if (_hullCount < 3)
        {
            _hullCount = 0;
            return;
        }

        // The hull's bounding box, limited to the disc.
        _hullX0 = _hullX1 = _hullX[0];
        _hullY0 = _hullY1 = _hullY[0];
        for (int i = 1; i < _hullCount; i++)
        {
            _hullX0 = Math.Min(_hullX0, _hullX[i]); _hullX1 = Math.Max(_hullX1, _hullX[i]);
            _hullY0 = Math.Min(_hullY0, _hullY[i]); _hullY1 = Math.Max(_hullY1, _hullY[i]);
        }
        // The far corners lie beyond radius from the apex, so the disc's square clips the bounds.
        _hullX0 = Math.Max(_hullX0, _discX - radius); _hullX1 = Math.Min(_hullX1, _discX + radius);
        _hullY0 = Math.Max(_hullY0, _discY - radius); _hullY1 = Math.Min(_hullY1, _discY + radius);

        // Where the box and the hull bounds overlap, the culling projection narrows to that overlap.
        double left = Math.Max(_left, _hullX0), right = Math.Min(_right, _hullX1);
        double bottom = Math.Max(_bottom, _hullY0), top = Math.Min(_top, _hullY1);
        // With no overlap, ProjCull stays the full box, but the hull test stays on.
        if (left >= right || bottom >= top)
        {
            return;
        }

        // Proj keeps the full box built above.
        Mat4d.Ortho(ProjCull, left, right, bottom, top, -_zCullTop, -_zBottom);
    }

    /// <summary>
    /// Whether a bounding sphere can cast within this level: its light-view extents must overlap the
    /// box and the cull depth range, and the view hull when one is set.
    /// camX/Y/Z is the origin the sphere's position is taken relative to; towardLight returns the
    /// sphere centre's light-view depth.
    /// </summary>
    internal bool Casts(in Sphere s, double camX, double camY, double camZ,
        out double towardLight)
    {
        // Light-view x ignores dy because X has no world-y component.
        double dx = s.x - camX, dy = s.y - camY, dz = s.z - camZ;
        double qx = Xx * dx + Xz * dz;
        double qy = Yx * dx + Yy * dy + Yz * dz;
        double qz = Zx * dx + Zy * dy + Zz * dz;
        // This is assigned before any rejection, so callers always get the depth.
        towardLight = qz;
        double ex = _aXx * s.radius + _aXz * s.radiusZ;
        double ey = _aYx * s.radius + _aYy * s.radiusY + _aYz * s.radiusZ;
        double ez = _aZx * s.radius + _aZy * s.radiusY + _aZz * s.radiusZ;

        // Each test rejects only when the caster's whole interval lies outside. The top test uses
        // the cull depth, not the written one.
        if (qx + ex < _left || qx - ex > _right || qy + ey < _bottom || qy - ey > _top
            || qz - ez > _zCullTop || qz + ez < _zBottom)
        {
            return false;
        }
        return _hullCount == 0 || InViewHull(qx, qy, ex, ey);
    }

    /// <summary>
    /// A caster's light-view centre and per-axis extents, for use with the overload of Casts below.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Project(double rx, double ry, double rz, double radius, double radiusY, double radiusZ,
        out double qx, out double qy, out double qz, out double ex, out double ey, out double ez)
    {
        qx = Xx * rx + Xz * rz;
        qy = Yx * rx + Yy * ry + Yz * rz;
        qz = Zx * rx + Zy * ry + Zz * rz;
        ex = _aXx * radius + _aXz * radiusZ;
        ey = _aYx * radius + _aYy * radiusY + _aYz * radiusZ;
        ez = _aZx * radius + _aZy * radiusY + _aZz * radiusZ;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool Casts(double qx, double qy, double qz, double ex, double ey, double ez)
    {
        // This repeats the first Casts test and must be changed together with it.
        if (qx + ex < _left || qx - ex > _right || qy + ey < _bottom || qy - ey > _top
            || qz - ez > _zCullTop || qz + ez < _zBottom)
        {
            return false;
        }
        return _hullCount == 0 || InViewHull(qx, qy, ex, ey);
    }

    // Clips a light-view rectangle to the box, and to the hull bounds when a hull is set.
    internal void ClipToReceivers(ref double x0, ref double x1, ref double y0, ref double y1)
    {
        // When nothing overlaps, x0 > x1 or y0 > y1 can result, and nothing here checks for it.
        x0 = Math.Max(x0, _left); x1 = Math.Min(x1, _right);
        y0 = Math.Max(y0, _bottom); y1 = Math.Min(y1, _top);
        if (_hullCount > 0)
        {
            x0 = Math.Max(x0, _hullX0); x1 = Math.Min(x1, _hullX1);
            y0 = Math.Max(y0, _hullY0); y1 = Math.Min(y1, _hullY1);
        }
    }

    /// <summary>
    /// The shadow anchor's light-view x-y, relative to the camera.
    /// </summary>
    internal void AnchorLight(Vec3d cam, out double ax, out double ay)
    {
        // For the camera passed to Build, this gives (-u, -v) from that Build.
        double camRelX = _anchorX - cam.X, camRelY = _anchorY - cam.Y, camRelZ = _anchorZ - cam.Z;
        ax = Xx * camRelX + Xz * camRelZ;
        ay = Yx * camRelX + Yy * camRelY + Yz * camRelZ;
    }

    /// <summary>
    /// An orthographic matrix for a light-view sub-rectangle with this level's depth range, combined
    /// with View and written to mvp.
    /// </summary>
    internal void RectMvp(double x0, double x1, double y0, double y1, float[] mvp)
    {
        // The depth uses _zTop as Proj does, not the cull top. The result is built with View, so
        // it takes camera-relative positions.
        Mat4d.Ortho(_rectProj, x0, x1, y0, y1, -_zTop, -_zBottom);
        Mat4d.Mul(_rectMvp, _rectProj, View);
        for (int i = 0; i < 16; i++)
        {
            mvp[i] = (float)_rectMvp[i];
        }
    }
    internal double Left => _left;
    internal double Right => _right;
    internal double Bottom => _bottom;
    internal double Top => _top;

    // Light-view position to map UV and depth: UV spans the box, depth 0 is the top of the depth
    // range and 1 its bottom.
    internal void ToMapUv(double qx, double qy, out double u, out double v)
    {
        // For example, qx = _left + halfSize gives u = 0.5, since the box is 2·halfSize wide.
        u = (qx - _left) / (_right - _left);
        v = (qy - _bottom) / (_top - _bottom);
    }
    /// <summary>
    /// With _zTop 164 and _zBottom -75.2, qz = 0 maps to 164 / 239.2 ≈ 0.686.
    /// </summary>
    internal double ToMapDepth(double qz) => (_zTop - qz) / (_zTop - _zBottom);

    /// <summary>
    /// Whether a caster's light-view centre and extents can reach the camera hull: its bounds, the
    /// disc, and each hull edge.
    /// </summary>
    private bool InViewHull(double qx, double qy, double ex, double ey)
    {
        if (qx + ex < _hullX0 || qx - ex > _hullX1 || qy + ey < _hullY0 || qy - ey > _hullY1)
        {
            return false;
        }
        // Distance from the disc centre to the nearest point of the caster's rectangle.
        double cx = Math.Max(Math.Abs(qx - _discX) - ex, 0);
        double cy = Math.Max(Math.Abs(qy - _discY) - ey, 0);
        if (cx * cx + cy * cy > _discR2)
        {
            return false;
        }
        for (int i = 0; i < _hullCount; i++)
        {
            // The last vertex wraps to the first so that the closing edge is tested.
            int j = i + 1 == _hullCount ? 0 : i + 1;
            // (ddx, ddy) is the right-hand normal of edge i→j, which points outward when the hull
            // runs counter-clockwise. The test subtracts the rectangle's reach along that normal,
            // so it rejects only when the whole rectangle lies beyond the edge.
            double ddx = _hullY[j] - _hullY[i];
            double ddy = _hullX[i] - _hullX[j];
            if (ddx * qx + ddy * qy - Math.Abs(ddx) * ex - Math.Abs(ddy) * ey > ddx * _hullX[i] + ddy * _hullY[i])
            {
                return false;
            }
        }
        return true;
    }

    // One camera-frustum point, from view space through the inverse view into light view, stored at
    // index k.
    private void Corner(double[] inv, double vx, double vy, double vz, int k)
    {
        // The inverse view is column-major and applied to (vx, vy, vz, 1). Only light-view x and y
        // are kept, since the hull is flat.
        double x = inv[0] * vx + inv[4] * vy + inv[8] * vz + inv[12];
        double y = inv[1] * vx + inv[5] * vy + inv[9] * vz + inv[13];
        double z = inv[2] * vx + inv[6] * vy + inv[10] * vz + inv[14];
        _ptX[k] = Xx * x + Xz * z;
        _ptY[k] = Yx * x + Yy * y + Yz * z;
    }

    /// <summary>
    /// This is the z of (a - o) × (b - o). It is positive when o→a→b turns counter-clockwise and
    /// zero when the points are collinear.
    /// </summary>
    private static double Cross(double ox, double oy, double ax, double ay, double bx, double by)
    {
        return (ax - ox) * (by - oy) - (ay - oy) * (bx - ox);
    }

    private void WriteMatrices(Vec3d cam)
    {
        // A rebuild drops the previous view hull until SetViewHull sets a new one.
        _hullCount = 0;
        // The camera position in light view.
        double txInView = Xx * cam.X + Xz * cam.Z, tyInView = Yx * cam.X + Yy * cam.Y + Yz * cam.Z, tzInView = Zx * cam.X + Zy * cam.Y + Zz * cam.Z;

        WriteView(View, 0, 0, 0);
        WriteView(ViewAbs, -txInView, -tyInView, -tzInView);

        Mat4d.Ortho(Proj, _left, _right, _bottom, _top, -_zTop, -_zBottom);
        // Each rebuild resets ProjCull to the whole box, with the cull depth.
        Mat4d.Ortho(ProjCull, _left, _right, _bottom, _top, -_zCullTop, -_zBottom);
        Mat4d.Mul(_mvp, Proj, View);
        // The multiplication order applies View, then Proj, then Offset.
        Mat4d.Mul(_shadowSpace, Offset, _mvp);

        for (int i = 0; i < 16; i++)
        {
            Mvp[i] = (float)_mvp[i];
            ToShadowSpace[i] = (float)_shadowSpace[i];
        }
    }

    // The next Build places the anchor afresh.
    internal void ResetAnchor() => _anchorValid = false;

    // Column-major view matrix: the basis as rows of the rotation, translation in entries 12 to 14.
    private void WriteView(double[] m, double tx, double ty, double tz)
    {
        m[0] = Xx; m[1] = Yx; m[2] = Zx; m[3] = 0;
        // m[4] is X's y component, which is always zero.
        m[4] = 0; m[5] = Yy; m[6] = Zy; m[7] = 0;
        m[8] = Xz; m[9] = Yz; m[10] = Zz; m[11] = 0;
        m[12] = tx; m[13] = ty; m[14] = tz; m[15] = 1;
    }

    private static readonly double[] Offset = CreateOffset();

    // How far the depth range reaches below the box centre, away from the light.
    private const double FarSideScale = 1.05;
    private const double FarSideMargin = 8.0;

    private static double[] CreateOffset()
    {
        var m = Mat4d.Create();
        // Translating and then scaling the identity gives T·S, so a clip coordinate c maps to 0.5c
        // + 0.5: -1 becomes 0 and 1 becomes 1.
        Mat4d.Translate(m, m, new double[] { 0.5, 0.5, 0.5 });
        Mat4d.Scale(m, m, new double[] { 0.5, 0.5, 0.5 });
        return m;
    }
}
