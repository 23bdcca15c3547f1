/*
 * The three chunk scales of the watershed pipeline, from coarsest to finest. The numbers are fixed:
 * ChunkScaleExtensions shifts 128 by the value to get a cell's block size, a parent is one value
 * lower and a child one higher, and per-scale arrays are indexed by the value.
 */
namespace Watersheds.WorldGen
{
    public enum ChunkScale
    {
        /// <summary>128-block cells.</summary>
        Massive = 0,
        /// <summary>64-block cells.</summary>
        Large = 1,
        /// <summary>32-block cells, one game chunk column each.</summary>
        Small = 2,
    }
}
