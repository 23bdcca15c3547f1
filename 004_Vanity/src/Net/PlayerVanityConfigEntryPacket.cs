/*
 * Protobuf message with one player's visibility choice for a single gear type; every public
 * property is serialized implicitly.
 */
using ProtoBuf;
using Vanity.Util;

namespace Vanity.Net;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public sealed class PlayerVanityConfigEntryPacket
{
    public string PlayerUID { get; set; }
    public EnumGearType GearType { get; set; }
    public bool Visible { get; set; }

#pragma warning disable CS8618
    public PlayerVanityConfigEntryPacket() { }
}
