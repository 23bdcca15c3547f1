// The game's stand-in (not the game): small additions to the core types that the world code calls.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;

namespace Vintagestory.API.Common
{
    public partial class AssetLocation
    {
        /// <summary>The path alone for the game's own domain, else domain:path.</summary>
        public string ToShortString() => Domain == DefaultDomain ? Path : ToString();
    }

    public partial interface ICommandArgumentParser
    {
        /// <summary>True when the caller gave no value for this argument.</summary>
        bool IsMissing { get; }
    }

    public partial class ArgumentParser
    {
        public bool IsMissing => GetValue() == null;
    }

    public partial interface ILogger
    {
        void Warning(string message);
    }

    public partial class Logger
    {
        public void Warning(string message) => Log(EnumLogType.Warning, message);
    }

    public partial interface IMapRegion
    {
        IntDataMap2D BiomeMap { get; set; }
    }
}

namespace Vintagestory.Server
{
    public partial class MapRegionStandIn
    {
        public IntDataMap2D BiomeMap { get; set; }
    }
}

namespace Vintagestory.API.Config
{
    public static partial class GlobalConstants
    {
        public const int ChunkSize = 32;
        public const int GeneralChatGroup = 0;
        public const int CurrentChatGroup = -1;
    }

    public static partial class GameVersion
    {
        /// <summary>Compares dotted versions number by number ("1.9.0" is lower than "1.10.0"); text after '-' is ignored.</summary>
        public static bool IsLowerVersionThan(string version, string reference)
        {
            // Non-numeric parts read as 0 and any pre-release suffix is dropped. A pre-release
            // therefore compares equal to its release, and neither counts as lower. The game ranks
            // the pre-release below its release.
            int[] Parts(string v) => v.Split('-')[0].Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
            int[] a = Parts(version), b = Parts(reference);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x < y;
            }
            return false;
        }
    }
}

namespace Vintagestory.API.Util
{
    public static partial class ArrayExtensions
    {
        public static T[] Fill<T>(this T[] array, T value)
        {
            Array.Fill(array, value);
            return array;
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class Vec2d
    {
        public static Vec2d operator /(Vec2d v, double d) => new(v.X / d, v.Y / d);
        public static Vec2d operator *(Vec2d v, double d) => new(v.X * d, v.Y * d);
        public static Vec2d operator +(Vec2d a, Vec2d b) => new(a.X + b.X, a.Y + b.Y);
        public static Vec2d operator -(Vec2d a, Vec2d b) => new(a.X - b.X, a.Y - b.Y);
    }

    public partial struct FastVec3f
    {
        public FastVec3f(Vec3f v) { X = v.X; Y = v.Y; Z = v.Z; }
    }

    public partial class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    /// <summary>Simplex octaves normalized to 0..1, built from an octave count, base frequency and persistence.</summary>
    public partial class NewNormalizedSimplexFractalNoise
    {
        readonly NormalizedSimplexNoise noise;
        NewNormalizedSimplexFractalNoise(NormalizedSimplexNoise noise) { this.noise = noise; }
        public static NewNormalizedSimplexFractalNoise FromDefaultOctaves(int quantityOctaves, double baseFrequency, double persistence, long seed)
            => new(NormalizedSimplexNoise.FromDefaultOctaves(quantityOctaves, baseFrequency, persistence, seed));
        public double Noise(double x, double y, double z) => noise.Noise(x, y, z);
    }
}

namespace Vintagestory.GameContent
{
    public partial class StoryStructureLocation
    {
        public Cuboidi Location;
    }
}
