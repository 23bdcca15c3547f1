/*
 * Sums the managed bytes reported by registered caches, compares the sum with one fixed budget,
 * and splits any overrun among the caches in proportion to their share of the total. Registration
 * copies the contributor list into an array under a lock, so the sums read that array without
 * taking the lock.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen.Storage;

/// <summary>
/// One shared byte budget that every registered chunk cache draws from. Sharing it is what keeps the
/// advertised cap honest, because a per-cache budget multiplied by the number of holders is not a cap at all.
/// Sizes are measured in managed bytes as reported by the contributors.
/// </summary>
internal sealed class ChunkResidencyPool
{
    private readonly List<Func<long>> contributors = new();
    private readonly object gate = new();
    /// <summary>
    /// Replaced as a whole on each registration, so a reader iterates a fixed array while a new
    /// contributor is added.
    /// </summary>
    private volatile Func<long>[] snapshot = Array.Empty<Func<long>>();

    public ChunkResidencyPool(long budgetBytes)
    {
        // The budget is at least 1 byte.
        BudgetBytes = Math.Max(1L, budgetBytes);
    }

    public long BudgetBytes { get; }

    /// <summary>
    /// Registers a function reporting one contributor's measured bytes. Called by each cache as it is constructed.
    /// </summary>
    public void AddContributor(Func<long> measuredBytes)
    {
        if (measuredBytes is null)
            return;

        lock (gate)
        {
            contributors.Add(measuredBytes);
            snapshot = contributors.ToArray();
        }
    }

    /// <summary>
    /// The sum of all contributors' measured bytes, never below zero.
    /// </summary>
    public long TotalBytes
    {
        get
        {
            long total = 0;
            var fns = snapshot;
            for (int i = 0; i < fns.Length; i++)
            {
                try
                {
                    // Each read calls every contributor afresh, so two reads in one method may see
                    // different totals.
                    total += fns[i]();
                }
                catch
                {
                    /* A failing contributor must not poison the caller. */
                }
            }

            // Clamped so negative reports cannot make the total negative.
            return Math.Max(0L, total);
        }
    }

    public bool IsOverBudget => TotalBytes > BudgetBytes;

    public long OverBudgetBytes => Math.Max(0L, TotalBytes - BudgetBytes);

    /// <summary>
    /// The managed size a cache should aim for to bring the pool back under budget, given the cache's own size. A
    /// cache is never asked to go below zero, and when the pool is not over budget the cache is left alone.
    /// </summary>
    public long TargetFor(long myBytes)
    {
        // Budget 100 MB, total 120 MB and my 60 MB give an overrun of 20 MB; half is mine, so the
        // target is 50 MB.
        long over = OverBudgetBytes;
        if (over <= 0 || myBytes <= 0)
            return Math.Max(0L, myBytes);

        long total = TotalBytes;
        if (total <= 0)
            return myBytes;

        /* The caches own distinct chunks, so a cache owes roughly its share of the overrun. */
        return Math.Max(0L, myBytes - (long)(over * (myBytes / (double)total)));
    }

    /// <summary>
    /// This cache's share of the whole budget, for display and attribution rather than for decisions.
    /// </summary>
    public long ShareOfBudget(long myBytes)
    {
        long total = TotalBytes;
        if (total <= 0 || myBytes <= 0)
            return BudgetBytes / 3;
        // Budget 100 MB with my 30 MB of a 120 MB total gives a 25 MB share.
        return (long)(BudgetBytes * (myBytes / (double)total));
    }
}
