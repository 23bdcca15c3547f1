/*
 * Decides how hard world generation should hold back. It combines the machine's memory headroom
 * with a report of how far the chunk caches run over capacity, and turns them into one of three
 * pressure levels. The level is measured once at construction. After that it is re-measured at
 * most every two seconds, lazily, whenever Level is read, so threads share a cached value.
 * SkipPrewarming and LimitWorkersTakingNewWork turn the level into throttling decisions, and both
 * are gated by the config switch. A one-way working-set flag forces both on once it is raised, and
 * every new level is recorded with the profiler.
 */
using System;
using System.Threading;
using Vintagestory.API.Common;
using Watersheds.Config;
using Watersheds.Profiling;

namespace Watersheds.WorldGen.Storage
{
    public readonly struct ChunkCacheFillReport
    {
        public bool AnyOverCapacity { get; init; }
        public double WorstOverCapacityRatio { get; init; }
    }

    public sealed class GenerationPressureMonitor
    {
        private static readonly long RefreshIntervalTicks = TimeSpan.FromSeconds(2).Ticks;

        /// <summary>
        /// A worst over-capacity ratio strictly above 0.10 makes Measure return Critical even when
        /// memory headroom is fine. A ratio of exactly 0.10 only gives Tight, and only if
        /// AnyOverCapacity is set.
        /// </summary>
        private const double CriticalOverCapacityRatio = 0.10;

        private readonly Func<ChunkCacheFillReport> readChunkCacheFill;
        private readonly ILogger logger;

        private long lastRefreshTicks;
        private int level;
        /// <summary>
        /// Stores the load ratio as the raw bits of a double, so Interlocked can write and read it
        /// atomically as a long.
        /// </summary>
        private long lastLoadRatioBits;
        /// <summary>
        /// Nothing in this class ever clears the flag once it is set.
        /// </summary>
        private volatile bool workingSetDoesNotFit;

        public GenerationPressureMonitor(Func<ChunkCacheFillReport> readChunkCacheFill,
            ILogger logger)
        {
            this.readChunkCacheFill = readChunkCacheFill;
            this.logger = logger;

            lastRefreshTicks = DateTime.UtcNow.Ticks;
            level = (int)Measure();
            GlobalMemoryCacheProfiler.RecordPressureLevel((GenerationPressureLevel)level);
        }

        public GenerationPressureLevel Level
        {
            get
            {
                RefreshIfDue();
                return (GenerationPressureLevel)Volatile.Read(ref level);
            }
        }

        public bool SkipPrewarming
        {
            get
            {
                GenerationPressureLevel pressureLevel = Level;
                // Prewarming stops at any level above Comfortable, while LimitWorkersTakingNewWork
                // waits for Critical. Reading Level first also runs any refresh that is due.
                return BackpressureOn && (workingSetDoesNotFit || pressureLevel != GenerationPressureLevel.Comfortable);
            }
        }

        public bool LimitWorkersTakingNewWork
        {
            get
            {
                GenerationPressureLevel pressureLevel = Level;
                return BackpressureOn && (workingSetDoesNotFit || pressureLevel == GenerationPressureLevel.Critical);
            }
        }

        public bool WorkingSetDoesNotFit => workingSetDoesNotFit;

        public double LastLoadRatio => BitConverter.Int64BitsToDouble(Interlocked.Read(ref lastLoadRatioBits));

        private static bool BackpressureOn => WatershedsConfigAccess.SLOW_GENERATION_WHEN_MEMORY_IS_TIGHT;

        public void ReportWorkingSetDoesNotFit(string message)
        {
            // Only the first report reaches the profiler; later calls return at once.
            if (workingSetDoesNotFit)
                return;
            workingSetDoesNotFit = true;
            GlobalMemoryCacheProfiler.RecordWorkingSetDoesNotFit();
        }

        private void RefreshIfDue()
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Volatile.Read(ref lastRefreshTicks);
            if (now - last < RefreshIntervalTicks)
                return;
            // When several threads see that the interval has elapsed, only the one whose
            // compare-exchange swaps in its timestamp goes on to measure. The others return and
            // keep the cached level.
            if (Interlocked.CompareExchange(ref lastRefreshTicks, now, last) != last)
                return;

            GenerationPressureLevel previousLevel = (GenerationPressureLevel)Volatile.Read(ref level);
            // Records how many milliseconds the previous level was held before it is replaced.
            GlobalMemoryCacheProfiler.RecordPressureWindow(previousLevel, (now - last) / TimeSpan.TicksPerMillisecond);

            GenerationPressureLevel newLevel = Measure();
            Interlocked.Exchange(ref level, (int)newLevel);
            GlobalMemoryCacheProfiler.RecordPressureLevel(newLevel);
        }

        private GenerationPressureLevel Measure()
        {
            ChunkCacheFillReport fill = ReadCacheFill();
            MemoryHeadroomReading headroom = MemoryHeadroom.Read();

            // The load ratio is one minus the free share. When total memory is unknown,
            // FreeShareOfMachine is 0, so 1 is stored.
            Interlocked.Exchange(ref lastLoadRatioBits, BitConverter.DoubleToInt64Bits(1 - headroom.FreeShareOfMachine));

            // Critical is tested before Tight so that the worse level wins when both apply.
            if (headroom.IsCritical || fill.WorstOverCapacityRatio > CriticalOverCapacityRatio)
                return GenerationPressureLevel.Critical;

            if (headroom.IsTight || fill.AnyOverCapacity)
                return GenerationPressureLevel.Tight;

            return GenerationPressureLevel.Comfortable;
        }

        private ChunkCacheFillReport ReadCacheFill()
        {
            try
            {
                // A null delegate, or one that throws, yields the default report: nothing over
                // capacity and a ratio of 0. Memory headroom alone then sets the level.
                return readChunkCacheFill?.Invoke() ?? default;
            }
            catch
            {
                return default;
            }
        }
    }
}
