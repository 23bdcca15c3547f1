/*
 * Estimates how much light nearby glowing blocks throw onto the player's eyes while the player
 * stands in darkness. GetDynamicLightLevel throttles scans and caches the last result. A scan
 * exits early in bright block or sun light; otherwise it asks DynamicLightDetector for sources and
 * returns the first source that yields a positive value. For each source, two planes through the
 * light are sampled as concentric rings of block offsets, precomputed once per radius, and a
 * sample counts only if a voxel ray march to the player's eye meets no solid block in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace DarkVision
{
    /// <summary>
    /// Handles dynamic lighting calculations based on light emitted from blocks in the environment.
    /// Uses 2D billboard technique to calculate light distribution.
    /// </summary>
    public class DynamicLightSystem
    {
        private readonly ICoreClientAPI capi;
        private DarkVisionConfig config;
        private DebugSystem debugSystem;
        private DynamicLightDetector lightDetector;
        
        // Cached ring patterns (radii -> positions)
        // Pre-calculated to avoid per-frame trigonometry
        [SuppressMessage("Style", "IDE0028:Simplify collection initialization")]
        private static Dictionary<int, (int dx, int dy)[]> ringPatternCache = new Dictionary<int, (int, int)[]>();
        /// <summary>
        /// Radius the static ring cache was last built for; UpdateConfig compares it with the new
        /// DynamicLightsMaxRings to decide whether to rebuild. This field and ringPatternCache are
        /// static, so every instance shares, and rebuilds, the same patterns.
        /// </summary>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value")]
        private static int lastMaxRings = 0;
        
        
        // Cached block lookup strings to avoid repeated ToLower() calls
        [SuppressMessage("Style", "IDE0028:Simplify collection initialization")]
        private Dictionary<int, string> blockCodeCache = new Dictionary<int, string>();
        /// <summary>
        /// Memo of IsSolidBlock answers by block id. The answer depends on
        /// config.TransparentBlocks, so UpdateConfig empties it, while the lowercased code strings
        /// in blockCodeCache do not depend on config and are kept.
        /// </summary>
        [SuppressMessage("Style", "IDE0028:Simplify collection initialization")]
        private Dictionary<int, bool> blockSolidityCache = new Dictionary<int, bool>();
        
        // Performance constants
        // NOTE: These are hardcoded performance optimizations, NOT user-configurable.
        // Vanilla light range is 12, so caching light < 12 is safe.
        // This only affects indoor caves where we have block light.
        // Outdoor physics handles sun brightness which changes over time.
        private const int EARLY_EXIT_BLOCK_LIGHT = 12;  // Vanilla light range
        /// <summary>
        /// A scan is skipped when block light at the player's block reaches 12, or when sun light
        /// minus SunLightCompensation reaches 6; see ScanNearbyLights.
        /// </summary>
        private const int EARLY_EXIT_SUN_LIGHT = 6;     // Significant sun reduction
        /// <summary>
        /// Substituted for a near-zero direction component in HasLineOfSight so the per-axis
        /// divisions stay finite.
        /// </summary>
        private const double DDA_EPSILON = 0.0001;      // Prevent division by zero in DDA algorithm
        /// <summary>
        /// Distance in blocks between successive rings, so ring n sits n blocks from the light
        /// along the plane axes.
        /// </summary>
        private const float RING_SPACING = 1f;          // 1 block spacing per ring (uniform)
        
        // Debug tracking
        private long lastDynamicLightDebugMs = 0;
        /// <summary>
        /// Minimum gap in world milliseconds between dynamic-light log lines; a single timer covers
        /// all sources.
        /// </summary>
        private const long DYNAMIC_LIGHT_DEBUG_INTERVAL = 2000; // Print debug every 2 seconds
        /// <summary>
        /// When true, CalculateBillboard2D scans every ring instead of stopping at the first
        /// visible point. Because a ring's value never rises with radius, the returned value is the
        /// same either way; only the number of LOS checks and particles grows.
        /// </summary>
        public bool ShowAllRings { get; set; } = false; // Visualize all rings, not just the contributing one
        /// <summary>
        /// Turns on a VisualizeRingPoint particle at every sample point that passes its
        /// line-of-sight test.
        /// </summary>
        public bool EnableDynamicLightParticles { get; set; } = false; // Spawn particles for dynamic light voxels (for real-time visualization)

        /// <summary>
        /// World time of the last real scan; starting at 0 means the first scan happens once nowMs
        /// reaches DynamicLightsUpdateInterval.
        /// </summary>
        private long lastScanMs = 0;
        /// <summary>
        /// Value served between scans. Disabling the feature returns 0 without clearing it, so
        /// re-enabling within the interval serves the old result.
        /// </summary>
        private float cachedDynamicLight = 0f;

        // Reused block position for LOS checks (reduces GC pressure)
        private readonly BlockPos tempLosPos = new BlockPos(0);

        /// <summary>
        /// Builds its own DynamicLightDetector from the same config and fills the shared ring cache
        /// for config.DynamicLightsMaxRings, so every pattern exists before the first scan.
        /// </summary>
        public DynamicLightSystem(ICoreClientAPI api, DarkVisionConfig config, DebugSystem debug)
        {
            this.capi = api;
            this.config = config;
            this.debugSystem = debug;
            lightDetector = new DynamicLightDetector(api, config, debug);
            
            // Pre-calculate ring patterns for common max ring values
            PreCalculateRingPatterns();
        }
        
        public void UpdateConfig(DarkVisionConfig newConfig)
        {
            config = newConfig;
            // The detector holds its own config reference, so it has to be updated alongside this
            // one.
            lightDetector.UpdateConfig(newConfig);
            // Clear block solidity cache (config may have changed transparent blocks)
            blockSolidityCache.Clear();
            
            // If max rings changed, re-calculate patterns
            if (lastMaxRings != config.DynamicLightsMaxRings)
            {
                // Rebuilding is keyed only on the ring count, because the patterns depend on
                // nothing else.
                PreCalculateRingPatterns();
            }
        }
        
        /// <summary>
        /// Pre-calculates billboard positions for all ring radii up to max.
        /// Eliminates per-frame trigonometry.
        /// </summary>
        private void PreCalculateRingPatterns()
        {
            // Clear existing cache
            ringPatternCache.Clear();
            
            // CalculateBillboard2D never asks for a radius above DynamicLightsMaxRings, so every
            // radius 1..max it reads has an entry. With maxRings 0 the cache stays empty and only
            // ring 0 is ever sampled.
            int maxRings = config.DynamicLightsMaxRings;
            lastMaxRings = maxRings;
            
            // Pre-calculate ring patterns for all radii from 1 to maxRings
            for (int ring = 1; ring <= maxRings; ring++)
            {
                // The point count is twice the circumference, one point per half block: ring 1
                // gives ceil(2π / 0.5) = ceil(12.57) = 13 points, ring 3 gives ceil(18.85 / 0.5) =
                // 38.
                float ringSpacing = RING_SPACING;
                
                // Calculate circumference
                double circumference = 2 * Math.PI * ring;
                
                // Calculate number of points needed (with 50% overlap)
                int pointCount = Math.Max(8, (int)Math.Ceiling(circumference / (ringSpacing * 0.5)));
                
                // Use HashSet to remove duplicates (critical for small rings where points round to same voxel)
                HashSet<(int, int)> uniquePositions = new HashSet<(int, int)>();
                
                // Calculate all unique positions for this ring
                for (int i = 0; i < pointCount; i++)
                {
                    // Calculate angle for this point
                    double angle = 2 * Math.PI * i / pointCount;
                    
                    // Calculate direction vector from billboard center
                    double dirX = Math.Cos(angle) * ring * ringSpacing;
                    // dx runs along the plane's right axis and dy along its up axis; in the
                    // horizontal plane up is +Z, so dy is a Z offset, not a height.
                    double dirY = Math.Sin(angle) * ring * ringSpacing;
                    
                    // Floor to get block voxel offset
                    int dx = (int)Math.Floor(dirX);
                    // Flooring maps each point to the block that contains it. On ring 1 every
                    // coordinate lies in [-1, 1], so the 13 points fall into at most 9 distinct
                    // offsets, which the set then reduces to unique entries.
                    int dy = (int)Math.Floor(dirY);
                    
                    // Add to HashSet (automatically removes duplicates)
                    uniquePositions.Add((dx, dy));
                }
                
                // Store as array in cache
                ringPatternCache[ring] = uniquePositions.ToArray();
            }
        }
        
        /// <summary>
        /// Calculates dynamic light contribution from blocks using 2D billboard technique
        /// Returns light level from 0.0 (no contribution) to playerLight (max cap)
        /// </summary>
        public float GetDynamicLightLevel(EntityPlayer player, long nowMs)
        {
            // The early returns leave lastScanMs untouched, so once the feature is on again a scan
            // runs as soon as the interval since the previous scan has passed.
            if (player == null || player.Pos == null)
                return 0f;

            if (!config.DynamicLightsEnabled)
                return 0f;

            // Throttle scanning
            if (nowMs - lastScanMs < config.DynamicLightsUpdateInterval)
            {
                // Calls within DynamicLightsUpdateInterval ms of the last scan reuse its result:
                // with 500 ms, a scan at 1000 also serves 1300, and the next scan runs at 1500.
                return cachedDynamicLight;
            }
            // The timestamp is taken before scanning, so the interval is measured from the start
            // of one scan to the start of the next.
            lastScanMs = nowMs;

            // Calculate new value
            float result = ScanNearbyLights(player, nowMs);
            cachedDynamicLight = result;
            return result;
        }

        /// <summary>
        /// Works in two stages: a cheap check of the light values at the player's own block, then a
        /// per-source evaluation that stops at the first source whose contribution survives the
        /// distance falloff.
        /// </summary>
        private float ScanNearbyLights(EntityPlayer player, long nowMs)
        {
            
            // Get player position and eye position for distance calculations
            Vec3d playerPos = player.Pos.XYZ;
            // The eye, not the feet, is the endpoint of every line-of-sight ray; both positions
            // are also handed to the detector.
            Vec3d playerEye = playerPos.AddCopy(player.LocalEyePos);
            
            // Early exit: Check if player is near any light sources (vanilla performance optimization)
            BlockPos playerBlockPos = player.Pos.AsBlockPos;
            int blockLight = capi.World.BlockAccessor.GetLightLevel(playerBlockPos, EnumLightLevelType.OnlyBlockLight);
            
            // Sun light is reduced by SunLightCompensation truncated to an integer: sun 9 with
            // compensation 4.7 gives 9 - 4 = 5, which is below 6, so the scan goes on.
            int sunLightAtPos = capi.World.BlockAccessor.GetLightLevel(playerBlockPos, EnumLightLevelType.TimeOfDaySunLight);
            // Sun light compensation offset is subtracted from actual sun light
            int currentSunLight = sunLightAtPos - (int)config.SunLightCompensation;
            
            // If player is in bright light (caves with torches/lava or bright day), skip dynamic light calculation
            if (blockLight >= EARLY_EXIT_BLOCK_LIGHT || currentSunLight >= EARLY_EXIT_SUN_LIGHT)
            {
                // This 0 is cached like any other scan result, so it is served until the next
                // interval elapses.
                return 0f;
            }
            
            // Detect nearby light sources using new detector
            List<DynamicLightDetector.LightSource> lightSources = lightDetector.DetectLightSources(player, playerPos, playerEye, nowMs);
            
            // Calculate light contributions from detected sources
            int processedSources = 0;
            // The cap counts sources visited, including those that contribute nothing, in the
            // order DetectLightSources returns them.
            int maxSourcesToProcess = config.DynamicLightsMaxSources;
            foreach (DynamicLightDetector.LightSource source in lightSources)
            {
                // Limit number of sources processed for performance
                if (processedSources >= maxSourcesToProcess)
                    break;
                processedSources++;
                
                // Calculate light contribution from this source
                float lightContribution = CalculateBillboardLightContribution(source.Position, playerEye, source.Intensity, source.Distance);
                
                // Only positive ring results go through the distance falloff; a source at or
                // beyond RaycastMaxDistance ends up at 0 and the loop moves on to the next source.
                if (lightContribution > 0f)
                {
                    // Calculate distance-based multiplier
                    float distanceMultiplier = CalculateDistanceMultiplier(source.Distance);
                    
                    // Apply distance multiplier to light contribution (not as separate cap)
                    float finalLightContribution = lightContribution * distanceMultiplier;
                    
                    // Debug: Print dynamic light info periodically
                    if (debugSystem.IsDebugEnabled && (nowMs - lastDynamicLightDebugMs) >= DYNAMIC_LIGHT_DEBUG_INTERVAL)
                    {
                        // With one shared timer there is at most one log line per 2 s, naming
                        // whichever source happened to contribute when the timer ran out.
                        lastDynamicLightDebugMs = nowMs;
                        capi.Logger.Notification($"[DarkVision] Dynamic light: {source.DebugName}, " +
                                                  $"Distance={source.Distance:F1}, " +
                                                  $"Intensity={source.Intensity:F1}, " +
                                                  $"RingContribution={lightContribution:F1}, " +
                                                  $"DistMult={distanceMultiplier:F2}, " +
                                                  $"FinalContribution={finalLightContribution:F1}");
                    }
                    
                    // Return early if light source found (don't need to check others)
                    if (finalLightContribution > 0f)
                        return finalLightContribution;
                }
            }
            
            // Reached when the list is empty or no processed source has both a visible sample
            // point and a non-zero distance factor.
            return 0f;
        }
        
        /// <summary>
        /// Calculates distance-based multiplier using linear falloff.
        /// Creates a circular gradient from inner (bright) to outer (dark).
        /// </summary>
        private float CalculateDistanceMultiplier(float distance)
        {
            // Beyond raycast max distance, return 0
            if (distance >= config.RaycastMaxDistance)
                return 0f;
            
            // Linear falloff from 1.0 at closeRangeStart to 0.0 at raycastMaxDistance
            if (distance >= config.CloseRangeStart)
            {
                // The falloff band runs from 1 at CloseRangeStart to 0 at RaycastMaxDistance: with
                // 20 and 5, distance 12.5 gives (20 - 12.5) / 15 = 0.5.
                float range = config.RaycastMaxDistance - config.CloseRangeStart;
                // A start at or past the max distance would give a non-positive range, so the
                // guard returns 0 rather than dividing by it.
                if (range <= 0) return 0f;
                return Math.Clamp((config.RaycastMaxDistance - distance) / range, 0f, 1f);
            }
            // Close range boost - gentle curve
            else if (distance <= config.CloseRangeEnd)
            {
                // Every distance at or below CloseRangeEnd gets the same boost. This branch is
                // reached only for distances below CloseRangeStart, because that band is tested
                // first.
                return config.CloseRangeMultiplier;
            }
            else
            {
                // Gentle transition zone between close range and normal range
                float transitionRange = config.CloseRangeStart - config.CloseRangeEnd;
                // t runs from 0 at CloseRangeStart to 1 at CloseRangeEnd. With end 2, start 5 and
                // multiplier 2, distance 3.5 gives t = 0.5 and 1 + 0.5 × (2 - 1) = 1.5, so the
                // value meets 1 where the falloff band begins.
                float t = (config.CloseRangeStart - distance) / transitionRange;
                return 1f + t * (config.CloseRangeMultiplier - 1f);
            }
        }
        
        /// <summary>
        /// Calculates light contribution using 2D billboard (horizontal + vertical planes) with ring gradient.
        /// Creates circular gradient from light source center: furthest rings are darkest, closest are brightest.
        /// Also spawns particles for real-time voxel visualization.
        /// Returns the light contribution at the player's position.
        /// </summary>
        private float CalculateBillboardLightContribution(
            Vec3d lightPos,
            Vec3d playerEye,
            float baseLightIntensity,
            float playerDistance)
        {
            // Calculate contributions from both billboard planes and take MAXIMUM
            // Arc shape (narrow view = 90°, wide view = 360°) comes from LOS checks:
            // - Closer players have more rays that can see the light (higher probability)
            // - Multi-ring approach naturally creates arc/circle transition
            float horizontalContribution = CalculateBillboard2D(lightPos, playerEye, baseLightIntensity, true, playerDistance); // Horizontal plane
            // Each plane runs its own ring search and line-of-sight tests, so a light that either
            // plane can see is counted once at its better value.
            float verticalContribution = CalculateBillboard2D(lightPos, playerEye, baseLightIntensity, false, playerDistance); // Vertical plane
            
            // Take maximum to avoid double-brightness on surfaces that lie between planes (e.g., 45° angles)
            return Math.Max(horizontalContribution, verticalContribution);
        }
        
        /// <summary>
        /// Calculates light contribution using a 2D billboard plane.
        /// Creates multiple concentric rings expanding outward from the light source.
        /// Uses the first ring point with line of sight (or the best one when all rings are shown).
        /// Light gradient: furthest rings are darkest, closest are brightest.
        /// Also spawns particles for real-time voxel visualization.
        /// Returns the light contribution at the player's position.
        /// </summary>
        private float CalculateBillboard2D(
            Vec3d lightPos,
            Vec3d playerEye,
            float baseLightIntensity,
            bool useHorizontalPlane,
            float playerDistance)
        {
            // Calculate plane basis vectors
            Vec3d right, up;
            // right and up span the sampling plane; ring offsets (dx, dy) are scaled onto these
            // axes and added to the light position.
            if (useHorizontalPlane)
            {
                // Horizontal plane: X-Z plane
                right = new Vec3d(1, 0, 0);
                // In the horizontal plane dx moves along X and dy along Z, so rings spread across
                // the floor around the light.
                up = new Vec3d(0, 0, 1);
            }
            else
            {
                // Vertical plane: perpendicular to player's horizontal direction
                Vec3d toPlayerHorizontal = new Vec3d(playerEye.X - lightPos.X, 0, playerEye.Z - lightPos.Z);
                // Within 0.01 blocks horizontally there is no usable direction, so a fixed +Z
                // facing is used.
                if (toPlayerHorizontal.Length() < 0.01)
                {
                    // Player directly above/below - use default plane
                    toPlayerHorizontal = new Vec3d(0, 0, 1);
                }
                else
                {
                    toPlayerHorizontal = toPlayerHorizontal.Normalize();
                }
                // Right = cross product of global up (0,1,0) and player direction
                Vec3d globalUp = new Vec3d(0, 1, 0);
                // Crossing (0,1,0) with a horizontal unit vector (a, 0, b) gives (b, 0, -a), a
                // horizontal axis perpendicular to the direction to the player; with the player
                // due +Z, right is +X. The vertical plane therefore faces the player, with world
                // vertical as its up axis.
                right = globalUp.Cross(toPlayerHorizontal).Normalize();
                up = globalUp;
            }
            
            // Determine max rings: limited by light intensity and config,
            // distant light sources use the reduced distant ring cap
            int maxRingsForPlane;
            // The ring count is capped by the source's intensity and by DynamicLightsMaxRings,
            // which also keeps every radius inside the precomputed cache. Intensity 14.7 with a
            // maximum of 8 gives 8, and intensity 5.9 gives 5. A source at least
            // DynamicLightsDistantThreshold away is further limited, for example to 4 with a
            // distant cap of 4.
            int maxRadiusFromIntensity = (int)Math.Min(baseLightIntensity, (float)config.DynamicLightsMaxRings);
            if (playerDistance >= config.DynamicLightsDistantThreshold)
            {
                maxRingsForPlane = Math.Min(config.DynamicLightsDistantMaxRings, maxRadiusFromIntensity);
            }
            else
            {
                maxRingsForPlane = maxRadiusFromIntensity;
            }
            
            // Calculate player's Y offset for proper positioning
            float playerYOffset = 0f;
            // Half the eye's height above the light, clamped to ±5, biases the terrain search: an
            // eye 6 blocks above gives 3, and one 14 blocks above gives 7, clamped to 5.
            if (useHorizontalPlane)
            {
                // Horizontal plane: adjust center Y based on player's height
                playerYOffset = Math.Clamp((float)(playerEye.Y - lightPos.Y) * 0.5f, -5f, 5f);
            }
            
            // Track best contributing ring (closest to light source is brightest)
            int ringsChecked = 0;
            int ringsLOSSuccess = 0;
            // Stays 0 unless some point passes its test; it only matters when ShowAllRings keeps
            // the loop running past a hit.
            float bestRingContribution = 0f;
            
            // Process rings from center (ring 0) outward to find contributing ring
            // Ring 0 = center block, Ring 1-N = concentric rings (each ring completed before moving to next)
            for (int currentRadius = 0; currentRadius <= maxRingsForPlane; currentRadius++)
            {
                // Handle center block (ring 0) separately
                if (currentRadius == 0)
                {
                    // Center block at light source (ring 0)
                    Vec3d centerPos = lightPos.Clone();
                    // Align blockPos as per standard logic
                    BlockPos blockPos = new BlockPos((int)Math.Floor(centerPos.X), (int)Math.Floor(centerPos.Y), (int)Math.Floor(centerPos.Z));
                    // Ring 0 is the center of the light's own block and earns the full intensity.
                    Vec3d centerPosBlock = new Vec3d(blockPos.X + 0.5, blockPos.Y + 0.5, blockPos.Z + 0.5);
                    
                    ringsChecked++;

                    // Check LOS for center block
                    bool hasLOS = HasLineOfSight(centerPosBlock, playerEye);
                    
                    if (hasLOS)
                    {
                        ringsLOSSuccess++;
                        float ringContribution = baseLightIntensity; // Center block gets full light

                        // Track best ring contribution
                        if (ringContribution > bestRingContribution)
                        {
                            bestRingContribution = ringContribution;
                        }

                        // Spawn particle at this ring position (for real-time visualization only)
                        if (EnableDynamicLightParticles)
                        {
                            VisualizeRingPoint(centerPosBlock, currentRadius);
                        }

                        // Early exit: if we found a contributing ring, return it
                        if (!ShowAllRings)
                        {
                            // Radius 0 is tried first and carries the highest value any ring can
                            // give, so returning here already yields the maximum.
                            return ringContribution;
                        }
                    }
                }
                else
                {
                    // Get cached ring pattern (no trigonometry needed!)
                    (int dx, int dy)[] ringPattern = ringPatternCache[currentRadius];
                    
                    // Iterate over pre-calculated unique positions for this ring
                    foreach ((int dx, int dy) in ringPattern)
                    {
                        // Calculate final position by adding pre-calculated offsets
                        Vec3d samplePos = lightPos
                            .AddCopy(right * dx)
                            .Add(up * dy);

                        // For horizontal plane, find terrain-following position
                        if (useHorizontalPlane)
                        {
                            // On the horizontal plane each sample is moved to a standing spot (a
                            // non-solid block above a solid one) near the light's height, so
                            // samples follow the floor instead of hanging at the light's height.
                            Vec3d terrainPos = FindTerrainPosition(samplePos, lightPos.Y, playerYOffset);
                            
                            // Use ring radius and actual height difference
                            float actualHeightDiff = Math.Abs((float)(terrainPos.Y - lightPos.Y));
                            
                            // Calculate total distance (ring radius combined with height difference)
                            float totalDistance = (float)Math.Sqrt(currentRadius * currentRadius + actualHeightDiff * actualHeightDiff);
                            
                            // Skip rings too far away (beyond vertical limit)
                            if (totalDistance > maxRingsForPlane)
                                continue;
                            
                            // Only samples within the ring cap by slant distance get here: radius
                            // 3 with a 4-block height difference gives √(9 + 16) = 5, which is
                            // skipped when maxRingsForPlane is 4.
                            samplePos = terrainPos;
                        }
                        
                        // Align final samplePos with block for Ray Marching stability
                        BlockPos blockPos = new BlockPos((int)Math.Floor(samplePos.X), (int)Math.Floor(samplePos.Y), (int)Math.Floor(samplePos.Z));
                        // Target center of the block in Ray Marching for increased stability
                        Vec3d samplePosBlock = new Vec3d(blockPos.X + 0.5, blockPos.Y + 0.5, blockPos.Z + 0.5);

                        // Collect ring performance data
                        ringsChecked++;

                        // Check LOS for every block (not sampling - deterministic)
                        bool hasLOS = HasLineOfSight(samplePosBlock, playerEye);
                        if (hasLOS)
                        {
                            // The value falls linearly with radius: intensity 10 over 10 rings
                            // gives 10 × (1 - 4/10) = 6 on ring 4, and 0 on the outermost ring, so
                            // a first hit there returns 0.
                            ringsLOSSuccess++;

                            // Light fades linearly from the center towards the outermost ring
                            float ringContribution = baseLightIntensity * Math.Max(0f, 1f - (float)currentRadius / (float)maxRingsForPlane);

                            // Track best ring contribution
                            if (ringContribution > bestRingContribution)
                            {
                                bestRingContribution = ringContribution;
                            }

                            // Spawn particle at this ring position (for real-time visualization only)
                            if (EnableDynamicLightParticles)
                            {
                                VisualizeRingPoint(samplePosBlock, currentRadius);
                            }

                            // Early exit: if we found a contributing ring, return it
                            if (!ShowAllRings)
                            {
                                // All points on a ring share one value and values fall with
                                // radius, so the first visible point is also the best one, and
                                // stopping here gives the same result as scanning every ring.
                                return ringContribution;
                            }
                        }
                    }
                }
            }
            
            // Return the best contribution found across all checked rings
            return bestRingContribution;
        }

        /// <summary>
        /// Finds the best terrain-following position near the light source height.
        /// Scans strictly within a narrow vertical bias to prevent projection onto floors far below 
        /// when casting on a vertical wall plane.
        /// </summary>
        private Vec3d FindTerrainPosition(Vec3d horizontalPos, double lightY, float verticalBias)
        {
            // Searches a single column at the sample's X and Z, starting from the light's block
            // height, for a standing spot: a non-solid block whose block below is solid. Each
            // directional scan stops at the first spot it meets.
            BlockPos checkBlockPos = new BlockPos((int)Math.Floor(horizontalPos.X), (int)Math.Floor(lightY), (int)Math.Floor(horizontalPos.Z));
            
            // Search window: bias + 3 blocks for stability
            int searchUp = (int)Math.Ceiling(Math.Max(0, verticalBias)) + 3;
            // The window sizes follow the sign of the bias: bias 2.4 gives 6 blocks up and 3 down,
            // and bias -1.5 gives 3 up and 5 down.
            int searchDown = (int)Math.Ceiling(Math.Abs(Math.Min(0, verticalBias))) + 3;
            
            // Fallback when neither direction finds a spot: the sample stays at the light's
            // height.
            Vec3d terrainPos = new Vec3d(horizontalPos.X, lightY, horizontalPos.Z);
            // The score is the distance from the spot's block Y to lightY + bias; a spot scoring
            // under 2 ends the search before the other direction is tried.
            double minPlausibleScore = double.MaxValue;
            
            // A positive bias (eye above the light) searches upward first, starting at the light's
            // own block; otherwise the downward scan runs first, starting one block below.
            if (verticalBias > 0) 
            {
                // Sloping UP or Wall Collision: Prioritize block IN FRONT of the wall (Step Up)
                
                for (int yOffset = 0; yOffset <= searchUp; yOffset++)
                {
                    checkBlockPos.Y = (int)Math.Floor(lightY) + yOffset;
                    Block checkBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                    
                    if (!IsSolidBlock(checkBlock))
                    {
                        // Y is stepped down and back up so the same BlockPos can read the block
                        // beneath without a new allocation.
                        checkBlockPos.Y--;
                        Block belowBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                        checkBlockPos.Y++;
                        
                        if (IsSolidBlock(belowBlock))
                        {
                            double dist = Math.Abs(checkBlockPos.Y - (lightY + verticalBias));
                            if (dist < minPlausibleScore)
                            {
                                minPlausibleScore = dist;
                                // The +0.5 places the sample at the middle height of the spot
                                // block.
                                terrainPos = new Vec3d(horizontalPos.X, checkBlockPos.Y + 0.5, horizontalPos.Z);
                            }
                            // Stopping at the first spot means the nearest standing spot in this
                            // direction is taken, whatever its score.
                            break;
                        }
                    }
                }
                
                // Example: light at Y 64.3 with bias 2 and a first spot at Y 65 scores |65 - 66.3|
                // = 1.3 and is returned; a spot at Y 69 would score 2.7, so the downward scan
                // would get a chance to beat it.
                if (minPlausibleScore < 2.0) return terrainPos;

                // Fallback to steps DOWN
                for (int yOffset = 1; yOffset <= searchDown; yOffset++)
                {
                    checkBlockPos.Y = (int)Math.Floor(lightY) - yOffset;
                    // The scan stops below Y 0 rather than reading negative coordinates.
                    if (checkBlockPos.Y < 0) break;
                    
                    Block checkBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                    if (!IsSolidBlock(checkBlock))
                    {
                        checkBlockPos.Y--;
                        Block belowBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                        checkBlockPos.Y++;
                        
                        if (IsSolidBlock(belowBlock))
                        {
                            // A downward spot replaces the upward one only if it scores strictly
                            // lower.
                            double dist = Math.Abs(checkBlockPos.Y - (lightY + verticalBias));
                            if (dist < minPlausibleScore)
                            {
                                minPlausibleScore = dist;
                                terrainPos = new Vec3d(horizontalPos.X, checkBlockPos.Y + 0.5, horizontalPos.Z);
                            }
                            break;
                        }
                    }
                }
            }
            else 
            {
                // Sloping DOWN: Prioritize block BELOW current horizontal level
                
                for (int yOffset = 1; yOffset <= searchDown; yOffset++)
                {
                    // Starts one block below the light, because offset 0 belongs to the upward
                    // scan.
                    checkBlockPos.Y = (int)Math.Floor(lightY) - yOffset;
                    if (checkBlockPos.Y < 0) break;
                    
                    Block checkBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                    if (!IsSolidBlock(checkBlock))
                    {
                        checkBlockPos.Y--;
                        Block belowBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                        checkBlockPos.Y++;
                        
                        if (IsSolidBlock(belowBlock))
                        {
                            double dist = Math.Abs(checkBlockPos.Y - (lightY + verticalBias));
                            if (dist < minPlausibleScore)
                            {
                                minPlausibleScore = dist;
                                terrainPos = new Vec3d(horizontalPos.X, checkBlockPos.Y + 0.5, horizontalPos.Z);
                            }
                            break;
                        }
                    }
                }
                
                // Same early return as in the upward-first branch: a score under 2 skips the
                // opposite scan.
                if (minPlausibleScore < 2.0) return terrainPos;

                // Fallback: check blocks UP
                for (int yOffset = 0; yOffset <= searchUp; yOffset++)
                {
                    // The upward fallback starts at offset 0, so the light's own block can
                    // qualify.
                    checkBlockPos.Y = (int)Math.Floor(lightY) + yOffset;
                    Block checkBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                    
                    if (!IsSolidBlock(checkBlock))
                    {
                        checkBlockPos.Y--;
                        Block belowBlock = capi.World.BlockAccessor.GetBlock(checkBlockPos);
                        checkBlockPos.Y++;
                        
                        if (IsSolidBlock(belowBlock))
                        {
                            double dist = Math.Abs(checkBlockPos.Y - (lightY + verticalBias));
                            if (dist < minPlausibleScore)
                            {
                                minPlausibleScore = dist;
                                terrainPos = new Vec3d(horizontalPos.X, checkBlockPos.Y + 0.5, horizontalPos.Z);
                            }
                            break;
                        }
                    }
                }
            }
            
            return terrainPos;
        }
        
        /// <summary>
        /// Checks if a block is solid (blocks light).
        /// </summary>
        private bool IsSolidBlock([NotNullWhen(true)] Block? block)
        {
            // Null, id 0 and air-material blocks return false before the cache is consulted, so
            // they are never stored; every other id is classified once and answered from
            // blockSolidityCache until UpdateConfig clears it. [NotNullWhen(true)] lets callers
            // treat block as non-null after a true result.
            if (block == null || block.Id == 0)
                return false;
            
            // Air is NOT solid.
            if (block.BlockMaterial == EnumBlockMaterial.Air)
                return false;

            // Performance: Cache solidity check per block ID
            int blockId = block.Id;
            if (blockSolidityCache.TryGetValue(blockId, out bool cachedSolid))
                return cachedSolid;
            
            // Check if block is in transparent list (so it's NOT solid)
            if (!blockCodeCache.TryGetValue(blockId, out string? blockCode))
            {
                // Codes are lowercased once per id, and config entries are lowercased on each
                // comparison, so matching ignores case. It is substring matching, so an entry
                // matches every code that contains it.
                blockCode = block.Code.ToString().ToLower();
                blockCodeCache[blockId] = blockCode;
            }
            
            bool solidVal = true;

            // Any code containing "groundstorage" is non-solid regardless of the transparent list.
            if (blockCode.Contains("groundstorage"))
            {
                // Groundstorage handled by VirtualSolid in DetectLightSourcesInRadius
                solidVal = false; 
            }
            else
            {
                foreach (string transparentBlock in config.TransparentBlocks)
                {
                    if (blockCode.Contains(transparentBlock.ToLower()))
                    {
                        solidVal = false; // It is NOT solid (transparent)
                        break;
                    }
                }
            }
            
            // Cache result
            blockSolidityCache[blockId] = solidVal;
            return solidVal;
        }

        /// <summary>
        /// Checks if there's clear line-of-sight between two 3D points using DDA Ray Marching.
        /// </summary>
        private bool HasLineOfSight(Vec3d from, Vec3d to)
        {
            // Walks the voxel grid from one point to the other with a 3D DDA: each step moves into
            // whichever neighbouring block the ray reaches first, and any solid block met in
            // between breaks the sight line.
            Vec3d direction = to - from;
            double length = direction.Length();
            // Points under 0.01 blocks apart are treated as seeing each other.
            if (length < 0.01) return true;
            
            direction = direction.Normalize();
            
            // Safety: Avert division by zero or extremely small values in DDA (Epsilon)
            // If direction is parallel to an axis, T values for that axis will be very large.
            // This gracefully handles the ray moving entirely along one axis without bouncing boundaries on others.
            double dirX = Math.Abs(direction.X) < DDA_EPSILON ? (direction.X >= 0 ? DDA_EPSILON : -DDA_EPSILON) : direction.X;
            // A zero component becomes +0.0001, giving a step of +1. From the block-centered start
            // points the callers pass, that axis reaches its first boundary only after 5,000
            // blocks, so in practice it does not step.
            double dirY = Math.Abs(direction.Y) < DDA_EPSILON ? (direction.Y >= 0 ? DDA_EPSILON : -DDA_EPSILON) : direction.Y;
            double dirZ = Math.Abs(direction.Z) < DDA_EPSILON ? (direction.Z >= 0 ? DDA_EPSILON : -DDA_EPSILON) : direction.Z;

            // x, y and z track the current cell. The start and target cells are never tested, so
            // neither the sample's own block nor the eye's block can block the line.
            int x = (int)Math.Floor(from.X);
            int y = (int)Math.Floor(from.Y);
            int z = (int)Math.Floor(from.Z);

            int targetX = (int)Math.Floor(to.X);
            int targetY = (int)Math.Floor(to.Y);
            int targetZ = (int)Math.Floor(to.Z);

            int stepX = (dirX > 0) ? 1 : -1;
            int stepY = (dirY > 0) ? 1 : -1;
            int stepZ = (dirZ > 0) ? 1 : -1;

            // distance to next block boundary
            double tMaxX = ((stepX > 0 ? x + 1 : x) - from.X) / dirX;
            // tMax is the ray distance to the next boundary on each axis, and tDelta is the
            // distance between boundaries. From x = 10.5 with dirX = 0.6: tMaxX = 0.5 / 0.6 ≈ 0.83
            // and tDeltaX = 1 / 0.6 ≈ 1.67.
            double tMaxY = ((stepY > 0 ? y + 1 : y) - from.Y) / dirY;
            double tMaxZ = ((stepZ > 0 ? z + 1 : z) - from.Z) / dirZ;

            double tDeltaX = Math.Abs(1.0 / dirX);
            double tDeltaY = Math.Abs(1.0 / dirY);
            double tDeltaZ = Math.Abs(1.0 / dirZ);

            double tCurrent = 0;

            // tCurrent is the distance at which the ray entered the current cell; every cell
            // entered at or before the segment length is checked, and the walk ends once it passes
            // the endpoint.
            while (tCurrent <= length)
            {
                // Check current block (skip the start block)
                if (x != (int)Math.Floor(from.X) || y != (int)Math.Floor(from.Y) || z != (int)Math.Floor(from.Z))
                {
                    // Also skip the check if we are at the target block
                    if (x != targetX || y != targetY || z != targetZ)
                    {
                        tempLosPos.Set(x, y, z);
                        Block block = capi.World.BlockAccessor.GetBlock(tempLosPos);
                        if (IsSolidBlock(block))
                            return false;
                    }
                }

                // Move to next block
                if (tMaxX < tMaxY)
                {
                    // Ties go to the later axis: equal X and Y distances step Y or Z, and equal Y
                    // and Z step Z. A ray through an exact edge or corner therefore moves one axis
                    // at a time and also checks a neighbouring cell.
                    if (tMaxX < tMaxZ)
                    {
                        x += stepX;
                        tCurrent = tMaxX;
                        tMaxX += tDeltaX;
                    }
                    else
                    {
                        z += stepZ;
                        tCurrent = tMaxZ;
                        tMaxZ += tDeltaZ;
                    }
                }
                else
                {
                    if (tMaxY < tMaxZ)
                    {
                        y += stepY;
                        tCurrent = tMaxY;
                        tMaxY += tDeltaY;
                    }
                    else
                    {
                        z += stepZ;
                        tCurrent = tMaxZ;
                        tMaxZ += tDeltaZ;
                    }
                }
                
            }

            // Reaching the end with no solid cell in between means clear sight.
            return true;
        }
        
        /// <summary>
        /// Spawns a particle at a ring position for debug visualization.
        /// Color shifts with ring number.
        /// </summary>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value")]
        private void VisualizeRingPoint(Vec3d position, int ring)
        {
            // Color is packed INT RGBA with byte weights.
            if (!EnableDynamicLightParticles) return;

            // Two colour components shift with the ring: ring 0 gives 255 and 0, ring 5 gives 155
            // and 100, and from ring 13 they clamp to 0 and 255.
            int G = 255 - (ring * 20);
            int B = 255;
            int R = ring * 20;

            int particleColor = ColorUtil.ToRgba(
                200,
                Math.Max(0, G),
                B,
                Math.Min(255, R)
            );

            // Each visible point gets one stationary cube particle of size 2 that lasts 0.5 s.
            capi.World.SpawnParticles(new SimpleParticleProperties()
            {
                MinPos = position,
                AddPos = new Vec3d(0.0, 0.0, 0.0),
                MinVelocity = new Vec3f(0f, 0f, 0f),
                LifeLength = 0.5f,
                MinQuantity = 1,
                ParticleModel = EnumParticleModel.Cube,
                Color = particleColor,
                MinSize = 2f,
                MaxSize = 2f

            }, null);
        }
    }
}
