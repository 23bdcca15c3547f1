/*
 * Sums, across threads, how long stream map generation takes, split into buckets by chunk scale
 * and by whether the map was made ahead or on demand, with separate totals for sub-phases and
 * virtual tile materialization. RecordGeneration and RecordTileMaterialization add to shared
 * static arrays and counters using Interlocked operations, so any thread may call them. GetTotals
 * and the Append methods read those counters with Volatile.Read and format them as a text report.
 * Reset sets every counter back to zero.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Watersheds.WorldGen;

namespace Watersheds.Profiling
{
    /// <summary>
    /// Global profiler for tracking cumulative time spent generating stream maps across all threads.
    /// Used to determine if stream map generation is a significant bottleneck in the mod.
    /// Reports the pre-generated vs. on-demand (cache-miss) split per chunk scale, plus a breakdown
    /// of where the summed main-stream time goes (sub-phases overlap, so don't sum blindly).
    /// Recording calls are compiled only in DEBUG.
    /// </summary>
    public static class GlobalStreamMapProfiler
    {
        private const int PhaseCount = 2; // 0 = pre-generated (FinalPreparationStage), 1 = on-demand (cache miss)
        private const int ScaleBucketCount = ChunkScaleExtensions.Count * PhaseCount; // 3 scales x 2 phases = 6

        /// <summary>
        /// Time is kept as long ticks, not milliseconds, so Interlocked.Add can add to each slot.
        /// Both arrays are indexed through ScaleBucket, which puts a scale's pre-generated and
        /// on-demand slots next to each other.
        /// </summary>
        private static readonly long[] ScaleTicks = new long[ScaleBucketCount];
        private static readonly long[] ScaleCounts = new long[ScaleBucketCount];

        // Per-sub-phase totals summed across ALL maps. Note: sub-phases OVERLAP (e.g. maps run in parallel),
        // so they don't add up to the main-thread total - percentages are relative to that total (elapsed-time proxy).
        private enum SubPhase
        {
            ChunkPoints, BaseBezier, Meandering, MeanderSine, MeanderBitangent, MeanderOxbow, MeanderSmoothing,
            MeanderBlendSteps, MeanderResample, Distances, Stamping, MouthLayer,
            TerrainSampling, BlendParallelLoop, BlendMainSampling, BlendLayerCreation,
            LockstepMeandering, LockstepSine, LockstepBitangent, LockstepOxbow, LockstepSmoothing, LockstepBlendSteps, LockstepResample,
        }

        /// <summary>
        /// The array's length follows the enum's member count. A new SubPhase member therefore gets
        /// its own slot, but it only appears in the report if RecordGeneration feeds it and
        /// AppendSubPhaseBreakdown prints it.
        /// </summary>
        private static readonly long[] SubPhaseTicks = new long[Enum.GetValues<SubPhase>().Length];

        // Virtual tile materialization (GenerationTracker.MaterializeVirtualTile, three-phase: snapshot -> generate -> incorporate)
        private static long TileMaterializationTicks;
        private static long TileMaterializationCount;

        /// <summary>
        /// With the DEBUG symbol undefined, calls to this method are dropped along with their
        /// argument evaluation, so the tile totals stay zero and the report leaves out the tile
        /// line.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RecordTileMaterialization(long ticks)
        {
            // Each add is atomic by itself, so threads recording at the same moment do not lose
            // updates.
            Interlocked.Add(ref TileMaterializationTicks, ticks);
            Interlocked.Increment(ref TileMaterializationCount);
        }

        /// <summary>
        /// Slot equals scale value times 2 plus 1 for on-demand. For example, a scale with value 1
        /// made on demand lands in slot 3, and the same scale pre-generated lands in slot 2.
        /// </summary>
        private static int ScaleBucket(ChunkScale scale, bool onDemand) => (int)scale * PhaseCount + (onDemand ? 1 : 0);

        /// <summary>
        /// Zero, negative and NaN inputs become 0. Positive values are truncated toward zero, so
        /// 1.5 ms becomes 15000 ticks at 10000 ticks per millisecond.
        /// </summary>
        private static long MsToTicks(double ms) => ms > 0 ? (long)(ms * TimeSpan.TicksPerMillisecond) : 0L;
        private static double TicksToMs(long ticks) => ticks / (double)TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Like RecordTileMaterialization, calls to this method are dropped when DEBUG is
        /// undefined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RecordGeneration(ChunkScale scale, bool onDemand, Watersheds.WorldGen.StreamSystems.StreamMapping.ProfilingData? profiling)
        {
            // A map recorded with no profiling data is skipped entirely and is not added to the
            // map count.
            if (profiling == null) return;

            int bucket = ScaleBucket(scale, onDemand);
            // Only these three top-level timings make up a bucket's total. The detailed sub-phase
            // values below go into SubPhaseTicks and are never added to this total.
            double total = profiling.MainStreamProcessingTimeMs + profiling.BlendLayersTimeMs + profiling.LockstepMeanderingTimeMs;

            Interlocked.Add(ref ScaleTicks[bucket], MsToTicks(total));
            Interlocked.Increment(ref ScaleCounts[bucket]);

            // The lockstep total is recorded even when no detail object is present. Its sub-rows
            // are filled only when LockstepMeanderingDetail exists.
            AddSub(SubPhase.LockstepMeandering, profiling.LockstepMeanderingTimeMs);
            if (profiling.LockstepMeanderingDetail != null)
            {
                AddSub(SubPhase.LockstepSine, profiling.LockstepMeanderingDetail.SineGenerationTimeMs);
                AddSub(SubPhase.LockstepBitangent, profiling.LockstepMeanderingDetail.BitangentDisplacementTimeMs);
                AddSub(SubPhase.LockstepOxbow, profiling.LockstepMeanderingDetail.OxbowCutoffTimeMs);
                AddSub(SubPhase.LockstepSmoothing, profiling.LockstepMeanderingDetail.SmoothingTimeMs);
                AddSub(SubPhase.LockstepBlendSteps, profiling.LockstepMeanderingDetail.BlendStepsTimeMs);
                AddSub(SubPhase.LockstepResample, profiling.LockstepMeanderingDetail.ResampleTimeMs);
            }

            if (profiling.BlendLayersDetail != null)
            {
                AddSub(SubPhase.BlendParallelLoop, profiling.BlendLayersDetail.ParallelBlendingLoopTimeMs);
                AddSub(SubPhase.BlendMainSampling, profiling.BlendLayersDetail.MainStreamSamplingTimeMs);
                AddSub(SubPhase.BlendLayerCreation, profiling.BlendLayersDetail.LayerCreationTimeMs);
            }

            // Each nested level is pattern-matched, so a null at any depth skips only the entries
            // below it.
            if (profiling.MainStreamDetail is { } stream)
            {
                AddSub(SubPhase.ChunkPoints, stream.ChunkPointsTimeMs);
                AddSub(SubPhase.Distances, stream.DistanceCalculationTimeMs);
                AddSub(SubPhase.TerrainSampling, stream.TerrainSamplingTimeMs);
                if (stream.CurveGeneration is { } curve)
                {
                    AddSub(SubPhase.BaseBezier, curve.BezierComputationTimeMs);
                    if (curve.Meandering is { } mean)
                    {
                        // The meandering row is the sum of the per-iteration times. A null
                        // iteration list adds nothing, and its sub-parts come from separate
                        // fields.
                        AddSub(SubPhase.Meandering, mean.IterationTimesMs?.Sum() ?? 0.0);
                        AddSub(SubPhase.MeanderSine, mean.SineGenerationTimeMs);
                        AddSub(SubPhase.MeanderBitangent, mean.BitangentDisplacementTimeMs);
                        AddSub(SubPhase.MeanderOxbow, mean.OxbowCutoffTimeMs);
                        AddSub(SubPhase.MeanderSmoothing, mean.SmoothingTimeMs);
                        AddSub(SubPhase.MeanderBlendSteps, mean.BlendStepsTimeMs);
                        AddSub(SubPhase.MeanderResample, mean.ResampleTimeMs);
                    }
                }
                if (stream.LayerComputation is { } layer)
                {
                    AddSub(SubPhase.Stamping, layer.StampingTimeMs);
                    AddSub(SubPhase.MouthLayer, layer.StreamMouthLayerTimeMs);
                }
            }
        }

        private static void AddSub(SubPhase phase, double ms)
        {
            long ticks = MsToTicks(ms);
            // A zero result, including one from a non-positive input, skips the interlocked write.
            if (ticks != 0) Interlocked.Add(ref SubPhaseTicks[(int)phase], ticks);
        }

        /// <summary>
        /// Zeroes every bucket, sub-phase and tile counter. Each slot is cleared on its own.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < ScaleBucketCount; i++)
            {
                Interlocked.Exchange(ref ScaleTicks[i], 0);
                Interlocked.Exchange(ref ScaleCounts[i], 0);
            }
            for (int i = 0; i < SubPhaseTicks.Length; i++)
            {
                Interlocked.Exchange(ref SubPhaseTicks[i], 0);
            }
            Interlocked.Exchange(ref TileMaterializationTicks, 0);
            Interlocked.Exchange(ref TileMaterializationCount, 0);
        }

        /// <summary>
        /// Sums all scale buckets across both phases, giving the grand total that the report's
        /// percentages use as their base.
        /// </summary>
        public static (double totalMs, long totalCount) GetTotals()
        {
            long ticks = 0, count = 0;
            for (int i = 0; i < ScaleBucketCount; i++)
            {
                // Volatile.Read returns the latest stored value of each 64-bit counter as one
                // whole read, even on 32-bit hosts.
                ticks += Volatile.Read(in ScaleTicks[i]);
                count += Volatile.Read(in ScaleCounts[i]);
            }
            return (TicksToMs(ticks), count);
        }

        public static string GetReport()
        {
            var sb = new StringBuilder();
            AppendReport(sb);
            return sb.ToString();
        }

        public static void AppendReport(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("=== STREAM MAP GENERATION ===");
            sb.AppendLine();

            (double totalMs, long totalCount) = GetTotals();

            sb.AppendLine($"Total: {totalMs:F2}ms ({totalMs / 1000.0:F2}s), {totalCount:N0} maps");

            // When no map has been counted, the method returns here, so the breakdown and the tile
            // line are left out even if tile materializations were recorded.
            if (totalCount == 0)
            {
                sb.AppendLine("  (no stream maps generated yet)");
                return;
            }

            sb.AppendLine();

            AppendPhaseTable(sb, "Pre-generated (in FinalPreparationStage):", onDemand: false);
            sb.AppendLine();
            AppendPhaseTable(sb, "On-demand (cache miss during terrain gen):", onDemand: true);

            AppendSubPhaseBreakdown(sb, totalMs);

            AppendTileMaterialization(sb);
        }

        private static void AppendTileMaterialization(StringBuilder sb)
        {
            long count = Volatile.Read(in TileMaterializationCount);
            // Returning early on zero also avoids dividing by zero in the average below.
            if (count == 0) return;
            double totalMs = TicksToMs(Volatile.Read(in TileMaterializationTicks));
            sb.AppendLine();
            sb.AppendLine($"Virtual tile materialization: {totalMs:F2}ms ({totalMs / 1000.0:F2}s), {count:N0} tiles, {totalMs / count:F3}ms avg");
        }

        private static void AppendPhaseTable(StringBuilder sb, string header, bool onDemand)
        {
            long phaseCount = 0;
            for (int s = 0; s < ChunkScaleExtensions.Count; s++)
            {
                // Uses the same slot formula as ScaleBucket to add up the map counts for one phase
                // across every scale.
                phaseCount += Volatile.Read(in ScaleCounts[s * PhaseCount + (onDemand ? 1 : 0)]);
            }

            sb.AppendLine(header);
            if (phaseCount == 0)
            {
                sb.AppendLine("  (none)");
                return;
            }

            // The three scale rows are fixed. A scale with no maps in this phase prints no row,
            // but the header is still printed because the phase as a whole has maps.
            AppendScaleLine(sb, ChunkScale.Small, "Small (32x32):    ", onDemand);
            AppendScaleLine(sb, ChunkScale.Large, "Large (64x64):    ", onDemand);
            AppendScaleLine(sb, ChunkScale.Massive, "Massive (128x128):", onDemand);
        }

        private static void AppendScaleLine(StringBuilder sb, ChunkScale scale, string label, bool onDemand)
        {
            int bucket = ScaleBucket(scale, onDemand);
            long count = Volatile.Read(in ScaleCounts[bucket]);
            if (count == 0) return;
            double ms = TicksToMs(Volatile.Read(in ScaleTicks[bucket]));
            // The average is total time divided by map count. For example, 500 ms across 4 maps
            // prints 125.00 ms avg.
            sb.AppendLine($"  {label} {ms,10:F2}ms ({ms / 1000.0,6:F2}s), {count,6:N0} maps, {ms / count,7:F2}ms avg");
        }

        private static void AppendSubPhaseBreakdown(StringBuilder sb, double totalMs)
        {
            sb.AppendLine();
            sb.AppendLine("Time spent doing what (summed across all maps):");

            // Guards the percentage division, which would otherwise divide by a zero total.
            if (totalMs <= 0)
            {
                sb.AppendLine("  (no sub-phase timing recorded)");
                return;
            }

            AppendSub(sb, "Chunk points", SubPhase.ChunkPoints, totalMs);
            AppendSub(sb, "Base bezier", SubPhase.BaseBezier, totalMs);
            AppendSub(sb, "Meandering", SubPhase.Meandering, totalMs);
            AppendSubDetail(sb, "Sine generation", SubPhase.MeanderSine, totalMs);
            AppendSubDetail(sb, "Bitangent displacement", SubPhase.MeanderBitangent, totalMs);
            AppendSubDetail(sb, "Oxbow cutoff", SubPhase.MeanderOxbow, totalMs);
            AppendSubDetail(sb, "Smoothing", SubPhase.MeanderSmoothing, totalMs);
            AppendSubDetail(sb, "Blend steps", SubPhase.MeanderBlendSteps, totalMs);
            AppendSubDetail(sb, "Resample", SubPhase.MeanderResample, totalMs);
            AppendSub(sb, "Distances", SubPhase.Distances, totalMs);
            AppendSub(sb, "Stamping", SubPhase.Stamping, totalMs);
            AppendSub(sb, "Stream mouth layer", SubPhase.MouthLayer, totalMs);
            AppendSub(sb, "Terrain sampling", SubPhase.TerrainSampling, totalMs);
            AppendSub(sb, "Blend parallel loop", SubPhase.BlendParallelLoop, totalMs);
            AppendSubDetail(sb, "Main-stream sampling", SubPhase.BlendMainSampling, totalMs);
            AppendSub(sb, "Blend layer creation", SubPhase.BlendLayerCreation, totalMs);
            AppendSub(sb, "Lockstep meandering", SubPhase.LockstepMeandering, totalMs);
            AppendSubDetail(sb, "Sine generation", SubPhase.LockstepSine, totalMs);
            AppendSubDetail(sb, "Bitangent displacement", SubPhase.LockstepBitangent, totalMs);
            AppendSubDetail(sb, "Oxbow cutoff", SubPhase.LockstepOxbow, totalMs);
            AppendSubDetail(sb, "Smoothing", SubPhase.LockstepSmoothing, totalMs);
            AppendSubDetail(sb, "Blend steps", SubPhase.LockstepBlendSteps, totalMs);
            AppendSubDetail(sb, "Resample", SubPhase.LockstepResample, totalMs);
        }

        private static void AppendSub(StringBuilder sb, string label, SubPhase phase, double totalMs)
        {
            double ms = TicksToMs(Volatile.Read(in SubPhaseTicks[(int)phase]));
            // The percentage is relative to the main total, not to a parent row. Because
            // sub-phases overlap, a row can go above 100% and the rows can add up to more than
            // 100%. For example, 30 ms against a 120 ms total prints 25.0%.
            sb.AppendLine($"  {label,-24} {ms,10:F2}ms ({100.0 * ms / totalMs,5:F1}%)");
        }

        // Indented sub-sub-phase row (shown only if non-zero). Not a main line item: it re-breaks down a parent already shown.
        private static void AppendSubDetail(StringBuilder sb, string label, SubPhase phase, double totalMs)
        {
            double ms = TicksToMs(Volatile.Read(in SubPhaseTicks[(int)phase]));
            // Zero rows are hidden, so when a detail object was never recorded, no empty lines
            // appear under its parent.
            if (ms <= 0) return;
            sb.AppendLine($"    - {label,-20} {ms,10:F2}ms ({100.0 * ms / totalMs,5:F1}%)");
        }
    }
}
