/*
 * Reacts to chunks arriving on the client and to a once-per-second tick. A newly loaded chunk can
 * be reported through the dirty event or through the overload callback. Either way, its column's
 * sun schedule and blocker data are invalidated, and its baked sun volume is dropped if the column
 * lies outside the player's bake range. The tick rebuilds every loaded column's mesh when the
 * smooth-in-mesh gate has flipped, then advances the sun schedule phase. Dispose undoes all three
 * hookups made in the constructor.
 */
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Features.BlockLight.Bake;
using IxviBex.Features.BlockLight.Patches;
using IxviBex.Features.BlockLight.Scheduling;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight;

/// <summary>Keeps baked sunlight in step with chunk loads and drives the sun schedule.</summary>
internal sealed class BlockLightSystem : IDisposable
{
    private readonly ICoreClientAPI _capi;
    private readonly ClientMain _game;
    private readonly BlockLightRuntime _runtime;
    private readonly long _tick;
    /// <summary>
    /// The last chunk the dirty listener saw, so the overload callback can skip that same chunk
    /// instead of handling it twice.
    /// </summary>
    private volatile IWorldChunk? _lastNewlyLoaded;
    private bool _smoothDrawn = BlockLightGates.SmoothInMesh;

    public BlockLightSystem(ICoreClientAPI capi, BlockLightRuntime runtime)
    {
        _capi = capi;
        _game = (ClientMain)capi.World;
        _runtime = runtime;

        capi.Event.ChunkDirty += OnChunkDirty;
        // A static hook, so only one instance receives overload callbacks at a time; Dispose sets
        // it back to null.
        ChunkOverloadPatch.OnOverloaded = OnChunkOverloaded;
        _tick = capi.Event.RegisterGameTickListener(OnTick, 1000);
    }

    private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
    {
        if (reason != EnumChunkDirtyReason.NewlyLoaded) return;

        _lastNewlyLoaded = chunk;
        try { OnChunkArrived(chunkCoord); }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightSun, e); }
    }

    private void OnChunkOverloaded(Vec3i chunkCoord, ClientChunk chunk)
    {
        if (ReferenceEquals(chunk, _lastNewlyLoaded)) return;   // the dirty listener has seen it
        OnChunkArrived(chunkCoord);
    }

    private void OnChunkArrived(Vec3i chunkCoord)
    {
        // Chunks with Y at or above 1024 are ignored, and so is everything while the directional
        // sun is off.
        if (chunkCoord.Y >= 1024 || !BlockLightGates.DirectionalSun)
            return;

        SunSchedule.InvalidateColumn(chunkCoord.X, chunkCoord.Z);
        _runtime.Blockers.Invalidate(chunkCoord.X, chunkCoord.Z);

        // Out of range, the baked volume for this exact chunk index is removed, not only the
        // column's cached data.
        if (!InBakeRange(chunkCoord.X, chunkCoord.Z))
            _runtime.Sun.Remove(_game.WorldMap.ChunkIndex3D(chunkCoord.X, chunkCoord.Y, chunkCoord.Z));
    }

    private bool InBakeRange(int chunkX, int chunkZ)
    {
        // When the player's column is unknown, every chunk counts as in range, so nothing is
        // dropped.
        if (!CoverageScan.TryGetPlayerColumn(_capi.World, out int playerX, out int playerZ))
            return true;

        long radius = CoverageScan.RangeInChunks(BlockLightGates.Range);
        // Squared distances are compared in long, so no square root is needed; for example, a
        // radius of 4 accepts a squared distance of up to 16.
        return CoverageScan.DistanceSquared(chunkX, chunkZ, playerX, playerZ) <= radius * radius;
    }

    private void OnTick(float dt)
    {
        try
        {
            // Main thread, always: the redraw reads engine mesh dicts while the client mutates them.
            if (_smoothDrawn != BlockLightGates.SmoothInMesh &&
                LoadedColumns.RedrawAll(_game))
            {
                // Recorded only when RedrawAll returns true, so a redraw that returns false is
                // tried again on the next tick.
                _smoothDrawn = BlockLightGates.SmoothInMesh;
            }
        }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightMesh, e); }

        // Runs on every tick after the redraw step, whether or not that step threw.
        SunSchedule.UpdatePhase(_runtime, _capi.World, BlockLightGates.DirectionalSun);
    }

    public void Dispose()
    {
        _capi.Event.ChunkDirty -= OnChunkDirty;
        _capi.Event.UnregisterGameTickListener(_tick);
        ChunkOverloadPatch.OnOverloaded = null;
    }
}
