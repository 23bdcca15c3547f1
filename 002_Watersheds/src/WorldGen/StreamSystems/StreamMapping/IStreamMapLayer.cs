/*
 * One raster layer of a stream map (proximity, position along the stream, mouth fade, ...), read
 * by pixel or bilinearly between pixels. Layers may keep decompressed tiles around; trimming drops
 * them again.
 */
using System;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

public interface IStreamMapLayer : IDisposable
{
    int Width { get; }
    int Height { get; }
    float SamplePoint(int x, int y);
    float SamplePointBilinear(float x, float y);
    void TrimDecompressedChunks();
}
