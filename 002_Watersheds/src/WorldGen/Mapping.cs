/*
 * Provides the shared math and caching behind watershed terrain generation. Angle helpers convert
 * between vectors and compass degrees (west 0, north 90, east 180, south 270) and compute shortest
 * signed turns, which AdjustAngle uses to steer one heading toward another. Coordinate helpers
 * turn world positions into chunk and region coordinates and flatten chunk cells into array
 * indices. SampleOceanOpacity ties these together: it finds the region, fetches that region's
 * ocean map from ThreadSafeRegionCache and blends four corner cells. The cache keeps generated
 * maps in a lazily created, size-limited MemoryCache. On a miss it generates the map under a
 * per-region striped lock and runs any registered post-processor before storing it.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Server;
using Vintagestory.ServerMods;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages;

namespace Watersheds.WorldGen;
/// <summary>
/// Stateless helpers plus nested coordinate types; the only shared mutable state lives in
/// ThreadSafeRegionCache.
/// </summary>
public static class Mapping
{
    /// <summary>
    /// These match CardinalVectorToDegreesPolarVector: +X comes out at 180 (east), -X at 360
    /// (west), +Y (the map's Z) at 270 (south) and -Y at 90 (north).
    /// </summary>
    public const int SOUTH_ANGLE = 270;
    public const int WEST_ANGLE = 0;
    public const int NORTH_ANGLE = 90;
    public const int EAST_ANGLE = 180;

    /// <summary>
    /// Edge length of a chunk in blocks; for in-chunk coordinates 0..31 the 2D index spans 0..1023
    /// and the 3D index 0..32767.
    /// </summary>
    public const int CHUNK_SIZE = 32;

    /// <summary>
    /// Atan2 gives (-π, π]; adding π turns this into (0, 360] degrees, a half-turn rotation that
    /// puts +X at 180 and +Y at 270. For example, (0, -2) gives atan2 -π/2, so 90 degrees with
    /// length 2. A vector along -X yields 360 rather than 0.
    /// </summary>
    public static PolarVector CardinalVectorToDegreesPolarVector(Vec2d cardinalVector)
    {
        double magnitude = cardinalVector.Length();
        double angleInRadians = Math.Atan2(cardinalVector.Y, cardinalVector.X);
        double angleInDegrees = (angleInRadians + Math.PI) * (180 / Math.PI);

        return new PolarVector((float)angleInDegrees, (float)magnitude);
    }

    /// <summary>
    /// Undoes the half turn added by CardinalVectorToDegreesPolarVector: adding 180 before taking
    /// cos and sin recovers the original direction. A slope of 180 degrees with magnitude 2 gives
    /// reverse angle 0 and the vector (2, 0), which converts back to 180 degrees.
    /// </summary>
    public static Vec2d SlopeToCardinalVector(Slope slope)
    {
        double reverseAngle = (slope.DegreesAngle + 180) % 360;
        double angleInRadians = reverseAngle * Math.PI / 180;

        double xForce = slope.Magnitude * Math.Cos(angleInRadians);
        double yForce = slope.Magnitude * Math.Sin(angleInRadians);

        return new Vec2d { X = xForce, Y = yForce };
    }

    /// <summary>
    /// For angles in [0, 360), the signed result is the shortest turn to add to fromAngle to reach
    /// toAngle, in [-180, 180]; unsigned it is that turn's size. From 100 to 40: difference 60
    /// becomes -60. From 10 to 200: difference -190 becomes -(360 - 190) = -170, turning back
    /// through 0. From 200 to 10: 190 becomes 170. An exact half turn gives 180 for a -180
    /// difference and -180 for +180.
    /// </summary>
    public static double GetDifferenceBetweenDegreeAngles(double fromAngle, double toAngle, bool signed = false)
    {
        double difference = fromAngle - toAngle;

        if (difference < 0)
        {
            if (difference >= -180) difference = -difference; // If Diff is Negative and between -180 and 0 then it's already shorter towards the positive
            else difference = -(360 + difference); // else diff is between -360..180, we want -179 turns to 179
        }
        else
        {
            if (difference <= 180) difference = -difference; // We want the opposite of the actual difference to get shortest path
            else difference = 360 - difference; // this gets closer towards the negative when over 180 degrees, so it evaluates closer towards the negative
        }

        if (!signed) difference = Math.Abs(difference);

        return difference;
    }

    /// <summary>
    /// Returns one degree angle adjusted towards the other angle passed in <br/>
    /// </summary>
    public static double AdjustAngle(double angle, double adjustToAngle, double adjustmentRateCoefficient, double adjustmentLimit = double.MaxValue)
    {
        // The signed turn sets the direction; its size is capped at adjustmentLimit before
        // scaling, so one step moves at most limit × coefficient degrees.
        double diff = GetDifferenceBetweenDegreeAngles(angle, adjustToAngle, signed: true);

        double adjustedAmount;
        if (diff >= 0) adjustedAmount = Math.Min(diff, adjustmentLimit) * adjustmentRateCoefficient; // This scales towards the adjustedAngle by a certain amount if diff is positive
        else adjustedAmount = Math.Max(diff, -adjustmentLimit) * adjustmentRateCoefficient; // This scales adjustedAngle by this amount if diff is negative

        // Angle 5 toward target 340 gives diff -35; with coefficient 0.5 the step is -17.5, so 5 -
        // 17.5 = -12.5, which stays negative after % and becomes 347.5 below. From 350 toward 10
        // with coefficient 0.5: diff 20, step 10, and 360 % 360 = 0.
        double adjustedAngle = (angle + adjustedAmount) % 360; // % 360 wraps around

        // Normalize to [0,360]
        if (adjustedAngle < 0) adjustedAngle = 360 + adjustedAngle;
        return adjustedAngle;
    }

    /// <summary>
    /// Converts world x, z coordinates to MapChunk coordinates
    /// </summary>
    public static SmallChunkMapCoordinate WorldToMapChunkCoordinate(this int worldX, int worldZ) => new(worldX / CHUNK_SIZE, worldZ / CHUNK_SIZE);

    /// <summary>
    /// Samples the ocean depth map at the given world position.
    /// Uses bilinear interpolation from the 4 surrounding depth map cells.
    /// </summary>
    public static float SampleOceanOpacity(int worldX, int worldZ)
    {
        WatershedsMod instance = WatershedsMod.Instance;
        MapLayerBase oceanGen = instance?.OceanDepthGenerator;
        // Before the server is up, or when no ocean generator is set, the opacity is 0 rather than
        // an exception.
        if (instance?.serverAPI == null || oceanGen == null) return 0f;

        // For non-negative coordinates, world (100, 70) gives chunk (3, 2); integer division
        // truncates toward zero.
        SmallChunkMapCoordinate chunkCoord = WorldToMapChunkCoordinate(worldX, worldZ);
        int chunkRegionSizeInChunks = MagicNum.ChunkRegionSizeInChunks;

        // The region is the chunk coordinate divided by the chunks per region, and the remainder
        // is the chunk's offset inside it; RegionMapCorners needs both to pick cells.
        MapCoordinate regionCoord = new MapCoordinate(chunkCoord.X / chunkRegionSizeInChunks, chunkCoord.Z / chunkRegionSizeInChunks);
        MapCoordinate chunkInRegion = new MapCoordinate(chunkCoord.X % chunkRegionSizeInChunks, chunkCoord.Z % chunkRegionSizeInChunks);

        int mapRegionSize = instance.serverAPI.WorldManager.RegionSize;
        // The cache key holds map type, region and generator class, so every "ocean" request with
        // this generator shares one cached map per region.
        IntDataMap2D oceanMap = ThreadSafeRegionCache.GetRegionMap(regionCoord, mapRegionSize, 5, TerraGenConfig.oceanMapScale, oceanGen, "ocean");
        // A null or empty map leaves all four corners at 0, so the sample is 0.
        RegionMapCorners corners = new(oceanMap, chunkRegionSizeInChunks, chunkInRegion);

        // World position within chunk (0-32)
        int worldWithinChunkX = worldX - chunkCoord.X * CHUNK_SIZE;
        // Offset inside the chunk, 0..31 for non-negative coordinates: world x 100 in chunk 3
        // gives 100 - 96 = 4, so the X blend weight is 4/32 = 0.125.
        int worldWithinChunkZ = worldZ - chunkCoord.Z * CHUNK_SIZE;

        // Blends the four integer corner values by the in-chunk fractions; at offset 0 the result
        // equals UpLeft and it nears the far corners only as the offset nears 32.
        return GameMath.BiLerp(corners.UpLeft, corners.UpRight, corners.BotLeft, corners.BotRight,
            ((float)worldWithinChunkX) / CHUNK_SIZE, ((float)worldWithinChunkZ) / CHUNK_SIZE);
    }

    /// <summary>
    /// Converts 3D chunk coordinates to a flattenned 1D index for the backing data array. Follows Y, Z, X format (U, V, W)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ChunkIndex3d(int x, int y, int z)
    {
        // Must match MapChunk.ChunkIndex3d: Y*32*32 + Z*32 + X
        return (y * CHUNK_SIZE + z) * CHUNK_SIZE + x;
    }

    /// <summary>
    /// Converts 2D chunk coordinates to a flattenned 1D index for the backing data array. (Follows Z, X format in this case)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ChunkIndex2d(int x, int z)
    {
        // Row-major with Z as the row: x 5, z 2 gives 2 × 32 + 5 = 69.
        return z * CHUNK_SIZE + x;
    }

    /// <summary>
    /// Converts a MapChunkCoordinate to an ordered 1D index for the lookup buffers for River Data and the Chunk Tasks
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long MapChunkCoordinateIndex2d(SmallChunkMapCoordinate mapCoord, int mapSizeX) => (long)mapCoord.Z * mapSizeX + mapCoord.X;

    /// <summary>
    /// Abs then % folds the angle into [0, 360). The method returns the compass label of the sector
    /// containing it, with the same convention as the angle constants. Checks run in order, so a
    /// value on a shared boundary such as 112.5 takes the earlier sector, N. A NaN input fails
    /// every comparison and returns null.
    /// </summary>
    public static string DegreeAngleToOrdinalDirection(this double degreeAngle)
    {
        degreeAngle = Math.Abs(degreeAngle);
        degreeAngle %= 360;

        if (degreeAngle >= 22.5 && degreeAngle <= 62.5) return "NW"; // Northwest
        if (degreeAngle >= 62.5 && degreeAngle <= 112.5) return "N"; // North
        if (degreeAngle >= 112.5 && degreeAngle <= 157.5) return "NE"; // Northeast
        if (degreeAngle >= 157.5 && degreeAngle <= 202.5) return "E"; // East
        if (degreeAngle >= 202.5 && degreeAngle <= 247.5) return "SE"; // Southeast
        if (degreeAngle >= 247.5 && degreeAngle <= 292.5) return "S"; // South
        if (degreeAngle >= 292.5 && degreeAngle <= 337.5) return "SW"; // Southwest
        if (degreeAngle >= 337.5 || degreeAngle <= 22.5) return "W"; // West
        return null;
    }

    /// <summary>
    /// Returns wether two chunk map coordinates pass the two folds chunk adjacency parity condition
    /// </summary>
    public static bool AreChunksAdjacent(SmallChunkMapCoordinate chunkOneCoord, SmallChunkMapCoordinate chunkTwoCoord)
    {
        // True only for orthogonal neighbours: the absolute offsets must be one on one axis and
        // zero on the other. So (3,4) and (4,4) pass, while diagonals like (3,4) and (4,5) and
        // identical coordinates do not.
        int xDistanceSquared = Math.Abs(chunkOneCoord.X - chunkTwoCoord.X);
        int zDistanceSquared = Math.Abs(chunkOneCoord.Z - chunkTwoCoord.Z);

        return (xDistanceSquared == 1 && zDistanceSquared == 0)
            || (xDistanceSquared == 0 && zDistanceSquared == 1);
    }

    /// <summary>
    /// Serialized with protobuf-net; member numbers 1 and 2 identify X and Z in the wire format, so
    /// they must stay fixed for earlier data to read back.
    /// </summary>
    [ProtoContract]
    public struct MapCoordinateFloat(float X, float Z) : IEquatable<MapCoordinateFloat>
    {
        [ProtoMember(1)]
        public float X { readonly get; set; } = X;

        [ProtoMember(2)]
        public float Z { readonly get; set; } = Z;

        public override readonly string ToString() => $"X: {X}, Z: {Z}";

        /// <summary>
        /// Scalar operators act on both components alike, e.g. (3, 7) % 2 gives (1, 1); % keeps the
        /// sign of the left operand, so (-3, 7) % 2 gives (-1, 1).
        /// </summary>
        public static MapCoordinateFloat operator /(MapCoordinateFloat a, float b) => new MapCoordinateFloat()
        {
            X = a.X / b,
            Z = a.Z / b
        };
        public static MapCoordinateFloat operator *(MapCoordinateFloat a, float b) => new MapCoordinateFloat()
        {
            X = a.X * b,
            Z = a.Z * b
        };
        public static MapCoordinateFloat operator %(MapCoordinateFloat a, float b) => new MapCoordinateFloat()
        {
            X = a.X % b,
            Z = a.Z % b
        };
        /// <summary>
        /// Vector addition and subtraction are component-wise.
        /// </summary>
        public static MapCoordinateFloat operator +(MapCoordinateFloat a, MapCoordinateFloat b) => new MapCoordinateFloat()
        {
            X = a.X + b.X,
            Z = a.Z + b.Z
        };
        public static MapCoordinateFloat operator -(MapCoordinateFloat a, MapCoordinateFloat b) => new MapCoordinateFloat()
        {
            X = a.X - b.X,
            Z = a.Z - b.Z
        };
        /// <summary>
        /// Exact float comparison on both components, with no tolerance.
        /// </summary>
        public static bool operator ==(MapCoordinateFloat left, MapCoordinateFloat right) => left.X == right.X && left.Z == right.Z;
        public static bool operator !=(MapCoordinateFloat left, MapCoordinateFloat right) => !(left == right);

        public readonly bool Equals(MapCoordinateFloat other) => X.Equals(other.X) && Z.Equals(other.Z);
        public override readonly bool Equals(object obj)
        {
            if (obj is MapCoordinateFloat)
            {
                MapCoordinateFloat mapCoordinate = (MapCoordinateFloat)obj;
                return Equals(mapCoordinate);
            }
            return false;
        }
        /// <summary>
        /// Hashes the same two components Equals compares, so equal values hash alike in
        /// dictionaries and sets.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(X, Z);
    }

    /// <summary>
    /// Computes the four orthogonal neighbours of one chunk once, at construction. North is Z - 1
    /// and south Z + 1, matching the +Y-is-south angle convention above.
    /// </summary>
    public class CardinalNeighbourCoords
    {
        public readonly SmallChunkMapCoordinate chunkWithNeighbours;

        public readonly SmallChunkMapCoordinate north;
        public readonly SmallChunkMapCoordinate east;
        public readonly SmallChunkMapCoordinate south;
        public readonly SmallChunkMapCoordinate west;

        public readonly List<SmallChunkMapCoordinate> neighbourList;

        public CardinalNeighbourCoords(SmallChunkMapCoordinate chunkWithNeighbours)
        {
            this.chunkWithNeighbours = chunkWithNeighbours;

            north = new SmallChunkMapCoordinate(chunkWithNeighbours.X, chunkWithNeighbours.Z - 1);
            east = new SmallChunkMapCoordinate(chunkWithNeighbours.X + 1, chunkWithNeighbours.Z);
            south = new SmallChunkMapCoordinate(chunkWithNeighbours.X, chunkWithNeighbours.Z + 1);
            west = new SmallChunkMapCoordinate(chunkWithNeighbours.X - 1, chunkWithNeighbours.Z);

            const int CARDINALS_COUNT = 4;
            // SetCount sizes the list to four without Add, so the span writes go straight into its
            // backing array; neighbourList order is always north, east, south, west.
            List<SmallChunkMapCoordinate> list = new(CARDINALS_COUNT);
            CollectionsMarshal.SetCount(list, CARDINALS_COUNT);
            Span<SmallChunkMapCoordinate> span = CollectionsMarshal.AsSpan(list);
            span[0] = north;
            span[1] = east;
            span[2] = south;
            span[3] = west;
            neighbourList = list;
        }
    }

    /// <summary>
    /// Integer map samples at the four corners of one chunk, in region-map cell units; all stay 0
    /// when the map is missing.
    /// </summary>
    public struct RegionMapCorners
    {
        public int UpLeft = 0;
        public int UpRight = 0;
        public int BotLeft = 0;
        public int BotRight = 0;
        public RegionMapCorners(IntDataMap2D regionMap, int regionChunkSize, MapCoordinate chunkInRegionCoordinate)
        {
            if (regionMap == null || regionMap.Data.Length == 0) return;

            // Cells per chunk along each axis: a chunk at offset c covers cells c × scale up to (c
            // + 1) × scale. If InnerSize were 8 and a region held 16 chunks, scale is 0.5; chunk 3
            // reads left column (int)1.5 = 1 and right column (int)2.0 = 2.
            float chunkToRegionScale = (float)regionMap.InnerSize / regionChunkSize;
            UpLeft = regionMap.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * chunkToRegionScale), (int)(chunkInRegionCoordinate.Z * chunkToRegionScale));
            // The right and bottom corners sit one chunk-width further. For the last chunk in a
            // region they reach index InnerSize, one past the interior, so that read lands in the
            // map's padding.
            UpRight = regionMap.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * chunkToRegionScale + chunkToRegionScale), (int)(chunkInRegionCoordinate.Z * chunkToRegionScale));
            BotLeft = regionMap.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * chunkToRegionScale), (int)(chunkInRegionCoordinate.Z * chunkToRegionScale + chunkToRegionScale));
            BotRight = regionMap.GetUnpaddedInt((int)(chunkInRegionCoordinate.X * chunkToRegionScale + chunkToRegionScale), (int)(chunkInRegionCoordinate.Z * chunkToRegionScale + chunkToRegionScale));
        }
    }

    /// <summary>
    /// Numbered south, west, north, east, an order different from neighbourList's north, east,
    /// south, west.
    /// </summary>
    public enum CardinalDirection
    {
        SOUTH = 0,
        WEST = 1,
        NORTH = 2,
        EAST = 3
    }

    /// <summary>
    /// Shares generated region maps across threads. Reads go straight to MemoryCache. Only a miss
    /// takes a striped lock, rechecks, generates and stores the map, so each key is generated once
    /// while its stripe is held. Generators come from per-thread instances when a factory is
    /// registered, otherwise from the caller's generator under a lock on it.
    /// </summary>
    public static class ThreadSafeRegionCache
    {
        private static readonly object _initLock = new();
        private static volatile MemoryCache _MasterCache = null;
        private static MemoryCache MasterCache
        {
            get
            {
                // Double-checked lazy creation: the volatile read skips the lock once the cache
                // exists, and the ??= under the lock keeps two racing threads from each creating
                // one. Dispose and ClearMasterCache null the field, so the next access builds a
                // fresh cache.
                if (_MasterCache is null)
                {
                    lock (_initLock)
                    {
                        // Every entry is stored with Size 1, so SizeLimit caps the number of maps
                        // rather than bytes; CompactionPercentage 0.1 makes compaction remove
                        // about a tenth of the entries when the limit is hit.
                        _MasterCache ??= new MemoryCache(new MemoryCacheOptions
                        {
                            SizeLimit = WatershedsConfigAccess.REGION_MAP_MASTER_CACHE_SIZE_LIMIT,
                            CompactionPercentage = 0.1
                        });
                    }
                }
                return _MasterCache;
            }
        }

        // Striped lock pool: primary locks for regions in each map type
        // Each lock stripe is an array of RegionLockStripeCount lock objects
        private static readonly ConcurrentDictionary<string, object[]> regionLockStripesByType = new();
        /// <summary>
        /// Builds one array of RegionLockStripeCount distinct lock objects for a map type.
        /// </summary>
        private static object[] CreateStripePool() // A lock factory essentially
        {
            object[] laggingStripe = new object[RegionLockStripeCount];
            for (int i = 0; i < RegionLockStripeCount; i++)
                laggingStripe[i] = new object();
            return laggingStripe;
        }

        // Generator delegate factories: deferred construction at terrain pass init time (captured config)
        private static readonly ConcurrentDictionary<string, Func<MapLayerBase>> generatorFactories = new();

        // Thread-local generator instances: one per thread per map type
        private static readonly ConcurrentDictionary<string, ThreadLocal<MapLayerBase>> threadLocalGenerators = new();

        // Optional custom post-processor delegates per map type
        private static readonly ConcurrentDictionary<string, Action<IntDataMap2D, int, int>> postProcessors = new();

        /// <summary>
        /// Register a post-processor delegate for a specific map type
        /// The post-processor will be invoked after map generation with signature:
        /// postProcessor(mapData, regionX, regionZ)
        /// </summary>
        public static void RegisterPostProcessor(string mapType, Action<IntDataMap2D, int, int> postProcessor)
        {
            // The last registration wins per map type. The delegate runs on generated and
            // externally stored maps before they are cached; maps already in the cache are not
            // reprocessed.
            postProcessors[mapType] = postProcessor;
        }

        /// <summary>
        /// Register a deferred generator factory for a map type. The factory is invoked lazily the
        /// first time a generation is needed on each thread, so it observes world configuration as
        /// of terrain pass init rather than registration time, and a factory failure surfaces in
        /// context instead of at the (much earlier) registration time.
        /// </summary>
        public static void RegisterGeneratorFactory(string mapType, Func<MapLayerBase> factory)
        {
            // The old ThreadLocal is removed and disposed, and each thread calls the new factory
            // on its first use. Between the remove and the store a lookup finds nothing, and
            // GenerateNewMap falls back to the caller's generator.
            generatorFactories[mapType] = factory;
            // A (re)registration must take precedence over a lazily-created cached per-thread
            // instance: replace whatever instance exists for this map type.
            ThreadLocal<MapLayerBase> replacement = new(() => factory(), trackAllValues: false);
            if (threadLocalGenerators.TryRemove(mapType, out ThreadLocal<MapLayerBase> old)) old.Dispose();
            threadLocalGenerators[mapType] = replacement;
        }

        /// <summary>
        /// Get or create a thread-local generator instance for the given map type.
        /// Uses registered factory to create on first access per thread.
        /// </summary>
        private static MapLayerBase GetThreadLocalGenerator(string mapType)
        {
            // Returns null when no factory was registered for the type, which sends GenerateNewMap
            // to the locked shared-generator path.
            if (threadLocalGenerators.TryGetValue(mapType, out ThreadLocal<MapLayerBase> threadLocal))
            {
                return threadLocal.Value; // First access on this thread creates the instance
            }
            return null;
        }

        /// <summary>Pick a lock stripe for a region by hashing its coordinates (non-negative, bounded).</summary>
        private static object GetRegionLock(string mapType, MapCoordinate regionCoordinate)
        {
            // GetOrAdd may build a spare pool under a race, but every caller receives the one
            // stored array, so a region always maps to the same lock object.
            object[] stripes = regionLockStripesByType.GetOrAdd(mapType, _ => CreateStripePool());
            int hash = HashCode.Combine(regionCoordinate.X, regionCoordinate.Z);
            // Casting to uint makes the hash non-negative before the modulo, giving an index
            // 0..63; distinct regions can share a stripe and then wait on each other's generation.
            return stripes[(int)((uint)hash % RegionLockStripeCount)];
        }

        // Serialize master-cache interaction per region; RegionLockStripeCount (64) locks buy most of
        // the benefit of region-granular locking at a fraction of the lock-object and
        // ConcurrentDictionary overhead, since cache hits dominate.
        private const int RegionLockStripeCount = 64;

        /// <summary>
        /// Gets a region map from cache or generates it if needed
        /// Thread-safe with striped locking - only locks when cache miss occurs
        /// Post-processing is handled inside this method to ensure it happens under the same lock
        /// </summary>
        public static IntDataMap2D GetRegionMap(MapCoordinate regionCoordinate, int regionSize, int padding, int mapScale, MapLayerBase mapGen, string mapType)
        {
            if (mapGen == null)
                throw new ArgumentNullException(nameof(mapGen), $"Map generator for '{mapType}' is null.");

            // Keyed by map type, region and generator class name; two generator classes serving
            // one map type get separate entries.
            string masterKey = $"{mapType}:{regionCoordinate.X}:{regionCoordinate.Z}:{mapGen.GetType().Name}";

            // Fast path: check master cache first (no locking needed for cache hits)
            try
            {
                // A cache hit returns without locking.
                if (MasterCache.TryGetValue(masterKey, out IntDataMap2D cachedMap))
                {
                    return cachedMap;
                }

                // Only a miss reaches the stripe lock; the second lookup inside it catches a map
                // stored by another thread while this one waited.
                object regionLock = GetRegionLock(mapType, regionCoordinate);

                Stopwatch waitStopwatch = Stopwatch.StartNew();
                lock (regionLock) // Striped locking minimizes contention
                {
                    waitStopwatch.Stop();

                    // Check master cache again after acquiring the lock (in case another thread just created it)
                    if (MasterCache.TryGetValue(masterKey, out IntDataMap2D cachedInLock))
                    {
                        return cachedInLock;
                    }

                    // Cache miss - generate new map
                    RecordMapTypeMiss(mapType);
                    // Generation and post-processing finish before the map is stored, so readers
                    // never get an unprocessed map from the cache.
                    IntDataMap2D map = GenerateNewMap(regionCoordinate, regionSize, padding, mapScale, mapGen, mapType);

                    CacheRegionMap(masterKey, map);
                    return map;
                }
            }
            catch (ObjectDisposedException)
            {
                // Covers access after the cache was disposed: the map is generated and returned
                // but not stored.
                return GenerateNewMap(regionCoordinate, regionSize, padding, mapScale, mapGen, mapType); // Cache was disposed during shutdown - just generate without caching
            }
        }

        /// <summary>
        /// Get-or-add entry point for map types that arrive through their own patch rather than
        /// through GenLayer (the deferred UpheavalMap lever). The factory runs at most once per
        /// region under the same striped lock; on hit the factory is skipped.
        /// </summary>
        public static IntDataMap2D GetOrAddRegionMap(string mapType, MapCoordinate regionCoordinate, Func<IntDataMap2D> factory)
        {
            // External maps use a key without the generator name, so StoreRegionMap and this
            // method read and write the same entry.
            string masterKey = ExternalMapKey(mapType, regionCoordinate);
            try
            {
                if (MasterCache.TryGetValue(masterKey, out IntDataMap2D cachedMap))
                {
                    return cachedMap;
                }
                lock (GetRegionLock(mapType, regionCoordinate))
                {
                    if (MasterCache.TryGetValue(masterKey, out cachedMap))
                    {
                        return cachedMap;
                    }
                    // The factory runs under the stripe lock only after both lookups miss; a null
                    // result caches nothing, so the next call runs the factory again.
                    IntDataMap2D fresh = factory();
                    if (fresh == null) return null; // unpopulated: nothing cached
                    PostProcessAndCacheExternalMap(mapType, regionCoordinate, masterKey, fresh);
                    return fresh;
                }
            }
            catch (ObjectDisposedException)
            {
                // This fallback runs the factory without post-processing or caching.
                return factory(); // shutdown race: uncached fallback
            }
        }

        /// <summary>
        /// Store (overwrite) the cached map for an externally assembled map type: the producing
        /// side calls this after (re)assembling, and the post-processor runs against the new
        /// content before it is cached. Used by the upheaval bridge to make each mode
        /// transition take effect exactly once.
        /// </summary>
        public static void StoreRegionMap(string mapType, MapCoordinate regionCoordinate, IntDataMap2D map)
        {
            // Null maps are ignored; otherwise Set overwrites any cached entry, and that entry's
            // eviction callback subtracts the old map's bytes.
            if (map == null) return;
            try
            {
                PostProcessAndCacheExternalMap(mapType, regionCoordinate, ExternalMapKey(mapType, regionCoordinate), map);
            }
            catch (ObjectDisposedException)
            {
                // Shutdown race: the transition is moot once the engine is disposing the cache.
            }
        }

        // External map types are region-keyed (the map IS its region); GenLayer types are keyed
        // per generator instance because several instances can serve the same map type over
        // different padded areas (Terrain 1-cell vs Decor 4-cell for the derived base maps).
        private static string ExternalMapKey(string mapType, MapCoordinate regionCoordinate)
            => $"{mapType}:{regionCoordinate.X}:{regionCoordinate.Z}";

        /// <summary>
        /// Runs the type's registered post-processor, if any, on the map in place, then caches it.
        /// </summary>
        private static void PostProcessAndCacheExternalMap(string mapType, MapCoordinate regionCoordinate, string masterKey, IntDataMap2D map)
        {
            if (postProcessors.TryGetValue(mapType, out Action<IntDataMap2D, int, int> postProcessor))
            {
                postProcessor(map, regionCoordinate.X, regionCoordinate.Z);
            }

            CacheRegionMap(masterKey, map);
        }

        /// <summary>
        /// Number of region maps currently resident in the shared cache.
        /// Surfaced by the chunk benchmark: resident memory is the benefit-side number
        /// that size and window knobs trade against throughput.
        /// </summary>
        public static int ResidentRegionMapCount
        {
            // Returns 0 instead of throwing when the cache cannot be read, e.g. after disposal.
            get
            {
                try { return MasterCache.Count; }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Running byte total, changed only through Interlocked: CacheRegionMap adds each stored
        /// map and the eviction callback subtracts it.
        /// </summary>
        private static long residentRegionMapBytes = 0;
        /// <summary>
        /// Approximate resident bytes held by cached region maps (their int32 data arrays),
        /// maintained on insert/evict so reading it is O(1).
        /// </summary>
        public static long ResidentRegionMapBytes => Math.Max(0L, Interlocked.Read(ref residentRegionMapBytes));

        /// <summary>
        /// Configured entry limit for the cache (the protected invariant).
        /// </summary>
        public static int RegionMapEntryLimit => WatershedsConfigAccess.REGION_MAP_MASTER_CACHE_SIZE_LIMIT;

        private static void CacheRegionMap(string masterKey, IntDataMap2D map)
        {
            long approximateRegionMapBytes = MeasureRegionMapBytes(map);
            // Size 1 counts this entry against the entry limit; the sliding expiration drops a map
            // not read for 30 minutes.
            MemoryCacheEntryOptions entryOptions = new()
            {
                Size = 1,
                SlidingExpiration = TimeSpan.FromMinutes(30)
            };
            // Fires on removal, replacement, expiry or compaction and subtracts the evicted map's
            // measured bytes; being static, the lambda captures nothing.
            _ = entryOptions.RegisterPostEvictionCallback(static (_, evictedValue, _, _) =>
                Interlocked.Add(ref residentRegionMapBytes, -MeasureRegionMapBytes(evictedValue as IntDataMap2D)));
            _ = Interlocked.Add(ref residentRegionMapBytes, approximateRegionMapBytes);
            _ = MasterCache.Set(masterKey, map, entryOptions);
        }

        /// <summary>
        /// Four bytes per int plus 64: a 1,024-cell map measures 4,160 bytes; a null map or array
        /// counts 0.
        /// </summary>
        private static long MeasureRegionMapBytes(IntDataMap2D map)
        {
            if (map?.Data == null) return 0L;
            return (map.Data.Length * (long)sizeof(int)) + 64L; // int32 payload + small fixed overhead
        }

        private static IntDataMap2D GenerateNewMap(MapCoordinate regionCoordinate, int regionSize, int padding, int mapScale, MapLayerBase mapGen, string mapType)
        {
            IntDataMap2D map;

            // Calculate region dimensions
            int regionMapSize = regionSize / mapScale;
            // Region (2, 3) with, say, regionSize 512 and mapScale 32 has 16 cells per side;
            // padding 5 moves the origin to (27, 43) and widens each side to 26 cells.
            int sizedRegionX = regionCoordinate.X * regionMapSize - padding;
            int sizedRegionZ = regionCoordinate.Z * regionMapSize - padding;
            int sizedMapSizeX = regionMapSize + 2 * padding;
            int sizedMapSizeZ = regionMapSize + 2 * padding;

            map = new IntDataMap2D();

            Stopwatch generateNewMapTimer = Stopwatch.StartNew();

            MapLayerBase threadLocalGenerator = GetThreadLocalGenerator(mapType);
            // A registered per-thread generator needs no lock; otherwise the shared mapGen is
            // locked so only one thread runs GenLayer on it at a time.
            if (threadLocalGenerator != null)
            {
                map.Data = threadLocalGenerator.GenLayer(sizedRegionX, sizedRegionZ, sizedMapSizeX, sizedMapSizeZ);
            }
            else
            {
                lock (mapGen)
                {
                    map.Data = mapGen.GenLayer(sizedRegionX, sizedRegionZ, sizedMapSizeX, sizedMapSizeZ);
                }
            }
            generateNewMapTimer.Stop();

            // Store metadata
            map.Size = sizedMapSizeX;
            // Both pads equal the requested padding, and Size is the X extent, which equals the Z
            // extent since both use the same formula.
            map.TopLeftPadding = padding;
            map.BottomRightPadding = padding;

            // Post-process if a specific postProcessor was registered in Terrain passes or otherwise
            if (postProcessors.TryGetValue(mapType, out Action<IntDataMap2D, int, int> postProcessor))
            {
                // Post-processing runs before the landform capture below and before the caller
                // caches the map.
                postProcessor(map, regionCoordinate.X, regionCoordinate.Z);
            }

            if (mapType == "landform")
            {
                // See Patches/TerraPretyUpliftBridge.cs: watershed float field for the Uplift pass
                // and the post-GenLayer landform snapshot for the bridge's re-levelling stamp.
                Patches.TerraPretyUpliftBridge.CaptureAfterLandformGen(regionCoordinate.X, regionCoordinate.Z);
            }

            return map;
        }

        private static void RecordMapTypeMiss(string mapType)
        {
        }

        /// <summary>
        /// Disposes the cache and every per-thread generator and clears all registrations, so
        /// factories and post-processors must be registered again before further use. The next
        /// cache access creates a new empty cache.
        /// </summary>
        public static void Dispose()
        {
            _MasterCache?.Dispose();
            _MasterCache = null; // in case of instance reuse

            // Dispose all thread-local generators
            foreach (KeyValuePair<string, ThreadLocal<MapLayerBase>> pair in threadLocalGenerators)
            {
                pair.Value?.Dispose();
            }
            threadLocalGenerators.Clear();
            generatorFactories.Clear();

            postProcessors.Clear();
        }

        /// <summary>Drop everything cached so far. Test-only hook ensuring we dont immediately reuse static managed memory from a prior run</summary>
        public static void ClearMasterCache()
        {
            // Unlike Dispose, this keeps generator and post-processor registrations.
            _MasterCache?.Dispose();
            _MasterCache = null;
        }
    }

    /// <summary>
    /// The struct holds only array references, so copies of it share the same arrays.
    /// </summary>
    public struct ThreadLocalTempData
    {
        public double[] LerpedAmplitudes;
        public double[] LerpedThresholds;
    }

    public struct WeightedTaper
    {
        public float TerrainYPos;
        /// <summary>
        /// Higher the Weight the more this taper's Terrain position will affect the final system
        /// </summary>
        public float Weight;
    }
}
