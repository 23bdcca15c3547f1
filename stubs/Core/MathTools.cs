// The game's stand-in (not the game): the math types every mod uses, in their plainest form.
namespace Vintagestory.API.MathTools;

public partial class BlockPos : IEquatable<BlockPos>
{
    public int X, Y, Z;
    public int dimension;
    public BlockPos() { }
    public BlockPos(int dim) { dimension = dim; }
    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
    public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
    public int InternalY => Y + dimension * 32768;
    public int Dimension => dimension;
    public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
    public BlockPos Set(BlockPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; dimension = pos.dimension; return this; }
    public BlockPos SetDimension(int dim) { dimension = dim; return this; }
    public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
    public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
    public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
    public BlockPos DownCopy(int n = 1) => AddCopy(0, -n, 0);
    public BlockPos NorthCopy(int n = 1) => AddCopy(0, 0, -n);
    public BlockPos SouthCopy(int n = 1) => AddCopy(0, 0, n);
    public BlockPos EastCopy(int n = 1) => AddCopy(n, 0, 0);
    public BlockPos WestCopy(int n = 1) => AddCopy(-n, 0, 0);
    public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
    public double DistanceTo(BlockPos p) => Math.Sqrt((double)(X - p.X) * (X - p.X) + (double)(Y - p.Y) * (Y - p.Y) + (double)(Z - p.Z) * (Z - p.Z));
    public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
    public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => $"{X}, {Y}, {Z}";
}

public partial class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    public Vec3d Set(Vec3d v) { X = v.X; Y = v.Y; Z = v.Z; return this; }
    public Vec3d Clone() => new Vec3d(X, Y, Z);
    public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    public Vec3d Add(Vec3d v) { X += v.X; Y += v.Y; Z += v.Z; return this; }
    public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
    public Vec3d AddCopy(Vec3d v) => new Vec3d(X + v.X, Y + v.Y, Z + v.Z);
    public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
    public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vec3d Normalize() { var l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
    public double DistanceTo(Vec3d v) => Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));
    public double DistanceTo(double x, double y, double z) => Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
    public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    public override string ToString() => $"x={X}, y={Y}, z={Z}";
}

public partial class Vec3f
{
    public float X, Y, Z;
    public Vec3f() { }
    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
    public Vec3f Clone() => new Vec3f(X, Y, Z);
    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public Vec3f Normalize() { var l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
    public override string ToString() => $"x={X}, y={Y}, z={Z}";
}

public partial class Vec3i
{
    public int X, Y, Z;
    public Vec3i() { }
    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    public override bool Equals(object obj) => obj is Vec3i v && v.X == X && v.Y == Y && v.Z == Z;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public partial class Vec2i
{
    public int X, Y;
    public Vec2i() { }
    public Vec2i(int x, int y) { X = x; Y = y; }
    public override bool Equals(object obj) => obj is Vec2i v && v.X == X && v.Y == Y;
    public override int GetHashCode() => HashCode.Combine(X, Y);
}

public static partial class GameMath
{
    public const float PI = MathF.PI;
    public const float DEG2RAD = MathF.PI / 180f;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
    public static int Mod(int k, int n) => ((k % n) + n) % n;
    public static float Mod(float k, float n) => ((k % n) + n) % n;
    public static double Mod(double k, double n) => ((k % n) + n) % n;
}

public static partial class ColorUtil
{
    /// <summary>"#rrggbb" or "#rrggbbaa" to four doubles 0..1 (alpha 1 when absent).</summary>
    public static double[] Hex2Doubles(string hex)
    {
        hex = hex.TrimStart('#');
        double Part(int i) => Convert.ToInt32(hex.Substring(i, 2), 16) / 255.0;
        return new[] { Part(0), Part(2), Part(4), hex.Length >= 8 ? Part(6) : 1.0 };
    }
}
