/*
 * The chunk coordinate of the same kind a given number of chunks away.
 */
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    public static partial class StreamPathUtility
    {
        private static TCoordinate OffsetCoordinate<TCoordinate>(TCoordinate coordinate, int dx, int dz) where TCoordinate : IChunkCoordinate
            => (TCoordinate)coordinate.CreateCoordinate(coordinate.X + dx, coordinate.Z + dz);
    }
}
