/*
 * Routes work items to per-coordinate work regions and lets worker threads find a region to work
 * on. Every region ever created stays in _regions until Clear. _activeRegions holds those that
 * took work and is the set that workers scan. Push and PushToBack create a region on demand and
 * mark it active when it accepts the item. FindActiveRegionWithWorkDistributed claims a thread
 * slot in a region with queued work and retires regions it finds empty; a later push restores
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkRegions;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public class WorkRegionManager
{
    /// <summary>
    /// Marked volatile so a callback set on one thread is seen by threads calling Push; only Push
    /// invokes it.
    /// </summary>
    private volatile Action? _onWorkAdded;

    public void SetWorkAddedCallback(Action callback)
    {
        _onWorkAdded = callback;
    }

    public WorkRegion GetOrCreateRegion(int regionX, int regionZ)
    {
        // Concurrent callers for the same coordinates all get the one stored region. GetOrAdd may
        // run the factory more than once, but only one instance is kept.
        return _regions.GetOrAdd(
            (regionX, regionZ),
            key => new WorkRegion(key.Item1, key.Item2)
        );
    }

    public WorkRegion? TryGetRegion(int regionX, int regionZ)
    {
        if (_regions.TryGetValue((regionX, regionZ), out WorkRegion? region))
        {
            return region;
        }

        return null;
    }

    public void Push(WorkItem item)
    {
        (int regionX, int regionZ) = WorkRegion.GetRegionForWorkItem(item);
        WorkRegion region = GetOrCreateRegion(regionX, regionZ);

        // A refused push neither marks the region active nor fires the callback.
        if (region.TryPush(item))
        {
            _activeRegions.TryAdd((regionX, regionZ), region);

            try
            {
                // ObjectDisposedException from the callback is swallowed, so a callback that
                // touches a disposed object cannot make the push fail.
                _onWorkAdded?.Invoke();
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Same as Push, but never fires the work-added callback, so idle workers are not woken by it.
    /// </summary>
    public void PushToBack(WorkItem item)
    {
        (int regionX, int regionZ) = WorkRegion.GetRegionForWorkItem(item);
        WorkRegion region = GetOrCreateRegion(regionX, regionZ);

        if (region.TryPushToBack(item))
        {
            _activeRegions.TryAdd((regionX, regionZ), region);
        }
    }

    public IEnumerable<WorkRegion> GetAllRegions()
    {
        return _regions.Values;
    }

    /// <summary>
    /// Sums every region, active or not; the counts are approximate and may change while the loop
    /// runs.
    /// </summary>
    public int GetTotalApproximateCount()
    {
        int total = 0;

        foreach (WorkRegion region in _regions.Values)
        {
            total += region.ApproximateCount;
        }

        return total;
    }

    /// <summary>
    /// Demand means queued work or running threads in the active entry, or running threads in any
    /// region. So a retired region that is still being worked on counts as active.
    /// </summary>
    public bool IsRegionDemandActive(int regionX, int regionZ)
    {
        if (
            _activeRegions.TryGetValue((regionX, regionZ), out WorkRegion? active)
            && (active.ApproximateCount > 0 || active.ActiveThreadCount > 0)
        )
        {
            return true;
        }

        return _regions.TryGetValue((regionX, regionZ), out WorkRegion? created)
            && created.ActiveThreadCount > 0;
    }

    /// <summary>
    /// Looks only at the active set; a region with queued work that is not in that set is not seen.
    /// </summary>
    public bool HasAnyWork()
    {
        foreach (WorkRegion region in _activeRegions.Values)
        {
            if (region.ApproximateCount > 0)
            {
                return true;
            }
        }

        return false;
    }

    private readonly ConcurrentDictionary<(int, int), WorkRegion> _regions = new();
    private readonly ConcurrentDictionary<(int, int), WorkRegion> _activeRegions = new();

    public bool ContainsWorkItem(WorkItem item)
    {
        (int regionX, int regionZ) = WorkRegion.GetRegionForWorkItem(item);
        WorkRegion? region = TryGetRegion(regionX, regionZ);

        if (region == null)
        {
            return false;
        }

        return region.Contains(item);
    }

    /// <summary>
    /// Returns one ready active region and claims one of its thread slots. Empty regions met during the scan
    /// are retired from the active set.
    /// </summary>
    public WorkRegion? FindActiveRegionWithWorkDistributed()
    {
        int regionsScanned = 0;
        int regionsCleanedUp = 0;

        // Thread ids modulo 4 give lanes 0 to 3. A lane-2 thread passes over the first two regions
        // that have work, so threads scanning the same set tend to land on different regions.
        int lane = Environment.CurrentManagedThreadId % 4;
        int skippedForDiversity = 0;

        foreach (WorkRegion region in _activeRegions.Values)
        {
            regionsScanned++;

            if (region.ApproximateCount > 0)
            {
                if (skippedForDiversity < lane)
                {
                    skippedForDiversity++;
                    continue;
                }

                // A region whose thread slots are all taken is passed over and does not count as a
                // diversity skip.
                if (!region.TryClaimThreadSlot())
                {
                    continue;
                }

                RecordRegionScanCounters(regionsScanned, regionsCleanedUp);
                return region;
            }

            // Regions seen empty in this first pass are retired from the active set, whatever the
            // lane.
            if (TryRetireEmptyRegion(region))
            {
                regionsCleanedUp++;
            }
        }

        // Diversity must not strand independent active work; return to plain first-with-capacity
        // selection when the lane skipping found nothing.
        if (lane > 0)
        {
            // This pass neither skips nor retires. Lane 0 never needs it, because its first pass
            // already tried every region.
            foreach (WorkRegion region in _activeRegions.Values)
            {
                regionsScanned++;

                if (region.ApproximateCount > 0 && region.TryClaimThreadSlot())
                {
                    RecordRegionScanCounters(regionsScanned, regionsCleanedUp);
                    return region;
                }
            }
        }

        RecordRegionScanCounters(regionsScanned, regionsCleanedUp);
        RecordWhyNoRegionWasFound();
        return null;
    }

    private static void RecordRegionScanCounters(int regionsScanned, int regionsCleanedUp)
    {
    }

    /// <summary>
    /// Atomically removes an empty region's identity once, then revalidates the retained count against stale
    /// empty observations. A region that received Push() is restored as the identity's only entry; already
    /// claimed workers keep their direct reference while pollers temporarily miss that snapshot region.
    /// </summary>
    private bool TryRetireEmptyRegion(WorkRegion region)
    {
        if (region.ApproximateCount != 0)
        {
            return false;
        }

        // Only the caller whose removal succeeds retires the region, so concurrent cleanup attempts cannot
        // retire it twice.
        if (!_activeRegions.TryRemove((region.RegionX, region.RegionZ), out _))
        {
            return false;
        }

        // A Push racing the empty observation increments the retained region's ApproximateCount. Put that exact
        // region back as the identity owner; Push's later GetOrCreate sees it through either snapshot.
        if (region.ApproximateCount > 0)
        {
            _activeRegions.TryAdd((region.RegionX, region.RegionZ), region);
            return false;
        }

        // Only this path reports a retirement, and the region stays in _regions for later pushes.
        return true;
    }

    /// <summary>
    /// After FindActiveRegionWithWorkDistributed returns null, classifies why: no active regions, no region
    /// with ApproximateCount&gt;0, or regions with work whose thread slots are not all claimed.
    /// </summary>
    private void RecordWhyNoRegionWasFound()
    {
        if (_activeRegions.IsEmpty)
        {
            return;
        }

        bool sawRegionWithWork = false;
        bool sawUnclaimedWork = false;

        foreach (WorkRegion region in _activeRegions.Values)
        {
            if (region.ApproximateCount <= 0)
            {
                continue;
            }

            sawRegionWithWork = true;

            if (region.ActiveThreadCount < 3)
            {
                sawUnclaimedWork = true;
                break;
            }
        }

        if (sawRegionWithWork)
        {
        }
    }

    public void Clear()
    {
        // Clears the active set before the full set. Workers keep any region references they
        // already hold, and the work-added callback is left in place.
        _activeRegions.Clear();
        _regions.Clear();
    }
}
