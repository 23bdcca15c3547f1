/*
 * Reacts on the server when a groundwater structure block is broken. It loads the chunk's saved
 * groundwater column data. If the broken position lies in a groundwater zone and has not fired
 * before, it records the position and saves the data back to the chunk. It then places a water
 * block there and attaches a groundwater block entity to each dripping wall found nearby, aimed at
 * that water.
 */
using System;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Watersheds.Groundwater;

public class BlockBehaviorGroundwaterDetector : BlockBehavior
{
    public BlockBehaviorGroundwaterDetector(Block block) : base(block)
    {
    }

    /// <summary>
    /// Each (local x, local z, y) fires at most once, because the spawned mark is saved to the
    /// chunk before any water or wall entity is created.
    /// </summary>
    [Obsolete]
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling)
    {
        if (world.Side != EnumAppSide.Server) return;

        // Check if broken block is part of groundwater structure
        if (!GroundwaterStructure.IsValidGroundwaterBlock(block))
        {
            return;
        }

        if (!TryGetGroundwaterData(world, pos, out IServerChunk chunk, out GroundwaterColumnData groundwaterData, out int localX, out int localZ))
        {
            return;
        }

        // Check if already spawned at this position
        if (groundwaterData.HasSpawnedAt(localX, localZ, pos.Y))
        {
            return;
        }

        ICoreServerAPI serverApi = world.Api as ICoreServerAPI;

        // MARK AS SPAWNED: Prevent re-entry while breaking multiple adjacent columns
        groundwaterData.MarkSpawned(localX, localZ, pos.Y);
        // Saved to the chunk's mod data right away, and the chunk is flagged modified, so the mark
        // persists and a repeat break here returns early.
        chunk.SetModdata("watershedGroundwater", SerializerUtil.Serialize(groundwaterData));
        chunk.MarkModified();

        // Spawn finite water block at this location
        SpawnFiniteWater(serverApi, pos);

        // Activate all dripping wall entities within structure vicinity
        var wallPositions = GroundwaterStructure.FindValidDrippingWalls(world, pos);
        foreach (var wallPos in wallPositions)
        {
            SpawnGroundwaterEntity(serverApi, wallPos, pos);
        }
    }

    /// <summary>
    /// True only when the chunk at pos is a loaded server chunk with readable groundwater data that
    /// puts pos.Y inside a groundwater zone for this column. Unreadable data counts as no
    /// groundwater and does not fail the break.
    /// </summary>
    private static bool TryGetGroundwaterData(IWorldAccessor world, BlockPos pos, out IServerChunk chunk, out GroundwaterColumnData groundwaterData, out int localX, out int localZ)
    {
        chunk = null;
        groundwaterData = null;
        localX = 0;
        localZ = 0;

        // DOUBLE-SAFE: Validate broken block is in groundwater zone
        // If broken block isn't near any groundwater, lest not waste server time
        int chunkX = pos.X / GlobalConstants.ChunkSize;
        int chunkZ = pos.Z / GlobalConstants.ChunkSize;
        // Mod data is read from the chunk at vertical index 0 of the column, whatever pos.Y is.
        if (world.ChunkProvider.GetChunk(chunkX, 0, chunkZ) is not IServerChunk serverChunk)
        {
            return false;
        }

        chunk = serverChunk;

        // Retrieve persisted groundwater column data
        object groundwaterDataObj = chunk.GetModdata("watershedGroundwater");
        // No data, or data of another type, means this column has no groundwater.
        if (groundwaterDataObj is not byte[] groundwaterDataBytes)
        {
            return false;
        }

        // Deserialize GroundwaterColumnData using protobuf
        try
        {
            groundwaterData = SerializerUtil.Deserialize<GroundwaterColumnData>(groundwaterDataBytes);
        }
        catch
        {
            return false;
        }
        if (groundwaterData is null)
        {
            return false;
        }

        // Calculate local coordinates within 32x32 chunk using GameMath.Mod for consistency
        localX = GameMath.Mod(pos.X, GlobalConstants.ChunkSize);
        // GameMath.Mod keeps local coordinates within 0..ChunkSize-1 even for negative world
        // coordinates.
        localZ = GameMath.Mod(pos.Z, GlobalConstants.ChunkSize);

        // Convert to map index for array lookup
        int mapIndex = GroundwaterColumnData.GetMapIndex(localX, localZ, GlobalConstants.ChunkSize);

        return groundwaterData.IsInGroundwaterZone(mapIndex, pos.Y);
    }

    /// <summary>
    /// Spawns a finite water source block at the specified position.
    /// Uses water-still-2 to ensure the water doesn't immediately drain through the entire structure.
    /// </summary>
    private static void SpawnFiniteWater(ICoreServerAPI api, BlockPos pos)
    {
        // Direct block placement - saves us from having to spawn and place blocks separately and worry about race conditions
        Block waterBlock = api.World.GetBlock(new AssetLocation("water-still-2"));
        // If the water asset is not found, nothing is placed here, but the walls are still
        // activated.
        if (waterBlock is not null)
        {
            api.World.BlockAccessor.SetBlock(waterBlock.BlockId, pos, 2);
        }
    }

    /// <summary>
    /// Spawns a groundwater entity on a wall block to create waterfall/dripping effect.
    /// The entity is always spawned unless one already exists at the position.
    /// </summary>
    private static void SpawnGroundwaterEntity(ICoreServerAPI api, BlockPos wallPos, BlockPos targetWaterPos)
    {
        // Check if entity already exists at this position
        bool hasEntity = api.World.BlockAccessor.GetBlockEntity(wallPos) is BlockEntityGroundwater;
        // An existing groundwater entity keeps its current target; a later break nearby does not
        // redirect it.
        if (hasEntity)
        {
            return;
        }

        api.World.BlockAccessor.SpawnBlockEntity("BlockEntityGroundwater", wallPos);

        // Read again after spawning; the target is set only if the spawned entity is a
        // BlockEntityGroundwater.
        if (api.World.BlockAccessor.GetBlockEntity(wallPos) is BlockEntityGroundwater entity)
        {
            // Copy gives the entity its own BlockPos, separate from the one passed in by the break
            // event.
            entity.SetTargetWaterPos(targetWaterPos.Copy());
        }
    }
}
