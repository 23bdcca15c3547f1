/*
 * Represents positions on the top-down XZ plane at several scales as immutable value types: float
 * pixels, plain integer pairs, single block columns, and 32-, 64- and 128-block chunks. World
 * coordinates are the hub. Pixels convert to and from them through a caller-supplied
 * blocks-per-pixel factor, and world coordinates divide down to any chunk scale. Each chunk type
 * converts up to its parent, down to its four children by quadrant index, and back to its corner
 * or centre block. All chunk types share one layout, with north at Z − 1 and quadrants ordered NW,
 * NE, SW, SE, so an index from one method can be passed to another. Helpers measure Manhattan
 * distance and gather the diamond of chunks within a radius.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using static Watersheds.WorldGen.Mapping;

namespace Watersheds.WorldGen.Coordinates;

/// <summary>
/// Immutable pixel-space coordinate (blockColumnsPerPixel × blockColumnsPerPixel tile).
/// </summary>
[ProtoContract]
public readonly struct PixelMapCoordinate : IMapCoordinate, IEquatable<PixelMapCoordinate>
{
    /// <summary>
    /// Pixel components are floats so a position can fall between whole pixels. protobuf-net
    /// serializes X as field 1 and Z as field 2, and every other struct here uses the same tags.
    /// ToWorldCoordinate multiplies before truncating, so (2.5, 1.25) at 32 blocks per pixel
    /// becomes world (80, 40).
    /// </summary>
    [ProtoMember(1)] public float X { get; init; }
    [ProtoMember(2)] public float Z { get; init; }
    
    /// <summary>
    /// Through the shared interface the float components are cast to int, which drops the fraction
    /// toward zero. So (2.7, 3.9) reads as (2, 3) there, while the struct's own X and Z keep the
    /// fraction.
    /// </summary>
    int IMapCoordinate.X => (int) X;
    int IMapCoordinate.Z => (int) Z;
    
    public PixelMapCoordinate(float x, float z)
    {
        X = x;
        Z = z;
    }
    
    /// <summary>
    /// Convert pixel coordinate to world coordinate using a multiplier
    /// </summary>
    public WorldMapCoordinate ToWorldCoordinate(int blockColumnsPerPixel = 1) => 
        new((int)(X * blockColumnsPerPixel), (int)(Z * blockColumnsPerPixel));
    
    public override string ToString() => $"Pixel(X: {X}, Z: {Z})";
    
    // Arithmetic operators for convenience
    public static PixelMapCoordinate operator +(PixelMapCoordinate a, PixelMapCoordinate b) => 
        new(a.X + b.X, a.Z + b.Z);
    
    /// <summary>
    /// This operator and those below work on each component separately. Dividing by 0f follows
    /// float rules and yields infinities or NaN rather than throwing.
    /// </summary>
    public static PixelMapCoordinate operator -(PixelMapCoordinate a, PixelMapCoordinate b) => 
        new(a.X - b.X, a.Z - b.Z);
    
    public static PixelMapCoordinate operator *(PixelMapCoordinate a, float scalar) => 
        new(a.X * scalar, a.Z * scalar);
    
    public static PixelMapCoordinate operator /(PixelMapCoordinate a, float scalar) =>
        new(a.X / scalar, a.Z / scalar);
    
    // Equality comparison for dictionary keys
    public static bool operator ==(PixelMapCoordinate left, PixelMapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(PixelMapCoordinate left, PixelMapCoordinate right) =>
        !(left == right);
    
    /// <summary>
    /// Equality compares the raw float values, so two pixels are equal only when both components
    /// match exactly. Values that differ by a rounding step land under separate dictionary keys.
    /// </summary>
    public bool Equals(PixelMapCoordinate other) => X == other.X && Z == other.Z;
    /// <summary>
    /// Only another PixelMapCoordinate can match. A WorldMapCoordinate holding the same numbers
    /// fails the type test and is never equal.
    /// </summary>
    public bool Equals(IMapCoordinate other) => other is PixelMapCoordinate pixel && Equals(pixel);
    public override bool Equals(object? obj) => obj is PixelMapCoordinate other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (float X, float Z)(PixelMapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    /// <summary>
    /// Lets callers write a float pair such as (1.5f, 2f) wherever a PixelMapCoordinate is
    /// expected.
    /// </summary>
    public static implicit operator PixelMapCoordinate((float X, float Z) tuple) => 
        new(tuple.X, tuple.Z);
}

/// <summary>
/// Immutable base map coordinate.
/// </summary>
[ProtoContract]
public readonly struct MapCoordinate : IMapCoordinate
{
    /// <summary>
    /// An integer pair with no scale of its own. Unlike the other structs it has no conversions or
    /// arithmetic, only equality and tuple conversions.
    /// </summary>
    [ProtoMember(1)] public int X { get; init; }
    [ProtoMember(2)] public int Z { get; init; }

    public MapCoordinate(int x, int z)
    {
        X = x;
        Z = z;
    }
    
    public override string ToString() => $"({X}, {Z})";
    
    // Equality comparison for dictionary keys
    public static bool operator ==(MapCoordinate left, MapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(MapCoordinate left, MapCoordinate right) =>
        !(left == right);
    
    public bool Equals(MapCoordinate other) => X == other.X && Z == other.Z;
    /// <summary>
    /// A MapCoordinate never equals a scaled coordinate with the same numbers, because the struct
    /// type must match first.
    /// </summary>
    public bool Equals(IMapCoordinate other) => other is MapCoordinate coord && Equals(coord);
    public override bool Equals(object? obj) => obj is MapCoordinate other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (int X, int Z)(MapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    public static implicit operator MapCoordinate((int X, int Z) tuple) => 
        new(tuple.X, tuple.Z);
}

/// <summary>
/// Immutable World coordinate (1:1 scale with world blocks, but in XZ plane aka top-down view).
/// </summary>

[ProtoContract]
public readonly struct WorldMapCoordinate : IMapCoordinate, IEquatable<WorldMapCoordinate>
{
    /// <summary>
    /// One unit is one block column. Pixel and chunk coordinates all convert through this type.
    /// </summary>
    [ProtoMember(1)] public int X { get; init; }
    [ProtoMember(2)] public int Z { get; init; }
    
    public WorldMapCoordinate(int x, int z)
    {
        X = x;
        Z = z;
    }
    
    /// <summary>
    /// The divisor matches SmallChunkMapCoordinate.CHUNK_SIZE. For non-negative values, world (100,
    /// 200) falls in small chunk (3, 6).
    /// </summary>
    public SmallChunkMapCoordinate ToSmallChunkCoordinate() => new(X / 32, Z / 32);
    
    /// <summary>
    /// World (100, 200) gives large chunk (1, 3). That is the same result as taking small chunk (3,
    /// 6) and halving it, so both paths agree for non-negative values.
    /// </summary>
    public LargeChunkMapCoordinate ToLargeChunkCoordinate() => new LargeChunkMapCoordinate(X / 64, Z / 64);
    
    /// <summary>
    /// The divisor matches MassiveChunkMapCoordinate.CHUNK_SIZE, so world (100, 200) gives massive
    /// chunk (0, 1).
    /// </summary>
    public MassiveChunkMapCoordinate ToMassiveChunkCoordinate() => 
        new(X / 128, Z / 128);
    
    /// <summary>
    /// The division happens in integers before the result becomes float, so the pixel is always
    /// whole. World (80, 40) at 32 blocks per pixel gives (2, 1), not (2.5, 1.25). A blocksPerPixel
    /// of 0 throws DivideByZeroException.
    /// </summary>
    public PixelMapCoordinate ToPixelCoordinate(int blocksPerPixel = 1) => new(X / blocksPerPixel, Z / blocksPerPixel);
    
    public override string ToString() => $"World(X: {X}, Z: {Z})";
    
    // Arithmetic operators for convenience
    public static WorldMapCoordinate operator +(WorldMapCoordinate a, WorldMapCoordinate b) => 
        new(a.X + b.X, a.Z + b.Z);
    
    public static WorldMapCoordinate operator -(WorldMapCoordinate a, WorldMapCoordinate b) => 
        new(a.X - b.X, a.Z - b.Z);
    
    public static WorldMapCoordinate operator *(WorldMapCoordinate a, int scalar) => 
        new WorldMapCoordinate(a.X * scalar, a.Z * scalar);
    
    /// <summary>
    /// Integer division on each component truncates toward zero and throws DivideByZeroException
    /// when scalar is 0.
    /// </summary>
    public static WorldMapCoordinate operator /(WorldMapCoordinate a, int scalar) => 
        new(a.X / scalar, a.Z / scalar);
    
    /// <summary>
    /// For non-negative values the remainder is a block's offset inside a chunk of that size: (100,
    /// 200) % 32 gives (4, 8).
    /// </summary>
    public static WorldMapCoordinate operator %(WorldMapCoordinate a, int modulo) => 
        new(a.X % modulo, a.Z % modulo);
    
    // Equality comparison for dictionary keys
    public static bool operator ==(WorldMapCoordinate left, WorldMapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(WorldMapCoordinate left, WorldMapCoordinate right) =>
        !(left == right);
    
    public bool Equals(WorldMapCoordinate other) => X == other.X && Z == other.Z;
    public bool Equals(IMapCoordinate other) => other is WorldMapCoordinate coord && Equals(coord);
    public override bool Equals(object? obj) => obj is WorldMapCoordinate other && Equals(other);
    /// <summary>
    /// The hash is built from the same two fields the equality checks, so equal coordinates hash
    /// alike and can key a Dictionary or HashSet.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (int X, int Z)(WorldMapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    public static implicit operator WorldMapCoordinate((int X, int Z) tuple) => 
        new WorldMapCoordinate(tuple.X, tuple.Z);
}

/// <summary>
/// Immutable SmallChunk coordinate (32×32 world blocks)
/// </summary>
[ProtoContract]
public readonly struct SmallChunkMapCoordinate : IMapCoordinate, IChunkCoordinate
{
    /// <summary>
    /// This is the side length in blocks. ToWorldCoordinate and GetCenterWorldCoordinate multiply
    /// by it, and WorldMapCoordinate divides by the same 32.
    /// </summary>
    public const int CHUNK_SIZE = 32;
    
    [ProtoMember(1)] public int X { get; init; }
    [ProtoMember(2)] public int Z { get; init; }
    
    public SmallChunkMapCoordinate(int x, int z)
    {
        X = x;
        Z = z;
    }
    
    /// <summary>
    /// Get the scale of this coordinate type
    /// </summary>
    public ChunkScale Scale => ChunkScale.Small;
    
    /// <summary>
    /// Create another instance of this coordinate type
    /// </summary>
    IChunkCoordinate IChunkCoordinate.CreateCoordinate(int x, int z) => new SmallChunkMapCoordinate(x , z);
    
    /// <summary>
    /// Get the LargeChunk that contains this SmallChunk
    /// </summary>
    public LargeChunkMapCoordinate ToLargeChunkCoordinate() => new(X / 2, Z / 2);
    
    /// <summary>
    /// Get the world coordinate of this small chunk's corner
    /// </summary>
    public WorldMapCoordinate ToWorldCoordinate() =>
        new(X * CHUNK_SIZE, Z * CHUNK_SIZE);
    
    /// <summary>
    /// Chunk (3, 6) has its corner at (96, 192) and its centre at (112, 208).
    /// </summary>
    public WorldMapCoordinate GetCenterWorldCoordinate() =>
        new WorldMapCoordinate(X * CHUNK_SIZE + 16, Z * CHUNK_SIZE + 16); // Small chunk center is at (16, 16) relative to its corner
    
    /// <summary>
    /// Get cardinal neighbors (up, right, down, left)
    /// </summary>
    public SmallChunkMapCoordinate[] GetCardinalNeighbors() => new[]
    {
        new SmallChunkMapCoordinate(X, Z - 1),     // North
        new SmallChunkMapCoordinate(X + 1, Z),     // East  
        new SmallChunkMapCoordinate(X, Z + 1),     // South
        new SmallChunkMapCoordinate(X - 1, Z)      // West
    };
    
    /// <summary>
    /// Uses the same mapping as GetCardinalNeighbors, so Z grows southward. Any CardinalDirection
    /// value other than the four named members throws ArgumentOutOfRangeException.
    /// </summary>
    public SmallChunkMapCoordinate GetCardinalNeighbor(CardinalDirection direction) =>
        direction switch
        {
            CardinalDirection.NORTH => new SmallChunkMapCoordinate(X, Z - 1),
            CardinalDirection.EAST => new SmallChunkMapCoordinate(X + 1, Z),
            CardinalDirection.SOUTH => new SmallChunkMapCoordinate(X, Z + 1),
            CardinalDirection.WEST => new SmallChunkMapCoordinate(X - 1, Z),
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
    
    /// <summary>
    /// Get the quadrant index (0-3) within the containing LargeChunk
    /// </summary>
    public int GetQuadrantInLargeChunk()
    {
        // The parity of each component picks the column and row inside the parent. Chunk (3, 6)
        // gives localX 1 and localZ 0, so index 1. This is the inverse of
        // LargeChunkMapCoordinate.GetSmallChunkByQuadrant and follows the order of
        // GetContainedSmallChunks.
        int localX = X % 2;
        int localZ = Z % 2;
        return localZ * 2 + localX; // 0-3: NW=0, NE=1, SW=2, SE=3
    }
    
    public override string ToString() => $"SmallChunk(X: {X}, Z: {Z})";

    // Arithmetic operators for convenience
    public static SmallChunkMapCoordinate operator +(SmallChunkMapCoordinate a, SmallChunkMapCoordinate b) => 
        new(a.X + b.X, a.Z + b.Z);
    
    public static SmallChunkMapCoordinate operator -(SmallChunkMapCoordinate a, SmallChunkMapCoordinate b) => 
        new(a.X - b.X, a.Z - b.Z);
    
    public static SmallChunkMapCoordinate operator *(SmallChunkMapCoordinate a, int scalar) =>
        new(a.X * scalar, a.Z * scalar);
    
    /// <summary>
    /// Scalar division truncates each component toward zero and throws DivideByZeroException when
    /// scalar is 0.
    /// </summary>
    public static SmallChunkMapCoordinate operator /(SmallChunkMapCoordinate a, int scalar) => 
        new(a.X / scalar, a.Z / scalar);
    
    /// <summary>
    /// For non-negative values, % 2 yields the same local offsets that GetQuadrantInLargeChunk
    /// computes.
    /// </summary>
    public static SmallChunkMapCoordinate operator %(SmallChunkMapCoordinate a, int modulo) => 
        new(a.X % modulo, a.Z % modulo);
    
    // Equality comparison for dictionary keys
    public static bool operator ==(SmallChunkMapCoordinate left, SmallChunkMapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(SmallChunkMapCoordinate left, SmallChunkMapCoordinate right) =>
        !(left == right);
    
    public bool Equals(SmallChunkMapCoordinate other) => X == other.X && Z == other.Z;
    public bool Equals(IMapCoordinate other) => other is SmallChunkMapCoordinate coord && Equals(coord);
    public override bool Equals(object? obj) => obj is SmallChunkMapCoordinate other && Equals(other);
    /// <summary>
    /// Value equality plus a matching hash is what lets CoordinateSet collect these coordinates in
    /// a HashSet.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (int X, int Z)(SmallChunkMapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    public static implicit operator SmallChunkMapCoordinate((int X, int Z) tuple) => 
        new SmallChunkMapCoordinate(tuple.X, tuple.Z);
}

/// <summary>
/// Immutable LargeChunk coordinate (contains 2x2 SmallChunks)
/// </summary>
[ProtoContract]
public readonly struct LargeChunkMapCoordinate : IMapCoordinate, IChunkCoordinate
{
    /// <summary>
    /// Sixty-four blocks is twice the small chunk size. The child methods below hard-code the 2 × 2
    /// split as a factor of 2.
    /// </summary>
    public const int CHUNK_SIZE = 64;
    public const int SMALL_CHUNKS_PER_SIDE = 2;
    public const int TOTAL_SMALL_CHUNKS = 4;
    
    [ProtoMember(1)] public int X { get; init; }
    [ProtoMember(2)] public int Z { get; init; }
    
    public LargeChunkMapCoordinate(int x, int z)
    {
        X = x;
        Z = z;
    }
    
    /// <summary>
    /// Get the scale of this coordinate type
    /// </summary>
    public ChunkScale Scale => ChunkScale.Large;
    
    /// <summary>
    /// Create another instance of this coordinate type
    /// </summary>
    IChunkCoordinate IChunkCoordinate.CreateCoordinate(int x, int z) => new LargeChunkMapCoordinate(x , z);
    
    /// <summary>
    /// Get the MassiveChunk that contains this LargeChunk
    /// </summary>
    public MassiveChunkMapCoordinate ToMassiveChunkCoordinate() => new(X / 2, Z / 2);
    
    /// <summary>
    /// Get the quadrant index (0-3) within the containing MassiveChunk
    /// </summary>
    public int GetQuadrantInMassiveChunk()
    {
        // Uses the same parity rule as the small-chunk version. Large chunk (1, 3) gives localX 1
        // and localZ 1, so index 3, the SE quadrant of massive chunk (0, 1).
        int localX = X % 2;
        int localZ = Z % 2;
        return localZ * 2 + localX; // 0-3: NW=0, NE=1, SW=2, SE=3
    }
    
    /// <summary>
    /// Get the northwest corner SmallChunk of this LargeChunk
    /// </summary>
    public SmallChunkMapCoordinate ToNorthwestSmallChunk() => new(X * 2, Z * 2);
    
    /// <summary>
    /// Get all 4 SmallChunks contained within this LargeChunk
    /// </summary>
    public SmallChunkMapCoordinate[] GetContainedSmallChunks()
    {
        // Child coordinates start at twice the parent's, so large chunk (1, 3) covers small chunks
        // (2, 6) to (3, 7). The array order is the quadrant index order.
        int baseX = X * 2;
        int baseZ = Z * 2;
        
        return new[]
        {
            new SmallChunkMapCoordinate(baseX, baseZ),         // NW
            new SmallChunkMapCoordinate(baseX + 1, baseZ),     // NE  
            new SmallChunkMapCoordinate(baseX, baseZ + 1),     // SW
            new SmallChunkMapCoordinate(baseX + 1, baseZ + 1) // SE
        };
    }
    
    /// <summary>
    /// Inverse of GetQuadrantInLargeChunk: quadrant % 2 is the column and quadrant / 2 the row.
    /// Quadrant 2 of large chunk (1, 3) is therefore small chunk (2, 7).
    /// </summary>
    public SmallChunkMapCoordinate GetSmallChunkByQuadrant(int quadrant)
    {
        // The range check runs before any arithmetic. Without it, quadrant 4 would give row 2 and
        // step into the next large chunk down.
        if (quadrant < 0 || quadrant > 3)
            throw new ArgumentOutOfRangeException(nameof(quadrant), "Quadrant must be 0-3");
        
        int baseX = X * 2;
        int baseZ = Z * 2;
        
        int localX = quadrant % 2;
        int localZ = quadrant / 2;
        
        return new SmallChunkMapCoordinate(baseX + localX, baseZ + localZ);
    }
    
    /// <summary>
    /// Get the world coordinate of this chunk's corner
    /// </summary>
    public WorldMapCoordinate ToWorldCoordinate() =>
        new(X * CHUNK_SIZE, Z * CHUNK_SIZE);
    
    /// <summary>
    /// Half of CHUNK_SIZE past the corner, so large chunk (1, 3) has corner (64, 192) and centre
    /// (96, 224).
    /// </summary>
    public WorldMapCoordinate GetCenterWorldCoordinate() =>
        new WorldMapCoordinate(X * CHUNK_SIZE + 32, Z * CHUNK_SIZE + 32);
    
    /// <summary>
    /// Get cardinal neighbors (up, right, down, left)
    /// </summary>
    public LargeChunkMapCoordinate[] GetCardinalNeighbors() => new[]
    {
        new LargeChunkMapCoordinate(X, Z - 1),     // North
        new LargeChunkMapCoordinate(X + 1, Z),     // East  
        new LargeChunkMapCoordinate(X, Z + 1),     // South
        new LargeChunkMapCoordinate(X - 1, Z)      // West
    };
    
    /// <summary>
    /// Same direction mapping and exception as the small-chunk version.
    /// </summary>
    public LargeChunkMapCoordinate GetCardinalNeighbor(CardinalDirection direction) =>
        direction switch
        {
            CardinalDirection.NORTH => new LargeChunkMapCoordinate(X, Z - 1),
            CardinalDirection.EAST => new LargeChunkMapCoordinate(X + 1, Z),
            CardinalDirection.SOUTH => new LargeChunkMapCoordinate(X, Z + 1),
            CardinalDirection.WEST => new LargeChunkMapCoordinate(X - 1, Z),
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
    
    /// <summary>
    /// Check if this LargeChunk contains a specific SmallChunk
    /// </summary>
    public bool ContainsSmallChunk(SmallChunkMapCoordinate smallChunk) => 
        smallChunk.ToLargeChunkCoordinate() == this;
    
    /// <summary>
    /// Get all SmallChunks within a taxicab radius of this LargeChunk's boundaries
    /// </summary>
    public List<SmallChunkMapCoordinate> GetSmallChunksInRadius(int radiusInLargeChunks)
    {
        // Scans the (2r + 1)² square of large-chunk offsets and keeps those within Manhattan
        // distance r of this chunk. It then expands each kept large chunk into its four small
        // chunks. With r = 1, 5 large chunks are kept and 20 small chunks are returned.
        var result = new List<SmallChunkMapCoordinate>();
        
        // A radius of 0 returns only this chunk's own four small chunks. A negative radius skips
        // both loops and returns an empty list.
        for (int dx = -radiusInLargeChunks; dx <= radiusInLargeChunks; dx++)
        {
            for (int dz = -radiusInLargeChunks; dz <= radiusInLargeChunks; dz++)
            {
                // Check if this LargeChunk is within taxicab distance
                if (Math.Abs(dx) + Math.Abs(dz) <= radiusInLargeChunks)
                {
                    var neighborChunk = new LargeChunkMapCoordinate(X + dx, Z + dz);
                    // Distinct large chunks never share small chunks, so the list holds no
                    // duplicates. Entries come in groups of four per large chunk, with dx in the
                    // outer loop and dz in the inner loop.
                    result.AddRange(neighborChunk.GetContainedSmallChunks());
                }
            }
        }
        
        return result;
    }
    
    public override string ToString() => $"LargeChunk(X: {X}, Z: {Z})";
    
    // Arithmetic operators for convenience
    public static LargeChunkMapCoordinate operator +(LargeChunkMapCoordinate a, LargeChunkMapCoordinate b) => 
        new(a.X + b.X, a.Z + b.Z);
    
    public static LargeChunkMapCoordinate operator -(LargeChunkMapCoordinate a, LargeChunkMapCoordinate b) => 
        new(a.X - b.X, a.Z - b.Z);
    
    public static LargeChunkMapCoordinate operator *(LargeChunkMapCoordinate a, int scalar) =>
        new(a.X * scalar, a.Z * scalar);
    
    public static LargeChunkMapCoordinate operator /(LargeChunkMapCoordinate a, int scalar) => 
        new(a.X / scalar, a.Z / scalar);
    
    public static LargeChunkMapCoordinate operator %(LargeChunkMapCoordinate a, int modulo) => 
        new(a.X % modulo, a.Z % modulo);
    
    // Equality comparison for dictionary keys
    public static bool operator ==(LargeChunkMapCoordinate left, LargeChunkMapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(LargeChunkMapCoordinate left, LargeChunkMapCoordinate right) =>
        !(left == right);
    
    public bool Equals(LargeChunkMapCoordinate other) => X == other.X && Z == other.Z;
    public bool Equals(IMapCoordinate other) => other is LargeChunkMapCoordinate coord && Equals(coord);
    public override bool Equals(object? obj) => obj is LargeChunkMapCoordinate other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (int X, int Z)(LargeChunkMapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    public static implicit operator LargeChunkMapCoordinate((int X, int Z) tuple) => 
        new(tuple.X, tuple.Z);
}

/// <summary>
/// Immutable MassiveChunk coordinate (contains 2x2 LargeChunks = 128x128 world blocks)
/// </summary>
[ProtoContract]
public readonly struct MassiveChunkMapCoordinate : IMapCoordinate, IChunkCoordinate
{
    /// <summary>
    /// This is the divisor WorldMapCoordinate.ToMassiveChunkCoordinate uses, twice the large chunk
    /// size.
    /// </summary>
    public const int CHUNK_SIZE = 128;
    public const int LARGE_CHUNKS_PER_SIDE = 2;
    public const int TOTAL_LARGE_CHUNKS = 4;
    
    [ProtoMember(1)] public int X { get; init; }
    [ProtoMember(2)] public int Z { get; init; }
    
    public MassiveChunkMapCoordinate(int x, int z)
    {
        X = x;
        Z = z;
    }
    
    /// <summary>
    /// Get the scale of this coordinate type
    /// </summary>
    public ChunkScale Scale => ChunkScale.Massive;
    
    /// <summary>
    /// Create another instance of this coordinate type
    /// </summary>
    IChunkCoordinate IChunkCoordinate.CreateCoordinate(int x, int z) => new MassiveChunkMapCoordinate(x, z);
    
    /// <summary>
    /// Get the northwest corner LargeChunk of this MassiveChunk
    /// </summary>
    public LargeChunkMapCoordinate ToNorthwestLargeChunk() => new(X * 2, Z * 2);
    
    /// <summary>
    /// Get all 4 LargeChunks contained within this MassiveChunk
    /// </summary>
    public LargeChunkMapCoordinate[] GetContainedLargeChunks()
    {
        // Massive chunk (0, 1) covers large chunks (0, 2) through (1, 3), listed NW, NE, SW, SE.
        int baseX = X * 2;
        int baseZ = Z * 2;
        
        return new[]
        {
            new LargeChunkMapCoordinate(baseX, baseZ),         // NW
            new LargeChunkMapCoordinate(baseX + 1, baseZ),     // NE  
            new LargeChunkMapCoordinate(baseX, baseZ + 1),     // SW
            new LargeChunkMapCoordinate(baseX + 1, baseZ + 1) // SE
        };
    }
    
    /// <summary>
    /// Get the LargeChunk by 2x2 quadrant within this MassiveChunk
    /// </summary>
    public LargeChunkMapCoordinate GetLargeChunkByQuadrant(int quadrant)
    {
        if (quadrant < 0 || quadrant > 3)
            throw new ArgumentOutOfRangeException(nameof(quadrant), "Quadrant must be 0-3");
        
        int baseX = X * 2;
        int baseZ = Z * 2;
        
        // Quadrant 3 of massive chunk (0, 1) resolves to column 1, row 1, giving large chunk (1,
        // 3). That matches GetQuadrantInMassiveChunk for that large chunk.
        int localX = quadrant % 2;
        int localZ = quadrant / 2;
        
        return new LargeChunkMapCoordinate(baseX + localX, baseZ + localZ);
    }
    
    /// <summary>
    /// Get the world coordinate of this chunk's corner
    /// </summary>
    public WorldMapCoordinate ToWorldCoordinate() =>
        new(X * CHUNK_SIZE, Z * CHUNK_SIZE);
    
    /// <summary>
    /// Massive chunk (0, 1) has its corner at (0, 128) and its centre at (64, 192).
    /// </summary>
    public WorldMapCoordinate GetCenterWorldCoordinate() =>
        new WorldMapCoordinate(X * CHUNK_SIZE + 64, Z * CHUNK_SIZE + 64);
    
    /// <summary>
    /// Get cardinal neighbors (up, right, down, left)
    /// </summary>
    public MassiveChunkMapCoordinate[] GetCardinalNeighbors() => new[]
    {
        new MassiveChunkMapCoordinate(X, Z - 1),     // North
        new MassiveChunkMapCoordinate(X + 1, Z),     // East  
        new MassiveChunkMapCoordinate(X, Z + 1),     // South
        new MassiveChunkMapCoordinate(X - 1, Z)      // West
    };
    
    /// <summary>
    /// Same direction mapping and exception as the other chunk scales.
    /// </summary>
    public MassiveChunkMapCoordinate GetCardinalNeighbor(CardinalDirection direction) =>
        direction switch
        {
            CardinalDirection.NORTH => new MassiveChunkMapCoordinate(X, Z - 1),
            CardinalDirection.EAST => new MassiveChunkMapCoordinate(X + 1, Z),
            CardinalDirection.SOUTH => new MassiveChunkMapCoordinate(X, Z + 1),
            CardinalDirection.WEST => new MassiveChunkMapCoordinate(X - 1, Z),
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
    
    /// <summary>
    /// Check if this MassiveChunk contains a specific LargeChunk
    /// </summary>
    public bool ContainsLargeChunk(LargeChunkMapCoordinate largeChunk) => 
        largeChunk.ToMassiveChunkCoordinate() == this;
    
    public override string ToString() => $"MassiveChunk(X: {X}, Z: {Z})";
    
    // Arithmetic operators for convenience
    public static MassiveChunkMapCoordinate operator +(MassiveChunkMapCoordinate a, MassiveChunkMapCoordinate b) => 
        new(a.X + b.X, a.Z + b.Z);
    
    public static MassiveChunkMapCoordinate operator -(MassiveChunkMapCoordinate a, MassiveChunkMapCoordinate b) => 
        new(a.X - b.X, a.Z - b.Z);
    
    public static MassiveChunkMapCoordinate operator *(MassiveChunkMapCoordinate a, int scalar) =>
        new(a.X * scalar, a.Z * scalar);
    
    /// <summary>
    /// Component-wise integer division; a scalar of 0 throws DivideByZeroException.
    /// </summary>
    public static MassiveChunkMapCoordinate operator /(MassiveChunkMapCoordinate a, int scalar) => 
        new(a.X / scalar, a.Z / scalar);
    
    public static MassiveChunkMapCoordinate operator %(MassiveChunkMapCoordinate a, int modulo) =>
        new(a.X % modulo, a.Z % modulo);
    
    // Equality comparison for dictionary keys
    public static bool operator ==(MassiveChunkMapCoordinate left, MassiveChunkMapCoordinate right) =>
        left.X == right.X && left.Z == right.Z;
    
    public static bool operator !=(MassiveChunkMapCoordinate left, MassiveChunkMapCoordinate right) =>
        !(left == right);
    
    public bool Equals(MassiveChunkMapCoordinate other) => X == other.X && Z == other.Z;
    public bool Equals(IMapCoordinate other) => other is MassiveChunkMapCoordinate coord && Equals(coord);
    public override bool Equals(object? obj) => obj is MassiveChunkMapCoordinate other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Z);
    
    // Implicit conversions to/from tuple
    public static implicit operator (int X, int Z)(MassiveChunkMapCoordinate coordinate) => 
        (coordinate.X, coordinate.Z);
    
    public static implicit operator MassiveChunkMapCoordinate((int X, int Z) tuple) => 
        new(tuple.X, tuple.Z);
}

/// <summary>
/// Static utility methods for chunk coordinate calculations
/// </summary>
public static class CoordinateDistance
{
    /// <summary>
    /// Calculate Manhattan distance between two SmallChunk coordinates
    /// </summary>
    public static int GetManhattanDistance(SmallChunkMapCoordinate a, SmallChunkMapCoordinate b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);
    
    /// <summary>
    /// Calculate Manhattan distance between two LargeChunk coordinates
    /// </summary>
    public static int GetManhattanDistance(LargeChunkMapCoordinate a, LargeChunkMapCoordinate b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);
    
    /// <summary>
    /// Calculate Manhattan distance between two world coordinates
    /// </summary>
    public static int GetManhattanDistance(WorldMapCoordinate a, WorldMapCoordinate b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);
    
    /// <summary>
    /// Calculate Manhattan distance between two pixel coordinates
    /// </summary>
    public static float GetManhattanDistance(PixelMapCoordinate a, PixelMapCoordinate b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);
}

/// <summary>
/// Static utility methods for chunk coordinate sets  
/// </summary>
public static class CoordinateSet
{
    /// <summary>
    /// Returns every small chunk within Manhattan distance radius of center, a diamond of 2r² + 2r
    /// + 1 chunks. Radius 2 gives 13, radius 0 gives only center, and a negative radius gives an
    /// empty set.
    /// </summary>
    public static HashSet<SmallChunkMapCoordinate> GetSmallChunksInTaxicabDistance(SmallChunkMapCoordinate center, int radius)
    {
        // The set relies on the struct's value equality and hash for membership tests.
        var result = new HashSet<SmallChunkMapCoordinate>();
        
        // The loops walk the bounding square, and the distance test trims its corners down to the
        // diamond.
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                // Check if this SmallChunk is within taxicab distance
                if (Math.Abs(dx) + Math.Abs(dz) <= radius)
                {
                    result.Add(new SmallChunkMapCoordinate(center.X + dx, center.Z + dz));
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Builds the same diamond in large-chunk units but returns the large chunks themselves. Radius
    /// 1 gives 5 entries, where LargeChunkMapCoordinate.GetSmallChunksInRadius gives 20 small
    /// chunks.
    /// </summary>
    public static HashSet<LargeChunkMapCoordinate> GetLargeChunksInTaxicabDistance(LargeChunkMapCoordinate center, int radius)
    {
        var result = new HashSet<LargeChunkMapCoordinate>();

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                // Check if this LargeChunk is within taxicab distance
                if (Math.Abs(dx) + Math.Abs(dz) <= radius)
                {
                    result.Add(new LargeChunkMapCoordinate(center.X + dx, center.Z + dz));
                }
            }
        }
        
        return result;
    }
}
