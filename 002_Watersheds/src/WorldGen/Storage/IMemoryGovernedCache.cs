/*
 * The contracts between the storage caches and what keeps them in bounds: the memory governor
 * measures and sheds every governed cache, and the wavefront retirement monitor drops chunks and
 * stream maps the generation wavefront has left behind, asking the coordinator (the band) which
 * positions it still needs.
 */
using System;

namespace Watersheds.WorldGen.Storage
{
    public interface IMemoryGovernedCache
    {
        string Name { get; }
        long MeasuredBytes { get; }
        long BudgetBytes { get; }
        int EntryCount { get; }
        string ReportDetail { get; }

        /// <summary>Evicts entries until the cache holds at most targetBytes; returns the bytes freed.</summary>
        long ShedTo(long targetBytes);
    }

    public interface IRetirableChunkCache
    {
        ChunkScale Scale { get; }

        /// <summary>Drops at most budget chunks whose coordinate passes the predicate (all when null).</summary>
        int RetireWhere(Func<(int X, int Z), bool>? predicate, int budget, ChunkDropReason reason);
    }

    public interface IRetirableStreamMapCache
    {
        ChunkScale MapScale { get; }

        /// <summary>Drops at most budget stream maps whose drain passes the predicate (all when null).</summary>
        int RetireWhere(Func<(int, int), bool>? predicate, int budget);
    }

    public interface IWavefrontBand
    {
        bool HasLiveAnchors { get; }

        /// <summary>Time since the last chunk request, -1 before the first one.</summary>
        long MillisecondsSinceLastRequest { get; }

        bool IsWithinRetentionBand(int chunkX, int chunkZ, ChunkScale scale, int extraRadiusInMassiveChunks = 0);
    }

    /// <summary>Why a chunk left its memory cache.</summary>
    public enum ChunkDropReason
    {
        Capacity,
        WavefrontPassed,
        Idle,
    }

    /// <summary>How tight memory is for generation, mildest first; the values index per-level arrays.</summary>
    public enum GenerationPressureLevel
    {
        Comfortable = 0,
        Tight = 1,
        Critical = 2,
    }
}
