/*
 * Serves the coastal mouth-fade value on demand from 256-pixel square tiles built from circle
 * geometry. The constructor copies the circle centres, sizes the tile grid and marks the tiles
 * that no circle's bounding box touches. To build a tile, it stamps every circle, clipped to that
 * tile, into a pooled ushort buffer that keeps the largest value per pixel. A tile that ends with
 * no nonzero pixel is handed back as null. Point and bilinear sampling read through GetTile, and
 * the nested facade exposes both as a stream map layer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    /// <summary>
    /// Virtualized rasterized source for the coastal mouth-fade grid.
    ///
    /// The fade grid is the union of the coastal-lake circles at mouth-grid
    /// resolution. Instead of a dense float[,], this source mirrors
    /// <see cref="VirtualStreamRasterSource{TCoordinate}"/>: it keeps only the circle
    /// geometry, computes a cheap per-tile empty mask up front, and stamps individual
    /// 256×256 tiles on demand.
    ///
    /// Stored uint16 (0..65535); the float consumer divides by 65535.f.
    /// </summary>
    internal sealed partial class VirtualMouthFadeSource : IDisposable
    {
        private const int TileSize = 256;

        private readonly int width;
        private readonly int height;
        private readonly int numChunksX;
        private readonly int numChunksY;
        private readonly int totalTiles;
        private readonly int radiusPixels;
        private readonly float[,] circlePattern;
        private readonly Vector2[] circleCenters;
        /// <summary>
        /// 1 while no circle's box reaches the tile, 0 once one does.
        /// </summary>
        private readonly int[] tileEmpty;
        /// <summary>
        /// One pooled buffer per tile, null while none is held. Each slot pairs with the lock at
        /// the same index.
        /// </summary>
        private readonly ushort[]?[] slots;
        private readonly object[] tileLocks;
        private volatile bool disposed;

        public VirtualMouthFadeSource(
            int width,
            int height,
            int radiusPixels,
            float[,] circlePattern,
            IReadOnlyList<Vector2> circleCenters)
        {
            this.width = width;
            this.height = height;
            this.radiusPixels = radiusPixels;
            this.circlePattern = circlePattern;
            // Copied into an array, so later changes to the caller's list do not reach tiles built
            // afterwards.
            this.circleCenters = circleCenters.ToArray();

            // Ceiling division: a width of 600 gives 3 tile columns, and the last one is only 88
            // pixels wide.
            numChunksX = (width + TileSize - 1) / TileSize;
            numChunksY = (height + TileSize - 1) / TileSize;
            totalTiles = numChunksX * numChunksY;
            tileEmpty = new int[totalTiles];
            slots = new ushort[totalTiles][];
            tileLocks = new object[totalTiles];
            for (var i = 0; i < totalTiles; i++) tileLocks[i] = new object();

            BuildEmptyMask();
        }

        public int Width => width;
        public int Height => height;

        public IStreamMapLayer CreateFacade() => new VirtualMouthFadeLayer(this);

        private void BuildEmptyMask()
        {
            for (var i = 0; i < totalTiles; i++) tileEmpty[i] = 1;

            foreach (var c in circleCenters)
            {
                // Truncated box around the circle. A negative corner divides toward zero (e.g. -10
                // / 256 = 0) and is clamped to tile 0. A circle lying wholly past the far edge
                // gives tx0 > tx1 and marks nothing.
                var bx0 = (int)(c.X - radiusPixels);
                var by0 = (int)(c.Y - radiusPixels);
                var bx1 = (int)(c.X + radiusPixels);
                var by1 = (int)(c.Y + radiusPixels);
                var tx0 = Math.Max(0, bx0 / TileSize);
                var ty0 = Math.Max(0, by0 / TileSize);
                var tx1 = Math.Min(numChunksX - 1, bx1 / TileSize);
                var ty1 = Math.Min(numChunksY - 1, by1 / TileSize);
                for (var ty = ty0; ty <= ty1; ty++)
                    for (var tx = tx0; tx <= tx1; tx++)
                        tileEmpty[ty * numChunksX + tx] = 0;
            }
        }

        private ushort[]? Materialize(int tileIndex)
        {
            var txIdx = tileIndex % numChunksX;
            var tyIdx = tileIndex / numChunksX;
            var x0 = txIdx * TileSize;
            var y0 = tyIdx * TileSize;
            var tileW = Math.Min(TileSize, width - x0);
            var tileH = Math.Min(TileSize, height - y0);
            var tilePixels = tileW * tileH;

            // Rented arrays can be longer than requested, so only the first tilePixels entries are
            // cleared and used, laid out in rows tileW wide.
            var pixels = ArrayPool<ushort>.Shared.Rent(tilePixels);
            Array.Clear(pixels, 0, tilePixels);

            foreach (var center in circleCenters)
                StampCircleWindowed(pixels, center, x0, y0, tileW, tileH);

            var anyValue = false;
            for (var i = 0; i < tilePixels; i++)
            {
                if (pixels[i] != 0) { anyValue = true; break; }
            }

            // If no circle actually reached the tile, the buffer goes straight back to the pool
            // and null stands for all zeros.
            if (!anyValue)
            {
                ArrayPool<ushort>.Shared.Return(pixels);
                return null;
            }

            return pixels;
        }

        private void StampCircleWindowed(ushort[] pixels, Vector2 center, int x0, int y0, int tileW, int tileH)
        {
            var bx0 = Math.Max(0, (int)(center.X - radiusPixels));
            var by0 = Math.Max(0, (int)(center.Y - radiusPixels));
            // The +1 makes the exclusive upper bound include the pixel at centre + radius.
            var bx1 = Math.Min(width, (int)(center.X + radiusPixels + 1));
            var by1 = Math.Min(height, (int)(center.Y + radiusPixels + 1));

            // Intersects the circle's box with this tile so that only pixels inside both are
            // visited.
            var loopX0 = Math.Max(bx0, x0);
            var loopY0 = Math.Max(by0, y0);
            var loopX1 = Math.Min(bx1, x0 + tileW);
            var loopY1 = Math.Min(by1, y0 + tileH);

            var patternH = circlePattern.GetLength(0);
            var patternW = circlePattern.GetLength(1);

            for (var y = loopY0; y < loopY1; y++)
            {
                for (var x = loopX0; x < loopX1; x++)
                {
                    var dx = x - center.X;
                    var dy = y - center.Y;
                    // Pattern cell for the pixel's offset from the centre, shifted by the radius
                    // so the centre lands at (radius, radius). The pattern is indexed [row,
                    // column].
                    var patternX = (int)(dx + radiusPixels);
                    var patternY = (int)(dy + radiusPixels);
                    if (patternX < 0 || patternX >= patternW || patternY < 0 || patternY >= patternH) continue;

                    var v = circlePattern[patternY, patternX];
                    if (v <= 0f) continue;

                    var localIndex = (y - y0) * tileW + (x - x0);
                    // Maps 0..1 onto 0..65535, e.g. 0.5 becomes 32767. Keeping the larger value
                    // makes overlapping circles form a union rather than a sum.
                    var encoded = (ushort)(v * 65535f);
                    if (encoded > pixels[localIndex]) pixels[localIndex] = encoded;
                }
            }
        }

        private float SamplePoint(int x, int y)
        {
            // Unlike the bilinear path, point sampling rejects coordinates outside the map instead
            // of clamping them.
            if (x < 0 || x >= width || y < 0 || y >= height)
                throw new ArgumentException("Coordinates out of bounds");

            var txIdx = x / TileSize;
            var tyIdx = y / TileSize;
            var tileIndex = tyIdx * numChunksX + txIdx;
            var pixels = GetTile(tileIndex);
            // A null tile means every pixel in it is zero.
            if (pixels == null) return 0f;

            var localX = x % TileSize;
            var localY = y % TileSize;
            var tileX0 = txIdx * TileSize;
            // The row stride is the tile's real width, which is narrower than TileSize in the last
            // column.
            var tileW = Math.Min(TileSize, width - tileX0);
            return pixels[localY * tileW + localX] / 65535f;
        }

        private float SamplePointBilinear(float x, float y)
        {
            if (x < 0f) x = 0f;
            if (y < 0f) y = 0f;
            // Clamping just below the last index keeps x1 inside the map; e.g. width 512 and x =
            // 600 give x = 510.999, x0 = 510, x1 = 511 and fx ≈ 0.999.
            if (x >= width - 1) x = width - 1.001f;
            if (y >= height - 1) y = height - 1.001f;

            var x0 = (int)x;
            var y0 = (int)y;
            var x1 = x0 + 1;
            var y1 = y0 + 1;
            if (x1 >= width) x1 = width - 1;
            if (y1 >= height) y1 = height - 1;

            var fx = x - x0;
            var fy = y - y0;

            var v00 = SamplePoint(x0, y0);
            var v10 = SamplePoint(x1, y0);
            var v01 = SamplePoint(x0, y1);
            var v11 = SamplePoint(x1, y1);

            var v0 = v00 * (1f - fx) + v10 * fx;
            var v1 = v01 * (1f - fx) + v11 * fx;
            return v0 * (1f - fy) + v1 * fy;
        }

        /// <summary>Releases every materialized tile back to the shared pool.</summary>
        public void TrimAllTiles()
        {
            for (var i = 0; i < totalTiles; i++)
            {
                // Each slot is cleared before its buffer goes back to the pool, under that slot's
                // own lock.
                lock (tileLocks[i])
                {
                    var tile = slots[i];
                    if (tile == null) continue;
                    slots[i] = null;
                    ArrayPool<ushort>.Shared.Return(tile);
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            for (var i = 0; i < totalTiles; i++) slots[i] = null;
        }

        /// <summary>
        /// Thin <see cref="IStreamMapLayer"/> facade over a virtualized mouth-fade source.
        /// </summary>
        public sealed class VirtualMouthFadeLayer : IStreamMapLayer, IDisposable
        {
            private readonly VirtualMouthFadeSource source;

            public VirtualMouthFadeLayer(VirtualMouthFadeSource source)
            {
                this.source = source;
            }

            public int Width => source.width;
            public int Height => source.height;

            public float SamplePoint(int x, int y) => source.SamplePoint(x, y);

            public float SamplePointBilinear(float x, float y) => source.SamplePointBilinear(x, y);

            /// <summary>
            /// Trims every tile of the shared source, not only the tiles this facade read.
            /// </summary>
            public void TrimDecompressedChunks() => source.TrimAllTiles();

            /// <summary>
            /// The facade only holds a reference to the source, so there is nothing to release
            /// here.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
