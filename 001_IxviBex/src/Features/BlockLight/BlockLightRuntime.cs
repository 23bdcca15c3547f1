/*
 * holds the client's block light state: the light tables, the latched client world map, the sun
 * volume and the sky blocker heights. Creating an instance makes it the current one, reachable
 * through Current. Dispose clears the sun and blocker data and releases Current only if this
 * instance still holds it. Fields are volatile so other threads see the latest references.
 */
using System.Runtime.CompilerServices;
using IxviBex.Features.BlockLight.Bake;
using IxviBex.Features.BlockLight.Storage;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight;

/// <summary>per client state: light tables, the client world map,
/// the sun volume and the sky blocker heights</summary>
internal sealed class BlockLightRuntime : System.IDisposable {
    /// <summary>
    /// the last constructed instance always replaces the previous one.
    /// </summary>
    private static volatile BlockLightRuntime _current;
    private volatile LightTables _tables;
    private volatile ClientWorldMap _map;

    internal static BlockLightRuntime Current => _current;
    internal LightTables Tables => _tables;
    internal ILogger Logger { get; }
    internal ClientWorldMap Map => _map;

    /// <summary>the client's sunlight volume</summary>
    internal SunVolume Sun { get; } = new();

    /// <summary>per column sky blocker heights, cleared on dispose</summary>
    internal SunBlockerHeights Blockers { get; } = new();

    internal BlockLightRuntime(ILogger logger) {
        Logger = logger;
        _current = this;
    }

    /// <summary>the client map is latched from the first provider that is a
    /// <c>ClientWorldMap</c></summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsClientMap(IChunkProvider provider) {
        // once latched, only that exact map counts as the client map.
        if (_map != null) return ReferenceEquals(provider, _map);
        if (provider is not ClientWorldMap map) return false;
        _map = map;
        return true;
    }

    /// <summary>
    /// only sets the map if none is latched yet. The tables are created on first call; if TryCreate
    /// returns null, the next call tries again.
    /// </summary>
    internal LightTables Bind(ClientWorldMap worldMap) {
        if (_map == null) _map = worldMap;
        return _tables ??= LightTables.TryCreate(worldMap);
    }

    public void Dispose() {
        Sun.Clear();
        Blockers.Clear();
        _map = null;
        // the check keeps a newer runtime from being cleared by an older one disposing.
        if (ReferenceEquals(_current, this)) _current = null;
    }
}
