// The game's stand-in (not the game): network channels as an in-process loop between the server and its clients;
// every packet is serialized with protobuf-net and handed over when the host pumps its queue.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace Vintagestory.Common;

static class Wire
{
    public static byte[] Write(object message)
    {
        using var ms = new MemoryStream();
        ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
        return ms.ToArray();
    }
    public static object Read(Type type, byte[] data)
    {
        using var ms = new MemoryStream(data);
        return ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
    }
}

public partial class ServerNetworkChannel : IServerNetworkChannel
{
    readonly StandInGame game;
    internal readonly List<Type> types = new();
    readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();
    public string ChannelName { get; }
    public ServerNetworkChannel(StandInGame game, string name) { this.game = game; ChannelName = name; }

    public IServerNetworkChannel RegisterMessageType<T>() { if (!types.Contains(typeof(T))) types.Add(typeof(T)); return this; }
    public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
    {
        if (!types.Contains(typeof(T))) throw new ArgumentException($"Message type {typeof(T).Name} is not registered on channel {ChannelName}");
        handlers[typeof(T)] = (p, m) => handler(p, (T)m);
        return this;
    }
    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        if (!types.Contains(message.GetType())) throw new ArgumentException($"Message type {message.GetType().Name} is not registered on channel {ChannelName}");
        var data = Wire.Write(message);
        foreach (var p in players)
        {
            var client = game.ClientOf(p.PlayerUID);
            if (client != null) game.Enqueue(() => client.ClientApi.NetworkApi.Receive(ChannelName, message.GetType(), data));
        }
    }
    public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        => SendPacket(message, game.Server.OnlinePlayers.Where(p => exceptPlayers == null || !exceptPlayers.Any(e => e?.PlayerUID == p.PlayerUID)).ToArray());

    internal void Receive(IServerPlayer from, Type type, byte[] data)
    {
        if (!handlers.TryGetValue(type, out var h)) { game.Server.Logger.Warning("Server got a {0} on channel {1} with no handler", type.Name, ChannelName); return; }
        h(from, Wire.Read(type, data));
    }
}

public partial class ServerNetworkAPI : IServerNetworkAPI
{
    readonly StandInGame game;
    internal readonly Dictionary<string, ServerNetworkChannel> channels = new();
    public ServerNetworkAPI(StandInGame game) { this.game = game; }
    public IServerNetworkChannel RegisterChannel(string channelName) => channels.TryGetValue(channelName, out var c) ? c : channels[channelName] = new ServerNetworkChannel(game, channelName);
    public IServerNetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);
}

public partial class ClientNetworkChannel : IClientNetworkChannel
{
    readonly StandInGame game;
    readonly ClientMain client;
    internal readonly List<Type> types = new();
    readonly Dictionary<Type, Action<object>> handlers = new();
    public string ChannelName { get; }
    public ClientNetworkChannel(StandInGame game, ClientMain client, string name) { this.game = game; this.client = client; ChannelName = name; }

    /// <summary>Connected when the server has a channel of the same name.</summary>
    public bool Connected => game.Server.ServerApi.NetworkApi.channels.ContainsKey(ChannelName);
    public IClientNetworkChannel RegisterMessageType<T>() { if (!types.Contains(typeof(T))) types.Add(typeof(T)); return this; }
    public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
    {
        if (!types.Contains(typeof(T))) throw new ArgumentException($"Message type {typeof(T).Name} is not registered on channel {ChannelName}");
        handlers[typeof(T)] = m => handler((T)m);
        return this;
    }
    public void SendPacket<T>(T message)
    {
        if (!types.Contains(message.GetType())) throw new ArgumentException($"Message type {message.GetType().Name} is not registered on channel {ChannelName}");
        if (!Connected) throw new InvalidOperationException($"Channel {ChannelName} is not connected to the server");
        var data = Wire.Write(message);
        var type = message.GetType();
        var from = game.Server.ServerPlayerByUid(client.Player.PlayerUID);
        game.Enqueue(() => game.Server.ServerApi.NetworkApi.channels[ChannelName].Receive(from, type, data));
    }
    internal void Receive(Type type, byte[] data)
    {
        if (!handlers.TryGetValue(type, out var h)) { client.Logger.Warning("Client got a {0} on channel {1} with no handler", type.Name, ChannelName); return; }
        h(Wire.Read(type, data));
    }
}

public partial class ClientNetworkAPI : IClientNetworkAPI
{
    readonly StandInGame game;
    readonly ClientMain client;
    readonly Dictionary<string, ClientNetworkChannel> channels = new();
    public ClientNetworkAPI(StandInGame game, ClientMain client) { this.game = game; this.client = client; }
    public IClientNetworkChannel RegisterChannel(string channelName) => channels.TryGetValue(channelName, out var c) ? c : channels[channelName] = new ClientNetworkChannel(game, client, channelName);
    public IClientNetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);
    internal void Receive(string channel, Type type, byte[] data)
    {
        // Puts this client's mod static fields in place before its handlers run, because this stub
        // runs all clients in one process; in the game each client is its own process, so it needs
        // no such step.
        client.Activate();
        if (channels.TryGetValue(channel, out var c)) c.Receive(type, data);
    }
}
