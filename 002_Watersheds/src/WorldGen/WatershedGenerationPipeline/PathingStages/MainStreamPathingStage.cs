/*
 * Grows one stream's main channel upstream by a single chunk per call, working at one chunk scale
 * that subclasses supply through the abstract hooks. PathMainStream takes the current top of the
 * main stream and builds or reads a cached list of cardinal neighbours that pass IsValidFlow. It
 * drops those ruled out by iteration caps, parent and grandparent avoidance, or folding back onto
 * the stream, then scores the rest by flow and direction with an optional beam-searched lookahead.
 * Worker threads drain a shared queue of (x, z, iteration) items, and each success enqueues the
 * four neighbours one iteration lower. The path-score and parent-cell caches last for the life of
 * this instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;
using Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages;

/// <summary>
/// Subclasses bind the coordinate, chunk, pathing-data and stream types and supply every storage
/// and stage lookup. Everything else here only combines those hooks.
/// </summary>
public abstract class MainStreamPathingStage<TCoordinate, TChunk, TPathingData, TStreamSystem, TStreamSection>
    where TCoordinate : struct, IChunkCoordinate
    where TChunk : WatershedChunk
    where TPathingData : class
    where TStreamSection : class
{
    /// <summary>
    /// Every storage lookup goes through this, so it must be assigned before any method that
    /// touches chunks or caches is called.
    /// </summary>
    public WatershedGeneration watershedGeneration;

    /// <summary>
    /// Parent-path searches look at most this many manhattan cells out; anything further reports
    /// one more than this, which the avoidance rules treat as unrestricted.
    /// </summary>
    private const int ParentAvoidanceMarginMax = 3;
    /// <summary>
    /// Slightly over a right angle, so a flow heading exactly perpendicular to the direction into
    /// the chunk still counts as inflow.
    /// </summary>
    private const double MaxInflowAngleDifferenceDegrees = 91d;

    /// <summary>
    /// Hooks each concrete scale supplies; FindOrGenerateChunk's result flag decides whether a
    /// chunk may be used, and GetPathingData may return null until SetPathingData has been called.
    /// </summary>
    protected abstract (FindOrGenerateChunkResult, TChunk) FindOrGenerateChunk(WatershedGeneration gen, GenerationStage stage, TCoordinate coordinate, Stopwatch? sw);
    protected abstract ChunkScale GetChunkScale();
    protected abstract TPathingData? GetPathingData(TChunk chunk);
    protected abstract TPathingData CreatePathingData();
    protected abstract void SetPathingData(TChunk chunk, TPathingData data);
    protected abstract TCoordinate GetChunkCoordinate(TChunk chunk);
    protected abstract TStreamSystem GetStreamSystem(TPathingData data);
    protected abstract TCoordinate GetTopOfMainStream(TStreamSystem stream);
    protected abstract TCoordinate GetDrainCoordinate(TStreamSystem stream);
    protected abstract bool MainStreamContains(TStreamSystem stream, TCoordinate coordinate);
    protected abstract ParentStreamConnection? GetParentConnection(TStreamSystem stream);
    protected abstract TStreamSection CreateStreamSection(TCoordinate coordinate, float heightRange, double flow);
    protected abstract bool AddMainStreamChunkCoordinate(TStreamSystem stream, TStreamSection section);
    protected abstract bool TryAddStream(TPathingData data, int iteration, TCoordinate drainCoordinate);
    protected abstract bool TryAddToFinalPath(TPathingData data, TCoordinate drainCoordinate);
    protected abstract GenerationStage GetPathingPrerequisiteStage();
    protected abstract GenerationStage GetSlopeSampleStage();
    public abstract string GetStreamPathingKeyPrefix();
    protected abstract string GetStreamPathingDataInitKeyPrefix();
    protected abstract void SetIsDrainAreaLargeEnough(TPathingData data, bool value);

    /// <summary>Caches path scores (candidateCoordinate, the chunk it is entered from, the stream's drain and top, depth, streamIterationIndex) for one pathing run, keyed by how many steps ahead we look; the chunk it is entered from and the drain set its direction scalar, and the stream its fold checks</summary>
    protected readonly ConcurrentDictionary<(TCoordinate Coordinate, TCoordinate Source, TCoordinate Drain, TCoordinate Top, int Depth, int StreamIterationIndex), double> pathScoreCache = new();

    // Per-run cache of parent stream path cells per coarser connection target, keyed by the stable scale enum value
    private readonly ConcurrentDictionary<(int StableId, int X, int Z), HashSet<(int CellX, int CellZ)>> parentPathCellCache = new();

    /// <summary>
    /// Scores default to the magnitude of the chunk's latest flow stage; a null chunk or missing
    /// flow scores 0 rather than throwing, except in GetSectionFlow, which assumes flow data
    /// exists.
    /// </summary>
    protected virtual bool HasScoreData(TChunk? chunk) => chunk?.WaterFlowData != null;
    protected virtual double GetCandidateScore(TChunk? chunk) => chunk?.WaterFlowData?.CurrentLastFlowStage?.Magnitude ?? 0;
    protected virtual double GetSectionFlow(TChunk chunk) => chunk.WaterFlowData.CurrentLastFlowStage.Magnitude;

    /// <summary>The chunk's type after applying storage-level cross-scale drain overrides</summary>
    protected ChunkType GetEffectiveChunkType(TChunk chunk)
    {
        // Only the two known chunk classes carry a type; any other chunk is treated as out of
        // bounds before the override is applied.
        ChunkType ownType = chunk is SmallWatershedChunk small
            ? small.Type
            : chunk is LargeWatershedChunk large ? large.Type : ChunkType.OUT_OF_BOUNDS;
        var coordinate = GetChunkCoordinate(chunk);
        // Storage may replace the chunk's own type, for example marking it as a drain on behalf of
        // another scale, so every type test in this class goes through here.
        return CrossScaleStreamDrains.GetEffectiveType(ownType, coordinate.X, coordinate.Z, GetChunkScale(), watershedGeneration.chunkStorage);
    }

    /// <summary>
    /// Decides whether adjacentChunk can feed water into currentChunk and, if so, how many pathing
    /// iterations that inflow stays usable for. Rejections run in order: blocking type, rough
    /// terrain, story-structure exclusion, missing flow. A drain current chunk needs only
    /// direction, while others also need height and a combined direction, unless the adjacent slope
    /// is too flat to have a direction.
    /// </summary>
    protected virtual bool IsValidFlow(TChunk? adjacentChunk, TChunk? currentChunk, int angleTowardsCurrentChunksDirection, out int validForIterationsBelowThis)
    {
        // Set before any early exit; callers read it only when the result is true, and unlimited
        // is the value when no drain-distance cap applies.
        validForIterationsBelowThis = int.MaxValue;
        if (adjacentChunk == null || currentChunk == null)
            return false;

        ThrowIfMismatchedChunkScales(adjacentChunk, currentChunk);

        var adjacentType = GetEffectiveChunkType(adjacentChunk);
        var currentType = GetEffectiveChunkType(currentChunk);

        // chunks that break or absorb a stream's flow may not supply candidates to it
        if (adjacentType.IsBlockingType())
            return false;

        // terrain merely too rough for streams may not supply candidates either
        if (adjacentChunk.SlopeSampleData?.IsTerrainTooRoughForStreams == true)
            return false;

        // chunks covered by a story structure footprint must not receive stream water
        var adjacentCoordinate = GetChunkCoordinate(adjacentChunk);
        if (StoryStructureStreamExclusion.IsExcluded(adjacentCoordinate.X, adjacentCoordinate.Z, GetChunkScale()))
            return false;

        // contributor flow is only needed if it's a drain (angle towards saves us from having to make this check all the other times)
        var adjacentFlow = adjacentChunk.WaterFlowData?.CurrentLastFlowStage;
        if (adjacentFlow == null)
            return false;

        // Drain chunks skip the height and combined-flow tests because the drain itself has no
        // upstream flow of its own to compare against.
        if (currentType.IsDrainType())
        {
            // the contributor flows towards the drain chunk
            if (!FlowPointsTowardCurrentChunk(adjacentFlow, angleTowardsCurrentChunksDirection))
                return false;

            // cap the available iterations (distance in pressure chunks)
            validForIterationsBelowThis = DrainProximityIterationLimit(adjacentChunk);
            return true;
        }

        // Non-drain chunks need their own flow for the height and combined-direction tests below.
        var currentFlow = currentChunk.WaterFlowData?.CurrentLastFlowStage;
        if (currentFlow == null)
            return false;

        // can't be a lower flow
        if (AdjacentSitsTooFarBelowCurrent(adjacentFlow, currentFlow))
            return false;

        // the adjacent chunk's flow and slope need to funnel into the current chunk
        // if the flow magnitude is 0 then it's a flat area and the slope is meaningless
        // so we only require the flow to contribute, but still need it's height to be higher / equal to our check above
        if (adjacentFlow.Slope.Magnitude < WatershedsConfigAccess.MINIMUM_SLOPE_MAGNITUDE_FOR_DIRECTIONAL_INFLOW)
        {
            // Below the configured slope minimum the heading is unreliable, so a flat contributor
            // is accepted on height alone.
            validForIterationsBelowThis = DrainProximityIterationLimit(adjacentChunk);
            return true;
        }

        // the flow and the slope need to both be pointed towards us
        if (!FlowPointsTowardCurrentChunk(adjacentFlow, angleTowardsCurrentChunksDirection))
            return false;
        // Both the contributor's own heading and the magnitude-weighted sum of both flows must
        // face into the current chunk; one strong opposing current flow can therefore veto a
        // contributor that alone points the right way.
        if (!CombinedFlowPointsTowardCurrentChunk(adjacentFlow, currentFlow, angleTowardsCurrentChunksDirection))
            return false;

        validForIterationsBelowThis = DrainProximityIterationLimit(adjacentChunk);
        return true;
    }

    /// <summary>
    /// Only a small/large pairing throws; chunks of any other class pass unchecked.
    /// </summary>
    private static void ThrowIfMismatchedChunkScales(TChunk adjacentChunk, TChunk currentChunk)
    {
        // Mixing scales here would mean that the node-sample heights returned by GetRandomChunkSampleHeights don't match the grid that the tick will use later
        // The frontier only ever walks through chunks of its own scale, so a mismatch would mean dubious maths
        bool adjacentIsSmall = adjacentChunk is SmallWatershedChunk;
        bool adjacentIsLarge = adjacentChunk is LargeWatershedChunk;
        bool currentIsSmall = currentChunk is SmallWatershedChunk;
        bool currentIsLarge = currentChunk is LargeWatershedChunk;

        if ((adjacentIsSmall && currentIsLarge) || (adjacentIsLarge && currentIsSmall))
        {
            throw new InvalidOperationException("IsValidFlow called with mismatched chunk scales: adjacent is "
                + adjacentChunk.GetType().Name + ", current is " + currentChunk.GetType().Name);
        }
    }

    /// <summary>
    /// The contributor is rejected once it sits two or more height units below the current chunk,
    /// so equal or slightly lower neighbours still qualify; with current at 64, 63 passes and 62
    /// fails.
    /// </summary>
    private static bool AdjacentSitsTooFarBelowCurrent(FlowStage adjacentFlow, FlowStage currentFlow) =>
        adjacentFlow.Slope.Height <= currentFlow.Slope.Height - 2;

    /// <summary>
    /// Compares headings on the circle, so the tolerance is measured the short way round.
    /// </summary>
    private static bool FlowPointsTowardCurrentChunk(FlowStage flow, int angleTowardsCurrentChunksDirection) =>
        Mapping.GetDifferenceBetweenDegreeAngles(flow.Slope.DegreesAngle, angleTowardsCurrentChunksDirection, false) <= MaxInflowAngleDifferenceDegrees;

    /// <summary>
    /// Adds the two flows as magnitude-weighted vectors and turns the sum back into a heading. For
    /// example, heading 90 with magnitude 1 plus heading 0 with magnitude 1 gives combinedX 1 and
    /// combinedZ -1, so atan2(1, 1) is 45 degrees.
    /// </summary>
    private static bool CombinedFlowPointsTowardCurrentChunk(FlowStage adjacentFlow, FlowStage currentFlow, int angleTowardsCurrentChunksDirection)
    {
        double adjacentRadians = adjacentFlow.Slope.DegreesAngle * Math.PI / 180d;
        double currentRadians = currentFlow.Slope.DegreesAngle * Math.PI / 180d;

        double combinedX = (Math.Sin(adjacentRadians) * adjacentFlow.Magnitude) + (Math.Sin(currentRadians) * currentFlow.Magnitude);
        double combinedZ = -(Math.Cos(adjacentRadians) * adjacentFlow.Magnitude) - (Math.Cos(currentRadians) * currentFlow.Magnitude);

        // Negating combinedZ undoes the sign used when building it, so this recovers the same
        // heading convention the inputs used; negative results are shifted into 0 to 360.
        double combinedDegrees = Math.Atan2(combinedX, -combinedZ) * 180d / Math.PI;
        if (combinedDegrees < 0)
            combinedDegrees += 360d;

        return Mapping.GetDifferenceBetweenDegreeAngles(combinedDegrees, angleTowardsCurrentChunksDirection, false) <= MaxInflowAngleDifferenceDegrees;
    }

    /// <summary>
    /// Uses the chunk's closest drain distance in drain-pressure chunks: a distance of 1 allows
    /// iterations 0 and 1 (limit 2), 2 gives 4, 3 gives 6, and anything further, or no drain data,
    /// gives no limit.
    /// </summary>
    private static int DrainProximityIterationLimit(WatershedChunk chunk) =>
        chunk.DrainPressureData?.ClosestDrainChunk is { } closestDrain
            ? ProximityIterationLimit(closestDrain.DistanceAway)
            : int.MaxValue;

    /// <summary>How many pathing iterations an upstream chunk stays eligible given its distance in drain pressure chunks</summary>
    private static int ProximityIterationLimit(int distance) => distance switch
    {
        1 => 2,
        2 => 4,
        3 => 6,
        _ => int.MaxValue,
    };

    /// <summary>What the pathing must keep this stream away from on behalf of its parent connection</summary>
    private readonly struct ParentAvoidanceContext
    {
        // Null for stream systems without a parent connection
        public readonly HashSet<(int CellX, int CellZ)>? DirectCells;
        /// <summary>
        /// How many of this stage's chunks fit along one parent-scale chunk; child coordinates are
        /// integer-divided by it to find the parent cell they fall in.
        /// </summary>
        public readonly int DirectDivisor;
        /// <summary>
        /// True once the stream's current top is at least one cell away from the parent path; from
        /// then on, touching the parent again is forbidden.
        /// </summary>
        public readonly bool FrontierHasLeftParent;
        /// <summary>
        /// The grandparent path cells, or null when there is no usable grandparent; then the
        /// grandparent test is skipped.
        /// </summary>
        public readonly HashSet<(int CellX, int CellZ)>? GrandCells;
        public readonly int GrandDivisor;

        public ParentAvoidanceContext(HashSet<(int CellX, int CellZ)>? directCells, int directDivisor, bool frontierHasLeftParent, HashSet<(int CellX, int CellZ)>? grandCells, int grandDivisor)
        {
            DirectCells = directCells;
            DirectDivisor = directDivisor;
            FrontierHasLeftParent = frontierHasLeftParent;
            GrandCells = grandCells;
            GrandDivisor = grandDivisor;
        }

        /// <summary>
        /// A default-constructed context has no direct cells, so stream systems without a parent
        /// bypass every avoidance check.
        /// </summary>
        public bool IsActive => DirectCells != null;
    }

    /// <summary>
    /// Returns the inactive default when there is no parent connection, the parent path is empty or
    /// the scale ratio is below one. Otherwise it records whether the frontier has left the parent
    /// and adds the grandparent path if one exists.
    /// </summary>
    private ParentAvoidanceContext BuildParentAvoidanceContext(TStreamSystem streamSystem, TCoordinate frontier)
    {
        var connection = GetParentConnection(streamSystem);
        if (connection == null)
            return default;

        var parentCells = GetOrBuildParentPathCells(connection);
        if (parentCells.Count == 0)
            return default;

        // Integer ratio of block sizes; for example, a parent block size four times this scale's
        // gives a divisor of 4, and a parent smaller than this scale truncates to 0, which
        // disables avoidance.
        int divisor = connection.ParentScale.BlockSize() / GetChunkScale().BlockSize();
        if (divisor <= 0)
            return default;

        // Measured once per call from the top of the main stream, not per candidate, so all
        // candidates in one step share the same answer.
        int frontierDistance = BranchDistanceToParent(frontier.X, frontier.Z, divisor, parentCells);
        bool frontierHasLeftParent = frontierDistance >= 1;

        // The parent's own connection, so the branch also keeps clear of the grandparent's path
        HashSet<(int CellX, int CellZ)>? grandCells = null;
        int grandDivisor = 0;
        // The grandparent is only kept if its cells are non-empty and its own ratio to this scale
        // is positive.
        var ancestorConnection = GetAncestorConnection(connection);
        if (ancestorConnection != null)
        {
            var cells = GetOrBuildParentPathCells(ancestorConnection);
            int ancestorDivisor = ancestorConnection.ParentScale.BlockSize() / GetChunkScale().BlockSize();
            if (cells.Count > 0 && ancestorDivisor > 0)
            {
                grandCells = cells;
                grandDivisor = ancestorDivisor;
            }
        }

        return new ParentAvoidanceContext(parentCells, divisor, frontierHasLeftParent, grandCells, grandDivisor);
    }

    /// <summary>Where the given connection's target system connects up to, if it is itself connected</summary>
    private ParentStreamConnection? GetAncestorConnection(ParentStreamConnection parentConnection)
    {
        // A massive-scale parent is never looked up for a further connection, so massive parents
        // never add a grandparent layer.
        if (parentConnection.ParentScale == ChunkScale.Massive)
            return null;

        var parentKey = (parentConnection.ParentDrainX, parentConnection.ParentDrainZ);
        // The parent's drain coordinate keys its large stream system; a missing system yields null
        // and no grandparent.
        return watershedGeneration.chunkStorage.GetLargeStreamSystem(parentKey)?.ParentConnection;
    }

    /// <summary>A parent stream's main-stream cells expressed in the connection's own chunkScale</summary>
    private HashSet<(int CellX, int CellZ)> GetOrBuildParentPathCells(ParentStreamConnection parentConnection) =>
        parentPathCellCache.GetOrAdd(
            (parentConnection.ParentScaleStableId, parentConnection.ParentDrainX, parentConnection.ParentDrainZ),
            _ => BuildParentPathCells(parentConnection));

    /// <summary>
    /// Collects the (X, Z) of every main-stream chunk of the parent system, chosen as massive or
    /// large by the connection's scale; the coordinates are already in the parent's scale, which is
    /// why callers divide child coordinates rather than multiply these.
    /// </summary>
    private HashSet<(int CellX, int CellZ)> BuildParentPathCells(ParentStreamConnection parentConnection)
    {
        var storage = watershedGeneration.chunkStorage;
        var parentKey = (parentConnection.ParentDrainX, parentConnection.ParentDrainZ);
        var cells = new HashSet<(int CellX, int CellZ)>();
        if (parentConnection.ParentScale == ChunkScale.Massive)
        {
            var massive = storage.GetMassiveStreamSystem(parentKey);
            if (massive != null)
            {
                foreach (var coordinate in massive.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates())
                    cells.Add((coordinate.X, coordinate.Z));
            }
        }
        else
        {
            var large = storage.GetLargeStreamSystem(parentKey);
            if (large != null)
            {
                foreach (var coordinate in large.MainStreamChunkCoordinatesContainer.GetOrderedCoordinates())
                    cells.Add((coordinate.X, coordinate.Z));
            }
        }
        // An unknown parent gives an empty set, and GetOrAdd caches that empty set too, so for the
        // rest of this instance's life that parent yields no avoidance.
        return cells;
    }

    /// <summary>How many cells a child chunk is off from the parent path, as manhattan distance up to three cells out</summary>
    private static int BranchDistanceToParent(int childX, int childZ, int divisor, HashSet<(int CellX, int CellZ)> parentCells)
    {
        // Walks manhattan rings outward from 0, returning the first ring that hits a parent cell.
        // For example, with divisor 4 the child (9, 5) checks parent cell (2, 1) at distance 0,
        // then (2, 1), (3, 1), (2, 1) and (2, 2) at distance 1.
        for (int distance = 0; distance <= ParentAvoidanceMarginMax; distance++)
        {
            for (int x = -distance; x <= distance; x++)
            {
                // For each x offset on the ring, z takes the remaining distance, and the mirrored
                // negative z is tested only when it differs, so each ring cell is checked once.
                int z = distance - Math.Abs(x);
                if (parentCells.Contains(((childX + x) / divisor, (childZ + z) / divisor)))
                    return distance;
                if (z != 0 && parentCells.Contains(((childX + x) / divisor, (childZ - z) / divisor)))
                    return distance;
            }
        }
        // Means nothing within three cells; ProximityIterationLimit(4) is unlimited, so such
        // candidates are never cut off for distance.
        return ParentAvoidanceMarginMax + 1;
    }

    /// <summary>
    /// A candidate on the parent path is refused only after the frontier has left the parent, so a
    /// branch may still run along the parent near its junction. At distance 1 to 3 it is refused
    /// from iteration 2, 4 or 6 onward respectively. Independently, any candidate within one cell
    /// of the grandparent path is refused.
    /// </summary>
    private static bool ViolatesParentAvoidance(in ParentAvoidanceContext context, TCoordinate candidate, int streamIterationIndex)
    {
        if (!context.IsActive)
            return false;

        int distance = BranchDistanceToParent(candidate.X, candidate.Z, context.DirectDivisor, context.DirectCells!);
        // Distance 0 while the frontier is still on the parent falls through to the grandparent
        // test rather than being refused here.
        if (distance == 0)
        {
            // Rejoining the parent stream a second time just folds this stream back in on itself, which
            // chunk by chunk reads as perfectly valid upstream flow, so left frontiers are barred outright
            if (context.FrontierHasLeftParent)
                return true;
        }
        else
        {
            // Ordinary upstream growth toward the parent is cut off at constant flow distance, which
            // leaves a fixed margin at every parent chunk size instead of a relative one
            if (streamIterationIndex >= ProximityIterationLimit(distance))
                return true;
        }

        // Stepping right next to the grandparent path also lands a branch hard against the parent
        // even though the parent cell itself is clear
        if (context.GrandCells != null
            && BranchDistanceToParent(candidate.X, candidate.Z, context.GrandDivisor, context.GrandCells) <= 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns a multiplier for a candidate's score: 1 when the step from current to candidate is
    /// within 90 degrees of the direction to the drain, rising linearly to
    /// PATHING_AWAY_FROM_DRAIN_SCALAR at 180 degrees. Whether that favours or penalises steps away
    /// depends on whether the config value is above or below 1.
    /// </summary>
    protected virtual float CalculateDirectionScalar(TCoordinate currentCoordinate, TCoordinate candidateCoordinate, TCoordinate drainCoordinate)
    {
        // normalized vector from the flow position to the target (drain), x and z work as proxies for normal x and z in unit space because it's equal distances in each direction
        float toDrainX = drainCoordinate.X - currentCoordinate.X;
        float toDrainZ = drainCoordinate.Z - currentCoordinate.Z;
        float drainDistance = (float)Math.Sqrt((toDrainX * toDrainX) + (toDrainZ * toDrainZ));
        // When current coincides with the drain, or candidate with current, no direction exists
        // and the neutral 1 is returned.
        if (drainDistance <= 0.001f)
            return 1f;

        toDrainX /= drainDistance;
        toDrainZ /= drainDistance;

        float candidateToPositionX = candidateCoordinate.X - currentCoordinate.X;
        float candidateToPositionZ = candidateCoordinate.Z - currentCoordinate.Z;
        float candidateDistance = (float)Math.Sqrt((candidateToPositionX * candidateToPositionX) + (candidateToPositionZ * candidateToPositionZ));
        if (candidateDistance <= 0.001f)
            return 1f;

        candidateToPositionX /= candidateDistance;
        candidateToPositionZ /= candidateDistance;

        // Dot product between normalized direction to the target and normalized direction to the candidate
        // +1 = towards target, 0 = perpendicular, -1 = away from target
        float dotProduct = (toDrainX * candidateToPositionX) + (toDrainZ * candidateToPositionZ);
        // Rounding can push the dot product just outside the range of -1 to 1, and Acos would then
        // return NaN.
        dotProduct = Math.Clamp(dotProduct, -1f, 1f);

        // Convert dot product to angle in degrees (0-180)
        float angleDegrees = (float)(Math.Acos(dotProduct) * 180.0 / Math.PI);

        // Scale is 1.0 for angles <= 90 degrees (within 90 degrees of moving towards target)
        if (angleDegrees <= 90.0f)
            return 1.0f;

        // For angles > 90 degrees, scale increases linearly with angle
        // At 180 degrees (exactly opposite), we get the maximum scaled value
        float excessAngle = angleDegrees - 90.0f;
        float normalizedExcess = excessAngle / 90.0f;

        // Worked example: a step at 135 degrees gives an excess of 45, normalised to 0.5, so with
        // a configured scalar of 3 the result is 1 + 2 × 0.5 = 2.
        return 1.0f + (WatershedsConfigAccess.PATHING_AWAY_FROM_DRAIN_SCALAR - 1.0f) * normalizedExcess;
    }

    /// <summary>The area size needed for stream pressure to push a stream into this drain (in chunks)</summary>
    protected virtual int DrainAreaChunkThreshold => WatershedsConfigAccess.NUMBER_OF_DRAIN_CHUNKS_WITHIN_AREA_FOR_STREAM;

    /// <summary>
    /// The answer is cached per drain coordinate and scale in storage. On a miss it counts nearby
    /// drain chunks, loads the drain chunk at the slope-sample stage and stores the result both on
    /// its pathing data and in the storage cache.
    /// </summary>
    protected virtual bool GetOrCacheDrainAreaLargeEnough(TCoordinate drainChunkCoordinate)
    {
        var storage = watershedGeneration.chunkStorage;
        var scale = GetChunkScale();

        // Check cache first
        var cachedResult = storage.GetCachedIsDrainAreaLargeEnough((drainChunkCoordinate.X, drainChunkCoordinate.Z), scale);
        // Concurrent callers that both miss will each count and write; both compute from the same
        // chunk types.
        if (cachedResult.HasValue)
            return cachedResult.Value;

        int numberOfDrainChunksAround = CountDrainChunksInArea(drainChunkCoordinate);

        // The load is at the slope-sample stage rather than the pathing prerequisite, so it only
        // needs the drain chunk to exist far enough to hold pathing data.
        var (_, drainChunk) = FindOrGenerateChunk(watershedGeneration, GetSlopeSampleStage(), drainChunkCoordinate, null);
        var drainPathingData = GetOrCreatePathingData(drainChunk);

        bool isLargeEnough = numberOfDrainChunksAround >= DrainAreaChunkThreshold;
        SetIsDrainAreaLargeEnough(drainPathingData, isLargeEnough);
        storage.SetCachedIsDrainAreaLargeEnough((drainChunkCoordinate.X, drainChunkCoordinate.Z), isLargeEnough, scale);

        return isLargeEnough;
    }

    /// <summary>Counts drain chunks in the area around a chunk, stopping early once the threshold is met</summary>
    protected virtual int CountDrainChunksInArea(TCoordinate drainChunkCoordinate)
    {
        // Scans a manhattan diamond of radius DRAIN_AREA_RADIUS centred on the drain, which holds
        // 2r² + 2r + 1 chunks; a radius of 2 covers 13.
        int drainArea = WatershedsConfigAccess.DRAIN_AREA_RADIUS;
        int drainChunkThreshold = DrainAreaChunkThreshold;
        var generation = watershedGeneration;
        var storage = generation.chunkStorage;
        var scale = GetChunkScale();
        int drainCentreX = drainChunkCoordinate.X;
        int drainCentreZ = drainChunkCoordinate.Z;
        int countedDrainChunks = 0;

        // Single manhattan diamond, centre inclusive
        for (int dX = -drainArea; dX <= drainArea; dX++)
        {
            // Each column's half-height shrinks by one per step from the centre column, producing
            // the diamond rather than a square.
            int rowRadius = drainArea - Math.Abs(dX);
            int chunkX = drainCentreX + dX;

            for (int dZ = -rowRadius; dZ <= rowRadius; dZ++)
            {
                int chunkZ = drainCentreZ + dZ;

                var neighbourType = storage.GetCachedChunkType((chunkX, chunkZ), scale, generation);
                // The count is only incremented for drain types, and the loop returns as soon as
                // the threshold is met, so the result is capped at the threshold; the caller only
                // compares it against the threshold, so the answer is unchanged.
                if (neighbourType.IsDrainType() && ++countedDrainChunks >= drainChunkThreshold)
                    return countedDrainChunks;
            }
        }

        return countedDrainChunks;
    }

    /// <summary>
    /// Scores a candidate as its flow times its direction scalar plus the best score reachable
    /// through its own valid inflows, recursing until PATHING_LOOKAHEAD_DEPTH. With a depth of 3, a
    /// candidate at depth 0 adds the best depth-1 child, which adds its best depth-2 child, which
    /// returns only its own immediate score. Already-visited coordinates and chunks without score
    /// data return 0.
    /// </summary>
    protected virtual double EvaluatePathWithLookahead(TCoordinate currentCoordinate, TCoordinate candidateCoordinate, TCoordinate drainCoordinate, TStreamSystem streamSystem, int streamIterationIndex, int currentDepth, HashSet<TCoordinate> visitedInPath)
    {
        // depth and iteration are part of the key even though the path is built outward from the top, because the eligibility rules and therefore the children's score differ at each iteration
        var cacheKey = (candidateCoordinate, currentCoordinate, drainCoordinate, GetTopOfMainStream(streamSystem), currentDepth, streamIterationIndex);
        // Cached entries are reused without regard to which visited set produced them.
        if (pathScoreCache.TryGetValue(cacheKey, out var cachedScore))
            return cachedScore;

        // These zero returns are not cached, since they depend on the visited set of this
        // particular path.
        if (currentDepth >= WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH || visitedInPath.Contains(candidateCoordinate))
            return 0;

        var (findOrGenerateChunkResult, candidateChunk) = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), candidateCoordinate, null);
        if (candidateChunk == null || !HasScoreData(candidateChunk))
            return 0;

        double candidateScore = GetCandidateScore(candidateChunk);
        float directionScalar = CalculateDirectionScalar(currentCoordinate, candidateCoordinate, drainCoordinate);
        double immediateScore = candidateScore * directionScalar;

        // At the last permitted depth, children are not explored; the depth-0 test also guards
        // against a zero configured depth.
        bool isAtMaximumDepth = currentDepth >= WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH - 1 || WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH == 0;
        if (isAtMaximumDepth)
        {
            pathScoreCache.TryAdd(cacheKey, immediateScore);
            return immediateScore;
        }

        // Copied rather than mutated so sibling branches each see only their own ancestors.
        var visitedIncludingCandidate = new HashSet<TCoordinate>(visitedInPath) { candidateCoordinate };

        var neighbourCache = GetOrCreateNeighborCache(candidateCoordinate, true);
        // Chunks at the map edge or with no inflows end the lookahead here and keep only their own
        // score.
        if (neighbourCache.isOutOfBounds || neighbourCache.validInflowNeighboursForIteration.IsEmpty)
        {
            pathScoreCache.TryAdd(cacheKey, immediateScore);
            return immediateScore;
        }

        // beam search: only fully examine the strongest few next-chunk candidates rather than all of them (getting scores is an expensive part)
        int beamWidth = Math.Min(WatershedsConfigAccess.PATHING_LOOKAHEAD_BEAM_WIDTH, neighbourCache.validInflowNeighboursForIteration.Count);
        // Neighbours past their iteration cap or already on this path are dropped, and the rest
        // are ranked by raw score with X then Z as tie-breakers so the chosen beam is
        // deterministic; the width is taken from the unfiltered count, and Take simply returns
        // fewer when the filter removed some.
        var strongestNeighbours = neighbourCache.validInflowNeighboursForIteration
            .Where(neighbour => streamIterationIndex < neighbour.IterationsAvailableTo && !visitedIncludingCandidate.Contains(neighbour.ChunkCoordinate))
            .Select(neighbour =>
            {
                var (foundResult, neighbourChunk) = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), neighbour.ChunkCoordinate, null);
                double neighbourScore = neighbourChunk == null ? 0 : GetCandidateScore(neighbourChunk);
                return (neighbour.ChunkCoordinate, neighbour.IterationsAvailableTo, neighbourScore);
            })
            .OrderByDescending(neighbour => neighbour.neighbourScore)
            .ThenBy(neighbour => neighbour.ChunkCoordinate.X)
            .ThenBy(neighbour => neighbour.ChunkCoordinate.Z)
            .Take(beamWidth)
            .ToList();

        double bestDownstreamScore = 0;
        bool hasEvaluatedAnyNeighbour = false;
        foreach (var (nextChunkCoordinate, _, _) in strongestNeighbours)
        {
            // candidates that would fold the stream back onto itself are skipped
            if (WouldFoldStreamBackOntoItself(streamSystem, nextChunkCoordinate))
                continue;

            double downstreamScore = EvaluatePathWithLookahead(candidateCoordinate, nextChunkCoordinate, drainCoordinate, streamSystem, streamIterationIndex, currentDepth + 1, visitedIncludingCandidate);
            // The first evaluated child seeds the best score, and later children only raise it; if
            // every child is skipped for folding, the best stays 0.
            bestDownstreamScore = hasEvaluatedAnyNeighbour ? Math.Max(bestDownstreamScore, downstreamScore) : downstreamScore;
            hasEvaluatedAnyNeighbour = true;
        }

        // Stored with TryAdd, so when threads race on the same key the first stored value wins and
        // later ones are discarded.
        double totalScore = immediateScore + bestDownstreamScore;
        pathScoreCache.TryAdd(cacheKey, totalScore);
        return totalScore;
    }

    /// <summary>
    /// The four cardinal neighbour coordinates of one chunk plus the neighbours that passed
    /// IsValidFlow into it, each paired with the iteration limit from IsValidFlow; instances may be
    /// shared through the storage cache.
    /// </summary>
    public class ChunkNeighbours
    {
        public readonly TCoordinate ChunkCoordinate;
        public readonly TCoordinate North;
        public readonly TCoordinate East;
        public readonly TCoordinate South;
        public readonly TCoordinate West;
        /// <summary>
        /// Set when any cardinal neighbour is out of bounds; the inflow list is then left empty.
        /// </summary>
        public bool isOutOfBounds;
        /// <summary>
        /// A concurrent bag, so enumeration order is not fixed; anything picking among entries must
        /// not rely on it.
        /// </summary>
        public ConcurrentBag<(TCoordinate ChunkCoordinate, int IterationsAvailableTo)> validInflowNeighboursForIteration;

        public ChunkNeighbours(TCoordinate chunkCoordinate)
        {
            ChunkCoordinate = chunkCoordinate;

            North = (TCoordinate)chunkCoordinate.North();
            East = (TCoordinate)chunkCoordinate.East();
            South = (TCoordinate)chunkCoordinate.South();
            West = (TCoordinate)chunkCoordinate.West();

            validInflowNeighboursForIteration = new();
        }
    }

    /// <summary>
    /// Returns the stored neighbour entry when useCache is set and one exists. Otherwise it loads
    /// all four neighbours and the centre at the pathing prerequisite stage and records each
    /// neighbour that IsValidFlow accepts. Entries for chunks at the map edge are returned before
    /// the store, so they are rebuilt on every call.
    /// </summary>
    protected virtual ChunkNeighbours GetOrCreateNeighborCache(TCoordinate chunkCoordinate, bool useCache)
    {
        bool isOutOfBounds = false;

        if (useCache)
        {
            var cachedNeighbours = watershedGeneration.chunkStorage.GetCachedNeighbours<ChunkNeighbours>((chunkCoordinate.X, chunkCoordinate.Z), GetChunkScale());
            if (cachedNeighbours != null) return cachedNeighbours;
        }

        var chunkNeighbours = new ChunkNeighbours(chunkCoordinate);

        // All four lookups run even after one fails, so every out-variable is assigned before the
        // check below.
        bool didAllMatch = true;
        didAllMatch &= HandleCacheCreationForCardinal(chunkNeighbours.North, out var northChunk, ref isOutOfBounds);
        didAllMatch &= HandleCacheCreationForCardinal(chunkNeighbours.East, out var eastChunk, ref isOutOfBounds);
        didAllMatch &= HandleCacheCreationForCardinal(chunkNeighbours.South, out var southChunk, ref isOutOfBounds);
        didAllMatch &= HandleCacheCreationForCardinal(chunkNeighbours.West, out var westChunk, ref isOutOfBounds);

        // Any load result other than found (in memory or on file) or out of bounds aborts the build
        // rather than caching a partial neighbour list.
        if (!didAllMatch) throw new Exception($"Neighbour cache failed to create at X:{chunkCoordinate.X},Z:{chunkCoordinate.Z}");

        if (isOutOfBounds) return chunkNeighbours;

        var currentChunkData = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), chunkCoordinate, null);
        var currentChunk = currentChunkData.Item2;

        chunkNeighbours.validInflowNeighboursForIteration = new();
        // Each neighbour is paired with the fixed heading it must face to flow into the centre
        // chunk.
        HandleIterationInflows(northChunk, chunkNeighbours.North, 270);
        HandleIterationInflows(eastChunk, chunkNeighbours.East, 0);
        HandleIterationInflows(southChunk, chunkNeighbours.South, 90);
        HandleIterationInflows(westChunk, chunkNeighbours.West, 180);

        // Only fully built in-bounds entries reach the storage cache.
        if (useCache)
            watershedGeneration.chunkStorage.SetCachedNeighbours((chunkCoordinate.X, chunkCoordinate.Z), chunkNeighbours, GetChunkScale());

        return chunkNeighbours;

        // Out of bounds counts as a successful lookup here; it only sets the flag, and the caller
        // then returns without testing inflows.
        bool HandleCacheCreationForCardinal(TCoordinate coordinate, out TChunk? neighbourChunk, ref bool isOutOfBounds)
        {
            var response = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), coordinate, null);
            neighbourChunk = response.Item2;

            if (response.Item1 == FindOrGenerateChunkResult.OutOfBounds) isOutOfBounds = true;

            return response.Item1 switch
            {
                FindOrGenerateChunkResult.Found => true,
                FindOrGenerateChunkResult.OutOfBounds => true,
                _ => false,
            };
        }

        // Captures currentChunk and chunkNeighbours from the enclosing method and adds each
        // accepted neighbour with its iteration limit.
        void HandleIterationInflows(TChunk? neighbourChunk, TCoordinate neighbourCoordinate, int angleTowardsCurrentChunk)
        {
            if (IsValidFlow(neighbourChunk, currentChunk, angleTowardsCurrentChunk, out var validIterationCount))
            {
                chunkNeighbours.validInflowNeighboursForIteration.Add((neighbourCoordinate, validIterationCount));
            }
        }
    }


    /// <summary>
    /// Advances the main stream by at most one chunk at the given iteration. It filters the inflow
    /// neighbours of the current top, scores them with or without lookahead, appends the best as a
    /// new section and, only if the append succeeds, offers that chunk a stream and a final-path
    /// entry.
    /// </summary>
    protected virtual void PathMainStream(TPathingData streamPathingData, int streamIterationIndex)
    {
        var streamSystem = GetStreamSystem(streamPathingData);
        var topOfMainStream = GetTopOfMainStream(streamSystem);
        var drainCoordinate = GetDrainCoordinate(streamSystem);
        var neighbourChunkCache = GetOrCreateNeighborCache(topOfMainStream, true);

        // Nothing to extend when the top sits at the map edge or no neighbour flows into it.
        if (neighbourChunkCache.isOutOfBounds || neighbourChunkCache.validInflowNeighboursForIteration.IsEmpty) return;

        // Built once per step from the current top, so every candidate is judged against the same
        // frontier state.
        var parentAvoidance = BuildParentAvoidanceContext(streamSystem, topOfMainStream);
        // The top is marked visited so lookahead never scores a path that steps back onto it.
        var visitedInPath = WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH > 0 ? new HashSet<TCoordinate> { topOfMainStream } : null;

        TChunk? bestChunk = null;
        double highestFlow = 0;

        foreach (var (potentialChunkCandidate, iterations) in neighbourChunkCache.validInflowNeighboursForIteration)
        {
            // Neighbours whose drain-proximity limit is at or below this iteration are no longer
            // eligible; for example, a limit of 2 allows only iterations 0 and 1.
            if (streamIterationIndex >= iterations) continue;

            // Candidates are tested in this order: the iteration cap, then parent avoidance, then
            // folding.
            if (ViolatesParentAvoidance(in parentAvoidance, potentialChunkCandidate, streamIterationIndex)) continue;

            if (WouldFoldStreamBackOntoItself(streamSystem, potentialChunkCandidate)) continue;

            var (flag, potentialChunk) = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), potentialChunkCandidate, null);

            double thisScore;
            // Lookahead starts at depth 0 for the candidate itself; with no lookahead only the
            // candidate's own scaled flow counts.
            if (WatershedsConfigAccess.PATHING_LOOKAHEAD_DEPTH > 0)
            {
                thisScore = EvaluatePathWithLookahead(topOfMainStream, potentialChunkCandidate, drainCoordinate, streamSystem, streamIterationIndex, 0, visitedInPath!);
            }
            else
            {
                double flow = GetCandidateScore(potentialChunk);
                float directionScalar = CalculateDirectionScalar(topOfMainStream, potentialChunkCandidate, drainCoordinate);
                thisScore = flow * directionScalar;
            }

            // The first surviving candidate is taken even when it scores 0, and later ones replace
            // it only when strictly higher, so ties keep whichever the bag enumerated first.
            if (bestChunk == null || highestFlow < thisScore)
            {
                bestChunk = potentialChunk;
                highestFlow = thisScore;
            }
        }

        if (bestChunk == null) return;

        var coordinate = GetChunkCoordinate(bestChunk);
        var bestChunkPathingData = GetOrCreatePathingData(bestChunk);
        // The winning chunk entered the neighbour list through IsValidFlow, which required a
        // current flow stage; only the height range falls back to 0 when slope data is missing.
        var heightRange = bestChunk.SlopeSampleData?.HeightRange ?? 0;
        var sectionFlow = GetSectionFlow(bestChunk);

        var section = CreateStreamSection(coordinate, heightRange, sectionFlow);

        // A false return means the section was not added, and the stream and final path are then
        // left unchanged.
        if (AddMainStreamChunkCoordinate(streamSystem, section))
        {
            TryAddStream(bestChunkPathingData, streamIterationIndex, drainCoordinate);
            TryAddToFinalPath(bestChunkPathingData, drainCoordinate);
        }
    }

    /// <summary>
    /// Counts how many of the candidate and its four cardinal neighbours already belong to this
    /// stream's main channel.
    /// </summary>
    private bool WouldFoldStreamBackOntoItself(TStreamSystem streamSystem, TCoordinate candidateCoordinate)
    {
        var candidateCoordinateInterface = (IChunkCoordinate)candidateCoordinate;
        int existingAdjacentMainStreamChunks = 0;

        if (MainStreamContains(streamSystem, candidateCoordinate))
            existingAdjacentMainStreamChunks++;

        if (MainStreamContains(streamSystem, (TCoordinate)candidateCoordinateInterface.North()))
            existingAdjacentMainStreamChunks++;

        if (MainStreamContains(streamSystem, (TCoordinate)candidateCoordinateInterface.East()))
            existingAdjacentMainStreamChunks++;

        if (MainStreamContains(streamSystem, (TCoordinate)candidateCoordinateInterface.South()))
            existingAdjacentMainStreamChunks++;

        if (MainStreamContains(streamSystem, (TCoordinate)candidateCoordinateInterface.West()))
            existingAdjacentMainStreamChunks++;

        // One touching main-stream chunk is allowed, so an ordinary step off the current end
        // passes, while a candidate already on the stream or also touching a second stream chunk
        // is refused.
        return existingAdjacentMainStreamChunks >= 2;
    }

    /// <summary>
    /// Each worker loops until cancellation or until a dequeue fails. A dequeued item runs only if
    /// its iteration is the highest yet recorded for that coordinate, its chunk is loaded and the
    /// chunk has not already reached that iteration. A successful iterateStream raises the chunk's
    /// index and enqueues the four neighbours one iteration lower, so work spreads outward and
    /// stops at iteration 0.
    /// </summary>
    public virtual void ProcessPathingWorkerThread(ConcurrentQueue<(int X, int Z, int Iteration)> processQueue, ConcurrentDictionary<(int, int), int> processedCoordinatesIterations, Func<int, int, int, TChunk, bool> iterateStream, Action<TPathingData, int> updateIterationIndex, Func<TPathingData, int> getIterationIndex, CancellationToken cancellationToken)
    {
        (int x, int z)[] cardinalOffsets = [(1, 0), (-1, 0), (0, 1), (0, -1)];

        while (!cancellationToken.IsCancellationRequested)
        {
            // A failed dequeue ends this worker for good even if other workers enqueue more items
            // later.
            if (!TryDequeueWorkItem(processQueue, out var current))
                break;

            var (x, z, iteration) = current;

            // get out of here, negative our minimum iteration
            if (iteration < 0) continue;

            // Recording happens before the chunk is loaded, so a skipped or failed item still
            // blocks lower iterations at that coordinate.
            if (!ShouldProcessIteration(processedCoordinatesIterations, x, z, iteration))
                continue;

            var chunkCoordinate = ChunkCoordinateFactory<TCoordinate>.Create(x, z);

            // Chunks that are out of bounds or not yet available from the cache or file storage
            // are skipped without retry.
            if (!TryLoadChunk(chunkCoordinate, out var chunk))
                continue;

            var pathingData = GetOrCreatePathingData(chunk);

            // The chunk's own index also blocks rework, so a chunk already pathed to this
            // iteration or beyond is not iterated again.
            if (getIterationIndex(pathingData) >= iteration)
                continue;

            // Neighbours are only enqueued on success, so a failed step stops the spread from this
            // coordinate.
            bool isSuccess = iterateStream(x, z, iteration, chunk);
            if (isSuccess)
            {
                HandleSuccessfulIteration(chunk, iteration, x, z, getIterationIndex, updateIterationIndex, processQueue, cardinalOffsets);
            }
        }
    }

    /// <summary>
    /// Returns the chunk's existing pathing data or attaches a new one and re-reads it, so callers
    /// get whatever instance the chunk holds after the set.
    /// </summary>
    private TPathingData GetOrCreatePathingData(TChunk chunk)
    {
        var pathingData = GetPathingData(chunk);
        if (pathingData != null) return pathingData;

        SetPathingData(chunk, CreatePathingData());
        return GetPathingData(chunk)!;
    }

    /// <summary>
    /// Yields the thread before reporting failure, giving other workers a chance to run before this
    /// one exits.
    /// </summary>
    private static bool TryDequeueWorkItem(ConcurrentQueue<(int X, int Z, int Iteration)> processQueue, out (int X, int Z, int Iteration) current)
    {
        if (processQueue.TryDequeue(out current))
            return true;

        if (processQueue.IsEmpty)
            Thread.Yield();

        current = default;
        return false;
    }

    /// <summary>
    /// Keeps the maximum iteration seen per coordinate and approves an item only when that maximum
    /// equals its own iteration. With 5 recorded, an item at 3 gets 5 back and is skipped, one at 7
    /// records 7 and proceeds, and a repeat of 5 also proceeds, so same-iteration duplicates are
    /// filtered later by the chunk's own index.
    /// </summary>
    private static bool ShouldProcessIteration(ConcurrentDictionary<(int, int), int> processedCoordinatesIterations, int x, int z, int iteration)
    {
        var key = (x, z);
        int updatedValue = processedCoordinatesIterations.AddOrUpdate(key, iteration, (_, oldValue) => Math.Max(oldValue, iteration));
        return updatedValue == iteration;
    }

    private bool TryLoadChunk(TCoordinate chunkCoordinate, out TChunk? chunk)
    {
        var (findOrGenerateChunkResult, loadedChunk) = FindOrGenerateChunk(watershedGeneration, GetPathingPrerequisiteStage(), chunkCoordinate, null);
        chunk = loadedChunk;

        // Only chunks already held in cache or file storage are usable; any other result,
        // including out of bounds, fails even when a chunk object came back.
        return findOrGenerateChunkResult is FindOrGenerateChunkResult.Found;
    }

    /// <summary>
    /// Raises the chunk's stored iteration to currentIteration unless it is already at or above it,
    /// then seeds the four cardinal neighbours at currentIteration - 1; iteration 0 seeds nothing.
    /// </summary>
    private void HandleSuccessfulIteration(TChunk currentChunk, int currentIteration, int currentX, int currentZ, Func<TPathingData, int> getIterationIndex, Action<TPathingData, int> updateIterationIndex, ConcurrentQueue<(int X, int Z, int Iteration)> processQueue, (int x, int z)[] cardinalOffsets)
    {
        var pathingData = GetPathingData(currentChunk)!;

        // spin until we manage to win, or lose - plenty of opportunity for a generation to skip ahead while we wait
        while (true)
        {
            // Re-reads on each pass because another worker may write between the read, the update
            // and the check.
            int existingIterationCell = getIterationIndex(pathingData);
            if (existingIterationCell >= currentIteration)
                break;

            updateIterationIndex(pathingData, currentIteration);

            // Stops once the write is visible, or once another worker has already set a higher
            // value; any lower value means the write was overtaken, and the loop tries again.
            if (getIterationIndex(pathingData) == currentIteration)
                break;

            if (getIterationIndex(pathingData) > currentIteration)
                break;
        }

        // Iteration 0 ends propagation; any higher iteration enqueues all four neighbours even if
        // they were processed before, and ShouldProcessIteration filters them on dequeue.
        if (currentIteration > 0)
        {
            foreach (var (xDiff, zDiff) in cardinalOffsets)
            {
                int neighborX = currentX + xDiff;
                int neighborZ = currentZ + zDiff;
                processQueue.Enqueue((neighborX, neighborZ, currentIteration - 1));
            }
        }
    }
}
