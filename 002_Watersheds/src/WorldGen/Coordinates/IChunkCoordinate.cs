/*
 * A chunk position at one of the three chunk scales. CreateCoordinate builds another position of
 * the same kind, which gives the four neighbours with north at Z - 1 (the layout of
 * MapCoordinates.cs). The extensions give the (X, Z) tuple and deconstruction of any chunk
 * coordinate, and ChunkCoordinateFactory builds one of a known kind from its two numbers.
 */
namespace Watersheds.WorldGen.Coordinates;

public interface IChunkCoordinate
{
    int X { get; }
    int Z { get; }
    ChunkScale Scale { get; }

    IChunkCoordinate CreateCoordinate(int x, int z);

    IChunkCoordinate North() => CreateCoordinate(X, Z - 1);
    IChunkCoordinate East() => CreateCoordinate(X + 1, Z);
    IChunkCoordinate South() => CreateCoordinate(X, Z + 1);
    IChunkCoordinate West() => CreateCoordinate(X - 1, Z);
}

public static class ChunkCoordinateExtensions
{
    public static (int X, int Z) AsTuple<TCoordinate>(this TCoordinate coordinate) where TCoordinate : IChunkCoordinate
        => (coordinate.X, coordinate.Z);

    public static void Deconstruct<TCoordinate>(this TCoordinate coordinate, out int x, out int z) where TCoordinate : IChunkCoordinate
    {
        x = coordinate.X;
        z = coordinate.Z;
    }
}

public static class ChunkCoordinateFactory<TCoordinate> where TCoordinate : struct, IChunkCoordinate
{
    public static TCoordinate Create(int x, int z) => (TCoordinate)default(TCoordinate).CreateCoordinate(x, z);
}
