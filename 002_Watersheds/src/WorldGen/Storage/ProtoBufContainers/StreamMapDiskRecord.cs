/*
 * Defines the protobuf-net records that a stream map is written to and read from on disk: one
 * StreamMapDiskRecord per file. Sampled layers are stored as CompressedLayerRecord grids of
 * CompressedSubChunkRecord blobs, and historical curves as HistoricalCurveRecord point arrays.
 * Only the ProtoMember numbers identify fields in the encoded data, so declaration order does not
 * matter, but a member must keep its number for existing files to read back into it.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Watersheds.WorldGen.Storage.ProtoBufContainers
{
    /// <summary>
    /// The cacheable subset of a stream map for one disk file. Coordinates are stored as ints and
    /// points as flat numeric arrays so every member has a plain protobuf-net encoding.
    /// </summary>
    [ProtoContract]
    public class StreamMapDiskRecord
    {
        [ProtoMember(1)] public int SchemaVersion { get; set; }
        /// <summary>
        /// Declared second but numbered 29; the wire number, not the declaration position,
        /// identifies it.
        /// </summary>
        [ProtoMember(29)] public int ScaleId { get; set; } // the authoring scale of the record

        [ProtoMember(2)] public int DrainX { get; set; }
        [ProtoMember(3)] public int DrainZ { get; set; }
        [ProtoMember(4)] public bool IsLargeScale { get; set; }

        [ProtoMember(5)] public int WidthPixels { get; set; }
        [ProtoMember(6)] public int HeightPixels { get; set; }

        // Generation parameters the map was built with, stored alongside its dimensions.
        [ProtoMember(7)] public int MaxStreamSizeInChunks { get; set; }
        [ProtoMember(8)] public int BlockColumnsPerPixel { get; set; }

        [ProtoMember(9)] public bool IsRiverDrainStream { get; set; }
        [ProtoMember(10)] public bool BraidedStreamEnabled { get; set; }
        [ProtoMember(11)] public bool MeanderingEnabled { get; set; }
        [ProtoMember(12)] public bool MeanderDirectionFlipped { get; set; }

        // Sampled layers; null means the layer was never written.
        [ProtoMember(19)] public CompressedLayerRecord MainStreamMouthFadeAlpha { get; set; }
        [ProtoMember(20)] public CompressedLayerRecord BedHistoricalPathIndex { get; set; }

        // Curve points as flat x/y pairs with their per-point values.
        [ProtoMember(21)] public float[] CurvePointsXY { get; set; }
        [ProtoMember(22)] public float[] CurvePointDistancesToEnd { get; set; }
        [ProtoMember(23)] public float[] CurvePointSmoothedSlopeDisplacements { get; set; }
        [ProtoMember(24)] public float[] CurvePointSmoothedHeightDifferences { get; set; }
        [ProtoMember(25)] public int[] CurvePointRawTerrainHeights { get; set; }
        [ProtoMember(26)] public float[] CurvePointPoolDepths { get; set; }
        /// <summary>
        /// Each historical curve is wrapped in its own record because protobuf-net does not encode
        /// a list of arrays directly.
        /// </summary>
        [ProtoMember(27)] public List<HistoricalCurveRecord> HistoricalCurvePointsXY { get; set; }

        // Parent-connection bed-floor target.
        [ProtoMember(30)] public float ParentConnectionBedFloor { get; set; }
        [ProtoMember(31)] public string ParentConnectionResolutionReport { get; set; }

        [ProtoMember(32)] public CompressedLayerRecord Proximity { get; set; }
        [ProtoMember(33)] public CompressedLayerRecord PositionRatio { get; set; }
        [ProtoMember(34)] public int ChunkPointCount { get; set; }
        // Rendered chunk-point coordinates as flat x/y pairs.
        [ProtoMember(35)] public float[] ChunkPointPixelsXY { get; set; }

        [ProtoMember(36)] public bool DistributaryFanApplied { get; set; }
        [ProtoMember(37)] public bool WasParentConnectedStream { get; set; }
        [ProtoMember(38)] public float[] SectionBedWidthBoosts { get; set; }
    }

    [ProtoContract]
    public class HistoricalCurveRecord
    {
        // Points as flat x/y pairs.
        [ProtoMember(1)] public float[] PointsXY { get; set; }
    }

    /// <summary>
    /// One sampled layer as compressed blobs, one entry per sub-chunk. NumChunksX/NumChunksY give the
    /// sub-chunk grid the blobs belong to.
    /// </summary>
    [ProtoContract]
    public class CompressedLayerRecord
    {
        [ProtoMember(1)] public int Width { get; set; }
        [ProtoMember(2)] public int Height { get; set; }
        [ProtoMember(3)] public int NumChunksX { get; set; }
        [ProtoMember(4)] public int NumChunksY { get; set; }
        /// <summary>
        /// Holds one entry per cell of the NumChunksX by NumChunksY sub-chunk grid, so a 2 by 3
        /// grid holds six entries.
        /// </summary>
        [ProtoMember(5)] public List<CompressedSubChunkRecord> SubChunks { get; set; }
    }

    /// <summary>
    /// `IsEmpty` marks a sub-chunk without values, kept as an explicit flag rather than a null entry.
    /// </summary>
    [ProtoContract]
    public class CompressedSubChunkRecord
    {
        /// <summary>
        /// protobuf-net cannot write a null element in a list, so an empty sub-chunk is stored as
        /// an entry with this flag set.
        /// </summary>
        [ProtoMember(1)] public bool IsEmpty { get; set; }
        [ProtoMember(2)] public byte[] Bytes { get; set; }
    }
}
