/*
 * A thread-safe key-value cache with a fixed entry limit that evicts the least recently used
 * entry. Keys are spread by hash over a power-of-two number of shards. Each shard pairs a
 * dictionary from key to list node with a linked list ordered from most to least recently used,
 * and both are guarded by that shard's own lock. Reads and writes move an entry to the front of
 * the list. When a shard exceeds its share, entries leave from the list tail and are passed to the
 * optional eviction callback.
 */
namespace Watersheds.WorldGen.Storage;

internal sealed class BoundedLruDictionary<TKey, TValue> where TKey : IEquatable<TKey> {
    private readonly Shard[] shards;
    private readonly int shardMask;
    private readonly int shardCapacity;
    private readonly Action<TKey, TValue>? onCapacityEviction;

    public BoundedLruDictionary(int totalCapacity, int shardCount = 32, Action<TKey, TValue>? onCapacityEviction = null) {
        if (totalCapacity <= 0) {
            throw new ArgumentOutOfRangeException(nameof(totalCapacity));
        }
        // A power of two lets the hash be reduced to a shard index with a bit mask.
        if (shardCount <= 0 || (shardCount & (shardCount - 1)) != 0) {
            throw new ArgumentException("Shard count must be a positive power of two.", nameof(shardCount));
        }
        shards = new Shard[shardCount];
        shardMask = shardCount - 1;
        // Capacity is split evenly and rounded down, with at least one entry per shard: 100 over
        // 32 shards gives 3 each, 96 in total, while 10 over 32 shards still gives 32.
        shardCapacity = Math.Max(1, totalCapacity / shardCount);
        this.onCapacityEviction = onCapacityEviction;
        int perShardInitial = Math.Max(4, shardCapacity / 4);
        for (int i = 0; i < shardCount; i++) {
            shards[i] = new Shard(perShardInitial);
        }
    }

    private Shard GetShard(TKey key) {
        // The mask is non-negative, so negative hash codes still select a valid shard.
        return shards[key.GetHashCode() & shardMask];
    }

    public int Count {
        get {
            // Locks the shards one after another, so under concurrent writes the total is not a
            // single point-in-time snapshot.
            int n = 0;
            for (int i = 0; i < shards.Length; i++) {
                var s = shards[i];
                lock (s.Gate) { n += s.Map.Count; }
            }
            return n;
        }
    }

    public int Capacity => shardCapacity * shards.Length;

    public bool TryGetValue(TKey key, out TValue value) {
        var s = GetShard(key);
        lock (s.Gate) {
            if (s.Map.TryGetValue(key, out var node)) {
                s.Recency.Remove(node);
                s.Recency.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value) {
        var s = GetShard(key);
        lock (s.Gate) {
            if (s.Map.TryGetValue(key, out var existing)) {
                // Replacing an existing key refreshes its recency and never evicts or invokes the
                // callback.
                existing.Value = new KeyValuePair<TKey, TValue>(key, value);
                s.Recency.Remove(existing);
                s.Recency.AddFirst(existing);
                return;
            }

            var node = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
            s.Recency.AddFirst(node);
            s.Map[key] = node;

            // The eviction callback runs while this shard's lock is held.
            while (s.Map.Count > shardCapacity) {
                var last = s.Recency.Last!;
                s.Recency.RemoveLast();
                s.Map.Remove(last.Value.Key);
                onCapacityEviction?.Invoke(last.Value.Key, last.Value.Value);
            }
        }
    }

    /// <summary>
    /// Neither Remove nor Clear invokes the eviction callback.
    /// </summary>
    public bool Remove(TKey key) {
        var s = GetShard(key);
        lock (s.Gate) {
            if (!s.Map.TryGetValue(key, out var node)) return false;
            s.Recency.Remove(node);
            return s.Map.Remove(key);
        }
    }

    public bool ContainsKey(TKey key) {
        var s = GetShard(key);
        lock (s.Gate) {
            return s.Map.ContainsKey(key);
        }
    }

    public void Clear() {
        for (int i = 0; i < shards.Length; i++) {
            var s = shards[i];
            lock (s.Gate) {
                s.Map.Clear();
                s.Recency.Clear();
            }
        }
    }

    public int Shrink(int targetTotalCapacity) {
        // Trims every shard to the target divided by the shard count, so a target below the shard
        // count empties all shards. The per-shard limit is unchanged, so later Set calls can fill
        // shards back up to it.
        int perShard = Math.Max(0, targetTotalCapacity / shards.Length);
        int evicted = 0;
        for (int i = 0; i < shards.Length; i++) {
            var s = shards[i];
            lock (s.Gate) {
                while (s.Map.Count > perShard) {
                    var last = s.Recency.Last;
                    if (last == null) break;
                    s.Recency.RemoveLast();
                    s.Map.Remove(last.Value.Key);
                    onCapacityEviction?.Invoke(last.Value.Key, last.Value.Value);
                    evicted++;
                }
            }
        }
        return evicted;
    }

    private sealed class Shard {
        public readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> Map;
        public readonly LinkedList<KeyValuePair<TKey, TValue>> Recency;
        public readonly object Gate;

        public Shard(int capacity) {
            Map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
            Recency = new LinkedList<KeyValuePair<TKey, TValue>>();
            Gate = new object();
        }
    }
}
