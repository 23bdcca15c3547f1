/*
 * One chunk of a stream's main course: the chunk it passes, the terrain height range and the flow
 * there, and (once the stream map is laid out) the pixel the chunk sits at in the map. Two
 * sections are the same section when they name the same chunk, which is what keeps a course free
 * of repeats in the hash sets that hold it. Stored with the stream system (protobuf-net).
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems;

[ProtoContract]
public class StreamChunkSection<TCoordinate> : IEquatable<StreamChunkSection<TCoordinate>> where TCoordinate : IChunkCoordinate
{
    [ProtoMember(1)] public TCoordinate worldChunkCoordinate;
    [ProtoMember(2)] public float heightRange;
    [ProtoMember(3)] public double flow;
    [ProtoMember(4)] public PixelMapCoordinate? streamMapCoordinate;

    public StreamChunkSection() { }

    public StreamChunkSection(TCoordinate worldChunkCoordinate, float heightRange, double flow)
        : this(worldChunkCoordinate, heightRange, flow, null) { }

    public StreamChunkSection(TCoordinate worldChunkCoordinate, float heightRange, double flow, PixelMapCoordinate? streamMapCoordinate)
    {
        this.worldChunkCoordinate = worldChunkCoordinate;
        this.heightRange = heightRange;
        this.flow = flow;
        this.streamMapCoordinate = streamMapCoordinate;
    }

    public bool Equals(StreamChunkSection<TCoordinate>? other)
        => other is not null && EqualityComparer<TCoordinate>.Default.Equals(worldChunkCoordinate, other.worldChunkCoordinate);

    public override bool Equals(object? obj) => Equals(obj as StreamChunkSection<TCoordinate>);

    public override int GetHashCode() => EqualityComparer<TCoordinate>.Default.GetHashCode(worldChunkCoordinate!);

    public override string ToString() => $"Section({worldChunkCoordinate}, height range {heightRange}, flow {flow})";
}
