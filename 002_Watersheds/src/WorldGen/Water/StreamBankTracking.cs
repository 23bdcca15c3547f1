/*
 * Queues bank blocks below a stream column during terrain generation so a later phase can place
 * them after the heightmap is recalculated. AddStreamBankBlocksFromColumn turns one column's bank
 * strength into a vertical run of StreamBankBlockInfo records. The later phase drains them one at
 * a time with TryGetNextStreamBankBlock, in first-in first-out order.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen.Terrain;

namespace Watersheds.WorldGen.Water
{
    /// <summary>
    /// Immutable data for a stream bank block to be placed in a later phase.
    /// </summary>
    /// <param name="WorldCoordinate">World-space position</param>
    /// <param name="LocalPositionInChunk">Chunk-local position</param>
    /// <param name="BankAlpha">Bank influence strength (0-1)</param>
    /// <param name="StreamMouthFade">Downstream transition factor</param>
    public record StreamBankBlockInfo(
        BlockPos WorldCoordinate,
        BlockPos LocalPositionInChunk,
        float BankAlpha,
        float StreamMouthFade
    );

    /// <summary>
    /// Tracks stream bank blocks for deferred placement after heightmap recalculation.
    /// </summary>
    public class StreamBankBlockTracker
    {
        /// <summary>
        /// A concurrent queue, so producers and the consumer may run on different threads, and each
        /// record is handed out exactly once.
        /// </summary>
        private readonly ConcurrentQueue<StreamBankBlockInfo> streamBankBlocks = new();

        /// <summary>
        /// Adds multiple bank blocks below the surface based on bank influence.
        /// </summary>
        public void AddStreamBankBlocksFromColumn(
            WatershedsGenTerra.BlockColumnWaterInfo waterInfo,
            int surfaceHeight,
            int placeBankBlocksUpTo)
        {
            // Skip if no bank influence
            if (waterInfo.StreamSample.bankAlpha <= 0f)
                return;

            // Example: where waterY == 70, bank influence decides the strength of how "deep" they should be 
            // a bank influence of max 1 should be placed below the water surface.

            // For braided stream, we bust the above method of bank placing. Now basically every block on the morphology result in braided stream get placed back down again. 
            if (waterInfo.StreamSample.streamType == StreamType.Braided)
            {
                // Braided streams move the top of the run to the surface height, overriding the
                // value the caller passed.
                placeBankBlocksUpTo = surfaceHeight;
            }


            float bankAlpha = waterInfo.StreamSample.bankAlpha;

            // Lerp from 1 to 5 blocks of bank based on influence strength.
            int numBankBlocksToPlace = (int)Math.Ceiling(GameMath.Lerp(1, 5, bankAlpha));


            // The run goes from placeBankBlocksUpTo down to just above surfaceHeight minus the
            // count, and stops before Y 0. Example: bankAlpha 0.5 gives Lerp 3; with surfaceHeight
            // 70 and placeBankBlocksUpTo 72, the records are Y 72 down to 68, five in all. If
            // placeBankBlocksUpTo is at or below surfaceHeight minus the count, nothing is queued.
            for (int bankY = placeBankBlocksUpTo; bankY > surfaceHeight - numBankBlocksToPlace && bankY > 0; bankY--)
            {
                // Queue for processing after heightmap recalculation
                streamBankBlocks.Enqueue(new StreamBankBlockInfo
                (
                    WorldCoordinate: new BlockPos(waterInfo.WorldCoordinate.X, bankY, waterInfo.WorldCoordinate.Z),
                    LocalPositionInChunk: new BlockPos(waterInfo.BlockColumnInChunkCoordinate.X, bankY, waterInfo.BlockColumnInChunkCoordinate.Z),
                    BankAlpha: bankAlpha,
                    StreamMouthFade: waterInfo.StreamSample.streamMouthFade
                ));
            }
        }

        /// <summary>
        /// Try to dequeue the next stream bank block for processing.
        /// </summary>
        public bool TryGetNextStreamBankBlock(out StreamBankBlockInfo blockInfo)
        {
            // Removes the record it returns, and returns false once the queue is empty.
            return streamBankBlocks.TryDequeue(out blockInfo);
        }
    }
}
