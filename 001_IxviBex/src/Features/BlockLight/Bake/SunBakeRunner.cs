/*
 * Runs the directional sun bake on the client main thread, one chunk column at a time, within a
 * per-frame time budget. ProcessClient takes queued column jobs from SunSchedule and skips those
 * no longer current. For each job it gathers the column's unpacked chunks, runs SunBake inside a
 * SunRay pass, completes the job, and redraws the column and its neighbours when something was
 * published. SunBakeStats is passed through that path when the bake log is on; it gathers
 * per-column and per-pass timings and counts and logs them. SunBlockerHeights caches each map
 * chunk's highest light-blocking block per column, and a generation counter keeps a build that
 * raced an invalidation out of the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using IxviBex.Features.BlockLight.Rays;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace IxviBex.Features.BlockLight.Bake;

/// <summary>
/// Client-side driver for the directional sun bake. Runs on the client main thread once per frame within a time
/// budget: per dequeued column the sun bake is run (<see cref="SunBake"/>), the job is completed in
/// <see cref="SunSchedule"/>, and a column that now holds something to draw is redrawn together with its neighbours.
/// </summary>
internal static class SunBakeRunner
{
    /// <summary>Per-frame cap with the pass running; matches the colored bake.</summary>
    private const long BudgetMilliseconds = 25;

    /// <summary>Reused column of the map chunks at the current X/Z column, saving an array per column.</summary>
    [ThreadStatic] private static ClientChunk[]? clientColumn;

    /// <summary>
    /// The meter survives across frames, so pass totals keep growing until EndPass logs and resets
    /// them; it stays null while logging is off.
    /// </summary>
    [ThreadStatic] private static SunBakeStats? stats;

    /// <summary>One frame of directional sun bake on the client.</summary>
    internal static void ProcessClient(BlockLightRuntime runtime, ClientMain game)
    {
        // With the log on, an existing meter is reused so a pass spanning several frames keeps its
        // totals; turning the log off drops the meter and any partial pass with it.
        stats = BlockLightGates.BakeLog ? stats ?? new SunBakeStats() : null;
        SunBakeStats? meter = stats;

        // The context is built lazily, after a job is taken and the runtime is bound, so a frame
        // that ends early never builds it; it is then shared by every column of this frame.
        LightContext ctx = default;
        var ctxReady = false;
        // The do-while always bakes at least one column and checks the clock only after each one,
        // so one slow column can overrun the budget: starting at tick 1000 gives deadline 1025,
        // and a column finishing at 1030 ends the frame there.
        long deadline = Environment.TickCount64 + BudgetMilliseconds;
        do
        {
            // Yield while the world map still has lighting work in flight.
            lock (game.WorldMap.LightingTasksLock)
            {
                // Returning here skips EndPass, so the current pass and its stats carry over to
                // the next frame.
                if (game.WorldMap.LightingTasks.Count > 0) return;
            }

            if (!TryTakeJob(out SunBakeJob job))
            {
                // An empty queue ends the pass, and the summary line is logged then.
                meter?.EndPass(runtime.Logger);
                return;
            }

            // With no binding, the job just taken is completed unpublished and the rest of the
            // frame is given up.
            if (runtime.Bind(game.WorldMap) == null)
            {
                SunSchedule.CompleteBake(job, published: false);
                return;
            }

            if (!ctxReady)
            {
                ctx = LightContext.From(game);
                ctxReady = true;
            }

            // Only a published bake triggers a redraw; unpublished or failed columns leave the
            // chunks untouched.
            if (BakeColumn(runtime, game, ctx, job, meter)) RedrawColumn(game, job.ChunkX, job.ChunkZ);
        }
        while (Environment.TickCount64 < deadline);
    }

    /// <summary>
    /// Next dequeued column that still wants a bake; a job that is no longer current is completed here unpublished.
    /// </summary>
    private static bool TryTakeJob(out SunBakeJob job)
    {
        // Stale jobs are drained in one go, each completed unpublished, until a current job or an
        // empty queue is reached.
        while (SunSchedule.TryDequeue(out job))
        {
            if (SunSchedule.IsCurrent(job)) return true;

            SunSchedule.CompleteBake(job, published: false);
        }

        return false;
    }

    /// <summary>Bakes one claimed column; true when the client world map now holds something to draw.</summary>
    private static bool BakeColumn(BlockLightRuntime runtime, ClientMain game, in LightContext ctx, in SunBakeJob job,
        SunBakeStats? stats)
    {
        ClientChunk[]? column = GetClientColumn(game, job.ChunkX, job.ChunkZ);
        if (column == null)
        {
            // A chunk of the column is missing: redone later, if still dirty.
            SunSchedule.CompleteBake(job, published: false);
            return false;
        }

        // BeginColumn zeroes the per-column counters and starts the clock, so each logged line
        // covers only this column.
        stats?.BeginColumn(job.ChunkX, job.ChunkZ);
        // BeginPass is paired with EndPass in the finally block, so the ray pass is closed even
        // when the bake throws.
        SunRay.BeginPass(job.PhaseDays, stats);
        try
        {
            bool published = SunBake.Bake(ctx, runtime.Sun, runtime.Blockers, column,
                job.ChunkX, job.ChunkZ, job.PhaseDays, stats);

            // The job counts as published once the bake ran, whatever Bake returned; that return
            // value only decides the redraw. An exception skips EndColumn, so a failed column is
            // missing from the pass totals.
            SunSchedule.CompleteBake(job, published: true);
            stats?.EndColumn(runtime.Logger);
            return published;
        }
        catch (Exception e)
        {
            // A failing column is logged and completed unpublished, and false means no redraw for
            // it.
            runtime.Logger.Warning("[IxviBex] BlockLight: directional sun bake of column {0}/{1} failed: {2}",
                job.ChunkX, job.ChunkZ, e);
            SunSchedule.CompleteBake(job, published: false);
            return false;
        }
        finally
        {
            SunRay.EndPass();
        }
    }

    /// <summary>
    /// Every map chunk at the column, in ascending Y and already unpacked, or null while any of them is missing.
    /// </summary>
    private static ClientChunk[]? GetClientColumn(ClientMain game, int chunkX, int chunkZ)
    {
        int sizeY = game.WorldMap.ChunkMapSizeY;
        // The buffer is reused per thread and replaced only when the map height changes; with 8
        // chunks per column it stays an 8-slot array.
        ClientChunk[] column = clientColumn ??= new ClientChunk[sizeY];
        if (column.Length != sizeY) column = clientColumn = new ClientChunk[sizeY];

        for (var chunkY = 0; chunkY < sizeY; chunkY++)
        {
            // The first missing chunk aborts the whole column. Slots filled earlier keep their
            // chunks, but the array is not returned, so they are not used.
            if (game.WorldMap.GetChunk(chunkX, chunkY, chunkZ) is not ClientChunk chunk) return null;

            // Each chunk is unpacked before the bake reads its block data.
            chunk.Unpack();
            column[chunkY] = chunk;
        }

        return column;
    }

    /// <summary>
    /// Redraws a changed column and its ring of neighbours. The own column is marked dirty with its heightmap, the
    /// ring is marked dirty delayed.
    /// </summary>
    private static void RedrawColumn(ClientMain game, int chunkX, int chunkZ)
    {
        ClientWorldMap map = game.WorldMap;
        int sizeY = map.ChunkMapSizeY;

        // Walks the 3x3 square of columns centred on the baked one.
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                // True for the eight surrounding columns, false for the baked column itself.
                var neighbour = dx != 0 || dz != 0;
                int cx = chunkX + dx, cz = chunkZ + dz;

                for (var chunkY = 0; chunkY < sizeY; chunkY++)
                {
                    // Positions outside the map or chunks not loaded are skipped, so a column at
                    // the map edge redraws only its valid neighbours.
                    if (!map.IsValidChunkPos(cx, chunkY, cz) || map.GetChunk(cx, chunkY, cz) == null) continue;

                    // The baked column is marked with its heightmap and not delayed; the
                    // neighbours are marked delayed and without heightmap.
                    map.SetChunkDirty(map.ChunkIndex3D(cx, chunkY, cz), withHeightmap: !neighbour, sync: false, delayed: neighbour);
                }
            }
        }
    }
}

/// <summary>
/// Opt-in timings of one sun bake, one chunk column per line, and a summary line per pass.
/// </summary>
internal sealed class SunBakeStats
{
    /// <summary>
    /// Stopwatch timestamps: columnStart times the whole column, mark is the start of the current
    /// Lap interval.
    /// </summary>
    private long columnStart, mark;

    /// <summary>
    /// Pass accumulators, summed by EndColumn and zeroed by EndPass.
    /// </summary>
    private int passColumns, passSkipped;
    private long passStart;
    private double passMs, passMaxMs;
    private int passMaxX, passMaxZ;
    private long passTested, passUnderVegetation, passInShadowBand, passSkippedUnderCover;
    private long passSunRays, passCornerRays, passSkyRays, passSteps;

    internal int ChunkX, ChunkZ;

    /// <summary>Null when the column was traced; otherwise why it was not.</summary>
    internal string? Skipped;

    internal double ShadowMs, FloorsMs, RaysMs, SpillMs, PublishMs, TotalMs;

    /// <summary>Top of the blocker band the pixels were traced against; -1 when unset.</summary>
    internal int BandTop;

    /// <summary>Pixels tested; 0 when the column was skipped.</summary>
    internal long Tested;

    /// <summary>Pixels lit by a ray.</summary>
    internal long LitByRay;

    /// <summary>Faces under vegetation.</summary>
    internal long UnderVegetation;

    /// <summary>Faces inside the shadow fade band.</summary>
    internal long InShadowBand;

    /// <summary>Faces skipped under cover.</summary>
    internal long SkippedUnderCover;

    /// <summary>Rays cast, by kind.</summary>
    internal long SunRays, CornerRays, SkyRays;

    /// <summary>Cells walked across all of those rays.</summary>
    internal long Steps;

    internal void BeginColumn(int chunkX, int chunkZ)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;

        Skipped = null;
        ShadowMs = FloorsMs = RaysMs = SpillMs = PublishMs = TotalMs = 0;
        BandTop = -1;
        Tested = LitByRay = UnderVegetation = InShadowBand = SkippedUnderCover = 0;
        SunRays = CornerRays = SkyRays = Steps = 0;

        columnStart = mark = Stopwatch.GetTimestamp();
        // passStart is set only at the first column of a pass, so the wall time in EndPass also
        // covers frames and gaps between columns.
        if (passColumns == 0) passStart = columnStart;
    }

    /// <summary>
    /// Returns the milliseconds since the previous Lap, or since BeginColumn for the first call,
    /// and moves the mark forward.
    /// </summary>
    internal double Lap()
    {
        long now = Stopwatch.GetTimestamp();
        var ms = ToMs(now - mark);
        mark = now;
        return ms;
    }

    internal void EndColumn(ILogger logger)
    {
        TotalMs = ToMs(Stopwatch.GetTimestamp() - columnStart);

        passColumns++;
        passMs += TotalMs;
        // The slowest column is tracked over all columns, skipped ones included.
        if (TotalMs > passMaxMs)
        {
            passMaxMs = TotalMs;
            passMaxX = ChunkX;
            passMaxZ = ChunkZ;
        }

        // A skipped column adds to the column count and baking time but none of its counters; it
        // is logged with its reason only.
        if (Skipped != null)
        {
            passSkipped++;
            logger.Notification("[IxviBex] BlockLight bake {0}/{1}: {2:F2} ms ({3})",
                ChunkX, ChunkZ, TotalMs, Skipped);
            return;
        }

        passTested += Tested;
        passUnderVegetation += UnderVegetation;
        passInShadowBand += InShadowBand;
        passSkippedUnderCover += SkippedUnderCover;
        passSunRays += SunRays;
        passCornerRays += CornerRays;
        passSkyRays += SkyRays;
        passSteps += Steps;

        logger.Notification(
            "[IxviBex] BlockLight bake {0}/{1}: {2:F2} ms (shadow {3:F2} | floors {4:F2} | rays {5:F2} | spill {6:F2} | publish {7:F2}); "
            + "band top y{8}, tested {9} (lit {10}, under vegetation {11}, in shadow band {12}), skipped under cover {13}; "
            + "rays sun {14}, corner {15}, sky {16}; steps {17}",
            ChunkX, ChunkZ, TotalMs, ShadowMs, FloorsMs, RaysMs, SpillMs, PublishMs,
            BandTop, Tested, LitByRay, UnderVegetation, InShadowBand, SkippedUnderCover,
            SunRays, CornerRays, SkyRays, Steps);
    }

    internal void EndPass(ILogger logger)
    {
        // A pass with no columns logs nothing, which also protects the average below from dividing
        // by zero.
        if (passColumns == 0) return;

        // Wall time runs from the first column's start to now and can far exceed the summed baking
        // time when the pass spans several frames.
        double wallMs = ToMs(Stopwatch.GetTimestamp() - passStart);
        logger.Notification(
            "[IxviBex] BlockLight bake pass: {0} columns ({1} skipped) in {2:F0} ms wall, {3:F1} ms baking (avg {4:F2}, max {5:F2} at {6}/{7}); "
            + "tested {8}, under vegetation {9} ({10:F0}%), in shadow band {11} ({12:F0}%), skipped under cover {13}; rays sun {14}, corner {15}, sky {16}; steps {17}",
            passColumns, passSkipped, wallMs, passMs, passMs / passColumns, passMaxMs, passMaxX, passMaxZ,
            passTested, passUnderVegetation, Percent(passUnderVegetation, passTested),
            passInShadowBand, Percent(passInShadowBand, passTested), passSkippedUnderCover,
            passSunRays, passCornerRays, passSkyRays, passSteps);

        // passStart needs no reset: the next BeginColumn sets it again, because passColumns is 0
        // by then.
        passColumns = passSkipped = 0;
        passMs = passMaxMs = 0;
        passTested = passUnderVegetation = passInShadowBand = passSkippedUnderCover = 0;
        passSunRays = passCornerRays = passSkyRays = passSteps = 0;
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, 25,000 ticks give
    /// 2.5 ms.
    /// </summary>
    private static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// An empty whole gives 0 instead of dividing by zero; 25 of 200 gives 12.5.
    /// </summary>
    private static double Percent(long part, long whole) => whole <= 0 ? 0 : 100.0 * part / whole;
}

/// <summary>
/// Highest light-blocking block per column of one map chunk, -1 for a column with none. Built on demand per map
/// chunk and kept until invalidated, so after a change only the map chunks that changed are rebuilt.
/// </summary>
internal sealed class SunBlockerHeights
{
    private const int ChunkSize = GlobalConstants.ChunkSize;

    /// <summary>
    /// Reused per thread by Build, so no position is allocated per block.
    /// </summary>
    [ThreadStatic] private static BlockPos? tmpPos;

    [ThreadStatic] private static List<long>? pruneBuffer;

    /// <summary>
    /// Entries keyed by the packed map chunk X/Z from Key, read and written from any thread.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Entry> entries = new();
    /// <summary>
    /// Generation counter, raised by every invalidation or clear anywhere in the cache.
    /// </summary>
    private int invalidations;

    /// <summary>Cached blocker heights of the map chunk at chunk position <paramref name="mapChunkX"/>/<paramref name="mapChunkZ"/>.</summary>
    internal Entry? Get(in LightContext ctx, int mapChunkX, int mapChunkZ)
    {
        long key = Key(mapChunkX, mapChunkZ);
        if (entries.TryGetValue(key, out Entry? entry)) return entry;

        // An unloaded map chunk yields null and nothing is cached, so it is tried again on the
        // next call.
        if (ctx.BlockAccess.GetMapChunk(mapChunkX, mapChunkZ) is not { } mapChunk) return null;

        // An invalidation that lands while this column is being read means the heights may be a mix of two states:
        // such an entry is returned but not stored, so it is rebuilt on its next use.
        int generation = Volatile.Read(ref invalidations);
        Entry built = Build(in ctx, mapChunk, mapChunkX, mapChunkZ);

        // Any invalidation during the build, even of another map chunk, keeps the result out of
        // the cache; the caller still gets it.
        if (Volatile.Read(ref invalidations) == generation) entries[key] = built;
        return built;
    }

    /// <summary>Invalidates the column containing <paramref name="posX"/>/<paramref name="posZ"/>.</summary>
    internal void InvalidateAt(int posX, int posZ) => Invalidate(posX / ChunkSize, posZ / ChunkSize);

    /// <summary>Invalidates the map chunk at chunk position <paramref name="mapChunkX"/>/<paramref name="mapChunkZ"/>.</summary>
    internal void Invalidate(int mapChunkX, int mapChunkZ)
    {
        // The counter rises before the removal, so a build already in flight sees a changed
        // generation and does not store its possibly stale result.
        Interlocked.Increment(ref invalidations);
        entries.TryRemove(Key(mapChunkX, mapChunkZ), out _);
    }

    /// <summary>
    /// Invalidates everything in one step; the entries rebuild on demand.
    /// </summary>
    internal void Clear()
    {
        Interlocked.Increment(ref invalidations);
        entries.Clear();
    }

    /// <summary>
    /// Drops entries for map chunks that are no longer loaded, so a long play session does not leak.
    /// </summary>
    internal void PruneUnloaded(IBlockAccessor blockAccess)
    {
        // Skips building the buffer when there is nothing to check.
        if (entries.IsEmpty) return;

        // Keys are collected first and removed afterwards, so removal happens in a separate loop
        // over a reused per-thread list.
        pruneBuffer ??= [];
        pruneBuffer.Clear();

        foreach (long key in entries.Keys)
        {
            // Undoes Key: the low 32 bits give X through the uint cast, and the arithmetic shift
            // gives Z, so X = -1, Z = 2 round-trips as -1 and 2.
            var mapChunkX = (int)(uint)key;
            if (blockAccess.GetMapChunk(mapChunkX, (int)(key >> 32)) == null) pruneBuffer.Add(key);
        }

        for (var i = 0; i < pruneBuffer.Count; i++) entries.TryRemove(pruneBuffer[i], out _);
    }

    private static Entry Build(in LightContext ctx, IMapChunk mapChunk, int mapChunkX, int mapChunkZ)
    {
        var entry = new Entry();
        // The rain height of each column bounds the scan from above; the search walks down from
        // it.
        ushort[] rain = mapChunk.RainHeightMap;
        LightBlockerKind[] kinds = ctx.Profiles.BlockerKinds;
        var pos = tmpPos ??= new BlockPos(0);

        int topY = ctx.MapSizeY - 1, emptyHeight = -1;

        for (var z0 = 0; z0 < ChunkSize; z0++)
        {
            int z = mapChunkZ * ChunkSize + z0;

            for (var x0 = 0; x0 < ChunkSize; x0++)
            {
                int x = mapChunkX * ChunkSize + x0;
                int column = z0 * ChunkSize + x0;
                var height = -1;

                // The start is clamped to the top of the map: a rain height of 130 with topY 255
                // starts at 130, and a value beyond topY starts at topY.
                for (int y = Math.Min(rain[column], topY); y >= 0; y--)
                {
                    // With ChunkSize 32, y = 70 falls in chunk Y 2.
                    IWorldChunk? chunk = ChunkCursor.Get(in ctx, mapChunkX, y / ChunkSize, mapChunkZ);
                    if (chunk == null)
                    {
                        // A missing chunk counts as a blocker so the ray does not treat it as clear.
                        height = y;
                        break;
                    }

                    // Local index in the chunk's Y-Z-X layout: y = 70 gives layer 6, so the index
                    // is (6 * 32 + z0) * 32 + x0.
                    int index3d = (y % ChunkSize * ChunkSize + z0) * ChunkSize + x0;
                    int blockId = chunk.Data[index3d];
                    // Block id 0 is never a blocker and is skipped without looking up absorption.
                    if (blockId == 0) continue;

                    // A block blocks when its light absorption exceeds ChunkSize or its kind entry
                    // is nonzero; the uint compare keeps ids outside the table from indexing it.
                    if (chunk.GetLightAbsorptionAt(index3d, pos.Set(x, y, z), ctx.BlockTypes) > ChunkSize
                        || ((uint)blockId < (uint)kinds.Length && kinds[blockId] != 0))
                    {
                        height = y;
                        break;
                    }
                }

                // Stored as short; -1 means nothing blocks the column down to y = 0.
                entry.Heights[column] = (short)height;
                if (height > emptyHeight) emptyHeight = height;
            }
        }

        // The highest blocker across all the chunk's columns, or -1 when none has one.
        entry.Max = emptyHeight;
        return entry;
    }

    /// <summary>
    /// Packs X into the low 32 bits as unsigned, so a negative X does not spill into the Z half,
    /// and Z into the high 32 bits.
    /// </summary>
    private static long Key(int mapChunkX, int mapChunkZ) => (long)(uint)mapChunkX | ((long)mapChunkZ << 32);

    internal sealed class Entry
    {
        /// <summary>
        /// One height per column, indexed z0 * ChunkSize + x0, as Build fills it.
        /// </summary>
        internal readonly short[] Heights = new short[ChunkSize * ChunkSize];

        /// <summary>Highest height in the chunk, the ray-trace bail; it does not say where the block holes are.</summary>
        internal int Max = -1;
    }
}

/// <summary>
/// A job's data: which column wants a bake, which generation it was queued at, and the sun phase to bake at.
/// </summary>
internal readonly record struct SunBakeJob(int ChunkX, int ChunkZ, int Generation, double PhaseDays);
