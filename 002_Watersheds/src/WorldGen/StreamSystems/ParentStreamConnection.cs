/*
 * Where a stream joins its parent: the parent stream's scale and the drain chunk that keys the
 * parent stream system. The scale is stored by its stable id (ChunkScaleExtensions), so a saved
 * connection reads back the same scale whatever the enum's numbering.
 */
using ProtoBuf;

namespace Watersheds.WorldGen.StreamSystems;

[ProtoContract]
public class ParentStreamConnection
{
    [ProtoMember(1)] public int ParentScaleStableId { get; private set; }
    [ProtoMember(2)] public int ParentDrainX { get; private set; }
    [ProtoMember(3)] public int ParentDrainZ { get; private set; }

    public ChunkScale ParentScale => ChunkScaleExtensions.FromStableId(ParentScaleStableId);

    private ParentStreamConnection() { }

    public ParentStreamConnection(ChunkScale parentScale, (int X, int Z) parentDrain)
    {
        ParentScaleStableId = parentScale.StableId();
        ParentDrainX = parentDrain.X;
        ParentDrainZ = parentDrain.Z;
    }
}
