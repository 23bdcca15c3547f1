/*
 * Measures the light a player is exposed to and looking at. Static block light and sunlight at the
 * player are sampled on a throttle and combined with DynamicLightSystem's value. A fan of camera
 * rays is walked block by block with a grid DDA to find the brightest cell in view, and upward
 * rays through the same scan decide sky access, smoothed over three samples. Sunlight is reduced
 * by SunLightCompensation wherever it competes with block light. Helpers read light from held
 * items and from the entity itself, and check for a worn night-vision device. Each throttled
 * result is cached with its own timestamp.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace DarkVision
{
    public class LightDetectionSystem
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Replaced only through UpdateConfig, which also rebuilds the transparent patterns and
        /// clears the block cache; the ray pattern is rebuilt on next use if the preset changed.
        /// </summary>
        private DarkVisionConfig config;
        /// <summary>
        /// Starts at 0, so a call whose nowMs is still below RaycastUpdateInterval returns the
        /// empty result (MaxLight 0, Distance -1) set in the constructor.
        /// </summary>
        private long lastRaycastMs;
        private LightRaycastResult cachedRayResult;

        public DebugSystem Debug { get; private set; }

        private int cachedRawBlockLight;
        private int cachedRawSunLight;
        /// <summary>
        /// -1 means "never sampled" and forces the first SampleStaticLight call to read the levels
        /// regardless of the interval.
        /// </summary>
        private long lastStaticLightSampleMs = -1;

        /// <summary>
        /// Maps a block Id to whether its code matched a transparent pattern; it must be cleared
        /// whenever the patterns change.
        /// </summary>
        private readonly Dictionary<int, bool> transparentBlockCache = new();

        private List<(double offsetRight, double offsetUp, double tiltRight, double tiltUp)>? cachedRayPattern;
        /// <summary>
        /// Patterns are lowercased once here so that matching against lowercased block codes
        /// ignores case.
        /// </summary>
        private string[] lowerTransparentPatterns = Array.Empty<string>();

        /// <summary>
        /// Scratch positions reused by every DDA step so no object is allocated per cell; any
        /// position kept in a result is copied into a new BlockPos, because these two are
        /// overwritten on the next step or call.
        /// </summary>
        private readonly BlockPos tempPos = new BlockPos(0);
        private readonly BlockPos tempAirPos = new BlockPos(0);

        private string lastPreset = "";
        /// <summary>
        /// Minimum magnitude for a ray direction component; smaller components are replaced so the
        /// per-axis divisions stay finite.
        /// </summary>
        private const double DDA_EPSILON = 0.0001;

        private DynamicLightSystem dynamicLightSystem;

        // Sky check smoothing state
        private bool[] _skyBuffer = new bool[3];
        /// <summary>
        /// _skyBuffer is a ring of the last three sky samples, and this counter both counts samples
        /// and picks the slot. _skyStableState changes only when all three slots agree; it starts
        /// as true, so the player counts as under open sky until three samples agree otherwise.
        /// </summary>
        private int _skyBufferIndex = 0;
        private bool _skyStableState = true;
        private long _lastSkyCheckMs;

        /// <summary>
        /// Each (dx, dy) becomes the upward direction (dx, 1, dy), so the four outer rays lean
        /// about 17 degrees from vertical toward +X, -X, +Z or -Z.
        /// </summary>
        private static readonly (double dx, double dy)[] SkyRayOffsets = new[]
        {
            (0.0, 0.0),
            (0.3, 0.0),
            (-0.3, 0.0),
            (0.0, 0.3),
            (0.0, -0.3)
        };

        public LightDetectionSystem(ICoreClientAPI api, DarkVisionConfig config, DebugSystem debug)
        {
            this.capi = api;
            this.config = config;
            this.Debug = debug;
            this.cachedRayResult = new LightRaycastResult { MaxLight = 0, Distance = -1 };
            this.dynamicLightSystem = new DynamicLightSystem(api, config, debug);
            // The lowercased patterns must exist before any query can reach ShouldIgnoreBlock.
            RebuildTransparentPatterns();
        }

        public void UpdateConfig(DarkVisionConfig newConfig)
        {
            config = newConfig;
            dynamicLightSystem.UpdateConfig(newConfig);
            RebuildTransparentPatterns();
            // Cached matches were computed against the old patterns, so they are dropped here.
            transparentBlockCache.Clear();
        }

        private void RebuildTransparentPatterns()
        {
            // A null TransparentBlocks list leaves the pattern array empty, so no solid block is
            // treated as see-through.
            var patterns = config.TransparentBlocks ?? Array.Empty<string>();
            lowerTransparentPatterns = new string[patterns.Length];
            for (int i = 0; i < patterns.Length; i++)
                lowerTransparentPatterns[i] = patterns[i].ToLower();
        }

        private void SampleStaticLight(EntityPlayer player)
        {
            long now = capi.World.ElapsedMilliseconds;
            // GetPlayerLightLevel and GetPlayerSunLight both call this, so they share one sample
            // per LightSamplingRate milliseconds and reuse the cached levels inside that window.
            if (lastStaticLightSampleMs >= 0 && (now - lastStaticLightSampleMs) < config.LightSamplingRate) return;
            lastStaticLightSampleMs = now;

            // Samples the block at the entity position itself, not at the eye offset that the ray
            // code adds.
            var playerPos = player.Pos.AsBlockPos;
            cachedRawBlockLight = capi.World.BlockAccessor.GetLightLevel(playerPos, EnumLightLevelType.OnlyBlockLight);
            cachedRawSunLight = capi.World.BlockAccessor.GetLightLevel(playerPos, EnumLightLevelType.OnlySunLight);
        }

        public float GetPlayerLightLevel(EntityPlayer player)
        {
            try
            {
                SampleStaticLight(player);

                int rawBlockLight = cachedRawBlockLight;
                // Sunlight is reduced before the comparison, so sun 15 with compensation 4 gives
                // 11, and it can go below 0; the Max with block light on the following lines keeps
                // the larger of the two.
                int rawSunLight = cachedRawSunLight - (int)config.SunLightCompensation;

                Debug.BlockLight = rawBlockLight;
                Debug.SunLight = rawSunLight;

                float staticLight = Math.Max(rawBlockLight, rawSunLight);

                long now = capi.World.ElapsedMilliseconds;
                // Combined with Max, so the dynamic value can only raise the result, never lower
                // it.
                float dynamicLight = dynamicLightSystem.GetDynamicLightLevel(player, now);

                return Math.Max(staticLight, dynamicLight);
            }
            catch
            {
                // Any exception reports darkness (0) and zeroes the debug readings instead of
                // propagating.
                Debug.BlockLight = 0;
                Debug.SunLight = 0;
                return 0f;
            }
        }

        public float GetPlayerSunLight(EntityPlayer player)
        {
            SampleStaticLight(player);
            // Unlike GetPlayerLightLevel, this clamps at 0, so a compensation larger than the
            // sunlight gives 0 rather than a negative value.
            return Math.Max((float)(cachedRawSunLight - (int)config.SunLightCompensation), 0f);
        }

        private bool ShouldIgnoreBlock(Block block)
        {
            // Air and block Id 0 are never flagged here, because the DDA scan already treats them
            // as open.
            if (block == null || block.Id == 0) return false;
            if (block.BlockMaterial == EnumBlockMaterial.Air) return false;

            // Results are cached per block Id, so the substring search over all patterns runs once
            // per block type until the config changes.
            if (transparentBlockCache.TryGetValue(block.Id, out bool result))
                return result;

            var codeStr = block.Code.ToString().ToLower();
            bool found = false;
            foreach (var pattern in lowerTransparentPatterns)
            {
                // This is a substring test on the lowercased block code, so a pattern matches
                // every code that contains it.
                if (codeStr.Contains(pattern))
                {
                    found = true;
                    break;
                }
            }

            transparentBlockCache[block.Id] = found;
            return found;
        }

        /// <summary>
        /// Holds the outcome of one DdaScanMaxLight call. MaxLight, MaxLightPos, MaxLightBlock,
        /// Distance, MaxBlockLight and MaxSunLight all describe the same brightest cell.
        /// MaxSunLightRaw is tracked separately, without compensation, for the sky check.
        /// </summary>
        public struct LightRayResult
        {
            public int MaxLight;
            public BlockPos MaxLightPos;
            public Block MaxLightBlock;
            public float Distance;
            public int MaxBlockLight;
            public int MaxSunLight;
            public int MaxSunLightRaw;
        }

        /// <summary>
        /// Steps through the voxel grid one cell at a time from start until the ray parameter
        /// exceeds maxDist. Open cells (air, Id 0 or transparent-pattern blocks) are sampled and
        /// the brightest is kept. The first solid cell ends the walk, and the cell the ray entered
        /// it from is sampled instead. Distances are ray-parameter values, which equal blocks
        /// because both callers pass unit-length directions.
        /// </summary>
        private LightRayResult DdaScanMaxLight(Vec3d start, double dx, double dy, double dz, float maxDist)
        {
            // A zero component would divide by zero below. Replacing it with ±DDA_EPSILON makes
            // one cell crossing on that axis cost 10000, so that axis effectively never advances
            // within maxDist; an exact 0 becomes +DDA_EPSILON.
            if (Math.Abs(dx) < DDA_EPSILON) dx = dx >= 0 ? DDA_EPSILON : -DDA_EPSILON;
            if (Math.Abs(dy) < DDA_EPSILON) dy = dy >= 0 ? DDA_EPSILON : -DDA_EPSILON;
            if (Math.Abs(dz) < DDA_EPSILON) dz = dz >= 0 ? DDA_EPSILON : -DDA_EPSILON;

            // Records the axis of the last step (0 x, 1 y, 2 z); -1 means the ray is still in its
            // start cell.
            int enterAxis = -1;

            int mapX = (int)Math.Floor(start.X);
            int mapY = (int)Math.Floor(start.Y);
            int mapZ = (int)Math.Floor(start.Z);

            int stepX = dx > 0 ? 1 : -1;
            int stepY = dy > 0 ? 1 : -1;
            int stepZ = dz > 0 ? 1 : -1;

            // Ray parameter of the first boundary crossing on each axis: with start.X 10.3 and dx
            // 0.5, stepX is +1 and x = 11 is crossed at t = (11 - 10.3) / 0.5 = 1.4.
            double nextT_x = ((stepX > 0 ? mapX + 1 : mapX) - start.X) / dx;
            double nextT_y = ((stepY > 0 ? mapY + 1 : mapY) - start.Y) / dy;
            double nextT_z = ((stepZ > 0 ? mapZ + 1 : mapZ) - start.Z) / dz;

            // Ray parameter needed to cross one whole cell on each axis; with dx 0.5 that is 2.
            double deltaT_x = Math.Abs(1.0 / dx);
            double deltaT_y = Math.Abs(1.0 / dy);
            double deltaT_z = Math.Abs(1.0 / dz);

            double currentDist = 0;
            var result = new LightRayResult
            {
                MaxLight = 0,
                MaxLightPos = null,
                MaxLightBlock = null,
                Distance = 0
            };

            while (currentDist <= maxDist)
            {
                tempPos.Set(mapX, mapY, mapZ);
                var block = capi.World.BlockAccessor.GetBlock(tempPos);

                // Open cells let the ray continue; any other cell stops it unless
                // ShouldIgnoreBlock marks it as see-through.
                bool isSolidAir = block.Id == 0 || block.BlockMaterial == EnumBlockMaterial.Air;
                bool shouldIgnore = ShouldIgnoreBlock(block);

                var traversePos = new Vec3d(mapX + 0.5, mapY + 0.5, mapZ + 0.5);
                Debug.SpawnTraversedBlockMarker(traversePos, isSolidAir, shouldIgnore);

                if (!isSolidAir && !shouldIgnore)
                {
                    // Finds the cell in front of this solid one by undoing the last step on its
                    // entry axis. In the start cell (enterAxis -1) it steps back on all three
                    // axes, which gives a diagonal neighbour.
                    switch (enterAxis)
                    {
                        case 0:
                            tempAirPos.Set(mapX - stepX, mapY, mapZ);
                            break;
                        case 1:
                            tempAirPos.Set(mapX, mapY - stepY, mapZ);
                            break;
                        case 2:
                            tempAirPos.Set(mapX, mapY, mapZ - stepZ);
                            break;
                        default:
                            tempAirPos.Set(mapX - stepX, mapY - stepY, mapZ - stepZ);
                            break;
                    }

                    // The reported distance is the current parameter minus one cell crossing on
                    // the entry axis, or the current parameter itself when the solid cell is the
                    // start cell.
                    double entryDist = enterAxis switch
                    {
                        0 => currentDist - deltaT_x,
                        1 => currentDist - deltaT_y,
                        2 => currentDist - deltaT_z,
                        _ => currentDist
                    };

                    int blockLightLevel = capi.World.BlockAccessor.GetLightLevel(tempAirPos, EnumLightLevelType.OnlyBlockLight);
                    int sunLightRaw = capi.World.BlockAccessor.GetLightLevel(tempAirPos, EnumLightLevelType.OnlySunLight);
                    // Uses the same compensation as at the player: block 7 and sun 15 with
                    // compensation 4 give max(7, 11) = 11.
                    int sunLightLevel = sunLightRaw - (int)config.SunLightCompensation;
                    int airBlockLightLevel = Math.Max(blockLightLevel, sunLightLevel);

                    // On a solid hit, MaxSunLightRaw is assigned (not maximised) the raw sunlight
                    // of the cell in front, and this is the value the sky check compares against
                    // SkyCheckMinSunlight.
                    result.MaxSunLightRaw = sunLightRaw;

                    // The test is strictly greater, so a cell replaces the maximum only when it is
                    // brighter; on ties the earlier, nearer cell stays.
                    if (airBlockLightLevel > result.MaxLight)
                    {
                        result.MaxLight = airBlockLightLevel;
                        result.MaxLightPos = new BlockPos(tempAirPos.X, tempAirPos.Y, tempAirPos.Z);
                        result.MaxLightBlock = capi.World.BlockAccessor.GetBlock(tempAirPos);
                        result.Distance = (float)entryDist;
                        result.MaxBlockLight = blockLightLevel;
                        result.MaxSunLight = sunLightLevel;
                    }
                    // The walk ends at the first solid cell, so nothing behind it is sampled.
                    break;
                }

                // Open cells, including see-through pattern blocks, are sampled at their own
                // position.
                int lightLevel = capi.World.BlockAccessor.GetLightLevel(tempPos, EnumLightLevelType.OnlyBlockLight);
                int blockSunRaw = capi.World.BlockAccessor.GetLightLevel(tempPos, EnumLightLevelType.OnlySunLight);
                int sunLightLevelVal = blockSunRaw - (int)config.SunLightCompensation;
                int blockLightLevelCombined = Math.Max(lightLevel, sunLightLevelVal);

                if (blockSunRaw > result.MaxSunLightRaw)
                    result.MaxSunLightRaw = blockSunRaw;

                if (blockLightLevelCombined > result.MaxLight)
                {
                    result.MaxLight = blockLightLevelCombined;
                    result.MaxLightPos = new BlockPos(tempPos.X, tempPos.Y, tempPos.Z);
                    result.MaxLightBlock = block;
                    result.Distance = (float)currentDist;
                    result.MaxBlockLight = lightLevel;
                    result.MaxSunLight = sunLightLevelVal;
                }

                // Stops once a cell reaches MaxUnadaptationLightLevel, so the recorded maximum is
                // then at least that level.
                if (blockLightLevelCombined >= config.MaxUnadaptationLightLevel)
                    break;

                // Crosses whichever boundary comes nearest. On equal crossings z wins over the
                // other axes and y over x, so only one axis moves per step and a corner is passed
                // through a face neighbour.
                if (nextT_x < nextT_y)
                {
                    if (nextT_x < nextT_z)
                    {
                        mapX += stepX;
                        // currentDist becomes the parameter of the boundary just crossed, which is
                        // where the new cell is entered.
                        currentDist = nextT_x;
                        nextT_x += deltaT_x;
                        enterAxis = 0;
                    }
                    else
                    {
                        mapZ += stepZ;
                        currentDist = nextT_z;
                        nextT_z += deltaT_z;
                        enterAxis = 2;
                    }
                }
                else
                {
                    if (nextT_y < nextT_z)
                    {
                        mapY += stepY;
                        currentDist = nextT_y;
                        nextT_y += deltaT_y;
                        enterAxis = 1;
                    }
                    else
                    {
                        mapZ += stepZ;
                        currentDist = nextT_z;
                        nextT_z += deltaT_z;
                        enterAxis = 2;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds ray offsets from a centred grid of integer points, 5 by 3 for the default preset
        /// and 7 by 5 for "high", repeated once per layer with that layer's scales. The default
        /// gives 2 × 15 = 30 rays and "high" gives 3 × 35 = 105.
        /// </summary>
        private List<(double offsetRight, double offsetUp, double tiltRight, double tiltUp)> GenerateRayPattern(string preset)
        {
            int columns;
            int rows;
            (double offsetScale, double directionScale)[] layers;

            // Any preset other than "high", compared case-insensitively, gets the default pattern.
            switch (preset.ToLower())
            {
                case "high":
                    columns = 7;
                    rows = 5;
                    layers = new[] { (0.1, 0.11), (0.32, 0.27), (0.51, 0.37) };
                    break;
                default:
                    columns = 5;
                    rows = 3;
                    layers = new[] { (0.11, 0.14), (0.3, 0.31) };
                    break;
            }

            int halfColumns = columns / 2;
            int halfRows = rows / 2;

            var grid = new List<(int x, int y)>();
            for (int y = -halfRows; y <= halfRows; y++)
            {
                for (int x = -halfColumns; x <= halfColumns; x++)
                {
                    grid.Add((x, y));
                }
            }

            // Sorting by distance from the centre puts the middle ray first in every layer, so the
            // early exit in GetLookTargetLight favours rays near the view centre. Points at equal
            // distance, such as (1,0) and (-1,0), may come in any order because List.Sort is not
            // stable.
            grid.Sort((a, b) =>
            {
                double distA = Math.Sqrt(a.x * a.x + a.y * a.y);
                double distB = Math.Sqrt(b.x * b.x + b.y * b.y);
                return distA.CompareTo(distB);
            });

            var pattern = new List<(double offsetRight, double offsetUp, double tiltRight, double tiltUp)>();
            foreach (var (offsetScale, directionScale) in layers)
            {
                foreach (var (x, y) in grid)
                {
                    // Each tuple holds a start offset (x and y times offsetScale) and a direction
                    // tilt (x and y times directionScale). Grid point (2, 1) in the default first
                    // layer gives an offset of 0.22 right and 0.11 up, and a tilt of 0.28 right
                    // and 0.14 up.
                    pattern.Add((x * offsetScale, y * offsetScale, x * directionScale, y * directionScale));
                }
            }

            return pattern;
        }

        private IEnumerable<(Vec3d rayStart, Vec3d rayDir)> GetCameraRays(Vec3d eye, float range)
        {
            // The pattern is regenerated only on first use or when RaycastPreset changes.
            if (cachedRayPattern == null || lastPreset != config.RaycastPreset)
            {
                cachedRayPattern = GenerateRayPattern(config.RaycastPreset);
                lastPreset = config.RaycastPreset;
            }

            // Reads the right, up and back axes from the rotation rows of the camera view matrix;
            // negating the third row gives the forward direction.
            float[] mat = capi.Render.CameraMatrixOriginf;
            var right = new Vec3d(mat[0], mat[4], mat[8]).Normalize();
            var up = new Vec3d(mat[1], mat[5], mat[9]).Normalize();
            var forward = new Vec3d(-mat[2], -mat[6], -mat[10]).Normalize();

            foreach (var pattern in cachedRayPattern)
            {
                double offsetRight = pattern.offsetRight;
                double offsetUp = pattern.offsetUp;
                double tiltRight = pattern.tiltRight;
                double tiltUp = pattern.tiltUp;

                // Start points are shifted within the camera plane and directions are tilted by
                // the pattern. Normalising keeps the ray parameter in blocks for DdaScanMaxLight.
                var offset = right.Clone().Mul(offsetRight).Add(up.Clone().Mul(offsetUp));
                var rayStart = eye.AddCopy(offset);
                var rayDir = forward.AddCopy(right.Clone().Mul(tiltRight)).Add(up.Clone().Mul(tiltUp)).Normalize();

                // The rays are yielded lazily, so any ray after an early break in
                // GetLookTargetLight is never built.
                yield return (rayStart, rayDir);
            }
        }

        /// <summary>
        /// This is both returned to callers and cached. MaxLight 0 with Distance -1 and a null
        /// MaxLightPos means no lit cell was found.
        /// </summary>
        public struct LightRaycastResult
        {
            public float MaxLight;
            public float Distance;
            public BlockPos MaxLightPos;
            public Block MaxLightBlock;
        }

        public LightRaycastResult GetLookTargetLight(EntityPlayer player, long nowMs)
        {
            if (player == null || player.Pos == null)
                return new LightRaycastResult { MaxLight = 0, Distance = -1 };

            // Within RaycastUpdateInterval the previous result is returned unchanged, and its hit
            // marker is spawned again.
            if (nowMs - lastRaycastMs < config.RaycastUpdateInterval)
            {
                if (cachedRayResult.MaxLightPos != null)
                {
                    var hitPos = new Vec3d(cachedRayResult.MaxLightPos.X + 0.5, cachedRayResult.MaxLightPos.Y + 0.5, cachedRayResult.MaxLightPos.Z + 0.5);
                    Debug.SpawnHitMarker(hitPos);
                }
                return cachedRayResult;
            }
            lastRaycastMs = nowMs;

            var eyeOffset = player.LocalEyePos;
            // Falls back to a fixed eye height of 1.6 when the entity reports no eye offset.
            if (eyeOffset == null) eyeOffset = new Vec3d(0, 1.6, 0);
            Vec3d eye = player.Pos.XYZ.AddCopy(eyeOffset);
            float rayLength = config.RaycastMaxDistance;

            var playerPos = player.Pos.AsBlockPos;
            int playerBlockLight = capi.World.BlockAccessor.GetLightLevel(playerPos, EnumLightLevelType.OnlyBlockLight);
            int playerSunLight = capi.World.BlockAccessor.GetLightLevel(playerPos, EnumLightLevelType.OnlySunLight);
            // These levels use uncompensated sunlight. If either exceeds 15, all rays are skipped
            // and the player's own cell is cached and returned at distance 0.
            int playerLightLevel = Math.Max(playerBlockLight, playerSunLight);

            if (playerLightLevel > 15)
            {
                cachedRayResult = new LightRaycastResult
                {
                    MaxLight = playerLightLevel,
                    Distance = 0,
                    MaxLightPos = playerPos,
                    MaxLightBlock = capi.World.BlockAccessor.GetBlock(playerPos)
                };
                return cachedRayResult;
            }

            // If no ray finds light above 0, bestDist stays -1 and bestPos stays null, which
            // matches the empty result.
            int bestLight = 0;
            float bestDist = -1;
            BlockPos bestPos = null;
            Block bestBlock = null;
            int bestBlockLight = 0;
            int bestSunLight = 0;

            foreach (var ray in GetCameraRays(eye, rayLength))
            {
                var start = ray.rayStart;
                var dir = ray.rayDir;
                // rayEnd is only used for the debug line; the scan itself takes the start, the
                // direction and the length.
                var rayEnd = start.AddCopy(dir * rayLength);

                Debug.VisualizeRay(start, rayEnd);

                var result = DdaScanMaxLight(start, dir.X, dir.Y, dir.Z, rayLength);

                // The test is strictly greater, so on ties the earlier ray, which after sorting is
                // nearer the view centre, keeps the result.
                if (result.MaxLight > bestLight)
                {
                    bestLight = result.MaxLight;
                    bestDist = result.Distance;
                    bestPos = result.MaxLightPos;
                    bestBlock = result.MaxLightBlock;
                    bestBlockLight = result.MaxBlockLight;
                    bestSunLight = result.MaxSunLight;
                }

                // Once any ray reaches MaxUnadaptationLightLevel, the remaining rays are skipped.
                if (bestLight >= config.MaxUnadaptationLightLevel)
                    break;
            }

            Debug.LookBlockLight = bestBlockLight;
            Debug.LookSunLight = bestSunLight;
            Debug.LookLight = bestLight;
            Debug.LookDistance = bestDist;
            Debug.LookPos = bestPos;
            Debug.LookBlock = bestBlock?.Code?.ToString() ?? "none";

            if (bestPos != null)
            {
                var hitPos = new Vec3d(bestPos.X + 0.5, bestPos.Y + 0.5, bestPos.Z + 0.5);
                Debug.SpawnHitMarker(hitPos);
            }

            // Cached together with lastRaycastMs so that throttled calls return it.
            cachedRayResult = new LightRaycastResult
            {
                MaxLight = bestLight,
                Distance = bestDist,
                MaxLightPos = bestPos,
                MaxLightBlock = bestBlock
            };
            return cachedRayResult;
        }

        public SkyCheckResult CheckSkyAccess(EntityPlayer player)
        {
            try
            {
                long now = capi.World.ElapsedMilliseconds;

                // Uses the same RaycastUpdateInterval as the look raycast but keeps its own
                // timestamp; between samples the stable state is returned unchanged.
                if (now - _lastSkyCheckMs >= config.RaycastUpdateInterval)
                {
                    _lastSkyCheckMs = now;

                    // Rays start at eye height above the entity position; only the vertical part
                    // of the eye offset is used.
                    var eyePos = player.Pos.XYZ.Add(0, player.LocalEyePos.Y, 0);
                    bool hasSkyRay = false;

                    foreach (var (dx, dy) in SkyRayOffsets)
                    {
                        double skyDx = dx;
                        double skyDy = 1.0;
                        double skyDz = dy;

                        // Normalising keeps distances in blocks: (0.3, 1, 0) has length about
                        // 1.044 and becomes about (0.287, 0.958, 0).
                        double len = Math.Sqrt(skyDx * skyDx + skyDy * skyDy + skyDz * skyDz);
                        skyDx = skyDx / len;
                        skyDy = skyDy / len;
                        skyDz = skyDz / len;

                        var result = DdaScanMaxLight(eyePos, skyDx, skyDy, skyDz, config.SkyCheckMaxDistance);

                        // One ray above SkyCheckMinSunlight is enough, and the remaining offsets
                        // are skipped.
                        if (result.MaxSunLightRaw > config.SkyCheckMinSunlight)
                        {
                            hasSkyRay = true;
                            break;
                        }
                    }

                    // Writes into the three-slot ring; the modulo wraps the ever-growing index.
                    _skyBuffer[_skyBufferIndex % _skyBuffer.Length] = hasSkyRay;
                    _skyBufferIndex++;

                    // Until three samples exist, the initial state (true) is kept. After that the
                    // state flips only when all three slots agree, so a single differing sample
                    // cannot change it.
                    if (_skyBufferIndex >= _skyBuffer.Length)
                    {
                        bool allSame = true;
                        for (int i = 1; i < _skyBuffer.Length; i++)
                        {
                            if (_skyBuffer[i] != _skyBuffer[0])
                            {
                                allSame = false;
                                break;
                            }
                        }

                        if (allSame)
                        {
                            _skyStableState = _skyBuffer[0];
                        }
                    }
                }

                return new SkyCheckResult
                {
                    HasSkyAccess = _skyStableState
                };
            }
            catch
            {
                // Any exception reports sky access rather than propagating.
                return new SkyCheckResult { HasSkyAccess = true };
            }
        }

        /// <summary>
        /// Takes the brighter light of the two hand items. Values at or below MinHeldLightLevel
        /// count as 0: with a minimum of 3, an item at 3 gives 0 and an item at 7 gives 7. Any
        /// exception gives 0.
        /// </summary>
        public float GetHeldLightSourcePenalty(EntityPlayer player)
        {
            try
            {
                float maxPenalty = 0f;

                var rightSlot = player.RightHandItemSlot;
                var leftSlot = player.LeftHandItemSlot;

                if (rightSlot?.Itemstack != null)
                {
                    maxPenalty = Math.Max(maxPenalty, GetItemLightLevel(rightSlot.Itemstack));
                }

                if (leftSlot?.Itemstack != null)
                {
                    maxPenalty = Math.Max(maxPenalty, GetItemLightLevel(leftSlot.Itemstack));
                }

                return maxPenalty <= config.MinHeldLightLevel ? 0f : maxPenalty;
            }
            catch
            {
                return 0f;
            }
        }

        public bool IsWearingNightVisionMask(EntityPlayer player)
        {
            try
            {
                // A missing player, inventory manager or "character" inventory means no device.
                var charInv = player.Player?.InventoryManager?.GetOwnInventory("character");
                if (charInv == null) return false;

                // The device is looked for only in slot 12 of that inventory.
                var headSlot = charInv[12];
                if (headSlot?.Itemstack == null) return false;

                var collectible = headSlot.Itemstack.Collectible;
                if (collectible == null) return false;

                var typeName = collectible.GetType().Name;
                var codeStr = collectible.Code?.ToString() ?? "";

                // An item matches by either its class name or a code containing
                // "nightvisiondevice", so items of other classes with that code also count.
                if (typeName != "ItemNightvisiondevice" && !codeStr.Contains("nightvisiondevice"))
                    return false;

                try
                {
                    // Fuel is read by reflection through a public instance GetFuelHours method
                    // that is passed the stack; only float and double results are compared with 0.
                    var methodInfo = collectible.GetType().GetMethod("GetFuelHours",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (methodInfo != null)
                    {
                        var result = methodInfo.Invoke(collectible, new object[] { headSlot.Itemstack });

                        if (result is float fuel)
                            return fuel > 0;
                        if (result is double dFuel)
                            return dFuel > 0;
                    }
                }
                catch
                {
                }

                // A matching item counts as worn whenever its fuel cannot be read: no such method,
                // another return type, or an exception thrown by the call.
                return true;
            }
            catch
            {
                // Any failure while reading the inventory reports no device.
                return false;
            }
        }

        public float GetSelfAttachedLightLevel(EntityPlayer player)
        {
            try
            {
                // Reads the value (third) component of the entity's light HSV; a missing or short
                // array gives 0.
                float lightHsvLevel = 0f;
                var lightHsv = player.LightHsv;
                if (lightHsv != null && lightHsv.Length >= 3)
                {
                    lightHsvLevel = lightHsv[2];
                }

                if (lightHsvLevel <= 0) return 0f;

                float handItemLightLevel = 0f;

                var rightSlot = player.RightHandItemSlot;
                if (rightSlot?.Itemstack != null)
                {
                    handItemLightLevel = Math.Max(handItemLightLevel, GetItemLightLevel(rightSlot.Itemstack));
                }

                var leftSlot = player.LeftHandItemSlot;
                if (leftSlot?.Itemstack != null)
                {
                    handItemLightLevel = Math.Max(handItemLightLevel, GetItemLightLevel(leftSlot.Itemstack));
                }

                // The entity's own light is reported only when it exceeds the brightest hand item:
                // entity 10 with a held item at 12 gives 0, and entity 14 gives 14 if that is
                // above MinHeldLightLevel.
                if (lightHsvLevel <= handItemLightLevel) return 0f;

                return lightHsvLevel <= config.MinHeldLightLevel ? 0f : lightHsvLevel;
            }
            catch
            {
                return 0f;
            }
        }

        private float GetItemLightLevel(ItemStack itemstack)
        {
            if (itemstack?.Collectible == null) return 0f;

            try
            {
                // First asks the collectible for its light HSV with no position, and uses a
                // positive value component.
                var hsv = itemstack.Collectible.GetLightHsv(capi.World.BlockAccessor, null, itemstack);

                if (hsv != null && hsv.Length >= 3 && hsv[2] > 0)
                {
                    return hsv[2];
                }
            }
            catch
            {
            }

            try
            {
                // Otherwise falls back to a block's own LightHsv. Exceptions in either step are
                // swallowed, and 0 is returned when neither step gives light.
                if (itemstack.Collectible is Block block)
                {
                    var explicitHsv = block.LightHsv;
                    if (explicitHsv[2] > 0)
                    {
                        return explicitHsv[2];
                    }
                }
            }
            catch
            {
            }

            return 0f;
        }

        public DynamicLightSystem GetDynamicLightSystem()
        {
            // Returns the same instance that GetPlayerLightLevel queries and that UpdateConfig
            // forwards new configs to.
            return dynamicLightSystem;
        }

        public struct SkyCheckResult
        {
            public bool HasSkyAccess;
            public int MaxSunLight;
            public int MaxSunLightRaw;
            public float Distance;
        }
    }
}
