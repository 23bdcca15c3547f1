/*
 * Lazy decompression of one tile of a compressed stream map layer: the first read of a tile
 * inflates its GZip payload into a pooled buffer kept in the tile's slot until the next trim.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    public partial class StreamMapLayerCompressed
    {
        /// <summary>The tile's pixels (rows as wide as the tile), decompressed once and cached.</summary>
        private ushort[] DecompressChunk(int chunkIndex)
        {
            lock (chunkLocks[chunkIndex])
            {
                ushort[] cached = decompressedChunks[chunkIndex];
                if (cached != null) return cached;

                int chunkX = chunkIndex % numChunksX, chunkY = chunkIndex / numChunksX;
                int pixelCount = Math.Min(CHUNK_SIZE, width - chunkX * CHUNK_SIZE) * Math.Min(CHUNK_SIZE, height - chunkY * CHUNK_SIZE);
                ushort[] pixels = ArrayPool<ushort>.Shared.Rent(pixelCount);
                byte[] bytes = ArrayPool<byte>.Shared.Rent(pixelCount * 2);
                try
                {
                    using (var gzip = new GZipStream(new MemoryStream(compressedChunks[chunkIndex]), CompressionMode.Decompress))
                    {
                        gzip.ReadExactly(bytes, 0, pixelCount * 2);
                    }
                    Buffer.BlockCopy(bytes, 0, pixels, 0, pixelCount * 2);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(bytes);
                }
                decompressedChunks[chunkIndex] = pixels;
                return pixels;
            }
        }
    }
}
