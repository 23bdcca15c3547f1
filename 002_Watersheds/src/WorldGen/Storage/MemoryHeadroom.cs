/*
 * Reads the total and in-use memory that the .NET GC reports and turns them into free bytes and
 * two warning floors, tight and critical. Each floor is the configured number of megabytes, capped
 * at a share of the machine: 15% for tight and 8% for critical. That keeps a small machine from
 * being held to a headroom larger than it can spare. Callers compare free bytes against the floors
 * through the returned reading.
 */
using System;

using Watersheds.Config;

namespace Watersheds.WorldGen.Storage
{
    public static class MemoryHeadroom
    {
        private const double MaxTightShareOfMachine = 0.15;
        private const double MaxCriticalShareOfMachine = 0.08;

        public static long TotalBytes => Read().TotalBytes;

        public static long FreeBytes => Read().FreeBytes;

        public static long TightFloorBytes => FloorBytes(WatershedsConfigAccess.MEMORY_TIGHT_HEADROOM_MB, MaxTightShareOfMachine);

        public static long CriticalFloorBytes => FloorBytes(WatershedsConfigAccess.MEMORY_CRITICAL_HEADROOM_MB, MaxCriticalShareOfMachine);

        public static MemoryHeadroomReading Read()
        {
            long total = 0;
            long commitedAndBookedMemoryOnTheMachine = 0;
            try
            {
                GCMemoryInfo info = GC.GetGCMemoryInfo();
                total = info.TotalAvailableMemoryBytes;
                commitedAndBookedMemoryOnTheMachine = info.MemoryLoadBytes;
            }
            catch { }
            // An unknown total of 0 gives long.MaxValue free bytes, so the reading is never tight
            // or critical. Otherwise a load above the total clamps free bytes at 0.
            long free = total > 0 ? Math.Max(0, total - commitedAndBookedMemoryOnTheMachine) : long.MaxValue;
            return new MemoryHeadroomReading
            {
                TotalBytes = total,
                FreeBytes = free,
                TightFloorBytes = FloorBytes(WatershedsConfigAccess.MEMORY_TIGHT_HEADROOM_MB, MaxTightShareOfMachine, total),
                CriticalFloorBytes = FloorBytes(WatershedsConfigAccess.MEMORY_CRITICAL_HEADROOM_MB, MaxCriticalShareOfMachine, total)
            };
        }

        private static long FloorBytes(int configuredMB, double maxShareOfMachine)
        {
            return FloorBytes(configuredMB, maxShareOfMachine, TotalOrZero());
        }

        private static long FloorBytes(int configuredMB, double maxShareOfMachine, long totalBytes)
        {
            // A negative setting counts as 0. Example: with 1024 MB configured for tight on 8 GiB
            // total, the cap is 0.15 × 8 GiB, about 1.2 GiB, so the floor is 1 GiB. On 4 GiB the
            // cap of 0.6 GiB is lower and wins.
            long configured = Math.Max(0, configuredMB) * 1024L * 1024L;
            if (totalBytes <= 0)
                return configured;
            return Math.Min(configured, (long)(totalBytes * maxShareOfMachine));
        }

        private static long TotalOrZero()
        {
            try
            {
                GCMemoryInfo info = GC.GetGCMemoryInfo();
                return info.TotalAvailableMemoryBytes;
            }
            catch
            {
                return 0;
            }
        }
    }

    public readonly struct MemoryHeadroomReading
    {
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        public long TightFloorBytes { get; init; }
        public long CriticalFloorBytes { get; init; }

        /// <summary>
        /// Free bytes equal to the floor already count as tight. Critical implies tight whenever
        /// the critical floor is at or below the tight floor.
        /// </summary>
        public bool IsTight => FreeBytes <= TightFloorBytes;
        public bool IsCritical => FreeBytes <= CriticalFloorBytes;

        /// <summary>
        /// Returns 0 when the total is unknown, even though free bytes are then long.MaxValue.
        /// </summary>
        public double FreeShareOfMachine => TotalBytes <= 0 ? 0 : (double)FreeBytes / TotalBytes;
    }
}
