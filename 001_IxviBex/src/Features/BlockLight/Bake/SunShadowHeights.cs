/*
 * Computes, for each block column of a square patch, the highest y still in the sun's shadow by
 * marching a ray from the column toward the sun across stored blocker heights. TryCompute gets one
 * sun direction for the patch, BuildRaySteps turns it into horizontal cell offsets with their
 * vertical drops, HighestBlocker finds a ceiling over the whole reach, and GetShadowHeight walks
 * the steps for each column. Results are written row-major by z, with -1 meaning nothing shadows
 * the column.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace IxviBex.Features.BlockLight.Bake;

// Shadow heights for one patch, traced against the sun's position at the
// given phase.

using IxviBex.Features.BlockLight.Rays;

internal static class SunShadowHeights
{
    private readonly record struct ShadowRayStep(int OffsetX, int OffsetZ, int Distance, double HeightDrop);
    [ThreadStatic]
    private static List<ShadowRayStep>? raySteps;

    internal static bool TryCompute(in LightContext ctx, SunBlockerHeights blockers,
        int originX, int originZ, int size, double phaseDays, int[] heights)
    {
        Vec3f? sunDir = SunSchedule.GetSunDirection(in ctx, originX, ctx.MapSizeY - 1, originZ, phaseDays);
        if (sunDir is null || sunDir.Y <= 0f) return false;  // astronomical night
        // Dividing by the horizontal length makes each march step one horizontal block and turns Y
        // into the rise per block; a near-vertical sun below 0.001 is rejected, which avoids a
        // huge rise.
        double horizontal = Math.Sqrt(sunDir.X * sunDir.X + sunDir.Z * sunDir.Z);
        if (horizontal < 0.001) return false;

        var steps = raySteps ??= new(MaxShadowDistance);
        BuildRaySteps(steps,
            sunDir.X / horizontal, sunDir.Z / horizontal, sunDir.Y / horizontal,
            out int minOffsetX, out int maxOffsetX, out int minOffsetZ, out int maxOffsetZ);
        // The ceiling is the tallest blocker anywhere the patch's rays can reach; -1 there marks
        // every column unshadowed without tracing.
        int ceiling = HighestBlocker(in ctx, blockers,
            originX + minOffsetX, originX + size - 1 + maxOffsetX,
            originZ + minOffsetZ, originZ + size - 1 + maxOffsetZ);

        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                heights[row * size + column] = ceiling < 0 ? -1 : GetShadowHeight(in ctx,
                    blockers, originX + column, originZ + row, steps, ceiling);
            }
        }
        return true;
    }

     private static void BuildRaySteps(List<ShadowRayStep> steps,
         double stepX, double stepZ, double risePerBlock,
         out int minOffsetX, out int maxOffsetX, out int minOffsetZ, out int maxOffsetZ)
    {
        steps.Clear();
        minOffsetX = maxOffsetX = minOffsetZ = maxOffsetZ = 0;
        // The march starts at the block centre and moves one horizontal block per distance,
        // keeping a step only when the cell changes. With a diagonal step (0.707, 0.707), distance
        // 1 reaches (1.21, 1.21), cell (1,1); distance 2 stays in that cell and is skipped;
        // distance 3 gives (2,2).
        double x = 0.5, z = 0.5;
        int currentOffsetX = 0, currentOffsetZ = 0;
        for (int distance = 1; distance <= MaxShadowDistance; distance++)
        {
            x += stepX; z += stepZ;
            int offsetX = (int)Math.Floor(x), offsetZ = (int)Math.Floor(z);
            if (offsetX == currentOffsetX && offsetZ == currentOffsetZ) continue;
            currentOffsetX = offsetX; currentOffsetZ = offsetZ;
            // HeightDrop is how far the ray has climbed: a blocker of height h at this cell
            // shadows the origin column up to h minus the drop.
            steps.Add(new(offsetX, offsetZ, distance, distance * risePerBlock));
            minOffsetX = Math.Min(minOffsetX, offsetX);
            maxOffsetX = Math.Max(maxOffsetX, offsetX);
            minOffsetZ = Math.Min(minOffsetZ, offsetZ);
            maxOffsetZ = Math.Max(maxOffsetZ, offsetZ);
        }
    }

    private static int HighestBlocker(in LightContext ctx, SunBlockerHeights blockers,
        int minX, int maxX, int minZ, int maxZ)
    {
        // Bounds are clamped to the map before they are converted to chunks.
        int minChunkX = Math.Max(minX, 0) / ChunkSize;
        int maxChunkX = Math.Min(maxX, ctx.MapSizeX - 1) / ChunkSize;
        int minChunkZ = Math.Max(minZ, 0) / ChunkSize;
        int maxChunkZ = Math.Min(maxZ, ctx.MapSizeZ - 1) / ChunkSize;
        int ceiling = -1;
        for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
            for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
            {
                var entry = blockers.Get(in ctx, chunkX, chunkZ);
                if (entry is not null && entry.Max > ceiling) ceiling = entry.Max;
            }
        return ceiling;
    }

    private static int GetShadowHeight(in LightContext ctx, SunBlockerHeights blockers,
        int x, int z, List<ShadowRayStep> steps, int ceiling)
    {
        int result = -1;
        int entryChunkX = int.MinValue, entryChunkZ = int.MinValue;
        SunBlockerHeights.Entry? entry = null;
        for (int step = 0; step < steps.Count; step++)
        {
            var ray = steps[step];
            // Drops only grow along the list, so once the ceiling minus the drop cannot beat the
            // result, no later cell can. With ceiling 120 and rise 0.5, the walk ends by distance
            // 240 once the result is 0 or more.
            if (ceiling - ray.HeightDrop <= result) break;
            int sampleX = x + ray.OffsetX, sampleZ = z + ray.OffsetZ;
            // The uint casts also reject negative coordinates.
            if ((uint)sampleX >= (uint)ctx.MapSizeX || (uint)sampleZ >= (uint)ctx.MapSizeZ) break;
            int chunkX = sampleX / ChunkSize, chunkZ = sampleZ / ChunkSize;
            // The blocker entry is fetched once per chunk crossed, and a missing entry ends the
            // ray.
            if (chunkX != entryChunkX || chunkZ != entryChunkZ)
            {
                (entryChunkX, entryChunkZ) = (chunkX, chunkZ);
                entry = blockers.Get(in ctx, entryChunkX, entryChunkZ);
                if (entry is null) break;
            }
            // Heights are stored per chunk, row-major by z.
            int blocker = (int)Math.Floor(entry!.Heights[
                (sampleZ % ChunkSize) * ChunkSize + sampleX % ChunkSize]
                - ray.HeightDrop);
            if (blocker > result) result = blocker;
            if (blocker < 0 && ray.Distance > ChunkSize) break;
        }
        return result;
    }

    private const int ChunkSize = 32, MaxShadowDistance = 384;
}
