/*
 * Casts rays through the voxel grid from a block toward the sky and the sun, and reports whether
 * they escape. SkyVisibility returns the share of twelve fixed sky directions that get out.
 * CanSeeSun tries each sun direction for the column from the cell centre, then from four points on
 * the sun-facing side. A ray counts as free above the rain height map or off the map's side, and
 * as blocked on an occluding cell or missing chunk. BeginPass must run on a thread before any
 * query, and EndPass after, since caches and counters are per thread.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using IxviBex.Features.BlockLight.Bake;

namespace IxviBex.Features.BlockLight.Rays
{
    internal static class SunRay
    {
        private const int ChunkSize = 32;

        /// <summary>
        /// Three rings of four directions, with Y of 0.8333, 0.5 and 0.1667, each ring turned
        /// relative to the one above. The first eight entries form the two upper rings.
        /// </summary>
        private static readonly Vec3f[] SkyDirections =
        {
            new Vec3f(0.5528f, 0.8333f, 0.0000f), new Vec3f(0.0000f, 0.8333f, 0.5528f),
            new Vec3f(-0.5528f, 0.8333f, 0.0000f), new Vec3f(0.0000f, 0.8333f, -0.5528f),
            new Vec3f(0.7500f, 0.5000f, 0.4330f), new Vec3f(-0.4330f, 0.5000f, 0.7500f),
            new Vec3f(-0.7500f, 0.5000f, -0.4330f), new Vec3f(0.4330f, 0.5000f, -0.7500f),
            new Vec3f(0.4930f, 0.1667f, 0.8539f), new Vec3f(-0.8539f, 0.1667f, 0.4930f),
            new Vec3f(-0.4930f, 0.1667f, -0.8539f), new Vec3f(0.8539f, 0.1667f, -0.4930f),
        };
        /// <summary>
        /// Index where the lowest ring starts; the rays before it are the ones skipped when the
        /// cell is open above.
        /// </summary>
        private const int FlatRing = 8;
        private const int SkyRayMaxSteps = 64;
        /// <summary>
        /// Size of the buffer handed to SunSchedule for one column's sun directions. Unused slots
        /// stay null and are skipped.
        /// </summary>
        private const int MaxSunsPerColumn = 5;

        /// <summary>
        /// Sun directions per map column for the current pass, keyed by column index. A failed
        /// lookup is stored as null, so it is not retried.
        /// </summary>
        [ThreadStatic] private static Dictionary<long, Vec3f[]> directionCache;
        [ThreadStatic] private static double passPhaseDays;
        [ThreadStatic] private static SunBakeStats stats;

        internal static void BeginPass(double phaseDays, SunBakeStats measure)
        {
            if (directionCache is null) directionCache = new Dictionary<long, Vec3f[]>();
            else directionCache.Clear();
            ChunkCursor.Reset();
            passPhaseDays = phaseDays;
            stats = measure;
        }

        internal static void EndPass()
        {
            ChunkCursor.Reset();
            stats = null;
        }

        internal static float SkyVisibility(in LightContext ctx, int x, int y, int z, BlockPos tmpPos, bool openAbove)
        {
            // When open above, the eight upper rays count as reached without tracing and only the
            // lowest ring is cast: two of those four escaping gives (8 + 2) / 12 ≈ 0.83. Otherwise
            // all twelve are traced, and five escaping gives 5 / 12.
            int firstRay = openAbove ? FlatRing : 0;
            SunBakeStats measure = stats;
            if (measure is not null) measure.SkyRays += SkyDirections.Length - firstRay;
            int reached = firstRay;
            for (int i = firstRay; i < SkyDirections.Length; i++)
            {
                // Sky rays stop after 64 cells, and a ray still inside the world at that point
                // counts as blocked.
                if (CanReachSky(ctx, x + 0.5, y + 0.5, z + 0.5, SkyDirections[i], tmpPos, SkyRayMaxSteps)) reached++;
            }
            return (float)reached / SkyDirections.Length;
        }

        internal static bool CanSeeSun(in LightContext ctx, int x, int y, int z, BlockPos tmpPos)
        {
            // Directions are cached by column only, so the first cell asked about in a column
            // decides them for every height there during the pass.
            Vec3f[] sunDirections = GetSunDirections(ctx, x, y, z);
            if (sunDirections is null) return false;

            SunBakeStats measure = stats;
            for (int i = 0; i < sunDirections.Length; i++)
            {
                Vec3f sun = sunDirections[i];
                // Suns at or below the horizon are skipped. This also keeps sun.Y positive for the
                // exit distance in CanReachSky, which divides by it.
                if (sun is null || sun.Y <= 0f) continue;
                if (measure is not null) measure.SunRays++;
                if (CanReachSky(ctx, x + 0.5, y + 0.5, z + 0.5, sun, tmpPos)) return true;
            }
            // Corner rays run only after every centre ray has failed, so the single-ray test
            // settles the cells it can first.
            for (int i = 0; i < sunDirections.Length; i++)
            {
                Vec3f sun = sunDirections[i];
                if (sun is not null && sun.Y > 0f
                    && FaceCornersReachSky(ctx, x, y, z, sun, tmpPos, measure)) return true;
            }
            return false;
        }

        private static bool FaceCornersReachSky(
            in LightContext ctx,
            int x,
            int y,
            int z,
            Vec3f sun,
            BlockPos tmpPos,
            SunBakeStats measure)
        {
            float magnitudeX = Math.Abs(sun.X);
            float magnitudeY = Math.Abs(sun.Y);
            float magnitudeZ = Math.Abs(sun.Z);
            // Picks the axis along which the sun direction is largest; ties go to X before Y, and
            // Y before Z.
            int fixedAxis = magnitudeX >= magnitudeY && magnitudeX >= magnitudeZ ? 0
                : magnitudeY >= magnitudeZ ? 1 : 2;
            // The samples lie on a plane 0.2 inside the cell face that points toward the sun on
            // that axis: 0.8 for a positive component, 0.2 for a negative one.
            double fixedOffset = fixedAxis == 0
                ? (sun.X >= 0f ? 0.8 : 0.2)
                : fixedAxis == 1
                    ? (sun.Y >= 0f ? 0.8 : 0.2)
                    : (sun.Z >= 0f ? 0.8 : 0.2);
            // Example: sun (0.3, 0.9, 0.1) fixes Y at 0.8, giving samples (0.2, 0.8, 0.2), (0.2,
            // 0.8, 0.8), (0.8, 0.8, 0.2) and (0.8, 0.8, 0.8).
            for (int sample = 0; sample < 4; sample++)
            {
                double offsetA = (sample & 2) == 0 ? 0.2 : 0.8;
                double offsetB = (sample & 1) == 0 ? 0.2 : 0.8;
                double cornerX = fixedAxis == 0 ? fixedOffset : offsetA;
                double cornerY = fixedAxis == 1 ? fixedOffset
                    : fixedAxis == 0 ? offsetA : offsetB;
                double cornerZ = fixedAxis == 2 ? fixedOffset : offsetB;
                if (measure is not null) measure.CornerRays++;
                if (CanReachSky(ctx, x + cornerX, y + cornerY, z + cornerZ, sun, tmpPos)) return true;
            }
            return false;
        }

        private static Vec3f[] GetSunDirections(in LightContext ctx, int x, int y, int z)
        {
            long key = MapUtil.Index2dL(x, z, ctx.MapSizeX);
            // directionCache is created in BeginPass, so calling this before BeginPass on a thread
            // fails.
            if (!directionCache.TryGetValue(key, out Vec3f[] buffer))
            {
                Vec3f[] sunDirections = new Vec3f[MaxSunsPerColumn];
                buffer = SunSchedule.TryGetSunDirections(ctx, x, y, z, passPhaseDays, sunDirections) ? sunDirections : null;
                directionCache[key] = buffer;
            }
            return buffer;
        }

        private static bool CanReachSky(
            in LightContext ctx,
            double startX,
            double startY,
            double startZ,
            Vec3f sun,
            BlockPos tmpPos,
            int maxSteps = int.MaxValue)
        {
            int x = (int)Math.Floor(startX);
            int y = (int)Math.Floor(startY);
            int z = (int)Math.Floor(startZ);

            int stepX = Math.Sign(sun.X);
            int stepY = Math.Sign(sun.Y);
            int stepZ = Math.Sign(sun.Z);
            // Grid traversal: next* holds the ray distance to the next cell boundary on each axis,
            // and delta* holds the distance between boundaries.
            double nextX = RayGeometry.FirstVoxelCrossing(startX, sun.X, stepX);
            double nextY = RayGeometry.FirstVoxelCrossing(startY, sun.Y, stepY);
            double nextZ = RayGeometry.FirstVoxelCrossing(startZ, sun.Z, stepZ);
            // A zero component gives an infinite delta, so that axis is never stepped.
            double deltaX = stepX == 0 ? double.PositiveInfinity : 1f / Math.Abs(sun.X);
            double deltaY = stepY == 0 ? double.PositiveInfinity : 1f / Math.Abs(sun.Y);
            double deltaZ = stepZ == 0 ? double.PositiveInfinity : 1f / Math.Abs(sun.Z);

            // The sun exits at sky height, but a sloped sun can leave the side
            // of the world earlier.
            double exitT = (ctx.MapSizeY - startY) / sun.Y;
            if (sun.X > 0f) exitT = Math.Min(exitT, (ctx.MapSizeX - startX) / sun.X);
            else if (sun.X < 0f) exitT = Math.Min(exitT, -startX / sun.X);
            if (sun.Z > 0f) exitT = Math.Min(exitT, (ctx.MapSizeZ - startZ) / sun.Z);
            else if (sun.Z < 0f) exitT = Math.Min(exitT, -startZ / sun.Z);
            // The exit point closes the segment that collision boxes are tested against.
            double exitX = startX + sun.X * exitT;
            double exitY = startY + sun.Y * exitT;
            double exitZ = startZ + sun.Z * exitT;

            // Local one-entry caches skip even the ChunkCursor calls while the ray stays in one
            // chunk or map column.
            int cachedChunkX = int.MinValue;
            int cachedChunkY = int.MinValue;
            int cachedChunkZ = int.MinValue;
            IWorldChunk chunk = null;
            int mapChunkX = int.MinValue;
            int mapChunkZ = int.MinValue;
            IMapChunk mapChunk = null;
            // Stays true when the loop ends by climbing past the map top, leaving the map
            // sideways, or rising above the rain height map.
            bool reachedSky = true;
            int steps = 0;

            // Each pass steps before testing, so the starting cell itself is never tested.
            while (y < ctx.MapSizeY)
            {
                if (steps++ >= maxSteps)
                {
                    reachedSky = false;
                    break;
                }
                // Steps across whichever cell boundary is nearest; on ties X goes first, then Y.
                if (nextX <= nextY && nextX <= nextZ)
                {
                    x += stepX;
                    nextX += deltaX;
                }
                else if (nextY <= nextZ)
                {
                    y += stepY;
                    nextY += deltaY;
                }
                else
                {
                    z += stepZ;
                    nextZ += deltaZ;
                }

                // Leaving the map horizontally counts as reaching the sky.
                if (x < 0 || z < 0 || x >= ctx.MapSizeX || z >= ctx.MapSizeZ) break;

                int nextMapChunkX = x / ChunkSize;
                int nextMapChunkZ = z / ChunkSize;
                if (nextMapChunkX != mapChunkX || nextMapChunkZ != mapChunkZ)
                {
                    mapChunkX = nextMapChunkX;
                    mapChunkZ = nextMapChunkZ;
                    mapChunk = ChunkCursor.GetMap(ctx, mapChunkX, mapChunkZ);
                    // A null map chunk counts as blocked.
                    if (mapChunk is null) { reachedSky = false; break; }
                }
                int mapIndex = (z % ChunkSize) * ChunkSize + x % ChunkSize;
                // Above the column's rain height map value, no further block is tested and the ray
                // counts as escaped.
                if (y > mapChunk.RainHeightMap[mapIndex]) break;

                int nextChunkX = x / ChunkSize;
                int nextChunkY = y / ChunkSize;
                int nextChunkZ = z / ChunkSize;
                if (nextChunkX != cachedChunkX || nextChunkY != cachedChunkY || nextChunkZ != cachedChunkZ)
                {
                    cachedChunkX = nextChunkX;
                    cachedChunkY = nextChunkY;
                    cachedChunkZ = nextChunkZ;
                    chunk = ChunkCursor.Get(ctx, cachedChunkX, cachedChunkY, cachedChunkZ);
                    if (chunk is null) { reachedSky = false; break; }
                }
                // The local index puts y outermost, then z, then x: world (33, 70, 5) is local (1,
                // 6, 5), giving index (6 * 32 + 5) * 32 + 1 = 6305.
                int index3d = ((y % ChunkSize) * ChunkSize + z % ChunkSize) * ChunkSize + x % ChunkSize;
                // tmpPos is caller-owned and overwritten each step, so after the call it holds the
                // last cell tested.
                tmpPos.Set(x, y, z);
                if (Occlusion.BlocksRay(ctx, chunk, index3d, tmpPos, startX, startY, startZ, exitX, exitY, exitZ))
                {
                    reachedSky = false;
                    break;
                }
            }
            SunBakeStats measure = stats;
            // Steps are counted even for rays stopped by the step limit.
            if (measure is not null) measure.Steps += steps;
            return reachedSky;
        }
    }
}
