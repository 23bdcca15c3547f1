/*
 * The terrain's 3D fractal noise, evaluated one block column at a time. Each octave is a seeded 3D
 * gradient noise in [-1, 1] at twice the previous octave's frequency. ForColumn fixes the column
 * (x, z) and the landform-blended amplitudes and thresholds of every octave, so a column only
 * varies with Y. An octave contributes its amplitude times (noise - threshold); the sum is the raw
 * density, and NoiseValueCurveInverse turns a landform Y threshold in (0, 1) into that scale. Near
 * streams the positive (mound) part of each octave is damped, more so for the finer octaves:
 * the asymmetric mound canyoning that carves through bumps in a stream's way.
 */
using System;
using Watersheds.Config;

namespace Watersheds.WorldGen.Terrain;

public class WatershedsNormalizedSimplexFractalNoise
{
    private readonly double[] frequencies;
    private readonly double[] amplitudes;
    private readonly byte[][] permutations;

    public int OctaveCount => frequencies.Length;

    public WatershedsNormalizedSimplexFractalNoise(double[] amplitudes, double[] frequencies, long seed)
    {
        this.amplitudes = amplitudes;
        this.frequencies = frequencies;
        permutations = new byte[frequencies.Length][];
        for (int i = 0; i < frequencies.Length; i++)
        {
            permutations[i] = CreatePermutation(seed + (i * 7919L) + 1);
        }
    }

    /// <summary>
    /// Octave i runs at baseFrequency * 2^i with amplitude persistence^i.
    /// </summary>
    public static WatershedsNormalizedSimplexFractalNoise FromDefaultOctaves(int octaves, double baseFrequency, double persistence, long seed)
    {
        double[] frequencies = new double[octaves];
        double[] amplitudes = new double[octaves];
        for (int i = 0; i < octaves; i++)
        {
            frequencies[i] = baseFrequency * Math.Pow(2, i);
            amplitudes[i] = Math.Pow(persistence, i);
        }
        return new WatershedsNormalizedSimplexFractalNoise(amplitudes, frequencies, seed);
    }

    /// <summary>
    /// amps and thresholds are the column's per-octave landform values; a threshold counts
    /// thresholdNoiseScale times in noise units. The arrays are held, not copied.
    /// </summary>
    public ColumnNoise ForColumn(double thresholdNoiseScale, double[] amps, double[] thresholds, double x, double z)
        => new(this, thresholdNoiseScale, amps, thresholds, x, z);

    /// <summary>
    /// The raw density that the curve 0.5 + 0.5 v / sqrt(1 + v^2), which squashes densities into
    /// (0, 1) with 0 at 0.5, maps to the given value. 1 or more gives positive infinity, 0 or less
    /// negative infinity.
    /// </summary>
    public static double NoiseValueCurveInverse(double curved)
    {
        if (curved >= 1) return double.PositiveInfinity;
        if (curved <= 0) return double.NegativeInfinity;
        double t = (2 * curved) - 1;
        return t / Math.Sqrt(1 - (t * t));
    }

    /// <summary>Gradient noise of one octave at a point, in [-1, 1].</summary>
    private double OctaveNoise(int octave, double x, double y, double z)
    {
        double f = frequencies[octave];
        return GradientNoise(permutations[octave], x * f, y * f, z * f);
    }

    private static byte[] CreatePermutation(long seed)
    {
        byte[] table = new byte[512];
        for (int i = 0; i < 256; i++) table[i] = (byte)i;
        ulong state = (ulong)seed ^ 0x9E3779B97F4A7C15UL;
        for (int i = 255; i > 0; i--)
        {
            state = (state * 6364136223846793005UL) + 1442695040888963407UL;
            int j = (int)((state >> 33) % (ulong)(i + 1));
            (table[i], table[j]) = (table[j], table[i]);
        }
        Array.Copy(table, 0, table, 256, 256);
        return table;
    }

    private static double GradientNoise(byte[] perm, double x, double y, double z)
    {
        int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
        double xf = x - xi, yf = y - yi, zf = z - zi;
        xi &= 255; yi &= 255; zi &= 255;
        double u = Fade(xf), v = Fade(yf), w = Fade(zf);

        int a = perm[xi] + yi, aa = perm[a] + zi, ab = perm[a + 1] + zi;
        int b = perm[xi + 1] + yi, ba = perm[b] + zi, bb = perm[b + 1] + zi;

        double x1 = Lerp(u, Grad(perm[aa], xf, yf, zf), Grad(perm[ba], xf - 1, yf, zf));
        double x2 = Lerp(u, Grad(perm[ab], xf, yf - 1, zf), Grad(perm[bb], xf - 1, yf - 1, zf));
        double y1 = Lerp(v, x1, x2);
        x1 = Lerp(u, Grad(perm[aa + 1], xf, yf, zf - 1), Grad(perm[ba + 1], xf - 1, yf, zf - 1));
        x2 = Lerp(u, Grad(perm[ab + 1], xf, yf - 1, zf - 1), Grad(perm[bb + 1], xf - 1, yf - 1, zf - 1));
        double result = Lerp(w, y1, Lerp(v, x1, x2));
        return Math.Clamp(result, -1, 1);
    }

    private static double Fade(double t) => t * t * t * ((t * ((t * 6) - 15)) + 10);
    private static double Lerp(double t, double a, double b) => a + (t * (b - a));

    private static double Grad(int hash, double x, double y, double z)
    {
        int h = hash & 15;
        double u = h < 8 ? x : y;
        double v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
        return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
    }

    /// <summary>
    /// The noise of one block column. Only valid while the amplitude and threshold arrays it was
    /// made from are unchanged (they are per-thread scratch in the terrain pass).
    /// </summary>
    public readonly struct ColumnNoise
    {
        private readonly WatershedsNormalizedSimplexFractalNoise noise;
        private readonly double thresholdNoiseScale;
        private readonly double[] amps;
        private readonly double[] thresholds;
        private readonly double x;
        private readonly double z;

        /// <summary>Lowest raw density any Y of this column can reach.</summary>
        public double BoundMin { get; }

        /// <summary>Highest raw density any Y of this column can reach.</summary>
        public double BoundMax { get; }

        internal ColumnNoise(WatershedsNormalizedSimplexFractalNoise noise, double thresholdNoiseScale, double[] amps, double[] thresholds, double x, double z)
        {
            this.noise = noise;
            this.thresholdNoiseScale = thresholdNoiseScale;
            this.amps = amps;
            this.thresholds = thresholds;
            this.x = x;
            this.z = z;

            double min = 0, max = 0;
            int count = Math.Min(noise.OctaveCount, amps.Length);
            for (int i = 0; i < count; i++)
            {
                double amplitude = Math.Abs(amps[i] * noise.amplitudes[i]);
                double threshold = thresholds[i] * thresholdNoiseScale;
                min += amplitude * (-1 - threshold);
                max += amplitude * (1 - threshold);
            }
            BoundMin = min;
            BoundMax = max;
        }

        /// <summary>
        /// Raw density at y plus offset (callers pass the negated inverse-curved threshold, so a
        /// positive result means solid). canyonNoiseReduction weakens the mound canyoning, which
        /// leaves rougher walls.
        /// </summary>
        public double NoiseSign(int y, double offset, float streamInfluence, float canyonNoiseReduction = 0f)
            => Evaluate(y, offset, streamInfluence, canyonNoiseReduction, null);

        public NoiseSignDiagnostics NoiseSignWithDiagnostics(int startY, double threshold, float streamInfluence)
        {
            int count = Math.Min(noise.OctaveCount, amps.Length);
            OctaveDiagnostic[] details = new OctaveDiagnostic[count];
            double sign = Evaluate(startY, threshold, streamInfluence, 0f, details);
            return new NoiseSignDiagnostics(sign, sign > 0, details);
        }

        private double Evaluate(int y, double offset, float streamInfluence, float canyonNoiseReduction, OctaveDiagnostic[]? details)
        {
            int count = Math.Min(noise.OctaveCount, amps.Length);
            bool canyoning = streamInfluence > 0 && WatershedsConfigAccess.ENABLE_STREAM_MOUND_CANYONING;
            double strength = canyoning ? WatershedsConfigAccess.STREAM_MOUND_CANYONING_STRENGTH : 0;

            // What the octaves still to come could add or take away, for the early exit.
            double remainingMax = BoundMax, remainingMin = BoundMin;
            double accumulated = offset;
            for (int i = 0; i < count; i++)
            {
                double amplitude = amps[i] * noise.amplitudes[i];
                double threshold = thresholds[i] * thresholdNoiseScale;
                remainingMax -= Math.Abs(amplitude) * (1 - threshold);
                remainingMin -= Math.Abs(amplitude) * (-1 - threshold);

                double raw = noise.OctaveNoise(i, x, y, z);
                // Finer octaves are canyoned harder: the fade-in rises exponentially with the octave.
                double fadeIn = 1 - Math.Exp(-i / 2.0);
                double canyoningFactor = canyoning
                    ? 1 / (1 + (strength * streamInfluence * fadeIn / (1 + Math.Max(0, canyonNoiseReduction))))
                    : 1;
                bool carving = raw > 0 && canyoningFactor < 1;
                double effectiveAmplitude = carving ? amplitude * canyoningFactor : amplitude;
                double contribution = (effectiveAmplitude * raw) - (amplitude * threshold);

                double before = accumulated;
                accumulated += contribution;
                bool earlyExit = accumulated + remainingMin > 0 || accumulated + remainingMax <= 0;

                if (details != null)
                {
                    details[i] = new OctaveDiagnostic(i, raw, amplitude, fadeIn, effectiveAmplitude, canyoningFactor, threshold, carving, contribution, before, earlyExit);
                }
                else if (earlyExit)
                {
                    // The remaining octaves cannot change the sign any more.
                    return accumulated + (accumulated > 0 ? remainingMin : remainingMax);
                }
            }
            return accumulated;
        }
    }

    public readonly record struct NoiseSignDiagnostics(double FinalNoiseSign, bool IsSolid, OctaveDiagnostic[] OctaveDetails);

    public readonly record struct OctaveDiagnostic(
        int OctaveIndex,
        double RawNoiseValue,
        double Amplitude,
        double FadeInFactor,
        double EffectiveAmplitude,
        double CanyoningFactor,
        double Threshold,
        bool CarvingApplied,
        double Contribution,
        double AccumulatedValueBefore,
        bool EarlyExitTriggered);
}
