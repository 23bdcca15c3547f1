/*
 * Gives each chunk a drain-pressure flow stage: its terrain slope direction is turned toward the
 * nearest drain within a configured radius, more strongly for near drains and gentle slopes.
 * Execute is the shared entry point for both scales and does nothing for chunks that already have
 * DrainPressureData. CreateDrainPressureDataForChunk handles drain chunks directly, otherwise runs
 * the recursive neighbour search (FindClosestDrainChunk, SearchAllNeighboursForClosestDrain and
 * SearchNeighbourChunkForDrainChunk, which only read chunks already in storage) and then
 * CreateDrainPressuredFlowStage. InitializePreFlowStages then records the slope-sample and
 * drain-pressure stages as flow stages 0 and 1.
 */
using ProtoBuf;
using System;
using System.Diagnostics;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon;
using static Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.WaterFlowCommon.FlowStage;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages;


public static class DrainPressure
{
    /// <summary>
    /// The stopwatch is only passed down through the search; none of the shown methods read it, so
    /// callers pass null.
    /// </summary>
    public static TryCompleteStageResult Execute<TCoordinate, TChunk>(TChunk watershedChunk, TCoordinate chunkCoordinate, WatershedGeneration watershedGeneration, Stopwatch stopwatch)
        where TCoordinate : struct, IChunkCoordinate
        where TChunk : WatershedChunk
    {
        // An existing DrainPressureData is never recomputed, which lets the stage run more than
        // once for a chunk.
        if (watershedChunk.DrainPressureData != null)
        {
            return TryCompleteStageResult.Completed;
        }

        DrainPressureData? pressurizedData = CreateDrainPressureDataForChunk(watershedChunk, chunkCoordinate, watershedGeneration, stopwatch);
        // A null result is reported as OutOfBounds.
        if (pressurizedData == null)
        {
            return TryCompleteStageResult.OutOfBounds;
        }

        // DrainPressureData must be assigned first because InitializePreFlowStages reads its
        // DrainchunkPressureFlowStage for flow stage 1.
        watershedChunk.DrainPressureData = pressurizedData;
        InitializePreFlowStages(watershedChunk);

        return TryCompleteStageResult.Completed;
    }

    /// <summary>
    /// Creates a DrainPressure for a chunk based on its relationship to drain chunks.
    /// </summary>
    /// <typeparam name="TCoordinate">The coordinate specifying the scale of the chunk</typeparam>
    /// <param name="watershedChunk">The chunk being pressurized</param>
    /// <param name="chunkCoordinate">The world coordinate of the chunk being pressurized</param>
    /// <param name="watershedGeneration">The watershed generation context</param>
    /// <returns>A DrainPressure representing the influence of drain chunks on this chunk</returns>
    private static DrainPressureData? CreateDrainPressureDataForChunk<TCoordinate>(WatershedChunk watershedChunk, TCoordinate chunkCoordinate, WatershedGeneration watershedGeneration, Stopwatch stopwatch)
        where TCoordinate : struct, IChunkCoordinate
    {
        // A drain chunk gets its unchanged terrain stage, distance 0 and a radius of 0. A
        // non-drain chunk gets either a nudged stage or, when no drain is within range, its
        // terrain stage with no closest drain recorded.
        ArgumentNullException.ThrowIfNull(watershedChunk, nameof(watershedChunk));

        // If this IS a drain chunk (LARGE_DRAIN or RIVER_DRAIN), it becomes the source for all others
        if (chunkCoordinate.Scale == ChunkScale.Small)
        {
            if (watershedChunk is SmallWatershedChunk smallChunk && smallChunk.Type.IsDrainType())
            {
                return ImmutableUnitCreator.CreateDrainPressureData(watershedChunk.TerrainSampleStage, new ClosestDrainChunk(0, smallChunk.Coordinate), 0);
            }
        }
        else
        {
            if (watershedChunk is LargeWatershedChunk largeChunk && largeChunk.IsDrain())
            {
                // Large drains are recorded by their northwest small chunk so the coordinate fits
                // ClosestDrainChunk.
                return ImmutableUnitCreator.CreateDrainPressureData(watershedChunk.TerrainSampleStage, new ClosestDrainChunk(0, largeChunk.Coordinate.ToNorthwestSmallChunk()), 0);
            }
        }


        int maxDistance = WatershedsConfigAccess.PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS;

        ClosestDrainChunk? closestDrainChunk = FindClosestDrainChunk(watershedChunk, chunkCoordinate, maxDistance, watershedGeneration, stopwatch);
        FlowStage? newFlowStage;
        // The distance check repeats the cap FindClosestDrainChunk already applies, using the same
        // config radius.
        if (!closestDrainChunk.HasValue || closestDrainChunk.Value.DistanceAway > maxDistance)
        {
            // TERMINAL VALIDATION: No drain within influence radius
            // This chunk will use its terrain-derived data without redirection
            newFlowStage = watershedChunk.TerrainSampleStage;
            // Cleared so the stored data records no drain at all, not a far-away one.
            closestDrainChunk = null;
        }
        else
        {
            newFlowStage = CreateDrainPressuredFlowStage(watershedChunk, chunkCoordinate, closestDrainChunk.Value);
        }
        return ImmutableUnitCreator.CreateDrainPressureData(newFlowStage, closestDrainChunk, maxDistance);
    }


    /// <summary>
    /// Finds the closest drain chunk within a given distance using coordinate stepping.
    /// Optimized version that uses coordinate-relative stepping instead of general pathfinding.
    /// 
    /// DISTANCE CALCULATION: Uses actual step count as distance measurement.
    /// Each step (north/south/east/west) counts as 1 distance unit, regardless of direction.
    /// 
    /// DIRECTIONAL BIAS: Direction priority {0,1,2,3} = {North, East, South, West}.
    /// The first drain found in this sequence wins. No directional bias applied - 
    /// each direction uses equal distance measurement of 1.
    /// 
    /// STEP BY STEP FORMULA: For each step in radius (distanceToSearchInChunks down to 1):
    /// 1. Search all step+1 step neighbors (recursively finding closest drain from each)
    /// 2. Add 1 to the closest drain distance found from each neighbor
    /// 3. Pick the closest overall from all neighbors
    /// 4. Return it if within PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS limit
    /// 
    /// The recursive search already returns total distances (via FindClosestDrainChunk),
    /// so we simply add 1 to account for the step from current chunk to the neighbor.
    /// </summary>
    /// <typeparam name="TCoordinate">The coordinate specifying the scale of the chunk</typeparam>
    /// <param name="watershedChunk">The chunk being pressurized</param>
    /// <param name="chunkCoordinate">The world coordinate of the chunk being pressurized</param>
    /// <param name="watershedGeneration">The watershed generation context</param>
    /// <param name="stopwatch">Timing instrumentation</param>
    /// <returns>The closest drain chunk, or null if none found within PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS</returns>
    private static ClosestDrainChunk? FindClosestDrainChunk<TCoordinate>(WatershedChunk watershedChunk, TCoordinate chunkCoordinate, int distanceToSearchInChunks, WatershedGeneration watershedGeneration, Stopwatch stopwatch)
        where TCoordinate : struct, IChunkCoordinate
    {
        // Worked trace with budget 3, where A is land, its east neighbour E is land and the chunk
        // east of E is a drain D. FindClosest(D, 1) returns 0, E adds 1 to get 1, and A adds 1 to
        // get 2. Each level fans out to four neighbours, including the one it came from, so the
        // call count grows roughly as 4 to the power of the budget.
        ArgumentNullException.ThrowIfNull(watershedChunk, nameof(watershedChunk));
        ArgumentOutOfRangeException.ThrowIfNegative(distanceToSearchInChunks, nameof(distanceToSearchInChunks));

        // At small scale only LAND chunks pass the search on. Any other non-drain type, or an
        // object that is not a SmallWatershedChunk (so smallChunk?.Type is null), returns null.
        // Large chunks continue whatever their type until the budget reaches 0.
        if(chunkCoordinate.Scale == ChunkScale.Small)
        {
            SmallWatershedChunk? smallChunk = watershedChunk as SmallWatershedChunk;
            if (smallChunk != null && smallChunk.Type.IsDrainType())
            {
                return new ClosestDrainChunk(0, smallChunk.Coordinate);
            }
            else if(smallChunk?.Type != ChunkType.LAND || distanceToSearchInChunks == 0)
            {
                return null;
            }
        }
        else
        {
            if (watershedChunk is LargeWatershedChunk largeChunk && largeChunk.IsDrain())
            {
                return new ClosestDrainChunk(0, largeChunk.Coordinate.ToNorthwestSmallChunk());
            }
            else if (distanceToSearchInChunks == 0)
            {
                return null;
            }
        }



        // Each neighbour is searched with one step less budget, so the recursion always ends once
        // the budget reaches 0.
        var toReturn = SearchAllNeighboursForClosestDrain(chunkCoordinate, distanceToSearchInChunks, watershedGeneration, stopwatch);

        if (toReturn.HasValue)
        {
            // Results beyond the configured pressure radius are discarded, even when a larger
            // search budget was passed in.
            if (toReturn.Value.DistanceAway > WatershedsConfigAccess.PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS)
            {
                toReturn = null;
            }
        }


        return toReturn;
    }

    /// <summary>
    /// Neighbours are tried in North, East, South, West order. The strict greater-than comparison
    /// keeps the earlier direction on a tie, so North wins equal distances.
    /// </summary>
    private static ClosestDrainChunk? SearchAllNeighboursForClosestDrain<TCoordinate>(TCoordinate centerCoordinate, int distanceToSearchInChunks, WatershedGeneration watershedGeneration, Stopwatch stopwatch)
        where TCoordinate : struct, IChunkCoordinate
    {
        ClosestDrainChunk? currentClosest = null;
        TCoordinate[] sidesToSearch = [(TCoordinate)centerCoordinate.North(), (TCoordinate)centerCoordinate.East(), (TCoordinate)centerCoordinate.South(), (TCoordinate)centerCoordinate.West()];

        foreach (TCoordinate neighbour in sidesToSearch)
        {
            ClosestDrainChunk? neighbourResult = SearchNeighbourChunkForDrainChunk(neighbour, distanceToSearchInChunks, watershedGeneration, stopwatch);
            if (neighbourResult.HasValue)
            {
                // One is added for the step from the centre to this neighbour, because the
                // neighbour's result counts only from the neighbour itself.
                int totalDistance = neighbourResult.Value.DistanceAway + 1;
                if (!currentClosest.HasValue || currentClosest.Value.DistanceAway > totalDistance)
                {
                    currentClosest = new ClosestDrainChunk(totalDistance, neighbourResult.Value.Coordinate);
                }
            }
        }

        return currentClosest;
    }

    /// <summary>
    /// Only chunks already in chunk storage are inspected; a missing neighbour counts as having no
    /// drain and is never generated here.
    /// </summary>
    private static ClosestDrainChunk? SearchNeighbourChunkForDrainChunk<TCoordinate>(TCoordinate neighbourCoordinate, int distanceToSearchInChunks, WatershedGeneration watershedGeneration, Stopwatch stopwatch)
    where TCoordinate : struct, IChunkCoordinate
    {


        if (neighbourCoordinate.Scale == ChunkScale.Small)
        {
            SmallWatershedChunk? neighbourSmall = watershedGeneration.chunkStorage.GetSmall(neighbourCoordinate.AsTuple());
            if (neighbourSmall != null)
            {

                return FindClosestDrainChunk(neighbourSmall, neighbourCoordinate, distanceToSearchInChunks - 1, watershedGeneration, stopwatch);
            }
        }
        else
        {
            LargeWatershedChunk? neighbourLarge = watershedGeneration.chunkStorage.GetLarge(neighbourCoordinate.AsTuple());
            if (neighbourLarge != null)
            {
                return FindClosestDrainChunk(neighbourLarge, neighbourCoordinate, distanceToSearchInChunks - 1, watershedGeneration, stopwatch);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns the terrain slope angle toward the drain's centre by an amount that falls with slope
    /// magnitude and with distance.
    /// </summary>
    private static FlowStage CreateDrainPressuredFlowStage<TCoordinate>(WatershedChunk watershedChunk, TCoordinate chunkCoordinate, ClosestDrainChunk closestDrainChunk)
        where TCoordinate : struct, IChunkCoordinate
    {
        ArgumentNullException.ThrowIfNull(watershedChunk, nameof(watershedChunk));
        FlowStage currentFlowStage = watershedChunk.TerrainSampleStage;

        Slope terrainSlope = currentFlowStage.Slope;
        // 1/Magnitude is clamped into [0, 1], so any magnitude of 1 or less gives the full factor
        // and steeper slopes give less. A zero magnitude gives infinity, which clamps to 1.
        double magnitudeMultiplier = 1.0 / currentFlowStage.Magnitude;
        // The distance is at least 1 here, because drains at distance 0 are handled before this
        // method is called. For example, a peak of 30 degrees, a magnitude of 2 and a distance of
        // 3 give 30 × 0.5 × 0.333 = 5 degrees.
        double distanceMultiplier = 1.0 / closestDrainChunk.DistanceAway;

        magnitudeMultiplier = Math.Clamp(magnitudeMultiplier, 0.0, 1.0);
        distanceMultiplier = Math.Clamp(distanceMultiplier, 0.0, 1.0);

        double peakAngleDegrees = WatershedsConfigAccess.PEAK_ANGLE_PRESSURE_TOWARDS_DRAIN;

        double finalAngleMultiplier = peakAngleDegrees * magnitudeMultiplier * distanceMultiplier;

        WorldMapCoordinate currentChunkCenter;
        WorldMapCoordinate closestDrainCoordinate;

        if (chunkCoordinate.Scale == ChunkScale.Small)
        {
            var smallCoord = new SmallChunkMapCoordinate(chunkCoordinate.X, chunkCoordinate.Z);
            currentChunkCenter = smallCoord.GetCenterWorldCoordinate();
            closestDrainCoordinate = closestDrainChunk.Coordinate.GetCenterWorldCoordinate();
        }
        else
        {
            var largeCoord = new LargeChunkMapCoordinate(chunkCoordinate.X, chunkCoordinate.Z);
            currentChunkCenter = largeCoord.GetCenterWorldCoordinate();
            // The small-chunk drain coordinate is halved to find its large chunk, so
            // centre-to-centre vectors are measured at large scale.
            var drainLargeCoord = new LargeChunkMapCoordinate(closestDrainChunk.Coordinate.X / 2, closestDrainChunk.Coordinate.Z / 2);
            closestDrainCoordinate = drainLargeCoord.GetCenterWorldCoordinate();
        }

        Vec2d towardsDrainVector2d = new Vec2d(closestDrainCoordinate.X - currentChunkCenter.X, closestDrainCoordinate.Z - currentChunkCenter.Z);

        // The vector is converted into an angle in degrees so it can be compared with the terrain
        // slope's DegreesAngle.
        PolarVector polarTowardsDrainChunk = Mapping.CardinalVectorToDegreesPolarVector(towardsDrainVector2d);

        // finalAngleMultiplier is passed as the strength of the turn toward the drain direction.
        double adjustedAngle = Mapping.AdjustAngle(terrainSlope.DegreesAngle, polarTowardsDrainChunk.Angle, 1.0, finalAngleMultiplier);

        // Only the angle changes; the terrain slope's magnitude and height are kept.
        Slope newSlope = new(terrainSlope.Magnitude, adjustedAngle, terrainSlope.Height);
        return new(newSlope, 1, currentFlowStage.Magnitude);
    }

    /// <summary>
    /// Creates WaterFlowData on demand and adds stages 0 and 1 only when they are missing, so
    /// repeat calls never overwrite them. Requires both SlopeSampleData and DrainPressureData to be
    /// set.
    /// </summary>
    public static void InitializePreFlowStages<TChunk>(TChunk chunk) where TChunk : WatershedChunk
    {

        ArgumentNullException.ThrowIfNull(chunk, nameof(chunk));

        chunk.WaterFlowData ??= ImmutableUnitCreator.CreateWaterFlowData();

        if (!chunk.WaterFlowData.HasFlowStage(0))
        {
            var slopeSampleFlowStage = chunk.SlopeSampleData.SlopeSampleFlowStage;
            chunk.WaterFlowData.AddFlowStage(0, slopeSampleFlowStage);
        }
        if (!chunk.WaterFlowData.HasFlowStage(1))
        {
            var drainchunkPressureFlowStage = chunk.DrainPressureData.DrainchunkPressureFlowStage;
            chunk.WaterFlowData.AddFlowStage(1, drainchunkPressureFlowStage);
        }

    }
}
