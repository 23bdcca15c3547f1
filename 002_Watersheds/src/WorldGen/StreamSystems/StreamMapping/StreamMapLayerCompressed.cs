/*
 * Holds a width × height grid of ushort river-map values as 256 × 256 tiles, each either
 * GZip-compressed or flagged all-zero with a null payload, and samples it as floats in [0,1]. The
 * pixel constructor slices a row-major buffer into tiles taken in row-major tile order and
 * compresses each non-empty tile's raw bytes. The loading constructor instead takes tile payloads
 * and flags in that same layout, as returned by GetCompressedChunks and GetIsChunkEmpty, and only
 * checks their counts. Sampling reads the empty flag first and only otherwise asks DecompressChunk
 * for the tile's pixels; bilinear sampling clamps the position and blends four point samples.
 * Decompressed tiles sit in per-tile slots that TrimDecompressedChunks and Dispose clear.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    /// <summary>
    /// Compressed StreamMap with chunk-level empty detection
    /// Stores pixel data as compressed chunks with empty chunk fast-path
    /// </summary>
    public partial class StreamMapLayerCompressed : IStreamMapLayer, IDisposable
    {
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// One GZip payload per tile, indexed chunkY * numChunksX + chunkX; the pixel constructor
        /// leaves null exactly where the tile is empty.
        /// </summary>
        private readonly byte[][] compressedChunks;
        /// <summary>
        /// Same length and index as compressedChunks; sampling checks this flag before touching any
        /// payload, so a true flag yields 0 whatever the payload holds.
        /// </summary>
        private readonly bool[] isChunkEmpty;
        
        // Chunk size for spatial compression
        private const int CHUNK_SIZE = 256;
        /// <summary>
        /// Tile counts round up so a partial last column or row still gets a tile: width 600 gives
        /// (600 + 255) / 256 = 3 tiles, the last only 88 pixels wide.
        /// </summary>
        private readonly int numChunksX;
        private readonly int numChunksY;
        
        // Decompressed cache: slot per chunk, array allocated on demand (null = evicted)
        private readonly ushort[][] decompressedChunks;
        /// <summary>
        /// Both constructors fill every entry, so lock(chunkLocks[i]) never meets a null for any
        /// valid tile index.
        /// </summary>
        private readonly object[] chunkLocks;
        /// <summary>
        /// Set by the first Dispose call so that any later call returns at once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Constructor from computed pixels buffer
        /// </summary>
        public StreamMapLayerCompressed(ushort[] pixels, int width, int height)
        {
            this.width = width;
            this.height = height;
            numChunksX = (width + CHUNK_SIZE - 1) / CHUNK_SIZE;
            numChunksY = (height + CHUNK_SIZE - 1) / CHUNK_SIZE;
            
            // Initialize chunk storage and locks
            int totalChunks = numChunksX * numChunksY;
            this.compressedChunks = new byte[totalChunks][];
            this.isChunkEmpty = new bool[totalChunks];
            this.decompressedChunks = new ushort[totalChunks][];
            this.chunkLocks = new object[totalChunks];
            for (int i = 0; i < totalChunks; i++) chunkLocks[i] = new object();

            // Chunk scratch buffers are pooled (a 65536-entry ushort array and its byte copy are 128KB each)
            const int maxChunkPixels = CHUNK_SIZE * CHUNK_SIZE;
            ushort[] scratchPixels = null;
            byte[] scratchBytes = null;
            try
            {
                // Rent may hand back arrays longer than requested, so only the first
                // chunkPixelCount entries and chunkPixelCount * 2 bytes are ever used below.
                scratchPixels = ArrayPool<ushort>.Shared.Rent(maxChunkPixels);
                scratchBytes = ArrayPool<byte>.Shared.Rent(maxChunkPixels * 2);

                for (int chunkY = 0; chunkY < numChunksY; chunkY++)
                {
                    for (int chunkX = 0; chunkX < numChunksX; chunkX++)
                    {
                        // Edge tiles shrink to what is left of the map: with width 600 the tile at
                        // chunkX 2 gets min(256, 600 - 512) = 88 columns.
                        int chunkWidth = Math.Min(CHUNK_SIZE, width - chunkX * CHUNK_SIZE);
                        int chunkHeight = Math.Min(CHUNK_SIZE, height - chunkY * CHUNK_SIZE);
                        int chunkPixelCount = chunkWidth * chunkHeight;
                        ushort[] chunkPixels = scratchPixels;

                        // Clear only the slice this chunk uses, then extract the chunk's pixels
                        Array.Clear(chunkPixels, 0, chunkPixelCount);
                        // A tile counts as empty only if every pixel is exactly 0; a single
                        // non-zero value makes it stored compressed.
                        bool allEmpty = true;

                        for (int localY = 0; localY < chunkHeight; localY++)
                        {
                            for (int localX = 0; localX < chunkWidth; localX++)
                            {
                                int globalX = chunkX * CHUNK_SIZE + localX;
                                int globalY = chunkY * CHUNK_SIZE + localY;
                                ushort pixel = pixels[globalY * width + globalX];
                                // Pixels are packed using the tile's own width as the row stride,
                                // not CHUNK_SIZE; SamplePoint has to index with that same
                                // chunkWidth.
                                chunkPixels[localY * chunkWidth + localX] = pixel;

                                if (pixel != 0) allEmpty = false;
                            }
                        }

                        int chunkIndex = chunkY * numChunksX + chunkX;
                        // The flag is written for every tile before the branch, so a tile is null
                        // in compressedChunks exactly when it is flagged empty.
                        isChunkEmpty[chunkIndex] = allEmpty;

                        if (allEmpty)
                        {
                            // Store null for empty chunks (saves memory)
                            compressedChunks[chunkIndex] = null;
                            continue;
                        }

                        int chunkBytesLength = chunkPixelCount * 2;
                        // BlockCopy copies the ushort values' raw bytes, two per pixel, so the
                        // payload is the packed tile in memory byte order.
                        Buffer.BlockCopy(chunkPixels, 0, scratchBytes, 0, chunkBytesLength);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            // Chunk-bounded GZip compression (fastest to minimize startup time)
                            using (GZipStream gzip = new GZipStream(ms, CompressionLevel.Fastest))
                            {
                                // Disposing the GZipStream at the end of this block flushes its
                                // final data into ms, which is why ToArray is called only after
                                // it.
                                gzip.Write(scratchBytes, 0, chunkBytesLength);
                            }

                            compressedChunks[chunkIndex] = ms.ToArray();
                        }
                    }
                }
            }
            finally
            {
                // Returning in finally hands both buffers back to the shared pool even when
                // compression throws; the null checks cover a Rent that failed.
                if (scratchPixels != null) ArrayPool<ushort>.Shared.Return(scratchPixels);
                if (scratchBytes != null) ArrayPool<byte>.Shared.Return(scratchBytes);
            }
        }

        /// <summary>
        /// Constructor from loaded components.
        /// Empty-chunk flags stay authoritative: a chunk flagged empty is sampled as zero without decompression.
        /// </summary>
        public StreamMapLayerCompressed(int width, int height, byte[][] compressedSubChunks, bool[] subChunkEmpty)
        {
            this.width = width;
            this.height = height;
            numChunksX = (width + CHUNK_SIZE - 1) / CHUNK_SIZE;
            numChunksY = (height + CHUNK_SIZE - 1) / CHUNK_SIZE;
            int totalChunks = numChunksX * numChunksY;

            // Both arrays must hold exactly one entry per tile for the given size; null or a wrong
            // length throws ArgumentException before either array is kept.
            if (compressedSubChunks == null || compressedSubChunks.Length != totalChunks)
            {
                throw new ArgumentException(
                    $"compressedSubChunks length {(compressedSubChunks != null ? compressedSubChunks.Length : 0)} does not match expected {totalChunks} for {width}x{height}",
                    nameof(compressedSubChunks));
            }
            if (subChunkEmpty == null || subChunkEmpty.Length != totalChunks)
            {
                throw new ArgumentException(
                    $"subChunkEmpty length {(subChunkEmpty != null ? subChunkEmpty.Length : 0)} does not match expected {totalChunks} for {width}x{height}",
                    nameof(subChunkEmpty));
            }

            // The caller's arrays are kept as the same references, so later changes to them show
            // up in sampling and in GetCompressedChunks.
            compressedChunks = compressedSubChunks;
            isChunkEmpty = subChunkEmpty;

            // Initialize decompression cache
            this.decompressedChunks = new ushort[totalChunks][];

            // Initialize chunk locks
            chunkLocks = new object[totalChunks];
            for (int i = 0; i < totalChunks; i++) chunkLocks[i] = new object();
        }

        /// <summary>
        /// Width in pixels
        /// </summary>
        public int Width => width;

        /// <summary>
        /// Height in pixels
        /// </summary>
        public int Height => height;

        /// <summary>
        /// Number of chunks in X direction
        /// </summary>
        public int NumChunksX => numChunksX;

        /// <summary>
        /// Number of chunks in Y direction
        /// </summary>
        public int NumChunksY => numChunksY;

        /// <summary>
        /// Get the compressed chunks for saving
        /// </summary>
        /// <returns>Compressed byte arrays (one per chunk, null for empty chunks)</returns>
        public byte[][] GetCompressedChunks()
        {
            // Returns the array the sampler reads, not a copy; it pairs with GetIsChunkEmpty as
            // the input to the loading constructor.
            return compressedChunks;
        }

        /// <summary>
        /// Get the per-chunk empty flags
        /// </summary>
        /// <returns>Boolean array indicating which chunks are empty (all zeros)</returns>
        public bool[] GetIsChunkEmpty()
        {
            return isChunkEmpty;
        }

        /// <summary>
        /// Chunk size in pixels used for spatial compression
        /// </summary>
        public static int ChunkSizePixels => CHUNK_SIZE;

        /// <summary>
        /// Check if a chunk is empty (no pixels set) — out-of-range counts as empty
        /// </summary>
        public bool IsChunkEmptyAt(int chunkX, int chunkY)
        {
            // Tiles outside the grid report empty, so callers can probe neighbours past the map
            // edge without their own range checks.
            if (chunkX < 0 || chunkX >= numChunksX || chunkY < 0 || chunkY >= numChunksY)
                return true;

            return isChunkEmpty[chunkY * numChunksX + chunkX];
        }

        /// <summary>
        /// Evict all decompressed chunks (cache is repopulated on demand)
        /// </summary>
        public void TrimDecompressedChunks()
        {
            for (int chunkIndex = 0; chunkIndex < decompressedChunks.Length; chunkIndex++)
            {
                lock (chunkLocks[chunkIndex])
                {
                    // Each slot is cleared under its own lock and the array is then given back to
                    // ArrayPool<ushort>.Shared, so no tile array obtained before a trim may be
                    // used after it.
                    ushort[] cached = decompressedChunks[chunkIndex];
                    if (cached != null)
                    {
                        decompressedChunks[chunkIndex] = null;
                        ArrayPool<ushort>.Shared.Return(cached);
                    }
                }
            }
        }

        /// <summary>
        /// Release the lazy-decompression state (call after the layer is fully consumed)
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (decompressedChunks != null)
            {
                for (int i = 0; i < decompressedChunks.Length; i++)
                {
                    decompressedChunks[i] = null;
                }
            }
            
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sample pixel value at exact coordinate (0-1 range)
        /// </summary>
        public float SamplePoint(int x, int y)
        {
            // Takes pixel indices and throws rather than clamping outside [0,width) × [0,height);
            // SamplePointBilinear clamps first, so it stays inside this range.
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                throw new ArgumentException($"Coordinates out of bounds");
            }

            // Determine which chunk this pixel belongs to
            int chunkX = x / CHUNK_SIZE;
            int chunkY = y / CHUNK_SIZE;
            // Same row-major tile index as the constructors use, so flags and payloads line up.
            int chunkIndex = chunkY * numChunksX + chunkX;

            // Empty chunk fast-path
            if (isChunkEmpty[chunkIndex])
            {
                return 0.0f;
            }

            // Get decompressed chunk
            ushort[] chunkPixels = DecompressChunk(chunkIndex);

            // Calculate local coordinates within chunk
            int localX = x % CHUNK_SIZE;
            int localY = y % CHUNK_SIZE;
            // The stride is the tile's real width, as packed by the constructor: at width 600,
            // pixel (530, y) falls in tile column 2 with localX 18 and stride 88.
            int chunkWidth = Math.Min(CHUNK_SIZE, width - chunkX * CHUNK_SIZE);

            ushort pixel = chunkPixels[localY * chunkWidth + localX];
            // Maps the full ushort range onto [0,1]: 0 gives 0, 65535 gives 1.0, 32768 about
            // 0.50001.
            return pixel / 65535.0f;
        }

        /// <summary>
        /// Bilinear-interpolated sample in [0,1], clamped to the map — same contract as StreamMapLayer.SamplePointBilinear
        /// </summary>
        public float SamplePointBilinear(float x, float y)
        {
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            // Clamping just below the last index keeps both x0 and x0 + 1 on the map: for width
            // 600, x = 700 becomes 598.999, giving x0 598, x1 599 and fx about 0.999.
            if (x >= width - 1) x = width - 1.001f;
            if (y >= height - 1) y = height - 1.001f;

            // Truncation acts as floor here because x and y are no longer negative after the
            // clamps above.
            int x0 = (int)x;
            int y0 = (int)y;
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            // Keeps the second column on the map when the map is only one pixel wide; the row
            // check below does the same for a one-pixel height.
            if (x1 >= width) x1 = width - 1;
            if (y1 >= height) y1 = height - 1;

            // The fractional parts are the weights given to the x1 and y1 corners.
            float fx = x - x0;
            float fy = y - y0;

            // SamplePoint handles empty chunks and chunk-cache lookup per corner
            float p00 = SamplePoint(x0, y0);
            float p10 = SamplePoint(x1, y0);
            float p01 = SamplePoint(x0, y1);
            float p11 = SamplePoint(x1, y1);

            // Blends along x on both rows, then along y: with top corners 0 and 1, bottom corners
            // 0 and 0, fx 0.25 and fy 0.5, a is 0.25, b is 0 and the result is 0.125.
            float a = p00 * (1 - fx) + p10 * fx;
            float b = p01 * (1 - fx) + p11 * fx;
            return a * (1 - fy) + b * fy;
        }
    }
}
