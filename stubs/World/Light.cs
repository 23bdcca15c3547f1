/*
 * Stand-in for the game's light levels on the block accessor (not the game): block light spreads
 * from every block whose light value is above zero, losing one level per block and the light
 * absorption of each block it enters; sun light is full in a column with no light-absorbing block
 * above, and none below one. The light map is rebuilt when the world's blocks change.
 */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumLightLevelType { OnlyBlockLight, OnlySunLight, MaxLight, TimeOfDaySunLight, MaxTimeOfDayLight }

    public partial interface IBlockAccessor
    {
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
    }
}

namespace Vintagestory.Common
{
    using Vintagestory.API.Common;
    using Vintagestory.Server;

    public partial class StandInGame
    {
        /// <summary>Sun light of an open column; 24 is the game's full sun.</summary>
        public int SunLightLevel { get; set; } = 24;
        /// <summary>Share of the sun the time of day lets through (1 at noon, 0 at night).</summary>
        public float DayLight { get; set; } = 1f;
    }

    /// <summary>World generation reads the light of the running world.</summary>
    public partial class WorldGenBlockAccessorStandIn
    {
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type) => server.Game.BlockAccessor.GetLightLevel(pos, type);
    }

    public partial class BlockAccessorStandIn
    {
        readonly Dictionary<BlockPos, int> blockLight = new();
        readonly Dictionary<(int, int), int> sunBlockedBelow = new();
        long lightBuiltForVersion = -1;
        int lightBuiltForBlocks = -1;

        /// <summary>Below the world (y under 0, where no block can be) there is no light.</summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type)
        {
            if (pos.Y < 0) return 0;
            EnsureLight();
            int block = blockLight.GetValueOrDefault(pos);
            int sun = sunBlockedBelow.TryGetValue((pos.X, pos.Z), out int topY) && pos.Y <= topY ? 0 : game.SunLightLevel;
            int daySun = (int)(sun * game.DayLight);
            return type switch
            {
                EnumLightLevelType.OnlyBlockLight => block,
                EnumLightLevelType.OnlySunLight => sun,
                EnumLightLevelType.TimeOfDaySunLight => daySun,
                EnumLightLevelType.MaxTimeOfDayLight => Math.Max(block, daySun),
                _ => Math.Max(block, sun)
            };
        }

        /// <summary>Rebuilt when a block of the world or the block types changed since the last build.</summary>
        void EnsureLight()
        {
            if (Map == null || (lightBuiltForVersion == Map.Version && lightBuiltForBlocks == game.Blocks.Count)) return;
            lightBuiltForVersion = Map.Version;
            lightBuiltForBlocks = game.Blocks.Count;

            blockLight.Clear();
            sunBlockedBelow.Clear();
            var queue = new Queue<(BlockPos pos, int level)>();
            foreach (var (at, chunk) in Map.AllChunks())
            for (int index = 0; index < ChunkDataStandIn.Size * ChunkDataStandIn.Size * ChunkDataStandIn.Size; index++)
            {
                int id = chunk.Data[index];
                if (id == 0) continue;
                int x = at.X * 32 + index % 32, y = at.Y * 32 + index / 1024, z = at.Z * 32 + index / 32 % 32;
                Block block = game.BlockById(id);
                if (block.LightAbsorption > 0)
                {
                    var column = (x, z);
                    sunBlockedBelow[column] = Math.Max(sunBlockedBelow.GetValueOrDefault(column, int.MinValue), y);
                }
                int level = block.LightHsv?.Length >= 3 ? block.LightHsv[2] : 0;
                if (level > 0 && level > blockLight.GetValueOrDefault(new BlockPos(x, y, z))) { blockLight[new BlockPos(x, y, z)] = level; queue.Enqueue((new BlockPos(x, y, z), level)); }
            }

            // Breadth-first spread: a neighbour gets level - 1 - its absorption when that is brighter than what it has.
            var offsets = new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
            while (queue.Count > 0)
            {
                var (pos, level) = queue.Dequeue();
                if (blockLight.GetValueOrDefault(pos) > level) continue;
                foreach (var (dx, dy, dz) in offsets)
                {
                    var next = new BlockPos(pos.X + dx, pos.Y + dy, pos.Z + dz, pos.dimension);
                    int nextLevel = level - 1 - game.BlockById(GetBlockId(next)).LightAbsorption;
                    if (nextLevel <= 0 || nextLevel <= blockLight.GetValueOrDefault(next)) continue;
                    blockLight[next] = nextLevel;
                    queue.Enqueue((next, nextLevel));
                }
            }
        }
    }
}

namespace Vintagestory.Common
{
    using Vintagestory.API.Common;
    using Vintagestory.API.MathTools;

    public partial class StandInGame
    {
        /// <summary>The block with the code, added to the registry with the next id on first use.</summary>
        public Block GetOrAddBlock(AssetLocation code, Func<Block> create)
        {
            var block = BlockByCode(code);
            if (block != null) return block;
            block = create();
            block.Code = code;
            return RegisterBlock(block);
        }

        /// <summary>The stand-in's own rock: it takes all light.</summary>
        public Block StandInRock() => GetOrAddBlock(new AssetLocation("game", "standin-rock"), () => new Block { BlockMaterial = EnumBlockMaterial.Stone, LightAbsorption = 99 });

        /// <summary>Places a block giving off the light level (0 removes it) at the offset from the first client's player; returns where.</summary>
        public BlockPos PlaceLight(int level, int dx, int dy, int dz)
        {
            var pos = Client.EntityPlayer.Pos.AsBlockPos.Add(dx, dy, dz);
            int id = 0;
            if (level > 0)
                id = GetOrAddBlock(new AssetLocation("game", "standin-light-" + level), () => new Block { BlockMaterial = EnumBlockMaterial.Stone, LightHsv = new byte[] { 0, 0, (byte)level } }).BlockId;
            BlockAccessor.SetBlock(id, pos);
            Pump();
            WriteLine($"[Host] Light {level} at {pos}: block light at the player {BlockAccessor.GetLightLevel(Client.EntityPlayer.Pos.AsBlockPos, EnumLightLevelType.OnlyBlockLight)}");
            return pos;
        }

        /// <summary>Walls the first client's player into a closed room of stand-in rock (it takes all light) with the given inner radius.</summary>
        public void EncloseInRoom(int radius)
        {
            var rock = StandInRock();
            var center = Client.EntityPlayer.Pos.AsBlockPos;
            int r = radius + 1;
            for (int dx = -r; dx <= r; dx++)
                for (int dy = -r; dy <= r + 1; dy++)
                    for (int dz = -r; dz <= r; dz++)
                        if (Math.Abs(dx) == r || dy == -r || dy == r + 1 || Math.Abs(dz) == r)
                            BlockAccessor.SetBlock(rock.BlockId, center.AddCopy(dx, dy, dz));
            Pump();
            WriteLine($"[Host] Walled in at {center}: sun light {BlockAccessor.GetLightLevel(center, EnumLightLevelType.OnlySunLight)}, block light {BlockAccessor.GetLightLevel(center, EnumLightLevelType.OnlyBlockLight)}");
        }
    }
}
