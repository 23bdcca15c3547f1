/*
 * Builds a stream's path and the per-point data that terrain generation and the map renderer read.
 * Chunk sections are ordered into control points, interpolated when chunks are larger than 32
 * blocks, fitted with a Bézier curve, then meandered either in one call or one iteration at a
 * time. Braided streams keep snapshots of earlier iterations as historical paths, and
 * ocean-draining braided streams can have every path's mouth fanned along a traced coastline. From
 * the finished curve a fixed chain runs: arc-length distances, curviness, layer facades, sampled
 * heights, smoothing, carve envelope, backfill and sea-level fade. Each step reads the arrays the
 * earlier ones stored, so GenerateStreamMap and RecomputeCurveDerivedData must keep that order.
 * Width and alpha queries rebuild bed, bank and valley shapes from the proximity and position
 * layers plus the per-section widths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    // This base class has everything neccessary for generating a stream map.
    // It allows for rough mapping of the streams to be generated quickly.
    // This can then be used by both the overmap renderer and terrain generation.
    public abstract partial class StreamMapBase<TCoordinate> : IDisposable
        where TCoordinate : IChunkCoordinate
    {
        /// <summary>
        /// Set once Dispose(bool) has run, so a second call returns at once and never disposes the
        /// facades or raster source twice.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Unordered chunk sections the stream passes through; GenerateChunkPoints orders them from
        /// the start coordinate. The read-back constructor leaves this null.
        /// </summary>
        protected readonly ConcurrentHashSet<StreamChunkSection<TCoordinate>> streamMapChunkSections;

        /// <summary>
        /// Map side length in chunks, 2 × MaxStreamSizeInChunks + 1, so always odd: 10 gives 21,
        /// one middle chunk with ten on either side.
        /// </summary>
        protected readonly int chunksInMapRowOrColumn;

        protected readonly StreamCoordinateTransformerBase<TCoordinate> coordinateTransformer;

        /// <summary>
        /// Block-to-pixel multiplier, the reciprocal of BlockColumnsPerPixel. With 2 block columns
        /// per pixel it is 0.5, so a 6-block bed width becomes 3 pixels. Every configured width,
        /// fade distance and radius given in blocks is passed through it before being compared with
        /// curve positions.
        /// </summary>
        protected readonly float pixelScaleFactor;

        /// <summary>
        /// Cache of the maximum height range found around a map chunk, keyed by the chunk's X/Z.
        /// Created on first use.
        /// </summary>
        private Dictionary<(int, int), float> heightRangeByChunk;

        /// <summary>
        /// Chunk-point pixels restored without the chunk points themselves, returned for debug drawing.
        /// </summary>
        protected Vector2[] restoredChunkPointDebugPixels;

        /// <summary>
        /// Releases the per-layer facades and the virtual raster source backing them.
        /// Safe to call multiple times.
        /// </summary>
        public void Dispose()
        {
            // The managed release runs first; suppressing finalization then tells the runtime that
            // no finalizer pass is needed for this instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guard for repeated calls; the flag is set only at the end, after the release.
            if (disposed) return;
            // Only the explicit Dispose path releases the facades and raster source. The
            // null-conditional calls cover maps whose layers were never built, and streams without
            // historical paths, where BedHistoricalPathIndex is null.
            if (disposing)
            {
                Proximity?.Dispose();
                PositionRatio?.Dispose();
                BedHistoricalPathIndex?.Dispose();
                virtualRasterSource?.Dispose();
            }
            disposed = true;
        }

        // Stream scaling properties (pixel-based)
        protected float StreambedWidthAtAnchor => WatershedsConfigAccess.STREAM_BED_WIDTH_AT_ANCHOR(StreamType) * pixelScaleFactor;

        /// <summary>
        /// Like the other anchor and minimum widths, this reads the configured value for the
        /// current StreamType on every call and converts it from blocks to pixels. So straight,
        /// meandering and braided streams each use their own set, and a changed config value takes
        /// effect on the next read.
        /// </summary>
        protected float BankWidthAtAnchor => WatershedsConfigAccess.STREAM_BANK_WIDTH_AT_ANCHOR(StreamType) * pixelScaleFactor;

        protected float ValleyWidthAtAnchor => WatershedsConfigAccess.STREAM_VALLEY_WIDTH_AT_ANCHOR(StreamType) * pixelScaleFactor;

        protected float MinimumBedWidth => WatershedsConfigAccess.STREAM_MINIMUM_BED_WIDTH(StreamType) * pixelScaleFactor;

        protected float MinimumBankWidth => WatershedsConfigAccess.STREAM_MINIMUM_BANK_WIDTH(StreamType) * pixelScaleFactor;

        /// <summary>
        /// Scaling anchor length (in height-grid cells / curve control points): the configured
        /// anchor length divided by the number of 32-block cells per chunk (at least 1).
        /// Falls back to 1 when the result is not positive.
        /// </summary>
        protected float StreamScalingAnchorLength
        {
            get
            {
                // Number of 32-block cells per chunk, at least 1. ChunkSize 128 gives 4, and
                // ChunkSize 16 would give 0 and is lifted to 1.
                int gridCellSize = Math.Max(1, coordinateTransformer.ChunkSize / 32);
                // Worked case: a configured anchor length of 40 with ChunkSize 128 becomes 40 / 4
                // = 10 chunk points. That keeps the ratio ChunkPoints.Length / anchor equal to
                // EffectiveChunkPointCount / configured anchor.
                float anchor = (float)WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH / gridCellSize;
                // Callers divide by this value, so a zero or negative config falls back to 1
                // instead of dividing by zero or flipping signs.
                return anchor <= 0f ? 1f : anchor;
            }
        }

        /// <summary>True when a distributary fan has been applied to the rendered curves.</summary>
        public bool DistributaryFanApplied { get; protected set; }

        /// <summary>
        /// Per-stream-kind override for allowing final-curve drain migration.
        /// </summary>
        protected virtual bool AllowMouthDrainMigration => false;

        public bool AllowsMouthDrainMigration => AllowMouthDrainMigration;

        /// <summary>
        /// Whether the stream's mouth drains into the ocean. Override in any ocean-draining subclass.
        /// </summary>
        protected virtual bool StreamDrainsIntoOcean => false;

        public bool StreamDrainsToOcean => StreamDrainsIntoOcean;

        public StreamCoordinateTransformerBase<TCoordinate> CoordinateTransformer => coordinateTransformer;

        #region Stream Variants

        // Whether the stream has a meandering or straight path.
        protected readonly bool meanderingEnabled;

        public bool MeanderingEnabled => meanderingEnabled;

        // Whether to generate a braided layout or not.
        protected readonly bool braidedStreamEnabled;

        public bool BraidedStreamEnabled => braidedStreamEnabled;

        /// <summary>
        /// Returns the <see cref="StreamType"/> for the stream.
        /// </summary>
        public StreamType StreamType => !meanderingEnabled ? StreamType.Straight : (!braidedStreamEnabled ? StreamType.Meandering : StreamType.Braided);

        /// <summary>
        /// Whether the meander direction is flipped for this stream.
        /// Deterministic per drain position.
        /// </summary>
        protected readonly bool meanderDirectionFlipped;
        public bool MeanderDirectionFlipped => meanderDirectionFlipped;

        /// <summary>
        /// The stream's mouth (drain) position in pixel coordinates.
        /// </summary>
        protected readonly int drainX;
        protected readonly int drainZ;
        public int DrainX => drainX;
        public int DrainZ => drainZ;

        #endregion

        public IStreamMapLayer BedHistoricalPathIndex { get; set; }

        /// <summary>
        /// Ordered control points for the curve. GenerateStreamMap throws when there are fewer than
        /// two. Their count also drives ChunkPointCount, EffectiveChunkPointCount and the
        /// length-based scaling of widths, fades and the distributary spread.
        /// </summary>
        public StreamChunkSection<TCoordinate>[] ChunkPoints { get; set; }

        /// <summary>
        /// Index 0 is the mouth and the last index is the source: CalculateCurvePointDistances
        /// measures arc length from index 0, and the width code treats the largest distance as the
        /// source end.
        /// </summary>
        public Vector2[] CurvePoints { get; set; }

        /// <summary>
        /// Cloned snapshots of selected meandering iterations, oldest first. Only braided streams
        /// add entries (see ShouldCaptureHistoricalIteration), and the list is recreated at the
        /// start of each meandering run.
        /// </summary>
        public List<Vector2[]> HistoricalCurvePoints { get; protected set; }

        /// <summary>
        /// Cumulative pixel arc length from the mouth, the same length as CurvePoints. It never
        /// decreases, which the two-pointer window sweeps and the offset carve search rely on.
        /// </summary>
        public float[] CurvePointDistancesToEnd { get; set; }

        public int[] CurvePointRawTerrainHeights { get; set; }

        /// <summary>
        /// Positive where the sampled height rises toward the source, since each difference is
        /// point i minus point i - 1 and indices grow toward the source.
        /// </summary>
        public float[] CurvePointSmoothedHeightDifferences { get; set; }

        public float[] CurvePointSmoothedSlopeDisplacements { get; set; }

        /// <summary>
        /// Reassigned only when bend pools are enabled for the stream type; otherwise it keeps
        /// whatever it held before, possibly null.
        /// </summary>
        public float[] CurvePointPoolDepths { get; set; }

        public float[] CurvePointEnvelopeCarves { get; set; }

        public float[] CurvePointBackfillBoosts { get; set; }

        /// <summary>
        /// Pixel side length: 21 chunks × 32 blocks / 1 block column per pixel gives 672, and
        /// integer division truncates when the product does not divide evenly.
        /// </summary>
        public int WidthPixels { get; }

        public int HeightPixels { get; }

        public int MaxStreamSizeInChunks { get; }

        /// <summary>
        /// Side length in blocks, unlike WidthPixels, which is in pixels; 21 chunks of 32 blocks
        /// give 672.
        /// </summary>
        public int MapSize { get; }

        public int ChunkSize { get; }

        #region Meandering Management

        /// <summary>
        /// Stores the effective chunk point count used by the meandering passes.
        /// </summary>
        protected int meanderingChunkPointCount;

        /// <summary>
        /// Stores the mouth end distance of the fading transition zone. This value is either
        /// <see cref="WatershedsConfigAccess.MEANDERING_MOUTH_FADE_DISTANCE_AT_ANCHOR"/>
        /// or
        /// <see cref="WatershedsConfigAccess.BRAIDED_MOUTH_FADE_DISTANCE_AT_ANCHOR"/>
        /// resized based on the chunk point count.
        /// </summary>
        protected float meanderingMouthFadeDistance;

        /// <summary>
        /// Stores the source-end distance of the fading transition zone. This value is either
        /// <see cref="WatershedsConfigAccess.MEANDERING_SOURCE_FADE_DISTANCE_AT_ANCHOR"/>
        /// or
        /// <see cref="WatershedsConfigAccess.BRAIDED_SOURCE_FADE_DISTANCE_AT_ANCHOR"/>
        /// resized based on the chunk point count.
        /// </summary>
        protected float meanderingSourceFadeDistance;

        #endregion

        /// <summary>
        /// Layer source backing the <see cref="Proximity"/> / <see cref="PositionRatio"/> /
        /// <see cref="BedHistoricalPathIndex"/> facades.
        /// </summary>
        private VirtualStreamRasterSource<TCoordinate> virtualRasterSource;

        /// <summary>
        /// This array stores the amount of upstream bank height between this stream and upstream stream.
        /// </summary>
        public int[] UpstreamBankHeightCeiling = null;

        /// <summary>
        /// Lock object exposed beside UpstreamBankHeightCeiling, which starts null and is assigned
        /// from outside this class.
        /// </summary>
        public readonly object UpstreamBankHeightCeilingLock = new();

        /// <summary>
        /// Lowest bed surface the carve envelope may reach at this stream's mouth;
        /// <c>-infinity</c> when unconstrained.
        /// </summary>
        public float ParentConnectionBedFloor { get; protected set; } = float.NegativeInfinity;

        /// <summary>
        /// Initializes the basic information for the stream map. We include both a
        /// meandering variant check and a braided variant check in this initializer.
        /// </summary>
        /// <param name="drainX">Pixel-space X of the stream's mouth/drain.</param>
        /// <param name="drainZ">Pixel-space Z of the stream's mouth/drain.</param>
        /// <param name="streamTypeSourceDrain">
        /// <c>(source, drain)</c> values used to decide the stream's variant flags
        /// (<see cref="meanderingEnabled"/>, <see cref="braidedStreamEnabled"/>).
        /// </param>
        protected StreamMapBase(ConcurrentHashSet<StreamChunkSection<TCoordinate>> streamMapChunkSections,
                            StreamCoordinateTransformerBase<TCoordinate> coordinateTransformer,
                            int maxStreamSizeInChunks,
                            int drainX,
                            int drainZ,
                            (int Source, int Drain) streamTypeSourceDrain,
                            bool deferMeandering = false)
        {
            // Stored before anything else, but GenerateNaturalPathVariation honours it only when
            // meandering is enabled. Straight streams with straightening iterations therefore
            // always run them inline.
            meanderingDeferred = deferMeandering;
            this.streamMapChunkSections = streamMapChunkSections;
            this.coordinateTransformer = coordinateTransformer;
            MaxStreamSizeInChunks = maxStreamSizeInChunks;
            this.drainX = drainX;
            this.drainZ = drainZ;

            // Both variant flags come independently from the same source/drain pair. A braided
            // flag without meandering still yields StreamType.Straight, because StreamType tests
            // meandering first.
            meanderingEnabled = WatershedsConfigAccess.IsMeanderingEnabled(streamTypeSourceDrain.Source, streamTypeSourceDrain.Drain);
            braidedStreamEnabled = WatershedsConfigAccess.IsBraidedStreamEnabled(streamTypeSourceDrain.Source, streamTypeSourceDrain.Drain);
            // The flip depends only on the drain pixel position, so regenerating the same stream
            // always meanders the same way.
            meanderDirectionFlipped = WatershedsConfigAccess.IsMeanderDirectionFlipped(drainX, drainZ);

            ChunkSize = this.coordinateTransformer.ChunkSize;
            chunksInMapRowOrColumn = MaxStreamSizeInChunks * 2 + 1;
            // Worked case: MaxStreamSizeInChunks 10, ChunkSize 32 and 2 block columns per pixel
            // give 21 × 32 / 2 = 336 pixels on each side.
            WidthPixels = HeightPixels = chunksInMapRowOrColumn * ChunkSize / this.coordinateTransformer.BlockColumnsPerPixel;
            MapSize = (MaxStreamSizeInChunks * 2 + 1) * ChunkSize;
            // Float division gives the exact reciprocal, e.g. 0.5 for 2 block columns per pixel;
            // integer division would have produced 0.
            pixelScaleFactor = 1f / this.coordinateTransformer.BlockColumnsPerPixel;
        }

        /// <summary>
        /// For stream maps read back from disk - no chunk sections are available.
        /// </summary>
        protected StreamMapBase(StreamCoordinateTransformerBase<TCoordinate> coordinateTransformer, int maxStreamSizeInChunks, int drainX, int drainZ, (int Source, int Drain) streamTypeSourceDrain)
        {
            // The read-back constructor never defers and has no chunk sections. Every size and
            // scale field is computed exactly as in the other constructor, so maps loaded from
            // storage agree with freshly generated ones.
            meanderingDeferred = false;
            this.streamMapChunkSections = null;
            this.coordinateTransformer = coordinateTransformer;
            MaxStreamSizeInChunks = maxStreamSizeInChunks;
            this.drainX = drainX;
            this.drainZ = drainZ;

            meanderingEnabled = WatershedsConfigAccess.IsMeanderingEnabled(streamTypeSourceDrain.Source, streamTypeSourceDrain.Drain);
            braidedStreamEnabled = WatershedsConfigAccess.IsBraidedStreamEnabled(streamTypeSourceDrain.Source, streamTypeSourceDrain.Drain);
            meanderDirectionFlipped = WatershedsConfigAccess.IsMeanderDirectionFlipped(drainX, drainZ);

            ChunkSize = this.coordinateTransformer.ChunkSize;
            chunksInMapRowOrColumn = MaxStreamSizeInChunks * 2 + 1;
            WidthPixels = HeightPixels = chunksInMapRowOrColumn * ChunkSize / this.coordinateTransformer.BlockColumnsPerPixel;
            MapSize = (MaxStreamSizeInChunks * 2 + 1) * ChunkSize;
            pixelScaleFactor = 1f / this.coordinateTransformer.BlockColumnsPerPixel;
        }

        /// <summary>
        /// Mouth-fade compute task. Returns null when there is nothing to fade -
        /// subclasses with no mouth layer use the default.
        /// </summary>
        protected virtual System.Threading.Tasks.Task CreateStreamMouthLayerTask() => null;

        /// <summary>
        /// Action form of the mouth-layer hook; the base has nothing to fade and returns null.
        /// </summary>
        protected virtual System.Action CreateStreamMouthLayerAction() => null;

        /// <summary>
        /// Releases decompressed chunk caches on the layer data stores.
        /// </summary>
        public void TrimDecompressedLayerCaches()
        {
            // Each layer is optional here: before layers are built all three are null, and
            // BedHistoricalPathIndex stays null for streams without historical paths.
            Proximity?.TrimDecompressedChunks();
            PositionRatio?.TrimDecompressedChunks();
            BedHistoricalPathIndex?.TrimDecompressedChunks();
        }

        /// <summary>
        /// Generates a stream map from the given starting chunk.
        /// </summary>
        /// <param name="startCoordinate">The first chunk the stream will travel through.</param>
        /// <param name="lowestPointWorldCoordinate">World coordinate of the actual lowest point found in the lowest chunk. If provided, this will be used instead of the chunk top-left corner for more accurate stream positioning.</param>
        /// <param name="profilingData">Optional profiling data object to populate with timing information.</param>
        protected void GenerateStreamMap(TCoordinate startCoordinate, WorldMapCoordinate? lowestPointWorldCoordinate = null, StreamProfilingData profilingData = null)
        {
            // Measure chunk points generation
            DateTime chunkPointsStartTime = DateTime.Now;
            // Ordering and pixel conversion both happen here; the read-back constructor leaves no
            // sections, so this path serves freshly generated streams.
            ChunkPoints = GenerateChunkPoints(startCoordinate, lowestPointWorldCoordinate);
            // Recorded before the length check so that ChunkPointCount, which every width and
            // scaling formula reads, matches the points even on the failing path.
            ChunkPointCount = ChunkPoints?.Length ?? 0;
            if (profilingData != null)
            {
                profilingData.ChunkPointsTimeMs = (DateTime.Now - chunkPointsStartTime).TotalMilliseconds;
            }
            // A Bézier curve and every later step need at least two control points, so shorter
            // chains stop here with an exception instead of producing an empty curve.
            if (ChunkPoints == null || ChunkPoints.Length < 2)
            {
                throw new InvalidOperationException($"Cannot generate stream map for stream on drain ({drainX}, {drainZ}) because it only has {ChunkPoints?.Length ?? 0} " +
                                                    $"chunk points.");
            }

            // Measure curve generation (includes Bézier + meandering as sub-methods)
            if (profilingData != null)
            {
                profilingData.CurveGeneration = new CurveGenerationProfilingData();
            }
            // In deferred mode this returns the unmeandered Bézier curve. Every array derived
            // below then describes that curve until RecomputeCurveDerivedData runs after the last
            // iteration.
            CurvePoints = GenerateCurvePoints(profilingData?.CurveGeneration);

            // Apply distributary fan after ALL meandering filters have run.
            // No-op when not a braided stream.
            ApplyDistributaryFanIfApplicible();
            
            // Measure distance calculation
            DateTime distanceStartTime = DateTime.Now;
            // Runs after the distributary fan because moving the mouths changes segment lengths
            // near index 0.
            CurvePointDistancesToEnd = CalculateCurvePointDistances();
            if (profilingData != null)
            {
                profilingData.DistanceCalculationTimeMs = (DateTime.Now - distanceStartTime).TotalMilliseconds;
            }

            // Must precede ComputeLayers: it sets SectionBedWidthBoosts, which
            // ComputeSectionWidths adds to every width the layers and alpha queries use.
            CalculateCurvinessDerivedData();
            
            // Measure layer computation
            if (profilingData != null)
            {
                profilingData.LayerComputation = new LayerComputationProfilingData();
            }
            // Layers come before height sampling because GetSampledCurvePointTerrainHeights reads
            // StreamMouthFadeLayer, and the sea-level fade below samples PositionRatio.
            ComputeLayers(profilingData?.LayerComputation);
            
            // Measure terrain height sampling
            DateTime terrainSamplingStartTime = DateTime.Now;
            // The height chain is strictly ordered: raw heights feed the smoothed differences,
            // those feed the slope displacements, those feed the carve envelope, the carves feed
            // backfill, and the sea-level fades read slopes, carves and pool depths together.
            CurvePointRawTerrainHeights = GetSampledCurvePointTerrainHeights();
            CurvePointSmoothedHeightDifferences = CalculateSmoothTerrainHeightDifferences();
            CurvePointSmoothedSlopeDisplacements = CalculateSmoothedCurveSlopeDisplacements();
            CurvePointEnvelopeCarves = CalculateCurvePointEnvelopeCarves();
            CurvePointBackfillBoosts = CalculateCurvePointBackfillBoosts();
            CurvePointSeaLevelFades = CalculateCurvePointSeaLevelFades();
            if (profilingData != null)
            {
                profilingData.TerrainSamplingTimeMs = (DateTime.Now - terrainSamplingStartTime).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Virtual so a stream kind can supply its own control points. The base orders the sections
        /// from the start chunk and converts them to pixel-space chunk points, using the
        /// lowest-point coordinate when one is given.
        /// </summary>
        protected virtual StreamChunkSection<TCoordinate>[] GenerateChunkPoints(TCoordinate startCoordinate, WorldMapCoordinate? lowestPointWorldCoordinate = null)
        {
            var orderedStreamChunks = StreamPathUtility.OrderChunkSections(startCoordinate, streamMapChunkSections);
            return StreamPathUtility.TransformToChunkPoints(orderedStreamChunks, lowestPointWorldCoordinate, coordinateTransformer.WorldChunkToStreamMapCoordinate, coordinateTransformer.WorldToPixelCoordinate, coordinateTransformer.BlockColumnsPerPixel);
        }

        /// <summary>
        /// Generates the curve points for the stream map.
        /// The chunk points are (optionally) interpolated, converted into a bezier curve,
        /// and then given natural path variation.
        /// </summary>
        protected Vector2[] GenerateCurvePoints(CurveGenerationProfilingData profilingData = null)
        {
            // Divide back down to the map-chunk scale before interpolation logic
            int pointMultiplier = coordinateTransformer.ChunkSize / 32;

            // With chunks of 32 blocks or fewer the multiplier is at most 1 and the original chunk
            // points are used directly.
            StreamChunkSection<TCoordinate>[] interpolatedChunkPoints = ChunkPoints;
            if (pointMultiplier > 1)
            {
                // Larger chunks get more control points, e.g. ChunkSize 128 gives a multiplier of
                // 4 and four points per chunk, so the Bézier curve can bend within a chunk.
                interpolatedChunkPoints = InterpolateControlPoints(ChunkPoints, pointMultiplier);
            }

            int curveMultiplier = 32;
            // Thirty-two curve points per control point plus two extra: 12 interpolated points
            // give (12 + 2) × 32 = 448 curve points.
            int numberOfCurvePoints = (interpolatedChunkPoints.Length + 2) * curveMultiplier;

            // Measure Bézier curve computation
            DateTime bezierStartTime = DateTime.Now;
            Vector2[] curvePointsArray = BezierCurveUtility.ComputeCurve(interpolatedChunkPoints, numberOfCurvePoints);
            if (profilingData != null)
            {
                profilingData.BezierComputationTimeMs = (DateTime.Now - bezierStartTime).TotalMilliseconds;
            }

            // Apply sine generated curve meandering
            curvePointsArray = GenerateNaturalPathVariation(curvePointsArray, profilingData);

            return curvePointsArray;
        }

        /// <summary>
        /// Interpolates control points to create a higher resolution curve.
        /// </summary>
        private static StreamChunkSection<TCoordinate>[] InterpolateControlPoints(StreamChunkSection<TCoordinate>[] chunkPoints, int pointMultiplier)
        {
            // Returning the input unchanged keeps single-point arrays and multipliers of 1 or less
            // free of the division by newCount - 1 below.
            if (chunkPoints.Length < 2 || pointMultiplier <= 1)
                return chunkPoints;

            // Calculate new control point count
            int newCount = chunkPoints.Length * pointMultiplier;
            // Worked case: 3 points with multiplier 4 become 12. The first and last results fall
            // exactly on the original endpoints, so the curve still starts and ends where the
            // chunk chain does.
            var result = new StreamChunkSection<TCoordinate>[newCount];

            for (int i = 0; i < newCount; i++)
            {
                // Calculate the exact position in the original array this interpolated point represents (as float)
                float originalIndexExact = ((float)i / (newCount - 1)) * (chunkPoints.Length - 1);

                // Get the *lower* index of the two original points we are interpolating between
                int lowerOriginalIndex = (int)originalIndexExact;
                // At the last index the exact position equals Length - 1, e.g. 11 / 11 × 2 = 2 for
                // three points. The clamp lowers the index to 1 with factor 1.0, so the upper
                // point is reached without reading past the array. At i = 6 the position is 1.09:
                // index 1 with factor 0.09.
                lowerOriginalIndex = Math.Min(lowerOriginalIndex, chunkPoints.Length - 2); // Ensure there's always an upper index pair

                // Calculate the interpolation factor (0.0 to 1.0) between the two original points
                float interpolationFactor = originalIndexExact - lowerOriginalIndex;

                // Get the lower and upper original points using the index
                var lowerChunkReference = chunkPoints[lowerOriginalIndex];
                var upperChunkReference = chunkPoints[lowerOriginalIndex + 1];

                // --- Interpolate the Values ---

                // Position
                int interpolatedX = (int)(lowerChunkReference.streamMapCoordinate.Value.X +
                    interpolationFactor * (upperChunkReference.streamMapCoordinate.Value.X - lowerChunkReference.streamMapCoordinate.Value.X));
                // The (int) casts truncate toward zero, so interpolated positions snap to whole
                // pixels.
                int interpolatedZ = (int)(lowerChunkReference.streamMapCoordinate.Value.Z +
                    interpolationFactor * (upperChunkReference.streamMapCoordinate.Value.Z - lowerChunkReference.streamMapCoordinate.Value.Z));
                
                // Height range and flow are blended with the same factor. Each new section keeps
                // the lower original point's world chunk coordinate, so several interpolated
                // points share one world chunk.
                var interpolatedPixelCoordinate = new PixelMapCoordinate(interpolatedX, interpolatedZ);

                // Height Range
                float interpolatedHeightRange = lowerChunkReference.heightRange +
                    interpolationFactor * (upperChunkReference.heightRange - lowerChunkReference.heightRange);

                // Flow
                double interpolatedFlow = lowerChunkReference.flow +
                    interpolationFactor * (upperChunkReference.flow - lowerChunkReference.flow);

                // Create the new interpolated StreamChunkSection
                result[i] = new StreamChunkSection<TCoordinate>(
                    lowerChunkReference.worldChunkCoordinate,
                    interpolatedHeightRange,
                    interpolatedFlow,
                    interpolatedPixelCoordinate // Assign the interpolated pixel position
                );
            }

            return result;
        }

        /// <summary>
        /// Applies sine-based meandering to a curve.
        /// </summary>
        protected Vector2[] GenerateNaturalPathVariation(Vector2[] baseBezierCurvePoints, CurveGenerationProfilingData profilingData = null)
        {
            // originalBezierPoints is stored even when no meandering runs. The meander passes
            // receive it, and EnsureDrainCoastline, the distributary fan and the debug coastline
            // use its first point as the original mouth.
            Vector2[] curvePoints = baseBezierCurvePoints;

            // Store the original bezier points for straight stream meandering calculations
            originalBezierPoints = baseBezierCurvePoints;

            // Non-meandering streams can still be straightened/stabilized by the meander algorithm for a specific number of iterations.
            // If neither case is true, skip the meandering/straightening step.
            if (meanderingEnabled || WatershedsConfigAccess.STRAIGHT_STREAM_MEANDER_ITERATIONS > 0)
            {
                // The meandering profile object is created only on the meandering/straightening
                // path, so callers must expect a null Meandering entry otherwise.
                if (profilingData != null)
                {
                    profilingData.Meandering = new MeanderingProfilingData();
                }

                // Deferred: prepare the meander state but run the iterations later,
                // one at a time, via ApplySingleMeanderIteration.
                if (meanderingEnabled && meanderingDeferred)
                {
                    // The deferred path only prepares the fade distances and historical list and
                    // leaves the Bézier curve untouched; each ApplySingleMeanderIteration call
                    // then advances it by one iteration.
                    InitializeMeanderingSettings();
                    currentMeanderIteration = 0;
                }
                else
                {
                    // The inline path runs every iteration now, including the straightening
                    // iterations for straight streams, which never take the deferred branch.
                    curvePoints = ApplySineGeneratedCurveMeandering(
                        curvePoints,
                        baseBezierCurvePoints,
                        profilingData?.Meandering);
                }
            }

            // Either the fully meandered curve, or the untouched Bézier curve when iterations were
            // deferred or none apply.
            return curvePoints;
        }

        /// <summary>
        /// Computes the mouth-end and source-end fade widths (in pixels) for a stream whose effective
        /// chunk-point count is <paramref name="effectiveChunkPointCount"/>. <paramref name="isBraided"/>
        /// picks the braided variant of the anchor values.
        /// </summary>
        private (float MouthFadeDistance, float SourceFadeDistance)
            CalculateMeanderFadeDistances(int effectiveChunkPointCount, bool isBraided)
        {
            // Scale relative to the anchor length.
            // Use bracketed math to prevent premature integer conversion.
            float scalingFactor = (float)effectiveChunkPointCount / (float)WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH;

            // Worked case: 40 effective points with a configured anchor of 20 give a scaling
            // factor of 2. A 100-block mouth fade at anchor with 2 block columns per pixel then
            // becomes 100 × 2 × 0.5 = 100 pixels.
            var mouthFadeDistanceAtAnchor = isBraided ? WatershedsConfigAccess.BRAIDED_MOUTH_FADE_DISTANCE_AT_ANCHOR : WatershedsConfigAccess.MEANDERING_MOUTH_FADE_DISTANCE_AT_ANCHOR;
            var sourceFadeDistanceAtAnchor = isBraided ? WatershedsConfigAccess.BRAIDED_SOURCE_FADE_DISTANCE_AT_ANCHOR : WatershedsConfigAccess.MEANDERING_SOURCE_FADE_DISTANCE_AT_ANCHOR;

            // Blocks -> pixels.
            float mouthFadeDistance = mouthFadeDistanceAtAnchor * scalingFactor * pixelScaleFactor;
            float sourceFadeDistance = sourceFadeDistanceAtAnchor * scalingFactor * pixelScaleFactor;

            return (mouthFadeDistance, sourceFadeDistance);
        }

        /// <summary>
        /// Stores meandering management settings for the stream.
        /// This is done when the curve is first generated (i.e. before meandering),
        /// because the same meandering management settings are reused each meandering pass.
        /// </summary>
        protected void InitializeMeanderingSettings()
        {
            // Stored once so every deferred iteration uses the same point count and fade
            // distances, even though each iteration resamples CurvePoints.
            meanderingChunkPointCount = EffectiveChunkPointCount;
            (meanderingMouthFadeDistance, meanderingSourceFadeDistance) = CalculateMeanderFadeDistances(meanderingChunkPointCount, braidedStreamEnabled);
            
            // A fresh list is required before ApplySingleMeanderIteration can add snapshots, and
            // clearing the first-iteration snapshot means iteration 1 records a new reference.
            HistoricalCurvePoints = new List<Vector2[]>();
            firstIterationCurvePoints = null;
        }

        /// <summary>
        /// Effective control-point count for the curve (ChunkPoints.Length scaled by the interpolation
        /// multiplier ChunkSize / 32).
        /// </summary>
        protected int EffectiveChunkPointCount => ChunkPoints.Length * (coordinateTransformer.ChunkSize / 32);

        /// <summary>
        /// Point-spacing multiplier the resampler applies between meander iterations:
        /// 1 below a chunk size of 128, otherwise the massive-stream multiplier (at least 1).
        /// </summary>
        private float MeanderResamplePointSpacingMultiplier =>
            ChunkSize >= 128 ? System.Math.Max(1f, WatershedsConfigAccess.MASSIVE_CURVE_POINT_SPACING_MULTIPLIER) : 1f;

        /// <summary>
        /// Number of iterations the deferred meandering path runs.
        /// </summary>
        private int DeferredMeanderIterationTarget => braidedStreamEnabled
            ? WatershedsConfigAccess.BRAIDED_MEANDERING_ITERATIONS
            : WatershedsConfigAccess.MEANDERING_ITERATIONS;

        /// <summary>
        /// Whether the iteration just completed should be kept as a historical path. Only braided
        /// streams keep them: the last iterations before the final one, every capture-gap iterations,
        /// up to the configured number of historical iterations.
        /// </summary>
        private bool ShouldCaptureHistoricalIteration(int completedIterations, int totalIterations)
        {
            // Only braided streams keep earlier paths; straight and meandering streams always
            // answer false.
            if (StreamType != StreamType.Braided) return false;

            int historicalIterations = WatershedsConfigAccess.BRAIDED_STREAM_HISTORICAL_ITERATIONS;
            if (historicalIterations <= 0) return false;

            // A gap of at least 1 keeps the modulo and division below defined when the config
            // holds zero or a negative value.
            int captureGap = Math.Max(1, WatershedsConfigAccess.BRAIDED_STREAM_CAPTURE_GAP);
            // Counts how many iterations still follow this one; the final iteration gives -1 and
            // is never captured, since it becomes CurvePoints itself.
            int iterationsBeforeFinal = totalIterations - 1 - completedIterations;
            // Worked case: 10 iterations, gap 2 and 3 historical paths capture after iterations 9,
            // 7 and 5, with 0, 2 and 4 iterations remaining. Iteration 3 leaves 6 remaining, and 6
            // / 2 = 3 is not below 3, so it is skipped.
            return iterationsBeforeFinal >= 0 && iterationsBeforeFinal % captureGap == 0 && iterationsBeforeFinal / captureGap < historicalIterations;
        }

        #region Deferred meandering (tools live-update path)

        /// <summary>
        /// Set when meandering should be applied incrementally rather than as one blocking call.
        /// </summary>
        protected bool meanderingDeferred;

        /// <summary>
        /// The original Bezier curve points, kept across meandering iterations.
        /// </summary>
        protected Vector2[] originalBezierPoints;

        /// <summary>Number of deferred meandering iterations applied so far (0 until the first).</summary>
        protected int currentMeanderIteration;

        /// <summary>
        /// First-iteration curve snapshot, passed to every later meandering iteration.
        /// </summary>
        protected Vector2[] firstIterationCurvePoints;

        /// <summary>
        /// Drain/mouth coastline (pixel space). Built once, lazily, and reused for every later iteration.
        /// </summary>
        private CoastlinePolyline drainCoastline;
        /// <summary>
        /// A separate flag because null is a valid cached coastline. Once it is true,
        /// EnsureDrainCoastline returns the stored value, null included, without retracing.
        /// </summary>
        private bool drainCoastlineBuilt;

        /// <summary>
        /// Runs exactly one meandering iteration in the <see cref="meanderingDeferred"/> path, and
        /// returns whether another iteration remains.
        /// </summary>
        public bool ApplySingleMeanderIteration(MeanderingAlgorithm.MeanderingProfile methodTiming = null)
        {
            // Non-deferred streams and straight streams never advance here; their meandering
            // already ran in GenerateNaturalPathVariation.
            if (!meanderingEnabled || !meanderingDeferred) return false;

            int target = DeferredMeanderIterationTarget;
            // Calls after the target return false without changing the curve, so a caller can loop
            // until false.
            if (currentMeanderIteration >= target) return false;

            // Guards against running before InitializeMeanderingSettings and against a zero
            // anchor, which would break the fade distance scaling.
            if (meanderingChunkPointCount <= 0 || WatershedsConfigAccess.STREAM_SCALING_ANCHOR_LENGTH <= 0)
                return false;

            // One iteration per call on the current CurvePoints, using the fade distances and
            // point count fixed at initialisation. The drain coastline is built on the first call
            // and reused afterwards.
            CurvePoints = MeanderingAlgorithm.ApplyMeandering(
                streamPathPoints: CurvePoints,
                numIterations: 1,
                chunkPointCount: meanderingChunkPointCount,
                streambedWidthAtAnchor: StreambedWidthAtAnchor,
                pixelScaleFactor: pixelScaleFactor,
                mouthFadeDistance: meanderingMouthFadeDistance,
                sourceFadeDistance: meanderingSourceFadeDistance,
                heightDifferenceCallback: HeightDifferenceCallback,
                originalBezierPoints: originalBezierPoints,
                isBraided: braidedStreamEnabled,
                profile: methodTiming,
                directionFlipped: meanderDirectionFlipped,
                allowDrainMigration: AllowMouthDrainMigration,
                drainTerrainHeightCallback: DrainTerrainHeightCallback,
                seaLevel: WatershedsMod.SeaLevel,
                shoreTangentCallback: ShoreTangentCallback,
                drainsIntoOcean: StreamDrainsIntoOcean,
                drainCoastline: EnsureDrainCoastline(meanderingMouthFadeDistance),
                steepBlendReferencePoints: firstIterationCurvePoints,
                resamplePointSpacingMultiplier: MeanderResamplePointSpacingMultiplier);

            currentMeanderIteration++;

            // The first deferred result becomes the reference passed to every later iteration,
            // matching what the inline loop does.
            if (currentMeanderIteration == 1)
            {
                // Snapshot the first iteration so every later iteration can refer to it.
                firstIterationCurvePoints = CurvePoints;
            }

            if (ShouldCaptureHistoricalIteration(currentMeanderIteration, target))
            {
                // Cloned because later iterations replace CurvePoints and the fan moves mouths in
                // place; each snapshot must keep its own points.
                HistoricalCurvePoints.Add((Vector2[])CurvePoints.Clone());
            }

            bool hasMore = currentMeanderIteration < target;
            if (!hasMore)
            {
                // The reference is dropped once the run is finished, so the curve it points at is
                // no longer held through this field.
                firstIterationCurvePoints = null;
            }

            return hasMore;
        }

        public int CurrentMeanderIteration => currentMeanderIteration;

        /// <summary>
        /// Uses the same targets as DeferredMeanderIterationTarget. For non-deferred streams
        /// currentMeanderIteration stays 0, so this is false unless the target is 0; the fan checks
        /// it only when meandering is deferred.
        /// </summary>
        public bool IsMeanderingComplete =>
            currentMeanderIteration >= (braidedStreamEnabled
                ? WatershedsConfigAccess.BRAIDED_MEANDERING_ITERATIONS
                : WatershedsConfigAccess.MEANDERING_ITERATIONS);

        /// <summary>
        /// Recomputes the curve-dependent derived data once meandering has reshaped
        /// <see cref="CurvePoints"/>: distances, curviness, layers, terrain heights and the
        /// smoothing chain.
        /// </summary>
        public void RecomputeCurveDerivedData()
        {
            // Same order as GenerateStreamMap, without profiling and without the distributary fan.
            // A deferred braided stream needs ApplyDistributaryFanIfApplicible called before this,
            // so the distances include the moved mouths.
            CurvePointDistancesToEnd = CalculateCurvePointDistances();
            CalculateCurvinessDerivedData();
            // Rebuilds the raster source and facades from the new curve; BuildVirtualPlaneFacades
            // disposes the previous source first.
            ComputeLayers();
            CurvePointRawTerrainHeights = GetSampledCurvePointTerrainHeights();
            CurvePointSmoothedHeightDifferences = CalculateSmoothTerrainHeightDifferences();
            CurvePointSmoothedSlopeDisplacements = CalculateSmoothedCurveSlopeDisplacements();
            RecalculateCarveAndWaterCurveData();
        }

        /// <summary>
        /// Recomputes the bed-carve, backfill and sea-level fade data.
        /// </summary>
        public void RecalculateCarveAndWaterCurveData()
        {
            // Only the tail of the chain reruns. The stored heights, slopes and pool depths are
            // reused, but the order still matters: backfill reads the new carves and the fades
            // read both.
            CurvePointEnvelopeCarves = CalculateCurvePointEnvelopeCarves();
            CurvePointBackfillBoosts = CalculateCurvePointBackfillBoosts();
            CurvePointSeaLevelFades = CalculateCurvePointSeaLevelFades();
        }

        #endregion
        
        /// <summary>
        /// Applies sine-generated meandering to a curve.
        /// </summary>
        protected Vector2[] ApplySineGeneratedCurveMeandering(Vector2[] points, Vector2[] originalBezierPoints, MeanderingProfilingData profilingData = null)
        {
            // Curves of fewer than three points are returned unchanged, and HistoricalCurvePoints
            // then keeps its previous value.
            if (points.Length < 3)
                return points;

            var methodApplied = StreamType;
            // The braided variant of the fade anchors and of the meander algorithm is picked only
            // for braided streams.
            var eachPassApplied = methodApplied == StreamType.Braided;

            // Straight streams use the straightening iteration count; any other StreamType value
            // throws, since none has an iteration count.
            var iterations = methodApplied switch
            {
                StreamType.Braided => WatershedsConfigAccess.BRAIDED_MEANDERING_ITERATIONS,
                StreamType.Meandering => WatershedsConfigAccess.MEANDERING_ITERATIONS,
                StreamType.Straight => WatershedsConfigAccess.STRAIGHT_STREAM_MEANDER_ITERATIONS,
                _ => throw new NotImplementedException(),
            };

            // Computed from the current ChunkPoints and the chunk-size multiplier, e.g. 10 chunk
            // points at ChunkSize 128 give 40.
            int effectiveChunkPointCount = EffectiveChunkPointCount;

            // Calculate mouth-fade and source-fade-end distances directly from the current curve's point count.
            (var mouthFadeDistance, var sourceFadeDistance) = CalculateMeanderFadeDistances(effectiveChunkPointCount, eachPassApplied);

            // Only the mouth fade is stored, because the distributary fan and the debug coastline
            // read meanderingMouthFadeDistance after this inline run.
            meanderingMouthFadeDistance = mouthFadeDistance;

            Vector2[] currentPoints = points;
            // A timing accumulator is created only when profiling, and each iteration adds its
            // sub-step times into it.
            var smoothingTiming = profilingData != null ? new MeanderingAlgorithm.MeanderingProfile() : null;

            // Init historical iteration collection
            HistoricalCurvePoints = new List<Vector2[]>();
            firstIterationCurvePoints = null;
            // Each pass feeds its output to the next, so the iterations must run in order; an
            // iteration count of 0 returns the input unchanged.
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                DateTime iterationStartTime = DateTime.Now;
                // Same arguments as the deferred path, except that the fade distances and point
                // count are computed locally for this run.
                currentPoints = MeanderingAlgorithm.ApplyMeandering(
                    streamPathPoints: currentPoints,
                    numIterations: 1,
                    chunkPointCount: effectiveChunkPointCount,
                    streambedWidthAtAnchor: StreambedWidthAtAnchor,
                    pixelScaleFactor: pixelScaleFactor,
                    mouthFadeDistance: mouthFadeDistance,
                    sourceFadeDistance: sourceFadeDistance,
                    heightDifferenceCallback: HeightDifferenceCallback,
                    originalBezierPoints: originalBezierPoints,
                    isBraided: eachPassApplied,
                    profile: smoothingTiming,
                    directionFlipped: meanderDirectionFlipped,
                    allowDrainMigration: AllowMouthDrainMigration,
                    drainTerrainHeightCallback: DrainTerrainHeightCallback,
                    seaLevel: WatershedsMod.SeaLevel,
                    shoreTangentCallback: ShoreTangentCallback,
                    drainsIntoOcean: StreamDrainsIntoOcean,
                    drainCoastline: EnsureDrainCoastline(mouthFadeDistance),
                    steepBlendReferencePoints: firstIterationCurvePoints,
                    resamplePointSpacingMultiplier: MeanderResamplePointSpacingMultiplier);

                // The first result is kept as the reference for later passes, just as
                // ApplySingleMeanderIteration does after its first call.
                if (iteration == 0)
                {
                    // First iteration doubles as the reference later iterations refer to.
                    firstIterationCurvePoints = currentPoints;
                }

                // Collect historical iterations
                int completedIterations = iteration + 1;
                // Uses the completed count, e.g. after pass index 8 of 10 completedIterations is
                // 9, which ShouldCaptureHistoricalIteration treats as the last iteration before
                // the final one.
                if (ShouldCaptureHistoricalIteration(completedIterations, iterations))
                {
                    HistoricalCurvePoints.Add((Vector2[])currentPoints.Clone());
                }
                
                // The per-iteration time covers the whole ApplyMeandering call, including any
                // coastline built on the first pass.
                if (profilingData != null)
                {
                    TimeSpan iterationTime = DateTime.Now - iterationStartTime;
                    profilingData.IterationTimesMs.Add(iterationTime.TotalMilliseconds);
                }
            }

            // Populate profiling data with accumulated timing from iterations
            if (profilingData != null && smoothingTiming != null)
            {
                // Copies the accumulated sub-step times only when both profiling objects exist.
                profilingData.SineGenerationTimeMs = smoothingTiming.SineGenerationTimeMs;
                profilingData.BitangentDisplacementTimeMs = smoothingTiming.BitangentDisplacementTimeMs;
                profilingData.OxbowCutoffTimeMs = smoothingTiming.OxbowCutoffTimeMs;
                profilingData.SmoothingTimeMs = smoothingTiming.SmoothingTimeMs;
                profilingData.BlendStepsTimeMs = smoothingTiming.BlendStepsTimeMs;
                profilingData.ResampleTimeMs = smoothingTiming.ResampleTimeMs;
            }

            // Cleared after the loop so the reference does not outlive the run.
            firstIterationCurvePoints = null;
            return currentPoints;
        }

        /// <summary>
        /// Diagnostic summary of the generated curve geometry (bounds, off-map and non-finite
        /// points, largest segment).
        /// </summary>
        public CurveGeometrySummary BuildCurveGeometrySummary()
        {
            // Counts and map size are filled before the empty check, so an empty curve still
            // reports its size with zeroed bounds.
            var summary = new CurveGeometrySummary
            {
                CurvePointCount = CurvePoints?.Length ?? 0,
                MapWidthPixels = WidthPixels,
                MapHeightPixels = HeightPixels,
            };

            Vector2[] points = CurvePoints;
            if (points is null || points.Length == 0)
            {
                return summary;
            }

            // Sentinels are replaced by 0 further down when no finite point updated them.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            int offMapCount = 0, nearCornerCount = 0, nonFiniteCount = 0;
            float largestSegment = -1f;
            int largestSegmentIndex = 0;

            for (int i = 0; i < points.Length; i++)
            {
                Vector2 p = points[i];

                // NaN or infinite points are only counted; they are left out of the bounds, the
                // off-map count and the near-corner count.
                if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y))
                {
                    nonFiniteCount++;
                    continue;
                }

                if (p.X < minX) minX = p.X;
                if (p.Y < minZ) minZ = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxZ) maxZ = p.Y;

                // Off-map uses this map's own pixel size, with the upper edge exclusive: a point
                // at X == MapWidthPixels counts as off the map.
                if (p.X < 0f || p.Y < 0f || p.X >= summary.MapWidthPixels || p.Y >= summary.MapHeightPixels)
                {
                    offMapCount++;
                }

                // Counts finite points within 2 pixels of the pixel origin on both axes.
                if (MathF.Abs(p.X) < 2f && MathF.Abs(p.Y) < 2f)
                {
                    nearCornerCount++;
                }

                if (i > 0)
                {
                    float segmentLength = Vector2.Distance(points[i - 1], p);
                    // Segments touching a non-finite point produce a non-finite length and are
                    // skipped. The index records the segment's start point, so the segment runs
                    // from that index to the next.
                    if (float.IsFinite(segmentLength) && segmentLength > largestSegment)
                    {
                        largestSegment = segmentLength;
                        largestSegmentIndex = i - 1;
                    }
                }
            }

            // When every point was non-finite the bounds stay at their sentinels and are reported
            // as 0.
            summary.MinPixelX = minX == float.MaxValue ? 0f : minX;
            summary.MinPixelZ = minZ == float.MaxValue ? 0f : minZ;
            summary.MaxPixelX = maxX == float.MinValue ? 0f : maxX;
            summary.MaxPixelZ = maxZ == float.MinValue ? 0f : maxZ;
            summary.OffMapPointCount = offMapCount;
            summary.NearCornerPointCount = nearCornerCount;
            summary.NonFinitePointCount = nonFiniteCount;
            // A largest segment of -1 means no finite segment existed, which is reported as 0.
            summary.LargestSegmentLengthPixels = largestSegment < 0f ? 0f : largestSegment;
            summary.LargestSegmentStartIndex = largestSegmentIndex;

            // Index 0 is the mouth and the last index the source; points whose conversion fails
            // come back as the default coordinate.
            summary.MouthWorld = PixelToWorldOrDefault(points[0]);
            summary.SourceWorld = PixelToWorldOrDefault(points[points.Length - 1]);
            summary.LargestSegmentFromWorld = PixelToWorldOrDefault(points[largestSegmentIndex]);
            summary.LargestSegmentToWorld = PixelToWorldOrDefault(points[Math.Min(largestSegmentIndex + 1, points.Length - 1)]);

            return summary;
        }

        private WorldMapCoordinate PixelToWorldOrDefault(Vector2 pixel)
        {
            // Non-finite pixels are never passed to the transformer and give the default
            // coordinate.
            return (float.IsFinite(pixel.X) && float.IsFinite(pixel.Y) &&
                TryPixelToWorldCoordinateClamped(pixel.X, pixel.Y, out WorldMapCoordinate worldCoordinate))
                ? worldCoordinate
                : default;
        }

        /// <summary>
        /// Converts a curve point's pixel position to world space. When the strict conversion fails,
        /// the pixel is clamped into the map bounds and converted again.
        /// </summary>
        protected bool TryPixelToWorldCoordinateClamped(float pixelX, float pixelZ, out WorldMapCoordinate worldCoordinate)
        {
            // The strict conversion is tried first; it yields null for pixels the transformer
            // cannot map.
            var mapCoordinate = coordinateTransformer.PixelToWorldCoordinate(new PixelMapCoordinate(pixelX, pixelZ));
            if (mapCoordinate is null)
            {
                // Clamping uses the transformer's own pixel size, not this map's WidthPixels, so a
                // point just past the edge maps to the nearest edge pixel, e.g. X = -3 becomes 0.
                float clampedX = Math.Clamp(pixelX, 0f, (float)(coordinateTransformer.WidthPixels - 1));
                float clampedZ = Math.Clamp(pixelZ, 0f, (float)(coordinateTransformer.HeightPixels - 1));
                mapCoordinate = coordinateTransformer.PixelToWorldCoordinate(new PixelMapCoordinate(clampedX, clampedZ));
            }
            // The result is false only when even the clamped pixel fails to convert, and
            // worldCoordinate is then the default value.
            worldCoordinate = mapCoordinate.GetValueOrDefault();
            return mapCoordinate is not null;
        }

        /// <summary>
        /// Height lookup handed to the meander passes; it returns the largest height range near the
        /// point's map chunk, or 0 when the pixel cannot be converted.
        /// </summary>
        private float HeightDifferenceCallback(Vector2 curvePointPixel)
        {
            if (!TryPixelToWorldCoordinateClamped(curvePointPixel.X, curvePointPixel.Y, out var worldCoordinate))
                return 0f;

            // Results are cached per map chunk, so every curve point in one chunk gets the same
            // value.
            var mapChunkCoordinate = coordinateTransformer.WorldToMapChunkCoordinate(worldCoordinate);
            var chunkKey = (mapChunkCoordinate.X, mapChunkCoordinate.Z);

            // Created lazily and kept for the map's lifetime. Its values depend only on chunk
            // storage and the braided flag, which is readonly, so later meander passes and
            // recomputations reuse them.
            heightRangeByChunk ??= new Dictionary<(int, int), float>();

            if (heightRangeByChunk.TryGetValue(chunkKey, out float cachedRange))
                return cachedRange;

            // Braided and meandering streams read separate search radii from config; straight
            // streams use the meandering radius.
            var searchRadius = braidedStreamEnabled
                ? WatershedsConfigAccess.BRAIDED_STEEP_TERRAIN_SEARCH_RADIUS
                : WatershedsConfigAccess.MEANDERING_STEEP_TERRAIN_STRAIGHTENING_SEARCH_RADIUS;

            // Each cache miss scans a diamond of (2r + 1)² candidate offsets, keeping those with
            // |dx| + |dz| ≤ r; r = 2 reads 13 chunks.
            var maxRange = GetMaxHeightRangeInManhattanRadius(mapChunkCoordinate, searchRadius);
            heightRangeByChunk[chunkKey] = maxRange;
            return maxRange;
        }

        /// <summary>
        /// Post-erosion surface height at a pixel, or <see cref="float.MinValue"/> when the
        /// terrain generator is unavailable or the pixel cannot be converted.
        /// </summary>
        private float DrainTerrainHeightCallback(Vector2 curvePointPixel)
        {
            // float.MinValue is the no-height value here; FindShoreTangentFromTerrain drops any
            // sample at or below -1e9, which catches it.
            var terra = WatershedsMod.Instance?.watershedsGenTerra;
            if (terra is null) return float.MinValue;

            if (!TryPixelToWorldCoordinateClamped(curvePointPixel.X, curvePointPixel.Y, out var worldCoordinate))
                return float.MinValue;

            // An influence of 0 asks for the terrain without this stream's own carving.
            return terra.GetPostErosionBlockColumnHeight(worldCoordinate, 0f);
        }

        /// <summary>
        /// Shore tangent at the mouth, searched within the drain migration radius of the stream kind.
        /// </summary>
        private Vector2? ShoreTangentCallback(Vector2 mouthPixel)
        {
            // Braided and meandering streams have separate radii in blocks; straight streams use
            // the meandering one.
            var radiusBlocks = braidedStreamEnabled
                ? WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS
                : WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS;
            return FindShoreTangentAt(mouthPixel, (float)radiusBlocks);
        }

        /// <summary>
        /// Tangent along the coastline around <paramref name="samplePixel"/>, from the per-sample
        /// heights above sea level stored for the neighbouring chunks within
        /// <paramref name="radiusBlocks"/>. Returns null when nothing contributes.
        /// </summary>
        private Vector2? FindShoreTangentAt(Vector2 samplePixel, float radiusBlocks)
        {
            // A zero radius or missing chunk storage yields no tangent, and ApplyMeandering
            // receives null from the callback.
            if (radiusBlocks <= 0.0001f) return null;
            var storage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
            if (storage is null) return null;

            // The pixel is converted to whole map coordinates and then to world blocks, so sample
            // distances below are compared in blocks.
            var samplePoint = SmallStreamCoordinateTransformer.Vector2ToMapCoordinate(samplePixel);
            var worldSample = coordinateTransformer.PixelToWorldCoordinate(samplePoint);
            if (worldSample is null) return null;
            var world = worldSample.Value;
            int seaLevel = WatershedsMod.SeaLevel;

            var mapChunkCoordinate = coordinateTransformer.WorldToMapChunkCoordinate(world);
            int chunkSize = coordinateTransformer.ChunkSize;
            // Chunk search radius with one extra ring: a 40-block radius with 32-block chunks
            // covers ceil(1.25) + 1 = 3 chunks each way, a 7 × 7 block of chunks.
            int chunkRadius = (int)MathF.Ceiling(radiusBlocks / chunkSize) + 1;
            // Squared radius so candidate samples are filtered without a square root.
            float radiusSquared = radiusBlocks * radiusBlocks;

            Vector2 sum = Vector2.Zero;
            int contributors = 0;

            for (int dx = -chunkRadius; dx <= chunkRadius; dx++)
            {
                for (int dz = -chunkRadius; dz <= chunkRadius; dz++)
                {
                    var sampleData = GetNeighborSlopeSampleData(storage, mapChunkCoordinate, dx, dz);
                    if (sampleData?.SampleHeights is null || sampleData.SampleWorldCoordinates is null) continue;

                    int count = Math.Min(sampleData.SampleHeights.Length, sampleData.SampleWorldCoordinates.Length);
                    for (int i = 0; i < count; i++)
                    {
                        // Heights are lifted to sea level first, so samples at or below sea level
                        // give 0 here and are skipped; only land above the sea contributes.
                        float sampleHeight = Math.Max(sampleData.SampleHeights[i], seaLevel);
                        float submergedDepth = sampleHeight - seaLevel;
                        if (submergedDepth <= 0f) continue;

                        var coordinate = sampleData.SampleWorldCoordinates[i];
                        float deltaX = coordinate.X - world.X;
                        float deltaZ = coordinate.Z - world.Z;
                        float distanceSquared = deltaX * deltaX + deltaZ * deltaZ;
                        // Samples outside the radius are dropped, as are samples at the query
                        // point itself, whose direction is undefined.
                        if (distanceSquared > radiusSquared || distanceSquared < 0.000001f) continue;

                        // Each sample adds its unit direction from the query point scaled by minus
                        // its height above sea level: a sample 10 blocks up at 5 blocks due east
                        // adds (-10, 0), so the sum points away from high ground.
                        float weight = -submergedDepth / MathF.Sqrt(distanceSquared);
                        sum.X += deltaX * weight;
                        sum.Y += deltaZ * weight;
                        contributors++;
                    }
                }
            }

            // No contributors, or contributions that cancel out, give no tangent instead of
            // normalising a zero vector.
            if (contributors == 0 || sum.LengthSquared() < 0.000001f) return null;

            // Rotating the summed vector a quarter turn gives a direction along the shore,
            // perpendicular to the uphill/downhill axis.
            var coast = new Vector2(-sum.Y, sum.X);
            return Vector2.Normalize(coast);
        }

        /// <summary>
        /// Coastline tangent at a pixel, from a least-squares plane fit of terrain heights sampled on a
        /// grid of <paramref name="samplesPerAxis"/> x <paramref name="samplesPerAxis"/> points within
        /// <paramref name="radiusBlocks"/>. The tangent is perpendicular to the fitted gradient.
        /// </summary>
        private Vector2? FindShoreTangentFromTerrain(Vector2 centerPixel, float radiusBlocks, int samplesPerAxis)
        {
            // At least two samples per axis are needed for a non-zero step, and a radius under one
            // pixel returns null before any sampling.
            if (radiusBlocks <= 0.0001f || samplesPerAxis < 2) return null;
            // The radius arrives in blocks and is converted here, because the sample offsets are
            // in pixels.
            float radiusPixels = radiusBlocks * pixelScaleFactor;
            if (radiusPixels < 1f) return null;

            // Samples span the square from -radius to +radius: 9 samples over a 10-pixel radius
            // step 2.5 pixels apart.
            float step = radiusPixels * 2f / (samplesPerAxis - 1);
            float radiusSquared = radiusPixels * radiusPixels;

            double sumX = 0, sumZ = 0, sumY = 0;
            double sumXX = 0, sumXZ = 0, sumZZ = 0, sumXY = 0, sumZY = 0;
            int n = 0;

            for (int row = 0; row < samplesPerAxis; row++)
            {
                for (int col = 0; col < samplesPerAxis; col++)
                {
                    var offset = new Vector2(col * step - radiusPixels, row * step - radiusPixels);
                    // Grid corners outside the circle are skipped, so the fit uses a disc of
                    // samples.
                    if (offset.LengthSquared() > radiusSquared) continue;

                    float height = DrainTerrainHeightCallback(centerPixel + offset);
                    // Samples with no height are dropped, so a fit near missing terrain uses fewer
                    // points.
                    if (height <= -1_000_000_000f) continue; // sentinel: no height available

                    double x = offset.X, z = offset.Y, y = height;
                    sumX += x; sumZ += z; sumY += y;
                    sumXX += x * x; sumXZ += x * z; sumZZ += z * z;
                    sumXY += x * y; sumZY += z * y;
                    n++;
                }
            }

            // A plane has three unknowns, so fewer than three usable samples cannot define it.
            if (n < 3) return null; // underdetermined plane fit - no usable gradient

            // Least-squares fit of y = ax + bz + c over the sampled offsets.
            double sxx = sumXX - sumX * sumX / n, sxz = sumXZ - sumX * sumZ / n, szz = sumZZ - sumZ * sumZ / n;
            double sxy = sumXY - sumX * sumY / n, szy = sumZY - sumZ * sumY / n;
            // The determinant of the centred normal equations; near zero the samples are collinear
            // and the slope cannot be separated into X and Z parts.
            double det = sxx * szz - sxz * sxz;
            if (System.Math.Abs(det) < 1e-6) return null;

            // Solves the 2 × 2 system by Cramer's rule. For heights that rise 2 blocks per pixel
            // along X, a = 2 and b = 0.
            double a = (szz * sxy - sxz * szy) / det, b = (sxx * szy - sxz * sxy) / det;
            var gradient = new Vector2((float)a, (float)b);
            if (gradient.LengthSquared() < 1e-10f) return null;

            // Perpendicular to the gradient: a gradient of (2, 0) gives (0, 2), normalised to (0,
            // 1), which runs along the contour line.
            var coast = new Vector2(-gradient.Y, gradient.X);
            return Vector2.Normalize(coast);
        }

        /// <summary>
        /// Distributary fan for braided, ocean-draining streams.
        /// Every path (historical paths and the final CurvePoints) gets its mouth moved to a point
        /// along the traced coastline, spread evenly across the configured spread, so the channel
        /// visibly splits at the mouth.
        /// </summary>
        public void ApplyDistributaryFanIfApplicible()
        {
            // Runs at most once per map; the flag stays set, so the mouths are never moved twice.
            if (DistributaryFanApplied) return;
            // Needs a braided stream whose kind allows mouth migration and drains into the ocean;
            // anything else returns untouched.
            if (!braidedStreamEnabled || !AllowMouthDrainMigration) return;
            if (!StreamDrainsIntoOcean) return;

            // Skip mid-loop calls - only the final iteration triggers the fan.
            if (meanderingDeferred && !IsMeanderingComplete) return;

            if (CurvePoints == null || CurvePoints.Length < 2) return;

            // Scale the spread with the stream length relative to the anchor.
            float scalingFactor = ChunkPoints.Length / StreamScalingAnchorLength;
            // ChunkPoints.Length / StreamScalingAnchorLength equals the effective-count ratio used
            // for the fade distances, so both scale alike. With 20 chunk points and an anchor of
            // 10 the spread is twice the configured value.
            float rawSpreadBlocks = WatershedsConfigAccess.BRAIDED_DISTRIBUTARY_SPREAD_AT_ANCHOR * scalingFactor;
            float spreadInPixels = rawSpreadBlocks
                                  * pixelScaleFactor;
            // A zero spread or zero mouth fade would leave nothing to move, so the fan is skipped.
            if (spreadInPixels <= 0.0001f) return;

            float mouthFadeInPixels = meanderingMouthFadeDistance;
            // The mouth fade limits how far up each channel the mouth offset is blended, via
            // ReanchorChannelMouth.
            if (mouthFadeInPixels <= 0.0001f) return;

            // Indices 0..Count-1 are historical paths, the last path is CurvePoints.
            int historicalCount = HistoricalCurvePoints?.Count ?? 0;
            int numberOfPaths = historicalCount + 1;

            // A fan needs at least one historical path besides the final curve.
            if (numberOfPaths < 2) return;

            // Key the tangent search to the original mouth, with a radius of at least the
            // drain migration radius.
            Vector2 gatherOrigin = originalBezierPoints != null && originalBezierPoints.Length > 0 ? originalBezierPoints[0] : CurvePoints[0];
            // The gather radius in blocks is the larger of the braided migration radius and 1.5
            // times the spread.
            float gatherRadiusBlocks = System.MathF.Max(WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS, rawSpreadBlocks * 1.5f);
            // Uses a 9 × 9 grid for the seed tangent, denser than the 5 × 5 grid used at each step
            // of the trace.
            Vector2? terrainTangent = FindShoreTangentFromTerrain(gatherOrigin, gatherRadiusBlocks, 9);

            Vector2 fanTangent;
            // A terrain tangent of near-zero length is not trusted; the heading fallback below is
            // used instead.
            if (terrainTangent.HasValue && terrainTangent.Value.LengthSquared() > 1e-6f)
            {
                fanTangent = Vector2.Normalize(terrainTangent.Value);
            }
            else
            {
                // Fall back to the perpendicular of the stream's own heading.
                if (!TryHeadingTangent(out fanTangent)) return;
            }

            // Passed to BuildCoastlinePolyline as the trace step length (at least 2 pixels); the
            // traced span on each side is spreadInPixels.
            float halfSpanInPixels = System.MathF.Max(2f, 12f * pixelScaleFactor);
            CoastlinePolyline coast = BuildCoastlinePolyline(gatherOrigin, fanTangent, spreadInPixels, halfSpanInPixels, 48f);

            // When tracing fails no path is moved and the flag stays false.
            if (coast == null) return;

            // The fan's coastline replaces the cached drain coastline, so GetDebugDrainCoastline
            // returns the same line the mouths were moved along.
            drainCoastline = coast;
            drainCoastlineBuilt = true;

            for (int pathIndex = 0; pathIndex < numberOfPaths; pathIndex++)
            {
                // Historical paths come first and the final curve last, so the final CurvePoints
                // always lands at the +spread end.
                var pathPoints = pathIndex < historicalCount
                    ? HistoricalCurvePoints[pathIndex]
                    : CurvePoints;

                if (pathPoints == null || pathPoints.Length < 2) continue;

                // numberOfPaths is at least 2 here, so the division is defined. With 4 paths
                // basisT is 0, 1/3, 2/3 and 1.
                float basisT = (float)pathIndex / (numberOfPaths - 1); // 0..1

                // Parameter on the coastline: [-spread, +spread]
                float parameter = (basisT * 2f - 1f) * spreadInPixels;

                // PositionAt receives a signed distance along the coastline measured from the
                // anchor.
                Vector2 target = coast.PositionAt(parameter, out _);

                // Arrays are changed in place, so the historical snapshots and CurvePoints
                // themselves end up with the moved mouths.
                ReanchorChannelMouth(pathPoints, target, mouthFadeInPixels);
            }

            DistributaryFanApplied = true;
        }

        private void TraceCoastDirection(Vector2 start, Vector2 seedTangent,
            float sign, float maxDistancePixels, float stepPixels,
            float gatherRadiusBlocks, List<Vector2> outPoints)
        {
            // A zero length or zero step leaves outPoints untouched.
            float remaining = maxDistancePixels;
            if (remaining < 0.0001f || stepPixels < 0.0001f) return;

            Vector2 position = start;
            Vector2 tangent = seedTangent * sign;
            // Bounds the loop even though each step shrinks the remaining distance: a 30-pixel
            // span at 4-pixel steps allows at most 10 steps.
            int maxSteps = (int)MathF.Ceiling(remaining / stepPixels) + 2; // cannot overshoot

            for (int step = 0; step < maxSteps && remaining > 0.0001f; step++)
            {
                // Each step refits the local tangent with a 5 × 5 grid at the current position, so
                // the trace can follow a curving shore.
                Vector2? terrainTangent = FindShoreTangentFromTerrain(position, gatherRadiusBlocks, samplesPerAxis: 5);
                if (terrainTangent.HasValue && terrainTangent.Value.LengthSquared() > 0.000001f)
                {
                    // Hemisphere continuity: never flip the direction mid-trace.
                    Vector2 candidateTangent = Vector2.Normalize(terrainTangent.Value);
                    // The fitted tangent's sign is arbitrary; flipping it to agree with the
                    // previous direction keeps the trace moving the same way.
                    if (Vector2.Dot(candidateTangent, tangent) < 0f)
                    {
                        candidateTangent = -candidateTangent;
                    }

                    // Where the terrain gives no tangent, the previous direction is kept and the
                    // trace continues straight.
                    tangent = candidateTangent;
                }

                // The last step is shortened so the total traced length equals maxDistancePixels
                // exactly.
                float stepLen = MathF.Min(stepPixels, remaining);
                position += tangent * stepLen;
                remaining -= stepLen;

                // Only the positions after each step are added; the start point is passed to
                // CoastlinePolyline.Build separately as the anchor.
                outPoints.Add(position);
            }
        }

        /// <summary>
        /// Builds the drain coastline once for meandering (non-braided) streams that allow mouth
        /// migration, and returns the cached result on later calls.
        /// </summary>
        private CoastlinePolyline EnsureDrainCoastline(float fadeDistancePixels)
        {
            // Cached after the first call, null included. Later meander passes and the debug view
            // reuse the result without tracing again.
            if (drainCoastlineBuilt) return drainCoastline;
            // Set before the checks below, so a stream that fails them caches null and never tries
            // again.
            drainCoastlineBuilt = true;

            if (!AllowMouthDrainMigration) return null;
            // Braided streams get no coastline here; ApplyDistributaryFanIfApplicible builds
            // theirs and stores it in the same field.
            if (braidedStreamEnabled) return null;
            if (originalBezierPoints == null || originalBezierPoints.Length < 2) return null;

            float migrateRadiusPixels = WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS * pixelScaleFactor;
            // The half span is the smaller of the migration radius and 80% of the mouth fade: a
            // 40-pixel radius with a 30-pixel fade gives 24 pixels.
            float halfSpanInPixels = MathF.Min(migrateRadiusPixels, fadeDistancePixels * 0.8f);
            if (halfSpanInPixels <= 0.0001f) return null;

            // The tangent fit gathers at least 48 blocks around the mouth, even when the migration
            // radius is smaller.
            float gatherRadiusBlocks = MathF.Max(WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS, 48f);
            // Anchored at the original Bézier mouth, not the current curve's first point, so the
            // coastline stays the same across meander passes.
            drainCoastline = TraceDrainCoastline(originalBezierPoints[0], halfSpanInPixels, gatherRadiusBlocks);
            return drainCoastline;
        }

        /// <summary>
        /// Traces the coastline through <paramref name="anchor"/>, seeded from the terrain tangent
        /// (or the stream's heading when the terrain gives none).
        /// </summary>
        private CoastlinePolyline TraceDrainCoastline(Vector2 anchor, float maxArc, float seedRadiusBlocks)
        {
            Vector2 seedTangent;
            // The seed tangent uses the denser 9 × 9 grid; each traced step then uses 5 × 5.
            Vector2? terrainTangent = FindShoreTangentFromTerrain(anchor, seedRadiusBlocks, 9);
            if (terrainTangent.HasValue && terrainTangent.Value.LengthSquared() > 1e-6f)
            {
                seedTangent = Vector2.Normalize(terrainTangent.Value);
            }
            else if (!TryHeadingTangent(out seedTangent))
            {
                return null;
            }

            // The step is 12 blocks converted to pixels, but never under 2 pixels, which bounds
            // the number of steps per side.
            float stepPixels = MathF.Max(2f, 12f * pixelScaleFactor);
            return BuildCoastlinePolyline(anchor, seedTangent, maxArc, stepPixels, 48f);
        }

        /// <summary>
        /// Traces the coastline in both directions from <paramref name="anchor"/> and joins the result.
        /// </summary>
        private CoastlinePolyline BuildCoastlinePolyline(Vector2 anchor, Vector2 seedTangent, float halfSpan, float stepPixels, float gatherRadiusBlocks)
        {
            var forwardPoints = new List<Vector2>();
            var backwardPoints = new List<Vector2>();
            // Traces the same distance forward along the seed tangent and backward against it, so
            // the anchor sits in the middle of the polyline.
            TraceCoastDirection(anchor, seedTangent, 1f, halfSpan, stepPixels, gatherRadiusBlocks, forwardPoints);
            TraceCoastDirection(anchor, seedTangent, -1f, halfSpan, stepPixels, gatherRadiusBlocks, backwardPoints);
            // The backward points run away from the anchor; CoastlinePolyline.Build receives them
            // apart from the forward ones together with the anchor.
            return CoastlinePolyline.Build(anchor, backwardPoints, forwardPoints);
        }

        /// <summary>
        /// Perpendicular of the stream's own heading (mouth to the 8th curve point).
        /// </summary>
        private bool TryHeadingTangent(out Vector2 tangent)
        {
            // Uses the eighth curve point, or the last one on short curves, so small wiggles right
            // at the mouth do not dominate the heading.
            int headingEnd = Math.Min(8, CurvePoints.Length - 1);
            var heading = CurvePoints[headingEnd] - CurvePoints[0];
            // Coincident points give no direction, and the caller must fall back or give up.
            if (heading.LengthSquared() < 1e-6f) { tangent = Vector2.Zero; return false; }
            heading = Vector2.Normalize(heading);
            // A quarter turn of the heading gives the across-stream direction: a heading of (1, 0)
            // gives (0, 1).
            tangent = new Vector2(-heading.Y, heading.X);
            return true;
        }

        /// <summary>
        /// Moves the channel's mouth to the target and drags the following points along, with a
        /// smoothstep falloff that reaches zero at <paramref name="fadeDistance"/> along the channel.
        /// </summary>
        private static void ReanchorChannelMouth(Vector2[] channel, Vector2 target, float fadeDistance)
        {
            // The full offset is applied to the mouth and then faded over the following points.
            Vector2 translation = target - channel[0];
            // previous holds original positions, so the accumulated length is measured along the
            // channel before it is moved.
            Vector2 previous = channel[0];
            channel[0] = target;

            float accumulatedLength = 0f;
            for (int i = 1; i < channel.Length; i++)
            {
                accumulatedLength += Vector2.Distance(previous, channel[i]);
                previous = channel[i];
                // Points at or beyond the fade distance keep their position, and since the length
                // only grows, no later point moves either.
                if (accumulatedLength >= fadeDistance) break;

                float normalized = accumulatedLength / fadeDistance;
                // Smoothstep falloff: with a 10-pixel fade, a point 5 pixels along has normalized
                // 0.5 and weight 1 - 0.25 × 2 = 0.5, so it moves half the mouth offset.
                float weight = 1f - normalized * normalized * (3f - 2f * normalized);
                channel[i] += translation * weight;
            }
        }

        /// <summary>
        /// Diamond-shaped search of neighbouring map chunks for the largest stored height range;
        /// chunks without sample data are skipped, and 0 is returned when none have data.
        /// </summary>
        private static float GetMaxHeightRangeInManhattanRadius(TCoordinate centerCoordinate, int radius)
        {
            var maxRange = 0f;

            // Throws when chunk storage is not yet available, so this lookup cannot run before
            // watershed generation has created its storage.
            WatershedChunkStorage chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage
                ?? throw new Exception("Chunk storage not intialized when needed.");

            for (int offsetX = -radius; offsetX <= radius; offsetX++)
            {
                for (int offsetY = -radius; offsetY <= radius; offsetY++)
                {
                    // Manhattan distance limits the square loop to a diamond: with radius 1 only
                    // the centre and its four edge neighbours are read.
                    var manhattanDistance = Math.Abs(offsetX) + Math.Abs(offsetY);
                    if (manhattanDistance > radius)
                        continue;

                    // The loop's Y offset is passed as the Z offset of the neighbouring chunk.
                    var sampleData = GetNeighborSlopeSampleData(chunkStorage, centerCoordinate, offsetX, offsetY);
                    if (sampleData is not null)
                    {
                        maxRange = Math.Max(
                            maxRange,
                            (float)sampleData.HeightRange);
                    }
                }
            }

            return maxRange;
        }

        /// <summary>
        /// Finds the curve point nearest the given position and, when <paramref name="distanceFromValleyStart"/>
        /// is supplied, repeats the search from a position offset back along the curve.
        /// <paramref name="distanceFromValleyStart"/> is the distance from valley start in blocks
        /// (clamped to 0..15).
        /// </summary>
        /// <returns>The nearest curve point (index and pixel distance).</returns>
        public (int Index, float Distance) FindNearestCurvePointForWaterHeight(
            float x,
            float z,
            float? distanceFromValleyStart)
        {
            // Without a valley distance the plain nearest point is returned.
            if (distanceFromValleyStart is not null)
            {
                var distanceFromValleyStartMax = 15f;

                // The valley distance is limited to 0..15 blocks, so the offset below is at most
                // 4.5 blocks.
                distanceFromValleyStart = Math.Clamp(
                    distanceFromValleyStart.Value,
                    0f,
                    distanceFromValleyStartMax);

                var (initialIndex, initialDistance) = FindNearestCurvePoint(x, z);

                Vector2 directionTowardsSource;
                // Curve indices grow toward the source, so two points ahead gives the upstream
                // direction. Within the last two points there is no such pair and the first result
                // is returned.
                if (initialIndex < CurvePoints.Length - 2)
                {
                    directionTowardsSource = Vector2.Normalize(CurvePoints[initialIndex + 2] - CurvePoints[initialIndex]);
                }
                else
                {
                    return (initialIndex, initialDistance);
                }

                var distanceFromValleyStartInPixels = distanceFromValleyStart.Value * pixelScaleFactor;

                // Moves the query toward the mouth by 30% of the valley distance: 10 blocks at 1
                // pixel per block shifts it 3 pixels downstream before searching again.
                var offsetPosition = new Vector2(x, z) - (directionTowardsSource * distanceFromValleyStartInPixels * 0.3f);

                var (finalIndex, finalDistance) = FindNearestCurvePoint(offsetPosition.X, offsetPosition.Y);

                return (finalIndex, finalDistance);
            }

            var (nearestIndex, nearestDistance) = FindNearestCurvePoint(x, z);

            return (nearestIndex, nearestDistance);
        }

        /// <summary>
        /// Linear-scan closest point in this stream's own curve-point array (pixel space).
        /// </summary>
        /// <returns>Index and pixel distance of the closest curve point.</returns>
        public (int Index, float Distance) FindNearestCurvePoint(float x, float z)
        {
            // Ties keep the lowest index because the comparison is strict; with no curve points
            // the result is index 0.
            int nearestIndex = 0;
            float nearestDistanceSquared = float.MaxValue;

            for (int i = 0; i < CurvePoints.Length; i++)
            {
                float deltaX = CurvePoints[i].X - x;
                float deltaZ = CurvePoints[i].Y - z;
                float distanceSquared = deltaX * deltaX + deltaZ * deltaZ;

                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearestIndex = i;
                }
            }

            // Squared distances avoid a square root per point; only the winner's distance is
            // rooted.
            return (nearestIndex, MathF.Sqrt(nearestDistanceSquared));
        }

        /// <summary>
        /// Linear-scan closest point in an arbitrary curve's point array (pixel space).
        /// </summary>
        /// <returns>Index and pixel distance of the closest curve point, or (-1, float.MaxValue) for an empty curve.</returns>
        public static (int Index, float Distance) FindNearestCurvePointOnPath(
            Vector2[] curvePoints, float x, float z)
        {
            // The static variant reports an empty or null path as index -1, unlike the instance
            // method, which answers index 0.
            if (curvePoints is null || curvePoints.Length == 0)
                return (-1, float.MaxValue);

            int nearestIndex = 0;
            float nearestDistanceSquared = float.MaxValue;

            for (int i = 0; i < curvePoints.Length; i++)
            {
                float deltaX = curvePoints[i].X - x;
                float deltaZ = curvePoints[i].Y - z;
                float distanceSquared = deltaX * deltaX + deltaZ * deltaZ;

                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearestIndex = i;
                }
            }

            return (nearestIndex, MathF.Sqrt(nearestDistanceSquared));
        }

        /// <summary>
        /// The largest absolute smoothed height difference of the curve points within
        /// <paramref name="searchRadius"/> of the given index.
        /// 
        /// This helps inform block generation to include more water where drops are present.
        /// </summary>
        public float GetMaxSteepnessNearCurvePoint(int curvePointIndex, int searchRadius)
        {
            // Returns 0 before the smoothing chain has run, or when it produced nothing.
            if (CurvePointSmoothedHeightDifferences == null ||
                CurvePointSmoothedHeightDifferences.Length == 0)
            {
                return 0f;
            }

            // The window is clamped to the array: index 2 with radius 5 scans indices 0 through 7.
            var startIndex = Math.Max(0, curvePointIndex - searchRadius);
            var endIndex = Math.Min(
                CurvePointSmoothedHeightDifferences.Length - 1,
                curvePointIndex + searchRadius);

            var maxSlope = 0f;

            for (int i = startIndex; i <= endIndex; i++)
            {
                // Uses absolute values, so both rises and drops toward the source count as
                // steepness.
                float localHeightDisplacementTowardsSource = Math.Abs(CurvePointSmoothedHeightDifferences[i]);

                maxSlope = Math.Max(
                    maxSlope,
                    localHeightDisplacementTowardsSource);
            }

            return maxSlope;
        }

        /// <summary>
        /// Samples the pool depth at a pixel position, using the nearest curve point as the lookup
        /// anchor, multiplied by the local bed alpha.
        /// </summary>
        public float SamplePoolDepthAtPixel(float pixelX, float pixelZ, float bedAlpha)
        {
            // Maps without pool data, because bend pools are disabled or curviness was
            // unavailable, return 0.
            if (CurvePointPoolDepths == null || CurvePointPoolDepths.Length == 0)
            {
                return 0f;
            }

            // The nearest curve point's depth is taken without interpolation, so the depth changes
            // in steps between points.
            var (nearestIndex, _) = FindNearestCurvePoint(pixelX, pixelZ);
            // The index can still exceed the pool array when the curve was replaced after the pool
            // depths were computed; such points read 0.
            if (nearestIndex < 0 || nearestIndex >= CurvePointPoolDepths.Length)
            {
                return 0f;
            }

            float rawPoolDepth = CurvePointPoolDepths[nearestIndex];
            // Scaling by the bed alpha fades the pool toward the bed edge: alpha 0.5 halves the
            // depth.
            return rawPoolDepth * bedAlpha;
        }

        /// <summary>
        /// Returns the curve point path for a specific historical path index.
        /// </summary>
        /// <returns>
        /// If <paramref name="pathIndex"/> is out of range, returns the final CurvePoints.
        /// </returns>
        public Vector2[] GetCurvePointsForHistoricalPathIndex(int pathIndex)
        {
            // Indices past the historical list, including TotalPathCount - 1, select the final
            // curve.
            int historicalCount = HistoricalCurvePoints?.Count ?? 0;

            if (pathIndex >= 0 && pathIndex < historicalCount)
            {
                return HistoricalCurvePoints[pathIndex];
            }

            return CurvePoints;
        }

        /// <summary>
        /// Total number of paths reachable via
        /// <see cref="GetCurvePointsForHistoricalPathIndex"/> - the count of historical paths
        /// plus the final <see cref="CurvePoints"/>.
        /// </summary>
        public int TotalPathCount => (HistoricalCurvePoints?.Count ?? 0) + 1;

        /// <summary>
        /// Stores the distance of each curve point index from the end (mouth / 0) of the stream.
        /// An array with the same length as <see cref="CurvePoints"/>.
        /// </summary>
        /// <remarks>
        /// Computes the pixel-space arc length from the stream's mouth (index 0) to each curve point index.
        /// </remarks>
        protected float[] CalculateCurvePointDistances()
        {
            // Same length as CurvePoints, with the mouth at distance 0. A single-point curve gives
            // [0], and an empty curve fails at index 0.
            var distances = new float[CurvePoints.Length];
            distances[0] = 0;

            float cumulative = 0f;
            for (int i = 1; i < CurvePoints.Length; i++)
            {
                float deltaX = CurvePoints[i].X - CurvePoints[i - 1].X;
                float deltaZ = CurvePoints[i].Y - CurvePoints[i - 1].Y;
                // Pixel-space Euclidean length of each segment; duplicate points add 0, so
                // neighbouring entries can be equal.
                float segmentLength = MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ);

                cumulative += segmentLength;
                distances[i] = cumulative;
            }

            return distances;
        }

        /// <summary>
        /// A 'width change section' is a slice corresponding with a consistent width. It contains the information to locate
        /// the start and length of the section on the stream path.
        /// 
        /// The chunk distance correlates with how close to the valley source start
        /// the section is from 0, to ChunkPointCount.</summary>
        /// 
        /// <param name="pathLength">Aka the number of curve points.</param>
        /// <param name="sectionIndex">The index of the section. Must be between 0 and <paramref name="numberOfWidthChangeSections"/> - 1</param>
        internal WidthChangeSection GetWidthChangeSection(int pathLength, int sectionIndex, int numberOfWidthChangeSections)
        {
            // Size each section so that we end up with PathLength / NumberOfWidthChangeSections sections.
            float sectionStepSizeNum = (float)pathLength / (float)numberOfWidthChangeSections;
            // Section bounds are truncated fractions of the path: 100 points in 8 sections step
            // 12.5, so section 3 covers indices 37 to 49.
            int startSection = (int)(sectionIndex * sectionStepSizeNum);
            int endSection = (int)((sectionIndex + 1) * sectionStepSizeNum);

            // The final section runs to the end of the path
            bool isFinalSection = (sectionIndex == (numberOfWidthChangeSections - 1));
            // The last section absorbs the rounding remainder: section 7 starts at 87 and takes
            // the remaining 13 points, reaching index 99.
            int sectionLengthInCurvePoints = isFinalSection ? pathLength - startSection : endSection - startSection;

            float sectionFractionAlongPath = (float)sectionIndex / numberOfWidthChangeSections;
            // Section 0 starts at the mouth and gets the full ChunkPointCount as its distance from
            // the source; section 3 of 8 with 20 chunk points gets (1 - 0.375) × 20 = 12.5.
            float distanceFromSourceInChunks = ((1.0f - sectionFractionAlongPath) * ChunkPointCount);

            return new WidthChangeSection(startSection, sectionLengthInCurvePoints, distanceFromSourceInChunks);
        }

        /// <summary>
        /// Given the minimum width of the stream and its width at the anchor, get the value of the
        /// width at a certain point according to linear scaling.
        /// </summary>
        protected static float WidthAtDistanceFromSource(float minimumWidth, float widthAtAnchor, float distanceFromSourceScalar)
        {
            // Linear growth from the minimum, floored at the minimum and never capped: minimum 2,
            // anchor 6 and scalar 1.5 give 8, beyond the anchor width.
            return Math.Max(minimumWidth, minimumWidth + ((widthAtAnchor - minimumWidth) * distanceFromSourceScalar));
        }

        /// <summary>
        /// StartIndex and Length are curve point indices from the mouth; DistanceFromSourceInChunks
        /// is the section's distance from the source in chunk points.
        /// </summary>
        internal readonly record struct WidthChangeSection(
            int StartIndex,
            int Length,
            float DistanceFromSourceInChunks);

        /// <summary>
        /// The paths to render: every historical path with an opacity ramping from the minimum
        /// toward the maximum, followed by the final path at the maximum opacity.
        /// </summary>
        internal List<(Vector2[] Points, float Opacity, ushort IterationIndex)> BuildPathsToRender()
        {
            // Historical paths come first, oldest lowest, and the final path last, matching the
            // path indices used elsewhere.
            int historicalCount = HistoricalCurvePoints?.Count ?? 0;
            var pathsToRender = new List<(Vector2[] Points, float Opacity, ushort IterationIndex)>();

            float minOpacity = WatershedsConfigAccess.BRAIDED_STREAM_MIN_OPACITY;
            float maxOpacity = WatershedsConfigAccess.BRAIDED_STREAM_MAX_OPACITY;

            for (int iterationIndex = 0; iterationIndex < historicalCount; iterationIndex++)
            {
                // Opacity ramps from min (iteration 0) toward max.
                float iterationProgress = (float)iterationIndex / historicalCount;
                // Four historical paths get min plus 0, 25, 50 and 75 percent of the range, so no
                // historical path reaches the maximum.
                float iterationOpacity = minOpacity + (maxOpacity - minOpacity) * iterationProgress;
                pathsToRender.Add((HistoricalCurvePoints[iterationIndex], iterationOpacity, (ushort)iterationIndex));
            }

            // The final path is always rendered at the maximum.
            pathsToRender.Add((CurvePoints, maxOpacity, (ushort)historicalCount));
            return pathsToRender;
        }

        /// <summary>
        /// Builds the layer facades and the mouth layer, recording their timings into profilingData.
        /// </summary>
        protected virtual void ComputeLayers(LayerComputationProfilingData profilingData = null)
        {
            // Virtual so a stream kind can add more layers; the base builds the facades and then
            // the mouth layer.
            BuildVirtualLayers(profilingData);
        }

        private void BuildVirtualLayers(LayerComputationProfilingData profilingData)
        {
            // The facade build and the mouth layer are timed separately into the two profiling
            // fields.
            DateTime stampingStart = DateTime.Now;
            BuildVirtualPlaneFacades();
            if (profilingData != null)
            {
                profilingData.StampingTimeMs = (DateTime.Now - stampingStart).TotalMilliseconds;
            }

            DateTime mouthFadeStartTime = DateTime.Now;
            // The base hook does nothing, so the recorded time covers only subclass work.
            CreateVirtualStreamMouthLayer();
            if (profilingData != null)
            {
                profilingData.StreamMouthLayerTimeMs = (DateTime.Now - mouthFadeStartTime).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Build (or rebuild) the raster source and its layer facades.
        /// </summary>
        private void BuildVirtualPlaneFacades()
        {
            // Rebuilds dispose the previous source first, so a recompute does not keep the earlier
            // raster alive.
            virtualRasterSource?.Dispose();
            var source = new VirtualStreamRasterSource<TCoordinate>(this);
            virtualRasterSource = source;

            // The facades are created from the new source and replace the previous ones.
            Proximity = source.CreateFacade(VirtualStreamRasterSource<TCoordinate>.Plane.Proximity);
            PositionRatio = source.CreateFacade(VirtualStreamRasterSource<TCoordinate>.Plane.PositionRatio);
            bool hasPrevious = (HistoricalCurvePoints?.Count ?? 0) > 0;
            // A path-index plane exists only when historical paths do. Without it GetOpacityAt
            // returns the maximum opacity and disposal skips it.
            BedHistoricalPathIndex = hasPrevious
                ? source.CreateFacade(VirtualStreamRasterSource<TCoordinate>.Plane.PathIndex)
                : null;
        }

        /// <summary>
        /// Re-establishes the layer facades from persisted curves.
        /// </summary>
        protected void InitializeVirtualLayersFromPersistedCurves()
        {
            // Maps read back from disk rebuild the facades from their stored curves without
            // rerunning curve generation.
            BuildVirtualPlaneFacades();
            // The mouth layer is created only if a subclass has not already supplied one.
            if (StreamMouthFadeLayer == null) CreateVirtualStreamMouthLayer();
        }

        /// <summary>
        /// Hook for subclasses that build a mouth layer.
        /// </summary>
        protected virtual void CreateVirtualStreamMouthLayer()
        {
        }

        #region Consolidated brush

        /// <summary>
        /// One section's worth of widths. <see cref="UnionRadius"/> is the outer reach of all layers.
        /// </summary>
        internal readonly record struct SectionWidths(
            float Bed,
            float Bank,
            float ValleyInner,
            float ValleyOuter,
            float UnionRadius);

        /// <summary>
        /// Builds up to three nested tiers: bed, bank and outer reach. Each tier's spacing is a
        /// tenth of its width but at least 0.25.
        /// </summary>
        internal static StreamLayerCalc.ConsolidatedBrush BuildConsolidatedBrush(
            SectionWidths widths, bool isSourceEndSection)
        {
            // Radii are rounded up to whole cells, so a 2.3-pixel bed gets a radius of 3.
            int bedRadius = (int)Math.Ceiling(widths.Bed);
            int bankRadius = (int)Math.Ceiling(widths.Bank);
            int unionRadius = (int)Math.Ceiling(widths.UnionRadius);

            // Bed first, then bank and union tiers when they reach further.
            var tiers = new List<StreamLayerCalc.ConsolidatedBrush.Tier>(3)
            {
                BuildBrushTier(bedRadius, System.MathF.Max(0.25f, widths.Bed * 0.1f), widths, isSourceEndSection),
            };
            // Bank and union tiers are added only when they reach at least one whole cell further;
            // a bank that rounds to the bed radius adds no tier.
            if (bankRadius > bedRadius)
                tiers.Add(BuildBrushTier(bankRadius, System.MathF.Max(0.25f, widths.Bank * 0.1f), widths, isSourceEndSection));
            if (unionRadius > bankRadius)
                tiers.Add(BuildBrushTier(unionRadius, System.MathF.Max(0.25f, widths.ValleyOuter * 0.1f), widths, isSourceEndSection));

            return new StreamLayerCalc.ConsolidatedBrush { Tiers = tiers.ToArray() };
        }

        /// <summary>
        /// One tier of the consolidated brush: the footprint's proximity pattern (0..65535) and the
        /// per-cell layer key and shape (both divided by 3). Odd size keeps the brush cell exactly on
        /// the sample point.
        /// </summary>
        private static StreamLayerCalc.ConsolidatedBrush.Tier BuildBrushTier(
            int radius, float spacing, SectionWidths widths, bool isSourceEndSection)
        {
            // An odd size puts one cell exactly at the centre: radius 3 gives a 7 × 7 grid of 49
            // cells.
            int size = radius * 2 + 1;
            var proximityPattern = new ushort[size * size];
            var keyBase01 = new float[size * size];
            var keyShape01 = new float[size * size];

            for (int r = 0; r < size; r++)
            {
                for (int c = 0; c < size; c++)
                {
                    // Offsets are measured from the centre cell, so (r, c) = (3, 3) has distance 0
                    // at radius 3.
                    float dx = c - radius;
                    float dz = r - radius;
                    float dist = MathF.Sqrt(dx * dx + dz * dz);
                    // Cells at or beyond the union radius stay all zero, even when the grid's
                    // square corners reach further.
                    if (dist >= widths.UnionRadius) continue;

                    float bedShape = StreamMapBase<TCoordinate>.BrushShape(dist, 0f, widths.Bed);
                    float bankShape = StreamMapBase<TCoordinate>.BrushShape(dist, widths.Bed, widths.Bank);
                    float valleyShapeUnit = isSourceEndSection
                        ? 0f // no valley zone at the source end
                        : StreamMapBase<TCoordinate>.BrushShape(dist, widths.ValleyInner, widths.ValleyOuter);

                    float key;
                    float shape;
                    // Priority is bed, then bank, then valley, so a cell inside the bed band is
                    // keyed as bed even if the bank shape is also positive there.
                    if (bedShape > 0f)
                    {
                        key = 2f;
                        shape = bedShape;
                    }
                    else if (bankShape > 0f)
                    {
                        key = 1f;
                        shape = bankShape;
                    }
                    else if (valleyShapeUnit > 0f)
                    {
                        key = 0f;
                        shape = valleyShapeUnit;
                    }
                    else
                    {
                        // Cells no layer covers keep zero in all three arrays.
                        continue; // cannot win any layer: all-zero pattern cell
                    }

                    int cellIndex = r * size + c;
                    // Proximity falls linearly to 0 at the union radius: a cell 1.5 from the
                    // centre with a union radius of 3 stores 0.5 × 65535 = 32767. DeriveAlphas
                    // inverts this formula to recover the distance.
                    proximityPattern[cellIndex] = (ushort)(Math.Clamp(1f - dist / widths.UnionRadius, 0f, 1f) * ushort.MaxValue);
                    // Keys 2, 1 and 0 become 2/3, 1/3 and 0, and a shape in 0..1 becomes 0..1/3.
                    keyBase01[cellIndex] = key / 3f;
                    keyShape01[cellIndex] = shape / 3f;
                }
            }

            return new StreamLayerCalc.ConsolidatedBrush.Tier
            {
                Radius = radius,
                Size = size,
                Spacing = spacing,
                ProximityPattern = proximityPattern,
                KeyBase01 = keyBase01,
                KeyShape01 = keyShape01,
            };
        }

        #endregion

        /// <summary>
        /// Override to provide the mouth fade layer.
        /// </summary>
        protected virtual IStreamMapLayer StreamMouthFadeLayer { get; }

        /// <summary>
        /// Gets the post-erosion terrain heights at the curve points, with the stream influence of
        /// each point applied.
        /// </summary>
        /// <returns></returns>
        public int[] GetSampledCurvePointTerrainHeights()
        {
            // The terrain generator is read without a null check, so this sampling needs the mod
            // instance to be initialised.
            var terra = WatershedsMod.Instance.watershedsGenTerra;
            var terrainHeightsByCurvePoint = new int[CurvePoints.Length];

            // Influence is interpolated between the source and anchor values for the stream type.
            var influenceStart = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_AT_SOURCE(StreamType);
            var influenceEnd = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_AT_ANCHOR(StreamType);
            // Without distances the path length is 0 and every point gets zero influence; the
            // distances must be computed first.
            var pathLength = CurvePointDistancesToEnd is { Length: > 0 } distances ? distances[distances.Length - 1] : 0;

            // Read the mouth layer once instead of once per curve point.
            var mouthFadeLayer = StreamMouthFadeLayer;

            for (int i = 0; i < CurvePoints.Length; i++)
            {
                // Sampled at a whole pixel, so the mouth-fade lookup and the height share that
                // position.
                var pixelCoordinateInt = SmallStreamCoordinateTransformer.Vector2ToMapCoordinate(CurvePoints[i]);

                if (!TryPixelToWorldCoordinateClamped(pixelCoordinateInt.X, pixelCoordinateInt.Z, out var actualWorldCoordinate))
                {
                    // A point whose pixel cannot be converted copies the previous point's height,
                    // and the first point gets 100, so the array has no gaps.
                    terrainHeightsByCurvePoint[i] = i > 0 ? terrainHeightsByCurvePoint[i - 1] : 100;
                    continue;
                }

                var centerlineStreamInfluence = CalculateCenterlineStreamInfluence(i, pathLength, influenceStart, influenceEnd, mouthFadeLayer, pixelCoordinateInt);

                // Each point's height is read with its own stream influence applied.
                terrainHeightsByCurvePoint[i] = terra.GetPostErosionBlockColumnHeight(actualWorldCoordinate, centerlineStreamInfluence);
            }

            return terrainHeightsByCurvePoint;
        }

        /// <summary>
        /// Calculates the stream influence to apply to terrain height at a specific map point based on its position along the stream path.
        /// Applies linear interpolation based on the point's distance from source/anchor along with the spatial mouth-fade layer.
        /// </summary>
        /// <param name="curvePointIndex">Index of the curve point along the stream path</param>
        /// <param name="totalPathLength">Total length of the stream path for ratio calculation</param>
        /// <param name="influenceAtSource">Stream influence multiplier at the source (upstream)</param>
        /// <param name="influenceAtAnchor">Stream influence multiplier at the anchor (downstream)</param>
        /// <param name="mouthFadeLayer">Cached mouth fade layer reference captured once by the caller</param>
        /// <param name="pixelCoordinate">Map pixel coordinate of the curve point for spatial mouth-fade sampling</param>
        /// <returns>Computed stream influence multiplier for the point</returns>
        private float CalculateCenterlineStreamInfluence(int curvePointIndex, float totalPathLength, float influenceAtSource, float influenceAtAnchor, IStreamMapLayer mouthFadeLayer, PixelMapCoordinate pixelCoordinate)
        {
            // Read-back maps without chunk points and zero-length paths give no influence.
            if (totalPathLength <= 0f || ChunkPoints == null)
            {
                return 0f;
            }

            var distanceFromDownstreamRatio = CurvePointDistancesToEnd[curvePointIndex] / totalPathLength;
            // Worked case: 20 chunk points, a point 40% of the way up from the mouth, is (1 - 0.4)
            // × 20 = 12 chunk points from the source.
            var distanceFromSource = (1.0f - distanceFromDownstreamRatio) * ChunkPointCount; // Distance from source (upstream)

            // Scale based on curve anchor parameters (same as width scaling)
            var scalingFactor = distanceFromSource / StreamScalingAnchorLength;

            var streamInfluenceRatio = Math.Clamp(scalingFactor, 0f, 1f);
            var streamInfluence = influenceAtSource + (streamInfluenceRatio * (influenceAtAnchor - influenceAtSource));

            // The interpolated influence is clamped again because the configured endpoints may lie
            // outside 0..1.
            streamInfluence = Math.Clamp(streamInfluence, 0f, 1f);

            // Apply the spatial mouth-fade layer last.
            float mouthFade = 0f;
            if (mouthFadeLayer is not null)
            {
                mouthFade = mouthFadeLayer.SamplePointBilinear(pixelCoordinate.X, pixelCoordinate.Z);
            }

            // A mouth fade of 1 removes the influence entirely and 0.25 keeps 75% of it.
            return streamInfluence * (1f - mouthFade);
        }

        /// <summary>
        /// Smooths the height differences between consecutive curve points with a look-ahead moving
        /// average. Signed differences (falling/rising) are kept.
        /// </summary>
        private float[] CalculateSmoothTerrainHeightDifferences()
        {
            // With smoothing disabled every difference is 0, which also zeroes the slope
            // displacements that follow.
            if (!WatershedsConfigAccess.ENABLE_STREAMBED_HEIGHT_SMOOTHING)
            {
                return new float[CurvePointRawTerrainHeights.Length];
            }

            var heightDifferences = new int[CurvePointRawTerrainHeights.Length];

            // Calculate the differences
            for (int i = 0; i < CurvePointRawTerrainHeights.Length; i++)
            {
                if (i > 0)
                {
                    heightDifferences[i] = CurvePointRawTerrainHeights[i] - CurvePointRawTerrainHeights[i - 1];
                }
                else
                {
                    // The mouth point has no predecessor and gets 0.
                    heightDifferences[i] = 0; // First point has no height difference
                }
            }

            int lookAheadStepCount = WatershedsConfigAccess.STREAMBED_SMOOTHING_LOOKAHEAD_DISTANCE;
            var smoothedHeightDifferences = new float[CurvePointRawTerrainHeights.Length];

            for (int i = 0; i < heightDifferences.Length; i++)
            {
                float sum = 0;
                int count = 0;

                // Include current point and look ahead
                for (int j = 0; j <= lookAheadStepCount; j++)
                {
                    int lookupIndex = i + j;
                    // Near the source end the window repeats the last difference instead of
                    // shrinking, so each average has the same count.
                    if (lookupIndex >= heightDifferences.Length)
                    {
                        sum += heightDifferences[^1];
                    }
                    else
                    {
                        sum += heightDifferences[lookupIndex];
                    }

                    count++;
                }

                // Worked case: look-ahead 2 and differences [0, 3, -1, 2]: index 2 averages -1, 2
                // and the repeated 2, giving 1.
                smoothedHeightDifferences[i] = sum / count;
            }

            return smoothedHeightDifferences;
        }

        private float[] CalculateSmoothedCurveSlopeDisplacements()
        {
            // An empty array signals that there is no data; the carve steps then treat the slope
            // displacement as absent.
            if (CurvePointSmoothedHeightDifferences == null || CurvePointSmoothedHeightDifferences.Length == 0)
            {
                return Array.Empty<float>();
            }

            var smoothedCurveSlopeDisplacements = new float[CurvePointSmoothedHeightDifferences.Length];
            float depthMultiplier = WatershedsConfigAccess.STREAMBED_DEPTH_MULTIPLIER;

            // Only positive height differences produce a displacement, scaled by the depth multiplier.
            for (int i = 0; i < CurvePointSmoothedHeightDifferences.Length; i++)
            {
                float heightDiff = CurvePointSmoothedHeightDifferences[i];
                // Only positive differences, where height rises toward the source, are kept and
                // scaled; drops contribute nothing.
                if (heightDiff > 0)
                {
                    float displacement = heightDiff * depthMultiplier;
                    // Clamped at 0, so a negative depth multiplier yields no displacement.
                    smoothedCurveSlopeDisplacements[i] = Math.Max(displacement, 0);
                }
                else
                {
                    smoothedCurveSlopeDisplacements[i] = 0;
                }
            }

            int lookAheadStepCount = WatershedsConfigAccess.STREAMBED_SMOOTHING_LOOKAHEAD_DISTANCE;
            var smoothedDisplacements = new float[smoothedCurveSlopeDisplacements.Length];

            // Unlike the height smoothing, this average looks back toward the mouth, padding with
            // the mouth value near index 0.
            for (int i = 0; i < smoothedCurveSlopeDisplacements.Length; i++)
            {
                float sum = 0;
                int count = 0;
                for (int j = 0; j <= lookAheadStepCount; j++)
                {
                    int lookupIndex = i - j;
                    if (lookupIndex < 0)
                    {
                        sum += smoothedCurveSlopeDisplacements[0];
                    }
                    else
                    {
                        sum += smoothedCurveSlopeDisplacements[lookupIndex];
                    }

                    count++;
                }

                // Worked case: look-ahead 2 and displacements [4, 0, 2]: index 1 averages 0, 4 and
                // the padded 4, giving 2.67.
                smoothedDisplacements[i] = sum / count;
            }

            return smoothedDisplacements;
        }

        #region Curviness-derived pool depth

        /// <summary>
        /// Smoothed per-curve-point curviness in [0,1]. For each point the net turn angle over an
        /// arc-length window (a multiple of the local bed width) is divided by the window's arc
        /// length, scaled by the bed width and mapped through a smoothstep between the onset and
        /// full tightness; the result is then averaged over arc length.
        /// Returns null when the curve is too short.
        /// </summary>
        private float[] CalculateSmoothedCurviness()
        {
            // At least three points are needed for a turn angle, and the distances must match
            // CurvePoints and have a positive total length, or the caller gets null.
            if (CurvePoints == null || CurvePoints.Length < 3) return null;

            int numberOfCurvePoints = CurvePoints.Length;
            float[] distancesToEnd = CurvePointDistancesToEnd;
            if (distancesToEnd == null || distancesToEnd.Length != numberOfCurvePoints || distancesToEnd[^1] <= 0f)
                return null;

            float bedWidthWindows = WatershedsConfigAccess.BEND_POOL_WINDOW_WIDTHS(StreamType);
            float smoothingWidths = WatershedsConfigAccess.BEND_POOL_SMOOTHING_WIDTHS(StreamType);
            float thresholdInWidths = WatershedsConfigAccess.BEND_POOL_RADIUS_IN_WIDTHS_ONSET(StreamType);
            float maximumInWidths = WatershedsConfigAccess.BEND_POOL_RADIUS_IN_WIDTHS_FULL(StreamType);
            // Tighter bends mean a smaller radius in widths and a larger tightness: onset 4 widths
            // gives 0.25 and full 2 widths gives 0.5. Full must be below onset, or Smoothstep's
            // collapsed range makes this a hard step.
            float tightnessThreshold = TightnessFromRadiusInWidths(thresholdInWidths);
            float tightnessMaximum = TightnessFromRadiusInWidths(maximumInWidths);
            // Bed widths in pixels, so each window below scales with the channel's local width.
            var bedWidthsByPoint = CalculateCurvePointBedWidths(distancesToEnd);

            // Cumulative turn angle between consecutive point headings.
            var turnPrefix = new float[numberOfCurvePoints];
            // Prefix sums of turn angles, so the net turn over any index range is the difference
            // of two entries.
            Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering.MeanderingMath.BuildTurnAnglePrefix(CurvePoints, numberOfCurvePoints, turnPrefix);

            var currentWindows = new float[numberOfCurvePoints];
            int arcWindowStart = 0;
            int arcWindowEnd = 0;
            for (int i = 0; i < numberOfCurvePoints; i++)
            {
                // Half window in the same pixel units as the arc lengths: two bed widths on a
                // 3-pixel bed gives 6 pixels each way.
                float halfWindowChunks = bedWidthWindows * bedWidthsByPoint[i];

                // Advance both window bounds as a two-pointer sweep.
                (arcWindowStart, arcWindowEnd) = SeekArcWindow(distancesToEnd, i, halfWindowChunks, arcWindowStart, arcWindowEnd);

                float arcSpan = distancesToEnd[arcWindowEnd] - distancesToEnd[arcWindowStart];
                // A window of zero arc length, from duplicate points, leaves this point's value at
                // 0.
                if (arcSpan <= 0f) continue;

                float netTurn = System.MathF.Abs(turnPrefix[arcWindowEnd] - turnPrefix[arcWindowStart]);
                float sinuosity = netTurn / arcSpan;

                // Turning per pixel times bed width is bed width over bend radius: a bend radius
                // of three bed widths gives 1/3.
                float turning = sinuosity * bedWidthsByPoint[i];

                // Worked case: 1/3 with tightness 0.25 to 0.5 gives t = 0.333 and 0.111 × 2.333 =
                // 0.26.
                currentWindows[i] = Smoothstep(tightnessThreshold, tightnessMaximum, turning);
            }

            return SmoothCurvinessOverArcLength(
                currentWindows,
                distancesToEnd,
                bedWidthsByPoint,
                smoothingWidths);
        }

        /// <summary>
        /// Tightness (1/radius) corresponding to a radius expressed in bed widths. A radius that is
        /// not above 0.0001 maps to float.MaxValue.
        /// </summary>
        private static float TightnessFromRadiusInWidths(float radiusInWidths)
        {
            // The negated comparison also sends NaN to float.MaxValue, not only zero and negative
            // radii.
            if (!(radiusInWidths > 0.0001f)) return float.MaxValue;
            return 1f / radiusInWidths;
        }

        /// <summary>
        /// Bed width at each curve point, from the same per-section widths as the layers.
        /// </summary>
        private float[] CalculateCurvePointBedWidths(float[] arcLengths)
        {
            float totalPathLength = arcLengths[^1];
            var bedWidths = new float[arcLengths.Length];

            for (int i = 0; i < arcLengths.Length; i++)
            {
                // u is 1 at the mouth and 0 at the source, the convention ComputeSectionWidths
                // expects.
                float u = Math.Clamp(1f - arcLengths[i] / totalPathLength, 0f, 1f);
                // Called while SectionBedWidthBoosts is null (CalculateCurvinessDerivedData clears
                // it first), so these are unboosted widths.
                var sectionWidths = ComputeSectionWidths(u);
                bedWidths[i] = sectionWidths.Bed;
            }

            return bedWidths;
        }

        /// <summary>
        /// Arc-length windowed mean of the curviness signal: the window's half-width is
        /// <paramref name="smoothingWidths"/> times the local bed width, so the smoothing does not
        /// depend on the local point density.
        /// </summary>
        private float[] SmoothCurvinessOverArcLength(
            float[] curviness,
            float[] arcLengths,
            float[] bedWidths,
            float smoothingWidths)
        {
            int count = curviness.Length;

            // prefix[i] = trapezoidal integral of curviness over arc length along [0..i]
            var prefix = new float[count]; // remains zero at 0

            for (int i = 1; i < count; i++)
            {
                float dArc = arcLengths[i] - arcLengths[i - 1];

                // Trapezoid rule: curviness 0 then 1 across a 2-pixel segment adds (0 + 1) × 0.5 ×
                // 2 = 1.
                prefix[i] = prefix[i - 1] +
                    (curviness[i] + curviness[i - 1]) *
                    0.5f *
                    dArc;
            }

            var smoothed = new float[count];

            // Monotonic two-pointer sweep: the mean is the prefix difference over the window's span.
            int lo = 0
            , hi = 0;

            for (int i = 0; i < count; i++)
            {
                float w = smoothingWidths * bedWidths[i];

                // Advance both sides monotonically
                (lo, hi) = SeekArcWindow(arcLengths, i, w, lo, hi);

                // The window mean is the integral over the span divided by its length: prefix 1
                // over span 2 gives 0.5.
                float span = arcLengths[hi] - arcLengths[lo];

                // A zero-length window keeps the raw curviness value.
                smoothed[i] =
                    span > 0f
                        ? (prefix[hi] - prefix[lo]) / span
                        : curviness[i];
            }

            return smoothed;
        }

        /// <summary>
        /// Moves the low/high cursors to the tightest [low, high] index range whose arc lengths lie
        /// within ±halfWindow of arcLengths[centreIndex], widened so it always includes the
        /// neighbouring points of the centre.
        /// </summary>
        private static (int Low, int High) SeekArcWindow(float[] arcLengths, int centreIndex, float halfWindow, int lowCursor, int highCursor)
        {
            // The cursors start from the previous window, so a sweep over all points moves them a
            // short way each time.
            int lastIndex = arcLengths.Length - 1;
            float centreArc = arcLengths[centreIndex];

            lowCursor = Math.Clamp(lowCursor, 0, lastIndex);
            // Both directions are needed for the low cursor, because the half window varies with
            // the local bed width and the window can move backward.
            float windowLow = centreArc - halfWindow;
            while (lowCursor > 0 && arcLengths[lowCursor - 1] >= windowLow) lowCursor--;
            while (lowCursor < lastIndex && arcLengths[lowCursor] < windowLow) lowCursor++;

            highCursor = Math.Clamp(highCursor, 0, lastIndex);
            float windowHigh = centreArc + halfWindow;
            while (highCursor < lastIndex && arcLengths[highCursor + 1] <= windowHigh) highCursor++;
            while (highCursor > 0 && arcLengths[highCursor] > windowHigh) highCursor--;

            // Widen to always straddle the centre point
            int low = Math.Min(lowCursor, Math.Max(0, centreIndex - 1));
            int high = Math.Max(highCursor, Math.Min(lastIndex, centreIndex + 1));

            return (low, high);
        }

        /// <summary>
        /// Hermite smoothstep on [edge0, edge1]: 0 at/below edge0, 1 at/above edge1.
        /// When the range collapses, returns 1 at/above edge1 and 0 otherwise.
        /// </summary>
        private static float Smoothstep(float edge0, float edge1, float x)
        {
            // A collapsed or inverted range turns the smoothstep into a hard step at edge1.
            if (edge1 - edge0 < 0.0001f) return x >= edge1 ? 1f : 0f;
            float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
            // Cubic Hermite: t = 0.5 gives 0.5, t = 0.25 gives 0.156.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Pool depth per curve point: smoothed curviness times the maximum depth boost, scaled by
        /// the point's distance from the source relative to the anchor length (capped at 1).
        /// </summary>
        private float[] CalculateCurvePointPoolDepths(float[] smoothedCurviness)
        {
            // Null curviness means no pools, returned as an empty array, not one zero per point.
            if (smoothedCurviness == null) return Array.Empty<float>();

            float maxBoost = WatershedsConfigAccess.BEND_POOL_MAX_DEPTH_BOOST(StreamType);

            var curvePointPoolDepths = new float[CurvePoints.Length];
            float[] distancesToEnd = CurvePointDistancesToEnd;
            float pathTotalLength = distancesToEnd[^1];
            for (int i = 0; i < CurvePoints.Length; i++)
            {
                float distanceToSourceFromCurrentPointRatio = CurvePointDistancesToEnd[i] / pathTotalLength;
                // Measured in whole chunk points, e.g. with 30 chunk points, a point 80% of the
                // way up from the mouth is (1 - 0.8) × 30 = 6 from the source.
                float distanceToSourceFromCurrentPoint = (1f - distanceToSourceFromCurrentPointRatio) * ChunkPoints.Length;
                float distanceToSourceFromCurrentPointInChunks = distanceToSourceFromCurrentPoint / StreamScalingAnchorLength;
                // With an anchor of 10 that point gets 0.6 of the curviness-based depth. Points at
                // least an anchor length from the source take the full depth, and the source
                // itself takes none.
                float streamLengthScaler = Math.Min(distanceToSourceFromCurrentPointInChunks, 1f);

                curvePointPoolDepths[i] = smoothedCurviness[i] * maxBoost * streamLengthScaler;
            }

            return curvePointPoolDepths;
        }

        #endregion

        #region Curviness-derived bed width boosts

        /// <summary>
        /// Per-section bed width boosts (pixel space), added to every width in
        /// <see cref="ComputeSectionWidths"/>. Null when bend widening is off.
        /// </summary>
        public float[] SectionBedWidthBoosts { get; set; }

        /// <summary>
        /// Per-section bed width boost: the section's mean smoothed curviness times the configured
        /// maximum boost ratio times the section's bed width.
        /// Returns null without curviness or chunk points.
        /// </summary>
        private float[] CalculateSectionBedWidthBoosts(float[] smoothedCurviness)
        {
            // Without curviness or chunk points no boosts are produced, and ComputeSectionWidths
            // then adds 0.
            if (smoothedCurviness is null || ChunkPointCount <= 0) return null;

            float intensity = WatershedsConfigAccess.BEND_WIDENING_MAX_BED_WIDTH_BOOST_RATIO(StreamType);
  
            // Eight sections per chunk point, matching the layer sections: 20 chunk points give
            // 160 sections.
            int sectionCount = NumberOfWidthChangeSections;
            int lastSmoothedIndex = CurvePoints.Length - 1;
            var boosts = new float[sectionCount];

            for (int section = 0; section < sectionCount; section++)
            {
                var stepInfo = GetWidthChangeSection(CurvePoints.Length, section, sectionCount);

                // Turns the section's distance from the source into the u that
                // ComputeSectionWidths expects: section 40 of 160 gives 0.75.
                float currentArcLength = stepInfo.DistanceFromSourceInChunks / ChunkPointCount;
                // Quantised through ushort, as a stored position ratio would be, so the widths
                // match those read back from the layer to within 1/65535.
                ushort sectionU = (ushort)(Math.Clamp(currentArcLength, 0f, 1f) * ushort.MaxValue);
                // SectionBedWidthBoosts is null at this point, so these base widths carry no boost
                // of their own.
                var unifiedSectionWidths = ComputeSectionWidths(sectionU / (float)ushort.MaxValue);

                float smoothedCurvatureAtSection;
                if (stepInfo.Length > 0)
                {
                    float smoothedCurvatureAtSectionSum = 0f;
                    int smoothedCurvatureAtSectionSumCount = 0;

                    for (int i = stepInfo.StartIndex; i < stepInfo.StartIndex + stepInfo.Length; i++)
                    {
                        // The clamp keeps every index within the curviness array even for sections
                        // computed from a different length.
                        smoothedCurvatureAtSectionSum += smoothedCurviness[Math.Clamp(i, 0, lastSmoothedIndex)];
                        smoothedCurvatureAtSectionSumCount++;
                    }

                    smoothedCurvatureAtSection = smoothedCurvatureAtSectionSum / smoothedCurvatureAtSectionSumCount;
                }
                else
                {
                    smoothedCurvatureAtSection = smoothedCurviness[Math.Clamp(stepInfo.StartIndex, 0, lastSmoothedIndex)];
                }

                float widenGate = smoothedCurvatureAtSection;
  
                // Worked case: mean curviness 0.5, a boost ratio of 0.4 and a 5-pixel bed give 1
                // pixel of extra width.
                boosts[section] = widenGate * intensity * unifiedSectionWidths.Bed;
            }

            return boosts;
        }

        /// <summary>
        /// Derives the curviness-based pool depths and bed width boosts, when enabled for the stream type.
        /// </summary>
        private void CalculateCurvinessDerivedData()
        {
            // Cleared first so the curviness and section widths computed below use unboosted bed
            // widths; otherwise a recompute would add boosts on top of earlier boosts.
            SectionBedWidthBoosts = null;

            bool poolsEnabled = WatershedsConfigAccess.BEND_POOL_ENABLED(StreamType);

            bool widthEnabled = WatershedsConfigAccess.BEND_WIDENING_ENABLED(StreamType);

            // With both features off, curviness is not computed and CurvePointPoolDepths keeps its
            // previous value.
            if (!poolsEnabled && !widthEnabled) return;

            // A single curviness pass feeds both pool depths and width boosts.
            var smoothedCurviness = CalculateSmoothedCurviness();

            if (poolsEnabled) CurvePointPoolDepths = CalculateCurvePointPoolDepths(smoothedCurviness);

            if (widthEnabled) SectionBedWidthBoosts = CalculateSectionBedWidthBoosts(smoothedCurviness);
        }

        #endregion

        #region Curviness-derived carve and water envelopes

        /// <summary>
        /// Per-curve-point carve depths: how many blocks the bed must be lowered so that no point
        /// sits above the lowest bed upstream of it (never below <see cref="ParentConnectionBedFloor"/>).
        /// Uses the offset variant when an upstream offset is configured.
        /// Returns an empty array when there are no curve points.
        /// </summary>
        private float[] CalculateCurvePointEnvelopeCarves()
        {
            var rawBeds = CurvePointRawTerrainHeights;
            if (rawBeds is null || rawBeds.Length == 0) return Array.Empty<float>();

            var slopes = CurvePointSmoothedSlopeDisplacements;

            bool hasSlopes = slopes != null && slopes.Length == rawBeds.Length;

            // The baseline is the raw bed minus the slope displacement, or the raw bed alone when
            // displacements are missing or of another length.
            float Baseline(int index) => hasSlopes ? rawBeds[index] - slopes[index] : rawBeds[index];

            float bedFloor = ParentConnectionBedFloor;

            // The source is the last index; the walk below starts there and carves toward the
            // mouth.
            int sourceEnd = rawBeds.Length - 1;

            var trenchDepth = WatershedsConfigAccess.ENVELOPE_CARVE_UPSTREAM_OFFSET(StreamType);
            var pathTotalLength = CurvePointDistancesToEnd;
            // The simple envelope runs when no offset is configured or the distances do not match
            // the heights.
            if (!(trenchDepth > 0f && pathTotalLength != null && pathTotalLength.Length == rawBeds.Length))
            {
                var carves = new float[rawBeds.Length];

                // Walk from the source down to the mouth, carving every point above the running floor.
                float runningFloor = System.Math.Max(Baseline(sourceEnd), bedFloor);

                for (int i = sourceEnd - 1; i >= 0; i--)
                {
                    float baseline = Baseline(i);
                    // Worked case: source baseline 50, then 48, 52, 45 toward the mouth. 48 lowers
                    // the floor, 52 is carved by 4, and 45 lowers the floor again.
                    if (baseline > runningFloor)
                    {
                        carves[i] = baseline - runningFloor;
                    }
                    else
                    {
                        // With a finite ParentConnectionBedFloor the running floor never drops
                        // below it, so points beneath it are not carved and are not raised either.
                        runningFloor = System.Math.Max(baseline, bedFloor);
                    }
                }

                return carves;
            }

            var trenchMaxDepth = WatershedsConfigAccess.ENVELOPE_CARVE_MAX_TRENCH_DEPTH(StreamType);
            // Otherwise the offset variant uses the same baseline function and floor.
            return CalculateOffsetEnvelopeCarves(
                rawBeds.Length, sourceEnd, bedFloor,
                trenchDepth, trenchMaxDepth, pathTotalLength, Baseline);
        }

        /// <summary>
        /// Offset variant of the carve envelope: each point is carved down to its running floor
        /// (the lowest bed upstream of it, never below <paramref name="bedFloor"/>), plus the drop
        /// from the floor <paramref name="upstreamOffset"/> further downstream to its own floor,
        /// the latter capped at <paramref name="maxTrenchDepth"/> when that is not negative.
        /// </summary>
        private float[] CalculateOffsetEnvelopeCarves(
            int pointCount,
            int sourceIndex,
            float bedFloor,
            float upstreamOffset,
            float maxTrenchDepth,
            float[] distancesToEnd,
            Func<int, float> bedAt)
        {
            var floor = new float[pointCount];

            // The floor at each index is the lowest baseline between it and the source, never
            // below bedFloor, so it never rises toward the mouth.
            floor[sourceIndex] = Math.Max(bedAt(sourceIndex), bedFloor);

            for (int i = sourceIndex - 1; i >= 0; i--)
            {
                floor[i] = Math.Max(Math.Min(bedAt(i), floor[i + 1]), bedFloor);
            }

            var carve = new float[pointCount];

            bool capTrench = maxTrenchDepth >= 0f;

            // hi only advances, since arc lengths grow with the index, so the search over all
            // points is linear.
            int hi = 0;

            for (int i = 0; i <= sourceIndex; i++)
            {
                // The reference point lies upstreamOffset closer to the mouth than point i.
                float shiftedDistance = distancesToEnd[i] - upstreamOffset;

                // Advance the remembered index while the next point is still within the offset.
                for (; hi < i && distancesToEnd[hi + 1] <= shiftedDistance; hi++) { }

                float floorHi = floor[hi];

                if (hi < i)
                {
                    float distanceHi = distancesToEnd[hi];
                    float distanceHiNext = distancesToEnd[hi + 1];

                    if (distanceHiNext > distanceHi)
                    {
                        // Interpolates the floor between hi and hi + 1 at the exact shifted
                        // distance; equal distances skip this to avoid dividing by zero.
                        float normal = Math.Clamp((shiftedDistance - distanceHi) / (distanceHiNext - distanceHi), 0f, 1f);
                        floorHi += (floor[hi + 1] - floorHi) * normal;
                    }
                }

                float bed = bedAt(i);
                float ownFloor = floor[i];
                // Direct carve: how far the bed stands above its own floor, as in the simple
                // envelope.
                float direct = bed > ownFloor ? bed - ownFloor : 0f;
                // Platform: how much the floor falls over the offset toward the mouth. Worked
                // case: own floor 60 and reference floor 55 give 5; with bed 62 the carve is 2 + 5
                // = 7, or 2 + 3 = 5 with a trench cap of 3.
                float platform = Math.Max(ownFloor - floorHi, 0f);

                // A negative cap turns capping off.
                if (capTrench && platform > maxTrenchDepth) platform = maxTrenchDepth;

                carve[i] = direct + platform;
            }

            return carve;
        }

        /// <summary>
        /// Envelope carve at a point shifted <paramref name="upstreamBlocks"/> upstream of
        /// <paramref name="nearestIdx"/> along the curve, linearly interpolated between curve points.
        /// </summary>
        public float SampleEnvelopeCarveShiftedUpstream(int nearestIdx, float upstreamBlocks)
        {
            var carves = CurvePointEnvelopeCarves;
            if (carves == null || carves.Length == 0) return 0f;

            nearestIdx = Math.Clamp(nearestIdx, 0, carves.Length - 1);
            // A non-positive shift or a single-point array returns the nearest point's carve
            // without interpolation.
            if (upstreamBlocks <= 0f || carves.Length < 2) return carves[nearestIdx];

            var distances = CurvePointDistancesToEnd;
            float pathLength = distances != null && distances.Length == carves.Length ? distances[^1] : 0f;
            // Average curve indices per distance unit: 201 carves over a 100-pixel path give 2.
            float indicesPerUnit = pathLength > 0f ? (carves.Length - 1) / pathLength : 1f;
            // The shift is taken in the same units as CurvePointDistancesToEnd. Nearest index 50
            // shifted by 3 moves to index 56, toward the source.
            float shiftedIndex = nearestIdx + upstreamBlocks * indicesPerUnit;

            // Shifts that reach or pass the source end return the source carve.
            if (shiftedIndex >= carves.Length - 1) return carves[^1];

            int lower = (int)shiftedIndex;
            float fraction = shiftedIndex - lower;
            return carves[lower] + (carves[lower + 1] - carves[lower]) * fraction;
        }

        /// <summary>
        /// Per-curve-point backfill boosts: the carried drop in carved bed height along the stream,
        /// reduced by each rise, kept between 0 and 2.
        /// </summary>
        /// <remarks>
        /// Returns Empty Array if no work to be done.
        /// </remarks>
        private float[] CalculateCurvePointBackfillBoosts()
        {
            var rawBeds = CurvePointRawTerrainHeights;
            if (rawBeds is null || rawBeds.Length == 0) return Array.Empty<float>();

            var slopes = CurvePointSmoothedSlopeDisplacements;
            bool hasSlopes = slopes != null && slopes.Length == rawBeds.Length;

            var envelopeCarves = CurvePointEnvelopeCarves;
            bool hasEnvelopeCarves = envelopeCarves != null && envelopeCarves.Length == rawBeds.Length;

            // The bed after slope displacement and envelope carving; missing or mismatched arrays
            // are left out of the subtraction.
            float CarvedBedAt(int index)
            {
                float bed = rawBeds[index];
                if (hasSlopes) bed -= slopes[index];
                if (hasEnvelopeCarves) bed -= envelopeCarves[index];
                return bed;
            }

            var jumpDrops = new float[rawBeds.Length];

            float previousCarvedBed = CarvedBedAt(0);

            for (int i = 1; i < rawBeds.Length; i++)
            {
                float carvedBed = CarvedBedAt(i);
                float dropSize = carvedBed - previousCarvedBed;
                // A drop from the previous point adds to the carried value and a rise takes from
                // it: carved beds 60, 59, 59.5, 62 give 0, 1, 0.5, 0.
                float carried = jumpDrops[i - 1] - dropSize;

                // Limited to 0..2, so neither a long run of drops nor a large rise moves it out of
                // that range.
                if (carried < 0f) carried = 0f;
                else if (carried > 2f) carried = 2f;

                jumpDrops[i] = carried; previousCarvedBed = carvedBed;
            }

            return jumpDrops;
        }

        /// <summary>
        /// Per-curve-point sea-level fade [0,1]: 1 in terrestrial channels, falling toward 0 as the
        /// terrain approaches the target bed level below sea level.
        /// </summary>
        public float[] CurvePointSeaLevelFades { get; set; }

        /// <summary>
        /// Computes <see cref="CurvePointSeaLevelFades"/>: for each curve point, the height of the
        /// terrain above the target bed level (sea level minus the target depth) divided by the
        /// depth the channel is carved below the valley, clamped to [0,1] and averaged over
        /// ±16 neighbouring points. All ones when the curve or layers are unavailable.
        /// </summary>
        private float[] CalculateCurvePointSeaLevelFades()
        {
            var rawBeds = CurvePointRawTerrainHeights;
            if (rawBeds is null || rawBeds.Length == 0) return Array.Empty<float>();

            var points = CurvePoints;
            var fades = new float[rawBeds.Length];
            // Mismatched points or missing layers give a fade of 1 everywhere, which leaves every
            // point unfaded.
            if (points == null || points.Length != rawBeds.Length || Proximity == null || PositionRatio == null)
            {
                Array.Fill(fades, 1f);
                return fades;
            }

            var slopes = CurvePointSmoothedSlopeDisplacements;
            bool hasSlopes = slopes != null && slopes.Length == rawBeds.Length;

            var envelopeCarves = CurvePointEnvelopeCarves;
            bool hasEnvelopeCarves = envelopeCarves != null && envelopeCarves.Length == rawBeds.Length;

            var poolDepths = CurvePointPoolDepths;
            bool hasPoolDepths = poolDepths != null && poolDepths.Length == rawBeds.Length;

            // Maximum bed and valley depths for the stream type, and the target level below sea
            // level the fade measures against.
            float bedMaximumDepth = WatershedsConfigAccess.STREAMBED_MAXIMUM_DEPTH(StreamType);
            float valleyMaximumDepth = WatershedsConfigAccess.STREAMVALLEY_MAXIMUM_DEPTH(StreamType);
            float targetBedLevel = WatershedsMod.SeaLevel - WatershedsConfigAccess.TARGET_BED_DEPTH_BELOW_SEA_LEVEL;

            var rawFades = new float[rawBeds.Length];
            for (int i = 0; i < rawBeds.Length; i++)
            {
                double position = SamplePositionBetweenDrainAndSourceRatio(points[i].X, points[i].Y);
                // Worked case: position 0.5 gives a bed ratio of 1 (0.5 + 0.5, raised to 0.85) and
                // a valley ratio of 0.5^0.65 ≈ 0.637.
                double bedRatio = Math.Clamp(Math.Pow(Math.Clamp(position + 0.5, 0d, 1d), 0.85), 0d, 1d);
                double valleyRatio = Math.Clamp(Math.Pow(position, 0.65), 0d, 1d);

                float valleyDepth = (float)(valleyMaximumDepth * valleyRatio);
                // With a bed depth of 6 and a valley depth of 4 those ratios give a valley depth
                // of 2.55, a total of 6, and 3.45 of channel below the valley.
                float totalDepth = Math.Max((float)(bedMaximumDepth * bedRatio), valleyDepth);
                float depthBelowValley = totalDepth - valleyDepth;

                if (hasSlopes) depthBelowValley += slopes[i];
                if (hasEnvelopeCarves) depthBelowValley += envelopeCarves[i];
                if (hasPoolDepths) depthBelowValley += poolDepths[i];

                // With sea level 110, a target depth of 3 and a raw bed of 112: 112 - 2.55 - 107 =
                // 2.45 blocks above the target, so the fade is 2.45 / 3.45 ≈ 0.71.
                float heightAboveTarget = rawBeds[i] - valleyDepth - targetBedLevel;

                // No carving below the valley means nothing to fade, so the value is 1.
                rawFades[i] = depthBelowValley <= 0.001f
                    ? 1f
                    : Math.Clamp(heightAboveTarget / depthBelowValley, 0f, 1f);
            }

            for (int i = 0; i < rawFades.Length; i++)
            {
                float sum = 0f;
                int count = 0;
                // A 33-point moving average; near the ends the window is cut off and the divisor
                // shrinks with it.
                for (int offset = -16; offset <= 16; offset++)
                {
                    int index = i + offset;
                    if (index >= 0 && index < rawFades.Length)
                    {
                        sum += rawFades[index];
                        count++;
                    }
                }

                fades[i] = count > 0 ? sum / count : 1f;
            }

            return fades;
        }

        #endregion

        /// <summary>
        /// Walks from the pixel away from the nearest curve point until the valley alpha is no
        /// longer 1, and returns the walked distance in blocks (0 when the map edge is reached).
        /// </summary>
        public float CalculateDistanceFromValleyStart(PixelMapCoordinate streamMapPixelCoordinate)
        {
            // Walks outward from the nearest curve point through the given pixel, away from the
            // stream's centre line.
            var (closestIndex, _) = FindNearestCurvePoint(streamMapPixelCoordinate.X, streamMapPixelCoordinate.Z);
            Vector2 curvePoint = CurvePoints[closestIndex];

            var direction = new Vector2(streamMapPixelCoordinate.X, streamMapPixelCoordinate.Z);
            // A pixel exactly on its nearest curve point has no outward direction to normalise.
            var directionToSource = Vector2.Normalize(direction - curvePoint);

            // One block per step, in pixels.
            float advanceAmount = (1f / coordinateTransformer.BlockColumnsPerPixel);

            // Starts at the pixel itself, so a pixel already outside full valley alpha returns 0.
            for (Vector2 nextPosition = direction; nextPosition.X >= 0 && nextPosition.X < WidthPixels && nextPosition.Y >= 0 && nextPosition.Y < HeightPixels; nextPosition += (directionToSource * advanceAmount))
            {
                var valleyHere = SampleValleyAlphaPoint((int)nextPosition.X, (int)nextPosition.Y);
                if (valleyHere != 1f)
                {
                    var fromDirectionToNext = Vector2.Distance(direction, nextPosition);

                    // Pixels walked are converted back to blocks: 3 pixels at 2 block columns per
                    // pixel is 6 blocks.
                    return (fromDirectionToNext * coordinateTransformer.BlockColumnsPerPixel);
                }
            }

            return 0;
        }

        public CoastlinePolyline GetDebugDrainCoastline()
        {
            // Prefers the cached drain coastline, so after the distributary fan this returns the
            // line the mouths were moved along.
            var built = EnsureDrainCoastline(meanderingMouthFadeDistance);

            if (built != null) return built;

            // A separate trace is made for the debug view only when the stream kind allows mouth
            // migration.
            if (!AllowMouthDrainMigration) return null;

            Vector2 anchor;
            if (originalBezierPoints != null && originalBezierPoints.Length > 0)
            {
                anchor = originalBezierPoints[0];
            }
            else if (CurvePoints != null && CurvePoints.Length > 0)
            {
                anchor = CurvePoints[0];
            }
            else
            {
                return null;
            }

            float halfSpanInPixels;
            if (braidedStreamEnabled)
            {
                // Cover the farthest path mouth and the trunk migration radius, whichever reaches further.
                float mouthPathReachPx = MaxMouthOffsetFromAnchor(anchor);
                float trunkMigrationPx = (float)WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS * pixelScaleFactor;
                halfSpanInPixels = MathF.Max(mouthPathReachPx * 1.25f, trunkMigrationPx);
            }
            else
            {
                halfSpanInPixels = (float)WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS *
                                   pixelScaleFactor;
            }

            if (halfSpanInPixels <= 0.0001f) return null;

            // The half span is converted back to blocks and widened by half again, never below 48
            // blocks: a 20-pixel half span at 0.5 pixels per block gathers 60 blocks.
            float gatherRadiusBlocks = MathF.Max(halfSpanInPixels / pixelScaleFactor * 1.5f, 48f);
            // This trace is not stored, so each call traces anew.
            return TraceDrainCoastline(anchor, halfSpanInPixels, gatherRadiusBlocks);
        }

        private float MaxMouthOffsetFromAnchor(Vector2 anchor)
        {
            float maxOffset = 0f;

            int historicalCount = HistoricalCurvePoints?.Count ?? 0;
            for (int i = 0; i < historicalCount; i++)
            {
                var path = HistoricalCurvePoints[i];
                // Empty or null historical paths are skipped.
                if (path != null && path.Length > 0) maxOffset = MathF.Max(maxOffset, Vector2.Distance(anchor, path[0]));
            }

            if (CurvePoints != null && CurvePoints.Length > 0)
            {
                maxOffset = MathF.Max(maxOffset, Vector2.Distance(anchor, CurvePoints[0]));
            }

            return maxOffset;
        }

        public Vector2[] GetChunkPointDebugPixels()
        {
            // Maps read back from disk have no chunk points and return the pixels restored with
            // them, which may be null.
            if (ChunkPoints == null) return restoredChunkPointDebugPixels;

            var result = new Vector2[ChunkPoints.Length];
            for (int i = 0; i < ChunkPoints.Length; i++)
            {
                // ChunkPoints always carry a pixel coordinate, see GenerateChunkPoints
                var pixel = ChunkPoints[i].streamMapCoordinate!.Value;
                result[i] = new Vector2(pixel.X, pixel.Z);
            }

            return result;
        }

        public virtual void DrawChunkPointsOnDebugMap(Graphics g, Color regularColor, Color? specialPointColor = null, int specialPointIndex = -1)
        {
            var chunkPointsPixels = GetChunkPointDebugPixels();
            // Nothing is drawn when there are no chunk points and no restored pixels.
            if (chunkPointsPixels == null) return;

            int displayPointSize = 6;
            using var regularBrush = new SolidBrush(regularColor);
            // The highlight brush exists only when a colour is given; both brushes are disposed
            // when the method returns.
            using var highlightBrush = specialPointColor.HasValue ? new SolidBrush(specialPointColor.Value) : null;

            for (int i = 0; i < chunkPointsPixels.Length; i++)
            {
                // Offsets by half the 6-pixel size, so each circle is centred on its point.
                var posX = chunkPointsPixels[i].X - (displayPointSize / 2);
                var posY = chunkPointsPixels[i].Y - (displayPointSize / 2);

                bool isHighlighted = specialPointIndex >= 0 && i == specialPointIndex;
                // The highlight applies only to a non-negative index with a colour; otherwise the
                // regular brush is used.
                var brush = isHighlighted && highlightBrush is not null ? highlightBrush : regularBrush;

                g.FillEllipse(brush, posX, posY, displayPointSize, displayPointSize);
            }
        }

        /// <summary>
        /// <see cref="Proximity"/>, <see cref="PositionRatio"/> and <see cref="BedHistoricalPathIndex"/>
        /// are layer facades served by the virtual raster source.
        /// <see cref="BedHistoricalPathIndex"/> is <c>null</c> when the stream has no historical paths.
        /// </summary>
        public IStreamMapLayer Proximity { get; protected set; }

        /// <summary>
        /// Per-pixel position along the stream, read as u: 1 at the mouth and 0 at the source, as
        /// in ComputeSectionWidths.
        /// </summary>
        public IStreamMapLayer PositionRatio { get; protected set; }

        /// <summary>
        /// Set from ChunkPoints in GenerateStreamMap. Section widths, section counts and position
        /// scaling all read it, and with 0 every width falls to its minimum.
        /// </summary>
        public int ChunkPointCount { get; protected set; } = 0;

        #region Width Calculations

        /// <summary>
        /// Computes the widths for a single section at progress <paramref name="u"/> along the
        /// stream (0 at the source end). Every width gets the section's bed width boost added.
        /// </summary>
        internal SectionWidths ComputeSectionWidths(float u)
        {
            // Worked case: u = 0.5 with 20 chunk points and an anchor of 10 gives a scalar of 1,
            // so bed and bank take their anchor widths.
            float distanceFromSourceInChunks = u * ChunkPointCount;
            float distanceFromSourceScalar = distanceFromSourceInChunks / StreamScalingAnchorLength;

            float bed = WidthAtDistanceFromSource(MinimumBedWidth, StreambedWidthAtAnchor, distanceFromSourceScalar);
            float bank = WidthAtDistanceFromSource(MinimumBankWidth, BankWidthAtAnchor, distanceFromSourceScalar);

            // The refined bank scalar shrinks toward the source: u = 0.5 gives 0.5^0.45 × 1.125 ≈
            // 0.823, so ValleyInner uses 82% of the plain bank scalar.
            float ratioAtCurrentSection = System.Math.Clamp(
                                            (float)System.Math.Pow(u, 0.45f) * 1.125f,
                                            0.01f, 1);

            float bankRefined = WidthAtDistanceFromSource(MinimumBankWidth, BankWidthAtAnchor, distanceFromSourceScalar * ratioAtCurrentSection);
            // The outer valley has no minimum and scales freely, so it is 0 at the source before
            // the boost.
            float valleyOuter = ValleyWidthAtAnchor * distanceFromSourceScalar;

            float boost = SectionBedWidthBoostAt(u);

            // The boost is added to all four widths. ValleyInner is left out of UnionRadius, the
            // largest outer reach.
            return new SectionWidths((bed + boost), (bank + boost), (bankRefined + boost), (valleyOuter + boost), MathF.Max(bed + boost, MathF.Max(bank + boost, valleyOuter + boost)));
        }

        /// <summary>
        /// Per-section bed width boost at progress <paramref name="u"/>, linearly interpolated
        /// between sections; 0 when there are no boosts.
        /// </summary>
        private float SectionBedWidthBoostAt(float u)
        {
            var sections = SectionBedWidthBoosts;
            if (sections is null || sections.Length == 0) return 0;

            // Sections run from the mouth, so u is inverted: 8 sections and u = 0.5 give position
            // 4, the fifth section.
            float position = Math.Clamp((1f - u) * sections.Length, 0f, sections.Length - 1);
            int lower = (int)position;
            // At the source end the last section's boost is used as is.
            if (lower >= sections.Length - 1) return sections[sections.Length - 1];

            // Linear blend between neighbouring sections: position 4.25 takes 75% of section 4 and
            // 25% of section 5.
            return sections[lower] + (sections[lower + 1] - sections[lower]) * (position - lower);
        }

        /// <summary>
        /// Per-layer brush shape: 0 outside <paramref name="outer"/>, 1 inside
        /// <paramref name="inner"/>, and 1 - t² across the band between them.
        /// </summary>
        internal static float BrushShape(float d, float inner, float outer)
        {
            // A zero or negative outer width gives 0 everywhere, which is how a valley of zero
            // width at the source disappears.
            if (outer <= 0f || d >= outer) return 0f;
            if (d <= inner) return 1f;
            // Worked case: inner 2, outer 4 and distance 3 give t = 0.5 and a shape of 0.75.
            float t = (d - inner) / (outer - inner);
            return System.Math.Clamp(1f - t * t, 0f, 1f);
        }

        /// <summary>
        /// Eight sections per chunk point, matching CalculateSectionBedWidthBoosts.
        /// </summary>
        private int NumberOfWidthChangeSections => ChunkPointCount * 8;

        /// <summary>
        /// Returns true when a position points at the source end of the stream.
        /// </summary>
        private bool IsSourceEndSection(float u) => u < 1.5f / NumberOfWidthChangeSections;

        /// <summary>
        /// Opacity of the path covering a pixel: interpolated between the minimum and maximum
        /// braided opacity by its historical path index, the maximum for the final path.
        /// </summary>
        private float GetOpacityAt(int x, int y)
        {
            int historicalCount = HistoricalCurvePoints?.Count ?? 0;
            // Without historical paths or a path-index plane, every pixel belongs to the final
            // path at full opacity.
            if (historicalCount == 0 || BedHistoricalPathIndex == null)
            {
                return WatershedsConfigAccess.BRAIDED_STREAM_MAX_OPACITY;
            }

            int clampedX = Math.Clamp(x, 0, WidthPixels - 1);
            int clampedY = Math.Clamp(y, 0, HeightPixels - 1);
            // The plane stores the path index divided by 65535, so multiplying back recovers it;
            // truncation to an integer gives the whole index.
            int pathIndex = (int)(BedHistoricalPathIndex.SamplePoint(clampedX, clampedY) * 65535f);
            // The final path's index equals the historical count, so it and anything beyond get
            // the maximum.
            if (pathIndex >= historicalCount)
            {
                return WatershedsConfigAccess.BRAIDED_STREAM_MAX_OPACITY;
            }

            float minOpacity = WatershedsConfigAccess.BRAIDED_STREAM_MIN_OPACITY;
            float maxOpacity = WatershedsConfigAccess.BRAIDED_STREAM_MAX_OPACITY;
            // The same ramp as BuildPathsToRender, so rendering and terrain alphas agree per path.
            return minOpacity + (maxOpacity - minOpacity) * ((float)pathIndex / historicalCount);
        }

        /// <summary>
        /// Bed, bank and valley alphas from a proximity, a stream position and an opacity.
        /// </summary>
        private (float BedAlpha, float BankAlpha, float ValleyAlpha) DeriveAlphas(float proximity, float u, float opacity)
        {
            // Zero proximity means outside every brush, so all three alphas are 0 and no widths
            // are computed.
            if (proximity <= 0f) return (0f, 0f, 0f);

            var widths = ComputeSectionWidths(u);
            // Inverts the brush proximity: 0.5 proximity with a union radius of 6 means 3 pixels
            // from the centre line.
            float distance = (1f - proximity) * widths.UnionRadius;

            float bed = Math.Clamp(BrushShape(distance, 0f, widths.Bed) * opacity, 0f, 1f);
            float bank = Math.Clamp(BrushShape(distance, widths.Bed, widths.Bank) * opacity, 0f, 1f);
            // The valley is suppressed at the source end, matching BuildBrushTier's source-end
            // tiers.
            float valley = IsSourceEndSection(u)
                ? 0f
                : Math.Clamp(BrushShape(distance, widths.ValleyInner, widths.ValleyOuter) * opacity, 0f, 1f);

            return (bed, bank, valley);
        }

        /// <summary>
        /// Bed, bank and valley alphas at a pixel position (bilinear layer samples).
        /// </summary>
        public (float BedAlpha, float BankAlpha, float ValleyAlpha) SampleLayerAlphas(float x, float z)
        {
            // Proximity is read first so pixels outside the stream skip the other lookups.
            float proximity = Proximity.SamplePointBilinear(x, z);
            if (proximity <= 0f) return (0f, 0f, 0f);

            float u = PositionRatio.SamplePointBilinear(x, z);
            // Opacity is looked up at the truncated integer pixel, while proximity and position
            // are bilinear.
            float opacity = GetOpacityAt((int)x, (int)z);
            return DeriveAlphas(proximity, u, opacity);
        }

        /// <inheritdoc cref="SampleLayerAlphas"/>
        public float SampleBedAlpha(float x, float z) => SampleLayerAlphas(x, z).BedAlpha;

        /// <inheritdoc cref="SampleLayerAlphas"/>
        public float SampleBankAlpha(float x, float z) => SampleLayerAlphas(x, z).BankAlpha;

        /// <inheritdoc cref="SampleLayerAlphas"/>
        public float SampleValleyAlpha(float x, float z) => SampleLayerAlphas(x, z).ValleyAlpha;

        /// <summary>
        /// Valley alpha at a pixel, from the nearest-cell layer samples.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public float SampleValleyAlphaPoint(int x, int y)
        {
            // Nearest-cell reads, unlike SampleLayerAlphas, so integer pixels give stable results
            // for CalculateDistanceFromValleyStart's walk.
            float p = Proximity.SamplePoint(x, y);
            if (p <= 0f) return 0f;

            float u = PositionRatio.SamplePoint(x, y);
            // Returns before the opacity and width lookups for pixels near the source end.
            if (IsSourceEndSection(u)) return 0f; // no valley zone at the source end

            float opacity = GetOpacityAt(x, y);
            var width = ComputeSectionWidths(u);
            // Same distance reconstruction as DeriveAlphas, so both give the same valley alpha at
            // the cell centre.
            float d = (1f - p) * width.UnionRadius;

            return Math.Clamp(BrushShape(d, width.ValleyInner, width.ValleyOuter) * opacity, 0f, 1f);
        }

        /// <summary>
        /// Position between drain and source at a pixel, scaled by the chunk point count relative
        /// to the anchor length and clamped to [0,1].
        /// </summary>
        public float SamplePositionBetweenDrainAndSourceRatio(float x, float z)
        {
            // Bilinear position, then rescaled by stream length relative to the anchor.
            float u = PositionRatio.SamplePointBilinear(x, z);
            // Worked case: u 0.25 with 20 chunk points and an anchor of 10 gives 0.5; anything
            // past the anchor length clamps to 1.
            return System.Math.Clamp(u * ChunkPointCount / StreamScalingAnchorLength, 0f, 1f);
        }

        #endregion
    }
}
