/*
 * Computes the 2D warp offset of a pair of game distortion noises (X and Z) by evaluating
 * OpenSimplex warp against the game's own tables. A static constructor flattens the game's lookup
 * chains into arrays once. GetOrCreate then builds a sampler through TryCreate and caches it for
 * the last pair seen; the sampler holds each octave's frequency, amplitude and four permutation
 * tables. WarpVector sums the octaves for one point, and WarpVectorBatch sends groups of four
 * points through the AVX path and the rest through the scalar one. Both paths skew the point, pick
 * a chain of up to four lattice contributions, and find gradients via WarpGradientIndex.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Vintagestory.API.MathTools;

namespace Watersheds.WorldGen.Terrain;

/// <summary>
/// Optimized evaluator for the 2D warp vector of a pair of distortion
/// <see cref="SimplexNoise"/> instances (one for X, one for Z). The game's
/// OpenSimplex lookup and warp vector tables and each octave's permutation
/// tables are read through reflection; if any of them cannot be read, no
/// sampler is produced and the caller keeps the original path.
/// </summary>
public sealed class WatershedsFairWarpNoise
{
    // Constants of the game's 2D OpenSimplex implementation.
    private const double STRETCH_2D = -0.211324865405187;
    /// <summary>
    /// SQUISH_2D maps a lattice corner back to input space, undoing the STRETCH_2D skew;
    /// NORM_2D_WARP scales each octave's summed contributions into that octave's output.
    /// </summary>
    private const double SQUISH_2D = 0.366025403784439;
    private const double NORM_2D_WARP = 0.020435461373899677;

    /// <summary>
    /// One lookup chain per value of contribStart, which packs six bits from the point's position
    /// in its cell, so 64 chains cover every case.
    /// </summary>
    private const int HashCount = 1 << 6;
    /// <summary>
    /// Each chain is stored as exactly four slots; a chain with more nodes makes the static
    /// constructor fail.
    /// </summary>
    private const int ContributionsPerChain = 4;
    /// <summary>
    /// Added to the point's offset, this makes the squared distance about 1e20, so 2 minus that is
    /// negative: the slot is skipped in the scalar path and clamped to zero in the AVX path.
    /// </summary>
    private const double UnusedContributionOffset = 1e10;

    // Static per-hash-slot offset table, populated once from the game's own OpenSimplex tables via reflection.
    // Entries for unused contribution slots hold UnusedContributionOffset, which always fails the t^2 > 0 test,
    // so the unused slots cannot contribute when included unconditionally.
    // Layout key: [(hash * ContributionsPerChain + contributionSlot) * 2 + (0 = dx, 1 = dy)].
    private static readonly double[] s_contribOffsets;
    /// <summary>
    /// Integer lattice offsets (xsb, ysb) per slot, in the same layout as s_contribOffsets; unused
    /// slots keep the array default of 0, so the AVX path, which looks up gradients for every slot,
    /// still gets the base cell.
    /// </summary>
    private static readonly int[] s_contribCellOffsets;
    /// <summary>
    /// The game's warp vector array itself, held by reference; WarpGradientIndex returns a start
    /// index into it, with six values read per entry.
    /// </summary>
    private static readonly double[] s_warpVectors;
    /// <summary>
    /// Non-null only if the static constructor failed; the three tables above then stay null and
    /// TryCreate returns null for every pair.
    /// </summary>
    private static readonly string s_staticInitFailure;

    /// <summary>
    /// Runs once per process; every exception is caught and recorded in s_staticInitFailure, so a
    /// change in the game's private fields disables the sampler instead of failing type
    /// initialization.
    /// </summary>
    static WatershedsFairWarpNoise()
    {
        try
        {
            FieldInfo lookup2dField = typeof(SimplexNoiseOctave).GetField("lookup2D", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingFieldException(nameof(SimplexNoiseOctave), "lookup2D");
            FieldInfo warpUpgradeField = typeof(SimplexNoiseOctave).GetField("warpUpgradeVectors2D", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingFieldException(nameof(SimplexNoiseOctave), "warpUpgradeVectors2D");

            Array lookup2D = (Array)lookup2dField.GetValue(null)!;
            double[] warpUpgradeVectors2D = (double[])warpUpgradeField.GetValue(null)!;
            // lookup2D must hold exactly one chain per possible contribStart value, because the
            // evaluators index the flattened copy with contribStart times eight without bounds
            // checks.
            if (lookup2D == null || lookup2D.Length != HashCount)
            {
                throw new InvalidOperationException("lookup2D missing or unexpected length.");
            }
            if (warpUpgradeVectors2D == null || warpUpgradeVectors2D.Length < 384)
            {
                throw new InvalidOperationException("warpUpgradeVectors2D missing or unexpectedly short.");
            }

            // The chain node type is not named here, so its fields are found by name on the
            // array's element type.
            Type lookupElementType = lookup2D.GetType().GetElementType()!;
            FieldInfo dxField = lookupElementType.GetField("dx", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;
            FieldInfo dyField = lookupElementType.GetField("dy", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;
            FieldInfo xsbField = lookupElementType.GetField("xsb", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;
            FieldInfo ysbField = lookupElementType.GetField("ysb", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;
            FieldInfo nextField = lookupElementType.GetField("Next", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;
            // GetField returns null for a missing field and the null-forgiving operators above do
            // not throw, so this check is where a missing field is detected.
            if (dxField == null || dyField == null || xsbField == null || ysbField == null || nextField == null)
            {
                throw new MissingFieldException(lookupElementType.Name, "dx/dy/xsb/ysb/Next");
            }

            double[] contribOffsets = new double[HashCount * ContributionsPerChain * 2];
            int[] contribCellOffsets = new int[HashCount * ContributionsPerChain * 2];
            // Flattens each hash's linked chain into four fixed slots: nodes are copied in chain
            // order, and once Next yields null the remaining slots get the unused offset.
            for (int hash = 0; hash < HashCount; hash++)
            {
                object? node = lookup2D.GetValue(hash);
                for (int slot = 0; slot < ContributionsPerChain; slot++)
                {
                    // Example: hash 20, slot 1 starts at (20 * 4 + 1) * 2 = 162, with dx there and
                    // dy at 163.
                    int baseIndex = (hash * ContributionsPerChain + slot) * 2;
                    if (node != null)
                    {
                        contribOffsets[baseIndex]     = (double)dxField.GetValue(node)!;
                        contribOffsets[baseIndex + 1] = (double)dyField.GetValue(node)!;
                        contribCellOffsets[baseIndex]     = (int)xsbField.GetValue(node)!;
                        contribCellOffsets[baseIndex + 1] = (int)ysbField.GetValue(node)!;
                        node = nextField.GetValue(node)!;
                    }
                    else
                    {
                        contribOffsets[baseIndex]     = UnusedContributionOffset;
                        contribOffsets[baseIndex + 1] = UnusedContributionOffset;
                    }
                }
                // After four slots the chain must have ended; a fifth node would otherwise be
                // silently dropped, so the whole table is rejected instead.
                if (node != null)
                {
                    throw new InvalidOperationException($"lookup2D chain for hash {hash} has more than {ContributionsPerChain} contributions.");
                }
            }

            // Assigned only after every chain has been read and checked, so a failure part way
            // never leaves half-filled tables visible.
            s_contribOffsets = contribOffsets;
            s_contribCellOffsets = contribCellOffsets;
            s_warpVectors = warpUpgradeVectors2D;
        }
        catch (Exception e)
        {
            s_staticInitFailure = e.Message;
        }
    }

    // Per-octave permutation tables, read from each SimplexNoiseOctave of the X and Z warp noises.
    private readonly struct OctavePermTables
    {
        /// <summary>
        /// perm and perm2D of the X octave and of the Z octave at the same index; TryCreate
        /// requires each to hold 256 bytes, which WarpGradientIndex relies on when it masks indices
        /// with 255 and reads without bounds checks.
        /// </summary>
        public readonly byte[] PermX, PermX2D, PermZ, PermZ2D;

        public OctavePermTables(byte[] permX, byte[] permX2D, byte[] permZ, byte[] permZ2D)
        {
            PermX = permX;
            PermX2D = permX2D;
            PermZ = permZ;
            PermZ2D = permZ2D;
        }
    }

    /// <summary>
    /// Frequencies and amplitudes come from the X noise only; the Z noise contributes just its
    /// permutation tables. The amplitude count sets how many octaves are evaluated.
    /// </summary>
    private readonly double[] frequencies;
    private readonly double[] amplitudes;
    private readonly OctavePermTables[] octavePermTables;

    private WatershedsFairWarpNoise(double[] frequencies, double[] amplitudes, OctavePermTables[] octavePermTables)
    {
        this.frequencies = frequencies;
        this.amplitudes = amplitudes;
        this.octavePermTables = octavePermTables;
    }

    /// <summary>
    /// The warp pair a sampler was built for, together with that sampler
    /// (null if it could not be built).
    /// </summary>
    private sealed class CacheEntry
    {
        public SimplexNoise? WarpX;
        public SimplexNoise? WarpZ;
        /// <summary>
        /// Null when TryCreate failed; that failure is cached too, so the same pair is not retried
        /// until the pair changes or ClearCache runs.
        /// </summary>
        public WatershedsFairWarpNoise? Sampler;
    }

    /// <summary>
    /// volatile so a thread reading the entry sees the fields set in its initializer before the
    /// reference was published; entries are never modified afterwards, only replaced.
    /// </summary>
    private static volatile CacheEntry? cache;

    /// <summary>
    /// The optimized warp for this warp pair, or null if it cannot be
    /// produced (the caller keeps the original path).
    ///
    /// A single shared, lock-free entry caches the sampler for the last pair
    /// seen; a different pair replaces it. Safe for concurrent use — both
    /// the cache entry and the sampler are immutable once published.
    /// </summary>
    public static WatershedsFairWarpNoise? GetOrCreate(SimplexNoise distort2dx, SimplexNoise distort2dz)
    {
        // Read once into a local so the comparison and the returned sampler come from the same
        // entry even if another thread replaces the cache meanwhile.
        CacheEntry? entry = cache;
        if (entry == null || entry.WarpX != distort2dx || entry.WarpZ != distort2dz)
        {
            // Two threads that both miss may each build a sampler; the later write wins, and each
            // caller still returns the sampler built for its own pair. Alternating between two
            // pairs rebuilds on every call.
            entry = new CacheEntry { WarpX = distort2dx, WarpZ = distort2dz, Sampler = TryCreate(distort2dx, distort2dz) };
            cache = entry;
        }
        return entry.Sampler;
    }

    public static void ClearCache()
    {
        // The next GetOrCreate call rebuilds the sampler, reading the octave tables again.
        cache = null;
    }

    private static WatershedsFairWarpNoise? TryCreate(SimplexNoise distort2dx, SimplexNoise distort2dz)
    {
        // The static tables are shared by every sampler, so without them no pair can be evaluated.
        if (s_staticInitFailure != null)
        {
            return null;
        }

        try
        {
            double[]? frequencies = distort2dx.frequencies;
            double[]? amplitudes = distort2dx.amplitudes;
            SimplexNoiseOctave[]? xOctaves = distort2dx.octaves;
            SimplexNoiseOctave[]? zOctaves = distort2dz.octaves;
            // Octave count comes from amplitudes; the frequency array and both octave arrays may
            // be longer but not shorter, since every index up to that count is read from them.
            if (frequencies == null || amplitudes == null || xOctaves == null || zOctaves == null ||
                frequencies.Length < amplitudes.Length || xOctaves.Length < amplitudes.Length || zOctaves.Length < amplitudes.Length)
            {
                return null;
            }

            // Instance fields of each octave, looked up on every TryCreate call; a missing field
            // gives null and no sampler is built.
            FieldInfo permField = typeof(SimplexNoiseOctave).GetField("perm", BindingFlags.NonPublic | BindingFlags.Instance)!;
            FieldInfo perm2DField = typeof(SimplexNoiseOctave).GetField("perm2D", BindingFlags.NonPublic | BindingFlags.Instance)!;
            if (permField == null || perm2DField == null)
            {
                return null;
            }

            int octaveCount = amplitudes.Length;
            OctavePermTables[] octavePermTables = new OctavePermTables[octaveCount];
            for (int i = 0; i < octaveCount; i++)
            {
                byte[] permX = (byte[])permField.GetValue(xOctaves[i])!;
                byte[] permX2D = (byte[])perm2DField.GetValue(xOctaves[i])!;
                byte[] permZ = (byte[])permField.GetValue(zOctaves[i])!;
                byte[] permZ2D = (byte[])perm2DField.GetValue(zOctaves[i])!;
                // The pattern also rejects null, so a missing or differently sized table makes the
                // whole sampler fall back rather than be read out of range later.
                if (permX is not { Length: 256 } || permX2D is not { Length: 256 } || permZ is not { Length: 256 } || permZ2D is not { Length: 256 })
                {
                    return null;
                }
                octavePermTables[i] = new OctavePermTables(permX, permX2D, permZ, permZ2D);
            }

            return new WatershedsFairWarpNoise(frequencies, amplitudes, octavePermTables);
        }
        catch (Exception)
        {
            // Any reflection or cast failure, such as a field of an unexpected type, returns null
            // so the caller keeps its own path.
            return null;
        }
    }

    /// <summary>
    /// Scalar evaluation of the warp vector (distX/distY) at one point: the
    /// sum over all octaves of each octave's warp, scaled by its amplitude.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void WarpVector(double x, double y, out double distX, out double distY)
    {
        // With zero octaves the loop never runs and the result is (0, 0).
        double sumDistX = 0.0;
        double sumDistY = 0.0;
        double[] octaveFrequencies = frequencies;
        double[] octaveAmplitudes = amplitudes;
        OctavePermTables[] tables = octavePermTables;
        for (int octaveIndex = 0; octaveIndex < octaveAmplitudes.Length; octaveIndex++)
        {
            double frequency = octaveFrequencies[octaveIndex];
            // Each octave sees the point scaled by its frequency and its output is weighted by its
            // amplitude; example: frequency 0.5 evaluates (100, 40) at (50, 20).
            EvaluateOctave(in tables[octaveIndex], x * frequency, y * frequency, out double octDistX, out double octDistY);
            sumDistX += octDistX * octaveAmplitudes[octaveIndex];
            sumDistY += octDistY * octaveAmplitudes[octaveIndex];
        }
        distX = sumDistX;
        distY = sumDistY;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void EvaluateOctave(in OctavePermTables tables, double x, double y, out double distX, out double distY)
    {
        // Skews the point onto the simplex lattice: both coordinates move by the same amount,
        // proportional to x + y.
        double stretchOffset = (x + y) * STRETCH_2D;
        double xs = x + stretchOffset;
        double ys = y + stretchOffset;

        // Math.Floor rather than a plain cast, so negative coordinates round down: xs = -0.25
        // gives xsb = -1 and xsi = 0.75, keeping xsi and ysi in [0, 1).
        int xsb = (int)Math.Floor(xs);
        int ysb = (int)Math.Floor(ys);

        double xsi = xs - xsb;
        double ysi = ys - ysb;

        // Unskews the base corner (xsb, ysb) back to input space; dx0, dy0 is the point's offset
        // from that corner.
        double squishOffset = (xsb + ysb) * SQUISH_2D;
        double dx0 = x - (xsb + squishOffset);
        double dy0 = y - (ysb + squishOffset);

        double xyi = xsi + ysi;
        // Packs the point's position within its cell into a chain index from 0 to 63: bit 0 from
        // xsi - ysi + 1 (0 or 1), bit 1 from xyi (0 or 1), bits 2-3 from xyi + ysi and bits 4-5
        // from xyi + xsi (each 0 to 2). Example: xsi 0.3, ysi 0.6 give 0, 0, 1 and 1, so
        // contribStart = 4 + 16 = 20.
        uint contribStart = (uint)(xsi - ysi + 1.0) | ((uint)xyi << 1) | ((uint)(xyi + ysi) << 2) | ((uint)(xyi + xsi) << 4);

        // Raw references skip bounds checks; contribution indices stay inside the flattened tables
        // because contribStart is at most 63, and permutation reads are masked to 255.
        ref double contribOffsets = ref MemoryMarshal.GetArrayDataReference(s_contribOffsets);
        ref int contribCellOffsets = ref MemoryMarshal.GetArrayDataReference(s_contribCellOffsets);
        ref double warpVectors = ref MemoryMarshal.GetArrayDataReference(s_warpVectors);
        ref byte permX = ref MemoryMarshal.GetArrayDataReference(tables.PermX);
        ref byte permX2D = ref MemoryMarshal.GetArrayDataReference(tables.PermX2D);
        ref byte permZ = ref MemoryMarshal.GetArrayDataReference(tables.PermZ);
        ref byte permZ2D = ref MemoryMarshal.GetArrayDataReference(tables.PermZ2D);

        // Eight doubles per chain (four slots, dx and dy each); example: contribStart 20 starts at
        // index 160.
        int contributionIndex = (int)contribStart * 8;
        double sumX = 0.0;
        double sumY = 0.0;

        for (int contributionSlot = 0; contributionSlot < ContributionsPerChain; contributionSlot++)
        {
            double xOffset = dx0 + Unsafe.Add(ref contribOffsets, contributionIndex);
            double yOffset = dy0 + Unsafe.Add(ref contribOffsets, contributionIndex + 1);
            // Falloff test: only lattice points whose squared distance from the point is below 2
            // contribute, which also excludes padded slots.
            double t2 = 2.0 - xOffset * xOffset - yOffset * yOffset;
            if (t2 > 0.0)
            {
                // The gradient lookup runs only for slots passing the test, unlike the AVX path,
                // which looks up every slot.
                int gradientIndex = WarpGradientIndex(
                    ref permX,
                    ref permX2D,
                    ref permZ,
                    ref permZ2D,
                    xsb + Unsafe.Add(ref contribCellOffsets, contributionIndex),
                    ysb + Unsafe.Add(ref contribCellOffsets, contributionIndex + 1));
                int pvBase = gradientIndex;
                double preVolume = Unsafe.Add(ref warpVectors, pvBase);
                double baySub = Unsafe.Add(ref warpVectors, pvBase + 1);
                // Projects the offset onto the entry's two direction rows, values 2-3 and 4-5.
                double xDotPV = Unsafe.Add(ref warpVectors, pvBase + 2) * xOffset + Unsafe.Add(ref warpVectors, pvBase + 3) * yOffset;
                double yDotPV = Unsafe.Add(ref warpVectors, pvBase + 4) * xOffset + Unsafe.Add(ref warpVectors, pvBase + 5) * yOffset;
                // Two squarings give t2 to the fourth power, the falloff weight.
                t2 *= t2;
                t2 *= t2;
                // Mixes the two projections with the entry's first two values; sumY uses the same
                // pair with the roles swapped and one term's sign flipped.
                sumX += t2 * (xDotPV * preVolume + yDotPV * baySub);
                sumY += t2 * (xDotPV * baySub - yDotPV * preVolume);
            }
            // Slot k of the chain sits at contribStart * 8 + k * 2.
            contributionIndex += 2;
        }

        distX = sumX * NORM_2D_WARP;
        distY = sumY * NORM_2D_WARP;
    }

    /// <summary>
    /// Warp vectors for many points. With AVX, points are evaluated four at a
    /// time; the remainder (or everything, without AVX) goes through the
    /// scalar <see cref="WarpVector"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void WarpVectorBatch(ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, Span<double> outX, Span<double> outY)
    {
        // ys, outX and outY must be at least as long as xs: a shorter span makes Slice or the
        // indexer throw, and extra elements are left untouched. Example: 10 points with AVX go as
        // 0-3 and 4-7 through WarpVector4, then 8 and 9 through WarpVector.
        int index = 0;
        if (Avx.IsSupported)
        {
            while (index + 4 <= xs.Length)
            {
                WarpVector4(xs.Slice(index, 4), ys.Slice(index, 4), outX.Slice(index, 4), outY.Slice(index, 4));
                index += 4;
            }
        }
        for (; index < xs.Length; index++)
        {
            WarpVector(xs[index], ys[index], out outX[index], out outY[index]);
        }
    }

    /// <summary>
    /// Four points at a time: per contribution slot, the offsets and the t^2
    /// cutoff are computed across the four lanes, while the table lookups
    /// stay scalar (four gradient probes per slot). A lane failing the
    /// cutoff gets t^2 = 0 and so contributes zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void WarpVector4(ReadOnlySpan<double> xs, ReadOnlySpan<double> ys, Span<double> outX, Span<double> outY)
    {
        // Lanes 0-3 hold points 0-3 of the slice; results are written back lane by lane at the
        // end.
        Vector256<double> x = Vector256.Create(xs[0], xs[1], xs[2], xs[3]);
        Vector256<double> y = Vector256.Create(ys[0], ys[1], ys[2], ys[3]);
        Vector256<double> sumX = Vector256<double>.Zero;
        Vector256<double> sumY = Vector256<double>.Zero;
        double[] octaveFrequencies = frequencies;
        double[] octaveAmplitudes = amplitudes;
        OctavePermTables[] tables = octavePermTables;
        for (int octaveIndex = 0; octaveIndex < octaveAmplitudes.Length; octaveIndex++)
        {
            Vector256<double> frequency = Vector256.Create(octaveFrequencies[octaveIndex]);
            Vector256<double> amplitude = Vector256.Create(octaveAmplitudes[octaveIndex]);
            // Same per-octave frequency scaling and amplitude weighting as WarpVector, applied to
            // all four lanes at once.
            EvaluateOctave4(in tables[octaveIndex], x * frequency, y * frequency, out Vector256<double> octDistX, out Vector256<double> octDistY);
            sumX += octDistX * amplitude;
            sumY += octDistY * amplitude;
        }
        outX[0] = sumX.GetElement(0);
        outX[1] = sumX.GetElement(1);
        outX[2] = sumX.GetElement(2);
        outX[3] = sumX.GetElement(3);
        outY[0] = sumY.GetElement(0);
        outY[1] = sumY.GetElement(1);
        outY[2] = sumY.GetElement(2);
        outY[3] = sumY.GetElement(3);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void EvaluateOctave4(
        in OctavePermTables tables,
        Vector256<double> x,
        Vector256<double> y,
        out Vector256<double> distX,
        out Vector256<double> distY)
    {
        Vector256<double> stretchOffset = (x + y) * Vector256.Create(STRETCH_2D);
        Vector256<double> xs = x + stretchOffset;
        Vector256<double> ys = y + stretchOffset;

        // Avx.Floor rounds down like Math.Floor; converting the floored values with truncation is
        // then exact, giving the same xsb and ysb as the scalar path.
        Vector256<double> xsBase = Avx.Floor(xs);
        Vector256<double> ysBase = Avx.Floor(ys);
        Vector128<int> xsb = Avx.ConvertToVector128Int32WithTruncation(xsBase);
        Vector128<int> ysb = Avx.ConvertToVector128Int32WithTruncation(ysBase);

        // From here on xs and ys hold the fractional parts, the xsi and ysi of the scalar path.
        xs -= xsBase;
        ys -= ysBase;

        // xsb + ysb is summed as integers and then converted, as in the scalar path's (xsb + ysb)
        // * SQUISH_2D.
        Vector256<double> squishOffset = Avx.ConvertToVector256Double(Sse2.Add(xsb, ysb)) * Vector256.Create(SQUISH_2D);
        Vector256<double> dx0 = x - (Avx.ConvertToVector256Double(xsb) + squishOffset);
        Vector256<double> dy0 = y - (Avx.ConvertToVector256Double(ysb) + squishOffset);

        Vector256<double> xyi = xs + ys;
        // Same six-bit chain index as the scalar contribStart, built from truncated lane values
        // with shifts and ORs.
        Vector128<int> contribStart = Sse2.Or(
            Sse2.Or(
                Avx.ConvertToVector128Int32WithTruncation(xs - ys + Vector256.Create(1.0)),
                Sse2.ShiftLeftLogical(Avx.ConvertToVector128Int32WithTruncation(xyi), 1)),
            Sse2.Or(
                Sse2.ShiftLeftLogical(Avx.ConvertToVector128Int32WithTruncation(xyi + ys), 2),
                Sse2.ShiftLeftLogical(Avx.ConvertToVector128Int32WithTruncation(xyi + xs), 4)));

        // Shifting left by 3 multiplies by 8, the doubles per chain; the indices and cell bases
        // are moved to scalars because the table reads below are per lane.
        Vector128<int> contribIndexVector = Sse2.ShiftLeftLogical(contribStart, 3);
        int contribIndex0 = contribIndexVector.GetElement(0);
        int contribIndex1 = contribIndexVector.GetElement(1);
        int contribIndex2 = contribIndexVector.GetElement(2);
        int contribIndex3 = contribIndexVector.GetElement(3);
        int cellX0 = xsb.GetElement(0);
        int cellX1 = xsb.GetElement(1);
        int cellX2 = xsb.GetElement(2);
        int cellX3 = xsb.GetElement(3);
        int cellY0 = ysb.GetElement(0);
        int cellY1 = ysb.GetElement(1);
        int cellY2 = ysb.GetElement(2);
        int cellY3 = ysb.GetElement(3);

        ref double contribOffsets = ref MemoryMarshal.GetArrayDataReference(s_contribOffsets);
        ref int contribCellOffsets = ref MemoryMarshal.GetArrayDataReference(s_contribCellOffsets);
        ref double warpVectors = ref MemoryMarshal.GetArrayDataReference(s_warpVectors);
        ref byte permX = ref MemoryMarshal.GetArrayDataReference(tables.PermX);
        ref byte permX2D = ref MemoryMarshal.GetArrayDataReference(tables.PermX2D);
        ref byte permZ = ref MemoryMarshal.GetArrayDataReference(tables.PermZ);
        ref byte permZ2D = ref MemoryMarshal.GetArrayDataReference(tables.PermZ2D);

        Vector256<double> sumX = Vector256<double>.Zero;
        Vector256<double> sumY = Vector256<double>.Zero;
        Vector256<double> two = Vector256.Create(2.0);
        for (int contributionSlot = 0; contributionSlot < ContributionsPerChain; contributionSlot++)
        {
            int offset = contributionSlot * 2;
            // Gathers each lane's stored offset for this slot; lanes may sit on different chains.
            Vector256<double> xOffset = dx0 + Vector256.Create(
                Unsafe.Add(ref contribOffsets, contribIndex0 + offset),
                Unsafe.Add(ref contribOffsets, contribIndex1 + offset),
                Unsafe.Add(ref contribOffsets, contribIndex2 + offset),
                Unsafe.Add(ref contribOffsets, contribIndex3 + offset));
            Vector256<double> yOffset = dy0 + Vector256.Create(
                Unsafe.Add(ref contribOffsets, contribIndex0 + offset + 1),
                Unsafe.Add(ref contribOffsets, contribIndex1 + offset + 1),
                Unsafe.Add(ref contribOffsets, contribIndex2 + offset + 1),
                Unsafe.Add(ref contribOffsets, contribIndex3 + offset + 1));

            // Clamping at zero replaces the scalar branch: a lane outside the radius, or on a
            // padded slot, gets t2 = 0, and its weight stays 0 after the squarings.
            Vector256<double> t2 = Avx.Max(two - xOffset * xOffset - yOffset * yOffset, Vector256<double>.Zero);
            // Gradient indices are computed for every lane and slot, clamped ones included; padded
            // slots use cell offset 0, so they look up the base cell, and their values are
            // multiplied by zero.
            int gradientIndex0 = WarpGradientIndex(
                ref permX,
                ref permX2D,
                ref permZ,
                ref permZ2D,
                cellX0 + Unsafe.Add(ref contribCellOffsets, contribIndex0 + offset),
                cellY0 + Unsafe.Add(ref contribCellOffsets, contribIndex0 + offset + 1));
            int gradientIndex1 = WarpGradientIndex(
                ref permX,
                ref permX2D,
                ref permZ,
                ref permZ2D,
                cellX1 + Unsafe.Add(ref contribCellOffsets, contribIndex1 + offset),
                cellY1 + Unsafe.Add(ref contribCellOffsets, contribIndex1 + offset + 1));
            int gradientIndex2 = WarpGradientIndex(
                ref permX,
                ref permX2D,
                ref permZ,
                ref permZ2D,
                cellX2 + Unsafe.Add(ref contribCellOffsets, contribIndex2 + offset),
                cellY2 + Unsafe.Add(ref contribCellOffsets, contribIndex2 + offset + 1));
            int gradientIndex3 = WarpGradientIndex(
                ref permX,
                ref permX2D,
                ref permZ,
                ref permZ2D,
                cellX3 + Unsafe.Add(ref contribCellOffsets, contribIndex3 + offset),
                cellY3 + Unsafe.Add(ref contribCellOffsets, contribIndex3 + offset + 1));
            // Gathers the six values of each lane's warp vector entry: preVolume, baySub and the
            // four direction components A-D.
            Vector256<double> preVolume = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0),
                Unsafe.Add(ref warpVectors, gradientIndex1),
                Unsafe.Add(ref warpVectors, gradientIndex2),
                Unsafe.Add(ref warpVectors, gradientIndex3));
            Vector256<double> baySub = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0 + 1),
                Unsafe.Add(ref warpVectors, gradientIndex1 + 1),
                Unsafe.Add(ref warpVectors, gradientIndex2 + 1),
                Unsafe.Add(ref warpVectors, gradientIndex3 + 1));
            Vector256<double> directionA = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0 + 2),
                Unsafe.Add(ref warpVectors, gradientIndex1 + 2),
                Unsafe.Add(ref warpVectors, gradientIndex2 + 2),
                Unsafe.Add(ref warpVectors, gradientIndex3 + 2));
            Vector256<double> directionB = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0 + 3),
                Unsafe.Add(ref warpVectors, gradientIndex1 + 3),
                Unsafe.Add(ref warpVectors, gradientIndex2 + 3),
                Unsafe.Add(ref warpVectors, gradientIndex3 + 3));
            Vector256<double> directionC = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0 + 4),
                Unsafe.Add(ref warpVectors, gradientIndex1 + 4),
                Unsafe.Add(ref warpVectors, gradientIndex2 + 4),
                Unsafe.Add(ref warpVectors, gradientIndex3 + 4));
            Vector256<double> directionD = Vector256.Create(
                Unsafe.Add(ref warpVectors, gradientIndex0 + 5),
                Unsafe.Add(ref warpVectors, gradientIndex1 + 5),
                Unsafe.Add(ref warpVectors, gradientIndex2 + 5),
                Unsafe.Add(ref warpVectors, gradientIndex3 + 5));

            // Same projections and mixing as the scalar path, lane by lane.
            Vector256<double> xDotPV = directionA * xOffset + directionB * yOffset;
            Vector256<double> yDotPV = directionC * xOffset + directionD * yOffset;

            t2 *= t2;
            t2 *= t2;
            sumX += t2 * (xDotPV * preVolume + yDotPV * baySub);
            sumY += t2 * (xDotPV * baySub - yDotPV * preVolume);
        }

        Vector256<double> normVector = Vector256.Create(NORM_2D_WARP);
        distX = sumX * normVector;
        distY = sumY * normVector;
    }

    /// <summary>
    /// Start index into the warp vector table for lattice point (px, py),
    /// combining the X and Z octaves' permutation tables; the entry's six
    /// values (preVolume, baySub and four direction components) are adjacent.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int WarpGradientIndex(ref byte permX, ref byte permX2D, ref byte permZ, ref byte permZ2D, int px, int py)
    {
        // Masking with 255 wraps any lattice coordinate, negative ones included, into the 256-byte
        // tables: px = -1 gives 255, px = 257 gives 1.
        int xContribution = px & 255;
        int permXSub = Unsafe.Add(ref permX, xContribution);
        int permZSub = Unsafe.Add(ref permZ, xContribution);
        // The X and Z octaves each hash (px, py) in two steps; the Z hash uses the same px and py
        // but its own tables.
        int perm2DIndex = Unsafe.Add(ref permX2D, (permXSub + py) & 255);
        int perm2DZIndex = Unsafe.Add(ref permZ2D, (permZSub + py) & 255);
        // Combines the two hashes into one start index; example: perm2DIndex 2 and perm2DZIndex 5
        // give (16 + 5) * 3 = 63.
        return ((perm2DIndex << 3) + perm2DZIndex) * 3;
    }

}
