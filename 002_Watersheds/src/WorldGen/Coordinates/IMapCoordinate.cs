/*
 * A position on the top-down XZ plane, at any scale. Every coordinate struct compares equal only
 * to another of its own kind.
 */
using System;

namespace Watersheds.WorldGen.Coordinates;

public interface IMapCoordinate : IEquatable<IMapCoordinate>
{
    int X { get; }
    int Z { get; }
}
