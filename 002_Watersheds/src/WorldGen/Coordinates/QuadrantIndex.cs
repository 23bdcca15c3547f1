/*
 * The four quadrants of a chunk, in the order every coordinate method numbers them
 * (MapCoordinates.cs): NW = 0, NE = 1, SW = 2, SE = 3. Stored as a dictionary key, so the numbers
 * stay.
 */
namespace Watersheds.WorldGen.Coordinates;

public enum QuadrantIndex
{
    NW = 0,
    NE = 1,
    SW = 2,
    SE = 3,
}
