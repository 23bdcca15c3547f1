/*
 * Collects the timing figures and a course-shape summary for one river-map build in nested
 * property bags, then renders them as a text report. ProfilingData is the root: it holds the
 * totals plus optional detail objects for blending and main-stream processing (itself holding
 * curve, meandering and layer breakdowns), and the report prints each detail section only when its
 * object is set. GetProfilingReport writes a fixed header, then the curve geometry block through
 * AppendCurveGeometry, which ends with the verdict from AppendCurveAnomalyVerdict, then the
 * blending and main-stream sections. None of these classes measures anything; they only hold
 * numbers set from outside and format them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    /// <summary>
    /// Meandering timings in milliseconds; the report labels the per-stage fields as sums across
    /// iterations, while IterationTimesMs holds one entry per iteration and starts as an empty list
    /// so it can be summed at once.
    /// </summary>
    public class MeanderingProfilingData
    {
        /// <summary>
        /// Time spent on sine wave generation (ms)
        /// </summary>
        public double SineGenerationTimeMs { get; set; }
        
        /// <summary>
        /// Time spent on bitangent displacement (ms)
        /// </summary>
        public double BitangentDisplacementTimeMs { get; set; }
        
        /// <summary>
        /// Time spent on oxbow cutoff (ms)
        /// </summary>
        public double OxbowCutoffTimeMs { get; set; }
        
        /// <summary>
        /// Time spent on smoothing (ms)
        /// </summary>
        public double SmoothingTimeMs { get; set; }
        
        /// <summary>
        /// Time spent on blend steps (ms)
        /// </summary>
        public double BlendStepsTimeMs { get; set; }
        
        /// <summary>
        /// Time spent on resampling (ms)
        /// </summary>
        public double ResampleTimeMs { get; set; }
        
        /// <summary>
        /// Iteration times (ms) for each meandering iteration
        /// </summary>
        public List<double> IterationTimesMs { get; set; } = new List<double>();
    }

    /// <summary>
    /// Curve timings; the report's curve total is BezierComputationTimeMs plus the sum of
    /// Meandering.IterationTimesMs, with a missing Meandering counting as 0.
    /// </summary>
    public class CurveGenerationProfilingData
    {
        /// <summary>
        /// Time spent on Bezier curve computation (ms)
        /// </summary>
        public double BezierComputationTimeMs { get; set; }

        /// <summary>
        /// Meandering breakdown
        /// </summary>
        public MeanderingProfilingData? Meandering { get; set; }
    }

    /// <summary>
    /// Layer timings; the report prints their sum as the layer computation total and then each
    /// part.
    /// </summary>
    public class LayerComputationProfilingData
    {
        /// <summary>
        /// Time spent on stamping layers (ms)
        /// </summary>
        public double StampingTimeMs { get; set; }

        /// <summary>
        /// Time spent on mouth layer (ms)
        /// </summary>
        public double StreamMouthLayerTimeMs { get; set; }
    }

    /// <summary>
    /// Main-stream breakdown; the two nullable children add their lines only when set, while the
    /// three plain timings always print in that section.
    /// </summary>
    public class StreamProfilingData
    {
        /// <summary>
        /// Time spent computing chunk points (ms)
        /// </summary>
        public double ChunkPointsTimeMs { get; set; }

        /// <summary>
        /// Curve generation breakdown
        /// </summary>
        public CurveGenerationProfilingData? CurveGeneration { get; set; }

        /// <summary>
        /// Time spent calculating distances (ms)
        /// </summary>
        public double DistanceCalculationTimeMs { get; set; }

        /// <summary>
        /// Layer computation breakdown
        /// </summary>
        public LayerComputationProfilingData? LayerComputation { get; set; }

        /// <summary>
        /// Time spent sampling terrain (ms)
        /// </summary>
        public double TerrainSamplingTimeMs { get; set; }
    }


    /// <summary>
    /// Blending breakdown printed under the BlendLayers line; its three timings are shown as given,
    /// with no percentage or total of their own.
    /// </summary>
    public class BlendLayersProfilingData
    {
        /// <summary>
        /// Time spent on parallel blending loop (ms)
        /// </summary>
        public double ParallelBlendingLoopTimeMs { get; set; }

        /// <summary>
        /// Time spent on main stream sampling (ms)
        /// </summary>
        public double MainStreamSamplingTimeMs { get; set; }

        /// <summary>
        /// Time spent on layer creation (ms)
        /// </summary>
        public double LayerCreationTimeMs { get; set; }
    }

    /// <summary>
    /// Geometry summary of the mapped course (pixel space of the lowest branch), persisted into the meta
    /// file so saved worlds can be diagnosed for "course jumps away to the map corner" glitches.
    /// </summary>
    public class CurveGeometrySummary
    {
        /// <summary>
        /// Number of points in the mapped course
        /// </summary>
        public int CurvePointCount { get; set; }

        /// <summary>
        /// Map size in pixels (the drain chunk's width/height)
        /// </summary>
        public int MapWidthPixels { get; set; }

        /// <summary>
        /// Map size in pixels (the drain chunk's width/height)
        /// </summary>
        public int MapHeightPixels { get; set; }

        /// <summary>
        /// Pixel-space bounding box minimum X (origin = map top-left)
        /// </summary>
        public float MinPixelX { get; set; }

        /// <summary>
        /// Pixel-space bounding box minimum Z (origin = map top-left)
        /// </summary>
        public float MinPixelZ { get; set; }

        /// <summary>
        /// Pixel-space bounding box maximum X (origin = map top-left)
        /// </summary>
        public float MaxPixelX { get; set; }

        /// <summary>
        /// Pixel-space bounding box maximum Z (origin = map top-left)
        /// </summary>
        public float MaxPixelZ { get; set; }

        /// <summary>
        /// World position of point #0 (the mouth/junction end)
        /// </summary>
        public WorldMapCoordinate MouthWorld { get; set; }

        /// <summary>
        /// World position of the last point (the source end)
        /// </summary>
        public WorldMapCoordinate SourceWorld { get; set; }

        /// <summary>
        /// Length in pixels of the longest jump between consecutive course points (a stray corner point shows up here)
        /// </summary>
        public float LargestSegmentLengthPixels { get; set; }

        /// <summary>
        /// Index of the first point of that longest jump (jump spans points #N--N+1)
        /// </summary>
        public int LargestSegmentStartIndex { get; set; }

        /// <summary>
        /// World position of the first point of that longest jump
        /// </summary>
        public WorldMapCoordinate LargestSegmentFromWorld { get; set; }

        /// <summary>
        /// World position of the last point of that longest jump
        /// </summary>
        public WorldMapCoordinate LargestSegmentToWorld { get; set; }

        /// <summary>
        /// Count of points with a clearly off-map pixel coordinate (outside [0, size])
        /// </summary>
        public int OffMapPointCount { get; set; }

        /// <summary>
        /// Count of points snapped onto the (0,0) corner
        /// </summary>
        public int NearCornerPointCount { get; set; }

        /// <summary>
        /// Count of points with non-finite coordinates (NaN/Inf)
        /// </summary>
        public int NonFinitePointCount { get; set; }
    }

    /// <summary>
    /// Root of the profiling tree and the only class that renders it; LoadedFromDisk and
    /// CurveGeometry change what the header and geometry block say.
    /// </summary>
    public class ProfilingData
    {
        /// <summary>
        /// Total generation time in milliseconds
        /// </summary>
        public double TotalGenerationTimeMs { get; set; }

        /// <summary>
        /// Time spent blending all layers (ms)
        /// </summary>
        public double BlendLayersTimeMs { get; set; }

        /// <summary>
        /// Time spent on main stream processing (ms)
        /// </summary>
        public double MainStreamProcessingTimeMs { get; set; }

        /// <summary>
        /// Time spent on lockstep meandering (ms)
        /// </summary>
        public double LockstepMeanderingTimeMs { get; set; }

        /// <summary>
        /// Number of main stream chunks processed
        /// </summary>
        public int MainStreamChunksCount { get; set; }

        /// <summary>
        /// Drain pixel X coordinate in stream map
        /// </summary>
        public int DrainCoordinateX { get; set; }

        /// <summary>
        /// Drain pixel Z coordinate in stream map
        /// </summary>
        public int DrainCoordinateZ { get; set; }

        /// <summary>
        /// True when this computation was deserialized from the save's sidecar instead of generating this
        /// session, so the generation-time fields below are zeroed and the report must say as much
        /// </summary>
        public bool LoadedFromDisk { get; set; }

        /// <summary>
        /// Geometry summary of the saved course, null when no course points were captured
        /// </summary>
        public CurveGeometrySummary? CurveGeometry { get; set; }

        /// <summary>
        /// Generation start time
        /// </summary>
        public DateTime GenerationStartTime { get; set; }

        /// <summary>
        /// Generation end time
        /// </summary>
        public DateTime GenerationEndTime { get; set; }

        /// <summary>
        /// Detailed BlendLayers breakdown
        /// </summary>
        public BlendLayersProfilingData? BlendLayersDetail { get; set; }

        /// <summary>
        /// Detailed main stream processing breakdown
        /// </summary>
        public StreamProfilingData? MainStreamDetail { get; set; }

        /// <summary>
        /// Detailed lockstep meandering breakdown
        /// </summary>
        public MeanderingProfilingData? LockstepMeanderingDetail { get; set; }

        /// <summary>
        /// Get formatted profiling report string
        /// </summary>
        /// <returns>Formatted report string</returns>
        public string GetProfilingReport()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("StreamMap Profiling Report:");
            report.AppendLine($"  Drain chunk: ({DrainCoordinateX}, {DrainCoordinateZ})");
            // LoadedFromDisk changes only this wording; the timing lines below still print
            // whatever values their fields hold.
            report.AppendLine($"  Built: {(LoadedFromDisk ? "loaded from disk (generation timings below are unavailable)" : "generated this session")}");
            report.AppendLine($"  Main stream chunks: {MainStreamChunksCount}");
            report.AppendLine($"  Total generation time: {TotalGenerationTimeMs:F2}ms");
            // Only the start time appears in the report; GenerationEndTime is never printed.
            report.AppendLine($"  Generated at: {GenerationStartTime:yyyy-MM-dd HH:mm:ss.fff}");
            report.AppendLine();
            // The geometry block comes before every timing section and always writes at least one
            // line, even when CurveGeometry is null.
            AppendCurveGeometry(report);

            if (BlendLayersDetail != null)
            {
                // The percentage is a double division: 12 ms of 48 ms prints 25.0%, and a zero
                // total gives NaN or infinity, which is then what gets formatted.
                report.AppendLine($"  BlendLayers: {BlendLayersTimeMs:F2}ms ({BlendLayersTimeMs / TotalGenerationTimeMs * 100:F1}%)");
                report.AppendLine($"    Parallel blending loop: {BlendLayersDetail.ParallelBlendingLoopTimeMs:F2}ms");
                report.AppendLine($"      Main stream sampling: {BlendLayersDetail.MainStreamSamplingTimeMs:F2}ms");
                report.AppendLine($"    Layer creation: {BlendLayersDetail.LayerCreationTimeMs:F2}ms");
                report.AppendLine();
            }

            // This section, like the BlendLayers one, is left out when its detail object is null,
            // even if the matching total field is set.
            if (MainStreamDetail != null)
            {
                report.AppendLine($"  Main Stream Processing: {MainStreamProcessingTimeMs:F2}ms ({MainStreamProcessingTimeMs / TotalGenerationTimeMs * 100:F1}%)");
                report.AppendLine($"    Chunk points: {MainStreamDetail.ChunkPointsTimeMs:F2}ms");
                if (MainStreamDetail.CurveGeneration != null)
                {
                    // The curve total adds only the Bezier time and the per-iteration meandering
                    // times, leaving out the per-method fields that the report presents as a split
                    // of those iterations; Bezier 2.0 ms with iterations 1.5 and 2.5 ms prints
                    // 6.00 ms.
                    var curveTotal = MainStreamDetail.CurveGeneration.BezierComputationTimeMs +
                                    (MainStreamDetail.CurveGeneration.Meandering?.IterationTimesMs.Sum() ?? 0);
                    report.AppendLine($"    Curve generation: {curveTotal:F2}ms");
                    report.AppendLine($"      Base Bezier: {MainStreamDetail.CurveGeneration.BezierComputationTimeMs:F2}ms");
                    // The whole meandering block, method split included, is skipped when the
                    // iteration list is empty, even if the method timings are non-zero.
                    if (MainStreamDetail.CurveGeneration.Meandering != null &&
                        MainStreamDetail.CurveGeneration.Meandering.IterationTimesMs.Count > 0)
                    {
                        var mTotal = MainStreamDetail.CurveGeneration.Meandering.IterationTimesMs.Sum();
                        report.AppendLine($"      Meandering: {mTotal:F2}ms");

                        for (int i = 0; i < MainStreamDetail.CurveGeneration.Meandering.IterationTimesMs.Count; i++)
                        {
                            // Iterations are numbered from 1 in the text while the list is indexed
                            // from 0.
                            report.AppendLine($"        Iteration {i + 1}: {MainStreamDetail.CurveGeneration.Meandering.IterationTimesMs[i]:F2}ms");
                        }

                        report.AppendLine("        --- Method breakdown (summed across iterations): ---");
                        report.AppendLine($"        Sine generation: {MainStreamDetail.CurveGeneration.Meandering.SineGenerationTimeMs:F2}ms");
                        report.AppendLine($"        Bitangent displacement: {MainStreamDetail.CurveGeneration.Meandering.BitangentDisplacementTimeMs:F2}ms");
                        report.AppendLine($"        Oxbow cutoff: {MainStreamDetail.CurveGeneration.Meandering.OxbowCutoffTimeMs:F2}ms");
                        report.AppendLine($"        Smoothing: {MainStreamDetail.CurveGeneration.Meandering.SmoothingTimeMs:F2}ms");
                    }
                }
                // Distances and terrain sampling always print here, as 0.00 when never set.
                report.AppendLine($"    Distances: {MainStreamDetail.DistanceCalculationTimeMs:F2}ms");
                if (MainStreamDetail.LayerComputation != null)
                {
                    // The layer total is just stamping plus mouth time, so 3.25 and 0.75 ms print
                    // as 4.00 ms.
                    var layerTotal = MainStreamDetail.LayerComputation.StampingTimeMs + MainStreamDetail.LayerComputation.StreamMouthLayerTimeMs;
                    report.AppendLine($"    Layer computation: {layerTotal:F2}ms");
                    report.AppendLine($"      Stamping: {MainStreamDetail.LayerComputation.StampingTimeMs:F2}ms");
                    report.AppendLine($"      Stream mouth: {MainStreamDetail.LayerComputation.StreamMouthLayerTimeMs:F2}ms");
                }
                report.AppendLine($"    Terrain sampling: {MainStreamDetail.TerrainSamplingTimeMs:F2}ms");
                report.AppendLine();
            }

            return report.ToString();
        }

        /// <summary>
        /// A null summary or a zero point count ends the block early with a one-line notice, so
        /// positions, bounds, jump data and verdict print only for a non-empty course.
        /// </summary>
        private void AppendCurveGeometry(StringBuilder report)
        {
            var geometry = CurveGeometry;
            if (geometry == null)
            {
                report.AppendLine("  Curve geometry: unavailable (no course data captured)");
                report.AppendLine();
                return;
            }

            report.AppendLine("  Curve geometry (final course; point 0 = mouth, last point = source):");
            report.AppendLine($"    Curve points: {geometry.CurvePointCount}");
            report.AppendLine($"    Map size: {geometry.MapWidthPixels} x {geometry.MapHeightPixels} px (pixel (0,0) = map top-left corner)");
            // Mouth, source, bounds and jump fields carry nothing useful without points, so they
            // and the verdict are skipped for an empty course.
            if (geometry.CurvePointCount == 0)
            {
                report.AppendLine("    (empty course)");
                report.AppendLine();
                return;
            }

            report.AppendLine($"    Mouth:  World({geometry.MouthWorld.X}, {geometry.MouthWorld.Z})");
            report.AppendLine($"    Source: World({geometry.SourceWorld.X}, {geometry.SourceWorld.Z})");
            report.AppendLine($"    Pixel bounds: X[{geometry.MinPixelX:F1} .. {geometry.MaxPixelX:F1}]  Z[{geometry.MinPixelZ:F1} .. {geometry.MaxPixelZ:F1}]");
            // The jump is shown as point N to N + 1, with N taken from LargestSegmentStartIndex.
            report.AppendLine($"    Largest jump between consecutive points: {geometry.LargestSegmentLengthPixels:F1} px " +
                              $"(point #{geometry.LargestSegmentStartIndex} -> #{geometry.LargestSegmentStartIndex + 1})");
            report.AppendLine($"      from World({geometry.LargestSegmentFromWorld.X}, {geometry.LargestSegmentFromWorld.Z}) " +
                              $"to World({geometry.LargestSegmentToWorld.X}, {geometry.LargestSegmentToWorld.Z})");
            // The three anomaly counters are listed only when non-zero; the verdict below repeats
            // them as reasons.
            if (geometry.NonFinitePointCount > 0)
            {
                report.AppendLine($"    Non-finite (NaN/Inf) points: {geometry.NonFinitePointCount}");
            }
            if (geometry.OffMapPointCount > 0)
            {
                report.AppendLine($"    Points outside the map bounds: {geometry.OffMapPointCount}");
            }
            if (geometry.NearCornerPointCount > 0)
            {
                report.AppendLine($"    Points sitting on the map corner (0,0): {geometry.NearCornerPointCount}");
            }
            AppendCurveAnomalyVerdict(report, geometry);
            report.AppendLine();
        }

        /// <summary>
        /// Runs four checks in a fixed order (non-finite, corner, off-map, long jump), then prints
        /// one healthy line when none fire, or a two-line glitch verdict listing every reason
        /// joined with semicolons.
        /// </summary>
        private static void AppendCurveAnomalyVerdict(StringBuilder report, CurveGeometrySummary geometry)
        {
            var reasons = new List<string>();
            if (geometry.NonFinitePointCount > 0)
            {
                reasons.Add($"{geometry.NonFinitePointCount} non-finite point(s)");
            }
            if (geometry.NearCornerPointCount > 0)
            {
                reasons.Add($"{geometry.NearCornerPointCount} point(s) snapped to the (0,0) corner");
            }
            if (geometry.OffMapPointCount > 0)
            {
                reasons.Add($"{geometry.OffMapPointCount} point(s) outside the map");
            }
            // The jump limit is a quarter of the larger map side: for 1024 × 768 it is 256 px, so
            // a 300 px jump is reported. A zero map size makes the limit 0, which turns this check
            // off instead of flagging every jump.
            var largestJumpThreshold = 0.25f * MathF.Max(geometry.MapWidthPixels, geometry.MapHeightPixels);
            if (largestJumpThreshold > 0 && geometry.LargestSegmentLengthPixels > largestJumpThreshold)
            {
                reasons.Add($"a {geometry.LargestSegmentLengthPixels:F0} px jump (> 1/4 of the map) at point #{geometry.LargestSegmentStartIndex}");
            }

            if (reasons.Count == 0)
            {
                report.AppendLine("    Verdict: course looks healthy (follows its chunk path, no stray points).");
                return;
            }

            // Any single reason is enough for the glitch verdict; one point on the corner alone
            // prints it.
            report.AppendLine("    >>> VERDICT: course is GLITCHED -- it does not follow its chunk path: " + string.Join("; ", reasons) + ".");
            report.AppendLine("    >>> The course stretches away from the intended path (typically toward the (0,0) map corner).");
        }
    }
}
