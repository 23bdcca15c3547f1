/*
 * Bakes shaded sunlight for one chunk column into SunVolume, working on a horizontal area widened
 * by a skirt so spill from neighbouring columns is included. Bake checks that the sun is above the
 * horizon, computes shadow heights, and resolves per-column floors and tops. It then fills a
 * Y-layered scratch grid with full sun, ray results and ambient blends, spreads spill, and
 * publishes per-chunk arrays only where they differ from vanilla sunlight. All scratch buffers are
 * thread-static, so bakes on different threads never share them, and one thread reuses them
 * between columns.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using IxviBex.Features.BlockLight.Rays;
using IxviBex.Features.BlockLight.Storage;

namespace IxviBex.Features.BlockLight.Bake;

// full sun above each column's sky floor, rays and sky visibility only run below it
internal static class SunBake
{
    private const int ChunkSize = GlobalConstants.ChunkSize;
    private const int MaxSkirt = 4;
    private const byte NotBaked = 255;

    /// <summary>
    /// Y-layered grid of size*size*bandHeight cells, indexed y*plane + lz*size + lx; EnsureLevels
    /// grows it and never shrinks it.
    /// </summary>
    [ThreadStatic] private static byte[] levels;
    [ThreadStatic] private static int[] skyFloors;
    [ThreadStatic] private static int[] rainTops;
    [ThreadStatic] private static int[] shadowHeights;
    [ThreadStatic] private static int[] blockerTops;
    [ThreadStatic] private static int[] rayFloors;
    [ThreadStatic] private static Queue<int> spill;
    [ThreadStatic] private static BlockPos tmpPos;
    /// <summary>
    /// Chunk-sized buffer pre-filled with NotBaked; publishing hands it to SunVolume and clears
    /// this field, so the next call allocates a fresh one.
    /// </summary>
    [ThreadStatic] private static byte[] pendingEntry;

    private static byte[] PendingEntry()
    {
        // Reuse holds because an entry is written only when it is also published, so an
        // unpublished buffer is still all NotBaked.
        byte[] buffer = pendingEntry;
        if (buffer == null)
        {
            buffer = new byte[ChunkSize * ChunkSize * ChunkSize];
            Array.Fill(buffer, NotBaked);
            pendingEntry = buffer;
        }
        return buffer;
    }

    /// <summary>
    /// Returns whether any chunk entry of the column was published or removed; column must hold one
    /// chunk per chunk Y level, since Publish and ClearColumn iterate its Length.
    /// </summary>
    internal static bool Bake(in LightContext ctx, SunVolume volume, SunBlockerHeights blockers,
        ClientChunk[] column, int chunkX, int chunkZ, double phaseDays, SunBakeStats stats)
    {
        Vec3f peak = SunSchedule.GetSunDirection(in ctx,
            chunkX * ChunkSize, ctx.MapSizeY - 1, chunkZ * ChunkSize, phaseDays);
        // A null direction or one at or below the horizon removes every entry of the column, so
        // readers fall back to vanilla sunlight.
        if (peak == null || peak.Y <= 0f)
        {
            if (stats != null) stats.Skipped = "sun below the horizon, cleared";
            return ClearColumn(in ctx, volume, column.Length, chunkX, chunkZ);
        }

        int sunLevel = ctx.SunBrightness;
        // For a sun level of 24, ceiling is 3, skirt is 3 and size is chunk size plus 6, so the
        // area reaches three blocks past each side. The skirt matches how far spill travels
        // (ceiling, ceiling-1, down to 1), capped at MaxSkirt.
        int ceiling = AmbientCeiling(sunLevel);
        int skirt = Math.Min(ceiling, MaxSkirt);
        int size = ChunkSize + 2 * skirt;
        int originX = chunkX * ChunkSize - skirt;
        int originZ = chunkZ * ChunkSize - skirt;

        // Area arrays are sized for the largest possible skirt so each thread allocates them once.
        const int maxArea = (ChunkSize + 2 * MaxSkirt) * (ChunkSize + 2 * MaxSkirt);
        int[] heights = skyFloors ?? (skyFloors = new int[maxArea]);
        int[] tops = rainTops ?? (rainTops = new int[maxArea]);
        int[] solidTops = blockerTops ?? (blockerTops = new int[maxArea]);
        int[] skipRaysFrom = rayFloors ?? (rayFloors = new int[maxArea]);
        int[] shadowBase = shadowHeights ?? (shadowHeights = new int[maxArea]);
        // follows the rays' own tangent model, clamped to sampled ground, a gap here would float sky over blocked ground
        if (!SunShadowHeights.TryCompute(in ctx, blockers, originX, originZ, size, phaseDays, shadowBase))
            Array.Fill(shadowBase, -1, 0, size * size);
        if (stats != null) stats.ShadowMs = stats.Lap();

        // ResolveSkyFloors receives shadowBase in its heights parameter and writes column floors
        // into the array called heights here.
        int bandMax = ResolveSkyFloors(in ctx, blockers, originX, originZ, size, shadowBase,
            heights, tops, solidTops, skipRaysFrom);
        // A negative band means no column's floor lies above y=0, so there is nothing to shade.
        if (bandMax < 0)
        {
            if (stats != null) stats.Skipped = "nothing below the sky floor, cleared";
            return ClearColumn(in ctx, volume, column.Length, chunkX, chunkZ);
        }

        if (stats != null)
        {
            stats.FloorsMs = stats.Lap();
            stats.BandTop = bandMax;
        }
        int bandHeight = bandMax + 1;
        byte[] values = EnsureLevels(size, bandHeight);
        // Only the prefix this bake uses is cleared; the buffer may be larger from an earlier,
        // taller band.
        Array.Clear(values, 0, size * size * bandHeight);

        MarkDirectlyLit(in ctx, values, heights, tops, solidTops, skipRaysFrom, originX, originZ, size,
            bandMax, sunLevel, stats);
        if (stats != null) stats.RaysMs = stats.Lap();
        SpreadSpill(in ctx, values, originX, originZ, size, bandMax, sunLevel, ceiling);
        if (stats != null) stats.SpillMs = stats.Lap();

        bool changed = Publish(in ctx, volume, values, heights, column, chunkX, chunkZ, size, skirt, bandMax);
        if (stats != null) stats.PublishMs = stats.Lap();
        return changed;
    }

    // vanilla spill past a neighbour lit by daylight is fully dark we mirror that so shafts stay crisp, the cap is never past one block of absorption
    private static int AmbientCeiling(int sunLevel) => Math.Max(1, sunLevel / 8);

    // heightmap floors, exposed tops, solid blocking tops for the ray skip, one cursor per column, the upstream rain map overlays/snow block sunlight
    private static int ResolveSkyFloors(in LightContext ctx, SunBlockerHeights blockers, int originX, int originZ,
        int size, int[] heights, int[] floors, int[] tops, int[] solidTops, int[] skipRaysFrom)
    {
        // Highest floor-1 over the area; it stays -1 while every column is off-map.
        int bandMax = -1;
        int sliceTop = ctx.MapSizeY - 1;
        // Cursor over the current map chunk and its blocker heights, refreshed only when wx or wz
        // crosses into another chunk column.
        IMapChunk column = null;
        SunBlockerHeights.Entry nodes = null;
        int columnX = int.MinValue;
        int columnZ = int.MinValue;
        for (int lz = 0; lz < size; lz++)
        {
            int wz = originZ + lz;
            for (int lx = 0; lx < size; lx++)
            {
                int index = lz * size + lx;
                int wx = originX + lx;
                if (wx < 0 || wz < 0 || wx >= ctx.MapSizeX || wz >= ctx.MapSizeZ)
                {
                    // off-map, nothing bakes and nothing probes here
                    floors[index] = skipRaysFrom[index] = 0;
                    tops[index] = solidTops[index] = -1;
                    continue;
                }

                int cx = wx / ChunkSize;
                int cz = wz / ChunkSize;
                if (cx != columnX || cz != columnZ)
                {
                    columnX = cx;
                    columnZ = cz;
                    column = ctx.BlockAccess.GetMapChunk(columnX, columnZ);
                    // indexed beside the column the overlay and the fill both key off, no position arithmetic later
                    nodes = column == null ? null : blockers.Get(in ctx, columnX, columnZ);
                }
                // A column with no map chunk gets a floor above the map top, so no full-sun band
                // is written there, and it raises bandMax to the map top.
                if (column == null)
                {
                    floors[index] = skipRaysFrom[index] = sliceTop + 1;
                    tops[index] = solidTops[index] = sliceTop;
                    continue;
                }

                // Index into the map chunk's 2D height arrays, z row then x, within the chunk
                // column.
                int world = wz % ChunkSize * ChunkSize + wx % ChunkSize;
                int rainTop = column.RainHeightMap[world];
                // Without blocker heights, the rain height serves as the solid top.
                int solidTop = nodes?.Heights[world] ?? rainTop;
                tops[index] = rainTop;
                solidTops[index] = solidTop;
                int heightmap = heights[index];
                int rayTop = Math.Max(rainTop, heightmap);
                // top + 1 so the floor starts above the exposed top and the shadow band covers the blocked floor
                int floor = Math.Min(rayTop + 1, sliceTop + 1);
                floors[index] = floor;
                // Example: rain top 70, solid top 64 and shadow height 60 give rayTop 70 and floor
                // 71, and rays are skipped from min(65, 71) = 65. MarkDirectlyLit then gives cells
                // 65 to 70 full sun without tracing.
                skipRaysFrom[index] = Math.Min(Math.Max(solidTop, heightmap) + 1, floor);
                if (floor - 1 > bandMax) bandMax = floor - 1;
            }
        }
        // Clamped so bandMax never exceeds the map's top layer.
        return Math.Min(bandMax, sliceTop);
    }

    // full brightness above each floor, below it every cell vanilla still lights either takes full sun under a solid top,
    // sees the sun along its ray, or gets its ambient blend from sky visibility
    private static void MarkDirectlyLit(in LightContext ctx, byte[] values, int[] floors, int[] tops,
        int[] solidTops, int[] skipRaysFrom, int originX, int originZ, int size, int bandMax, int sunLevel,
        SunBakeStats stats)
    {
        // A single thread-static BlockPos is reused for every ray call.
        BlockPos cpos = tmpPos ?? (tmpPos = new BlockPos(0));
        int plane = size * size;
        byte fullSun = (byte)sunLevel;
        for (int lz = 0; lz < size; lz++)
        {
            int wz = originZ + lz;
            if (wz < 0 || wz >= ctx.MapSizeZ) continue;
            for (int lx = 0; lx < size; lx++)
            {
                int wx = originX + lx;
                if (wx < 0 || wx >= ctx.MapSizeX) continue;
                int column = lz * size + lx;
                int floor = floors[column];
                int rainTop = tops[column];
                int solidTop = solidTops[column];
                int skipBelow = skipRaysFrom[column];
                // Cells from the floor up to bandMax get full sun regardless of vanilla; cells
                // below start at zero from the earlier Array.Clear.
                for (int y = floor; y <= bandMax; y++) values[y * plane + column] = fullSun;

                // Walks downward chunk by chunk from just below the floor; unloaded chunks are
                // skipped and their cells keep zero.
                int top = Math.Min(floor - 1, bandMax);
                for (int cy = top / ChunkSize; cy >= 0; cy--)
                {
                    IWorldChunk chunk = ChunkCursor.Get(in ctx, wx / ChunkSize, cy, wz / ChunkSize);
                    if (chunk == null) continue;
                    int xzIndex = wz % ChunkSize * ChunkSize + wx % ChunkSize;
                    int bottom = cy * ChunkSize;
                    for (int y = Math.Min(top, bottom + ChunkSize - 1); y >= bottom; y--)
                    {
                        // Vanilla index is y within the chunk, then z, then x.
                        int sun = chunk.Lighting.GetSunlight(y % ChunkSize * ChunkSize * ChunkSize + xzIndex);
                        // Cells vanilla leaves dark stay dark.
                        if (sun == 0) continue;
                        // At or above skipBelow the cell counts as fully sunlit without a ray.
                        if (y >= skipBelow) { values[y * plane + column] = fullSun; if (stats != null) stats.SkippedUnderCover++; continue; }
                        bool sees = SunRay.CanSeeSun(in ctx, wx, y, wz, cpos);
                        if (stats != null) CountTested(stats, y, rainTop, solidTop, sees);
                        if (sees) values[y * plane + column] = fullSun;
                        else
                        {
                            // The last argument tells SkyVisibility whether the cell sits above
                            // the rain top.
                            float sky = SunRay.SkyVisibility(in ctx, wx, y, wz, cpos, y > rainTop);
                            values[y * plane + column] = Ambient(sun, sky, sunLevel);
                        }
                    }
                }
            }
        }
    }

    private static void CountTested(SunBakeStats stats, int y, int rainTop, int solidTop, bool seesSun)
    {
        // Statistics only: a tested cell above the rain top counts as shadow band, one between the
        // solid and rain tops as under vegetation.
        stats.Tested++;
        if (seesSun) stats.LitByRay++;
        if (y > rainTop) stats.InShadowBand++;
        else if (y > solidTop) stats.UnderVegetation++;
    }

    // shadowed cells keep a share of vanilla sun, blending its open fraction with sky visibility
    private static byte Ambient(int vanilla, float sky, int sunLevel)
    {
        // Example with vanilla 12, sunLevel 24, AmbientFloor 0.4, sky 0.5 and ShadowBrightness
        // 0.8: open is 0.5, blend is 0.4*0.25 + 0.6*0.5 = 0.4, and the result is 12*0.8*0.4 + 0.5
        // = 4.34, stored as 4. open is capped at 1 when vanilla exceeds sunLevel.
        float floor = BlockLightGates.AmbientFloor;
        float open = Math.Min((float)vanilla / sunLevel, 1f);
        float blend = floor * open * open + (1f - floor) * sky;
        return (byte)(vanilla * BlockLightGates.ShadowBrightness * blend + 0.5f);
    }

    // brightness decays one baked block, absorption and the skirt walls through the chunk cursor, the ceiling keeps a decay step inside one block of darkening like vanilla, values never come back from below
    private static void SpreadSpill(in LightContext ctx, byte[] values, int originX, int originZ,
        int size, int bandMax, int sunLevel, int ceiling)
    {
        Queue<int> queue = spill ?? (spill = new Queue<int>());
        // Seeds every full-sun cell that borders a cell below the ceiling; cells at or above the
        // ceiling are never lowered or entered.
        queue.Clear();
        int plane = size * size;
        for (int y = 0; y <= bandMax; y++)
        {
            int layer = y * plane;
            for (int column = 0; column < plane; column++)
            {
                if (values[layer + column] == sunLevel && HasDarkerNeighbour(values, size, bandMax, y, column, ceiling))
                    queue.Enqueue(layer + column);
            }
        }

        BlockPos cpos = tmpPos ?? (tmpPos = new BlockPos(0));
        while (queue.Count > 0)
        {
            int position = queue.Dequeue();
            int current = values[position];
            // Decodes the queued position back to y, lz and lx using the same layout as values.
            int y = position / plane;
            int rest = position - y * plane;
            int lz = rest / size;
            int lx = rest - lz * size;
            for (int i = 0; i < 6; i++)
            {
                Vec3i f = BlockFacing.ALLNORMALI[i];
                int nx = lx + f.X, ny = y + f.Y, nz = lz + f.Z;
                if ((uint)nx >= size || (uint)nz >= size || ny < 0 || ny > bandMax) continue;
                int neighbourIndex = (ny * size + nz) * size + nx;
                // Neighbours already at or above the ceiling, full sun included, are left alone.
                if (values[neighbourIndex] >= ceiling) continue;

                int wx = originX + nx, wz = originZ + nz;
                if ((uint)wx >= ctx.MapSizeX || (uint)wz >= ctx.MapSizeZ) continue;
                IWorldChunk neighbour = ChunkCursor.Get(in ctx, wx / ChunkSize, ny / ChunkSize, wz / ChunkSize);
                if (neighbour == null) continue;
                int localIndex = ny % ChunkSize * ChunkSize * ChunkSize + (wz % ChunkSize * ChunkSize + wx % ChunkSize);
                // Cells to which vanilla gives no sunlight never receive spill.
                if (neighbour.Lighting.GetSunlight(localIndex) == 0) continue;

                // Example with sunLevel 24, ceiling 3 and zero absorption: 24 arrives as 23, is
                // capped to 3, then becomes 2, then 1; a 1 is stored but not queued, so spill
                // reaches ceiling blocks.
                int arriving = current - 1 - neighbour.GetLightAbsorptionAt(localIndex, cpos.Set(wx, ny, wz), ctx.BlockTypes);
                arriving = Math.Min(arriving, ceiling);
                // Only raises a cell, so values never decrease and the flood ends.
                if (arriving <= values[neighbourIndex]) continue;
                values[neighbourIndex] = (byte)arriving;
                if (arriving > 1) queue.Enqueue(neighbourIndex);
            }
        }
    }

    private static bool HasDarkerNeighbour(byte[] values, int size, int bandMax, int y, int index, int ceiling)
    {
        // True when any in-bounds face neighbour is below the ceiling; neighbours outside the area
        // or the band are ignored.
        int lz = index / size;
        int lx = index - lz * size;
        for (int i = 0; i < 6; i++)
        {
            Vec3i f = BlockFacing.ALLNORMALI[i];
            int nx = lx + f.X, ny = y + f.Y, nz = lz + f.Z;
            if ((uint)nx >= size || (uint)nz >= size || ny < 0 || ny > bandMax) continue;
            if (values[(ny * size + nz) * size + nx] < ceiling) return true;
        }
        return false;
    }

    // writes only cells whose stored vanilla sun actually changed, shared skirt cells arrive identical from every column that measured them, an entry untouched by any pass goes back to NotBaked
    private static bool Publish(in LightContext ctx, SunVolume volume, byte[] values, int[] floors,
        ClientChunk[] column, int chunkX, int chunkZ, int size, int skirt, int bandMax)
    {
        // Copies the centre of the skirted area into per-chunk arrays, dropping the skirt cells
        // and considering only cells below each column's floor.
        int plane = size * size;
        const int entryPlane = ChunkSize * ChunkSize;
        bool any = false;
        for (int cy = 0; cy < column.Length; cy++)
        {
            long index = ctx.Provider.ChunkIndex3D(chunkX, cy, chunkZ);
            bool hadEntry = volume.Get(index) != null;
            byte[] entry = PendingEntry();
            bool dirty = false;
            int bottom = cy * ChunkSize;
            // Chunks entirely above bandMax write nothing, so any earlier entry for them is
            // removed.
            if (bottom <= bandMax)
            {
                IChunkLight lighting = ((WorldChunk)column[cy]).Lighting;
                int top = Math.Min(bandMax, bottom + ChunkSize - 1);
                for (int lz = 0; lz < ChunkSize; lz++)
                {
                    for (int lx = 0; lx < ChunkSize; lx++)
                    {
                        int cell = (lz + skirt) * size + lx + skirt;
                        int local = lz * ChunkSize + lx;
                        // Cells at or above the floor stay NotBaked, and so do cells whose baked
                        // value equals vanilla.
                        int limit = Math.Min(top, floors[cell] - 1);
                        for (int y = bottom; y <= limit; y++)
                        {
                            byte sunlight = values[y * plane + cell];
                            int at = (y - bottom) * entryPlane + local;
                            if (sunlight != lighting.GetSunlight(at)) { entry[at] = sunlight; dirty = true; }
                        }
                    }
                }
            }
            // A dirty entry replaces any older one and the thread gives up its buffer; an entry
            // without differences removes the old one so vanilla shows through.
            if (dirty) { volume.Publish(index, entry); pendingEntry = null; }
            else if (hadEntry) volume.Remove(index);
            // Reports a change whenever something was published or an old entry removed, even if
            // the new values match the old ones.
            any |= dirty || hadEntry;
        }
        return any;
    }

    /// <summary>
    /// Removes the entry of every chunk level in the column; returns true if any Remove call
    /// returned true.
    /// </summary>
    private static bool ClearColumn(in LightContext ctx, SunVolume volume, int height, int chunkX, int chunkZ)
    {
        bool any = false;
        for (int y = 0; y < height; y++) any |= volume.Remove(ctx.Provider.ChunkIndex3D(chunkX, y, chunkZ));
        return any;
    }

    private static byte[] EnsureLevels(int size, int bandHeight)
    {
        int required = size * size * bandHeight;
        byte[] buffer = levels;
        // Grows only when the required size exceeds the buffer; a larger buffer from an earlier
        // bake is reused.
        if (buffer == null || buffer.Length < required) { buffer = new byte[required]; levels = buffer; }
        return buffer;
    }
}
