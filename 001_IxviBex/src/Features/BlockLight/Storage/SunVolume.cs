/*
 * Stores one byte array of baked light per chunk index in a concurrent dictionary, so a worker can
 * publish or remove volumes while draw code reads them. Publishing replaces an array whole.
 * PruneUnloaded drops entries whose chunk the world map no longer returns.
 */
using System.Collections.Concurrent;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Storage;

/// <summary>Baked block light, one volume per chunk index. Written by the worker, read on draw.</summary>
internal sealed class SunVolume
{
    internal const byte Vanilla = 255;

    private readonly ConcurrentDictionary<long, byte[]> _volumes = new();

    internal bool IsEmpty => _volumes.IsEmpty;

    internal byte[]? Get(long chunkIndex)
        => _volumes.TryGetValue(chunkIndex, out byte[]? bytes) ? bytes : null;

    internal void Publish(long chunkIndex, byte[] values)
        => _volumes[chunkIndex] = values;

    internal bool Remove(long chunkIndex)
        => _volumes.TryRemove(chunkIndex, out _);

    internal void Clear() => _volumes.Clear();

    internal long[] Snapshot()
    {
        // ConcurrentDictionary.Keys is a point-in-time copy, so Count and CopyTo see the same set
        // even while writers run.
        ICollection<long> keys = _volumes.Keys;
        long[] snapshot = new long[keys.Count];
        keys.CopyTo(snapshot, 0);
        return snapshot;
    }

    internal IEnumerable<long> LiveIndices
    {
        get
        {
            foreach (KeyValuePair<long, byte[]> pair in _volumes)
                yield return pair.Key;
        }
    }

    /// <summary>Drop volumes whose chunk the engine has already discarded.</summary>
    internal void PruneUnloaded(ClientWorldMap worldMap)
    {
        // Enumerating a ConcurrentDictionary tolerates removals during the loop, so entries are
        // dropped in place.
        foreach (long index in LiveIndices)
            if (worldMap.GetChunk(index) is null)
                _volumes.TryRemove(index, out _);
    }
}
