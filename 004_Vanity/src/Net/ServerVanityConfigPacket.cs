/*
 * Protobuf message that carries only a server VanityConfig; public properties are serialized
 * implicitly.
 */
using ProtoBuf;
using Vanity.Util;

namespace Vanity.Net;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public sealed class ServerVanityConfigPacket
{
    public VanityConfig Config { get; set; }

#pragma warning disable CS8618
    public ServerVanityConfigPacket() { }
}
