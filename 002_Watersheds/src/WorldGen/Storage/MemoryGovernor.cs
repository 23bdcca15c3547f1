/*
 * Tracks every memory-limited cache registered with it and sums the bytes they hold. On request it
 * frees memory by shrinking the caches in registration order until the asked amount is met.
 * Register copies the list into a new array under a lock. Readers take that array without locking,
 * so measuring, shedding and reporting never see a half-updated list. TryShed also keeps running
 * totals of what was asked and freed, which Shedding exposes and BuildReport prints along with the
 * budget and each cache's figures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Watersheds.Config;
using Watersheds.Profiling;

namespace Watersheds.WorldGen.Storage
{
    public sealed class MemoryGovernor
    {
        private long shedRequests;

        private long shedBytesAsked;

        private long shedBytesFreed;

        /// <summary>
        /// The sum, across all requests, of the bytes held when each request was made; divided by
        /// Requests it gives the average held.
        /// </summary>
        private long shedHeldAtAsk;

        /// <summary>
        /// Counts requests that asked for as much as, or more than, everything held at that moment.
        /// </summary>
        private long shedAsksBiggerThanEverythingHeld;

        private readonly List<IMemoryGovernedCache> clientsInShedOrder = new List<IMemoryGovernedCache>();

        private readonly object registrationGate = new object();

        /// <summary>
        /// Volatile so that readers see the newest array Register has published.
        /// </summary>
        private volatile IMemoryGovernedCache[] clients = Array.Empty<IMemoryGovernedCache>();

        public MemoryGovernor(CalculatedCacheSizes budget)
        {
            Budget = budget;
        }

        public CalculatedCacheSizes Budget { get; }

        public void Register(IMemoryGovernedCache client)
        {
            // Null is ignored. Registering the same cache twice puts it in the order twice.
            if (client == null) return;
            lock (registrationGate)
            {
                clientsInShedOrder.Add(client);
                // Registration order is the shed order.
                clients = clientsInShedOrder.ToArray();
            }
        }

        public long MeasuredBytes
        {
            get
            {
                long total = 0;
                IMemoryGovernedCache[] snapshot = clients;
                for (int i = 0; i < snapshot.Length; i++)
                    total += SafeMeasure(snapshot[i]);
                return total;
            }
        }

        public long TryShed(long bytesWanted)
        {
            if (bytesWanted <= 0) return 0;
            long remaining = bytesWanted;
            long freed = 0;
            IMemoryGovernedCache[] snapshot = clients;
            // Sampled before any shedding so the statistics describe the state the request found.
            long heldAtAsk = MeasuredBytes;
            Interlocked.Increment(ref shedRequests);
            Interlocked.Add(ref shedBytesAsked, bytesWanted);
            Interlocked.Add(ref shedHeldAtAsk, heldAtAsk);
            if (bytesWanted >= heldAtAsk)
                Interlocked.Increment(ref shedAsksBiggerThanEverythingHeld);
            // The loop stops early once the request is met.
            for (int i = 0; i < snapshot.Length && remaining > 0; i++)
            {
                IMemoryGovernedCache cache = snapshot[i];
                try
                {
                    long before = cache.MeasuredBytes;
                    if (before <= 0) continue;
                    // Each cache is asked to shrink only by what is still wanted. With 50 MB still
                    // wanted and a cache holding 80 MB, the target is 30 MB. With 200 MB wanted
                    // the target is 0, which empties that cache, and the remaining 120 MB rolls on
                    // to the next one.
                    long target = Math.Max(0L, before - remaining);
                    long reclaimed = cache.ShedTo(target);
                    // Only positive reclaims count, so a cache that freed nothing or reported a
                    // negative figure leaves remaining unchanged.
                    if (reclaimed <= 0) continue;
                    freed += reclaimed;
                    remaining -= reclaimed;
                }
                catch
                {
                }
            }
            Interlocked.Add(ref shedBytesFreed, freed);
            return freed;
        }

        public ShedActivity Shedding => new ShedActivity
        {
            Requests = Interlocked.Read(ref shedRequests),
            BytesAsked = Interlocked.Read(ref shedBytesAsked),
            BytesFreed = Interlocked.Read(ref shedBytesFreed),
            HeldAtAskBytes = Interlocked.Read(ref shedHeldAtAsk),
            AsksBiggerThanEverythingHeld = Interlocked.Read(ref shedAsksBiggerThanEverythingHeld)
        };

        /// <summary>
        /// Never negative: held bytes under the budget give 0.
        /// </summary>
        public long OverBudgetBytes => Math.Max(0L, MeasuredBytes - Budget.MemoryBudgetBytes);

        public string BuildReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Memory budget:");
            sb.AppendLine("--------------");
            sb.AppendLine($"  Whole budget:              {ToMiB(Budget.MemoryBudgetBytes),8:F1} MiB of {Budget.AvailableMemoryMB:N0} MiB available to the process");
            sb.AppendLine($"  Held by watershed caches:  {ToMiB(MeasuredBytes),8:F1} MiB");
            sb.AppendLine();
            sb.AppendLine("  cache                       held MiB    budget MiB   entries   detail");
            sb.AppendLine("  --------------------------  ----------  ----------   -------   ------");
            // Iterates the published array, so rows appear in shed order.
            foreach (IMemoryGovernedCache cache in clients)
            {
                try
                {
                    sb.AppendLine($"  {cache.Name,-26}  {ToMiB(cache.MeasuredBytes),10:F1}  {ToMiB(cache.BudgetBytes),10:F1}   {cache.EntryCount,7:N0}   {cache.ReportDetail}");
                }
                catch
                {
                    // A cache whose figures throw still gets a row, marked unavailable.
                    sb.AppendLine($"  {cache.Name,-26}  (unavailable)");
                }
            }
            sb.AppendLine();
            sb.AppendLine("  (shed order is top to bottom: whatever is cheapest to build again goes first, massive stream maps last)");
            return sb.ToString();
        }

        private static long SafeMeasure(IMemoryGovernedCache client)
        {
            try
            {
                return client.MeasuredBytes;
            }
            catch
            {
                return 0;
            }
        }

        private static double ToMiB(long bytes) => bytes / 1_048_576.0;
    }

    public readonly struct ShedActivity
    {
        public long Requests { get; init; }
        public long BytesAsked { get; init; }
        public long BytesFreed { get; init; }
        public long HeldAtAskBytes { get; init; }
        public long AsksBiggerThanEverythingHeld { get; init; }
        /// <summary>
        /// Both averages are 0 when there were no requests, which avoids dividing by zero; integer
        /// division drops the remainder.
        /// </summary>
        public long AverageAskedBytes => Requests <= 0 ? 0 : BytesAsked / Requests;
        public long AverageHeldBytes => Requests <= 0 ? 0 : HeldAtAskBytes / Requests;
    }
}
