/*
 * Holds one region's queued work items in per-level linked lists, each with its own lock and a
 * node tracker, so re-pushing an item moves it instead of duplicating it. Pops take from the
 * lowest non-empty level, found through a cached level that compare-exchange updates keep low,
 * with a locking scan as fallback. Separately, _waitingItems keeps items blocked on dependencies
 * with a remaining-count, and _dependencyWaiters maps a dependency's (chunkX, chunkZ, workUnit) to
 * waiter keys and each waiter's home region. NotifyDependencyComplete counts those waiters down in
 * their own regions and hands items reaching zero to the caller's push delegate. A claim/release
 * counter caps workers at MaxThreadsPerRegion, and granted emergency allowances admit extra
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkRegions
{
    /// <summary>
    /// Represents a 24x24 small chunk region.
    /// Thread-safe queue organized by TargetWorkUnit level.
    /// </summary>
    public class WorkRegion
    {
        /// <summary>
        /// Width and depth of a region in small chunks (24x24).
        /// </summary>
        public const int REGION_SIZE = 24;

        /// <summary>
        /// X coordinate of this region (in region coordinates, not small chunks).
        /// </summary>
        public readonly int RegionX;

        /// <summary>
        /// Z coordinate of this region (in region coordinates, not small chunks).
        /// </summary>
        public readonly int RegionZ;

        /// <summary>
        /// Internal work lists organized by TargetWorkUnit.
        /// Work is retrieved from the lowest work unit first, from the front of its list.
        /// LinkedList allows O(1) removal when work is moved between levels.
        /// </summary>
        private readonly LinkedList<WorkItem>[] _workLists;

        /// <summary>
        /// Dictionary to track LinkedListNode for each WorkItem for O(1) removal.
        /// Key: WorkItem, Value: the node containing that item in its work list.
        /// </summary>
        private readonly Dictionary<WorkItem, LinkedListNode<WorkItem>>[] _nodeTrackers;

        /// <summary>
        /// Number of threads currently holding a slot on this region.
        /// </summary>
        private int _activeThreadCount;

        /// <summary>
        /// Maximum number of threads allowed to work on this region simultaneously.
        /// </summary>
        public const int MaxThreadsPerRegion = 3;

        // 2147483647 is int.MaxValue, indicating "unknown" / uncomputed state for _earliestWorkUnit.
        private const int EARLIEST_UNKNOWN = int.MaxValue;

        /// <summary>
        /// Extra slots granted through GrantEmergencySlot and not yet used. Each lets one
        /// TryClaimThreadSlot go past MaxThreadsPerRegion, and ReleaseThreadSlot zeroes the
        /// remainder when the active count falls to zero or below.
        /// </summary>
        private int _emergencySlotAllowance;

        /// <summary>
        /// Number of threads currently assigned to work on this region.
        /// </summary>
        public int ActiveThreadCount => Volatile.Read(ref _activeThreadCount);

        /// <summary>
        /// Approximate number of work items in this region.
        /// Tracks actual count of WorkItems added/removed from work lists.
        /// </summary>
        public int ApproximateCount => Volatile.Read(ref _approximateCount);
        /// <summary>
        /// Raised only when AddOrMoveItem inserts an item not already tracked, and lowered only by
        /// a successful TryPop. Moving an existing item leaves it unchanged, and items in
        /// _waitingItems are not counted.
        /// </summary>
        private int _approximateCount;

        /// <summary>
        /// Earliest work unit in this region, or int.MaxValue if the region has no work.
        /// The value is cached; when the cache is unknown the work lists are scanned.
        /// </summary>
        public int EarliestWorkUnit
        {
            get
            {
                // A known cached level is returned as-is, without checking that its list still
                // holds work; only an unknown cache leads to the locking scan.
                int cached = Volatile.Read(ref _earliestWorkUnit);
                if (cached != EARLIEST_UNKNOWN)
                {
                    return cached;
                }
                // The scan returns -1 for an empty region, which is mapped back to int.MaxValue so
                // callers see a single "no work" value.
                int computed = GetOrFindEarliestWorkUnit();
                if (computed >= 0)
                {
                    return computed;
                }
                return EARLIEST_UNKNOWN;
            }
        }

        /// <summary>
        /// Cached earliest work unit. Lowered on add when the item's level is lower than the cached value.
        /// </summary>
        private int _earliestWorkUnit = EARLIEST_UNKNOWN;

        /// <summary>
        /// Thread-safe dictionary of items waiting for dependencies to complete.
        /// Key: WorkItemKey, Value: WaitingItemInfo containing the item and remaining dependency count.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WaitingItemInfo> _waitingItems = new();

        /// <summary>
        /// Thread-safe dictionary mapping dependency keys to waiters.
        /// Key: (ChunkX, ChunkZ, WorkUnit) of a dependency.
        /// Value: Dictionary of waiter keys and their regions.
        /// Allows fast notification when a dependency completes.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int, int), System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WorkRegion>> _dependencyWaiters = new();

        /// <summary>
        /// Cached factory for the per-dependency waiter dictionaries, so GetOrAdd allocates
        /// no delegate per call.
        /// </summary>
        private static readonly Func<(int, int, int), System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WorkRegion>> CreateWaiterDictionary =
            _ => new System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WorkRegion>(concurrencyLevel: 1, capacity: 4);

        public WorkRegion(int regionX, int regionZ)
        {
            RegionX = regionX;
            RegionZ = regionZ;
            // There is one list, tracker and lock per level, indexed directly by TargetWorkUnit.
            // Every pushed item's TargetWorkUnit must therefore lie from 0 to
            // TOTAL_WORK_UNITS_COUNT - 1, or the array accesses throw.
            int totalLevels = WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT;
            _workLists = new LinkedList<WorkItem>[totalLevels];
            _nodeTrackers = new Dictionary<WorkItem, LinkedListNode<WorkItem>>[totalLevels];
            _listLocks = new object[totalLevels];
            for (int i = 0; i < totalLevels; i++)
            {
                _workLists[i] = new LinkedList<WorkItem>();
                _nodeTrackers[i] = new Dictionary<WorkItem, LinkedListNode<WorkItem>>();
                _listLocks[i] = new object();
            }

        }

        public override string ToString()
        {
            // Reading EarliestWorkUnit can lock and scan every level when the cache is unknown, so
            // building this string is not free.
            return $"WorkRegion[{RegionX},{RegionZ}] (Count={ApproximateCount}, Earliest={EarliestWorkUnit})";
        }

        #region Thread Slot Allocation

        /// <summary>
        /// Attempts to claim a worker-thread slot on this region without exceeding
        /// <see cref="MaxThreadsPerRegion"/>, or by consuming an emergency slot allowance.
        /// </summary>
        /// <returns>
        /// <c>true</c> if a slot was claimed — the caller becomes a worker on this region and MUST
        /// balance the call with <see cref="ReleaseThreadSlot"/>. Otherwise <c>false</c>.
        /// </returns>
        public bool TryClaimThreadSlot()
        {
            // Prefer a genuinely free slot.
            int observed = Volatile.Read(ref _activeThreadCount);
            // Compare-exchange loop: the increment lands only if no other thread changed the count
            // since it was read; otherwise it retries with the newer value. With the count at 2,
            // one claimant moves it to 3, and a racing claimant then sees 3, leaves the loop and
            // falls through to the emergency path.
            while (observed < MaxThreadsPerRegion)
            {
                int previous = Interlocked.CompareExchange(ref _activeThreadCount, observed + 1, observed);
                if (previous == observed)
                {
                    return true;
                }
                observed = previous;
            }

            // No free slot — use an emergency allowance if one was granted.
            if (TryConsumeEmergencySlotAllowance())
            {
                // An emergency claim pushes the count past the cap, for example from 3 to 4, and
                // is balanced by the same ReleaseThreadSlot as a normal claim.
                Interlocked.Increment(ref _activeThreadCount);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Releases a worker-thread slot previously claimed with <see cref="TryClaimThreadSlot"/>.
        /// </summary>
        public void ReleaseThreadSlot()
        {
            int result = Interlocked.Decrement(ref _activeThreadCount);
            if (result < 0)
            {
                // Defensive only — a balanced claim/release pair cannot drive the count below zero.
                Interlocked.CompareExchange(ref _activeThreadCount, 0, result);
            }
            // When the last claimant leaves, unused allowances are dropped, so a grant made while
            // the region was busy does not let a later group of workers exceed the cap.
            if (result <= 0)
            {
                // Last claimant gone: drop any unconsumed allowances.
                Interlocked.Exchange(ref _emergencySlotAllowance, 0);
            }


        }

        /// <summary>
        /// Number of unconsumed emergency slot allowances. Only for diagnostics.
        /// </summary>
        public int EmergencySlotAllowance => Volatile.Read(ref _emergencySlotAllowance);

        /// <summary>
        /// Grants one emergency slot allowance, letting one more thread claim a slot beyond
        /// <see cref="MaxThreadsPerRegion"/>.
        /// </summary>
        public void GrantEmergencySlot()
        {
            // No upper bound is kept; n grants admit up to n extra claimants until the active
            // count next drops to zero.
            Interlocked.Increment(ref _emergencySlotAllowance);
        }

        /// <summary>
        /// Atomically consumes one emergency slot allowance if any is available.
        /// </summary>
        private bool TryConsumeEmergencySlotAllowance()
        {
            // Decrements only while the value is positive. If two threads both read 1, only one
            // compare-exchange succeeds, and the other rereads 0 and returns false.
            int observed = Volatile.Read(ref _emergencySlotAllowance);
            while (observed > 0)
            {
                int previous = Interlocked.CompareExchange(ref _emergencySlotAllowance, observed - 1, observed);
                if (previous == observed)
                {
                    return true;
                }
                observed = previous;
            }
            return false;
        }
        #endregion

        #region Static Methods

        // Sharded locks for work lists (avoid all threads contending on a single lock).
        private readonly object[] _listLocks;


        /// <summary>
        /// Calculates which region a small chunk belongs to.
        /// </summary>
        public static (int regionX, int regionZ) GetRegionForSmallChunk(int smallChunkX, int smallChunkZ)
        {
            // Integer division by 24: small chunk (50, 10) lies in region (2, 0), since 48 to 71
            // map to 2 and 0 to 23 map to 0.
            int regionX = smallChunkX / REGION_SIZE;
            int regionZ = smallChunkZ / REGION_SIZE;
            return (regionX, regionZ);
        }

        /// <summary>
        /// Calculates which region a large chunk belongs to.
        /// </summary>
        public static (int regionX, int regionZ) GetRegionForLargeChunk(int largeChunkX, int largeChunkZ)
        {
            return GetRegionForChunk(largeChunkX, largeChunkZ, ChunkScale.Large);
        }

        /// <summary>
        /// Calculates which region a chunk at the given X,Z chunk coordinates (at any chunk scale) belongs to.
        /// </summary>
        public static (int regionX, int regionZ) GetRegionForChunk(int chunkX, int chunkZ, ChunkScale scale)
        {
            // Converts to small-chunk coordinates first. For a scale of 2 small chunks per axis,
            // chunk (30, 5) becomes small chunk (60, 10) and so region (2, 0).
            int sc = scale.SmallChunksPerAxis();
            return GetRegionForSmallChunk(chunkX * sc, chunkZ * sc);
        }

        /// <summary>
        /// Calculates which region a work item belongs to, based on its chunk coordinates and origin scale.
        /// </summary>
        public static (int regionX, int regionZ) GetRegionForWorkItem(WorkItem item)
        {
            // Uses the item's own Scale, so ChunkX and ChunkZ are read in that scale's units.
            return GetRegionForChunk(item.ChunkX, item.ChunkZ, item.Scale);
        }
        // Dictionary of items waiting for dependencies to complete.
        /// <summary>
        /// Checks if a work item is currently waiting for dependencies.
        /// </summary>
        public bool IsWaitingForDependencies(WorkItemKey key)
        {
            // Only this region's dictionary is checked, so an item waiting in another region
            // reports false here.
            return _waitingItems.ContainsKey(key);
        }

        /// <summary>
        /// Registers a work item as waiting for dependencies.
        /// </summary>
        public WaitingItemInfo RegisterWaitingItem(WorkItem item, int dependencyCount)
        {
            var key = new WorkItemKey(item);
            var waitingInfo = new WaitingItemInfo(item, dependencyCount);
            // TryAdd fails when the same key is already waiting. In that case null is returned and
            // the existing counter is left as it was, which tells the caller the item was already
            // registered.
            if (_waitingItems.TryAdd(key, waitingInfo))
            {
                return waitingInfo;
            }
            return null;

        }

        /// <summary>
        /// Registers a dependency relationship so the waiter can be notified when the dependency completes.
        /// </summary>
        public void RegisterDependencyWaiter(int dependencyChunkX, int dependencyChunkZ, int dependencyWorkUnit,
                                             WorkItemKey waiterKey, WorkRegion waiterRegion)
        {
            // waiterRegion is stored beside the key because the waiter's counter lives in that
            // region's _waitingItems, which need not be this region.
            var depKey = (dependencyChunkX, dependencyChunkZ, dependencyWorkUnit);

            // A concurrent prune can remove an emptied waiters dictionary from the map while waiters
            // are still being added. Under the same lock the prune holds while removing, verify the
            // dictionary is still the current one — if it was removed, retry with a fresh one so this
            // waiter's dependency is still tracked.
            while (true)
            {
                // The cached factory creates a small dictionary the first time this dependency
                // gets a waiter.
                var newWaiters = _dependencyWaiters.GetOrAdd(depKey, CreateWaiterDictionary);
                // This is the same dictionary instance TryPruneEmptyWaiterEntry locks before
                // removing it, so the check-and-add cannot interleave with a prune.
                lock (newWaiters)
                {
                    // If a prune removed this dictionary between GetOrAdd and the lock, the
                    // reference no longer matches. The loop then retries, and GetOrAdd creates a
                    // fresh dictionary that stays in the map.
                    if (_dependencyWaiters.TryGetValue(depKey, out var current) && ReferenceEquals(current, newWaiters))
                    {
                        // A waiter key already present is left alone, so one dependency holds at
                        // most one registration per waiter.
                        newWaiters.TryAdd(waiterKey, waiterRegion);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Notifies this region that a work item has completed its work.
        /// All waiters for this work item have their dependency counts decremented.
        /// Waiters whose counts reach 0 are moved to the queue for processing.
        /// </summary>
        public void NotifyDependencyComplete(int chunkX, int chunkZ, int completedWorkUnit, Action<WorkItem> pushAction)
        {
            var key = (chunkX, chunkZ, completedWorkUnit);

            // Nothing is waiting on this dependency.
            if (!_dependencyWaiters.TryGetValue(key, out var waiters))
            {
                // Completions are not remembered, so a waiter registered for this key after this
                // return is not counted down by this call.
                return;
            }

            // Process waiters whose dependency just completed.
            foreach (var item in waiters)
            {
                // Enumerating a ConcurrentDictionary while entries are removed does not throw;
                // entries added during the loop may or may not be visited.
                WorkItemKey waiterKey = item.Key;
                var waiterRegion = item.Value;

                // Look up the waiting item information in the waiter's own region.
                if (waiters.TryRemove(waiterKey,out _ ))
                { 
                    // Only the thread whose TryRemove of the registration succeeds gets here, so a
                    // concurrent notify or RemoveDependencyWaiter cannot count one registration
                    // down twice. If the waiter is already gone from its region, for example after
                    // ForceRemoveWaitingItem, the registration is dropped with no effect.
                    if (waiterRegion._waitingItems.TryGetValue(waiterKey, out var waitingInfo))
                    {
                        // Counts down atomically: an item waiting on 2 dependencies goes to 1 on
                        // the first completion and to 0 on the second, and only that second notify
                        // pushes it.
                        int remaining = Interlocked.Decrement(ref waitingInfo.RemainingDependencies);
                        // True exactly when this decrement reached zero.
                        bool allDependenciesMet = (remaining == 0);


                        // Move waiter to the queue once all dependencies are met.
                        if (allDependenciesMet && waiterRegion._waitingItems.TryRemove(waiterKey, out _))
                        {
                            // TryRemove lets only one thread push the item, even if
                            // TryDecrementWaitingItem reaches zero at the same moment; pushAction
                            // runs on the notifying thread.
                            pushAction(waitingInfo.Item);
                        }
                    }
                }
            }
            // The entry leaves the map only if every waiter was consumed and no new one arrived
            // meanwhile.
            TryPruneEmptyWaiterEntry(key, waiters);

        }


        /// <summary>
        /// Unregisters a dependency-waiter registration, so the dictionary does not leak entries
        /// for waiters that will never be notified. Safe if the entry was already removed by a
        /// concurrent <see cref="NotifyDependencyComplete"/>.
        /// </summary>
        public bool RemoveDependencyWaiter(int dependencyChunkX, int dependencyChunkZ, int dependencyWorkUnit, WorkItemKey waiterKey)
        {
            var depKey = (dependencyChunkX, dependencyChunkZ, dependencyWorkUnit);
            if (!_dependencyWaiters.TryGetValue(depKey, out var waiters))
            {
                // False when the dependency has no entry or this waiter was already removed, for
                // example by a notify; the waiter's counter is never changed here.
                return false;
            }
            var removed = waiters.TryRemove(waiterKey,out _);
            // Pruning is attempted even when nothing was removed, so an entry someone else emptied
            // is cleared too.
            TryPruneEmptyWaiterEntry(depKey, waiters);
            return removed;
        }



        /// <summary>
        /// Decrements the remaining dependency count of a waiting item by one. If that reaches zero,
        /// the item is removed from the waiting items and pushed to the queue.
        /// Returns false if the item is not waiting in this region.
        /// </summary>
        public bool TryDecrementWaitingItem(WorkItemKey waiterKey, Action<WorkItem> pushAction)
        {
            if (!_waitingItems.TryGetValue(waiterKey, out var waitingInfo))
            {
                return false; 
            }
            // Counts down without going through a dependency registration. It returns true
            // whenever the item was found, whether or not the count reached zero.
            int remaining = Interlocked.Decrement(ref waitingInfo.RemainingDependencies);
            bool allDependenciesMet = (remaining == 0);// Move waiter to the queue once all dependencies are met.

            // The same single-push guard as in NotifyDependencyComplete.
            if (allDependenciesMet && _waitingItems.TryRemove(waiterKey, out _))
            {
                pushAction(waitingInfo.Item);
            }
            return true;
        }

        /// <summary>
        /// Discards all waiting items and all dependency registrations of this region.
        /// </summary>
        public void ClearWaitingItems()
        {
            // Clears only this region's maps. Counters of waiters living in other regions but
            // registered here are untouched. Registrations for this region's waiters held in other
            // regions remain, and later notifies skip them because the _waitingItems lookup fails.
            _waitingItems.Clear();
            _dependencyWaiters.Clear();
        }

        /// <summary>
        /// Removes a waiting item from the waiting dictionary without pushing it.
        /// </summary>
        public void ForceRemoveWaitingItem(WorkItemKey key)
        {
            // Registrations in dependency maps remain; NotifyDependencyComplete drops them later
            // when it no longer finds the item here.
            _waitingItems.TryRemove(key, out _);
        }

        /// <summary>
        /// Removes a waiter from all dependency lists it's registered with.
        /// </summary>
        public void RemoveWaiterFromAllDependencies(WorkItemKey waiterKey)
        {
            // Walks every dependency entry in this region's map, so the cost grows with the number
            // of tracked dependencies; registrations kept in other regions are not reached.
            foreach (var entry in _dependencyWaiters)
            {
                if (entry.Value.TryRemove(waiterKey,out _ ))
                {
                    TryPruneEmptyWaiterEntry(entry.Key, entry.Value);
                }
            }
        }

        /// <summary>
        /// Deletes the empty per-dependency waiter dictionary from the outer map so it does not
        /// accumulate entries forever. Runs under the per-dictionary lock
        /// <see cref="RegisterDependencyWaiter"/> also takes, and only removes if the map still maps
        /// the key to this exact dictionary — so a waiter concurrently added to a fresh dictionary
        /// is never lost.
        /// </summary>
        private void TryPruneEmptyWaiterEntry((int, int, int) depKey, System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WorkRegion> waiters)
        {
            lock (waiters)
            {
                // Checked under the lock RegisterDependencyWaiter takes, so no waiter can join
                // this instance between the check and the removal.
                if (waiters.IsEmpty)
                {
                    // The key-value overload removes the entry only if the key still maps to this
                    // exact dictionary, so a fresh dictionary added after an earlier prune is
                    // kept.
                    _dependencyWaiters.TryRemove(new KeyValuePair<(int, int, int), System.Collections.Concurrent.ConcurrentDictionary<WorkItemKey, WorkRegion>>(depKey, waiters));
                }
            }
        }

        /// <summary>
        /// Number of items currently waiting for dependencies in this region.
        /// </summary>
        public int WaitingItemCount => _waitingItems.Count;

        /// <summary>
        /// Number of dependency registrations with at least one waiter still attached. Registrations
        /// are pruned from the map once their waiters are consumed (see
        /// <see cref="TryPruneEmptyWaiterEntry"/>), so this should stay small and bounded by the number
        /// of chunks currently waiting.
        /// </summary>
        public int DependencyWaiterCount
        {
            get
            {
                // Counts while other threads change the map, so the result may not match any
                // single instant.
                int count = 0;
                foreach (var entry in _dependencyWaiters)
                {
                    if (!entry.Value.IsEmpty)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Optional diagnostic sink for dependency tracking messages.
        /// </summary>
        public static System.Action<string> DiagnosticLog { get; set; }
    
 


        /// <summary>
        /// Snapshot of items waiting for dependencies in this region (for debugging/monitoring).
        /// </summary>
        public IEnumerable<(WorkItemKey Key, WaitingItemInfo WaitingInfo)> GetWaitingItems()
        {
            // Lazily enumerated, and the WaitingInfo objects are live, so RemainingDependencies
            // can keep changing after they are yielded.
            foreach (var kvp in _waitingItems)
            {
                yield return (kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Summary of the dependency registrations of this region (for debugging): each dependency
        /// and how many dependents are waiting on it. Kept as counts only to avoid holding
        /// references into item state.
        /// </summary>
        public IEnumerable<((int chunkX, int chunkZ, int workUnit) Dependency, int WaiterCount)> GetDependencyWaiterSummary()
        {
            foreach (var entry in _dependencyWaiters)
            {
                // Entries emptied but not yet pruned appear here with a count of 0.
                yield return (entry.Key, entry.Value.Count);
            }
        }


        /// <summary>
        /// Detailed snapshot of the waiter registrations: each dependency with its waiter keys and the
        /// waiter's home region. Kept as keys and region coordinates only, so it never holds
        /// references into item state.
        /// </summary>
        public IEnumerable<((int chunkX, int chunkZ, int workUnit) Dependency, IEnumerable<(WorkItemKey Waiter, int WaiterRegionX, int WaiterRegionZ)> Waiters)> GetDependencyWaiterDetails()
        {
            foreach (var entry in _dependencyWaiters)
            {
                if (entry.Value.IsEmpty)
                {
                    continue;
                }
                // Copies the waiters into a list, so each yielded sequence stays fixed once
                // produced.
                var waiters = new List<(WorkItemKey, int, int)>();
                foreach (var waiter in entry.Value)
                {
                    waiters.Add((waiter.Key, waiter.Value.RegionX, waiter.Value.RegionZ));
                }
                // The dictionary can empty between the IsEmpty check and the copy, so the copy is
                // checked again.
                if (waiters.Count > 0)
                {
                    yield return (entry.Key, waiters);
                }
            }
        }

        #endregion

        /// <summary>
        /// Pushes to front by default. Use TryPushToBack to force to back.
        /// </summary>
        public bool TryPush(WorkItem item) => AddOrMoveItem(item, toFront: true);

        /// <summary>
        /// Same as TryPush but appends, so the item is reached after everything already queued at
        /// its level.
        /// </summary>
        public bool TryPushToBack(WorkItem item) => AddOrMoveItem(item, toFront: false);

        /// <summary>
        /// Always returns true. An item already tracked at its level is moved to the front or back
        /// rather than added twice, and lookups use only the level of the item's current
        /// TargetWorkUnit.
        /// </summary>
        private bool AddOrMoveItem(WorkItem item, bool toFront)
        {
            int level = item.TargetWorkUnit;
            bool isNewItem;
            lock (_listLocks[level])
            {
                var list = _workLists[level];

                // The same node object is reinserted, so the tracker entry stays valid without
                // being rewritten.
                if (_nodeTrackers[level].TryGetValue(item, out var existingNode))
                {
                    // Item already exists - move it to new position (O(1))
                    list.Remove(existingNode);
                    if (toFront)
                    {
                        list.AddFirst(existingNode);
                    }
                    else
                    {
                        list.AddLast(existingNode);
                    }
                    isNewItem = false;
                }
                else
                {
                    // New item - add it
                    var node = toFront ? list.AddFirst(item) : list.AddLast(item);
                    // Tracking the node lets TryPop and later moves remove it without searching
                    // the list.
                    _nodeTrackers[level][item] = node;
                    isNewItem = true;
                }
            }

            // Updated outside the lock, so the count can briefly lag the lists.
            if (isNewItem)
            {
                Interlocked.Increment(ref _approximateCount);
            }

            // Lower the cached earliest unit if this item's level is lower than the current cached value.
            LowerEarliestWorkUnitTo(level);
            return true;
        }

        /// <summary>
        /// Atomically lowers the cached earliest work unit to <paramref name="workUnit"/> when that
        /// value is smaller than the current cache, if that is known. Thread-safe: only the lower
        /// candidate wins, so the cache can never end up higher than the lowest id of a non-empty
        /// region.
        /// </summary>
        private void LowerEarliestWorkUnitTo(int workUnit)
        {
            // Compare-exchange loop: only overwrite when our candidate is smaller.
            int observed = Volatile.Read(ref _earliestWorkUnit);
            // Only a smaller candidate replaces the cache. With the cache at 5, a push at level 2
            // sets it to 2, and a racing push at level 3 then rereads 2 and stops. An unknown
            // cache (int.MaxValue) is left unknown, so the next lookup scans all levels.
            while (workUnit < observed && observed != EARLIEST_UNKNOWN)
            {
                int prior = Interlocked.CompareExchange(ref _earliestWorkUnit, workUnit, observed);
                if (prior == observed)
                {
                    break;
                }
                observed = prior;
            }
        }

        /// <summary>
        /// Returns the first item of the earliest non-empty work unit without removing it.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryPeek(out WorkItem item)
        {
            // Find the earliest work unit that has work.
            int level = GetOrFindEarliestWorkUnit();

            // -1 means no level has work.
            if (level < 0)
            {
                item = default(WorkItem);
                return false;
            }

            lock (_listLocks[level])
            {
                var first = _workLists[level].First;
                // The list can empty between finding the level and taking the lock; the cache is
                // then marked unknown so the next call rescans.
                if (first == null)
                {
                    item = default(WorkItem);
                    // Cache update: Mark that earliestWorkUnit is now unknown (int.MaxValue).
                    Volatile.Write(ref _earliestWorkUnit, int.MaxValue);
                    return false;
                }

                // The item is not removed, so another thread can pop it before the caller acts on
                // it.
                item = first.Value;
                return true;
            }

        }

        /// <summary>
        /// Removes and returns the first item of the earliest non-empty work unit.
        /// </summary>
        public bool TryPop(out WorkItem item)
        {
            // Find the earliest work unit that has work.
            int level = GetOrFindEarliestWorkUnit();

            if (level < 0)
            {
                item = default(WorkItem);
                return false;
            }
            lock (_listLocks[level])
            {
                var first = _workLists[level].First;
                // The level may have emptied after it was found; the cache is then marked unknown
                // and nothing is removed.
                if (first == null)
                {
                    item = default(WorkItem);
                    // Cache update: Mark that earliestWorkUnit is now unknown (int.MaxValue).
                    Volatile.Write(ref _earliestWorkUnit, int.MaxValue);
                    return false;
                }

                item = first.Value;
                // List and tracker are updated together under the lock, so Contains and
                // AddOrMoveItem never see an item that is half removed.
                _workLists[level].RemoveFirst();
                _nodeTrackers[level].Remove(item);
            }

            Interlocked.Decrement(ref _approximateCount);
            // Cache update: the cached level only becomes stale when this pop emptied it.
            bool justEmptied;
            // The lock is taken again to read the count, and items pushed in between keep the
            // level non-empty.
            lock (_listLocks[level])
            {
                justEmptied = _workLists[level].Count == 0;
            }
            if (justEmptied)
            {
                // Clears the cache only if it still names this level. Popping the last item of
                // level 4 with the cache at 4 makes it unknown, but a cache a concurrent push
                // lowered to 1 stays at 1.
                Interlocked.CompareExchange(ref _earliestWorkUnit, int.MaxValue, level);
            }


            return true;
        }

        /// <summary>
        /// Returns the earliest work unit with work in this region, or -1 if there is none.
        /// Uses the cached value while its list still has work, otherwise scans all levels and
        /// updates the cache.
        /// </summary>
        /// <returns></returns>
        private int GetOrFindEarliestWorkUnit()
        {
            // Return cached value if valid (not int.MaxValue).
            int cached = Volatile.Read(ref _earliestWorkUnit);
            // The range check excludes the unknown value and keeps the index inside the arrays.
            if (cached >= 0 && cached < WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT)
            {
                bool hasWork;
                lock (_listLocks[cached])
                {
                    hasWork = _workLists[cached].Count > 0;
                }
                // A cached level that still has work is returned without checking lower levels.
                if (hasWork)
                {
                    return cached;
                }
                // The cached level was emptied; mark the cache unknown.
                Volatile.Write(ref _earliestWorkUnit, EARLIEST_UNKNOWN);
            }
            // Fallback: Scan all levels from 0 to max to find first non-empty one

            for (int i = 0; i < _workLists.Length; i++)
            {
                // Levels are checked from 0 upwards, one lock at a time, so the first non-empty
                // one is the lowest: with levels 0 and 1 empty and level 2 holding items, 2 is
                // returned.
                bool hasItems;
                lock (_listLocks[i])
                {
                    hasItems = _workLists[i].Count > 0;
                }
                if (hasItems)
                {
                    // The first non-empty level is the earliest; cache it unless another thread changed the cache meanwhile.
                    Interlocked.CompareExchange(ref _earliestWorkUnit, i, cached);
                    // The level found is returned whether or not the cache update succeeded.
                    return i;
                }

            }
            // No work found in this region.
            Interlocked.CompareExchange(ref _earliestWorkUnit, int.MaxValue, cached);
            // -1 when every level was empty at the moment it was checked.
            return -1;
        }

        /// <summary>
        /// Returns whether an item is already present in its work unit level.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(WorkItem item)
        {
            int level = item.TargetWorkUnit;
            lock (_listLocks[level])  
            {
                // Only the tracker for the item's current TargetWorkUnit is consulted.
                return  _nodeTrackers[level].ContainsKey(item);
            }
        }
    }


}
