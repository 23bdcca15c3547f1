/*
 * Holds up to Capacity speculative work items in arrival order, with each distinct item present at
 * most once.
 */
using System;
using System.Collections.Concurrent;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// Bounded FIFO of frontier-speculation work items. The atomic presence set provides exact deduplication.
/// Queue entries whose presence was already removed are lazily discarded on dequeue.
/// </summary>
public sealed class SpeculativeWorkList
{
    public const int Capacity = 512;

    private readonly ConcurrentQueue<WorkItem> _queue = new ConcurrentQueue<WorkItem>();
    private readonly ConcurrentDictionary<WorkItem, byte> _present =
        new ConcurrentDictionary<WorkItem, byte>();

    /// <summary>
    /// Counts the presence set, not the queue; the queue can still hold entries whose presence was
    /// already removed.
    /// </summary>
    public int Count => _present.Count;

    /// <summary>
    /// True below 256 items, which is half of Capacity.
    /// </summary>
    public bool IsLow => _present.Count < Capacity / 2;

    public bool TryAdd(WorkItem item)
    {
        if (_present.Count >= Capacity)
        {
            return false;
        }

        // A duplicate of an item still present is refused. Once the item is popped, it can be
        // added again.
        if (!_present.TryAdd(item, 0))
        {
            return false;
        }

        _queue.Enqueue(item);
        return true;
    }

    public bool TryPop(out WorkItem item)
    {
        while (_queue.TryDequeue(out item))
        {
            // Only the dequeue that also removes the presence entry returns the item; entries
            // without one are dropped and the loop continues.
            if (_present.TryRemove(item, out _))
            {
                return true;
            }
        }

        item = default;
        return false;
    }

    public void Clear()
    {
        while (_queue.TryDequeue(out _)) { }

        _present.Clear();
    }
}
