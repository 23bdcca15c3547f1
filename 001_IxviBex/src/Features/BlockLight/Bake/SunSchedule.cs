/*
 * Keeps a queue of directional-sun bake jobs for chunk columns in step with the world clock. Each
 * tick, Tick cuts calendar time into quarter-hour phases and publishes a new immutable PhaseState
 * with a higher generation whenever the phase, the enabled flag or the brightness gates change. It
 * then releases far columns and enqueues the nearby ones. Bake workers pull jobs with TryDequeue,
 * can poll IsCurrent, and report through CompleteBake, which marks a column applied only for the
 * current generation. Block edits call InvalidateColumnsAt, which clears marks and starts a settle
 * delay before the column is rebaked; the collections are guarded by QueueLock, while state is
 * also read without the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using IxviBex.Core;
using IxviBex.Features.BlockLight;
using IxviBex.Features.BlockLight.Rays;
using IxviBex.Features.BlockLight.Scheduling;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace IxviBex.Features.BlockLight.Bake;

internal static class SunSchedule
{
    /// <summary>
    /// Immutable snapshot that is swapped whole, so a lock-free reader never sees a phase paired
    /// with another generation or day fraction; Generation rises by one on every swap and tags each
    /// queued job.
    /// </summary>
    private sealed record PhaseState(int Phase, int Generation, double PhaseDays,
        bool Enabled, float ShadowBrightness, float AmbientFloor);

    /// <summary>
    /// Jobs wait here for bake workers; the queue is cleared on every state swap together with
    /// PendingColumns.
    /// </summary>
    private static readonly ConcurrentQueue<SunBakeJob> BakeColumns = new();
    // Chunk-column indices (chunkZ<<32 | chunkX), not any world index.
    private static readonly HashSet<long> PendingColumns = new();
    /// <summary>
    /// Column key to the generation whose bake was applied; a column is requeued when its entry is
    /// missing or differs from the current generation, so a phase flip rebakes every column in
    /// range without clearing this map.
    /// </summary>
    private static readonly Dictionary<long, int> AppliedGenerations = new();
    /// <summary>
    /// Column key to the Environment.TickCount64 of its last invalidation; EnsureCoverage holds the
    /// column back until SettleMilliseconds have passed, and each new edit restarts the wait.
    /// </summary>
    private static readonly Dictionary<long, long> InvalidatedAt = new();
    /// <summary>
    /// Guards PendingColumns, AppliedGenerations, InvalidatedAt, every write of state and every
    /// dequeue, so none of these can interleave with a clear.
    /// </summary>
    private static readonly object QueueLock = new();
    private const long SettleMilliseconds = 400;
    internal const double SunArcHours = 0.5;
    internal const double PhaseHours = 0.25;
    private const int ReleaseMarginChunks = 2;
    /// <summary>
    /// Distance in blocks from a chunk edge within which an edit also invalidates the neighbouring
    /// column.
    /// </summary>
    private const int BorderReach = 4;
    internal const int SunSampleCount = 5;
    /// <summary>
    /// Reused per thread so a tick does not allocate a new list.
    /// </summary>
    [ThreadStatic]
    private static List<ColumnInRange>? scanBuffer;
    [ThreadStatic]
    private static List<long>? releaseBuffer;

    private static PhaseState? state;

    internal static void UpdatePhase(BlockLightRuntime runtime, IWorldAccessor world, bool enabled)
    {
        try
        {
            Tick(runtime, world, enabled);
        }
        catch (Exception ex)
        {
            EngineCompat.Failed(ModFeature.BlockLightSun, ex);
        }
    }

    private static void Tick(BlockLightRuntime runtime, IWorldAccessor world, bool enabled)
    {
        IGameCalendar calendar = world.Calendar;
        IBlockAccessor blockAccessor = world.BlockAccessor;
        if (calendar is null || blockAccessor is null) return;
        double phaseHours = PhaseHours;

        // Example: TotalHours 10.6 / 0.25 = 42.4 gives phase 42; with 24 HoursPerDay the stored
        // PhaseDays is 42 * 0.25 / 24 = 0.4375, which is the start of the phase and not the exact
        // time.
        int phase = (int)Math.Floor(calendar.TotalHours / phaseHours);
        PhaseState? current = Volatile.Read(in state);
        long[]? dropped = null;

        // Advancing the state also invalidates an in-flight lower-priority
        // sun job. phaseDays is the world calendar's normalized day fraction.
        if (!IsUpToDate(current, phase, enabled))
        {
            // Recheck under the lock so two threads that both pass the first test publish only one
            // new generation.
            lock (QueueLock)
            {
                current = state;
                if (!IsUpToDate(current, phase, enabled))
                {
                    bool wasActive = current?.Enabled == true;
                    Volatile.Write(ref state, new PhaseState(phase,
                        (current?.Generation ?? 0) + 1,
                        phase * phaseHours / calendar.HoursPerDay,
                        enabled,
                        BlockLightGates.ShadowBrightness,
                        BlockLightGates.AmbientFloor));
                    // Old jobs are discarded; AppliedGenerations is kept while enabled because the
                    // new generation already makes every mark stale.
                    BakeColumns.Clear();
                    PendingColumns.Clear();
                    if (!enabled)
                    {
                        AppliedGenerations.Clear();
                        // Only a real on-to-off switch drops baked data; the affected indices are
                        // redrawn after the lock is released.
                        if (wasActive) dropped = DropBakes(runtime);
                    }
                }
            }
        }

        if (world is not ClientMain client) return;
        ClientWorldMap worldMap = client.WorldMap;
        if (dropped != null) Redraw(worldMap, dropped);
        runtime.Sun.PruneUnloaded(worldMap);
        runtime.Blockers.PruneUnloaded(blockAccessor);

        if (!enabled || !CoverageScan.TryGetPlayerColumn(world,
                out int playerChunkX, out int playerChunkZ)) return;

        long releaseSq = CoverageScan.ReleaseRadiusSquared(BlockLightGates.Range, ReleaseMarginChunks);
        ReleaseOutside(runtime, worldMap, playerChunkX, playerChunkZ, releaseSq);
        EnsureCoverage(world, playerChunkX, playerChunkZ);
    }

    /// <summary>
    /// While disabled only the enabled flag matters, so phase and gate changes cause no new
    /// generations; while enabled, any change of phase, ShadowBrightness or AmbientFloor counts as
    /// stale.
    /// </summary>
    private static bool IsUpToDate(PhaseState? current, int nextPhase, bool enabled)
        => current != null && current.Enabled == enabled
            && (!enabled
                || (current.Phase == nextPhase
                    && current.ShadowBrightness == BlockLightGates.ShadowBrightness
                    && current.AmbientFloor == BlockLightGates.AmbientFloor));

    private static long[] DropBakes(BlockLightRuntime runtime)
    {
        // The snapshot is taken before Clear so the caller still knows which chunks showed sun
        // bakes and must be redrawn.
        var affected = runtime.Sun.Snapshot();
        runtime.Sun.Clear();
        runtime.Blockers.Clear();
        return affected;
    }

    private static void Redraw(ClientWorldMap worldMap, long[] chunkIndices)
    {
        // Chunks unloaded since the snapshot are skipped.
        foreach (long index in chunkIndices)
            if (((WorldMap)worldMap).GetChunk(index) is not null)
                worldMap.SetChunkDirty(index, false, false, false);
    }

    /// <summary>
    /// The chunk columns intersecting the sun range, enqueued for baking once
    /// the generation changed (phase flip) or the settle window after an
    /// invalidation elapsed. A column already pending is skipped.
    /// </summary>
    private static void EnsureCoverage(IWorldAccessor world, int playerChunkX, int playerChunkZ)
    {
        var columns = scanBuffer ??= [];
        CoverageScan.Gather(world, playerChunkX, playerChunkZ,
            CoverageScan.RangeInChunks(BlockLightGates.Range), columns);
        long now = Environment.TickCount64;
        lock (QueueLock)
        {
            PhaseState? current = state;
            if (current is null || !current.Enabled) return;

            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                long index = ColumnKey(column.ChunkX, column.ChunkZ);
                // A column is queued only when it is not pending, not applied at the current
                // generation and outside its settle window; for example, an edit 250 ms ago keeps
                // it back until a tick at least 400 ms after the edit.
                if (PendingColumns.Contains(index)) continue;
                if (AppliedGenerations.TryGetValue(index, out int applied)
                    && applied == current.Generation) continue;
                if (InvalidatedAt.TryGetValue(index, out long invalidated)
                    && now - invalidated < SettleMilliseconds) continue;
                PendingColumns.Add(index);
                BakeColumns.Enqueue(new SunBakeJob(column.ChunkX, column.ChunkZ,
                    current.Generation, current.PhaseDays));
            }
        }
    }

    internal static void InvalidateColumnsAt(int posX, int posY, int posZ)
    {
        if (!BlockLightGates.DirectionalSun || posY >= 32768) return;
        int chunkSize = 32;
        int chunkX = posX / chunkSize;
        int chunkZ = posZ / chunkSize;
        int offsetX = posX % chunkSize;
        int offsetZ = posZ % chunkSize;
        // Example: posX 66 gives chunkX 2 with offset 2, which is below 4, so chunk 1 is
        // invalidated too; offset 29 would add chunk 3. An edit near a corner touches up to four
        // columns.
        int neighborX = offsetX < BorderReach ? -1 : offsetX >= chunkSize - BorderReach ? 1 : 0;
        int neighborZ = offsetZ < BorderReach ? -1 : offsetZ >= chunkSize - BorderReach ? 1 : 0;
        InvalidateColumn(chunkX, chunkZ);
        if (neighborX != 0) InvalidateColumn(chunkX + neighborX, chunkZ);
        if (neighborZ != 0) InvalidateColumn(chunkX, chunkZ + neighborZ);
        if (neighborX != 0 && neighborZ != 0) InvalidateColumn(chunkX + neighborX, chunkZ + neighborZ);
    }

    internal static void InvalidateColumn(int chunkX, int chunkZ)
    {
        long index = ColumnKey(chunkX, chunkZ);
        lock (QueueLock)
        {
            // Dropping the mark and stamping the time makes EnsureCoverage rebake the column after
            // the settle window, even at an unchanged generation.
            AppliedGenerations.Remove(index);
            InvalidatedAt[index] = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Disposes every baked column past the hold boundary around the player.
    /// Marks beyond the same radius are released under the queue lock.
    /// </summary>
    private static void ReleaseOutside(BlockLightRuntime runtime, ClientWorldMap worldMap,
        int playerChunkX, int playerChunkZ, long releaseSq)
    {
        // When no decoder can be created, baked columns stay for this tick, but the marks below
        // are still pruned.
        if (CoverageScan.ColumnDecoder.TryCreate(worldMap, out var decoder))
        {
            // Remove returning true gates the redraw, so only columns actually dropped are marked
            // dirty.
            foreach (long index in runtime.Sun.LiveIndices)
                if (decoder.IsOutside(index, playerChunkX, playerChunkZ, releaseSq)
                    && runtime.Sun.Remove(index))
                    worldMap.SetChunkDirty(index, false, false, false);
        }

        lock (QueueLock)
        {
            // Columns far away drop eagerly: a column that never finishes its
            // bake would otherwise trap its mark outside the release radius.
            var far = releaseBuffer ??= [];
            far.Clear();
            void Collect<T>(Dictionary<long, T>.KeyCollection keys)
            {
                foreach (long index in keys)
                {
                    // Decodes the key: the low 32 bits are chunkX and the high 32 bits chunkZ,
                    // e.g. chunk (5, 3) is 3<<32 | 5.
                    long dx = (int)(uint)index - playerChunkX, dz = (int)(index >> 32) - playerChunkZ;
                    if (dx * dx + dz * dz > releaseSq) far.Add(index);
                }
            }
            // Keys are gathered first because removing from a dictionary while enumerating its
            // keys throws.
            Collect(AppliedGenerations.Keys);
            Collect(InvalidatedAt.Keys);
            for (int i = 0; i < far.Count; i++)
            {
                AppliedGenerations.Remove(far[i]);
                InvalidatedAt.Remove(far[i]);
            }
        }
    }

    internal static void CompleteBake(in SunBakeJob job, bool published)
    {
        long index = ColumnKey(job.ChunkX, job.ChunkZ);
        lock (QueueLock)
        {
            // Pending is always cleared so the column can be queued again; a failed or
            // stale-generation result leaves no mark, so the next scan requeues it.
            PendingColumns.Remove(index);
            if (published && state?.Generation == job.Generation)
            {
                AppliedGenerations[index] = job.Generation;
                InvalidatedAt.Remove(index);
            }
        }
    }

    /// <summary>
    /// The uint cast keeps a negative chunkX from sign-extending into the chunkZ half.
    /// </summary>
    private static long ColumnKey(int chunkX, int chunkZ) => ((long)chunkZ << 32) | (uint)chunkX;

    [ThreadStatic]
    private static Vec3d? sunPosition;

    internal static Vec3f? GetSunDirection(in LightContext ctx, int x, int y, int z, double phaseDays)
    {
        IGameCalendar? calendar = ctx.World.Calendar;
        if (calendar is null) return null;
        // A per-thread Vec3d is reused, and the sampled position is the block's centre.
        sunPosition ??= new Vec3d();
        return calendar.GetSunPosition(sunPosition.Set(x + 0.5, y + 0.5, z + 0.5), phaseDays);
    }

    internal static bool TryGetSunDirections(in LightContext ctx, int x, int y, int z,
        double phaseDays, Vec3f?[] targets)
    {
        IGameCalendar? calendar = ctx.World.Calendar;
        if (calendar is null) return false;
        sunPosition ??= new Vec3d();
        // The offset is half a phase in days; with 5 samples, indices 0..4 map to -2..+2 offsets.
        // At 24 HoursPerDay the samples span phaseDays plus or minus 0.25 hours.
        double offset = PhaseHours * 0.5 / calendar.HoursPerDay;
        for (int index = 0; index < SunSampleCount; index++)
        {
            double samplePhase = phaseDays + (index - SunSampleCount / 2) * offset;
            Vec3f? direction = calendar.GetSunPosition(
                sunPosition.Set(x + 0.5, y + 0.5, z + 0.5), samplePhase);
            // targets needs at least SunSampleCount entries; each gets its own Vec3f copy, or null
            // where the calendar returned none.
            targets[index] = direction is null ? null : new Vec3f(direction.X, direction.Y, direction.Z);
        }
        return true;
    }

    internal static bool TryDequeue(out SunBakeJob job)
    {
        // Taking the lock stops a dequeue from landing between Tick clearing the queue and
        // clearing PendingColumns.
        lock (QueueLock) return BakeColumns.TryDequeue(out job);
    }

    /// <summary>
    /// Lock-free check a worker can use to drop a job whose generation has been replaced.
    /// </summary>
    internal static bool IsCurrent(in SunBakeJob job)
        => Volatile.Read(in state)?.Generation == job.Generation;

    internal static void Reset()
    {
        lock (QueueLock)
        {
            BakeColumns.Clear();
            PendingColumns.Clear();
            AppliedGenerations.Clear();
            InvalidatedAt.Clear();
            // A null state makes the next Tick start again at generation 1.
            Volatile.Write(ref state, null);
        }
    }
}
