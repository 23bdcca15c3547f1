// The game's stand-in (not the game): the server sends its world to the clients, as the game does. A client gets a
// chunk column (one the server holds, or generates on request) read through the server's block accessor, then each
// block change in the columns it holds, with the light around it. The client stores them in its own chunks, raises
// its chunk and block events, relights, and re-meshes each dirty chunk through the tesselator. Each frame the client
// draws its entities and makes the light-giving ones near the player its point lights (a player is one by the stack
// they hold, which StandInGame.SetHeld, in stubs/World/WorldMap.cs, hands to the clients).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Client.NoObf
{
    /// <summary>One chunk of a column: block ids of both layers, sun and block light, in the chunk's index order (y, z, x).</summary>
    public partial class Packet_ServerChunk
    {
        public int[] Blocks, Fluids;
        public byte[] SunLight, BlockLight;
    }

    /// <summary>Changed blocks, and the light of a box around them (255 where the client holds no column).</summary>
    public partial class Packet_ServerSetBlocks
    {
        public List<(BlockPos Pos, int Id, int Fluid)> Blocks = new();
        public int X0, Y0, Z0, SizeX, SizeY, SizeZ;
        public byte[] SunLight, BlockLight;
    }

    public partial class ClientMain
    {
        bool worldTicking;
        readonly Dictionary<(long Chunk, int Pass), ModelDataPoolLocation> chunkModels = new();

        /// <summary>The loaded map-chunk columns (x + z · map width in chunks).</summary>
        public long[] LoadedMapChunkIndices => WorldMap.mapchunks.Keys.ToArray();

        /// <summary>
        /// A chunk column arrives: each chunk goes through OverloadChunkMT and is reported newly loaded, then loaded.
        /// From then on the client's relight system ticks every 100 ms, as the game's separate relight thread does,
        /// and the chunks marked dirty are meshed after it.
        /// </summary>
        public void ReceiveChunkColumn(List<Packet_ServerChunk> packets, MapChunk mapChunk)
        {
            Activate();
            var map = WorldMap;
            map.mapchunks[MapUtil.Index2dL(packets[0].X, packets[0].Z, map.ChunkMapSizeX)] = mapChunk;
            foreach (var p in packets)
            {
                var chunk = new ClientChunk { MapChunk = mapChunk, Empty = true };
                for (int i = 0; i < chunk.Data.Length; i++)
                {
                    if (p.Blocks[i] != 0)
                    {
                        chunk.Data[i] = p.Blocks[i];
                        chunk.Empty = false;
                        if (Game.BlockById(p.Blocks[i]).LightHsv?[2] > 0) chunk.LightPositions.Add(i);
                    }
                    if (p.Fluids[i] != 0) chunk.Data.SetFluid(i, p.Fluids[i]);
                    chunk.Data.SetSunlight(i, p.SunLight[i]);
                    chunk.Data.SetBlocklight(i, p.BlockLight[i]);
                }
                map.OverloadChunkMT(p, chunk);
                eventManager.TriggerChunkDirty(new Vec3i(p.X, p.Y, p.Z), chunk, EnumChunkDirtyReason.NewlyLoaded);
            }
            Illuminator.SpreadSunLight(Blocks, packets[0].X * 32, 0, packets[0].Z * 32, packets[0].X * 32 + 31, map.MapSizeY - 1, packets[0].Z * 32 + 31);
            foreach (var p in packets) eventManager.TriggerChunkLoaded(new Vec3i(p.X, p.Y, p.Z));
            if (worldTicking) return;
            worldTicking = true;
            eventManager.RegisterGameTickListener(dt => { RelightSystem.OnSeperateThreadGameTick(dt); TesselateDirtyChunks(); }, 100);
        }

        /// <summary>
        /// Blocks changed on the server: the old block hears of its removal, the sun light is updated for the change in
        /// absorption, the light comes in, a relight is queued and BlockChanged is raised for each.
        /// </summary>
        public void ReceiveBlockChanges(Packet_ServerSetBlocks p)
        {
            Activate();
            var map = WorldMap;
            var changed = new List<(BlockPos Pos, Block Old)>();
            foreach (var (pos, id, fluid) in p.Blocks)
            {
                var chunk = map.GetChunk(pos.X / 32, pos.Y / 32, pos.Z / 32);
                if (chunk == null) continue;
                int index = ((pos.Y % 32) * 32 + pos.Z % 32) * 32 + pos.X % 32;
                Block oldBlock = Game.BlockById(chunk.Data[index]), newBlock = Game.BlockById(id);
                if (oldBlock.BlockId != 0 && oldBlock.BlockId != id) oldBlock.OnBlockRemoved(this, pos);
                chunk.Data[index] = id;
                chunk.Data.SetFluid(index, fluid);
                chunk.Empty &= id == 0;
                if (newBlock.LightHsv?[2] > 0) chunk.LightPositions.Add(index); else chunk.LightPositions.Remove(index);
                UpdateRainHeight(pos);
                if (oldBlock.LightAbsorption != newBlock.LightAbsorption) Illuminator.UpdateSunLight(pos.X, pos.Y, pos.Z, oldBlock.LightAbsorption, newBlock.LightAbsorption);
                lock (map.LightingTasksLock) map.LightingTasks.Enqueue(new UpdateLightingTask { pos = pos.Copy(), oldBlockId = oldBlock.BlockId, newBlockId = id });
                changed.Add((pos, oldBlock));
            }
            // The box's light comes in, sun light spreads under covers again, and each chunk whose light changed is relit.
            var before = new int[p.SunLight.Length];
            var relit = new HashSet<long>();
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < p.SunLight.Length; i++)
                {
                    if (p.SunLight[i] == 255) continue;
                    int x = p.X0 + i % p.SizeX, z = p.Z0 + i / p.SizeX % p.SizeZ, y = p.Y0 + i / (p.SizeX * p.SizeZ);
                    var chunk = map.GetChunk(x / 32, y / 32, z / 32);
                    if (chunk == null) continue;
                    int index = ((y % 32) * 32 + z % 32) * 32 + x % 32;
                    if (pass == 0)
                    {
                        before[i] = chunk.Data.GetSunlight(index) << 8 | chunk.Data.GetBlocklight(index);
                        chunk.Data.SetSunlight(index, p.SunLight[i]);
                        chunk.Data.SetBlocklight(index, p.BlockLight[i]);
                    }
                    else if (before[i] != (chunk.Data.GetSunlight(index) << 8 | chunk.Data.GetBlocklight(index))) relit.Add(map.ChunkIndex3D(x / 32, y / 32, z / 32));
                }
                if (pass == 0) Illuminator.SpreadSunLight(Blocks, p.X0, p.Y0, p.Z0, p.X0 + p.SizeX - 1, p.Y0 + p.SizeY - 1, p.Z0 + p.SizeZ - 1);
            }
            foreach (long index in relit) map.SetChunkDirty(index);
            foreach (var (pos, oldBlock) in changed) eventManager.TriggerBlockChanged(pos, oldBlock);
        }

        /// <summary>The column's rain height: its highest block that is not air.</summary>
        void UpdateRainHeight(BlockPos pos)
        {
            if (WorldMap.GetMapChunk(pos.X / 32, pos.Z / 32) is not MapChunk mapChunk) return;
            int y = WorldMap.MapSizeY - 1;
            while (y > 0 && ChunkBlockAccessor.GetBlock(pos.X, y, pos.Z).BlockId == 0) y--;
            mapChunk.RainHeightMap[(pos.Z % 32) * 32 + pos.X % 32] = (ushort)y;
        }

        /// <summary>Meshes each chunk marked dirty and puts its meshes into the chunk renderer's pools, in place of the old ones.</summary>
        public void TesselateDirtyChunks()
        {
            var map = WorldMap;
            foreach (long index in map.TakeDirtyChunks())
            {
                int x = (int)(index % map.ChunkMapSizeX), z = (int)(index / map.ChunkMapSizeX % map.ChunkMapSizeZ), y = (int)(index / map.ChunkMapSizeX / map.ChunkMapSizeZ);
                TerrainChunkTesselator.TesselateChunk(x, y, z);
                var meshes = TerrainChunkTesselator.Meshes;
                for (int pass = 0; pass < meshes.Length; pass++)
                {
                    var manager = chunkRenderer.poolsByRenderPass[pass][0];
                    if (chunkModels.Remove((index, pass), out var old)) manager.RemoveLocation(old);
                    if (meshes[pass].VerticesCount == 0) continue;
                    chunkModels[(index, pass)] = manager.AddModel(meshes[pass], new Vec3i(x * 32, y * 32, z * 32), 0, new Sphere(x * 32 + 16, y * 32 + 16, z * 32 + 16, 28, 28, 28));
                }
            }
        }

        /// <summary>
        /// The frame's entity step: each loaded entity gets its renderer, which prepares (its light at its position);
        /// the nearest light-giving entities (ClientSettings.MaxDynamicLights) become the point lights, in view space.
        /// </summary>
        void BeforeEntities(float dt)
        {
            var uniforms = RenderApi.ShaderUniforms;
            var playerPos = EntityPlayer.Pos;
            int count = 0;
            foreach (var entity in LoadedEntities.Values.OrderBy(e => (e.Pos.X - playerPos.X) * (e.Pos.X - playerPos.X) + (e.Pos.Y - playerPos.Y) * (e.Pos.Y - playerPos.Y) + (e.Pos.Z - playerPos.Z) * (e.Pos.Z - playerPos.Z)))
            {
                if (!EntityRenderers.TryGetValue(entity.EntityId, out var renderer))
                    EntityRenderers[entity.EntityId] = renderer = entity is EntityPlayer ? new EntityPlayerShapeRenderer(entity, ClientApi) : new EntityShapeRenderer(entity, ClientApi);
                renderer.BeforeRender(dt);
                byte[] hsv = entity.LightHsv;
                if (hsv == null || hsv[2] == 0 || count >= Math.Min(ClientSettings.MaxDynamicLights, uniforms.PointLights3.Length / 3)) continue;
                var view = Mat4d.MulWithVec4(CurrentModelViewMatrixd, new[] { entity.Pos.X, entity.Pos.InternalY, entity.Pos.Z, 1 });
                int rgb = ColorUtil.HsvToRgb(hsv[0] * 4, Math.Min(255, hsv[1] * 36), 255);
                for (int c = 0; c < 3; c++)
                {
                    uniforms.PointLights3[count * 3 + c] = (float)view[c];
                    uniforms.PointLightColors3[count * 3 + c] = (rgb >> (8 * c) & 0xff) / 255f * hsv[2];
                }
                count++;
            }
            uniforms.PointLightsCount = count;
        }
    }
}

namespace Vintagestory.Common
{
    public partial class ChunkIlluminator
    {
        /// <summary>
        /// Spreads sun light from lit cells into the darker cells beside and below them within a box of blocks, one
        /// level less per block plus the light absorption of the block entered, as sun light reaches under roofs.
        /// </summary>
        public void SpreadSunLight(IList<Block> blockTypes, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            // The box and a one-block shell around it as flat arrays (x, then z, then y); the shell's light only comes in.
            int x0 = minX - 1, y0 = minY - 1, z0 = minZ - 1, sx = maxX - minX + 3, sz = maxZ - minZ + 3, sy = maxY - minY + 3;
            var sun = new int[sx * sy * sz];
            var absorption = new int[sun.Length];
            var raised = new bool[sun.Length];
            WorldChunk chunk = null;
            (int X, int Y, int Z) held = (int.MinValue, 0, 0);
            WorldChunk ChunkAt(int x, int y, int z)
            {
                if (x < 0 || y < 0 || z < 0) return null;
                if (held != (x / 32, y / 32, z / 32)) { held = (x / 32, y / 32, z / 32); chunk = chunkProvider.GetUnpackedChunkFast(held.X, held.Y, held.Z) as WorldChunk; }
                return chunk;
            }
            static int Index(int x, int y, int z) => ((y % 32) * 32 + z % 32) * 32 + x % 32;
            var queue = new Queue<int>();
            for (int i = 0; i < sun.Length; i++)
            {
                int x = x0 + i % sx, z = z0 + i / sx % sz, y = y0 + i / (sx * sz);
                var c = ChunkAt(x, y, z);
                if (c == null) { absorption[i] = -1; continue; }
                int id = c.Data[Index(x, y, z)];
                sun[i] = c.Data.GetSunlight(Index(x, y, z));
                absorption[i] = id > 0 && id < blockTypes.Count ? blockTypes[id].LightAbsorption : 0;
                if (sun[i] > 1) queue.Enqueue(i);
            }
            int[] steps = { 1, -1, sx, -sx, sx * sz, -sx * sz };
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                int x = i % sx, z = i / sx % sz, y = i / (sx * sz);
                for (int k = 0; k < 6; k++)
                {
                    // Neighbours in the shell (or beyond) are left as they are.
                    if (k == 0 && x >= sx - 2 || k == 1 && x <= 1 || k == 2 && z >= sz - 2 || k == 3 && z <= 1 || k == 4 && y >= sy - 2 || k == 5 && y <= 1) continue;
                    int n = i + steps[k];
                    if (absorption[n] < 0) continue;
                    int next = sun[i] - 1 - absorption[n];
                    if (next <= sun[n]) continue;
                    sun[n] = next;
                    raised[n] = true;
                    queue.Enqueue(n);
                }
            }
            for (int i = 0; i < sun.Length; i++)
            {
                if (!raised[i]) continue;
                int x = x0 + i % sx, z = z0 + i / sx % sz, y = y0 + i / (sx * sz);
                ChunkAt(x, y, z).Data.SetSunlight(Index(x, y, z), sun[i]);
            }
        }
    }
}

namespace Vintagestory.API.Client
{
    public partial class MeshDataPoolManager
    {
        public void RemoveLocation(ModelDataPoolLocation location) => pools.ForEach(p => p.RemoveLocation(location));
    }

    public enum EnumDrawType { Cube, Cross, JSON }
}

namespace Vintagestory.API.Common
{
    public partial class Block
    {
        EnumDrawType? drawType;
        /// <summary>How the tesselator draws the block: plants as a cross, unless set.</summary>
        public EnumDrawType DrawType { get => drawType ?? (BlockMaterial == EnumBlockMaterial.Plant ? EnumDrawType.Cross : EnumDrawType.Cube); set => drawType = value; }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class Entity
    {
        /// <summary>The light the entity gives off (hue, saturation, level), or null.</summary>
        public virtual byte[] LightHsv { get; set; }
    }
}

namespace Vintagestory.API.Common
{
    public partial class EntityPlayer
    {
        /// <summary>The player's own light, or the brighter held light when that is brighter, as the game reports it.</summary>
        public override byte[] LightHsv
        {
            get => new[] { base.LightHsv, HeldLight(RightHandItemSlot), HeldLight(LeftHandItemSlot) }
                .Where(h => h?.Length >= 3).MaxBy(h => h[2]);
            set => base.LightHsv = value;
        }
        static byte[] HeldLight(ItemSlot slot) => slot?.Itemstack?.Collectible?.GetLightHsv(null, null, slot.Itemstack);

        /// <summary>The hands hold what the player's active hotbar slot holds, on the side the entity lives on.</summary>
        public override ItemSlot RightHandItemSlot { get => Player?.InventoryManager?.ActiveHotbarSlot ?? base.RightHandItemSlot; set => base.RightHandItemSlot = value; }
    }
}

namespace Vintagestory.Server
{
    using Vintagestory.Client.NoObf;

    public partial class ServerMain
    {
        /// <summary>How far around a changed block its light is sent.</summary>
        const int LightReach = 24;
        readonly Dictionary<ClientMain, HashSet<(int X, int Z)>> sentColumns = new();
        readonly List<BlockPos> changedBlocks = new();

        /// <summary>Sends the chunk column to the client, generating it first when the server has none there.</summary>
        public void SendChunkColumn(ClientMain client, int chunkX, int chunkZ)
        {
            var map = ServerApi.WorldMap;
            if (map.GetChunk(chunkX, 0, chunkZ) == null) map.GenerateChunkColumn(chunkX, chunkZ);
            var accessor = Game.BlockAccessor;
            var mapChunk = new MapChunk();
            if (map.GetMapChunk(chunkX, chunkZ) is { } serverMapChunk) Array.Copy(serverMapChunk.WorldGenTerrainHeightMap, mapChunk.WorldGenTerrainHeightMap, 32 * 32);
            var packets = new List<Packet_ServerChunk>();
            var pos = new BlockPos(0, 0, 0);
            for (int chunkY = 0; chunkY < map.ChunkColumnHeight; chunkY++)
            {
                var p = new Packet_ServerChunk { X = chunkX, Y = chunkY, Z = chunkZ, Blocks = new int[32 * 32 * 32], Fluids = new int[32 * 32 * 32], SunLight = new byte[32 * 32 * 32], BlockLight = new byte[32 * 32 * 32] };
                for (int i = 0; i < p.Blocks.Length; i++)
                {
                    pos.Set(chunkX * 32 + i % 32, chunkY * 32 + i / (32 * 32), chunkZ * 32 + i / 32 % 32);
                    p.Blocks[i] = accessor.GetBlockId(pos);
                    p.Fluids[i] = accessor.GetBlock(pos, BlockLayersAccess.Fluid).BlockId;
                    p.SunLight[i] = (byte)accessor.GetLightLevel(pos, EnumLightLevelType.OnlySunLight);
                    p.BlockLight[i] = (byte)accessor.GetLightLevel(pos, EnumLightLevelType.OnlyBlockLight);
                    if (p.Blocks[i] != 0 || p.Fluids[i] != 0) mapChunk.RainHeightMap[i % (32 * 32)] = (ushort)pos.Y;
                }
                packets.Add(p);
            }
            if (!sentColumns.TryGetValue(client, out var columns)) sentColumns[client] = columns = new();
            columns.Add((chunkX, chunkZ));
            Game.Enqueue(() => client.ReceiveChunkColumn(packets, mapChunk));
        }

        /// <summary>A block was set: clients holding its column get it (with the light around it) once the queue is handed over.</summary>
        public void BlockChangedAt(BlockPos pos)
        {
            if (pos.X < 0 || pos.Z < 0 || !sentColumns.Values.Any(c => c.Contains((pos.X / 32, pos.Z / 32)))) return;
            if (changedBlocks.Count == 0) Game.Enqueue(SendBlockChanges);
            changedBlocks.Add(pos.Copy());
        }

        void SendBlockChanges()
        {
            var changes = changedBlocks.Distinct().ToList();
            changedBlocks.Clear();
            var accessor = Game.BlockAccessor;
            foreach (var (client, columns) in sentColumns)
            {
                var mine = changes.Where(p => columns.Contains((p.X / 32, p.Z / 32))).ToList();
                if (mine.Count == 0) continue;
                var packet = new Packet_ServerSetBlocks
                {
                    X0 = Math.Max(0, mine.Min(p => p.X) - LightReach), Z0 = Math.Max(0, mine.Min(p => p.Z) - LightReach), Y0 = 0,
                    Blocks = mine.Select(p => (p, accessor.GetBlockId(p), accessor.GetBlock(p, BlockLayersAccess.Fluid).BlockId)).ToList(),
                };
                packet.SizeX = mine.Max(p => p.X) + LightReach + 1 - packet.X0;
                packet.SizeZ = mine.Max(p => p.Z) + LightReach + 1 - packet.Z0;
                packet.SizeY = Math.Min(Game.BlockAccessor.MapSizeY, mine.Max(p => p.Y) + LightReach + 1);
                packet.SunLight = new byte[packet.SizeX * packet.SizeY * packet.SizeZ];
                packet.BlockLight = new byte[packet.SunLight.Length];
                var pos = new BlockPos(0, 0, 0);
                for (int i = 0; i < packet.SunLight.Length; i++)
                {
                    pos.Set(packet.X0 + i % packet.SizeX, packet.Y0 + i / (packet.SizeX * packet.SizeZ), packet.Z0 + i / packet.SizeX % packet.SizeZ);
                    if (!columns.Contains((pos.X / 32, pos.Z / 32))) { packet.SunLight[i] = 255; continue; }
                    packet.SunLight[i] = (byte)accessor.GetLightLevel(pos, EnumLightLevelType.OnlySunLight);
                    packet.BlockLight[i] = (byte)accessor.GetLightLevel(pos, EnumLightLevelType.OnlyBlockLight);
                }
                Game.Enqueue(() => client.ReceiveBlockChanges(packet));
            }
        }
    }
}
