/*
 * Builds one stream system's map around a single MainStreamMap and answers per-point queries about
 * how that stream shapes the terrain. The public constructor runs the main stream's remaining
 * meander, braid and fan steps when needed and records timings. SampleAtPoint then reads the bed,
 * bank and valley alphas, picks the layer, and finds the nearest curve point. From that point it
 * derives width, terrain influence, the summed height displacements, bank points and flow
 * direction. Results are kept in two bounded LRU caches, which Dispose clears before disposing the
 * main stream map. RenderToImage draws the same layers, plus the coastal drain overlays, into a
 * bitmap for debugging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Vintagestory.API.MathTools;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering;
using Watersheds.WorldGen.Terrain;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// Generic over the chunk coordinate type so the same sampling code serves every stream scale. Each
/// instance owns the MainStreamMap passed to it and disposes it with itself.
/// </summary>
public class StreamMap<TCoordinate> : IDisposable
    where TCoordinate : IChunkCoordinate
{
    /// <summary>
    /// Copied from the main stream map and used as the pixel bounds for the bank ring search, the
    /// coastal drain tint and the debug bitmap.
    /// </summary>
    private readonly int heightPixels;
    private readonly int widthPixels;

    private readonly int maxStreamSizeInChunks;
    /// <summary>
    /// Shared with the main stream map; every pixel-to-world and world-to-pixel conversion here
    /// goes through it, and a null result means the point lies off this map.
    /// </summary>
    public readonly StreamCoordinateTransformerBase<TCoordinate> coordinateTransformer;

    public const int WINDOW_SIZE = 4;

    public const int KERNEL_SIZE = 30;

    /// <summary>
    /// Keyed by pixel coordinate, so repeated queries for the same pixel return the same stored
    /// object, including the shared unaffected result for pixels outside every layer.
    /// </summary>
    private readonly BoundedLruDictionary<PixelMapCoordinate, StreamMapSampleWithStream<TCoordinate>>
        sampleCache;

    /// <summary>
    /// Keyed by the world position of the water-height curve point, so every sample that maps to
    /// the same curve point reuses one ring search.
    /// </summary>
    private readonly BoundedLruDictionary<
        WorldMapCoordinate,
        (WorldMapCoordinate? leftBank, WorldMapCoordinate? rightBank)
    > bankPointsCache;

    /// <summary>
    /// The main stream's mouth-fade layer; at 1 it cancels the carving terms below, because every
    /// displacement is multiplied by one minus this value.
    /// </summary>
    internal IStreamMapLayer BlendedStreamMouthFade => MainStreamOfStreamSystem.StreamMouthFade;

    private bool _disposed;

    internal MainStreamMap<TCoordinate> MainStream => MainStreamOfStreamSystem;

    public ProfilingData Profiling { get; private set; }

    /// <summary>
    /// Set once in either constructor and never replaced; all alpha, ratio and pool samples below
    /// read this map.
    /// </summary>
    public MainStreamMap<TCoordinate> MainStreamOfStreamSystem { get; }

    /// <summary>
    /// Decides meandering and braiding from the configuration for a chunk. When mod storage is
    /// available, that chunk may first be swapped for the drain whose stream type is the source.
    /// </summary>
    private protected static (bool useMeanders, bool useBraid) ResolveMeanderAndBraidFlags(
        TCoordinate drainCoordinate
    )
    {
        int chunkX = drainCoordinate.X;
        int chunkZ = drainCoordinate.Z;
        WatershedChunkStorage? chunks = WatershedsMod.Instance?.watershedGeneration?.chunkStorage;
        // With no running mod instance or chunk storage, the drain's own chunk position is used
        // unchanged.
        if (chunks is not null)
        {
            (chunkX, chunkZ) = chunks.ResolveStreamTypeSourceDrain(
                chunkX,
                chunkZ,
                drainCoordinate.Scale
            );
        }

        // The two flags are looked up independently, so both, either or neither can be on for the
        // same chunk.
        return (
            WatershedsConfigAccess.IsMeanderingEnabled(chunkX, chunkZ),
            WatershedsConfigAccess.IsBraidedStreamEnabled(chunkX, chunkZ)
        );
    }

    /// <summary>
    /// Wraps a main stream map that is already finished and runs no generation steps. The profiling
    /// record therefore starts and ends at the same moment and is marked as loaded from disk.
    /// </summary>
    protected StreamMap(MainStreamMap<TCoordinate> mainStreamMap)
    {
        maxStreamSizeInChunks =
            WatershedsConfigAccess.MAX_STREAM_LENGTH
            * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER;

        MainStreamOfStreamSystem = mainStreamMap;
        coordinateTransformer = mainStreamMap.CoordinateTransformer;
        widthPixels = mainStreamMap.WidthPixels;
        heightPixels = mainStreamMap.HeightPixels;

        sampleCache = new BoundedLruDictionary<
            PixelMapCoordinate,
            StreamMapSampleWithStream<TCoordinate>
        >(WatershedsConfigAccess.STREAM_MAP_SAMPLE_CACHE_SIZE_LIMIT);

        bankPointsCache = new BoundedLruDictionary<
            WorldMapCoordinate,
            (WorldMapCoordinate? leftBank, WorldMapCoordinate? rightBank)
        >(WatershedsConfigAccess.STREAM_MAP_BANK_POINTS_CACHE_SIZE_LIMIT);

        // Curve geometry is summarised right away because nothing later in this constructor
        // changes the main stream.
        Profiling = new ProfilingData
        {
            GenerationStartTime = DateTime.Now,
            GenerationEndTime = DateTime.Now,
            DrainCoordinateX = mainStreamMap.MainStreamDrainChunkCoordinate.X,
            DrainCoordinateZ = mainStreamMap.MainStreamDrainChunkCoordinate.Z,
            LoadedFromDisk = true,
            MainStreamChunksCount = 0,
            CurveGeometry = mainStreamMap.BuildCurveGeometrySummary(),
        };
    }

    /// <summary>
    /// Main constructor for creating a new tributary network map.
    /// </summary>
    /// <param name="drainCoordinate">Drain chunk coordinate - where tributaries converge in the main river</param>
    public StreamMap(
        TCoordinate drainCoordinate,
        MainStreamMap<TCoordinate> mainStreamMap,
        int? mainStreamChunkCount = null
    )
    {
        // The drain position and the optional chunk count (zero when omitted) go into the
        // profiling record before any work starts, so they are kept even if a later step throws.
        Profiling = new ProfilingData
        {
            GenerationStartTime = DateTime.Now,
            DrainCoordinateX = drainCoordinate.X,
            DrainCoordinateZ = drainCoordinate.Z,
            MainStreamChunksCount = mainStreamChunkCount ?? 0,
        };

        // Separate from GenerationStartTime so the total time covers only the work in this
        // constructor.
        DateTime totalStart = DateTime.Now;
        maxStreamSizeInChunks =
            WatershedsConfigAccess.MAX_STREAM_LENGTH
            * WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER;
        MainStreamOfStreamSystem = mainStreamMap;
        coordinateTransformer = mainStreamMap.CoordinateTransformer;
        widthPixels = mainStreamMap.WidthPixels;
        heightPixels = mainStreamMap.HeightPixels;

        sampleCache = new BoundedLruDictionary<
            PixelMapCoordinate,
            StreamMapSampleWithStream<TCoordinate>
        >(WatershedsConfigAccess.STREAM_MAP_SAMPLE_CACHE_SIZE_LIMIT);
        bankPointsCache = new BoundedLruDictionary<
            WorldMapCoordinate,
            (WorldMapCoordinate? leftBank, WorldMapCoordinate? rightBank)
        >(WatershedsConfigAccess.STREAM_MAP_BANK_POINTS_CACHE_SIZE_LIMIT);

        // Meander iterations are interleaved with braid joins so braid merge references use updated geometry.
        bool lockstepBraidedMeander =
            mainStreamMap.BraidedStreamEnabled
            && mainStreamMap.MeanderingEnabled
            && mainStreamMap.CurrentMeanderIteration == 0;

        // Lockstep only when braiding and meandering are both on and no meander pass has run yet.
        // In any other case the main stream is used as it arrives, with no further geometry steps.
        if (lockstepBraidedMeander)
        {
            DateTime meanderStart = DateTime.Now;

            MeanderingAlgorithm.MeanderingProfile? meanderProfiling = null;

            // ApplySingleMeanderIteration is called until it reports false, so the number of
            // passes is decided inside the main stream map. A null profile means these passes
            // record no per-iteration timings.
            do { } while (
                MainStreamOfStreamSystem.ApplySingleMeanderIteration(meanderProfiling)
            );

            // The parent connection is closed only after the last meander pass so that it joins
            // the final geometry. The fan and the recomputed derived data in FinalizeStreamMap
            // then build on that connected curve.
            MainStreamOfStreamSystem.FinalizeParentConnection();
            FinalizeStreamMap(MainStreamOfStreamSystem);

            Profiling.LockstepMeanderingTimeMs = (
                DateTime.Now - meanderStart
            ).TotalMilliseconds;
        }

        // Blend all layers into final map
        DateTime blendStart = DateTime.Now;
        // Only creates an empty profiling record; layer blending takes place later, per point,
        // inside SampleAtPoint.
        BlendLayers();
        Profiling.BlendLayersTimeMs = (DateTime.Now - blendStart).TotalMilliseconds;

        // Snapshot detail profiling from the main stream
        MainStreamOfStreamSystem.TrimDecompressedLayerCaches();

        Profiling.MainStreamDetail = mainStreamMap.MainStreamProfilingData;
        // When the main stream has no detail record, MainStreamProcessingTimeMs keeps its default
        // value.
        if (Profiling.MainStreamDetail is not null)
        {
            Profiling.MainStreamProcessingTimeMs = SumMainStreamSubPhases(
                Profiling.MainStreamDetail
            );
        }

        Profiling.CurveGeometry = mainStreamMap.BuildCurveGeometrySummary();

        Profiling.GenerationEndTime = DateTime.Now;
        Profiling.TotalGenerationTimeMs = (
            Profiling.GenerationEndTime - totalStart
        ).TotalMilliseconds;
    }

    /// <summary>
    /// Adds up the timed sub-phases of main stream processing. A missing curve-generation or
    /// layer-computation section, or missing meander timings, adds nothing to the total. For
    /// example, phases of 10, 20 and 5 ms with 12 ms of Bezier work and meander passes of 3 and 4
    /// ms give 54 ms.
    /// </summary>
    private static double SumMainStreamSubPhases(StreamProfilingData detail)
    {
        double total =
            detail.ChunkPointsTimeMs + detail.DistanceCalculationTimeMs + detail.TerrainSamplingTimeMs;
        if (detail.CurveGeneration is not null)
        {
            total += detail.CurveGeneration.BezierComputationTimeMs;
            total += detail.CurveGeneration.Meandering?.IterationTimesMs.Sum() ?? 0;
        }

        if (detail.LayerComputation is not null)
        {
            total += detail.LayerComputation.StampingTimeMs + detail.LayerComputation.StreamMouthLayerTimeMs;
        }

        return total;
    }

    /// <summary>
    /// The distributary fan goes first so that the curve-derived data is recomputed from the curve
    /// after any fan change; in the other order that data would describe the earlier curve.
    /// </summary>
    private static void FinalizeStreamMap(StreamMapBase<TCoordinate> stream)
    {
        stream.ApplyDistributaryFanIfApplicible();

        stream.RecomputeCurveDerivedData();
    }

    /// <summary>
    /// Kept as a step of the constructor so that the blend phase still gets a timing and a detail
    /// record.
    /// </summary>
    private void BlendLayers()
    {
        // Blending now happens at sample time in TrySampleAtWorldPosition
        if (Profiling != null)
        {
            Profiling.BlendLayersDetail = new BlendLayersProfilingData();
        }
    }

    /// <summary>
    /// Returns the main stream when its alpha for the requested layer is above zero, and null
    /// otherwise or for any other layer type. No other stream is checked.
    /// </summary>
    private StreamMapBase<TCoordinate>? FindStreamWithStrongestAlpha(
        PixelMapCoordinate pixelCoord,
        StreamLayerType layerType
    )
    {
        float mainAlpha = layerType switch
        {
            StreamLayerType.bed => MainStreamOfStreamSystem.SampleBedAlpha(
                pixelCoord.X,
                pixelCoord.Z
            ),
            StreamLayerType.bank => MainStreamOfStreamSystem.SampleBankAlpha(
                pixelCoord.X,
                pixelCoord.Z
            ),
            StreamLayerType.valley => MainStreamOfStreamSystem.SampleValleyAlpha(
                pixelCoord.X,
                pixelCoord.Z
            ),
            _ => 0f,
        };

        // Null here makes SampleAtPoint treat the pixel as unaffected.
        return mainAlpha > 0f ? MainStreamOfStreamSystem : null;
    }

    /// <summary>
    /// Builds the no-stream result: every alpha, displacement and modifier is zero, the distance is
    /// float.MaxValue, the curve index is -1, and the bank points and flow direction are null.
    /// </summary>
    private static StreamMapSample GetUnaffectedSample(
        PixelMapCoordinate streamMapPixelCoordinate
    )
    {
        StreamMapSample sample = new()
        {
            worldCoordinate = new WorldMapCoordinate(
                (int)streamMapPixelCoordinate.X,
                (int)streamMapPixelCoordinate.Z
            ),
            streamLayer = StreamLayerType.unaffected,
            nearestPointOnCurveLine = null,
            nearestLeftBankPoint = null,
            nearestRightBankPoint = null,
            blockDistanceFromCentreStreamLine = float.MaxValue,
            regionBasedDisplacement = 0f,
            slopeBasedDisplacement = 0f,
            envelopeCarveDisplacement = 0f,
            totalHeightDisplacement = 0f,
            streamInfluenceOnTerrain = 0f,
            bedAlpha = 0f,
            bankAlpha = 0f,
            valleyAlpha = 0f,
            WidthFactor = 0f,
            streamMouthFade = 0f,
            bankInfluenceModifier = 0f,
            bedInfluenceModifier = 0f,
            nearestCurvePointIndex = -1,
            flowDirection = null,
        };
        return sample;
    }

    /// <summary>
    /// Gets terrain synthesis properties at a specific world position.
    /// </summary>
    /// <param name="worldCoordinate">World coordinate to sample</param>
    /// <param name="sample">Output sample</param>
    /// <returns>True if the position lies on this stream map, false otherwise</returns>
    /// <exception cref="ArgumentException">Thrown if alpha values are outside 0-1 range</exception>
    public bool TrySampleAtWorldPosition(WorldMapCoordinate worldCoordinate, out StreamMapSample sample)
    {
        // The transformer returns null for world positions outside this map.
        PixelMapCoordinate? pixelCoordinate = coordinateTransformer.WorldToPixelCoordinate(
            worldCoordinate
        );

        // Off-map points yield false with a null sample and are never cached.
        if (pixelCoordinate is null)
        {
            sample = null;
            return false;
        }

        sample = SampleAtPoint(pixelCoordinate.Value);

        return true;
    }

    /// <summary>
    /// Gives the full terrain sample for one pixel and caches it, hit or miss. The layer is chosen
    /// in order bed, bank, valley from the alphas. Water height, bank points, flow direction and
    /// displacement all key off the nearest curve point, and the stream is kept next to the sample
    /// for callers.
    /// </summary>
    public StreamMapSampleWithStream<TCoordinate> SampleAtPoint(
        PixelMapCoordinate streamMapPixelCoordinate
    )
    {
        // On a cache hit the stored object is returned as is, so callers share one instance per
        // pixel.
        if (sampleCache.TryGetValue(streamMapPixelCoordinate, out StreamMapSampleWithStream<TCoordinate> cachedSample))
        {
            return cachedSample;
        }

        StreamMapBase<TCoordinate>? sampledStream = null;

        (float bedAlpha, float bankAlpha, float valleyAlpha) = MainStreamOfStreamSystem.SampleLayerAlphas(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z
        );

        // A pixel with any bed alpha is handled as bed even when its bank or valley alpha is
        // larger.
        if (bedAlpha > 0f)
        {
            sampledStream = FindStreamWithStrongestAlpha(
                streamMapPixelCoordinate,
                StreamLayerType.bed
            );
        }
        else if (bankAlpha > 0f)
        {
            sampledStream = FindStreamWithStrongestAlpha(
                streamMapPixelCoordinate,
                StreamLayerType.bank
            );
        }
        else if (valleyAlpha > 0f)
        {
            sampledStream = FindStreamWithStrongestAlpha(
                streamMapPixelCoordinate,
                StreamLayerType.valley
            );
        }

        // No stream influences this point
        if (sampledStream == null)
        {
            // Unaffected pixels are cached too, so later queries skip the alpha sampling.
            StreamMapSampleWithStream<TCoordinate> unaffectedSample = new StreamMapSampleWithStream<TCoordinate>(
                GetUnaffectedSample(streamMapPixelCoordinate), null
            );
            sampleCache.Set(streamMapPixelCoordinate, unaffectedSample);
            return unaffectedSample;
        }

        // This distance is passed to the nearest-point search, which uses it when picking the
        // curve point for water height.
        float minDistanceFromStreamCentre = sampledStream.CalculateDistanceFromValleyStart(
            streamMapPixelCoordinate
        );

        // nearestIdx drives width, influence, displacements, flow direction and the per-point
        // arrays; sampleNearestIdx, set below, is used only to place the water-height point.
        var (nearestIdx, distanceFromCurve) = sampledStream.FindNearestCurvePointForWaterHeight(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z,
            minDistanceFromStreamCentre
        );

        Vector2[] curvePoints = sampledStream.CurvePoints;
        int sampleNearestIdx = nearestIdx;

        // Use historical path index for bed sampling if available
        if (bedAlpha > 0f && sampledStream.BedHistoricalPathIndex != null)
        {
            // On bed pixels with a historical path layer, the water-height point is taken from the
            // historical curve recorded for this pixel instead of the current curve.
            float historicalPathIndexValue = sampledStream.BedHistoricalPathIndex.SamplePoint(
                (int)streamMapPixelCoordinate.X,
                (int)streamMapPixelCoordinate.Z
            );

            // The sampled value is scaled by ushort.MaxValue and truncated to get a path index;
            // for example 0.5 gives 32767.
            int historicalPathIndex = (int)(historicalPathIndexValue * ushort.MaxValue);
            curvePoints = sampledStream.GetCurvePointsForHistoricalPathIndex(historicalPathIndex);

            (sampleNearestIdx, _) = StreamMapBase<TCoordinate>.FindNearestCurvePointOnPath(
                curvePoints,
                streamMapPixelCoordinate.X,
                streamMapPixelCoordinate.Z
            );
        }

        // Moves the water-height point a configured number of points toward higher indices, the
        // end that CalculateFlowDirection treats as upstream, and clamps it to the last point.
        // With the nearest point at 48, an offset of 5 and 50 points, the result is 49.
        int waterIdx = Math.Min(
            sampleNearestIdx + WatershedsConfigAccess.WATER_FORWARD_OFFSET(sampledStream.StreamType),
            curvePoints.Length - 1
        );
        // Null when the chosen curve point converts to a world position off this map; the bank
        // search then returns nulls.
        WorldMapCoordinate? nearestPointOnCurveLineForWaterHeight =
            coordinateTransformer.PixelToWorldCoordinate(
                SmallStreamCoordinateTransformer.Vector2ToMapCoordinate(curvePoints[waterIdx])
            );

        // Passes the distance from the curve, so pixels farther from the centre line get a
        // slightly smaller width factor.
        float WidthFactor = GetStreamWidthFactor(
            sampledStream,
            nearestIdx,
            distanceFromCurve
        );

        // Computed before the height displacement because it supplies the layer and the two
        // influence modifiers that the displacement step uses.
        GetStreamInfluenceOnTerrain(
            streamMapPixelCoordinate,
            bedAlpha,
            bankAlpha,
            valleyAlpha,
            out float streamInfluenceOnTerrain,
            out StreamLayerType streamLayer,
            out double bankInfluenceModifier,
            out double bedInfluenceModifier,
            out float streamMouthFade
        );

        // Gets its own bed alpha from the main stream as well; sampledStream is used only for the
        // per-curve-point slope, envelope and sea-level arrays.
        CalculateHeightDisplacement(
            streamMapPixelCoordinate,
            sampledStream,
            bedAlpha,
            nearestIdx,
            streamLayer,
            bankInfluenceModifier,
            bedInfluenceModifier,
            streamMouthFade,
            out float regionBasedDisplacement,
            out float slopeBasedDisplacement,
            out float envelopeCarveDisplacement,
            out float totalHeightDisplacement,
            out float seaLevelFade
        );

        (WorldMapCoordinate? nearestLeftBankPoint, WorldMapCoordinate? nearestRightBankPoint) =
            FindNearestBankPoints(
                nearestPointOnCurveLineForWaterHeight,
                sampledStream
            );

        // A scaled direction vector at the nearest curve point, or null when one cannot be formed.
        WorldMapCoordinate? flowDirection = CalculateFlowDirection(
            sampledStream,
            nearestIdx
        );

        // Stays zero when the stream has no backfill array or the index falls outside it;
        // otherwise the stored boost fades out toward the mouth.
        float backfillWaterBoost = 0f;
        float[]? bfBoosts = sampledStream?.CurvePointBackfillBoosts;
        if (bfBoosts != null && nearestIdx >= 0 && nearestIdx < bfBoosts.Length)
        {
            backfillWaterBoost = bfBoosts[nearestIdx] * (1f - streamMouthFade);
        }

        // seaLevelFade is 1 unless the curve point's sea-level fade is below 1, in which case it
        // holds that value.
        StreamMapSample returnedSample = new StreamMapSample
        {
            worldCoordinate = new WorldMapCoordinate(
                (int)streamMapPixelCoordinate.X,
                (int)streamMapPixelCoordinate.Z
            ),
            streamLayer = streamLayer,
            nearestPointOnCurveLine = nearestPointOnCurveLineForWaterHeight,
            nearestLeftBankPoint = nearestLeftBankPoint,
            nearestRightBankPoint = nearestRightBankPoint,
            blockDistanceFromCentreStreamLine = distanceFromCurve,
            regionBasedDisplacement = regionBasedDisplacement,
            slopeBasedDisplacement = slopeBasedDisplacement,
            envelopeCarveDisplacement = envelopeCarveDisplacement,
            totalHeightDisplacement = totalHeightDisplacement,
            streamInfluenceOnTerrain = streamInfluenceOnTerrain,
            bedAlpha = bedAlpha,
            bankAlpha = bankAlpha,
            valleyAlpha = valleyAlpha,
            WidthFactor = WidthFactor,
            streamMouthFade = streamMouthFade,
            bankInfluenceModifier = (float)bankInfluenceModifier,
            bedInfluenceModifier = (float)bedInfluenceModifier,
            nearestCurvePointIndex = nearestIdx,
            seaLevelFade = seaLevelFade,
            maxSteepnessNearby = sampledStream?.GetMaxSteepnessNearCurvePoint(
                nearestIdx,
                WatershedsConfigAccess.RAPIDS_STEEPNESS_SEARCH_RADIUS(sampledStream.StreamType)
            ) ?? 0f,
            flowDirection = flowDirection,
            backfillWaterBoost = backfillWaterBoost,
        };
        StreamMapSampleWithStream<TCoordinate> result =
            new StreamMapSampleWithStream<TCoordinate>(returnedSample, sampledStream);
        // The full result is cached under the same pixel key that the lookup at the top of this
        // method uses.
        sampleCache.Set(streamMapPixelCoordinate, result);
        return result;
    }

    /// <summary>
    /// Gives 1 where the sum of the curve point's stored distance and the given offset is zero,
    /// falling linearly to 0 at the last entry of CurvePointDistancesToEnd. For example, 30 plus 10
    /// against a total of 200 gives 1 minus 0.2, which is 0.8.
    /// </summary>
    private static float GetStreamWidthFactor<TCoord>(
        StreamMapBase<TCoord> sampledStream,
        int nearestIdx,
        float minDistanceFromStreamCentre
    )
        where TCoord : IChunkCoordinate
    {
        float WidthFactor = 0f;
        if (
            sampledStream.CurvePointDistancesToEnd != null
            && sampledStream.CurvePointDistancesToEnd.Length > 0
        )
        {
            // Reads the array without a bounds check, so nearestIdx has to be a valid index into
            // it.
            float distanceFromSource =
                sampledStream.CurvePointDistancesToEnd[nearestIdx];
            float totalDistance =
                distanceFromSource + minDistanceFromStreamCentre;
            float totalStreamLength =
                sampledStream.CurvePointDistancesToEnd[
                    sampledStream.CurvePointDistancesToEnd.Length - 1
                ];

            // A total length of zero leaves the factor at 0 and avoids dividing by zero.
            if (totalStreamLength > 0f)
            {
                float widthFactor = 1f - (totalDistance / totalStreamLength);
                WidthFactor = Math.Clamp(widthFactor, 0f, 1f);
            }
        }

        return WidthFactor;
    }

    /// <summary>
    /// Works out the influence strength and layer for a pixel. The source-to-sea ratio sets
    /// interpolated bank and bed modifiers between the configured at-source and at-anchor
    /// influences, and the mouth fade reduces the result.
    /// </summary>
    private void GetStreamInfluenceOnTerrain(
        PixelMapCoordinate streamMapPixelCoordinate,
        float bedAlpha,
        float bankAlpha,
        float valleyAlpha,
        out float streamInfluenceOnTerrain,
        out StreamLayerType streamLayer,
        out double bankInfluenceModifier,
        out double bedInfluenceModifier,
        out float streamMouthFade
    )
    {
        // Calculate position-based influence modifiers, interpolated between source and anchor influence
        float sourceToSeaRatio = MainStreamOfStreamSystem.SamplePositionBetweenDrainAndSourceRatio(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z
        );

        // Bank and bed use the same ratio, so the two modifiers differ only when the end values
        // do.
        float bankInfluenceAtStreamPosition = sourceToSeaRatio;
        float bedInfluenceAtStreamPosition = sourceToSeaRatio;

        Watersheds.Config.StreamType type = MainStreamOfStreamSystem.StreamType;
        float atSource = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_AT_SOURCE(type);
        float atAnchor = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_AT_ANCHOR(type);

        float atSeaBank = atSource;
        // Linear interpolation: ratio 0 gives the at-source value and ratio 1 gives the at-anchor
        // value. With values 0.2 and 0.8, ratio 0.5 gives 0.5.
        bankInfluenceModifier =
            atSource + bankInfluenceAtStreamPosition * (atAnchor - atSource);
        bedInfluenceModifier =
            atSource + bedInfluenceAtStreamPosition * (atAnchor - atSource);

        // The clamp keeps both modifiers in 0 to 1 even when the ratio or the configured values
        // lie outside that range.
        bankInfluenceModifier = Math.Clamp(bankInfluenceModifier, 0.0, 1.0);
        bedInfluenceModifier = Math.Clamp(bedInfluenceModifier, 0.0, 1.0);

        // Calculate stream mouth fade for smooth blending
        streamMouthFade = BlendedStreamMouthFade.SamplePointBilinear(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z
        );
        float streamMouthReverseFade = 1.0f - streamMouthFade;

        // Determine which stream layer has highest opacity, or unaffected if all are 0
        if (bedAlpha > 0f)
        {
            // GameMath.Lerp gives a + (b - a) * t, so a bed alpha of 0.25 gives three quarters of
            // the bank modifier plus a quarter of the bed modifier.
            streamLayer = StreamLayerType.bed;
            // Ensure that the banks require some displacement to be present where the bed is fully opaque
            // The lerp means this value will be what the bed displacement is at 1, but interpolated wth bank at fractional values of bed
            float inputDisplacement = GameMath.Lerp(
                (float)bankInfluenceModifier,
                (float)bedInfluenceModifier,
                bedAlpha
            );
            streamInfluenceOnTerrain = inputDisplacement * streamMouthReverseFade;
        }
        else if (bankAlpha > 0f)
        {
            // Bank alpha 0 gives the at-source value and alpha 1 gives the full bank modifier.
            streamLayer = StreamLayerType.bank;
            // For banks: lerp from atSource to bankInfluenceModifier (reached if bank is fully opaque)
            float inputDisplacement = GameMath.Lerp(
                atSeaBank,
                (float)bankInfluenceModifier,
                bankAlpha
            );
            streamInfluenceOnTerrain = inputDisplacement * streamMouthReverseFade;
        }
        else if (valleyAlpha > 0f)
        {
            // Valley pixels get the at-source influence with no alpha weighting.
            streamLayer = StreamLayerType.valley;
            streamInfluenceOnTerrain = atSeaBank * streamMouthReverseFade;
        }
        else
        {
            // Not reached from SampleAtPoint, because that path already returns the unaffected
            // sample when every alpha is zero.
            streamLayer = StreamLayerType.unaffected;
            streamInfluenceOnTerrain = 0f;
        }
    }

    /// <summary>
    /// Adds four depths: the region-based depth from the layer alphas, and the slope,
    /// envelope-carve and pool depths, which apply only on bed pixels. Each fades toward the mouth.
    /// Where the curve point's sea-level fade is below 1, the region depth moves toward the plain
    /// valley depth and the bed-only terms shrink in proportion.
    /// </summary>
    private void CalculateHeightDisplacement(
        PixelMapCoordinate streamMapPixelCoordinate,
        StreamMapBase<TCoordinate> sampledStream,
        float bedAlpha,
        int nearestIdx,
        StreamLayerType streamLayer,
        double bankInfluenceModifier,
        double bedInfluenceModifier,
        float streamMouthFade,
        out float regionBasedDisplacement,
        out float slopeBasedDisplacement,
        out float envelopeCarveDisplacement,
        out float totalHeightDisplacement,
        out float seaLevelFade
    )
    {
        // Region-based displacement from GetHeightDisplacement
        regionBasedDisplacement = (float)GetHeightDisplacement(
            streamMapPixelCoordinate,
            MainStreamOfStreamSystem,
            streamMouthFade,
            (float)bedInfluenceModifier,
            (float)bankInfluenceModifier,
            MainStreamOfStreamSystem.StreamType
        );

        // Slope-based displacement: from carved bed slope, weighted by bed alpha
        slopeBasedDisplacement = 0f;
        // Slope depth comes from the smoothed per-point array, scaled by bed alpha and the reverse
        // mouth fade; a missing array or an index out of range leaves it at 0.
        if (streamLayer == StreamLayerType.bed)
        {
            if (
                sampledStream?.CurvePointSmoothedSlopeDisplacements != null
                && nearestIdx >= 0
                && nearestIdx < sampledStream.CurvePointSmoothedSlopeDisplacements.Length
            )
            {
                slopeBasedDisplacement =
                    sampledStream.CurvePointSmoothedSlopeDisplacements[nearestIdx]
                    * bedAlpha
                    * (1f - streamMouthFade);
            }
        }

        // Envelope carve subtraction, additional to slope and region-based depth at each location
        envelopeCarveDisplacement = 0f;
        if (streamLayer == StreamLayerType.bed)
        {
            if (
                sampledStream?.CurvePointEnvelopeCarves != null
                && nearestIdx >= 0
                && nearestIdx < sampledStream.CurvePointEnvelopeCarves.Length
            )
            {
                // Extra upstream bias (edge tent) for carve subtraction when the surface
                // has not been carved yet. Ramps to 0 as bedAlpha rises.
                float carveShiftExtra =
                    WatershedsConfigAccess.ENVELOPE_CARVE_EDGE_DELAY(sampledStream.StreamType)
                    * (1f - bedAlpha);
                // carveShiftExtra is the configured edge delay at bed alpha 0 and zero at alpha 1.
                // The carve is read that much farther upstream along the curve.
                float envelopeCarve = sampledStream.SampleEnvelopeCarveShiftedUpstream(
                    nearestIdx,
                    carveShiftExtra
                );
                envelopeCarveDisplacement = envelopeCarve
                    * bedAlpha
                    * (1f - streamMouthFade);
            }
        }

        // Pool depth from overdepth stamping — extra subtraction in deep valleys
        float poolDepthDisplacement = 0f;
        if (streamLayer == StreamLayerType.bed)
        {
            float streamMouthReverseFade = 1f - streamMouthFade;
            // The bed alpha is read again from the main stream so the pool depth can be weighted
            // by it.
            float layerAlpha = MainStreamOfStreamSystem.SampleBedAlpha(
                streamMapPixelCoordinate.X,
                streamMapPixelCoordinate.Z
            );
            if (layerAlpha > 0f)
            {
                float poolDepth = MainStreamOfStreamSystem.SamplePoolDepthAtPixel(
                    streamMapPixelCoordinate.X,
                    streamMapPixelCoordinate.Z,
                    layerAlpha
                );
                // Max against the starting 0 keeps a negative pool sample from raising the ground.
                poolDepthDisplacement = Math.Max(poolDepthDisplacement, poolDepth);
            }
            // Only after the mouth fade is applied does the pool depth join the other bed terms.
            poolDepthDisplacement *= streamMouthReverseFade;
        }

        // Sea-level converge: where the curve point's sea-level fade is below 1,
        // blend the region-based displacement towards the plain valley displacement
        // and scale the bed-specific displacements down.
        seaLevelFade = 1f;
        float[]? fades = sampledStream?.CurvePointSeaLevelFades;
        if (fades != null && nearestIdx >= 0 && nearestIdx < fades.Length)
        {
            // The fade is taken from the nearest curve point, so every pixel around that point
            // gets the same value.
            seaLevelFade = fades[nearestIdx];
        }

        // A fade of 1 skips this block and all four terms stay as computed.
        if (seaLevelFade < 1f)
        {
            float flatDisplacement = CalculateValleyDisplacement(
                streamMapPixelCoordinate, streamMouthFade
            );
            // At fade 0 the region term equals the flat valley depth and the bed-only terms fall
            // to 0; at 0.5 each lies halfway.
            regionBasedDisplacement = GameMath.Lerp(
                flatDisplacement, regionBasedDisplacement, seaLevelFade
            );
            slopeBasedDisplacement *= seaLevelFade;
            envelopeCarveDisplacement *= seaLevelFade;
            poolDepthDisplacement *= seaLevelFade;
        }

        // Combine region-based with slope-based and envelope carve
        totalHeightDisplacement = regionBasedDisplacement + slopeBasedDisplacement + envelopeCarveDisplacement + poolDepthDisplacement;
    }

    /// <summary>
    /// Valley depth from the source-to-sea ratio alone, ignoring layer alphas: the configured
    /// maximum times the ratio raised to 0.65, then times the reverse mouth fade. For example, a
    /// ratio of 0.3 gives about 0.457 of the maximum.
    /// </summary>
    private float CalculateValleyDisplacement(
        PixelMapCoordinate streamMapPixelCoordinate, float streamMouthFade)
    {
        float maxValleyDepth = WatershedsConfigAccess.STREAMVALLEY_MAXIMUM_DEPTH(
            MainStreamOfStreamSystem.StreamType);
        double sourceToSeaRatio = MainStreamOfStreamSystem.SamplePositionBetweenDrainAndSourceRatio(
            streamMapPixelCoordinate.X, streamMapPixelCoordinate.Z);
        // A ratio below 0 gives NaN from Math.Pow, and the clamp that follows does not change NaN.
        double depthFactor = Math.Pow(sourceToSeaRatio, 0.65);
        depthFactor = Math.Clamp(depthFactor, 0.0, 1.0);
        float streamMouthReverseFade = 1.0f - streamMouthFade;
        return (float)(maxValleyDepth * depthFactor * streamMouthReverseFade);
    }

    /// <summary>
    /// Region-based depth from the map's own layer alphas. Each layer depth is interpolated between
    /// the configured maxima by alpha and weighted by a position factor. The deeper of the active
    /// layer and the valley is returned, and all alphas must lie in 0 to 1.
    /// </summary>
    private static double GetHeightDisplacement(
        PixelMapCoordinate streamMapPixelCoordinate,
        StreamMapBase<TCoordinate> map,
        float streamMouthFade,
        float bedInfluenceModifier,
        float bankInfluenceModifier,
        Watersheds.Config.StreamType streamType
    )
    {
        float maxBedDepth = WatershedsConfigAccess.STREAMBED_MAXIMUM_DEPTH(streamType);
        float maxBankDepth = WatershedsConfigAccess.STREAMBANK_MAXIMUM_DEPTH(streamType);
        float maxValleyDepth = WatershedsConfigAccess.STREAMVALLEY_MAXIMUM_DEPTH(streamType);

        double sourceToSeaRatio = map.SamplePositionBetweenDrainAndSourceRatio(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z
        );

        (float bedAlpha, float bankAlpha, float valleyAlpha) = map.SampleLayerAlphas(
            streamMapPixelCoordinate.X,
            streamMapPixelCoordinate.Z
        );

        const float atAnchor = 0.5f;
        // The ratio is raised by 0.5 and capped, so bed and bank keep at least half their position
        // factor even at ratio 0. Ratio 0.3 gives 0.8, which after the power of 0.85 is about
        // 0.83, before the influence modifier.
        double depthFactorBed = Math.Clamp(sourceToSeaRatio + atAnchor, 0.0, 1.0);
        double depthFactorBank = Math.Clamp(sourceToSeaRatio + atAnchor, 0.0, 1.0);
        double depthFactorValley = sourceToSeaRatio;

        // Apply position-based modifiers (bed and bank get different values, valley doesn't use bank)
        depthFactorBed = Math.Pow(depthFactorBed, 0.85) * bedInfluenceModifier;
        // Unlike bed and bank, the valley factor has no offset and no modifier, so it falls to 0
        // at ratio 0.
        depthFactorBank = Math.Pow(depthFactorBank, 0.85) * bankInfluenceModifier;
        depthFactorValley = Math.Pow(depthFactorValley, 0.65);

        // Clamp final values
        depthFactorBed = Math.Clamp(depthFactorBed, 0.0, 1.0);
        depthFactorBank = Math.Clamp(depthFactorBank, 0.0, 1.0);
        depthFactorValley = Math.Clamp(depthFactorValley, 0.0, 1.0);

        // Runs after the depth factors are computed, but before any depth uses the alphas, so an
        // out-of-range alpha throws instead of giving a depth.
        if (
            bedAlpha < 0.0f
            || bedAlpha > 1.0f
            || bankAlpha < 0.0f
            || bankAlpha > 1.0f
            || valleyAlpha < 0.0f
            || valleyAlpha > 1.0f
        )
        {
            throw new ArgumentException(
                $"Opacity values must be between 0 and 1. Got bed: {bedAlpha}, bank: {bankAlpha}, valley: {valleyAlpha}"
            );
        }

        double finalDisplacement = 0;
        float streamMouthReverseFade = 1.0f - streamMouthFade;

        // Bed depth goes from the bank maximum at alpha 0 to the bed maximum at alpha 1. Bank
        // depth goes from the valley maximum to the bank maximum in the same way.
        float bedDepth = GameMath.Lerp(maxBankDepth, maxBedDepth, bedAlpha);
        float bankDepth = GameMath.Lerp(
            maxValleyDepth,
            maxBankDepth,
            bankAlpha
        );
        float valleyDepth = maxValleyDepth * valleyAlpha;

        // Taking the max with the valley term keeps an edge pixel of the bed or bank from ending
        // up shallower than the valley it lies in. A pixel with every alpha at zero keeps 0.
        if (bedAlpha > 0f && bedAlpha <= 1.0f)
        {
            finalDisplacement = Math.Max(
                bedDepth * depthFactorBed * streamMouthReverseFade,
                valleyDepth * depthFactorValley * streamMouthReverseFade
            );
        }
        else if (bedAlpha == 0f && bankAlpha > 0f)
        {
            finalDisplacement = Math.Max(
                bankDepth * depthFactorBank * streamMouthReverseFade,
                valleyDepth * depthFactorValley * streamMouthReverseFade
            );
        }
        else if (bedAlpha == 0f && bankAlpha == 0f && valleyAlpha > 0f)
        {
            finalDisplacement = valleyDepth * depthFactorValley * streamMouthReverseFade;
        }

        return finalDisplacement;
    }

    /// <summary>
    /// Bank points for a given curve index. A null stream or an index out of range returns two
    /// nulls; otherwise the search is the same as for samples, and it shares the bank cache.
    /// </summary>
    public (WorldMapCoordinate? leftBank, WorldMapCoordinate? rightBank) GetBankPointsForCurveIndex(
        int curvePointIndex,
        StreamMapBase<TCoordinate>? sampledStream
    )
    {
        // CurvePoints.Length is read here, so CurvePoints has to be set whenever a stream is
        // passed in.
        if (
            sampledStream == null
            || curvePointIndex < 0
            || curvePointIndex >= sampledStream.CurvePoints.Length
        )
        {
            return (null, null);
        }

        Vector2 curvePointPixel = sampledStream.CurvePoints[curvePointIndex];
        WorldMapCoordinate? curvePointWorld = coordinateTransformer.PixelToWorldCoordinate(
            SmallStreamCoordinateTransformer.Vector2ToMapCoordinate(curvePointPixel)
        );

        return FindNearestBankPoints(curvePointWorld, sampledStream);
    }

    /// <summary>
    /// Finds the nearest pixel off the bed on each side of the stream, around a curve point. A ring
    /// search runs outward from the point's pixel and sorts candidates by side, using the
    /// perpendiculars to the local stream direction. The result, including missing sides, is cached
    /// under the curve point's world position.
    /// </summary>
    private (WorldMapCoordinate? leftBank, WorldMapCoordinate? rightBank) FindNearestBankPoints(
        WorldMapCoordinate? nearestPointOnCurveLineForWaterHeight,
        StreamMapBase<TCoordinate>? sampledStream
    )
    {
        if (nearestPointOnCurveLineForWaterHeight is null)
            return (null, null);

        // A cache hit skips both the nearest-point search and the ring scan.
        if (bankPointsCache.TryGetValue(nearestPointOnCurveLineForWaterHeight.Value, out var cached))
        {
            return cached;
        }

        PixelMapCoordinate? pixelCenter =
            coordinateTransformer.WorldToPixelCoordinate(nearestPointOnCurveLineForWaterHeight.Value);
        if (pixelCenter is null)
            return (null, null);

        // Get stream direction for this curve point
        (int curveIdx, _) = sampledStream.FindNearestCurvePoint(
            pixelCenter.Value.X,
            pixelCenter.Value.Z
        );
        Vector2[] curvePoints = sampledStream.CurvePoints;

        // Get direction vector (blockwise)
        Vector2 streamDirection;
        // The direction points toward lower indices, the end that CalculateFlowDirection treats as
        // downstream. The first point uses the segment to point 1, and a one-point curve falls
        // back to a fixed direction.
        if (curveIdx > 0)
        {
            // Use direction from previous point
            streamDirection = Vector2.Normalize(
                curvePoints[curveIdx - 1] - curvePoints[curveIdx]
            );
        }
        else if (curveIdx < curvePoints.Length - 1)
        {
            // Use direction to next point
            streamDirection = Vector2.Normalize(
                curvePoints[curveIdx] - curvePoints[curveIdx + 1]
            );
        }
        else
        {
            // Single point, arbitrary direction
            streamDirection = new Vector2(0, -1);
        }

        // Calculate perpendicular directions (left and right of stream)
        Vector2 leftBankDirection = new Vector2(-streamDirection.Y, streamDirection.X);
        // The two perpendiculars are opposites, (-y, x) and (y, -x). A candidate exactly on the
        // stream axis has a dot product of 0 with both and is never assigned to either side.
        Vector2 rightBankDirection = new Vector2(streamDirection.Y, -streamDirection.X);

        // Ring-search: expand outward one step at a time from the stream centre
        const int MAX_RING = 100;

        WorldMapCoordinate? leftBankPointInWorldCoords = null;
        WorldMapCoordinate? rightBankPointInWorldCoords = null;
        float leftBestDist = float.MaxValue;
        float rightBestDist = float.MaxValue;

        for (int ring = 1; ring <= MAX_RING; ring++)
        {
            // Step count grows with the ring's circumference but never drops below 8. Ring 1 gives
            // 8 steps and ring 10 gives 31, from a truncated circumference of 62 halved.
            int circumference = (int)(2 * Math.PI * ring);
            int steps = Math.Max(8, circumference / 2);

            for (int i = 0; i < steps; i++)
            {
                float angle = (float)(2 * Math.PI * i / steps);
                int checkX = (int)pixelCenter.Value.X + (int)(ring * Math.Cos(angle));
                int checkZ = (int)pixelCenter.Value.Z + (int)(ring * Math.Sin(angle));

                // Candidates outside the map's pixel grid are skipped, so points near the edge may
                // find only one side or none.
                if (checkX < 0 || checkX >= widthPixels || checkZ < 0 || checkZ >= heightPixels)
                    continue;

                float bedAlphaAtPoint = MainStreamOfStreamSystem.SampleBedAlpha(checkX, checkZ);
                // Bed alpha up to 0.1 still counts as outside the bed, so a bank point can lie on
                // the bed's faint edge.
                if (bedAlphaAtPoint > 0.1f)
                    continue;

                Vector2 offsetFromCenter = new Vector2(
                    checkX - pixelCenter.Value.X,
                    checkZ - pixelCenter.Value.Z
                );

                float dotLeft = Vector2.Dot(offsetFromCenter, leftBankDirection);
                float dotRight = Vector2.Dot(offsetFromCenter, rightBankDirection);
                float distProj = offsetFromCenter.Length();

                // Only a nearer candidate replaces the stored one. Truncated ring offsets are not
                // exactly equal to the ring radius, so a later ring can still improve a side.
                if (dotLeft > 0f && (dotRight <= 0f || dotLeft > dotRight) && distProj < leftBestDist)
                {
                    var bankWorldCoord = coordinateTransformer.PixelToWorldCoordinate(
                        new PixelMapCoordinate(checkX, checkZ)
                    );
                    if (bankWorldCoord is null)
                        continue;
                    leftBankPointInWorldCoords = bankWorldCoord.Value;
                    leftBestDist = distProj;
                }
                else if (dotRight > 0f && distProj < rightBestDist)
                {
                    var bankWorldCoord = coordinateTransformer.PixelToWorldCoordinate(
                        new PixelMapCoordinate(checkX, checkZ)
                    );
                    if (bankWorldCoord is null)
                        continue;
                    rightBankPointInWorldCoords = bankWorldCoord.Value;
                    rightBestDist = distProj;
                }
            }

            // At least 11 rings are always scanned. The search stops once both sides are found,
            // and otherwise ends after ring 100 with whatever it found.
            if (leftBankPointInWorldCoords is not null && rightBankPointInWorldCoords is not null && ring > 10)
                break;
        }

        var result = (leftBankPointInWorldCoords, rightBankPointInWorldCoords);
        // Results with a null side are cached as well, so a failed search is not repeated for this
        // curve point.
        bankPointsCache.Set(nearestPointOnCurveLineForWaterHeight.Value, result);
        return result;
    }

    /// <summary>
    /// Direction of flow near a curve point: a vector from a point a configured number of indices
    /// higher to one a configured number lower, both clamped to the curve, then scaled to length
    /// 1000 with integer parts. For example, dx 3 and dz 4 give (600, 800).
    /// </summary>
    private WorldMapCoordinate? CalculateFlowDirection(StreamMapBase<TCoordinate> stream, int currentIndex)
    {
        if (stream == null || currentIndex < 0 || currentIndex >= stream.CurvePoints.Length)
        {
            return null;
        }
        int downstreamOffset = WatershedsConfigAccess.STREAM_WATER_PUSH_DOWNSTREAM_SAMPLE_DISTANCE(stream.StreamType);
        int upstreamOffset = WatershedsConfigAccess.STREAM_WATER_PUSH_UPSTREAM_SAMPLE_DISTANCE(stream.StreamType);

        // Sample upstream point
        int upstreamIndex = Math.Min(currentIndex + upstreamOffset, stream.CurvePoints.Length - 1);
        // Higher indices are treated as upstream, so the vector points toward index 0.
        Vector2 upstreamPoint = stream.CurvePoints[upstreamIndex];

        // Sample downstream point
        int downstreamIndex = Math.Max(0, currentIndex - downstreamOffset);
        Vector2 downstreamPoint = stream.CurvePoints[downstreamIndex];

        // Convert to world coordinates
        WorldMapCoordinate? upstreamWorld = coordinateTransformer.PixelToWorldCoordinate(
            new PixelMapCoordinate((int)upstreamPoint.X, (int)upstreamPoint.Y)
        );
        WorldMapCoordinate? downstreamWorld = coordinateTransformer.PixelToWorldCoordinate(
            new PixelMapCoordinate((int)downstreamPoint.X, (int)downstreamPoint.Y)
        );

        if (!upstreamWorld.HasValue || !downstreamWorld.HasValue)
        {
            return null;
        }

        // Calculate direction vector (pointing downstream)
        WorldMapCoordinate upstream = upstreamWorld.Value;
        WorldMapCoordinate downstream = downstreamWorld.Value;
        int dx = downstream.X - upstream.X;
        int dz = downstream.Z - upstream.Z;

        // Normalize and scale to a length of 1000
        float length = (float)Math.Sqrt(dx * dx + dz * dz);
        // When both clamped indices land on the same spot, as on a one-point curve, the length is
        // 0 and null is returned.
        if (length > 0.001f)
        {
            int normalizedX = (int)((dx / length) * 1000);
            int normalizedZ = (int)((dz / length) * 1000);
            return new WorldMapCoordinate(normalizedX, normalizedZ);
        }

        return null;
    }

    /// <summary>
    /// Releases the sample caches and the main stream map.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes repeated calls do nothing. Both caches are cleared and the owned
    /// main stream map is disposed only on the explicit path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                sampleCache?.Clear();
                bankPointsCache?.Clear();
                MainStreamOfStreamSystem?.Dispose();
            }
            _disposed = true;
        }
    }

    //  =================================================================================================
    // Debug methods for visualising objects for debugging outputs
    //  =================================================================================================

    /// <summary>
    /// Blends two colors using alpha compositing
    /// </summary>
    private static Color BlendColors(Color background, Color foreground, float foregroundAlpha)
    {
        // Standard alpha compositing of a foreground with a given alpha over a background that has
        // its own alpha.
        float bgAlpha = background.A / 255.0f;
        float fgAlpha = foregroundAlpha;

        // Over a fully transparent background the result takes the foreground colour at the
        // foreground alpha. At 0.5 over opaque white, the result is opaque, with each channel
        // halfway between the foreground and 255.
        float outAlpha = fgAlpha + bgAlpha * (1.0f - fgAlpha);
        // Both alphas being zero would divide by zero below, so fully transparent is returned
        // instead.
        if (outAlpha == 0)
            return Color.Transparent;

        int outR = (int)(
            (foreground.R * fgAlpha + background.R * bgAlpha * (1.0f - fgAlpha)) / outAlpha
        );
        int outG = (int)(
            (foreground.G * fgAlpha + background.G * bgAlpha * (1.0f - fgAlpha)) / outAlpha
        );
        int outB = (int)(
            (foreground.B * fgAlpha + background.B * bgAlpha * (1.0f - fgAlpha)) / outAlpha
        );
        int outA = (int)(outAlpha * 255.0f);

        return Color.FromArgb(outA, outR, outG, outB);
    }

    /// <summary>
    /// Draws a debug picture of the stream layers. Valley, bank, bed and mouth fade are blended per
    /// pixel in that order, so later layers cover earlier ones. The coastal drain tint goes in
    /// next, and vector overlays are drawn last so they stay on top of the pixels.
    /// </summary>
    public Bitmap RenderToImage()
    {
        // Create a new bitmap with the dimensions of the map
        Bitmap bitmap = new Bitmap(widthPixels, heightPixels);

        // Fill the background with transparent
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
        }

        PixelMapCoordinate minPoint = new(0f, 0f);
        PixelMapCoordinate maxPoint = new(widthPixels, heightPixels);

        // Composition is done in a colour array and copied into the bitmap afterwards, so
        // BlendColors reads the colour built up so far rather than the bitmap.
        Color[,] pixelBuffer = new Color[widthPixels, heightPixels];
        for (int z = 0; z < heightPixels; z++)
        {
            for (int x = 0; x < widthPixels; x++)
            {
                pixelBuffer[x, z] = Color.Transparent;
            }
        }

        Color imageStreamValleyColor = Color.FromArgb(255, 34, 139, 34);
        Color imageStreamBankColor = Color.FromArgb(255, 238, 232, 170);
        Color imageStreamBedColor = Color.FromArgb(255, 0, 0, 128);
        Color imageStreamMouthColor = Color.Black;

        int rowMin = (int)minPoint.Z;
        int rowMax = (int)maxPoint.Z;
        // Rows are processed in bands of 256 so that the main stream's decompressed layer caches
        // can be trimmed after each band.
        const int tileSize = 256;
        for (
            int tileRowStart = rowMin;
            tileRowStart < rowMax;
            tileRowStart += tileSize
        )
        {
            int tileRowEnd = Math.Min(tileRowStart + tileSize, rowMax);
            for (int z = tileRowStart; z < tileRowEnd; z++)
            {
                int colMin = (int)minPoint.X;
                int colMax = (int)maxPoint.X;

                for (int x = colMin; x < colMax; x++)
                {
                    (float bedAlpha, float bankAlpha, float valleyAlpha) = MainStreamOfStreamSystem.SampleLayerAlphas(
                        x,
                        z
                    );

                    if (valleyAlpha > 0f)
                    {
                        pixelBuffer[x, z] = BlendColors(
                            pixelBuffer[x, z],
                            imageStreamValleyColor,
                            valleyAlpha
                        );
                    }

                    if (bankAlpha > 0f)
                    {
                        pixelBuffer[x, z] = BlendColors(
                            pixelBuffer[x, z],
                            imageStreamBankColor,
                            bankAlpha
                        );
                    }

                    if (bedAlpha > 0f)
                    {
                        pixelBuffer[x, z] = BlendColors(
                            pixelBuffer[x, z],
                            imageStreamBedColor,
                            bedAlpha
                        );
                    }

                    // The mouth fade is drawn last, so near the mouth it darkens whatever the
                    // layers produced.
                    float streamMouthFade = BlendedStreamMouthFade.SamplePointBilinear(x, z);

                    if (streamMouthFade > 0f)
                    {
                        pixelBuffer[x, z] = BlendColors(
                            pixelBuffer[x, z],
                            imageStreamMouthColor,
                            streamMouthFade
                        );
                    }
                }
            }

            // Trimming after each band bounds how much decompressed layer data is held while a
            // large map is rendered.
            MainStreamOfStreamSystem.TrimDecompressedLayerCaches();
        }

        // The drain tint runs on the colour array before the copy into the bitmap; the outline and
        // coastline need Graphics, so they come after.
        DrawCoastalDrainArea(pixelBuffer);

        // Set the pixels in the bitmap
        for (int z = 0; z < heightPixels; z++)
        {
            for (int x = 0; x < widthPixels; x++)
            {
                bitmap.SetPixel(x, z, pixelBuffer[x, z]);
            }
        }

        // Drawn after SetPixel so these lines are not overwritten by the copied colours.
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            DrawCoastalDrainWanderRadius(g);
            DrawDrainCoastline(g);
            MainStreamOfStreamSystem.DebugMapDrawChunkPoints(g, Color.Red, Color.Black);
        }
        return bitmap;
    }

    /// <summary>
    /// Works out the circle the coastal mouth can migrate within, centred on curve point 0. The
    /// radius is the configured braided or meandering migrate distance in blocks, converted to
    /// pixels. For example, 64 blocks at 4 block columns per pixel give 16 pixels.
    /// </summary>
    private bool TryGetCoastalDrainArea(out Vector2 mouthPixel, out float radiusPixels)
    {
        mouthPixel = Vector2.Zero;
        radiusPixels = 0f;

        // No circle when the main stream does not allow mouth migration or has no curve points.
        if (
            !MainStreamOfStreamSystem.AllowsMouthDrainMigration
            || MainStreamOfStreamSystem.CurvePoints == null
            || MainStreamOfStreamSystem.CurvePoints.Length == 0
        )
        {
            return false;
        }

        float migrateBlocks;
        if (MainStreamOfStreamSystem.BraidedStreamEnabled)
        {
            migrateBlocks = WatershedsConfigAccess.BRAIDED_DRAIN_MIGRATE_RADIUS;
        }
        else
        {
            migrateBlocks = WatershedsConfigAccess.MEANDERING_DRAIN_MIGRATE_RADIUS;
        }

        if (migrateBlocks <= 0f)
        {
            return false;
        }

        mouthPixel = MainStreamOfStreamSystem.CurvePoints[0];
        // Circles of half a pixel or less are reported as absent, since they would not show in the
        // image.
        radiusPixels = migrateBlocks / coordinateTransformer.BlockColumnsPerPixel;
        return radiusPixels > 0.5f;
    }

    /// <summary>
    /// Tints pixels inside the migration circle where the post-erosion surface lies below sea
    /// level. Deeper water gets a stronger tint.
    /// </summary>
    private void DrawCoastalDrainArea(Color[,] pixelBuffer)
    {
        if (!TryGetCoastalDrainArea(out Vector2 mouthPixel, out float radiusPixels))
        {
            return;
        }

        var terrain = WatershedsMod.Instance?.watershedsGenTerra;
        if (terrain == null)
        {
            return;
        }

        int seaLevel = WatershedsMod.SeaLevel;
        float radiusSq = radiusPixels * radiusPixels;
        // The circle's bounding box is clipped to the map, so a mouth near an edge is tinted only
        // on the part inside the image.
        int minX = Math.Max(0, (int)(mouthPixel.X - radiusPixels));
        int maxX = Math.Min(widthPixels - 1, (int)(mouthPixel.X + radiusPixels));
        int minZ = Math.Max(0, (int)(mouthPixel.Y - radiusPixels));
        int maxZ = Math.Min(heightPixels - 1, (int)(mouthPixel.Y + radiusPixels));

        Color drainOverlayColor = Color.FromArgb(255, 220, 0, 0);

        for (int z = minZ; z <= maxZ; z++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dx = x - mouthPixel.X;
                float dz = z - mouthPixel.Y;
                // The squared-distance test keeps the tint to the circle rather than its bounding
                // box.
                if (dx * dx + dz * dz > radiusSq)
                {
                    continue;
                }

                WorldMapCoordinate? surfaceWorld =
                    coordinateTransformer.PixelToWorldCoordinate(new PixelMapCoordinate(x, z));
                if (surfaceWorld == null)
                {
                    continue;
                }

                // Positive depth means the surface is below sea level; pixels at or above it keep
                // their colour.
                float depth = seaLevel - terrain.GetPostErosionBlockColumnHeight(surfaceWorld.Value, 0f);
                if (depth <= 0f)
                {
                    continue;
                }

                // Depth over 24 is clamped to 0.15 to 0.85 and then quartered, so the alpha stays
                // between 0.0375 and 0.2125. A depth of 12 gives 0.125.
                float overlayAlpha = Math.Clamp(depth / 24f, 0.15f, 0.85f) * 0.25f;
                pixelBuffer[x, z] = BlendColors(pixelBuffer[x, z], drainOverlayColor, overlayAlpha);
            }
        }
    }

    /// <summary>
    /// Outline of where coastal mouth migration can relocate the first curve point
    /// (drawn after layer blending so it stays visible).
    /// </summary>
    private void DrawCoastalDrainWanderRadius(Graphics g)
    {
        if (!TryGetCoastalDrainArea(out Vector2 mouthPixel, out float radiusPixels))
        {
            return;
        }

        // Only the outline of the same circle that DrawCoastalDrainArea tints is drawn, with no
        // fill.
        using var pen = new Pen(Color.FromArgb(200, 255, 70, 70), 1f);
        g.DrawEllipse(
            pen,
            mouthPixel.X - radiusPixels,
            mouthPixel.Y - radiusPixels,
            radiusPixels * 2f,
            radiusPixels * 2f
        );
    }

    /// <summary>
    /// Draws the main stream's debug coastline as a polyline in image pixel coordinates.
    /// </summary>
    private void DrawDrainCoastline(Graphics g)
    {
        CoastlinePolyline? coastline = MainStreamOfStreamSystem?.GetDebugDrainCoastline();
        IReadOnlyList<Vector2>? points = coastline?.Points;
        // DrawLines needs at least two points, so a missing or one-point coastline draws nothing.
        if (points == null || points.Count < 2)
        {
            return;
        }

        PointF[] pointF = new PointF[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            pointF[i] = new PointF(points[i].X, points[i].Y);
        }

        using var pen = new Pen(Color.FromArgb(255, 220, 20, 20), 2f);
        g.DrawLines(pen, pointF);
    }

}
