/*
 * Holds one value per chunk scale. A factory builds all three eagerly, and reads cast the scale to
 * an array index.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen;

/// <summary>
/// One instance of <typeparamref name="T"/> per <see cref="ChunkScale"/> tier, created at
/// construction. The tier count and values are Config-owned, so the storage is a plain
/// indexed array -- <c>ChunkScale</c> values are the array indices (pinned by a test).
/// Used for the per-scale bench registries; follows the StepProfiler carrier pattern already
/// established for per-scale stage instances.
/// </summary>
public sealed class ScaleIndexed<T>
{
    private readonly T[] values;

    public ScaleIndexed(Func<ChunkScale, T> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // The indexer casts the scale to int, so this order is right only while Massive, Large
        // and Small convert to 0, 1 and 2.
        values = [factory(ChunkScale.Massive), factory(ChunkScale.Large), factory(ChunkScale.Small)];
    }

    public T this[ChunkScale scale] => values[(int)scale];
    public IReadOnlyList<T> All => values;
}
