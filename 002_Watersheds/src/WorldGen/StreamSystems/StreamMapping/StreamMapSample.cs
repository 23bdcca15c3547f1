/*
 * Holds one stream map sample: the values computed for a single world position, which later shape
 * terrain while chunks are filled. Its fields are public and mutable, so they can be filled step
 * by step. Nullable coordinates mark values that may be absent. Being a record, two samples are
 * equal when every field matches.
 */
using System.IO;
using System.Numerics;
using Vintagestory.API.MathTools;
using Watersheds.WorldGen.Coordinates;
using Watersheds.Config;
using Microsoft.Extensions.Options;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.API.Datastructures;
using System.IO.Compression;
using Microsoft.Extensions.Caching.Memory;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

/// <summary>
/// A single stream map sample at a world coordinate.
/// </summary>
#nullable disable
public record StreamMapSample
{
    // Basic information
    public WorldMapCoordinate worldCoordinate;
    /// <summary>
    /// The layer the sample was taken from.
    /// </summary>
    public StreamLayerType streamLayer;

    /// <summary>
    /// Nearest point on the stream's centreline; null when no point was found.
    /// </summary>
    public WorldMapCoordinate? nearestPointOnCurveLine;
    // Closest points on left and right streambank boundaries for envelope carving
    public WorldMapCoordinate? nearestLeftBankPoint;
    public WorldMapCoordinate? nearestRightBankPoint;

    /// <summary>Distance to the centre stream line in blocks.</summary>
    public float blockDistanceFromCentreStreamLine;

    /// <summary>
    /// Separate displacement components; totalHeightDisplacement is stored in its own field rather
    /// than computed here.
    /// </summary>
    public float regionBasedDisplacement;
    public float slopeBasedDisplacement;
    public float envelopeCarveDisplacement;
    /// <summary>Total height displacement.</summary>
    public float totalHeightDisplacement;

    /// <summary>0..1 overall influence of this streammap sample on terrain during population of the chunk.</summary>
    public float streamInfluenceOnTerrain;

    /// <summary>Envelope carve tapering.</summary>
    public float bedAlpha;
    /// <summary>Envelope carve tapering.</summary>
    public float bankAlpha;
    /// <summary>Envelope carve tapering.</summary>
    public float valleyAlpha;
    /// <summary>
    /// Stored as given; nothing in this type derives or limits it.
    /// </summary>
    public float WidthFactor;
    /// <summary>Stream displacement fade at the stream mouth.</summary>
    public float streamMouthFade;
    /// <summary>Envelope carve height override modifier</summary>
    public float bedInfluenceModifier;
    /// <summary>Envelope carve height override modifier</summary>
    public float bankInfluenceModifier;
    /// <summary>
    /// Plain int, so it defaults to 0 when no nearest point is set.
    /// </summary>
    public int nearestCurvePointIndex;
    /// <summary>Envelope carve fade at mouth / sea level</summary>
    public float seaLevelFade;
    /// <summary>
    /// Stored as a plain float with no range limit here.
    /// </summary>
    public float maxSteepnessNearby;
    /// <summary>Flow direction of the stream, or null when unknown.</summary>
    public WorldMapCoordinate? flowDirection;

    /// <summary>Stream type of the centreline this sample belongs to.</summary>
    public StreamType streamType;

    /// <summary>Backfill water boost; 0 when not set.</summary>
    public float backfillWaterBoost;
}
