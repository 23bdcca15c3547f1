/*
 * The stream-water stage: the later per-chunk step that takes over what the terrain pass handed
 * on through StreamColumnHandoff. It runs in the terrain pass after the surface layering, so the
 * bank blocks land on the final surface, and for each new chunk column it: places the queued bank
 * blocks; spreads the stream's surface water sideways through CrossChunkWaterSpreadingSystem,
 * first the spreads neighbouring chunks left pending for this one, then from this chunk's own
 * stream surface; and stores every stream water block's push vector and width in the chunk
 * moddata that StreamWaterCache reads when the column loads. The handoff entry is released once
 * the work is consumed.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.ServerMods;

namespace Watersheds.WorldGen.Water;

public class GenStreamWater : ModStdWorldGen
{
    private ICoreServerAPI api;
    private IWorldGenBlockAccessor blockAccessor;
    private LCGRandom rand;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    /// <summary>After the surface layering (0.4), before the bank and bed decorations (0.65, 0.66).</summary>
    public override double ExecuteOrder() => 0.45;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        api.Event.InitWorldGenerator(InitWorldGen, "standard");
        api.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.Terrain, "standard");
        api.Event.GetWorldgenBlockAccessor(chunkProvider => blockAccessor = chunkProvider.GetBlockAccessor(false));
    }

    private void InitWorldGen()
    {
        LoadGlobalConfig(api);
        rand = new LCGRandom(api.WorldManager.Seed + 44);
    }

    private void OnChunkColumnGen(IChunkColumnGenerateRequest request)
    {
        var generation = WatershedsMod.Instance?.watershedGeneration;
        var handoff = generation?.StreamColumnHandoff;
        if (generation == null || handoff == null) return;

        int chunkX = request.ChunkX, chunkZ = request.ChunkZ;
        var work = handoff.Peek(chunkX, chunkZ);
        try
        {
            if (work != null) PlaceBankBlocks(request.Chunks, work.BankBlocks);

            // Water that neighbouring chunks spilled towards this one waits until it exists.
            generation.CrossChunkWaterSpreading?.ProcessPendingSpreads(chunkX, chunkZ, blockAccessor);
            if (work == null) return;

            var entries = new List<StreamWaterEntry>();
            var surfaceColumns = new HashSet<BlockPos>();
            while (work.WaterPositions.TryGetNext(out var info))
            {
                var local = info.LocalPositionInChunk;
                int worldY = info.ChunkY * 32 + local.Y;
                entries.Add(new StreamWaterEntry((byte)local.X, worldY, (byte)local.Z,
                    (float)info.PushVector.X, (float)info.PushVector.Y, (float)info.PushVector.Z, info.WidthFactor));
                surfaceColumns.Add(new BlockPos(chunkX * 32 + local.X, worldY, chunkZ * 32 + local.Z));
            }

            if (entries.Count == 0) return;
            generation.CrossChunkWaterSpreading?.SpreadSurfaceWaterInChunk(chunkX, chunkZ, surfaceColumns, blockAccessor);
            request.Chunks[0].SetModdata(StreamWaterCache.MODDATA_KEY, SerializerUtil.Serialize(new StreamWaterChunkData(entries)));
        }
        finally
        {
            if (work != null) handoff.Release(chunkX, chunkZ);
        }
    }

    /// <summary>
    /// Turns each queued bank block that is solid ground into gravel of its rock, or into sand
    /// towards a stream mouth, with the mouth fade as the chance of sand, drawn from the block's
    /// position (the queue is filled in parallel, so its order differs from run to run).
    /// </summary>
    private void PlaceBankBlocks(IServerChunk[] chunks, StreamBankBlockTracker bankBlocks)
    {
        while (bankBlocks.TryGetNextStreamBankBlock(out var info))
        {
            int y = info.WorldCoordinate.Y;
            if (y <= 0 || y / 32 >= chunks.Length) continue;

            var local = info.LocalPositionInChunk;
            var chunkBlocks = chunks[y / 32].Data;
            int index = Mapping.ChunkIndex3d(local.X, y % 32, local.Z);
            Block existing = api.World.Blocks[chunkBlocks[index]];
            if (existing.BlockId == 0 || existing.BlockMaterial == EnumBlockMaterial.Liquid) continue;

            string rock = existing.BlockMaterial == EnumBlockMaterial.Stone
                ? existing.LastCodePart()
                : api.World.Blocks[gcfg.defaultRockId].LastCodePart();
            rand.InitPositionSeed(info.WorldCoordinate.X, y, info.WorldCoordinate.Z);
            string material = rand.NextFloat() < info.StreamMouthFade ? "sand" : "gravel";
            Block bank = api.World.GetBlock(new AssetLocation($"{material}-{rock}"));
            if (bank != null) chunkBlocks[index] = bank.BlockId;
        }
    }
}
