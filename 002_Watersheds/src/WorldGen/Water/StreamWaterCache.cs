/*
 * Keeps stream water push vectors and widths in memory so flow lookups can skip the block entity.
 * On the server, OnChunkLoaded reads a chunk column's moddata into one dictionary keyed by world
 * block position, plus a per-column list of keys. OnChunkUnloaded uses that list to drop the
 * column, and both handlers share _serverLock with ServerTryGet. On the client, a column is read
 * from moddata the first time it is looked up and kept until the player leaves the world. The
 * static TryGet checks whichever instance is registered on each side, then falls back to the block
 * entity.
 */
using System.Collections.Concurrent;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Watersheds.BlockEntities;

namespace Watersheds.WorldGen.Water
{
    /// <summary>
    /// Global cache for stream water blocks.
    /// Reads stream water data stored in chunk moddata so flowing water lookups do not need
    /// the block entity. Both server and client maintain independent dictionaries.
    /// </summary>
    public class StreamWaterCache : ModSystem
    {
        /// <summary>
        /// Both sides read stream water data under this key, and the bytes must deserialize as
        /// StreamWaterChunkData.
        /// </summary>
        public const string MODDATA_KEY = "watersheds:streamwater";

        // Static accessors for both sides
        private static StreamWaterCache? serverInstance;
        /// <summary>
        /// Set by the Start methods and cleared only by the same instance's Dispose, so TryGet
        /// works without an instance reference.
        /// </summary>
        private static StreamWaterCache? clientInstance;

        // Server-side state
        private readonly Dictionary<(int x, int y, int z), (Vec3d PushVector, float Width)> _serverSideCache = new();

        // ChunkColumnUnloaded only hands us the column position, so this reverse index finds the
        // column's entries in O(1) instead of scanning every entry in the world.
        private readonly Dictionary<(int x, int z), List<(int x, int y, int z)>> _serverColumnKeys = new();
        /// <summary>
        /// One lock guards both server dictionaries, so the per-column key lists always match the
        /// cache entries.
        /// </summary>
        private readonly Lock _serverLock = new();

        // Client-side state: independent cache with concurrent updates
        private readonly ConcurrentDictionary<(int x, int z), Dictionary<(int x, int y, int z), (Vec3d PushVector, float Width)>> _clientSideCache = new();

        // API references
        private ICoreClientAPI? _clientAPI;
        private ICoreServerAPI? _serverAPI;

        /// <summary>
        /// Loads on both sides, so server and client each build their own cache.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => true;

        public override void StartServerSide(ICoreServerAPI api)
        {
            serverInstance = this;
            _serverAPI = api;

            api.Event.ChunkColumnLoaded += OnChunkLoaded;
            api.Event.ChunkColumnUnloaded += OnChunkUnloaded;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            clientInstance = this;
            _clientAPI = api;

            // Client columns are never dropped per chunk; they are cleared only here and in
            // Dispose.
            api.Event.LeaveWorld += _clientSideCache.Clear;
        }

        /// <summary>
        /// Static helper to look up stream water data from cache instead of block entity.
        /// Tries the server cache, then the client cache, and falls back to the block entity.
        /// </summary>
        public static bool TryGet(IBlockAccessor blockAccessor, int x, int y, int z, out Vec3d push, out float width)
        {
            // Try server cache first (server-side only)
            var server = serverInstance;
            // Both instances can be registered in one process; the server cache is checked first,
            // and a miss there falls through to the client cache.
            if (server != null && server.ServerTryGet(x, y, z, out push, out width))
            {
                return true;
            }

            // Try client cache (client-side only)
            var client = clientInstance;
            if (client != null && client.ClientTryGet(x, y, z, out push, out width))
            {
                return true;
            }

            // Fallback to block entity
            var be = blockAccessor.GetBlockEntity(new BlockPos(x, y, z)) as BlockEntityStreamWater;
            // The block entity fallback returns live values and fills neither cache.
            if (be != null)
            {
                push = be.PushVector;
                width = be.WidthFactor;
                return true;
            }

            push = null!;
            width = 0;
            return false;
        }

        private bool ServerTryGet(int x, int y, int z, out Vec3d push, out float streamWidth)
        {
            using (_serverLock.EnterScope())
            {
                if (_serverSideCache.TryGetValue((x, y, z), out var data))
                {
                    push = data.PushVector;
                    streamWidth = data.Width;
                    return true;
                }
            }

            push = null!;
            streamWidth = 0;
            return false;
        }

        private bool ClientTryGet(int x, int y, int z, out Vec3d push, out float streamWidth)
        {
            push = null!;
            streamWidth = 0;

            if (_clientAPI == null)
                return false;

            int chunkX = x / 32;
            int chunkZ = z / 32;

            // Only a column missing from the cache triggers a load; a cached empty column answers
            // false without touching the chunk.
            if (!_clientSideCache.TryGetValue((chunkX, chunkZ), out var clientColumn))
            {
                var column = LoadClientColumn(chunkX, chunkZ);

                // A chunk that is not available yet is not cached, so the next lookup tries again.
                if (column == null)
                {
                    return false;
                }

                // If two threads load the same column at once, GetOrAdd keeps the one stored
                // first, and this lookup uses that one.
                clientColumn = _clientSideCache.GetOrAdd((chunkX, chunkZ), column);
            }
            if (clientColumn.TryGetValue((x, y, z), out var data))
            {
                push = data.PushVector;
                streamWidth = data.Width;
                return true;
            }

            return false;
        }

        private Dictionary<(int x, int y, int z), (Vec3d PushVector, float Width)>? LoadClientColumn(int chunkX, int chunkZ)
        {
            // Moddata is read from the chunk at Y index 0 of the column.
            var chunk = _clientAPI!.World.BlockAccessor.GetChunk(chunkX, 0, chunkZ);
            if (chunk == null)
            {
                return null;
            }

            byte[] moddata = chunk.GetModdata(MODDATA_KEY);
            if (moddata == null)
            {
                // Chunk has none: cache the empty column so later lookups do not re-read the moddata.
                return new();
            }

            StreamWaterChunkData? data;
            try
            {
                data = SerializerUtil.Deserialize<StreamWaterChunkData>(moddata);
            }
            catch
            {
                // Corrupt or incompatible moddata in this chunk; treat it as empty rather than
                // repeating the failed deserialize on every lookup.
                return new();
            }
            if (data?.StreamWaterList == null || data.StreamWaterList.Count == 0)
            {
                return new();
            }

            // Entries hold chunk-local X and Z with a world Y, so adding the chunk base rebuilds
            // world keys; for example, chunkX 2 with LocalX 5 gives x 69. A repeated position
            // keeps its last entry.
            var chunkBaseX = chunkX * 32;
            var chunkBaseZ = chunkZ * 32;
            var column = new Dictionary<(int x, int y, int z), (Vec3d PushVector, float Width)>(data.StreamWaterList.Count);
            foreach (var entry in data.StreamWaterList)
            {
                column[(chunkBaseX + entry.LocalX, entry.WorldY, chunkBaseZ + entry.LocalZ)] = (
                    new Vec3d(entry.PushX, entry.PushY, entry.PushZ),
                    entry.StreamWidth);
            }
            return column;
        }

        private void OnChunkLoaded(Vec2i chunkCoordinate, IWorldChunk[] chunks)
        {
            // Moddata is read only from chunks[0], and only if it is a server chunk.
            if (chunks == null || chunks.Length == 0 || chunks[0] is not IServerChunk serverChunk) return;

            byte[] moddata = serverChunk.GetModdata(MODDATA_KEY);
            if (moddata == null) return;

            StreamWaterChunkData? data;
            try
            {
                data = SerializerUtil.Deserialize<StreamWaterChunkData>(moddata);
            }
            catch
            {
                // Corrupt or incompatible moddata in this chunk: it just has no cache entries.
                return;
            }
            if (data?.StreamWaterList == null || data.StreamWaterList.Count == 0) return;

            int chunkBaseX = chunkCoordinate.X * 32;
            int chunkBaseZ = chunkCoordinate.Y * 32;
            var columnPosition = (chunkCoordinate.X, chunkCoordinate.Y);
            // Keys are collected so that unloading removes exactly this column's entries and
            // nothing else.
            var columnKeys = new List<(int x, int y, int z)>(data.StreamWaterList.Count);

            using (_serverLock.EnterScope())
            {
                // Replace rather than merge: a chunk may load more than once, and keys that
                // changed since the last load would otherwise linger as stale entries.
                RemoveChunkColumnFromCache(columnPosition);

                foreach (var entry in data.StreamWaterList)
                {
                    var key = (chunkBaseX + entry.LocalX, entry.WorldY, chunkBaseZ + entry.LocalZ);
                    _serverSideCache[key] = (
                        new Vec3d(entry.PushX, entry.PushY, entry.PushZ),
                        entry.StreamWidth);
                    columnKeys.Add(key);
                }

                _serverColumnKeys[columnPosition] = columnKeys;
            }
        }

        /// <summary>
        /// A column that was never cached has no key list, so removing it does nothing.
        /// </summary>
        private void OnChunkUnloaded(Vec3i chunkCoordinate)
        {
            var columnPosition = (chunkCoordinate.X, chunkCoordinate.Z);
            using (_serverLock.EnterScope())
            {
                RemoveChunkColumnFromCache(columnPosition);
            }
        }

        /// <summary>Caller must already hold <see cref="_serverLock"/>.</summary>
        private void RemoveChunkColumnFromCache((int x, int z) chunkCoordinate)
        {
            if (_serverColumnKeys.TryGetValue(chunkCoordinate, out var columnKeys))
            {
                foreach (var key in columnKeys)
                {
                    _serverSideCache.Remove(key);
                }
                _serverColumnKeys.Remove(chunkCoordinate);
            }
        }

        /// <summary>
        /// Event handlers are removed first, then both caches are emptied under their own
        /// synchronization.
        /// </summary>
        public override void Dispose()
        {
            if (_serverAPI?.Event != null)
            {
                _serverAPI.Event.ChunkColumnLoaded -= OnChunkLoaded;
                _serverAPI.Event.ChunkColumnUnloaded -= OnChunkUnloaded;
            }
            _serverAPI = null;

            if (_clientAPI?.Event != null)
            {
                _clientAPI.Event.LeaveWorld -= _clientSideCache.Clear;
            }
            _clientAPI = null;

            using (_serverLock.EnterScope())
            {
                _serverSideCache.Clear();
                _serverColumnKeys.Clear();
            }
            _clientSideCache.Clear();

            // Statics are cleared only if they still point at this instance, so disposing an older
            // instance leaves a newer one registered.
            if (serverInstance == this)
            {
                serverInstance = null;
            }
            if (clientInstance == this)
            {
                clientInstance = null;
            }

            base.Dispose();
        }
    }
}
