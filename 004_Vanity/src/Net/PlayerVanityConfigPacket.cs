/*
 * Protobuf message that pairs a player UID with that player's whole VanityConfig; public
 * properties are serialized implicitly.
 */
using ProtoBuf;
using Vanity.Util;

namespace Vanity.Net;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public sealed class PlayerVanityConfigPacket
{
    public string PlayerUID { get; set; }
    public VanityConfig Config { get; set; }

#pragma warning disable CS8618
    public PlayerVanityConfigPacket() { }
}
