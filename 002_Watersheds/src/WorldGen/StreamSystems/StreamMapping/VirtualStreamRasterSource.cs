/*
 * Serves proximity, position-ratio and optional path-index values for one stream map from
 * 256-pixel square tiles that are rasterized only when read. The constructor builds the render
 * paths once, computes a padded pixel bounding box for every (path, section) pair, and marks the
 * tiles that no such box reaches as empty. Building a tile runs StreamRasterStamper.StampAllPaths
 * over a window equal to that tile, using the section bounds to skip distant sections, and keeps
 * the planes only if some pixel was won. Sampling reads through GetTile, and each nested facade
 * instance exposes one plane.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{

    /// <summary>
    /// Virtualized rasterized source for the per-LARGE stream maps. Replaces the
    /// dense Proximity / PositionRatio / PathIndex planes with 256×256 tiles,
    /// materialized on demand by stamping paths into tile-sized pooled buffers.
    /// Tiles that no section bound reaches are known empty up front.
    ///
    /// Stored uint16 (0..65535); the float consumer divides by 65535.f.
    /// </summary>
    internal sealed partial class VirtualStreamRasterSource<TCoordinate> : IDisposable
        where TCoordinate : IChunkCoordinate
    {
        /// <summary>
        /// Selects which of a tile's buffers a facade reads.
        /// </summary>
        public enum Plane
        {
            Proximity,
            PositionRatio,
            PathIndex,
        }

        /// <summary>Tile dimension in pixels.</summary>
        private const int TileSize = 256;

        private readonly StreamMapBase<TCoordinate> map;
        private readonly List<(Vector2[] Points, float StartDistance, ushort PathIndex)> pathsToRender;
        private readonly int numberOfWidthChangeSections;
        private readonly int width;
        private readonly int height;
        private readonly int numChunksX;
        private readonly int numChunksY;
        private readonly int totalTiles;
        /// <summary>
        /// Whether tiles carry a path-index buffer at all; without it, sampling that plane returns
        /// 0.
        /// </summary>
        private readonly bool hasPathIndexPlane;

        // Per (path, section) pixel bounding box, padded by the section's stamp
        // radius. An inverted bound (MaxX < MinX) means the section has no points.
        private readonly StreamRasterStamper.SectionBounds[][] sectionBounds;
        /// <summary>
        /// 1 while no non-empty section bound reaches the tile, 0 once one does.
        /// </summary>
        private readonly int[] tileEmpty;
        /// <summary>
        /// Built planes per tile, null while none are held. Each slot pairs with the lock at the
        /// same index.
        /// </summary>
        private readonly MaterializedTile?[] slots;
        private readonly object[] tileLocks;
        private volatile bool disposed;

        public VirtualStreamRasterSource(StreamMapBase<TCoordinate> map)
        {
            this.map = map;
            width = map.WidthPixels;
            height = map.HeightPixels;
            // Eight width-change sections per chunk point. With ChunkPointCount 0 there are no
            // sections, nothing is stamped and every tile stays marked empty.
            numberOfWidthChangeSections = map.ChunkPointCount * 8;
            // The path-index plane exists only when the map has historical curve points.
            hasPathIndexPlane = (map.HistoricalCurvePoints?.Count ?? 0) > 0;

            // Paths are built once here and reused by every tile build, so the bounds and the
            // stamping see the same points in the same order.
            pathsToRender = map.BuildPathsToRender();

            numChunksX = (width + TileSize - 1) / TileSize;
            numChunksY = (height + TileSize - 1) / TileSize;
            totalTiles = numChunksX * numChunksY;
            tileEmpty = new int[totalTiles];
            slots = new MaterializedTile?[totalTiles];
            tileLocks = new object[totalTiles];
            for (int i = 0; i < totalTiles; i++)
            {
                tileLocks[i] = new object();
            }
            // The bounds must exist before the empty mask, because the mask is derived from them.
            sectionBounds = BuildSectionBounds();
            BuildEmptyMask();
        }

        public int Width => width;
        public int Height => height;
        public bool HasPathIndexPlane => hasPathIndexPlane;

        public IStreamMapLayer CreateFacade(Plane plane)
            => new VirtualStreamMapLayer(this, plane);

        /// <summary>
        /// One-time per-(path, section) bound computation. Matches StampAllPaths's
        /// section iteration exactly: same progressU16 derivation, same ComputeSectionWidths,
        /// Min/Max over the points span, padded by the union radius.
        /// </summary>
        private StreamRasterStamper.SectionBounds[][] BuildSectionBounds()
        {
            var result = new StreamRasterStamper.SectionBounds[pathsToRender.Count][];
            for (int p = 0; p < pathsToRender.Count; p++)
            {
                var points = pathsToRender[p].Points;
                var perSection = new StreamRasterStamper.SectionBounds[numberOfWidthChangeSections];
                for (int s = 0; s < numberOfWidthChangeSections; s++)
                {
                    var section = map.GetWidthChangeSection(points.Length, s, numberOfWidthChangeSections);
                    var normalizedDistance = map.ChunkPointCount > 0
                        ? section.DistanceFromSourceInChunks / map.ChunkPointCount
                        : 0f;
                    var progressU16 = (ushort)(Math.Clamp(normalizedDistance, 0f, 1f) * ushort.MaxValue);
                    var progress = progressU16 / (float)ushort.MaxValue;
                    var sw = map.ComputeSectionWidths(progress);
                    // Padding covers how far the stamp reaches past the point span: the union
                    // radius rounded up, plus one pixel. For example, a radius of 2.3 pads by 4.
                    var pad = (int)MathF.Ceiling(sw.UnionRadius) + 1;

                    var minX = float.MaxValue;
                    var minY = float.MaxValue;
                    var maxX = float.MinValue;
                    var maxY = float.MinValue;
                    var end = section.StartIndex + section.Length;
                    // A zero-length section never enters this loop, so min stays above max.
                    for (var i = section.StartIndex; i < end; i++)
                    {
                        var pt = points[i];
                        if (pt.X < minX) minX = pt.X;
                        if (pt.X > maxX) maxX = pt.X;
                        if (pt.Y < minY) minY = pt.Y;
                        if (pt.Y > maxY) maxY = pt.Y;
                    }

                    // A section without points gets an inverted (empty) bound.
                    if (minX > maxX)
                    {
                        perSection[s] = new StreamRasterStamper.SectionBounds
                        {
                            MinX = 1,
                            MinY = 1,
                            MaxX = 0,
                            MaxY = 0,
                        };
                    }
                    else
                    {
                        perSection[s] = new StreamRasterStamper.SectionBounds
                        {
                            MinX = (int)MathF.Floor(minX) - pad,
                            MinY = (int)MathF.Floor(minY) - pad,
                            MaxX = (int)MathF.Ceiling(maxX) + pad,
                            MaxY = (int)MathF.Ceiling(maxY) + pad,
                        };
                    }
                }
                result[p] = perSection;
            }
            return result;
        }

        /// <summary>
        /// Marks every tile empty, then clears the flag for each tile that any
        /// non-empty (path, section) bound overlaps.
        /// </summary>
        private void BuildEmptyMask()
        {
            for (var i = 0; i < totalTiles; i++) tileEmpty[i] = 1;

            for (var p = 0; p < pathsToRender.Count; p++)
            {
                var pathBounds = sectionBounds[p];
                for (var s = 0; s < numberOfWidthChangeSections; s++)
                {
                    var bounds = pathBounds[s];
                    if (bounds.MaxX < bounds.MinX) continue; // empty section
                    // Bounds may be negative or lie past the map. Division truncates toward zero,
                    // and the clamps keep tile indices inside the grid.
                    var txLo = Math.Max(0, bounds.MinX / TileSize);
                    var txHi = Math.Min(numChunksX - 1, bounds.MaxX / TileSize);
                    var tyLo = Math.Max(0, bounds.MinY / TileSize);
                    var tyHi = Math.Min(numChunksY - 1, bounds.MaxY / TileSize);
                    for (var ty = tyLo; ty <= tyHi; ty++)
                    {
                        var rowBase = ty * numChunksX;
                        for (var tx = txLo; tx <= txHi; tx++)
                        {
                            tileEmpty[rowBase + tx] = 0;
                        }
                    }
                }
            }
        }

        private MaterializedTile? Materialize(int tileIndex)
        {
            var txIdx = tileIndex % numChunksX;
            var tyIdx = tileIndex / numChunksX;
            var x0 = txIdx * TileSize;
            var y0 = tyIdx * TileSize;
            var tileW = Math.Min(TileSize, width - x0);
            var tileH = Math.Min(TileSize, height - y0);
            var tilePixels = tileW * tileH;

            // Rented buffers may be longer than tilePixels. Only that prefix is cleared and used,
            // in rows tileW wide, which is how SamplePoint reads it back.
            var winnerKey = ArrayPool<ushort>.Shared.Rent(tilePixels);
            var proximity = ArrayPool<ushort>.Shared.Rent(tilePixels);
            var positionRatio = ArrayPool<ushort>.Shared.Rent(tilePixels);
            ushort[]? pathIndex = hasPathIndexPlane ? ArrayPool<ushort>.Shared.Rent(tilePixels) : null;
            Array.Clear(winnerKey, 0, tilePixels);
            Array.Clear(proximity, 0, tilePixels);
            Array.Clear(positionRatio, 0, tilePixels);
            if (pathIndex != null)
                Array.Clear(pathIndex, 0, tilePixels);

            // The window covers exactly this tile's pixels, matching the tile-sized buffers.
            var window = new StreamLayerCalc.StampWindow(x0, y0, tileW, tileH, tileW);
            // A fresh brush cache per tile build, so sections within one tile share brushes but
            // different tile builds do not.
            var brushCache = new Dictionary<ushort, StreamLayerCalc.ConsolidatedBrush>();

            StreamRasterStamper.StampAllPaths(map, pathsToRender, numberOfWidthChangeSections, window, sectionBounds, brushCache, winnerKey, proximity, positionRatio, pathIndex);

            var anyValue = false;
            for (var i = 0; i < tilePixels; i++)
            {
                // winnerKey is scratch: it only decides whether any path reached the tile, and it
                // is returned right after.
                if (winnerKey[i] != 0) { anyValue = true; break; }
            }

            ArrayPool<ushort>.Shared.Return(winnerKey);

            // If no path reached the tile, every plane goes back to the pool and null stands for
            // all zeros.
            if (!anyValue)
            {
                ArrayPool<ushort>.Shared.Return(proximity);
                ArrayPool<ushort>.Shared.Return(positionRatio);
                if (pathIndex != null)
                    ArrayPool<ushort>.Shared.Return(pathIndex);
                return null;
            }

            return new MaterializedTile(proximity, positionRatio, pathIndex, tileW);
        }

        private float SamplePoint(int x, int y, Plane plane)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
                throw new ArgumentException("Coordinates out of bounds");

            var txIdx = x / TileSize;
            var tyIdx = y / TileSize;
            var tileIndex = tyIdx * numChunksX + txIdx;
            var tile = GetTile(tileIndex);
            // A null tile reads as 0 in every plane.
            if (tile == null) return 0f;

            ushort[]? plane_ = plane switch
            {
                Plane.Proximity => tile.Proximity,
                Plane.PositionRatio => tile.PositionRatio,
                Plane.PathIndex => tile.PathIndex,
                _ => null,
            };
            // A tile without a path-index buffer reads 0 for that plane.
            if (plane_ == null) return 0f;

            // Offsets inside the tile. Rows are tile.TileWidth wide, which is narrower than
            // TileSize in the last column.
            var localX = x - txIdx * TileSize;
            var localY = y - tyIdx * TileSize;
            return plane_[localY * tile.TileWidth + localX] / 65535f;
        }

        private float SamplePointBilinear(float x, float y, Plane plane)
        {
            if (x < 0f) x = 0f;
            if (y < 0f) y = 0f;
            // Clamping just below the last index keeps y1 inside the map; e.g. height 300 and y =
            // 299.5 give y = 298.999, y0 = 298 and y1 = 299.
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

            // Each of the four point reads goes through its own tile lookup, so a sample on a tile
            // corner can touch up to four tiles.
            var v00 = SamplePoint(x0, y0, plane);
            var v10 = SamplePoint(x1, y0, plane);
            var v01 = SamplePoint(x0, y1, plane);
            var v11 = SamplePoint(x1, y1, plane);

            var v0 = v00 * (1f - fx) + v10 * fx;
            var v1 = v01 * (1f - fx) + v11 * fx;
            return v0 * (1f - fy) + v1 * fy;
        }

        /// <summary>Releases every materialized tile's planes back to the shared pool.</summary>
        public void TrimAllTiles()
        {
            for (var i = 0; i < totalTiles; i++)
            {
                // Each slot is cleared, and its buffers returned to the pool, under that slot's
                // own lock.
                lock (tileLocks[i])
                {
                    var tile = slots[i];
                    if (tile == null) continue;
                    slots[i] = null;
                    ArrayPool<ushort>.Shared.Return(tile.Proximity);
                    ArrayPool<ushort>.Shared.Return(tile.PositionRatio);
                    if (tile.PathIndex != null)
                        ArrayPool<ushort>.Shared.Return(tile.PathIndex);
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            for (var i = 0; i < totalTiles; i++)
                slots[i] = null;
        }

        /// <summary>
        /// Built planes of one tile plus the row width they all share. PathIndex is null when the
        /// source has no path-index plane.
        /// </summary>
        private sealed class MaterializedTile
        {
            public readonly ushort[] Proximity;
            public readonly ushort[] PositionRatio;
            public readonly ushort[]? PathIndex;
            public readonly int TileWidth;

            public MaterializedTile(ushort[] proximity, ushort[] positionRatio, ushort[]? pathIndex, int tileWidth)
            {
                Proximity = proximity;
                PositionRatio = positionRatio;
                PathIndex = pathIndex;
                TileWidth = tileWidth;
            }
        }

        /// <summary>
        /// Thin <see cref="IStreamMapLayer"/> facade over the shared
        /// virtualized-stream source. Each concrete plane (proximity,
        /// position-ratio, path-index) is one instance.
        /// </summary>
        public sealed class VirtualStreamMapLayer : IStreamMapLayer, IDisposable
        {
            private readonly VirtualStreamRasterSource<TCoordinate> source;
            private readonly Plane plane;

            public VirtualStreamMapLayer(VirtualStreamRasterSource<TCoordinate> source, Plane plane)
            {
                this.source = source;
                this.plane = plane;
            }

            public int Width => source.width;
            public int Height => source.height;

            public float SamplePoint(int x, int y) => source.SamplePoint(x, y, plane);

            public float SamplePointBilinear(float x, float y) => source.SamplePointBilinear(x, y, plane);

            /// <summary>
            /// Trims the whole shared source, so trimming through one plane's facade also drops the
            /// other planes' tiles.
            /// </summary>
            public void TrimDecompressedChunks() => source.TrimAllTiles();

            /// <summary>
            /// The facade only holds a reference to the shared source, so there is nothing to
            /// release here.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
