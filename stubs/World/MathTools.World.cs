// The game's stand-in (not the game): math and data helpers used by world generation, written plainly: facings,
// 2D vectors, seeded random numbers, gradient noise, colour packing and the padded 2D int maps of map regions.
using Vintagestory.API.Common;

namespace Vintagestory.API.MathTools
{
    public partial class BlockFacing
    {
        public static readonly BlockFacing NORTH = new(0, "north", 0, 0, -1);
        public static readonly BlockFacing EAST = new(1, "east", 1, 0, 0);
        public static readonly BlockFacing SOUTH = new(2, "south", 0, 0, 1);
        public static readonly BlockFacing WEST = new(3, "west", -1, 0, 0);
        public static readonly BlockFacing UP = new(4, "up", 0, 1, 0);
        public static readonly BlockFacing DOWN = new(5, "down", 0, -1, 0);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };

        public int Index { get; }
        public string Code { get; }
        public Vec3i Normali { get; }
        public Vec3f Normalf { get; }
        BlockFacing(int index, string code, int x, int y, int z) { Index = index; Code = code; Normali = new Vec3i(x, y, z); Normalf = new Vec3f(x, y, z); }
        public BlockFacing Opposite => Index < 4 ? HORIZONTALS[(Index + 2) % 4] : Index == 4 ? DOWN : UP;
        /// <summary>The next horizontal facing clockwise seen from above (north, east, south, west).</summary>
        public BlockFacing GetCW() => Index < 4 ? HORIZONTALS[(Index + 1) % 4] : this;
        public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());
        public override string ToString() => Code;
    }

    /// <summary>The eight compass directions; the index is the direction's number.</summary>
    public partial class Cardinal
    {
        public static readonly Cardinal North = new(0, "n", 0, -1), NorthEast = new(1, "ne", 1, -1), East = new(2, "e", 1, 0), SouthEast = new(3, "se", 1, 1),
            South = new(4, "s", 0, 1), SouthWest = new(5, "sw", -1, 1), West = new(6, "w", -1, 0), NorthWest = new(7, "nw", -1, -1);
        public static readonly Cardinal[] ALL = { North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest };
        public int Index { get; }
        public string Code { get; }
        public Vec3i Normali { get; }
        Cardinal(int index, string code, int x, int z) { Index = index; Code = code; Normali = new Vec3i(x, 0, z); }
        public static explicit operator int(Cardinal cardinal) => cardinal.Index;
    }

    public partial class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
        public Vec2d Set(double x, double y) { X = x; Y = y; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y);
        public double DistanceTo(Vec2d v) => Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y));
    }

    public partial struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public FastVec3f Normalize() { float l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public FastVec3f Cross(FastVec3f b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public float Dot(FastVec3f b) => X * b.X + Y * b.Y + Z * b.Z;
        public static FastVec3f operator *(FastVec3f a, float f) => new(a.X * f, a.Y * f, a.Z * f);
        public static FastVec3f operator *(float f, FastVec3f a) => new(a.X * f, a.Y * f, a.Z * f);
        public static FastVec3f operator +(FastVec3f a, FastVec3f b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static FastVec3f operator -(FastVec3f a, FastVec3f b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public partial class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }

    public partial struct XZ : IEquatable<XZ>
    {
        public int X, Z;
        public XZ(int x, int z) { X = x; Z = z; }
        public bool Equals(XZ other) => X == other.X && Z == other.Z;
        public override bool Equals(object obj) => obj is XZ other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Z);
    }

    public partial interface IRandom
    {
        int NextInt(int max);
        int NextInt();
        float NextFloat();
        double NextDouble();
    }

    /// <summary>A linear congruential generator seeded per world and per position.</summary>
    public partial class LCGRandom : IRandom
    {
        readonly long worldSeed;
        long state;
        public LCGRandom() : this(0) { }
        public LCGRandom(long seed) { worldSeed = seed; state = seed; }
        public void InitPositionSeed(int x, int z) => state = Mix(worldSeed, x, z, 0);
        public void InitPositionSeed(int x, int y, int z) => state = Mix(worldSeed, x, z, y);
        static long Mix(long seed, long a, long b, long c)
        {
            ulong h = (ulong)seed * 0x9E3779B97F4A7C15UL;
            h ^= (ulong)a * 0xBF58476D1CE4E5B9UL; h = (h ^ (h >> 31)) * 0x94D049BB133111EBUL;
            h ^= (ulong)b * 0xD6E8FEB86659FD93UL; h = (h ^ (h >> 29)) * 0xBF58476D1CE4E5B9UL;
            h ^= (ulong)c * 0x94D049BB133111EBUL; h ^= h >> 32;
            return (long)h;
        }
        int Next31()
        {
            state = state * 6364136223846793005L + 1442695040888963407L;
            return (int)((ulong)state >> 33);
        }
        public int NextInt(int max) => max <= 0 ? 0 : Next31() % max;
        public int NextInt() => Next31();
        public float NextFloat() => (Next31() & 0xFFFFFF) / (float)0x1000000;
        public double NextDouble() => (Next31() & 0x7FFFFFFF) / (double)0x80000000L;
    }

    /// <summary>
    /// Only UNIFORM exists here, while the game's EnumDistribution also has others such as TRIANGLE
    /// and GAUSSIAN. So any code that selects another distribution by name has nothing to bind to
    /// in this stub.
    /// </summary>
    public enum EnumDistribution { UNIFORM }

    /// <summary>A number drawn around avg, at most var away.</summary>
    public partial class NatFloat
    {
        /// <summary>
        /// Only the average, the variance and the distribution are stored. Nothing here draws a
        /// value, unlike the game's NatFloat, whose nextFloat returns a number around avg.
        /// </summary>
        public float avg, var;
        public EnumDistribution dist;
        public NatFloat(float averagevalue, float variance, EnumDistribution distribution) { avg = averagevalue; var = variance; dist = distribution; }
        public static NatFloat createUniform(float averagevalue, float variance) => new(averagevalue, variance, EnumDistribution.UNIFORM);
    }

    /// <summary>
    /// Only LINEAR and ROOT exist here, while the game's EnumTransformFunction has more, such as
    /// QUADRATIC. Like NatFloat, EvolvingNatFloat below only stores its transform and factor. It
    /// has no method that applies them over time, unlike the game's, whose nextFloat does.
    /// </summary>
    public enum EnumTransformFunction { LINEAR, ROOT }

    /// <summary>A value that changes over a particle's life by a transform function scaled by factor.</summary>
    public partial class EvolvingNatFloat
    {
        public EnumTransformFunction transform;
        public float factor;
        public EvolvingNatFloat() { }
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { this.transform = transform; this.factor = factor; }
        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new(transform, factor);
    }

    /// <summary>One octave of 2D/3D simplex gradient noise over a seeded permutation table.</summary>
    public partial class SimplexNoiseOctave
    {
        byte[] perm = new byte[256];
        byte[] perm2D = new byte[256];
        static readonly (double x, double y)[] Gradients2D = Enumerable.Range(0, 16).Select(i => (Math.Cos(i * Math.PI / 8), Math.Sin(i * Math.PI / 8))).ToArray();

        public SimplexNoiseOctave(long seed)
        {
            var rnd = new Random((int)(seed ^ (seed >> 32)));
            for (int i = 0; i < 256; i++) perm[i] = (byte)i;
            for (int i = 255; i > 0; i--) { int j = rnd.Next(i + 1); (perm[i], perm[j]) = (perm[j], perm[i]); }
            for (int i = 0; i < 256; i++) perm2D[i] = (byte)(perm[i] & 15);
        }

        /// <summary>2D simplex noise, about -1 to 1.</summary>
        public double Evaluate(double x, double y)
        {
            const double F2 = 0.36602540378443865, G2 = 0.21132486540518713;
            double s = (x + y) * F2;
            int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s);
            double t = (i + j) * G2;
            double x0 = x - (i - t), y0 = y - (j - t);
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            double x1 = x0 - i1 + G2, y1 = y0 - j1 + G2, x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
            int ii = i & 255, jj = j & 255;
            double n = Corner(x0, y0, perm2D[(ii + perm[jj]) & 255]) + Corner(x1, y1, perm2D[(ii + i1 + perm[(jj + j1) & 255]) & 255]) + Corner(x2, y2, perm2D[(ii + 1 + perm[(jj + 1) & 255]) & 255]);
            return 70.0 * n;
        }

        static double Corner(double x, double y, int g)
        {
            double t = 0.5 - x * x - y * y;
            if (t < 0) return 0;
            t *= t;
            return t * t * (Gradients2D[g].x * x + Gradients2D[g].y * y);
        }

        /// <summary>
        /// The 3D value is the 2D value of a skewed projection, unlike the game's octave, which
        /// evaluates true 3D simplex noise. With k = 0.57735, the point (x, y, z) maps to (x + zk,
        /// y - zk). So (x, y, z) and (x + k, y - k, z - 1) both map to the same 2D point and give
        /// equal noise.
        /// </summary>
        public double Evaluate(double x, double y, double z) => Evaluate(x + z * 0.5773502691896258, y - z * 0.5773502691896258);
    }

    /// <summary>Octaves of simplex noise: the sum of amplitude times octave value at the octave's frequency.</summary>
    public partial class SimplexNoise
    {
        public double[] amplitudes;
        public double[] frequencies;
        public SimplexNoiseOctave[] octaves;
        public long seed;

        public SimplexNoise(double[] inputAmplitudes, double[] inputFrequencies, long seed)
        {
            amplitudes = inputAmplitudes;
            frequencies = inputFrequencies;
            this.seed = seed;
            octaves = new SimplexNoiseOctave[amplitudes.Length];
            for (int i = 0; i < octaves.Length; i++) octaves[i] = new SimplexNoiseOctave(seed * 65599 + i);
        }

        public double Noise(double x, double y)
        {
            double value = 0;
            for (int i = 0; i < octaves.Length; i++) value += amplitudes[i] * octaves[i].Evaluate(x * frequencies[i], y * frequencies[i]);
            return value;
        }

        public double Noise(double x, double y, double z)
        {
            double value = 0;
            for (int i = 0; i < octaves.Length; i++) value += amplitudes[i] * octaves[i].Evaluate(x * frequencies[i], y * frequencies[i], z * frequencies[i]);
            return value;
        }
    }

    /// <summary>Simplex octaves scaled into 0..1 (0.5 on average).</summary>
    public partial class NormalizedSimplexNoise
    {
        readonly SimplexNoise noise;
        readonly double amplitudeSum;
        public NormalizedSimplexNoise(double[] inputAmplitudes, double[] inputFrequencies, long seed)
        {
            noise = new SimplexNoise(inputAmplitudes, inputFrequencies, seed);
            amplitudeSum = Math.Max(1e-9, inputAmplitudes.Sum());
        }
        public static NormalizedSimplexNoise FromDefaultOctaves(int quantityOctaves, double baseFrequency, double persistence, long seed)
        {
            var amps = new double[quantityOctaves];
            var freqs = new double[quantityOctaves];
            for (int i = 0; i < quantityOctaves; i++) { freqs[i] = Math.Pow(2, i) * baseFrequency; amps[i] = Math.Pow(persistence, i); }
            return new NormalizedSimplexNoise(amps, freqs, seed);
        }
        public double Noise(double x, double y) => Math.Clamp(0.5 + noise.Noise(x, y) / (2 * amplitudeSum), 0, 1);
        public double Noise(double x, double y, double z) => Math.Clamp(0.5 + noise.Noise(x, y, z) / (2 * amplitudeSum), 0, 1);
    }

    public static partial class GameMath
    {
        public static float BiLerp(float topleft, float topright, float botleft, float botright, float x, float z)
        {
            float top = topleft + (topright - topleft) * x;
            float bot = botleft + (botright - botleft) * x;
            return top + (bot - top) * z;
        }
        public static double BiLerp(double topleft, double topright, double botleft, double botright, double x, double z)
        {
            double top = topleft + (topright - topleft) * x;
            double bot = botleft + (botright - botleft) * x;
            return top + (bot - top) * z;
        }
        /// <summary>Interpolates each of the four colour bytes separately.</summary>
        public static int BiLerpRgbColor(float lx, float lz, int topleft, int topright, int botleft, int botright)
        {
            int result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                float v = BiLerp((topleft >> shift) & 0xff, (topright >> shift) & 0xff, (botleft >> shift) & 0xff, (botright >> shift) & 0xff, lx, lz);
                result |= (Math.Clamp((int)v, 0, 255) & 0xff) << shift;
            }
            return result;
        }
        public static float Sin(float value) => MathF.Sin(value);
        public static float Cos(float value) => MathF.Cos(value);
        public static double Sin(double value) => Math.Sin(value);
        public static double Cos(double value) => Math.Cos(value);
        /// <summary>MurmurHash3 finalizer-mixed hash of three ints.</summary>
        public static int MurmurHash3(int x, int y, int z)
        {
            uint h = 0x9747b28c;
            foreach (int v in new[] { x, y, z })
            {
                uint k = (uint)v * 0xcc9e2d51; k = (k << 15) | (k >> 17); k *= 0x1b873593;
                h ^= k; h = (h << 13) | (h >> 19); h = h * 5 + 0xe6546b64;
            }
            h ^= 12; h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
            return (int)h;
        }
    }

    public static partial class ColorUtil
    {
        /// <summary>Packs four 0..255 channels as r | g &lt;&lt; 8 | b &lt;&lt; 16 | a &lt;&lt; 24.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => (r & 0xff) | (g & 0xff) << 8 | (b & 0xff) << 16 | (a & 0xff) << 24;
        /// <summary>Hue, saturation and value (0..255 each) to a packed colour with the red channel in the low byte.</summary>
        public static int HsvToRgb(int h, int s, int v)
        {
            if (s == 0) return v | v << 8 | v << 16;
            int region = h / 43;
            int remainder = (h - region * 43) * 6;
            int p = (v * (255 - s)) >> 8, q = (v * (255 - ((s * remainder) >> 8))) >> 8, t = (v * (255 - ((s * (255 - remainder)) >> 8))) >> 8;
            (int r, int g, int b) = region switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
            return r | g << 8 | b << 16;
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDouble(string key, double defaultValue = 0);
        bool GetBool(string key, bool defaultValue = false);
        string GetString(string key, string defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        void SetInt(string key, int value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        ITreeAttribute Clone();
    }

    public partial class ScalarAttribute : IAttribute
    {
        public object Value;
        public ScalarAttribute(object value) { Value = value; }
        public object GetValue() => Value;
    }

    /// <summary>Named values and nested trees, as block entities save them.</summary>
    public partial class TreeAttribute : ITreeAttribute
    {
        readonly Dictionary<string, IAttribute> values = new();
        public object GetValue() => this;
        public IAttribute this[string key] { get => values.TryGetValue(key, out var v) ? v : null; set { if (value == null) values.Remove(key); else values[key] = value; } }
        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) => values.Remove(key);
        T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v.GetValue() is T t ? t : defaultValue;
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public ITreeAttribute GetTreeAttribute(string key) => values.TryGetValue(key, out var v) ? v as ITreeAttribute : null;
        public void SetInt(string key, int value) => values[key] = new ScalarAttribute(value);
        public void SetLong(string key, long value) => values[key] = new ScalarAttribute(value);
        public void SetFloat(string key, float value) => values[key] = new ScalarAttribute(value);
        public void SetDouble(string key, double value) => values[key] = new ScalarAttribute(value);
        public void SetBool(string key, bool value) => values[key] = new ScalarAttribute(value);
        public void SetString(string key, string value) => values[key] = new ScalarAttribute(value);
        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            // Only nested trees are copied here, and scalar entries are shared with the original.
            // A change to a ScalarAttribute's Value through the copy therefore shows in both
            // trees, unlike the game's Clone, which clones each attribute.
            foreach (var (k, v) in values) copy.values[k] = v is ITreeAttribute t ? t.Clone() : v;
            return copy;
        }
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A read-only view of a JSON value (block attributes, behaviour properties).</summary>
    public partial class JsonObject
    {
        readonly Newtonsoft.Json.Linq.JToken token;
        public JsonObject(Newtonsoft.Json.Linq.JToken token) { this.token = token; }
        public bool Exists => token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null;
        public JsonObject this[string key] => new((token as Newtonsoft.Json.Linq.JObject)?[key]);
        public float AsFloat(float defaultValue = 0) => Exists ? token.ToObject<float>() : defaultValue;
    }
}

namespace Vintagestory.ServerMods
{
    /// <summary>A square map of ints with padding on its top-left and bottom-right edges (map regions keep these).</summary>
    public partial class IntDataMap2D
    {
        public int[] Data = Array.Empty<int>();
        public int Size;
        public int TopLeftPadding;
        public int BottomRightPadding;
        public int InnerSize => Size - TopLeftPadding - BottomRightPadding;

        public int GetInt(int x, int z) => Data[z * Size + x];
        public void SetInt(int x, int z, int value) => Data[z * Size + x] = value;
        public int GetUnpaddedInt(int x, int z) => Data[(z + TopLeftPadding) * Size + x + TopLeftPadding];

        /// <summary>The colour at a fractional unpadded position, each byte interpolated between the four surrounding cells.</summary>
        public int GetUnpaddedColorLerped(float x, float z)
        {
            int ix = (int)x, iz = (int)z;
            float fx = x - ix, fz = z - iz;
            int Cell(int cx, int cz) => GetUnpaddedInt(Math.Min(cx, InnerSize - 1 + BottomRightPadding), Math.Min(cz, InnerSize - 1 + BottomRightPadding));
            return Vintagestory.API.MathTools.GameMath.BiLerpRgbColor(fx, fz, Cell(ix, iz), Cell(ix + 1, iz), Cell(ix, iz + 1), Cell(ix + 1, iz + 1));
        }
    }
}
