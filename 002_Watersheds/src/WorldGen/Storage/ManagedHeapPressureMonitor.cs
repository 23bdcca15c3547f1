/*
 * Watches for memory running out by hooking every gen-2 garbage collection. When headroom reads
 * critical, it asks the memory governor to shed a quarter of what the registered caches hold. The
 * hook is a finalizable object that re-registers itself each time it is finalized, so the check
 * repeats until Dispose sets stopped. Shedding runs on a thread-pool task, at most one at a time
 * and at most once every twenty seconds. Other threads read the trigger count, the bytes shed and
 * the last load through Interlocked.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;

namespace Watersheds.WorldGen.Storage
{
    public sealed class ManagedHeapPressureMonitor : IDisposable
    {
        private static readonly long ReliefThrottleTicks = TimeSpan.FromSeconds(20).Ticks;

        private const double ReliefFractionOfHeldBytes = 0.25;

        private MemoryGovernor governor;

        private static bool IsMemoryNearlyFull(out MemoryHeadroomReading headroom)
        {
            headroom = MemoryHeadroom.Read();
            return headroom.IsCritical;
        }

        private volatile bool stopped;

        private long lastReliefTicks;
        /// <summary>
        /// 1 while a shed task is in flight and 0 otherwise; it is claimed and released with
        /// Interlocked.Exchange.
        /// </summary>
        private int reliefRunning;

        private long triggerCount;
        private long bytesShed;
        private long lastLoadRatioBits;
        private long lastTriggerTicks;

        public long TriggerCount => Interlocked.Read(ref triggerCount);

        public long BytesShed => Interlocked.Read(ref bytesShed);

        public double LastLoadRatio => BitConverter.Int64BitsToDouble(Interlocked.Read(ref lastLoadRatioBits));

        public DateTime LastTriggerUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref lastTriggerTicks);
                // Zero means nothing has triggered yet, which is reported as DateTime.MinValue.
                return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        public ManagedHeapPressureMonitor(MemoryGovernor governor, Vintagestory.API.Common.ILogger logger = null)
        {
            this.governor = governor;
        }

        public void Start()
        {
            // Nothing holds on to the new object, so its finalizer runs once a collection finds it
            // unreachable. After re-registering it ages into gen 2, so it fires again after later
            // gen-2 collections.
            Gen2GcCallback.Register(OnGen2Collected);
        }

        public void Dispose()
        {
            stopped = true;
        }

        private bool OnGen2Collected()
        {
            // Returning false skips re-registration, which ends the hook after Dispose.
            if (stopped)
                return false;
            try
            {
                MemoryHeadroomReading headroom;
                if (!IsMemoryNearlyFull(out headroom))
                {
                    // The load ratio is refreshed on every collection, whether or not anything is
                    // shed.
                    Volatile.Write(ref lastLoadRatioBits, BitConverter.DoubleToInt64Bits(1 - headroom.FreeShareOfMachine));
                    return true;
                }

                Volatile.Write(ref lastLoadRatioBits, BitConverter.DoubleToInt64Bits(1 - headroom.FreeShareOfMachine));
                Interlocked.Increment(ref triggerCount);
                Volatile.Write(ref lastTriggerTicks, DateTime.UtcNow.Ticks);
                TryShedOffThread(headroom);
            }
            catch
            {
            }
            // Any failure above still returns true, so the hook stays armed.
            return true;
        }

        private void TryShedOffThread(MemoryHeadroomReading headroom)
        {
            if (governor == null)
                return;
            long now = DateTime.UtcNow.Ticks;
            // Within twenty seconds of the last relief start, for example fifteen seconds later,
            // nothing is shed.
            if (now - Interlocked.Read(ref lastReliefTicks) < ReliefThrottleTicks)
                return;
            // Exchange claims the running flag; if a task already holds it, this call leaves
            // without starting another.
            if (Interlocked.Exchange(ref reliefRunning, 1) == 1)
                return;
            Volatile.Write(ref lastReliefTicks, now);

            Task.Run(delegate
            {
                try
                {
                    // The budget is 25% of the bytes held right now: with 400 MiB held, the
                    // governor is asked to free 100 MiB.
                    long budget = (long)(governor.MeasuredBytes * ReliefFractionOfHeldBytes);
                    long freed = governor.TryShed(budget);
                    Interlocked.Add(ref bytesShed, freed);
                }
                catch
                {
                }
                finally
                {
                    // The flag is released in finally, so a throwing shed cannot leave it stuck at
                    // 1 and block all later relief.
                    Interlocked.Exchange(ref reliefRunning, 0);
                }
            });
        }

        private sealed class Gen2GcCallback : CriticalFinalizerObject
        {
            private readonly Func<bool> callback;

            private Gen2GcCallback(Func<bool> callback)
            {
                this.callback = callback;
            }

            public static void Register(Func<bool> callback)
            {
                new Gen2GcCallback(callback);
            }

            ~Gen2GcCallback()
            {
                // During process shutdown the callback is skipped and the object is not re-armed,
                // so the hook dies.
                if (Environment.HasShutdownStarted)
                    return;
                bool rearm;
                try
                {
                    rearm = callback();
                }
                catch
                {
                    // A throwing callback still keeps the hook alive.
                    rearm = true;
                }
                if (rearm)
                    GC.ReRegisterForFinalize(this);
            }
        }
    }
}
