/*
 * Serializable per-chunk stream water placements and a queue for placements waiting to be applied.
 * Each saved entry keeps a byte X and Z local to the chunk, an absolute world Y, a three-part push
 * direction and a width. Chunk data wraps a list of these entries with a version number.
 * Separately, generation threads can add pending placements to a concurrent first-in, first-out
 * queue while a consumer drains it with TryGetNext until it reports empty.
 */
using ProtoBuf;
using System.Collections.Concurrent;
using Vintagestory.API.MathTools;

namespace Watersheds.WorldGen.Water;

[ProtoContract]
public class StreamWaterEntry
{
    public StreamWaterEntry() { }
    
    /// <summary>
    /// The widthFactor argument is stored as StreamWidth.
    /// </summary>
    public StreamWaterEntry(byte localX, int worldY, byte localZ, float pushX, float pushY, float pushZ, float widthFactor)
    {
        LocalX = localX;
        WorldY = worldY;
        LocalZ = localZ;
        PushX = pushX;
        PushY = pushY;
        PushZ = pushZ;
        StreamWidth = widthFactor;
    }
    
    /// <summary>
    /// These ProtoMember numbers are the protobuf field ids in saved data, so renumbering them
    /// stops existing saves from reading back into the right properties.
    /// </summary>
    [ProtoMember(1)]
    public byte LocalX { get; set; }
    
    [ProtoMember(2)]
    public int WorldY { get; set; }
    
    [ProtoMember(3)]
    public byte LocalZ { get; set; }
    
    [ProtoMember(4)]
    public float PushX { get; set; }
    
    [ProtoMember(5)]
    public float PushY { get; set; }
    
    [ProtoMember(6)]
    public float PushZ { get; set; }
    
    [ProtoMember(7)]
    public float StreamWidth { get; set; }
}

[ProtoContract]
public class StreamWaterChunkData
{
    [ProtoMember(1)]
    public int Version { get; set; } = 1;
    
    [ProtoMember(2)]
    public List<StreamWaterEntry> StreamWaterList { get; set; } = [];
    
    public StreamWaterChunkData() { }
    
    /// <summary>
    /// Keeps the caller's list itself rather than a copy, so later changes to that list show up
    /// here.
    /// </summary>
    public StreamWaterChunkData(List<StreamWaterEntry> entries)
    {
        StreamWaterList = entries;
    }
}

/// <summary>
/// Position where stream water should be placed later during chunk generation
/// </summary>
/// <param name="LocalPositionInChunk">Position within the chunk</param>
/// <param name="ChunkY">Which Y chunk this position belongs to</param>
/// <param name="PushVector">Directional component for flow calculation</param>
/// <param name="WidthFactor">Multiplier for stream width</param>
public record StreamWaterBlockInfo(BlockPos LocalPositionInChunk, int ChunkY, Vec3d PushVector, float WidthFactor);

/// <summary>
/// Thread-safe tracker for stream water positions across all chunk generation
/// </summary>
public class StreamWaterPositionTracker
{
    private readonly ConcurrentQueue<StreamWaterBlockInfo> streamWaterBlocks = new();

    public void Add(StreamWaterBlockInfo info)
    {
        streamWaterBlocks.Enqueue(info);
    }

    /// <summary>
    /// Returns false, with blockInfo left at default, when nothing is queued; each item is handed
    /// out to exactly one caller.
    /// </summary>
    public bool TryGetNext(out StreamWaterBlockInfo blockInfo)
    {
        return streamWaterBlocks.TryDequeue(out blockInfo);
    }

    /// <summary>
    /// This is only a snapshot: another thread may enqueue immediately after it reads true.
    /// </summary>
    public bool IsEmpty => streamWaterBlocks.IsEmpty;
}
