/*
 * Sorts ChunkType values into drain types and blocking types; the two sets share no value, and
 * LAND belongs to neither.
 */
namespace Watersheds.WorldGen.WatershedChunks
{
    public static class ChunkTypeExtensions
    {
        public static bool IsDrainType(this ChunkType type)
        {
            return type == ChunkType.DRAIN
                || type == ChunkType.HIGHLAND_DRAIN
                || type == ChunkType.RIVER_DRAIN
                || type == ChunkType.HIGHLAND_RIVER_DRAIN;
        }

        /// <summary>
        /// Blocking covers the river and lake types, both highland and not.
        /// </summary>
        public static bool IsBlockingType(this ChunkType type)
        {
            return type == ChunkType.RIVER
                || type == ChunkType.LAKE
                || type == ChunkType.HIGHLAND_RIVER
                || type == ChunkType.HIGHLAND_LAKE;
        }
    }
}
