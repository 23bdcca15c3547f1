/*
 * Builds and restores the main channel of one stream system. The generating constructor picks the
 * mouth in a fixed order: a river centerline when the drain chunk is a river drain, then a point
 * on the parent stream's final course, then the lowest sampled point of a large drain chunk. It
 * then decides whether that mouth reaches the ocean, lets the base class build the map, and trims
 * the curve where it meets the projected parent centerline. The hydrating constructor takes stored
 * curves and layers and rebuilds only the virtual mouth layer and the carve data. Mouth fade is
 * stamped as smooth-step circles pushed outward from each channel's mouth, either into a pooled
 * pixel array or as a lazily evaluated source. Parent resolution, trimming and bed-floor updates
 * share the projected parent centerline, the carved parent bed heights and the finalize flag.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.Patches;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    /// <summary>
    /// Represents the main stream map that extends the base class with main stream specific functionality.
    /// </summary>
    public class MainStreamMap<TCoordinate> : StreamMapBase<TCoordinate>
        where TCoordinate : IChunkCoordinate
    {
        /// <summary>
        /// Mouth fade evaluated lazily per pixel; used instead of the compressed full-map layer
        /// when the virtual mouth layer is built.
        /// </summary>
        private VirtualMouthFadeSource mouthFadeSource;

        /// <summary>
        /// Persisted flag telling that this stream was parent-connected when it was stored.
        /// Preserves the tributary mouth-fade shape in the rebuilt virtual layer.
        /// </summary>
        private bool wasParentConnectedStream;

        /// <summary>
        /// Fixed at construction. The generating constructor computes it from the resolved mouth,
        /// and the hydrating constructor from the drain chunk centre. It is never true for a
        /// river-drain stream.
        /// </summary>
        private readonly bool drainsIntoOcean;

        /// <summary>
        /// Distance along a channel, in blocks, used to estimate the outward direction at its mouth.
        /// </summary>
        private const float MouthDirectionSampleDistanceBlocks = 24f;

        /// <summary>
        /// Gets the mouth fade layer.
        /// </summary>
        public IStreamMapLayer StreamMouthFade { get; internal set; }

        /// <summary>
        /// Gets the main stream drain chunk coordinate.
        /// </summary>
        public TCoordinate MainStreamDrainChunkCoordinate { get; }

        /// <summary>
        /// True when this stream system's final mouth sits on a confirmed RIVER_DRAIN chunk.
        /// </summary>
        public bool IsRiverDrainStream { get; private set; }

        /// <summary>
        /// True when this stream is connected to a parent now or was when it was persisted.
        /// </summary>
        private bool EffectiveParentConnectedStream => IsParentConnectedStream || wasParentConnectedStream;

        /// <summary>
        /// Generation profiling data for the main stream.
        /// </summary>
        public StreamProfilingData MainStreamProfilingData { get; }

        /// <summary>
        /// Turned off for river-drain and parent-connected streams, whose mouths are placed on
        /// another course. Only a free stream drain lets the base class migrate its mouth.
        /// </summary>
        protected override bool AllowMouthDrainMigration => !IsRiverDrainStream && !IsParentConnectedStream;

        protected override bool StreamDrainsIntoOcean => drainsIntoOcean;

        protected override IStreamMapLayer StreamMouthFadeLayer => StreamMouthFade;

        /// <summary>
        /// Releases both the mouth fade layer and the lazy source behind it. After
        /// CreateVirtualStreamMouthLayer the layer is a facade made by that source. Either field
        /// may be null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StreamMouthFade?.Dispose();
                mouthFadeSource?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Per-scale cache for GetFinalCourseChildDrainCells. GetOrAdd keeps one stored result per
        /// child scale, built from CurvePoints as they stand at the first request for that scale.
        /// </summary>
        private readonly ConcurrentDictionary<ChunkScale, IReadOnlyDictionary<(int X, int Z), int>>
            finalCourseChildCellsByScale = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="MainStreamMap{TCoordinate}"/> class.
        /// </summary>
        /// <param name="mainStreamDrainChunkCoordinate">The chunk coordinate of the main stream drain.</param>
        /// <param name="streamChunkCoordinates">The stream chunk coordinates set.</param>
        public MainStreamMap(
            TCoordinate mainStreamDrainChunkCoordinate,
            ConcurrentHashSet<StreamChunkSection<TCoordinate>> streamChunkCoordinates,
            StreamProfilingData profilingData = null,
            int blockColumnsPerPixel = 1,
            bool deferMeandering = false) : base(
                streamChunkCoordinates,
                CreateCoordinateTransformer(mainStreamDrainChunkCoordinate, blockColumnsPerPixel),
                WatershedsConfigAccess.MAX_STREAM_LENGTH * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER,
                mainStreamDrainChunkCoordinate.X,
                mainStreamDrainChunkCoordinate.Z,
                ResolveTypeSourceDrain(mainStreamDrainChunkCoordinate),
                deferMeandering)
        {
            MainStreamDrainChunkCoordinate = mainStreamDrainChunkCoordinate;
            MainStreamProfilingData = profilingData;
            // Capture the river-drain decision once before deriving mouth work from it.
            var riverCenterline = GetRiverCenterlineForRiverDrain(mainStreamDrainChunkCoordinate);
            // Parent resolution runs only when there is no river centerline, so a river-drain
            // stream never gets a projected parent centerline. A successful resolution also fills
            // parentCenterlineChildPx, and that is what makes IsParentConnectedStream true for the
            // ocean check below.
            var riverDrainConnection = riverCenterline.HasValue
                ? default(WorldMapCoordinate?)
                : ResolveParentConnectionMouth(mainStreamDrainChunkCoordinate);
            // Fallback chain: river centerline, then parent mouth, then lowest sampled point.
            // Small drain chunks have no lowest-point fallback, so their mouth can stay null; the
            // ocean check then samples around the drain chunk centre.
            WorldMapCoordinate? drainMouthWorldCoordinate = riverCenterline ?? riverDrainConnection
                ?? GetLowestPointForLargeScaleStream(mainStreamDrainChunkCoordinate);
            IsRiverDrainStream = riverCenterline.HasValue;
            // A parent-connected stream is never treated as draining into the ocean. This line
            // must run after the parent resolution above, which sets the connection state it
            // reads.
            drainsIntoOcean = !IsParentConnectedStream
                && CheckIfDrainsIntoTheOcean(IsRiverDrainStream, drainMouthWorldCoordinate, mainStreamDrainChunkCoordinate);
            // Runs after the mouth and ocean decisions because it receives the chosen mouth. It
            // uses the coordinate transformer that the base constructor already built.
            GenerateStreamMap(mainStreamDrainChunkCoordinate, drainMouthWorldCoordinate, profilingData);
            // The trim only runs once meandering has completed; if meandering is deferred,
            // callers invoke FinalizeParentConnection later.
            FinalizeParentConnection();
        }

        /// <summary>
        /// SQL hydration — bed/water carve data is authoritative on disk; only mouth virtual terrain is rebuilt.
        /// </summary>
        public MainStreamMap(
            TCoordinate mainStreamDrainChunkCoordinate,
            int blockColumnsPerPixel,
            bool isRiverDrainStream,
            IStreamMapLayer proximity,
            IStreamMapLayer positionRatio,
            IStreamMapLayer streamMouthFadeAlpha,
            IStreamMapLayer bedHistoricalPathIndex,
            Vector2[] curvePoints,
            float[] curvePointDistancesToEnd,
            float[] curvePointSmoothedSlopeDisplacements,
            float[] curvePointSmoothedHeightDifferences,
            int[] curvePointRawTerrainHeights,
            float[] curvePointPoolDepths,
            float[] sectionBedWidthBoosts,
            List<Vector2[]> historicalCurvePoints,
            int chunkPointCount,
            Vector2[] chunkPointDebugPixels,
            float parentConnectionBedFloor,
            bool distributaryFanApplied,
            bool wasParentConnectedStream)
            : base(
                CreateCoordinateTransformer(mainStreamDrainChunkCoordinate, blockColumnsPerPixel),
                WatershedsConfigAccess.MAX_STREAM_LENGTH * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER,
                mainStreamDrainChunkCoordinate.X,
                mainStreamDrainChunkCoordinate.Z,
                ResolveTypeSourceDrain(mainStreamDrainChunkCoordinate))
        {
            // Restores stored state without any parent lookup. IsParentConnectedStream therefore
            // stays false here, and the persisted flag assigned below carries the tributary status
            // instead.
            MainStreamDrainChunkCoordinate = mainStreamDrainChunkCoordinate;
            IsRiverDrainStream = isRiverDrainStream;
            // No mouth is stored, so the ocean check samples around the drain chunk centre. A
            // river-drain stream still returns false before any sampling.
            drainsIntoOcean = CheckIfDrainsIntoTheOcean(isRiverDrainStream, null, mainStreamDrainChunkCoordinate);

            StreamMouthFade = streamMouthFadeAlpha;
            BedHistoricalPathIndex = bedHistoricalPathIndex;

            CurvePoints = curvePoints;
            CurvePointDistancesToEnd = curvePointDistancesToEnd;
            CurvePointSmoothedSlopeDisplacements = curvePointSmoothedSlopeDisplacements;
            CurvePointSmoothedHeightDifferences = curvePointSmoothedHeightDifferences;
            CurvePointRawTerrainHeights = curvePointRawTerrainHeights;
            CurvePointPoolDepths = curvePointPoolDepths;
            SectionBedWidthBoosts = sectionBedWidthBoosts;
            HistoricalCurvePoints = historicalCurvePoints;

            restoredChunkPointDebugPixels = chunkPointDebugPixels;

            ChunkPointCount = chunkPointCount;
            ParentConnectionBedFloor = parentConnectionBedFloor;
            DistributaryFanApplied = distributaryFanApplied;
            // Set before the virtual layers are rebuilt. Any fade-shape choice made through
            // EffectiveParentConnectedStream during that rebuild then already sees the stored
            // tributary status.
            this.wasParentConnectedStream = wasParentConnectedStream;

            // Virtual layers are rebuilt first, then the carve and water data, both from the
            // restored curves and layers. Every assignment above must come before these two calls.
            InitializeVirtualLayersFromPersistedCurves();
            RecalculateCarveAndWaterCurveData();
        }

        /// <summary>
        /// Returns the nearest river centerline when the Rivers mod is loaded and the drain chunk
        /// is classified as a <c>RIVER_DRAIN</c>; otherwise null.
        /// </summary>
        private static WorldMapCoordinate? GetRiverCenterlineForRiverDrain(TCoordinate drainChunkCoordinate)
        {
            // Without the Rivers mod there is no river registry to snap to. The stream then falls
            // back to a parent mouth or a lowest-point mouth.
            if (!WatershedsMod.IsRiversLoaded)
            {
                return null;
            }

            var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
            if (chunkStorage == null)
            {
                return null;
            }

            // Only large and small drain chunks are looked up. Any other scale yields null and so
            // never counts as a river drain.
            ChunkType? chunkType = drainChunkCoordinate.Scale switch
            {
                ChunkScale.Large => chunkStorage.GetLarge(
                    (drainChunkCoordinate.X, drainChunkCoordinate.Z))?.Type,
                ChunkScale.Small => chunkStorage.GetSmall(
                    (drainChunkCoordinate.X, drainChunkCoordinate.Z))?.Type,
                _ => null
            };

            // Only a drain chunk whose stored type is RIVER_DRAIN snaps to a river. A missing
            // chunk gives a null type and also returns null.
            if (chunkType != ChunkType.RIVER_DRAIN)
            {
                return null;
            }

            int registryChunkX = drainChunkCoordinate.X;
            int registryChunkZ = drainChunkCoordinate.Z;
            // Example: large chunk (3, -2) checks registry chunks (6, -4), (6, -3), (7, -4) and
            // (7, -3) in that order, with x as the outer loop and z as the inner one. If none of
            // them is a known river chunk, the lookup still uses (6, -4). Small chunks use their
            // own coordinates directly.
            if (drainChunkCoordinate.Scale == ChunkScale.Large)
            {
                // Large watershed chunks cover 2x2 Rivers-mod registry chunks; use the first one
                // that is known to hold a river.
                int registryBlockX = drainChunkCoordinate.X * 2;
                int registryBlockZ = drainChunkCoordinate.Z * 2;
                registryChunkX = registryBlockX;
                registryChunkZ = registryBlockZ;
                bool foundRiverRow = false;
                for (int xBlockColumn = 0; xBlockColumn <= 1
                    && !foundRiverRow; xBlockColumn++)
                {
                    for (int zBlockRow = 0; zBlockRow <= 1
                        && !foundRiverRow; zBlockRow++)
                    {
                        if (!RiversCompatibility.IsKnownRiverChunk(
                            registryBlockX + xBlockColumn, registryBlockZ + zBlockRow))
                        {
                            continue;
                        }
                        registryChunkX = registryBlockX + xBlockColumn;
                        registryChunkZ = registryBlockZ + zBlockRow;
                        foundRiverRow = true;
                    }
                }
            }

            // The configured downstream offset, in blocks, is passed to the Rivers lookup along
            // with the registry chunk. If no centerline comes back, the stream has no river mouth.
            float offsetBlocks = WatershedsConfigAccess.RIVER_CONNECTION_DOWNSTREAM_OFFSET;
            var centerline = RiversCompatibility.GetNearestRiverCenterlineWorldCoordinate(
                registryChunkX, registryChunkZ, offsetBlocks);
            if (!centerline.HasValue)
            {
                return null;
            }

            return new WorldMapCoordinate(centerline.Value.worldX, centerline.Value.worldZ);
        }

        /// <summary>
        /// Returns the lowest sampled point of a large-scale drain chunk, or null for other scales
        /// or when the chunk has no slope sample data.
        /// </summary>
        private static WorldMapCoordinate? GetLowestPointForLargeScaleStream(TCoordinate drainChunkCoordinate)
        {
            // Only large drain chunks are looked up here. Small and massive scales return null and
            // leave the mouth to the other sources.
            if (drainChunkCoordinate.Scale != ChunkScale.Large)
            {
                return null;
            }

            var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
            if (chunkStorage == null)
            {
                return null;
            }

            LargeWatershedChunk? largeChunk = chunkStorage.GetLarge(
                (drainChunkCoordinate.X, drainChunkCoordinate.Z));
            if (largeChunk?.SlopeSampleData == null)
            {
                return null;
            }

            // X and Z of the lowest sample are copied unchanged into a world coordinate.
            MapCoordinate lowestPoint = largeChunk.SlopeSampleData.LowestSampledPointOnChunk;
            return new WorldMapCoordinate(lowestPoint.X, lowestPoint.Z);
        }

        /// <summary>
        /// Determines if the stream drains into the ocean by sampling the ocean map around the drain mouth.
        /// </summary>
        /// <param name="isRiverDrainStream">True when the stream drains into a river.</param>
        /// <param name="drainMouthWorldCoordinate">The drain mouth, or null to use the drain chunk centre.</param>
        /// <param name="drainChunkCoordinate">The chunk coordinate of the main stream drain.</param>
        /// <returns>True if the stream drains into the ocean; otherwise, false.</returns>
        private static bool CheckIfDrainsIntoTheOcean(
            bool isRiverDrainStream,
            WorldMapCoordinate? drainMouthWorldCoordinate,
            TCoordinate drainChunkCoordinate)
        {
            if (isRiverDrainStream)
            {
                return false;
            }

            // When no ocean generator is available, the stream is assumed to drain into the ocean.
            var oceanMap = WatershedsMod.Instance?.OceanDepthGenerator;
            if (oceanMap == null)
            {
                return true;
            }

            int sampleWorldX;
            int sampleWorldZ;
            if (drainMouthWorldCoordinate.HasValue)
            {
                sampleWorldX = drainMouthWorldCoordinate.Value.X;
                sampleWorldZ = drainMouthWorldCoordinate.Value.Z;
            }
            else
            {
                // The fallback sample point is the chunk centre. Example: a small chunk at (5, 2),
                // 32 blocks wide, is sampled at world (176, 80).
                int chunkWorldWidth = drainChunkCoordinate.Scale switch
                {
                    ChunkScale.Small => 32,
                    ChunkScale.Large => 64,
                    ChunkScale.Massive => 128,
                    _ => 64,
                };
                sampleWorldX = drainChunkCoordinate.X * chunkWorldWidth + chunkWorldWidth / 2;
                sampleWorldZ = drainChunkCoordinate.Z * chunkWorldWidth + chunkWorldWidth / 2;
            }

            int oceanMapScale = TerraGenConfig.oceanMapScale;
            // Search radius in ocean-map pixels, never below one. Example: 100 blocks with an
            // ocean map scale of 32 gives 3 pixels, which is a 7 by 7 window of 49 samples around
            // the centre pixel.
            int radiusBlocks = Math.Max(
                1,
                WatershedsConfigAccess.DRAIN_DETECTION_OCEAN_RADIUS_BLOCKS);
            int radiusPixels = Math.Max(1, radiusBlocks / oceanMapScale);
            int centerPixelX = sampleWorldX / oceanMapScale;
            int centerPixelY = sampleWorldZ / oceanMapScale;

            // All ocean-map reads happen under a lock on the generator instance. They are thus
            // serialised with any other code that locks the same object.
            lock (oceanMap)
            {
                for (int dz = -radiusPixels; dz <= radiusPixels; dz++)
                {
                    int pixelY = centerPixelY + dz;
                    if (pixelY < 0)
                    {
                        continue;
                    }

                    for (int dx = -radiusPixels; dx <= radiusPixels; dx++)
                    {
                        int pixelX = centerPixelX + dx;
                        // Negative pixel rows and columns are skipped. The first sample above zero
                        // ends the search with true; a false result means every sample in the
                        // window was zero or below.
                        if (pixelX < 0
                            || oceanMap.GenLayer(pixelX, pixelY, 1, 1)[0] <= 0)
                        {
                            continue;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the task for generating stream mouth layer data.
        /// </summary>
        /// <returns>A task that generates the stream mouth fade map layers.</returns>
        protected override Task CreateStreamMouthLayerTask()
        {
            // When there is no mouth layer work, a null task is returned rather than a completed
            // one.
            var work = CreateStreamMouthLayerAction();
            return work == null ? null : Task.Run(work);
        }

        protected override Action CreateStreamMouthLayerAction()
        {
            // The pooled array is rented when the action is created, not when it runs. It is
            // cleared because pooled arrays can hold old values. The action's finally block always
            // returns it, even when the action exits early.
            int totalPixels = WidthPixels * HeightPixels;
            var streamMouthFadePixels = ArrayPool<ushort>.Shared.Rent(totalPixels);
            Array.Clear(streamMouthFadePixels, 0, totalPixels);

            return () =>
            {
                try
                {
                    // With fewer than two chunk points no layer is built, and StreamMouthFade
                    // keeps its previous value.
                    if (ChunkPoints.Length < 2)
                    {
                        return;
                    }

                    var fadeShape = SelectStreamMouthFadeShape();
                    float modelingRadiusBlocks = fadeShape.RadiusBlocks;
                    // Block sizes become pixel sizes by dividing by the block columns per pixel.
                    // Example: a 12-block radius with 2 columns per pixel gives a 6-pixel circle.
                    // A radius of 6.5 pixels rounds up to a brush half-width of 7.
                    float circleRadius = modelingRadiusBlocks / coordinateTransformer.BlockColumnsPerPixel;
                    float circleOffsetFromCenter = fadeShape.OffsetBlocks / coordinateTransformer.BlockColumnsPerPixel;

                    int radiusPixels = (int)Math.Ceiling(circleRadius);
                    var circlePattern = BuildStreamMouthFadeBrush(radiusPixels, circleRadius);

                    foreach (var (mouth, outwardDir) in GatherStreamMouthFadeCenters())
                    {
                        // Each circle is pushed from the mouth along its outward direction by the
                        // configured offset. A zero direction leaves the circle centred on the
                        // mouth.
                        var circleCenterPoint = mouth + outwardDir * circleOffsetFromCenter;
                        StampStreamMouthFadeCircle(streamMouthFadePixels, circlePattern, radiusPixels,
                            circleCenterPoint);
                    }

                    // Built only after every mouth has been stamped, so all fan branches share one
                    // layer.
                    StreamMouthFade = new StreamMapLayerCompressed(streamMouthFadePixels, WidthPixels, HeightPixels);
                }
                finally
                {
                    ArrayPool<ushort>.Shared.Return(streamMouthFadePixels);
                }
            };
        }

        /// <summary>
        /// Virtual-layer analog of <see cref="CreateStreamMouthLayerAction"/>.
        /// Same geometry and stamping, but evaluated lazily per pixel; no full per-map pixel array
        /// or compressed snapshot is built.
        /// </summary>
        protected override void CreateVirtualStreamMouthLayer()
        {
            // Any earlier source and its facade are dropped first. A rebuild with too few points
            // therefore leaves no mouth fade at all.
            mouthFadeSource?.Dispose();
            mouthFadeSource = null;
            StreamMouthFade = null;

            // Needs a chunk point count of at least two and a curve of at least two points. This
            // rebuild checks the stored count, while CreateStreamMouthLayerAction checks the
            // ChunkPoints array.
            if (ChunkPointCount < 2 || CurvePoints == null || CurvePoints.Length < 2)
            {
                return;
            }

            var fadeShape = SelectStreamMouthFadeShape();
            float modelingRadiusBlocks = fadeShape.RadiusBlocks;
            float circleRadius = modelingRadiusBlocks / coordinateTransformer.BlockColumnsPerPixel;
            float circleOffsetFromCenter = fadeShape.OffsetBlocks / coordinateTransformer.BlockColumnsPerPixel;

            int radiusPixels = (int)Math.Ceiling(circleRadius);
            var circlePattern = BuildStreamMouthFadeBrush(radiusPixels, circleRadius);

            // Only the stamp centres are kept. VirtualMouthFadeSource evaluates the brush per
            // pixel on demand, in place of the rented array that CreateStreamMouthLayerAction
            // fills.
            var stamps = new List<Vector2>();
            foreach (var (mouth, outwardDir) in GatherStreamMouthFadeCenters())
            {
                var circleCenterPoint = mouth + outwardDir * circleOffsetFromCenter;
                stamps.Add(circleCenterPoint);
            }

            var source = new VirtualMouthFadeSource(WidthPixels, HeightPixels, radiusPixels, circlePattern, stamps);
            mouthFadeSource = source;
            StreamMouthFade = source.CreateFacade();
        }

        /// <summary>
        /// Picks the mouth-fade offset and radius, in blocks, for this main stream:
        /// - River drain mouth: the river-drain fade settings.
        /// - Tributary mouth (connected to a parent stream): the tributary fade settings.
        /// - Any other stream drain mouth: the stream-drain fade settings.
        /// </summary>
        private (float OffsetBlocks, float RadiusBlocks) SelectStreamMouthFadeShape()
        {
            // Checked first, so a river-drain mouth always gets the river settings, whatever the
            // parent flags say.
            if (IsRiverDrainStream)
            {
                return ((float)WatershedsConfigAccess.RIVER_DRAIN_FADE_OFFSET,
                        (float)WatershedsConfigAccess.RIVER_DRAIN_FADE_RADIUS);
            }

            // Also reads the persisted flag. A hydrated stream that was a tributary therefore
            // keeps the tributary fade, even though its parent centerline is not reloaded.
            bool tributaryMouth = EffectiveParentConnectedStream;
            if (tributaryMouth)
            {
                return (WatershedsConfigAccess.TRIBUTARY_MOUTH_FADE_OFFSET,
                        WatershedsConfigAccess.TRIBUTARY_MOUTH_FADE_RADIUS);
            }

            return (WatershedsConfigAccess.STREAM_DRAIN_FADE_OFFSET,
                    WatershedsConfigAccess.STREAM_DRAIN_FADE_RADIUS);
        }

        /// <summary>
        /// Enumerates every channel that ends at a shared drain and the outward direction to use
        /// when stamping its mouth fade. A single-channel stream yields exactly one entry for the
        /// main curve. A distributary-fanned stream yields one entry per fan branch, each with its
        /// own per-channel outward direction.
        /// </summary>
        private IEnumerable<(Vector2 Mouth, Vector2 OutwardDirection)> GatherStreamMouthFadeCenters()
        {
            // The main curve counts as one channel and each historical curve as another. Example:
            // two historical curves give three channels.
            int channelCount = (HistoricalCurvePoints?.Count ?? 0) + 1;
            // Without the fan flag, historical curves get no fade of their own, and only the main
            // curve's mouth is stamped.
            bool hasFan = DistributaryFanApplied && channelCount > 1;

            if (!hasFan)
            {
                if (CurvePoints != null && CurvePoints.Length > 0)
                {
                    yield return (CurvePoints[0], MouthOutwardDirection(CurvePoints));
                }
                yield break;
            }

            // Historical channels come first, in list order. The main curve comes last, at the
            // index equal to the historical count. Null or empty channels are skipped.
            int historicalCount = HistoricalCurvePoints.Count;
            for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
            {
                var channel = channelIndex < historicalCount
                    ? HistoricalCurvePoints[channelIndex]
                    : CurvePoints;

                if (channel == null || channel.Length == 0)
                {
                    continue;
                }

                yield return (channel[0], MouthOutwardDirection(channel));
            }
        }

        /// <summary>
        /// Estimates the outward direction at a channel's mouth from the chord between the mouth
        /// and the first point at least <see cref="MouthDirectionSampleDistanceBlocks"/> upstream
        /// (scaled to pixels).
        /// </summary>
        private Vector2 MouthOutwardDirection(Vector2[] channel)
        {
            // With fewer than two points there is no direction, and the fade circle then sits on
            // the mouth.
            if (channel == null || channel.Length < 2)
            {
                return Vector2.Zero;
            }

            Vector2 pointZero = channel[0];
            // The sample distance is converted with pixelScaleFactor. Arc length is then summed
            // segment by segment until it reaches that distance.
            float sampleDistance = MouthDirectionSampleDistanceBlocks * pixelScaleFactor;

            float accumulated = 0f;
            int cutIndex = 1;
            for (; cutIndex < channel.Length; cutIndex++)
            {
                accumulated += Vector2.Distance(channel[cutIndex - 1], channel[cutIndex]);
                if (accumulated >= sampleDistance)
                {
                    break;
                }
            }
            // When the channel is shorter than the sample distance, the loop runs off the end and
            // the index is pulled back to the last point. Example: segments of 2 pixels against a
            // sample distance of 12 pixels stop at index 6.
            cutIndex = Math.Min(cutIndex, channel.Length - 1);

            // Subtracting the upstream point from the mouth gives a vector that points away from
            // the channel, past the mouth.
            var outward = pointZero - channel[cutIndex];
            return NormalizeOrZero(outward);
        }

        /// <summary>
        /// A vector with squared length under 1e-6 returns zero instead of being normalised, since
        /// normalising would divide by a near-zero length.
        /// </summary>
        private static Vector2 NormalizeOrZero(Vector2 v) => v.LengthSquared() >= 1e-6f ? Vector2.Normalize(v) : Vector2.Zero;

        /// <summary>
        /// Builds a smooth step-based brush pattern for stream mouth fade circles.
        /// </summary>
        /// <param name="radiusPixels">Integer radius of the brush pattern.</param>
        /// <param name="circleRadius">Precise floating-point circle radius.</param>
        /// <returns>2D float array representing the brush pattern with smooth falloff</returns>
        private static float[,] BuildStreamMouthFadeBrush(int radiusPixels, float circleRadius)
        {
            // The brush is a square of side 2r+1 centred on cell (r, r); cells at or beyond
            // circleRadius stay zero. Example: circleRadius 2.5 with r 3 gives a 7 by 7 brush. A
            // cell 1 pixel from the centre has normalised distance 0.4, so t is 0.6 and its weight
            // is 0.36 * 1.8 = 0.648.
            int patternSize = radiusPixels * 2 + 1;
            var brush = new float[patternSize, patternSize];

            for (int y = 0; y < patternSize; y++)
            {
                for (int x = 0; x < patternSize; x++)
                {
                    float dx = x - radiusPixels;
                    float dy = y - radiusPixels;
                    float distance = MathF.Sqrt(dx * dx + dy * dy);

                    // Calculate normalized distance (0 at center, 1 at edge)
                    float normalizedDistance = distance / circleRadius;

                    if (normalizedDistance >= 1.0f)
                    {
                        continue; // Outside circle, keep at 0
                    }

                    // Apply smooth step interpolation: t² * (3 - 2t)
                    // This gives 1.0 at center and smoothly fades to 0 at edge
                    float t = 1.0f - normalizedDistance;
                    float smoothStep = t * t * (3 - 2 * t);
                    brush[y, x] = smoothStep;
                }
            }

            return brush;
        }

        /// <summary>
        /// Stamps a stream mouth fade circle directly into the pixel array.
        /// </summary>
        /// <param name="streamMouthFadePixels">The pixel array to modify.</param>
        /// <param name="circlePattern">The pre-computed circle pattern brush with smooth step falloff</param>
        /// <param name="radiusPixels">The radius of the circle.</param>
        /// <param name="circleCenterPoint">The center point of the circle in pixel coordinates.</param>
        private void StampStreamMouthFadeCircle(ushort[] streamMouthFadePixels, float[,] circlePattern, int radiusPixels, Vector2 circleCenterPoint)
        {
            // Blend overlapping end-caps using a max filter instead of multiplying, so overlapping
            // stamps do not progressively darken and form a single continuous fill shape.
            // Uses smooth step falloff for better visual quality
            int minX = Math.Max(0, (int)(circleCenterPoint.X - radiusPixels));
            int minY = Math.Max(0, (int)(circleCenterPoint.Y - radiusPixels));
            int maxX = Math.Min(WidthPixels, (int)(circleCenterPoint.X + radiusPixels + 1));
            int maxY = Math.Min(HeightPixels, (int)(circleCenterPoint.Y + radiusPixels + 1));

            // Loops over the box around the centre, clipped to the map, with exclusive upper
            // bounds. Example: centre (10.4, 5.0) with r 3 covers x from 7 to 13 and y from 2 to
            // 8.
            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    float dx = x - circleCenterPoint.X;
                    float dy = y - circleCenterPoint.Y;
                    // The pattern cell is the offset from the fractional centre plus r, truncated
                    // toward zero. At x 7 the offset is -3.4, giving -0.4 and so column 0. At x 13
                    // the offset 2.6 gives column 5. The bounds check drops any cell that falls
                    // outside the brush.
                    int patternX = (int)(dx + radiusPixels);
                    int patternY = (int)(dy + radiusPixels);

                    // Make sure we're within the pattern bounds
                    if (patternX >= 0 && patternX < circlePattern.GetLength(1) &&
                        patternY >= 0 && patternY < circlePattern.GetLength(0))
                    {
                        float brushValue = circlePattern[patternY, patternX];
                        if (brushValue > 0)
                        {
                            int index = y * WidthPixels + x;
                            
                            // Use maximum filter to blend overlapping regions without multiplicatively
                            // stacking end-cap coverage near the mouth seam.
                            float newValue = brushValue * ushort.MaxValue;
                            // Weights from 0 to 1 become 0 to 65535. A pixel is only ever raised,
                            // so the order in which mouths are stamped does not change the result.
                            ushort newValueUshort = (ushort)newValue;
                            
                            if (newValueUshort > streamMouthFadePixels[index])
                            {
                                streamMouthFadePixels[index] = newValueUshort;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws this map's chunk points through the base helper, passing 0 as its last argument.
        /// </summary>
        public void DebugMapDrawChunkPoints(Graphics g, Color regularColor, Color drainColor)
        {
            DrawChunkPointsOnDebugMap(g, regularColor, drainColor, 0);
        }

        /// <summary>
        /// Parent centerline points projected into this map's pixels, index-aligned with the parent
        /// curve. An entry is null where its point falls outside this map. The array is non-null
        /// only after a successful parent resolution.
        /// </summary>
        private Vector2?[] parentCenterlineChildPx;
        /// <summary>
        /// Carved parent bed height per parent curve point, index-aligned with
        /// parentCenterlineChildPx. It is null when the parent's raw heights were missing or had a
        /// different length.
        /// </summary>
        private float[] parentCarvedBedHeights;

        /// <summary>
        /// True when the immediate parent's centerline was resolved and projected into this map.
        /// </summary>
        public bool IsParentConnectedStream => parentCenterlineChildPx != null;

        /// <summary>
        /// Set once trimming has started, so later calls return early. It stays unset while
        /// meandering is deferred and incomplete.
        /// </summary>
        private bool parentConnectionFinalized;

        /// <summary>
        /// Diagnostic description of how the parent connection was resolved.
        /// </summary>
        public string ParentConnectionResolutionReport { get; internal set; }

        /// <summary>
        /// Maps each child-scale cell crossed by the final course to the index of the curve point
        /// that lies closest to that cell's centre.
        /// </summary>
        public IReadOnlyDictionary<(int X, int Z), int> GetFinalCourseChildDrainCells(ChunkScale childScale) =>
            finalCourseChildCellsByScale.GetOrAdd(childScale, BuildFinalCourseChildDrainCells);

        private IReadOnlyDictionary<(int X, int Z), int> BuildFinalCourseChildDrainCells(
            ChunkScale childScale)
        {
            var result = new Dictionary<(int X, int Z), int>();
            var curve = CurvePoints;
            if (curve == null || curve.Length == 0)
            {
                return result;
            }

            int childBlockSize = childScale.BlockSize();
            var nearest = new Dictionary<(int X, int Z), float>();
            for (int i = 0; i < curve.Length; i++)
            {
                // Curve points are truncated to whole pixels before conversion. Points the
                // transformer cannot map to world coordinates are skipped.
                var world = coordinateTransformer.PixelToWorldCoordinate(
                    new PixelMapCoordinate(
                        (int)curve[i].X,
                        (int)curve[i].Y));
                if (!world.HasValue)
                {
                    continue;
                }

                // Floor division keeps negative coordinates in the right cell. Example: world x -5
                // with 32-block cells lands in cell -1, where plain integer division would give 0.
                int childX = FloorDiv(world.Value.X, childBlockSize);
                int childZ = FloorDiv(world.Value.Z, childBlockSize);
                float childCenterX = childX * childBlockSize + childBlockSize / 2f;
                float childCenterZ = childZ * childBlockSize + childBlockSize / 2f;
                float distanceSquared =
                    (world.Value.X - childCenterX) * (world.Value.X - childCenterX)
                    + (world.Value.Z - childCenterZ) * (world.Value.Z - childCenterZ);
                var key = (childX, childZ);
                // Only a strictly smaller distance replaces an entry, so ties keep the earlier
                // curve index. Example: with 32-block cells and the same z, points at world x 40
                // and 47 both fall in cell 1, whose centre is 48. The point at 47 (squared
                // distance 1) beats the one at 40 (squared distance 64).
                if (!nearest.TryGetValue(key, out float currentBest)
                    || distanceSquared < currentBest)
                {
                    nearest[key] = distanceSquared;
                    result[key] = i;
                }
            }

            return result;
        }

        private static int FloorDiv(int value, int divisor) =>
            (int)Math.Floor(value / (double)divisor);

        /// <summary>
        /// Resolves the mouth of this stream on its immediate parent's final course, using the
        /// stored parent connection of the drain chunk. If that parent's course turned out to be
        /// stale, retries once against a corrected cross-scale drain record.
        /// </summary>
        private WorldMapCoordinate? ResolveParentConnectionMouth(TCoordinate drainChunkCoordinate)
        {
            var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
            if (chunkStorage == null)
            {
                return null;
            }

            // Only large and small drain chunks have a stored parent connection. Without one, the
            // stream is not parent-connected.
            var parentConnection = GetOwnParentConnection(drainChunkCoordinate, chunkStorage);
            if (parentConnection == null)
            {
                return null;
            }

            WorldMapCoordinate? mouth = TryResolveMouthOnParent(
                drainChunkCoordinate, parentConnection, chunkStorage, out bool droppedAsStale);
            // A found mouth, or a failure that is not a stale parent, is final. Only a stale drop
            // leads to the single retry.
            if (mouth.HasValue || !droppedAsStale)
            {
                return mouth;
            }

            // A stale parent may have a corrected cross-scale drain record; retry once against it.
            var correctedConnection = CrossScaleStreamDrains.GetStreamDrainInfo(
                drainChunkCoordinate.X, drainChunkCoordinate.Z,
                drainChunkCoordinate.Scale, chunkStorage);
            // The retry runs only when the re-derived record names a different parent scale or
            // drain, since the same parent would fail the same way. The retry's report is appended
            // after the first one.
            if (correctedConnection.HasValue
                && (correctedConnection.Value.ParentScale != parentConnection.ParentScale
                || correctedConnection.Value.ParentDrain != (parentConnection.ParentDrainX,
                    parentConnection.ParentDrainZ)))
            {
                string previousReport = ParentConnectionResolutionReport;
                var retryConnection = new ParentStreamConnection(
                    correctedConnection.Value.ParentScale, correctedConnection.Value.ParentDrain);
                mouth = TryResolveMouthOnParent(
                    drainChunkCoordinate, retryConnection, chunkStorage, out _);
                ParentConnectionResolutionReport = previousReport
                    + "; RETRIED with re-derived parent → " + ParentConnectionResolutionReport;
            }

            return mouth;
        }

        /// <summary>
        /// <paramref name="droppedAsStale"/> reports a parent whose course lies beyond the
        /// convergence cap from the drain chunk; other failures are reported via
        /// <see cref="ParentConnectionResolutionReport"/> without that flag.
        /// </summary>
        private WorldMapCoordinate? TryResolveMouthOnParent(
            TCoordinate drainChunkCoordinate,
            ParentStreamConnection parentConnection,
            WatershedChunkStorage chunkStorage,
            out bool droppedAsStale)
        {
            // Every failure path writes a report and returns null. That leaves
            // parentCenterlineChildPx unset, so the stream builds unconnected.
            droppedAsStale = false;
            string parentLabel =
                $"{parentConnection.ParentScale} parent ({parentConnection.ParentDrainX}, {parentConnection.ParentDrainZ})";

            Vector2[] parentCurvePoints = null;
            int[] parentRawTerrainHeights = null;
            float[] parentSlopeDisplacements = null;
            float[] parentEnvelopeCarves = null;
            StreamCoordinateTransformerBase<LargeChunkMapCoordinate> parentLargeTransformer = null;
            StreamCoordinateTransformerBase<MassiveChunkMapCoordinate> parentMassiveTransformer = null;
            var parentDrain = (parentConnection.ParentDrainX, parentConnection.ParentDrainZ);
            // Massive parents come from the massive cache and every other scale from the large
            // cache. Reading .Result blocks until the cached map is available.
            if (parentConnection.ParentScale == ChunkScale.Massive)
            {
                var parentMap = chunkStorage.GetCachedMassiveStreamMapAsync(parentDrain).Result?.MainStreamOfStreamSystem;
                parentCurvePoints = parentMap?.CurvePoints;
                parentRawTerrainHeights = parentMap?.CurvePointRawTerrainHeights;
                parentSlopeDisplacements = parentMap?.CurvePointSmoothedSlopeDisplacements;
                parentEnvelopeCarves = parentMap?.CurvePointEnvelopeCarves;
                parentMassiveTransformer = parentMap?.CoordinateTransformer;
            }
            else
            {
                var parentMap = chunkStorage.GetCachedLargeStreamMapAsync(parentDrain).Result?.MainStreamOfStreamSystem;
                parentCurvePoints = parentMap?.CurvePoints;
                parentRawTerrainHeights = parentMap?.CurvePointRawTerrainHeights;
                parentSlopeDisplacements = parentMap?.CurvePointSmoothedSlopeDisplacements;
                parentEnvelopeCarves = parentMap?.CurvePointEnvelopeCarves;
                parentLargeTransformer = parentMap?.CoordinateTransformer;
            }

            if (parentCurvePoints == null || parentCurvePoints.Length < 2)
            {
                ParentConnectionResolutionReport = "UNRESOLVED: " + parentLabel
                    + " stream map/curve unavailable; built unconnected";
                return null;
            }

            // Parent pixels are truncated to whole pixels before conversion. Each lambda uses
            // whichever parent transformer was filled above.
            Func<Vector2, WorldMapCoordinate?> parentPixelToWorld = parentMassiveTransformer != null
                ? (Vector2 px) => parentMassiveTransformer.PixelToWorldCoordinate(
                    new PixelMapCoordinate((int)px.X, (int)px.Y))
                : (Vector2 px) => parentLargeTransformer.PixelToWorldCoordinate(
                    new PixelMapCoordinate((int)px.X, (int)px.Y));
        Func<WorldMapCoordinate, PixelMapCoordinate?> worldToParentPixel = parentMassiveTransformer != null
            ? parentMassiveTransformer.WorldToPixelCoordinate
            : parentLargeTransformer.WorldToPixelCoordinate;

        int thisDrainBlockSize = drainChunkCoordinate.Scale.BlockSize();
        // The drain chunk centre is projected into the parent map to find the nearest parent curve
        // point. Example: a small chunk at (5, 2) with a block size of 32 has its centre at world
        // (176, 80).
        var thisDrainWorldCenter = new WorldMapCoordinate(
            drainChunkCoordinate.X * thisDrainBlockSize + thisDrainBlockSize / 2,
            drainChunkCoordinate.Z * thisDrainBlockSize + thisDrainBlockSize / 2);
        var thisDrainParentPx = worldToParentPixel(thisDrainWorldCenter);

        if (!thisDrainParentPx.HasValue)
        {
            ParentConnectionResolutionReport = "DROPPED: drain chunk centre lies outside the "
                + parentLabel + " map bounds; built unconnected";
            return null;
        }

        var nearestIndexValue = FindNearestCurvePointOnPath(
            parentCurvePoints, thisDrainParentPx.Value.X, thisDrainParentPx.Value.Z);
        int nearestIndex = nearestIndexValue.Item1;

        var nearestWorldNullable = parentPixelToWorld(parentCurvePoints[nearestIndex]);

        // The convergence cap is the smaller of two parent chunk widths and the terrain influence
        // radius in blocks. Example: an influence radius of 2 with a 32-block drain chunk gives (2
        // + 0.5) * 32 = 80. A 64-block parent gives 128, so the cap is 80.
        int modelingRadiusBlocks = (int)((WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS + 0.5f) * thisDrainBlockSize);
        int maximumConvergenceBlocks = Math.Min(
            ChunkScaleExtensions.BlockSize(parentConnection.ParentScale) * 2,
            modelingRadiusBlocks);

        if (!nearestWorldNullable.HasValue)
        {
            ParentConnectionResolutionReport = "DROPPED: nearest " + parentLabel
                + " centerline point maps outside the parent map; built unconnected";
            return null;
        }

        var nearestWorld = nearestWorldNullable.Value;
        // Chebyshev distance is the larger of the X and Z gaps. Example: a point 30 blocks east
        // and 90 blocks north counts as 90.
        int nearestDistance = Math.Max(
            Math.Abs(nearestWorld.X - thisDrainWorldCenter.X),
            Math.Abs(nearestWorld.Z - thisDrainWorldCenter.Z));

        if (nearestDistance > maximumConvergenceBlocks)
        {
            // The parent course that produced this snap is stale (moved by meandering,
            // truncation, or oxbow cuts).
            droppedAsStale = true;
            ParentConnectionResolutionReport = $"DROPPED stale: {parentLabel} final centerline is {nearestDistance} blocks "
                + $"from the drain chunk centre (cap {maximumConvergenceBlocks}) — "
                + "parent course moved by meandering/truncation/oxbow cuts; built unconnected";
            return null;
        }

        // The search starts a configured number of parent points toward parent index 0 from the
        // nearest point, then walks back toward it. The first parent point that also lands inside
        // this map becomes the mouth. Its index replaces the start index used for the bed floor
        // below.
        int mergeDownstreamCurveOffset = MergeDownstreamOffsetCurvePoints();
        int downstreamStartIndex = Math.Max(0, nearestIndex - mergeDownstreamCurveOffset);
        WorldMapCoordinate? validMouthWorld = null;
        for (int curveIndex = downstreamStartIndex; curveIndex <= nearestIndex; curveIndex++)
        {
            var candidateWorld = parentPixelToWorld(parentCurvePoints[curveIndex]);
            if (!candidateWorld.HasValue)
            {
                continue;
            }

            var candidatePixel = coordinateTransformer.WorldToPixelCoordinate(candidateWorld.Value);
            if (!candidatePixel.HasValue)
            {
                continue;
            }

            validMouthWorld = candidateWorld;
            downstreamStartIndex = curveIndex;
            break;
        }

        if (!validMouthWorld.HasValue)
        {
            ParentConnectionResolutionReport = $"DROPPED: no connection point on {parentLabel} centerline lands inside "
                + $"this map (projection {nearestDistance} blocks away); built unconnected";
            return null;
        }

        int mouthDistance = Math.Max(
            Math.Abs(validMouthWorld.Value.X - thisDrainWorldCenter.X),
            Math.Abs(validMouthWorld.Value.Z - thisDrainWorldCenter.Z));

        ParentConnectionResolutionReport = $"CONNECTED to {parentLabel} at world ({validMouthWorld.Value.X}, {validMouthWorld.Value.Z}), "
            + $"{mouthDistance} blocks from drain chunk centre (projection {nearestDistance}, cap {maximumConvergenceBlocks})";

        // Every parent point is projected into this map. Points that fall outside keep null, so
        // the segment tests later skip them.
        var projectedPoints = new Vector2?[parentCurvePoints.Length];
        for (int i = 0; i < parentCurvePoints.Length; i++)
        {
            var worldCoord = parentPixelToWorld(parentCurvePoints[i]);
            var pixelCoord = worldCoord.HasValue ? coordinateTransformer.WorldToPixelCoordinate(worldCoord.Value) : null;
            projectedPoints[i] = pixelCoord.HasValue
                ? new Vector2(pixelCoord.Value.X, pixelCoord.Value.Z)
                : (Vector2?)null;
        }

        parentCenterlineChildPx = projectedPoints;
        parentCarvedBedHeights = BuildParentCarvedBedHeights(
            parentCurvePoints.Length,
            parentRawTerrainHeights,
            parentSlopeDisplacements,
            parentEnvelopeCarves);
        // Without carved heights, the bed floor keeps whatever value it already had.
        if (parentCarvedBedHeights != null)
        {
            // Fallback floor before finalize truncates CurvePoints; refreshed from the child mouth after truncate.
            ParentConnectionBedFloor = parentCarvedBedHeights[downstreamStartIndex];
        }

        return validMouthWorld;
        }

        /// <summary>
        /// Parent bed height per curve point: raw terrain height minus the slope displacement and
        /// envelope carve where those are available.
        /// </summary>
        private static float[] BuildParentCarvedBedHeights(
            int curveLength,
            int[] rawTerrainHeights,
            float[] slopeDisplacements,
            float[] envelopeCarves)
        {
            // The raw heights set the length. Slope or envelope arrays of a different length are
            // ignored as a whole, never applied in part. Example: raw height 120, slope 3.5 and
            // envelope 2 give a bed of 114.5.
            if (rawTerrainHeights == null || rawTerrainHeights.Length != curveLength)
            {
                return null;
            }

            bool hasSlope = slopeDisplacements != null && slopeDisplacements.Length == curveLength;
            bool hasEnvelope = envelopeCarves != null && envelopeCarves.Length == curveLength;
            var carved = new float[curveLength];
            for (int i = 0; i < curveLength; i++)
            {
                var bedHeight = (float)rawTerrainHeights[i];
                if (hasSlope)
                {
                    bedHeight -= slopeDisplacements[i];
                }

                if (hasEnvelope)
                {
                    bedHeight -= envelopeCarves[i];
                }

                carved[i] = bedHeight;
            }

            return carved;
        }

        /// <summary>
        /// The pixel frame of a stream map around its drain: the map spans the maximum stream
        /// length times the size multiplier in chunks on every side of the drain chunk, at the
        /// given block columns per pixel.
        /// </summary>
        private static StreamCoordinateTransformerBase<TCoordinate> CreateCoordinateTransformer(TCoordinate drainChunkCoordinate, int blockColumnsPerPixel)
        {
            int maxStreamSizeInChunks = Math.Max(1, WatershedsConfigAccess.MAX_STREAM_LENGTH * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER);
            int sidePixels = (maxStreamSizeInChunks * 2 + 1) * drainChunkCoordinate.Scale.BlockSize() / blockColumnsPerPixel;
            object transformer = drainChunkCoordinate switch
            {
                SmallChunkMapCoordinate small => new SmallStreamCoordinateTransformer(small, sidePixels, sidePixels, maxStreamSizeInChunks, blockColumnsPerPixel),
                LargeChunkMapCoordinate large => new LargeStreamCoordinateTransformer(large, sidePixels, sidePixels, maxStreamSizeInChunks, blockColumnsPerPixel),
                MassiveChunkMapCoordinate massive => new MassiveStreamCoordinateTransformer(massive, sidePixels, sidePixels, maxStreamSizeInChunks, blockColumnsPerPixel),
                _ => throw new ArgumentException($"No stream map transformer for {typeof(TCoordinate).Name}"),
            };
            return (StreamCoordinateTransformerBase<TCoordinate>)transformer;
        }

        private static (int X, int Z) ResolveTypeSourceDrain(TCoordinate drainChunkCoordinate)
        {
            // Without chunk storage, the stream uses its own drain coordinates as the type source
            // drain.
            var chunkStorage = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
            return chunkStorage == null
                ? (drainChunkCoordinate.X, drainChunkCoordinate.Z)
                : chunkStorage.ResolveStreamTypeSourceDrain(
                    drainChunkCoordinate.X, drainChunkCoordinate.Z, drainChunkCoordinate.Scale);
        }

        private static ParentStreamConnection GetOwnParentConnection(
            TCoordinate drainChunkCoordinate, WatershedChunkStorage chunkStorage)
        {
            // Large drains read the large stream system and small drains read the drain chunk's
            // stream. Massive and other scales never have a parent connection.
            return drainChunkCoordinate.Scale switch
            {
                ChunkScale.Large =>
                    chunkStorage.GetLargeStreamSystem(
                        (drainChunkCoordinate.X, drainChunkCoordinate.Z))?.ParentConnection,
                ChunkScale.Small =>
                    chunkStorage.GetDrainChunksStream(
                        (drainChunkCoordinate.X, drainChunkCoordinate.Z))?.ParentConnection,
                _ => null
            };
        }

        /// <summary>
        /// Number of parent curve points a tributary mouth sits downstream of the parent's
        /// nearest centerline point, derived from the configured offset in blocks and the
        /// curve point spacing.
        /// </summary>
        private static int MergeDownstreamOffsetCurvePoints()
        {
            // The spacing is floored at 0.0001 so the division is never by zero. Example: an
            // offset of 12 blocks with 4-block spacing gives 3 points; a negative offset gives 0.
            float curveSpacing = Math.Max(0.0001f, WatershedsConfigAccess.CURVE_POINT_SPACING);
            return Math.Max(
                0,
                (int)Math.Round(WatershedsConfigAccess.Tributary_MERGE_DOWNSTREAM_OFFSET_BLOCKS / curveSpacing));
        }

        /// <summary>
        /// Trims this stream's curve to the projected parent mouth after meandering has
        /// produced the final course. Deferred until meandering is complete so the merge is
        /// computed on the post-meander curve. Safe to call repeatedly; no-op once finalized.
        /// </summary>
        public void FinalizeParentConnection()
        {
            // With no parent centerline there is nothing to trim. The finalized flag makes repeat
            // calls return at once.
            if (parentCenterlineChildPx == null || parentConnectionFinalized)
            {
                return;
            }

            // While meandering is deferred and unfinished, the call returns without setting the
            // flag. A later call made after meandering can therefore still trim.
            if (meanderingDeferred && !IsMeanderingComplete)
            {
                return; // meandering skipped/incomplete — keep unconnected geometry until trim runs
            }

            // The flag is set before the curve checks, so a curve too short to trim is not retried
            // on later calls.
            parentConnectionFinalized = true;

            var curvePoints = CurvePoints;
            if (curvePoints == null || curvePoints.Length < 2)
            {
                return;
            }

            bool trimApplied = false;

            // The main curve and every historical curve are trimmed on their own against the same
            // parent centerline. A trim of any one of them is enough to refresh the bed floor and
            // the derived data.
            var truncatedCurve = TruncateCurveAgainstParent(curvePoints);
            if (truncatedCurve != null)
            {
                CurvePoints = truncatedCurve;
                trimApplied = true;
            }

            // The compound assignment always runs the historical pass, even when the main curve
            // was already trimmed.
            trimApplied |= TruncateHistoricalCurvesAgainstParent();

            if (!trimApplied)
            {
                return;
            }

            // Child trim moves the stream mouth; the bed floor must be the parent bed at
            // the new mouth, not at the stale pre-truncate index.
            UpdateParentConnectionBedFloorFromMouth();

            // Recalculate the datasets so they reflect the trimmed curve
            RecomputeCurveDerivedData();
        }

        private void UpdateParentConnectionBedFloorFromMouth()
        {
            if (parentCarvedBedHeights == null || CurvePoints == null || CurvePoints.Length == 0)
            {
                return;
            }

            // The new mouth is CurvePoints[0]. The floor becomes the carved parent bed at the
            // projected parent point closest to it, and stays unchanged when no parent point was
            // projected.
            int idx = FindNearestParentCenterlineIndex(CurvePoints[0]);
            if (idx >= 0 && idx < parentCarvedBedHeights.Length)
            {
                ParentConnectionBedFloor = parentCarvedBedHeights[idx];
            }
        }

        private Vector2[] TruncateCurveAgainstParent(Vector2[] curvePoints)
        {
            if (curvePoints == null || curvePoints.Length < 2)
            {
                return null;
            }

            int curvePointCount = curvePoints.Length;
            int trimmedBeforeCurveIndex = curvePointCount - 1;
            // Segments are tested from the far end of the curve toward the mouth. The search stops
            // before the first 32 points, or before index len - 2 on short curves. Example: 100
            // points test segments (99, 98) through (33, 32); 10 points test only (9, 8).
            int maximumSearchPoints = Math.Min(32, curvePoints.Length - 2);

            var overlap = FindEarlyParentOverlap(
                curvePoints,
                trimmedBeforeCurveIndex,
                maximumSearchPoints,
                WatershedsConfigAccess.TRIBUTARY_PARENT_PROXIMITY_THRESHOLD);

            Vector2? cutoffPoint = overlap.cutoffPoint;
            int cutoffIndex = overlap.cutoffIndex;

            // With no cutoff, or a cutoff at index 0, the curve is left as it was.
            if (cutoffPoint == null || cutoffIndex <= 0)
            {
                return null;
            }

            return TruncateAndBridgeMouth(curvePoints, cutoffPoint.Value, cutoffIndex);
        }

        private (Vector2? cutoffPoint, int cutoffIndex) FindEarlyParentOverlap(
            Vector2[] curvePoints,
            int searchStartIndex,
            int searchEndIndex,
            float proximityThreshold)
        {
            var parentPoints = parentCenterlineChildPx;
            Vector2? cutoffPoint = null;
            int cutoffIndex = -1;

            // The first hit found has the highest index, and later hits replace it only with a
            // higher index. The cutoff nearest the far end of the curve therefore wins, and at any
            // one index a crossing takes precedence over a near miss.
            for (int curveIndex = searchStartIndex; curveIndex > searchEndIndex; curveIndex--)
            {
                var childPoint1 = curvePoints[curveIndex];
                var childPoint2 = curvePoints[curveIndex - 1];

                // The width depends on the segment's position along the curve. t is the index
                // divided by the last index, and (1 - t) times ChunkPointCount is passed to the
                // base width helper. Example: index 75 of 101 points gives t 0.75 and a value of
                // 0.25 * ChunkPointCount.
                float t = Math.Clamp((float)curveIndex / (float)(curvePoints.Length - 1), 0f, 1f);
                float distToMouth = (1f - t) * ChunkPointCount;
                float localWidthBlocks = StreamMapBase<TCoordinate>.WidthAtDistanceFromSource(
                    MinimumBedWidth, StreambedWidthAtAnchor, distToMouth / StreamScalingAnchorLength);
                // The threshold is a multiple of the local bed width in blocks, so wider channels
                // merge from farther away.
                float dynamicWidthProximityThreshold = proximityThreshold * localWidthBlocks;

                for (int pi = 1; pi < parentPoints.Length; pi++)
                {
                    // A segment that touches an unprojected parent point is skipped.
                    if (!parentPoints[pi].HasValue || !parentPoints[pi - 1].HasValue)
                        continue;

                    var parentPoint1 = parentPoints[pi].Value;
                    var parentPoint2 = parentPoints[pi - 1].Value;

                    if (MeanderingAlgorithm.LineSegmentsIntersect(
                        childPoint1, childPoint2, parentPoint1, parentPoint2, out var intersectionPoint))
                    {
                        if (cutoffPoint == null || curveIndex > cutoffIndex)
                        {
                            cutoffPoint = intersectionPoint;
                            cutoffIndex = curveIndex;
                        }
                    }

                    // A distance of zero is excluded here. Segments that touch or cross are
                    // handled by the intersection test above, which records the exact crossing
                    // point instead of the segment midpoint.
                    float segDist = MeanderingAlgorithm.SegmentToSegmentDistance(
                        childPoint1, childPoint2, parentPoint1, parentPoint2);
                    if (segDist > 0f && segDist < dynamicWidthProximityThreshold)
                    {
                        if (cutoffPoint == null || curveIndex > cutoffIndex)
                        {
                            cutoffPoint = (childPoint1 + childPoint2) * 0.5f;
                            cutoffIndex = curveIndex;
                        }
                    }
                }
            }

            return (cutoffPoint, cutoffIndex);
        }

        private Vector2[] TruncateAndBridgeMouth(
            Vector2[] curvePoints,
            Vector2 cutoffPoint,
            int cutoffIndex)
        {
            // The new mouth is a projected parent point a little downstream of where the child met
            // the parent. The curve itself is kept from cutoffIndex onward.
            var downstreamConnectionPoint = FindDownstreamParentConnectionPoint(cutoffPoint);
            int downstreamCurveCount = curvePoints.Length - cutoffIndex;
            var cutoffCurvePoint = curvePoints[cutoffIndex];

            float bridgeLength = Vector2.Distance(cutoffCurvePoint, downstreamConnectionPoint);
            float curveSpacing = Math.Max(0.0001f, WatershedsConfigAccess.CURVE_POINT_SPACING * pixelScaleFactor);
            // At least one bridge point is made. Example: a 10-pixel gap with 2-pixel spacing
            // gives 5 points at t of 0, 0.2, 0.4, 0.6 and 0.8, running from the parent point
            // toward the cutoff point. The kept curve then supplies the cutoff point itself.
            int bridgePointCount = Math.Max(1, (int)(bridgeLength / curveSpacing));
            int combinedPointCount = bridgePointCount + downstreamCurveCount;

            // Pooled buffers may be larger than requested. Only the combined count is passed on,
            // and the resampler's returned count sets the result length.
            int bufferSize = combinedPointCount * 3;
            var combinedBuffer = ArrayPool<Vector2>.Shared.Rent(bufferSize);
            var smoothedBuffer = ArrayPool<Vector2>.Shared.Rent(bufferSize);

            try
            {
                for (int i = 0; i < bridgePointCount; i++)
                {
                    float t = bridgePointCount <= 1 ? 0f : i / (float)bridgePointCount;
                    combinedBuffer[i] = Vector2.Lerp(downstreamConnectionPoint, cutoffCurvePoint, t);
                }

                Array.Copy(curvePoints, cutoffIndex, combinedBuffer, bridgePointCount, downstreamCurveCount);

                // Braided streams use the braided smoothing settings and others the meandering
                // ones, so the bridge joint is smoothed like the rest of its course.
                int smoothingWindowRadius = braidedStreamEnabled
                    ? WatershedsConfigAccess.BRAIDED_SMOOTHING_WINDOW_RADIUS
                    : WatershedsConfigAccess.MEANDERING_SMOOTHING_WINDOW_RADIUS;
                float smoothingStrength = braidedStreamEnabled
                    ? WatershedsConfigAccess.BRAIDED_SMOOTHING_STRENGTH
                    : WatershedsConfigAccess.MEANDERING_SMOOTHING_STRENGTH;
                MeanderingAlgorithm.SmoothPathInto(
                    combinedBuffer, combinedPointCount, smoothedBuffer, smoothingWindowRadius, smoothingStrength);

                int finalLength = MeanderingMath.ResamplePointsIntoBuffer(
                    smoothedBuffer, combinedPointCount, combinedBuffer, curveSpacing);

                // A new array is returned because both pooled buffers go back to the pool in the
                // finally block.
                var result = new Vector2[finalLength];
                Array.Copy(combinedBuffer, result, finalLength);
                return result;
            }
            finally
            {
                ArrayPool<Vector2>.Shared.Return(combinedBuffer);
                ArrayPool<Vector2>.Shared.Return(smoothedBuffer);
            }
        }

        private Vector2 FindDownstreamParentConnectionPoint(Vector2 cutoffPoint)
        {
            var parentPoints = parentCenterlineChildPx;

            // When no parent point was projected at all, the cutoff point itself becomes the new
            // mouth.
            int nearestIndex = FindNearestParentCenterlineIndex(cutoffPoint);
            if (nearestIndex < 0)
            {
                return cutoffPoint;
            }

            int mergeDownstreamCurveOffset = MergeDownstreamOffsetCurvePoints();
            int downstreamStartIndex = Math.Max(0, nearestIndex - mergeDownstreamCurveOffset);

            // Scans from the offset start toward the nearest index and returns the first projected
            // point before it. If none is projected, the nearest point is used.
            for (int pi = downstreamStartIndex; pi < nearestIndex; pi++)
            {
                if (parentPoints[pi].HasValue)
                {
                    return parentPoints[pi] ?? parentPoints[nearestIndex].Value;
                }
            }

            return parentPoints[nearestIndex].GetValueOrDefault();
        }

        private int FindNearestParentCenterlineIndex(Vector2 point)
        {
            var parentPoints = parentCenterlineChildPx;
            int nearestIndex = -1;
            float nearestDistanceSquared = float.MaxValue;

            // A linear scan over the projected points in which ties keep the lower index. A result
            // of -1 means nothing was projected.
            for (int pi = 0; pi < parentPoints.Length; pi++)
            {
                if (!parentPoints[pi].HasValue)
                    continue;

                float distSq = Vector2.DistanceSquared(parentPoints[pi].Value, point);
                if (distSq < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distSq;
                    nearestIndex = pi;
                }
            }

            return nearestIndex;
        }

        private bool TruncateHistoricalCurvesAgainstParent()
        {
            if (HistoricalCurvePoints == null || HistoricalCurvePoints.Count == 0)
            {
                return false;
            }

            bool anyTrimmed = false;
            // Each historical channel is replaced in place when its own trim applies. Channels
            // that are not trimmed stay as they were.
            for (int i = 0; i < HistoricalCurvePoints.Count; i++)
            {
                var truncated = TruncateCurveAgainstParent(HistoricalCurvePoints[i]);
                if (truncated != null)
                {
                    HistoricalCurvePoints[i] = truncated;
                    anyTrimmed = true;
                }
            }

            return anyTrimmed;
        }
    }
}
