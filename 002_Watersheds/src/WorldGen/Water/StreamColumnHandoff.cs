/*
 * Passes each chunk's stream-water work from the terrain pass to the later stream-water stage
 * through a bounded least-recently-used store keyed by chunk coordinates. The producer calls
 * Publish, and the consumer calls Peek to read the work, then Release when done. Peek leaves the
 * entry in place, so without Release the entry stays until it is evicted or cleared. Once
 * MaxPendingColumns entries are held, adding another evicts the least recently used one, and that
 * chunk's bank and water work is lost.
 */
using System.Diagnostics;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Storage;

namespace Watersheds.WorldGen.Water
{
    /// <summary>
    /// Everything one streambed column contributes to a chunk's stream-water job: the bank
    /// blocks queued for heightmap recalculation and the surface-water positions queued for
    /// spreading.
    /// </summary>
    public sealed class StreamColumnWork
    {
        /// <summary>
        /// Bank blocks for this chunk, drained later through TryGetNextStreamBankBlock.
        /// </summary>
        public StreamBankBlockTracker BankBlocks { get; } = new();

        public StreamWaterPositionTracker WaterPositions { get; } = new();
    }

    /// <summary>
    /// Hands one streambed column's stream-water work from the terrain pass that builds it to
    /// the later per-chunk stream-water processing. The store is bounded: once full, the
    /// least-recently-used column is evicted.
    /// </summary>
    public class StreamColumnHandoff
    {
        private const int MaxPendingColumns = 1024;
        private const long EvictionLogIntervalMilliseconds = 30_000;

        private readonly BoundedLruDictionary<(int chunkX, int chunkZ), StreamColumnWork> pendingWorkByChunk;
        private readonly ICoreServerAPI api;

        // Updated via interlocked operations, as evictions may happen on any thread.
        private long evictedColumnCount;
        // Updated via interlocked compare-exchange so that only one thread gets to write the log.
        private long lastEvictionLogMilliseconds;

        public StreamColumnHandoff(ICoreServerAPI api)
        {
            this.api = api;
            // The eviction callback only forwards the key. Because of the Conditional attribute,
            // builds without DEBUG drop that call, so evictions there are neither counted nor
            // logged.
            this.pendingWorkByChunk = new(MaxPendingColumns, 32, (coordinate, _) => OnPendingColumnEvicted(coordinate));
        }

        /// <summary>
        /// Stores one freshly built column's work, evicting the least-recently-used entry if the
        /// store is already at capacity. Null work is ignored.
        /// </summary>
        public void Publish(int chunkX, int chunkZ, StreamColumnWork? work)
        {
            if (work == null) return;

            pendingWorkByChunk.Set((chunkX, chunkZ), work);
        }

        /// <summary>
        /// Returns the column's work without removing it, or null if none is stored.
        /// </summary>
        public StreamColumnWork? Peek(int chunkX, int chunkZ)
        {
            if (!pendingWorkByChunk.TryGetValue((chunkX, chunkZ), out var work))
                return null;
            return work;
        }

        /// <summary>
        /// Call this once the work has been consumed, because Peek alone never frees the slot.
        /// </summary>
        public void Release(int chunkX, int chunkZ) => pendingWorkByChunk.Remove((chunkX, chunkZ));

        public void Clear() => pendingWorkByChunk.Clear();

        /// <summary>
        /// Counts evictions and logs a warning at most once per log interval.
        /// Only compiled into debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void OnPendingColumnEvicted((int chunkX, int chunkZ) coordinate)
        {
            var evictionCount = Interlocked.Increment(ref evictedColumnCount);

            var now = Environment.TickCount64;
            var lastLog = Interlocked.Read(ref lastEvictionLogMilliseconds);
            // Evictions within 30 seconds of the last log are counted but not logged, and the next
            // warning's total includes them.
            if (now - lastLog < EvictionLogIntervalMilliseconds) return;
            // Only the thread that wins the reservation logs, so a burst of evictions does not
            // produce a log line per eviction.
            if (Interlocked.CompareExchange(ref lastEvictionLogMilliseconds, now, lastLog) != lastLog) return;

            // The count is the running total since this handoff was constructed, not since the
            // previous warning.
            api?.Logger.Warning(
                "[Watersheds] Streambed handoff over capacity ({0} columns); dropped the work for chunk" +
                " ({1}, {2}) and {3} column(s) in total. Those streambeds keep their vanilla surface blocks.",
                MaxPendingColumns, coordinate.chunkX, coordinate.chunkZ, evictionCount);
        }
    }
}
