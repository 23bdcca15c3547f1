/*
 * Spreads stream surface water sideways through the fluid layer during world generation, lowering
 * the liquid level by one per block step and deferring any step that leaves the current chunk.
 * SpreadSurfaceWaterInChunk seeds a stack from the topmost level 7 water in each stream column.
 * TrySpreadToNeighbors pops from that stack, places water with TryPlaceWaterAt inside the chunk,
 * and hands neighbors in other chunks to AddPendingSpread. Those deferred positions wait in a
 * concurrent map keyed by target chunk until ProcessPendingSpreads is called for that chunk. That
 * call removes them, places them, and keeps spreading from them with the same stack loop.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Watersheds.WorldGen.Water
{
    /// <summary>
    /// Manages cross-chunk water spreading for stream surface water.
    /// When stream water spreads across chunk boundaries, this system queues the spread
    /// positions for processing when the target chunk loads.
    /// </summary>
    public class CrossChunkWaterSpreadingSystem
    {
        /// <summary>
        /// Keyed by target chunk column; each list gathers positions from every neighboring chunk
        /// that spilled into it, and the whole list is taken out at once when that chunk is
        /// processed.
        /// </summary>
        private readonly ConcurrentDictionary<Vec2i, List<WaterSpreadPosition>> pendingCrossChunkSpreads;
        private readonly ICoreServerAPI api;

        public CrossChunkWaterSpreadingSystem(ICoreServerAPI api)
        {
            pendingCrossChunkSpreads = new ConcurrentDictionary<Vec2i, List<WaterSpreadPosition>>();
            this.api = api;
        }

        /// <summary>
        /// Queues a water spread position for a target chunk that isn't loaded yet.
        /// </summary>
        public void AddPendingSpread(int targetChunkX, int targetChunkZ, WaterSpreadPosition spreadPosition)
        {
            var chunkCoord = new Vec2i(targetChunkX, targetChunkZ);
            // A chunk's first spread creates a one-element list; later adds lock that list,
            // because the dictionary is thread-safe but the List inside it is not.
            pendingCrossChunkSpreads.AddOrUpdate(
                chunkCoord,
                [spreadPosition],
                (key, list) => {
                    lock (list)
                    {
                        list.Add(spreadPosition);
                    }
                    return list;
                }
            );
        }

        /// <summary>
        /// Processes pending cross-chunk spreads for a newly loaded chunk.
        /// </summary>
        public void ProcessPendingSpreads(int chunkX, int chunkZ, IWorldGenBlockAccessor blockAccessor)
        {
            var chunkCoord = new Vec2i(chunkX, chunkZ);

            // TryRemove takes the whole list, so a second call for the same chunk finds nothing
            // and returns; spreads queued after this point wait for the next call.
            if (!pendingCrossChunkSpreads.TryRemove(chunkCoord, out var pendingSpreads))
                return;

            // Use iterative DFS with explicit stack to avoid StackOverflowException
            var spreadStack = new Stack<WaterSpreadPosition>();
            // Positions are compared by coordinates, so a block queued twice by different
            // neighboring chunks is placed only once.
            var processedPositions = new HashSet<BlockPos>();

            // Process positions and add their neighbors to the stack
            foreach (var spreadPos in pendingSpreads)
            {
                // Skip already processed positions
                if (processedPositions.Contains(spreadPos.Position))
                    continue;

                // A copy goes into the set, so later changes to the queued BlockPos object cannot
                // alter the stored entry.
                processedPositions.Add(spreadPos.Position.Copy());

                // A position on a chunk edge takes its flow code from that edge; a queued position
                // away from every edge becomes still water.
                string flowDirection = DetermineFlowDirection(spreadPos.Position, chunkX, chunkZ);
                // The queued level is placed unchanged; a failed placement (solid block, equal or
                // higher water, no full water below) ends spreading from that position.
                bool placed = TryPlaceWaterAt(spreadPos.Position, spreadPos.WaterLevel,
                                              flowDirection, spreadPos.IsRapids, blockAccessor);

                // If placement succeeded, add to stack for continued spreading
                if (placed)
                {
                    spreadStack.Push(spreadPos);
                }
            }

            // Process spread stack iteratively
            while (spreadStack.Count > 0)
            {
                var current = spreadStack.Pop();
                TrySpreadToNeighbors(current, spreadStack, processedPositions, blockAccessor,
                                     chunkX, chunkZ);
            }
        }

        /// <summary>
        /// Assumes 32-block chunks, as the shifts by 5 below do. Example: chunkX 3 and pos.X 96
        /// give local X 0, so the result is "e". X checks run before Z checks, so a corner at local
        /// X 0 and Z 31 also returns "e".
        /// </summary>
        private static string DetermineFlowDirection(BlockPos pos, int chunkX, int chunkZ)
        {
            // Determine flow direction based on which edge of the chunk we're crossing
            int chunkWorldX = pos.X - (chunkX * 32);
            int chunkWorldZ = pos.Z - (chunkZ * 32);

            if (chunkWorldX == 0)
                return "e";
            if (chunkWorldX == 31)
                return "w";
            if (chunkWorldZ == 0)
                return "s";
            if (chunkWorldZ == 31)
                return "n";

            return "still";
        }

        private void TrySpreadToNeighbors(
            WaterSpreadPosition source,
            Stack<WaterSpreadPosition> spreadStack,
            HashSet<BlockPos> processedPositions,
            IWorldGenBlockAccessor blockAccessor,
            int currentChunkX,
            int currentChunkZ)
        {
            // Each step lowers the level by one, so a level 7 source reaches six blocks out at
            // levels 6 down to 1, and a level 1 source spreads no further.
            int spreadLevel = source.WaterLevel - 1;
            if (spreadLevel < 1) return;

            // Each neighbor's index picks its flow code from flowDirections, so the two arrays
            // must keep the same order.
            var neighbors = new[] {
                new BlockPos(source.Position.X, source.Position.Y, source.Position.Z - 1), // North
                new BlockPos(source.Position.X + 1, source.Position.Y, source.Position.Z), // East
                new BlockPos(source.Position.X, source.Position.Y, source.Position.Z + 1), // South
                new BlockPos(source.Position.X - 1, source.Position.Y, source.Position.Z)  // West
            };

            string[] flowDirections = [
                "n",
                "e",
                "s",
                "w"
            ];

            for (int i = 0; i < 4; i++)
            {
                var neighbor = neighbors[i];

                // Skip already processed positions, unless this step would raise water held there
                if (processedPositions.Contains(neighbor))
                {
                    Block processedFluid = blockAccessor.GetBlock(neighbor, BlockLayersAccess.Fluid);
                    if (processedFluid == null || !processedFluid.IsLiquid() || processedFluid.LiquidLevel >= spreadLevel)
                        continue;
                }

                string flowDirection = flowDirections[i];

                // Check if this neighbor is in a different chunk
                int neighborChunkX = neighbor.X >> 5;
                // The arithmetic shift rounds toward negative infinity, so world X -1 maps to
                // chunk -1, not chunk 0.
                int neighborChunkZ = neighbor.Z >> 5;

                // If in different chunk, queue as pending for later processing
                if (neighborChunkX != currentChunkX || neighborChunkZ != currentChunkZ)
                {
                    // Cross-chunk neighbors are not added to processedPositions, so several
                    // sources can queue the same block; ProcessPendingSpreads drops the repeats.
                    // Region Y is the block Y divided by 32, for example Y 110 gives 3.
                    int neighborRegionY = neighbor.Y >> 5;
                    AddPendingSpread(neighborChunkX, neighborChunkZ,
                                    new WaterSpreadPosition(neighbor.Copy(), spreadLevel, neighborRegionY)
                                    {
                                        IsRapids = source.IsRapids,
                                    });
                    continue;
                }

                // Process same-chunk neighbor
                processedPositions.Add(neighbor.Copy());
                // The neighbor is marked processed before the placement attempt, so if placement
                // fails, it is retried in this pass only by a step carrying a higher level.
                bool neighborPlaced = TryPlaceWaterAt(neighbor, spreadLevel, flowDirection,
                                                      source.IsRapids, blockAccessor);

                if (neighborPlaced)
                {
                    int neighborRegionY = neighbor.Y >> 5;
                    spreadStack.Push(new WaterSpreadPosition(neighbor.Copy(), spreadLevel, neighborRegionY)
                    {
                        IsRapids = source.IsRapids
                    });
                }
            }
        }

        private bool TryPlaceWaterAt(
            BlockPos targetPos,
            int waterLevel,
            string flowDirection,
            bool isRapids,
            IWorldGenBlockAccessor blockAccessor)
        {
            // Only air in the solid layer can take water; a null block counts as blocked.
            Block targetBlock = blockAccessor.GetBlock(targetPos, BlockLayersAccess.Solid);
            if (targetBlock == null || targetBlock.BlockMaterial != EnumBlockMaterial.Air)
                return false;

            Block existing = blockAccessor.GetBlock(targetPos, BlockLayersAccess.Fluid);
            if (existing != null && existing.IsLiquid())
            {
                // Existing water is replaced only by a strictly higher level, so where spreads
                // overlap the deeper value stays.
                if (existing.LiquidLevel >= waterLevel)
                    return false;
            }
            else if (!HasFullWaterBelow(targetPos, blockAccessor))
            {
                // With no liquid already there, water is placed only on top of full water directly
                // below, never in open air.
                return false;
            }

            string waterTypePrefix = isRapids ? "rapidwater" : "water";

            // Example: rapids flowing north at level 6 ask for the code rapidwater-n-6; if no
            // block is registered under that code, nothing is placed and spreading stops here.
            var waterCode = new AssetLocation($"{waterTypePrefix}-{flowDirection}-{waterLevel}");
            var waterBlock = api.World.GetBlock(waterCode);

            if (waterBlock != null)
            {
                blockAccessor.SetBlock(waterBlock.BlockId, targetPos, BlockLayersAccess.Fluid);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires a water or rapidwater fluid block at liquid level 7 exactly one block lower;
        /// any other liquid or level gives false.
        /// </summary>
        private static bool HasFullWaterBelow(BlockPos targetPos, IWorldGenBlockAccessor blockAccessor)
        {
            var belowPos = new BlockPos(targetPos.X, targetPos.Y - 1, targetPos.Z);
            Block below = blockAccessor.GetBlock(belowPos, BlockLayersAccess.Fluid);

            return below != null
                && below.IsLiquid()
                && (below.Code.Path.StartsWith("water")
                    || below.Code.Path.StartsWith("rapidwater"))
                && below.LiquidLevel == 7;
        }

        /// <summary>
        /// Spreads surface water at all stream surface positions within a chunk.
        /// This finds the topmost level 7 water block at each stream position and spreads outward.
        /// </summary>
        public void SpreadSurfaceWaterInChunk(
            int chunkX,
            int chunkZ,
            IEnumerable<BlockPos> streamSurfacePositions,
            IWorldGenBlockAccessor blockAccessor)
        {
            var spreadStack = new Stack<WaterSpreadPosition>();
            var processedPositions = new HashSet<BlockPos>();

            foreach (var streamPos in streamSurfacePositions)
            {
                // Find the topmost level 7 water in this column
                var surfaceWaterPos = FindTopmostLevel7Water(
                    streamPos.X,
                    streamPos.Z,
                    blockAccessor);

                // Columns with no level 7 water under open air in the scanned range add no seed.
                if (surfaceWaterPos == null)
                    continue;

                // Skip if we've already processed this position
                if (processedPositions.Contains(surfaceWaterPos))
                    continue;

                // Seeds are marked processed before any spreading starts, so a spread from one
                // seed never overwrites another seed.
                processedPositions.Add(surfaceWaterPos.Copy());

                // Calculate region Y for this position (for cross-chunk spreading)
                int regionY = surfaceWaterPos.Y >> 5;

                // Push to stack for spreading
                spreadStack.Push(new WaterSpreadPosition(surfaceWaterPos.Copy(), 7, regionY));
            }

            // Spread from all positions
            while (spreadStack.Count > 0)
            {
                // The stack pops last-in first-out, so spreading runs depth-first; positions one
                // seed's spread has marked are skipped by later seeds unless they bring a higher level.
                var current = spreadStack.Pop();
                TrySpreadToNeighbors(current, spreadStack, processedPositions, blockAccessor,
                                    chunkX, chunkZ);
            }
        }

        /// <summary>
        /// Scans 81 layers, from SeaLevel plus 50 down to SeaLevel minus 30, and returns the
        /// highest level 7 water or rapidwater whose block above holds no liquid and is air or null
        /// in the solid layer. Returns null if there is none.
        /// </summary>
        private static BlockPos FindTopmostLevel7Water(int worldX, int worldZ, IWorldGenBlockAccessor blockAccessor)
        {
            // Search downward from above sea level to find existing level 7 water
            int startY = WatershedsMod.SeaLevel + 50;
            int endY = WatershedsMod.SeaLevel - 30;

            for (int y = startY; y >= endY; y--)
            {
                var pos = new BlockPos(worldX, y, worldZ);
                Block block = blockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);

                if (block != null && block.IsLiquid()
                    && (block.Code.Path.StartsWith("water")
                        || block.Code.Path.StartsWith("rapidwater"))
                    && block.LiquidLevel == 7)
                {
                    // Check if this is topmost (no water above)
                    var abovePos = new BlockPos(worldX, y + 1, worldZ);
                    var aboveWater = blockAccessor.GetBlock(abovePos, BlockLayersAccess.Fluid);
                    var aboveSolid = blockAccessor.GetBlock(abovePos);

                    if ((aboveWater == null || !aboveWater.IsLiquid())
                        && (aboveSolid == null || aboveSolid.BlockMaterial == EnumBlockMaterial.Air))
                    {
                        return pos;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clears all pending cross-chunk spreads.
        /// </summary>
        public void Clear()
        {
            // Drops every queued spread without placing any of it.
            pendingCrossChunkSpreads.Clear();
        }
    }
}
