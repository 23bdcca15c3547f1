/*
 * Sorts up to 384 lights into one or two 24-cell cubic grids around the player, so the lighting
 * pass can look up only the lights that reach a cell. Build reads a packed table of 8 floats per
 * light, with the camera-relative position at offsets 0 to 2 and the reach at offset 4. It sizes
 * the near grid, adds a far grid when needed, then counts, prefix-sums across both grids and fills
 * one shared index list. Only changed data is uploaded. Push binds the results, and a grid
 * dimension of zero marks a grid as absent.
 */
using OpenTK.Graphics.OpenGL;

using System;

using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Shading;

/// <summary>
/// Per-frame uniform spatial grids over the dynamic lights, for the
/// lighting pass.
///
/// A NEAR grid covers the lights' reach around the player. When the needed
/// span exceeds the near cube's maximum, a larger FAR grid is built as well.
/// Each grid has Dim^3 cells.
///
/// Output is one 3D integer texture holding both grids (range start, count
/// per cell) and one buffer-backed index texture (1 texel per entry, R32UI
/// indices into the light table).
///
/// A build whose inputs match the previous build is skipped.
/// </summary>
internal sealed class LightClusters(
) : IDisposable
{
    /// <summary>
    /// Cells per axis; the single 3D texture stacks both grids in depth, giving 24 by 24 by 48
    /// texels.
    /// </summary>
    private const int Dim = 24;
    private const int Cells = Dim * Dim * Dim;
    private const int GridCount = 2;
    private const int TotalCells = Cells * GridCount;
    private const int MaxLights = 384;
    /// <summary>
    /// Floats per light in the table; position is read from offsets 0 to 2 and reach from offset 4.
    /// </summary>
    private const int Stride = 8;
    /// <summary>
    /// Cap on all cell-light pairs over both grids; a build that exceeds it uploads nothing and
    /// leaves both dimensions at zero.
    /// </summary>
    private const int MaxEntries = 2 * 524288;
    /// <summary>
    /// The near half-span steps through powers of two from 16 to 128 blocks; the far grid starts at
    /// 256 and stops at 512.
    /// </summary>
    private const float MinHalfExtent = 16f;
    private const float MaxHalfExtent = 128f;
    private const float MaxFarHalfExtent = 512f;
    private const double SamePositionEps = 1e-3;
    private const string CellIndexSampler = "dl_cellIndex";
    private const string LightListSampler = "dl_lightList";

    /// <summary>
    /// One table per grid with two uints per cell (list start, count), x fastest, then y, then z.
    /// They are kept between builds so only changed cells flag a re-upload.
    /// </summary>
    private readonly uint[][] _cellData =
    [
        new uint[Cells * 2],
        new uint[Cells * 2]
    ];
    /// <summary>
    /// _counts holds per-cell light counts for both grids, with the far grid at offset Cells; _fill
    /// is each cell's write cursor during the fill pass.
    /// </summary>
    private readonly int[] _counts = new int[TotalCells];
    private readonly int[] _fill = new int[TotalCells];
    /// <summary>
    /// Flat index list shared by both grids; its entries carry over between builds so the fill pass
    /// can spot unchanged slots.
    /// </summary>
    private uint[] _list = new uint[4096];
    private int _listLen;
    private bool _listChanged;
    /// <summary>
    /// Grid origins relative to the camera, as sent to the shader.
    /// </summary>
    private readonly Vec3f _origin = new(), _farOrigin = new();

    // Snapshot of the last build's inputs, used to skip identical rebuilds.
    private int _lastCount = -1;
    /// <summary>
    /// World positions, three doubles per light, so a moving camera alone does not defeat the
    /// comparison.
    /// </summary>
    private readonly double[] _lastWorld = new double[3 * MaxLights];
    private readonly float[] _lastReach = new float[MaxLights];
    private float _lastNearHalf, _lastFarHalf;
    private double _lastNX, _lastNY, _lastNZ;
    private double _lastFX, _lastFY, _lastFZ;
    /// <summary>
    /// GL handles for the cell texture, list texture and list buffer, plus the buffer's capacity in
    /// entries; zero means not yet created.
    /// </summary>
    private int _cellTex, _listTex, _listBuf, _listCap;
    private float _invCellSize;
    /// <summary>
    /// Dimensions sent to the shader; zero marks that grid as absent this frame.
    /// </summary>
    private int _dim;
    private float _farInvCellSize;
    private int _farDim;

    /// <summary>
    /// Zeroes only the dimensions, keeping GL objects and the snapshot, so a later matching Build
    /// can still skip its rebuild.
    /// </summary>
    internal void Clear()
    {
        _dim = 0;
        _farDim = 0;
    }

    internal void Build(float[] table, int count, double playerX, double playerY, double playerZ,
        Vec3d camPos)
    {
        // Zeroed first, so every early return leaves both grids marked absent.
        _dim = 0;
        _farDim = 0;
        if (count <= 0) return;
        // Lights past 384 are dropped, which keeps indexing within the snapshot arrays.
        count = Math.Min(count, MaxLights);
        // Player position in the same camera-relative frame as the table.
        double ox = playerX - camPos.X, oy = playerY - camPos.Y, oz = playerZ - camPos.Z;

        // maxReach is the largest player-to-light distance plus that light's reach, the farthest
        // point any light affects.
        float maxReach = 0f;
        for (int i = 0; i < count; i++)
        {
            int b = Stride * i;
            double dx = table[b] - ox, dy = table[b + 1] - oy, dz = table[b + 2] - oz;
            float span = (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)) + table[b + 4];
            if (span > maxReach) maxReach = span;
        }

        // A 43-block reach needs (44*24)/22 = 48, so the near half goes 16, 32, 64 and no far grid
        // is built. A 200-block reach needs about 219.3; the near half stops at 128, so a far half
        // of 256 is used.
        float needed = NeededHalf(maxReach);
        float nearHalf = PowerOfTwoHalf(needed, MinHalfExtent, MaxHalfExtent);
        bool wantsFar = needed > nearHalf;
        float farHalf = wantsFar ? PowerOfTwoHalf(needed, 256f, MaxFarHalfExtent) : 0f;

        // Cell size is the full span over 24 cells (a 64 half gives about 5.33 blocks). Origins
        // are floored to whole cells in world space, so a grid moves in cell steps as the player
        // walks.
        double nearSnap = 2d * nearHalf / Dim;
        // With no far grid the cell size is 1, which keeps the 1/farSnap below finite.
        double farSnap = wantsFar ? 2d * farHalf / Dim : 1d;
        double snapX = Snap(playerX - nearHalf, nearSnap);
        double snapY = Snap(playerY - nearHalf, nearSnap);
        double snapZ = Snap(playerZ - nearHalf, nearSnap);
        double farSnapX = 0d, farSnapY = 0d, farSnapZ = 0d;
        if (wantsFar)
        {
            farSnapX = Snap(playerX - farHalf, farSnap);
            farSnapY = Snap(playerY - farHalf, farSnap);
            farSnapZ = Snap(playerZ - farHalf, farSnap);
        }

        // Subtracting the camera before narrowing to float keeps the sent values small.
        double nX = snapX - camPos.X, nY = snapY - camPos.Y, nZ = snapZ - camPos.Z;
        double fX = farSnapX - camPos.X, fY = farSnapY - camPos.Y, fZ = farSnapZ - camPos.Z;
        _origin.Set((float)nX, (float)nY, (float)nZ);
        _invCellSize = (float)(1d / nearSnap);
        _farOrigin.Set((float)fX, (float)fY, (float)fZ);
        _farInvCellSize = (float)(1d / farSnap);
        // Origins and inverse cell sizes were already refreshed above, because the camera can move
        // while the lights and snapped grids stay put.
        if (_cellTex != 0 && Unchanged(table, count, camPos, nearHalf, farHalf, snapX, snapY, snapZ, farSnapX, farSnapY, farSnapZ))
        {
            _dim = Dim;
            _farDim = wantsFar ? Dim : 0;
            return;
        }
        // Invalidated before building, so a build that stops at the entry cap never counts as
        // matching next frame.
        _lastCount = -1;
        // Count, prefix-sum into both cell tables, fill.
        Array.Clear(_counts);
        // Count pass; marks totals the hits over both grids so the list can be checked against the
        // cap.
        long marks = 0;
        for (int i = 0; i < count; i++)
        {
            marks += MarkLight(table, i, nX, nY, nZ, nearSnap, 0, countOnly: true);
            if (wantsFar) marks += MarkLight(table, i, fX, fY, fZ, farSnap, Cells, countOnly: true);
        }
        if (marks <= 0 || marks > MaxEntries) return;

        // A grid's cell layer is re-uploaded only when its data changed.
        bool nearCells = false, farCells = false;
        // Exclusive prefix sum over both grids in one run, so far-grid starts continue after
        // near-grid ones in the shared list; counts 3, 0, 2 give starts 0, 3, 3.
        uint start = 0;
        for (int c = 0; c < TotalCells; c++)
        {
            int grid = c >= Cells ? 1 : 0;
            uint[] data = _cellData[grid];
            int e = (c - (grid * Cells)) * 2;
            uint n = (uint)_counts[c];
            // Only a cell whose start or count differs flags its grid for re-upload.
            if (data[e] != start || data[e + 1] != n)
            {
                data[e] = start;
                data[e + 1] = n;
                if (grid == 0) nearCells = true; else farCells = true;
            }
            _fill[c] = (int)start;
            start += n;
        }
        // A length change flags the list here; per-entry changes are caught during the fill.
        _listChanged = (int)start != _listLen;
        _listLen = (int)start;
        if (_list.Length < _listLen)
        {
            // Growth at least doubles; the new array holds no earlier entries, so the whole list
            // is re-sent.
            _list = new uint[Math.Max(_listLen, _list.Length * 2)];
            _listChanged = true;
        }
        // Fill each cell's list in light order.
        for (int i = 0; i < count; i++)
        {
            // The fill repeats the count pass's cell walk, so each light lands in exactly the
            // cells it was counted in, and cells list lights in ascending index order.
            MarkLight(table, i, nX, nY, nZ, nearSnap, 0, countOnly: false);
            if (wantsFar) MarkLight(table, i, fX, fY, fZ, farSnap, Cells, countOnly: false);
        }
        Upload(nearCells, farCells);
        _dim = Dim;
        _farDim = wantsFar ? Dim : 0;
        Remember(table, count, camPos, nearHalf, farHalf, snapX, snapY, snapZ, farSnapX, farSnapY, farSnapZ);
    }

    /// <summary>
    /// Half-span that keeps the farthest reach (plus one block) within 22 of
    /// the grid's 24 cells.
    /// </summary>
    private static float NeededHalf(float span) => (span + 1f) * Dim / 22f;

    /// <summary>
    /// Doubles from min until the half-span covers need, capped at max.
    /// </summary>
    private static float PowerOfTwoHalf(float need, float min, float max)
    {
        // Doubles from min while short of need (a need of 48 from 16 gives 32 then 64); Min keeps
        // the result at or below max.
        float half = min;
        while (half < need && half < max) half *= 2f;
        return Math.Min(half, max);
    }

    /// <summary>Floors v to a multiple of cell.</summary>
    private static double Snap(double v, double cell) => Math.Floor(v / cell) * cell;

    /// <summary>
    /// True iff the inputs match the last build's (light positions within SamePositionEps).
    /// </summary>
    private bool Unchanged(float[] table, int count, Vec3d camPos,
        float nearHalf, float farHalf, double nX, double nY, double nZ, double fX, double fY,
        double fZ)
    {
        // A change in count, grid size or snapped origin rules out reuse before any per-light
        // check.
        if (count != _lastCount
            || nearHalf != _lastNearHalf || farHalf != _lastFarHalf) return false;
        if (nX != _lastNX || nY != _lastNY || nZ != _lastNZ) return false;
        if (fX != _lastFX || fY != _lastFY || fZ != _lastFZ) return false;
        for (int i = 0; i < count; i++)
        {
            int b = Stride * i;
            // Reach must match exactly; positions are compared in world space within
            // SamePositionEps.
            if (table[b + 4] != _lastReach[i]) return false;
            if (Math.Abs(table[b] + camPos.X - _lastWorld[(3 * i) + 0]) > SamePositionEps) return false;
            if (Math.Abs(table[b + 1] + camPos.Y - _lastWorld[(3 * i) + 1]) > SamePositionEps) return false;
            if (Math.Abs(table[b + 2] + camPos.Z - _lastWorld[(3 * i) + 2]) > SamePositionEps) return false;
        }
        return true;
    }

    /// <summary>Snapshot the build that just completed.</summary>
    private void Remember(float[] table, int count, Vec3d camPos,
        float nearHalf, float farHalf, double nX, double nY, double nZ, double fX, double fY,
        double fZ)
    {
        // Stores world positions (table value plus camera) for the next Unchanged.
        for (int i = 0; i < count; i++)
        {
            int b = Stride * i;
            _lastReach[i] = table[b + 4];
            _lastWorld[(3 * i) + 0] = table[b] + camPos.X;
            _lastWorld[(3 * i) + 1] = table[b + 1] + camPos.Y;
            _lastWorld[(3 * i) + 2] = table[b + 2] + camPos.Z;
        }
        _lastNearHalf = nearHalf;
        _lastFarHalf = farHalf;
        _lastNX = nX; _lastNY = nY; _lastNZ = nZ;
        _lastFX = fX; _lastFY = fY; _lastFZ = fZ;
        // Written last, so the snapshot counts as valid only after every other field is stored.
        _lastCount = count;
    }

    /// <summary>
    /// Walk one light's cell range, keeping every cell whose box lies within
    /// the light's reach, and either count it or write the light's index
    /// into its list.
    /// </summary>
    /// <returns>Cells bumped (count) or filled (fill).</returns>
    private int MarkLight(float[] table, int i, double oX, double oY, double oZ,
        double cellSizeD, int cellBase, bool countOnly)
    {
        // Works in the grid's frame: the light position minus the grid origin, so cell 0 starts at
        // the origin.
        float cellSize = (float)cellSizeD;
        float invCell = 1f / cellSize;
        int b = Stride * i;
        float x = (float)(table[b] - oX);
        float y = (float)(table[b + 1] - oY);
        float z = (float)(table[b + 2] - oZ);
        float r = table[b + 4];
        float r2 = r * r;
        // Cells covered by the light's bounding cube, clamped to 0..23: x = 12, r = 6 and cell
        // 5.33 give floor(1.125) = 1 to floor(3.375) = 3.
        int x0 = Clamp((int)MathF.Floor((x - r) * invCell));
        int x1 = Clamp((int)MathF.Floor((x + r) * invCell));
        int y0 = Clamp((int)MathF.Floor((y - r) * invCell));
        int y1 = Clamp((int)MathF.Floor((y + r) * invCell));
        int z0 = Clamp((int)MathF.Floor((z - r) * invCell));
        int z1 = Clamp((int)MathF.Floor((z + r) * invCell));
        int marked = 0;
        for (int cz = z0; cz <= z1; cz++)
        {
            // Squared distance from the light to the nearest point of the cell box, built per
            // axis; the clamp finds the nearest coordinate, so the term is zero when the light is
            // inside that slab.
            float loZ = cz * cellSize, hiZ = loZ + cellSize;
            float dzb = z - Math.Clamp(z, loZ, hiZ);
            float baseZ = dzb * dzb;
            for (int cy = y0; cy <= y1; cy++)
            {
                float loY = cy * cellSize, hiY = loY + cellSize;
                float dyb = y - Math.Clamp(y, loY, hiY);
                float baseZy = baseZ + (dyb * dyb);
                // Skips the whole x row once z and y alone exceed the squared reach, since x can
                // only add to it.
                if (baseZy > r2) continue;
                // Flat index with x fastest, offset by cellBase (0 for the near grid, Cells for
                // the far grid).
                int rowBase = cellBase + (((cz * Dim) + cy) * Dim);
                for (int cx = x0; cx <= x1; cx++)
                {
                    float loX = cx * cellSize, hiX = loX + cellSize;
                    float dxb = x - Math.Clamp(x, loX, hiX);
                    float d2 = baseZy + (dxb * dxb);
                    if (d2 > r2) continue;
                    int c = rowBase + cx;
                    if (countOnly)
                    {
                        _counts[c]++;
                    }
                    else
                    {
                        // Each cell's cursor starts at its prefix-sum start; a slot is rewritten,
                        // and the list flagged, only when it held a different light.
                        ref uint slot = ref _list[_fill[c]++];
                        if ((int)slot != i)
                        {
                            slot = (uint)i;
                            _listChanged = true;
                        }
                    }
                    marked++;
                }
            }
        }
        return marked;
    }

    /// <summary>Bind both grids and per-fragment uniforms.</summary>
    internal void Push(ShaderProgram s, int firstUnit)
    {
        // Takes two consecutive texture units from firstUnit: the cell texture, then the list
        // buffer texture.
        LightTable.BindSampler(s, CellIndexSampler, firstUnit, TextureTarget.Texture3D, _cellTex);
        LightTable.BindSampler(s, LightListSampler, firstUnit + 1, TextureTarget.TextureBuffer,
            _listTex);
        s.Uniform("dl_gridOrigin", _origin);
        s.Uniform("dl_invCellSize", _invCellSize);
        s.Uniform("dl_gridDim", _dim);
        s.Uniform("dl_farGridOrigin", _farOrigin);
        s.Uniform("dl_farInvCellSize", _farInvCellSize);
        s.Uniform("dl_farGridDim", _farDim);
    }

    private void Upload(bool nearChanged, bool farChanged)
    {
        // Created once at full size: RG32UI, 24x24x48, near grid at depths 0-23 and far grid at
        // 24-47, with nearest filtering and edge clamping.
        if (_cellTex == 0)
        {
            // Both grids live in one 3D texture (depth 2*Dim).
            _cellTex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture3D, _cellTex);
            GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.RG32ui, Dim, Dim, 2 * Dim,
                0, PixelFormat.RGInteger, PixelType.UnsignedInt, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter,
                (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter,
                (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS,
                (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT,
                (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR,
                (int)TextureWrapMode.ClampToEdge);
            // Fresh texture: everything needs its first upload.
            nearChanged = farChanged = true;
        }
        if (nearChanged || farChanged)
        {
            GL.BindTexture(TextureTarget.Texture3D, _cellTex);
            if (nearChanged)
                GL.TexSubImage3D(TextureTarget.Texture3D, 0, 0, 0, 0, Dim, Dim, Dim,
                    PixelFormat.RGInteger, PixelType.UnsignedInt, _cellData[0]);
            // The far grid goes in at depth offset Dim.
            if (farChanged)
                GL.TexSubImage3D(TextureTarget.Texture3D, 0, 0, 0, Dim, Dim, Dim, Dim,
                    PixelFormat.RGInteger, PixelType.UnsignedInt, _cellData[1]);
            GL.BindTexture(TextureTarget.Texture3D, 0);
        }
        // Buffer and texture are created together; the texture is attached only once storage is
        // allocated below.
        if (_listBuf == 0)
        {
            _listBuf = GL.GenBuffer();
            _listTex = GL.GenTexture();
        }
        bool bufferReset = false;
        if (_listLen > _listCap)
        {
            // Capacity starts at 16384 entries and then at least doubles; BufferData with no data
            // leaves the contents undefined, so the whole list is re-sent.
            _listCap = Math.Max(_listLen, _listCap == 0 ? 16384 : _listCap * 2);
            GL.BindBuffer(BufferTarget.TextureBuffer, _listBuf);
            GL.BufferData(BufferTarget.TextureBuffer, _listCap * 4, IntPtr.Zero,
                BufferUsageHint.StreamDraw);
            GL.BindTexture(TextureTarget.TextureBuffer, _listTex);
            GL.TexBuffer(TextureBufferTarget.TextureBuffer, SizedInternalFormat.R32ui, _listBuf);
            GL.BindTexture(TextureTarget.TextureBuffer, 0);
            bufferReset = true;
        }
        if (bufferReset || _listChanged)
        {
            GL.BindBuffer(BufferTarget.TextureBuffer, _listBuf);
            // Sizes are in bytes, four per entry, and only the used length is sent.
            GL.BufferSubData(BufferTarget.TextureBuffer, IntPtr.Zero, _listLen * 4, _list);
            GL.BindBuffer(BufferTarget.TextureBuffer, 0);
        }
    }

    private static int Clamp(int c) => c < 0 ? 0 : (c >= Dim ? Dim - 1 : c);

    public void Dispose()
    {
        // Resetting handles, capacity and snapshot makes a later Build recreate every GL object
        // and upload everything.
        if (_cellTex != 0) { GL.DeleteTexture(_cellTex); _cellTex = 0; }
        if (_listTex != 0) { GL.DeleteTexture(_listTex); _listTex = 0; }
        if (_listBuf != 0) { GL.DeleteBuffer(_listBuf); _listBuf = 0; }
        _listCap = 0;
        _lastCount = -1;
        Clear();
    }
}
