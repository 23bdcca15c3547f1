/*
 * Serializable list of pending water-spread positions, with a format version. Callers add entries
 * and clear them through the property, which never returns null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Watersheds.WorldGen.Storage.ProtoBufContainers;

[ProtoContract]
public class PendingWaterSpreadsContainer
{
    [ProtoMember(1)] public int Version { get; set; }
    [ProtoMember(2)] 
    private List<WaterSpreadPositionProto> _pendingWaterSpreads = new();
    
    public PendingWaterSpreadsContainer()
    {
        Version = 11;
    }
    
    public List<WaterSpreadPositionProto> PendingWaterSpreads
    {
        // Neither accessor hands out or keeps null: a null from the serializer or a caller becomes
        // an empty list, so AddPendingSpread and Clear always have a list to work on.
        get => _pendingWaterSpreads ??= new List<WaterSpreadPositionProto>();
        set => _pendingWaterSpreads = value ?? new List<WaterSpreadPositionProto>();
    }

    public void AddPendingSpread(WaterSpreadPositionProto spread)
    {
        PendingWaterSpreads.Add(spread);
    }

    public void Clear()
    {
        PendingWaterSpreads.Clear();
    }
}
