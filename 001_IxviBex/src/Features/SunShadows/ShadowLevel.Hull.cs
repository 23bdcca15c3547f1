/*
 * The convex hull of the camera frustum's five light-view points (apex and four far corners), for
 * the view-hull caster test.
 */
namespace IxviBex.Features.SunShadows;

internal sealed partial class ShadowLevel
{
    /// <summary>
    /// Gift wrapping over _ptX/_ptY: starts at the leftmost point and keeps taking the point with no
    /// other point to its right, so _hullX/_hullY run counter-clockwise as InViewHull expects.
    /// Collinear points keep only the farther one. Coincident points give fewer than three entries.
    /// </summary>
    private void ConvexHull()
    {
        int n = _ptX.Length;
        int start = 0;
        for (int i = 1; i < n; i++)
        {
            if (_ptX[i] < _ptX[start] || (_ptX[i] == _ptX[start] && _ptY[i] < _ptY[start])) start = i;
        }

        _hullCount = 0;
        int p = start;
        do
        {
            _hullX[_hullCount] = _ptX[p];
            _hullY[_hullCount] = _ptY[p];
            _hullCount++;
            int q = (p + 1) % n;
            for (int r = 0; r < n; r++)
            {
                if (r == p) continue;
                double c = Cross(_ptX[p], _ptY[p], _ptX[q], _ptY[q], _ptX[r], _ptY[r]);
                if (c < 0 || (c == 0 && DistSq(p, r) > DistSq(p, q))) q = r;
            }
            if (DistSq(p, q) == 0) break;
            p = q;
        }
        while (p != start && _hullCount < _hullX.Length);
    }

    private double DistSq(int a, int b)
    {
        double dx = _ptX[b] - _ptX[a], dy = _ptY[b] - _ptY[a];
        return dx * dx + dy * dy;
    }
}
