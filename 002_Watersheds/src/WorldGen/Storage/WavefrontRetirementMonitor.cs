/*
 * Runs a periodic background pass that shrinks the chunk caches and stream map caches to what the
 * current wavefront band still needs. Start registers a game tick listener, and each tick hands
 * one pass to the thread pool, guarded so that passes never overlap. A pass asks resolveBand for
 * the band. If the band has live anchors, the pass retires entries outside its retention band;
 * otherwise, once no request has arrived for the idle timeout, it retires entries regardless of
 * position. Each pass retires at most a fixed number of chunks and of stream maps across all
 * caches, and Dispose sets a stop flag that every cache loop checks before moving to its next
 * cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.Profiling;

namespace Watersheds.WorldGen.Storage
{
    /// <summary>
    /// Keeps the authored-map caches sized to the client's current view.
    ///
    /// While live anchors are available, everything outside the retention band around them is retired.
    /// Once the band reports no live anchors and the world has been idle for the configured timeout,
    /// the caches are retired as a whole.
    /// </summary>
    internal sealed class WavefrontRetirementMonitor : IDisposable
    {
        // Cap how much work a single pass does so a backlog of aged entries cannot stall the tick it runs on.
        private const int MaxChunksRetiredPerPass = 8192;
        /// <summary>
        /// Stream maps have their own smaller per-pass cap, which is spent separately from the
        /// chunk cap.
        /// </summary>
        private const int MaxStreamMapsRetiredPerPass = 256;
        /// <summary>
        /// Number of small chunks along one side of a massive chunk; it is used to round stream map
        /// spans up to whole massive chunks.
        /// </summary>
        private const int MassiveChunkSmallChunksPerAxis = 4;

        private readonly ICoreServerAPI api;
        /// <summary>
        /// Called once per pass, so each pass sees the band as it is at that moment; a null result
        /// makes the pass do nothing.
        /// </summary>
        private readonly Func<IWavefrontBand> resolveBand;
        private readonly IRetirableChunkCache[] chunkCaches;
        private readonly IRetirableStreamMapCache[] streamMapCaches;

        /// <summary>
        /// Zero means no listener is registered, which lets Dispose skip unregistering.
        /// </summary>
        private long tickListenerId = 0;
        /// <summary>
        /// Holds 1 while a pass is in flight; it is set and cleared only through Interlocked, so
        /// tick threads and the pool thread agree on its value.
        /// </summary>
        private int passRunning = 0;
        /// <summary>
        /// Volatile so the pool thread running a pass sees Dispose's write and stops at its next
        /// cache check.
        /// </summary>
        private volatile bool stopped = false;

        public WavefrontRetirementMonitor(
            ICoreServerAPI api,
            Func<IWavefrontBand> resolveBand,
            IRetirableChunkCache[] chunkCaches,
            IRetirableStreamMapCache[] streamMapCaches)
        {
            this.api = api;
            this.resolveBand = resolveBand;
            this.chunkCaches = chunkCaches;
            this.streamMapCaches = streamMapCaches;
        }

        /// <summary>
        /// A negative keep radius switches retirement off, and zero or more switches it on. OnTick
        /// checks it again on every tick, so turning it off later pauses passes without
        /// unregistering the listener.
        /// </summary>
        private static bool Enabled
            => WatershedsConfigAccess.EXTRA_KEEP_RADIUS_IN_MASSIVE_CHUNKS >= 0;

        public void Start()
        {
            // Without an event API no listener can be registered, and the monitor stays inert.
            if (api?.Event == null) return;
            if (!Enabled) return;

            // The tick cadence bounds how quickly retirement follows the anchors; never poll faster than once a second.
            int periodMs = Math.Max(1000, WatershedsConfigAccess.WAVEFRONT_RETIREMENT_PERIOD_MS);
            // Both the initial delay and the interval use the clamped period, so a configured 250
            // ms becomes 1000 ms.
            tickListenerId = api.Event.RegisterGameTickListener(OnTick, periodMs, periodMs);
        }

        public void Dispose()
        {
            // Set before unregistering so that a pass already running on the pool stops at its
            // next cache check.
            stopped = true;
            if (tickListenerId != 0)
            {
                // Failures while unregistering are swallowed, so Dispose never throws from here.
                try { api?.Event?.UnregisterGameTickListener(tickListenerId); } catch { }
                tickListenerId = 0;
            }
        }

        private void OnTick(float dt)
        {
            if (stopped) return;
            if (!Enabled) return;

            // A single-flight guard so a slow pass never overlaps the next one.
            if (Interlocked.Exchange(ref passRunning, 1) == 1) return;

            // Retirement takes the caches' locks, so run the pass on the thread pool: waiting on a lock
            // then cannot stall the server game tick.
            Task.Run(() =>
            {
                try
                {
                    // The task is never awaited, so a failure shows up only as the logged warning
                    // below.
                    RunPass();
                }
                catch (Exception ex)
                {
                    try { api?.Logger?.Warning("[Watersheds] Retiring chunks behind the frontier failed: " + ex.Message); } catch { }
                }
                finally
                {
                    // Cleared in finally so that a failed pass does not block every later tick.
                    Interlocked.Exchange(ref passRunning, 0);
                }
            });
        }

        private void RunPass()
        {
            IWavefrontBand band = resolveBand();
            if (band == null) return;

            // While there are live anchors, keep caches centred on them. Otherwise retire everything
            // once the world has been idle long enough.
            if (band.HasLiveAnchors)
            {
                // With live anchors the idle check is skipped entirely, however long it has been
                // since the last request.
                RetireBehindBand(band);
                return;
            }

            RetireIfIdleLongEnough(band);
        }

        /// <summary>
        /// Retires cached chunks outside the retention band, then stream maps whose footprint lies
        /// outside it, each within its per-pass budget.
        /// </summary>
        private void RetireBehindBand(IWavefrontBand band)
        {
            int budget = MaxChunksRetiredPerPass;
            foreach (IRetirableChunkCache cache in chunkCaches)
            {
                if (stopped || budget <= 0) break;
                ChunkScale scale = cache.Scale;
                // RetireWhere returns how many entries it retired, and the remaining budget
                // carries over to the next cache; if this cache retires 8000, the following one
                // gets 192. Once the budget reaches zero, later caches wait for the next pass.
                budget -= cache.RetireWhere(
                    coordinate => !band.IsWithinRetentionBand(coordinate.Item1, coordinate.Item2, scale, 0),
                    budget, ChunkDropReason.WavefrontPassed);
            }

            int mapBudget = MaxStreamMapsRetiredPerPass;
            foreach (IRetirableStreamMapCache cache in streamMapCaches)
            {
                if (stopped || mapBudget <= 0) return;
                ChunkScale scale = cache.MapScale;
                // A stream map covers more than its drain coordinate, so the band is widened by the
                // map's span in massive chunks.
                int mapSpan = StreamMapSpanInMassiveChunks(scale);
                // Here the margin passed to IsWithinRetentionBand is the map span, unlike the zero
                // margin used for chunks.
                int retired = cache.RetireWhere(
                    coordinate => !band.IsWithinRetentionBand(coordinate.Item1, coordinate.Item2, scale, mapSpan),
                    mapBudget);
                mapBudget -= retired;
                // Only stream map retirements are recorded with the profiler, and only when at
                // least one was retired.
                if (retired > 0) GlobalMemoryCacheProfiler.RecordStreamMapRetires(scale, retired);
            }
        }

        /// <summary>
        /// Once no request has arrived for the configured idle timeout, retires the chunk caches and
        /// the stream map caches without regard to position, each within its per-pass budget.
        /// </summary>
        private void RetireIfIdleLongEnough(IWavefrontBand band)
        {
            int timeoutMs = WatershedsConfigAccess.IDLE_FLUSH_AFTER_MS;
            // A zero or negative timeout turns the idle flush off.
            if (timeoutMs <= 0) return;

            long idleMs = band.MillisecondsSinceLastRequest;
            // With a 60000 ms timeout, 59999 ms of idleness retires nothing, while 60000 ms starts
            // the flush.
            if (idleMs < timeoutMs) return;

            int chunkBudget = MaxChunksRetiredPerPass;
            foreach (IRetirableChunkCache cache in chunkCaches)
            {
                if (stopped || chunkBudget <= 0) break;
                // The budget is spent across caches in array order, so the last caches may only be
                // flushed on later passes.
                chunkBudget -= cache.RetireWhere(null, chunkBudget, ChunkDropReason.Idle);
            }

            int mapBudget = MaxStreamMapsRetiredPerPass;
            foreach (IRetirableStreamMapCache cache in streamMapCaches)
            {
                if (stopped || mapBudget <= 0) return;
                int retired = cache.RetireWhere(null, mapBudget);
                mapBudget -= retired;
                if (retired > 0) GlobalMemoryCacheProfiler.RecordStreamMapRetires(cache.MapScale, retired);
            }
        }

        /// <summary>
        /// The side of a stream map (stream length x size multiplier, in chunks of its scale), converted
        /// to small chunks and covered by whole massive chunks.
        /// </summary>
        private static int StreamMapSpanInMassiveChunks(ChunkScale scale)
        {
            int sideInScaleChunks = WatershedsConfigAccess.MAX_STREAM_LENGTH
                * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER;
            int sideInSmallChunks = sideInScaleChunks * scale.SmallChunksPerAxis();
            // Ceiling division by MassiveChunkSmallChunksPerAxis. With a stream length of 3, a
            // multiplier of 2 and 2 small chunks per axis, 3*2*2 = 12 small chunks gives (12+3)/4
            // = 3 massive chunks, and 13 small chunks would give 4.
            return (sideInSmallChunks + MassiveChunkSmallChunksPerAxis - 1) / MassiveChunkSmallChunksPerAxis;
        }
    }
}
