/*
 * Routes chunk generation requests at three chunk scales (small, large, massive) to a work
 * coordinator that is built on first use, after checking that the chunk lies inside the world map.
 * On the ceiling paths, the viability gate first picks the target work unit. When that target is
 * the final preparation unit, the gate also marks the reachable aprons for validation before the
 * coordinator drives the chunk. Read-only lookups go straight to chunk storage and report Found,
 * NotYetCreated or OutOfBounds without generating anything. The chunk storage, cross-chunk
 * spreading store and stream handoff are created in the constructor and torn down in Dispose, with
 * the coordinator stopped first.
 */
using System.Diagnostics;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.Water;
using Watersheds.WorldGen.WatershedChunks;
using Watersheds.WorldGen.WatershedGenerationPipeline;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkCoordinator;

namespace Watersheds.WorldGen;

/// <summary>
/// Main coordinator for watershed generation.
/// Manages chunk storage, generation stages, and cross-chunk dependencies.
/// </summary>
public class WatershedGeneration : IDisposable
{
  public static readonly int FIRST_FLOW_STAGE_INDEX = 2;

  public ICoreServerAPI api;

  public WatershedsGenTerra genTerra;

  /// <summary>
  /// Shared with the work coordinator, which receives this same instance when it is built; Dispose
  /// sets it to null.
  /// </summary>
  public WatershedChunkStorage chunkStorage;

  private readonly GenTerraSampler terrainSampler;

  public CrossChunkWaterSpreadingSystem CrossChunkWaterSpreading { get; private set; }

  public StreamColumnHandoff StreamColumnHandoff { get; private set; }

  /// <summary>
  /// Progressive work coordinator. Lazily constructed on first use.
  /// </summary>
  public WorkCoordinator WorkCoordinator => GetOrCreateWorkCoordinator();

  /// <summary>
  /// The WorkCoordinator if it has already been constructed, otherwise null.
  /// </summary>
  public WorkCoordinator WorkCoordinatorIfStarted { get; private set; }

  /// <summary>
  /// Decides the target work unit (ceiling) for chunks and marks aprons for validation.
  /// </summary>
  public WavefrontViabilityGate ViabilityGate { get; }

  /// <summary>
  /// Supplied already running by the caller; stopped only once, by the first generation request
  /// that yields a chunk.
  /// </summary>
  private readonly Stopwatch startupTimer;
  private bool firstChunkProcessed = false;
  private bool firstChunkSeen = false;

  /// <summary>
  /// Guards lazy construction of <see cref="WorkCoordinator"/> against
  /// concurrent first-callers, so only one coordinator is ever built.
  /// </summary>
  private readonly object workCoordinatorLock = new object();

  /// <summary>
  /// Create a WatershedGeneration that wires against the supplied db. The
  /// lazy <see cref="WorkCoordinator"/> sees the same chunk storage when it is built.
  /// </summary>
  public WatershedGeneration(ICoreServerAPI api, WatershedsGenTerra genTerra, Stopwatch startupTimer, WatershedChunkDatabase watershedChunkDatabase, GenTerraSampler terrainSampler)
  {
    this.api = api;
    this.genTerra = genTerra;
    this.startupTimer = startupTimer;
    this.terrainSampler = terrainSampler;
    chunkStorage = new WatershedChunkStorage(watershedChunkDatabase, this);
    CrossChunkWaterSpreading = new CrossChunkWaterSpreadingSystem(api);
    StreamColumnHandoff = new StreamColumnHandoff(api);
    ViabilityGate = new WavefrontViabilityGate(this);

    // Both handlers stay subscribed until Dispose removes them.
    this.api.Event.ServerSuspend += OnServerSuspend;
    this.api.Event.ServerResume += OnServerResume;
  }

  /// <summary>
  /// Handler for watershed chunk generation events.
  /// Brings the requested small chunk up to its ceiling.
  /// </summary>
  public void AddWatershedChunkEvent(IChunkColumnGenerateRequest request)
  {
    SmallChunkMapCoordinate chunkMapCoordinate = new SmallChunkMapCoordinate(request.ChunkX, request.ChunkZ);

    if (!firstChunkSeen){
      firstChunkSeen = true;
    }

    // Out-of-bounds coordinates come back as null and end the request here, so they never stop the
    // startup timer.
    WatershedChunks.SmallWatershedChunk watershedChunk = EnsureSmallChunkToCeiling(chunkMapCoordinate.X, chunkMapCoordinate.Z);
    if (watershedChunk == null)
    {
      return;
    }

    // Only the first request that produces a chunk stops the timer and logs, so the logged time
    // runs from launch to the first chunk that was actually brought to its ceiling.
    if (!firstChunkProcessed)
    {
      firstChunkProcessed = true;
      startupTimer.Stop();
      api.Logger.Notification($"Watersheds time between launch and first chunk generation: {startupTimer.ElapsedMilliseconds}ms");
    }
  }

  /// <summary>
  /// Returns true if every small chunk covered by the supplied chunk
  /// coordinates at the given scale sits inside the world map.
  /// </summary>
  private bool IsChunkInWorldBounds(int chunkX, int chunkZ, ChunkScale scale)
  {
    // A chunk at this scale covers a square of small chunks, and every one of them must lie in the
    // map; for a scale spanning 4 per axis, chunkX 2 covers small chunks 8 through 11.
    int smallChunkSpan = scale.SmallChunksPerAxis();
    int minSmallChunkX = chunkX * smallChunkSpan;
    int minSmallChunkZ = chunkZ * smallChunkSpan;
    int maxSmallChunkX = minSmallChunkX + smallChunkSpan - 1;
    int maxSmallChunkZ = minSmallChunkZ + smallChunkSpan - 1;

    // Map size in blocks divided by 32 gives the small chunk count per axis; with MapSizeX 1024
    // that is 32, so small X must run 0 to 31, and the scale-4 chunkX 8 (small chunks 32 to 35) is
    // rejected.
    return minSmallChunkX >= 0
      && maxSmallChunkX < api.WorldManager.MapSizeX / 32
      && minSmallChunkZ >= 0
      && maxSmallChunkZ < api.WorldManager.MapSizeZ / 32;
  }

  /// <summary>
  /// Try to find a small chunk that is mapped to the given chunk coordinates.
  /// Returns Found / NotYetCreated / OutOfBounds; on Found the chunk is
  /// returned via the out parameter, otherwise out is null.
  /// </summary>
  public TryFindChunkResult TryFindChunkWithCoordinates(SmallChunkMapCoordinate chunkMapCoordinate, out SmallWatershedChunk watershedChunk)
  {
    // Bounds are checked before the storage lookup, so out-of-world coordinates never reach
    // storage and are reported distinctly from chunks not yet created.
    if (!IsChunkInWorldBounds(chunkMapCoordinate.X, chunkMapCoordinate.Z, ChunkScale.Small)) {
      watershedChunk = null;
      return TryFindChunkResult.OutOfBounds;
    }

    SmallWatershedChunk chunkToReturn = chunkStorage.GetSmall((chunkMapCoordinate.X, chunkMapCoordinate.Z));
    if (chunkToReturn == null) {
      watershedChunk = null;
      return TryFindChunkResult.NotYetCreated;
    }

    watershedChunk = chunkToReturn;

    // A mismatch between requested and stored coordinates is only logged at debug level; the
    // stored chunk is still returned as Found.
    if (chunkMapCoordinate != watershedChunk.Coordinate)
    {
      api.Logger.Debug($"Found chunk at X:{chunkMapCoordinate.X}, Z:{chunkMapCoordinate.Z}. " +
          $"Stored coordinates: X:{watershedChunk.Coordinate.X}, Z:{watershedChunk.Coordinate.Z}");
    }
    return TryFindChunkResult.Found;
  }

  /// <summary>
  /// Double-checked lazy construction of the WorkCoordinator. The slow path
  /// takes the lock and re-checks before constructing.
  /// </summary>
  private WorkCoordinator GetOrCreateWorkCoordinator()
  {
    // Fast path without the lock once the coordinator exists.
    if (WorkCoordinatorIfStarted != null) return WorkCoordinatorIfStarted;
    lock (workCoordinatorLock)
    {
      // Re-check under the lock, because another thread may have built the coordinator while this
      // one waited.
      if (WorkCoordinatorIfStarted != null) return WorkCoordinatorIfStarted;
      WorkCoordinatorIfStarted = new WorkCoordinator(this, chunkStorage, api, genTerra.RegionSize, terrainSampler);
      // Returning through the property re-enters this method, which now takes the fast path and
      // yields the instance just stored.
      return WorkCoordinator;
    }
  }

  // ==========================================================================
  // Ensure methods — route chunk generation through the WorkCoordinator.
  // ==========================================================================

  /// <summary>
  /// Ensure the small watershed chunk at the given coords is complete.
  /// Returns null if the chunk is outside the world.
  /// </summary>
  public SmallWatershedChunk EnsureSmallChunkComplete(int chunkX, int chunkZ)
  {
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Small)) {
      return null;
    }
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    return coordinator.EnsureSmallChunkComplete(chunkX, chunkZ);
  }

  /// <summary>
  /// Ensure the small chunk at the given coords exists and has reached the
  /// work unit ceiling computed by the viability gate. Used by
  /// AddWatershedChunkEvent.
  /// </summary>
  public SmallWatershedChunk EnsureSmallChunkToCeiling(int chunkX, int chunkZ)
  {
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Small)) {
      return null;
    }
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    // The gate decides how far this chunk may be driven right now, and the coordinator is then
    // asked for exactly that work unit, not for completion.
    int ceiling = ViabilityGate.ComputeSmallCeiling(chunkX, chunkZ);
    // When the ceiling is the final preparation unit, mark the reachable aprons for validation.
    if (ceiling == WorkUnitDefinitions.SMALL_FINAL_PREPARATION)
    {
      ViabilityGate.EnsureReachableApronsForValidationSet(chunkX, chunkZ, ChunkScale.Small);
    }
    // The aprons are marked before this call, so they are already in the validation set while the
    // coordinator drives the chunk.
    return coordinator.EnsureSmallChunkAtWorkUnit(chunkX, chunkZ, ceiling);
  }

  /// <summary>
  /// Ensure the large watershed chunk at the given coords is complete.
  /// Returns null if the chunk is outside the world.
  /// </summary>
  public LargeWatershedChunk EnsureLargeChunkComplete(int chunkX, int chunkZ)
  {
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Large)) {
      return null;
    }
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    return coordinator.EnsureLargeChunkComplete(chunkX, chunkZ);
  }

  /// <summary>
  /// Ensure the large chunk at the given coords has reached the work unit
  /// ceiling computed by the viability gate — see EnsureSmallChunkToCeiling.
  /// </summary>
  public LargeWatershedChunk EnsureLargeChunkToCeiling(int chunkX, int chunkZ)
  {
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Large)) {
      return null;
    }
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    int ceiling = ViabilityGate.ComputeLargeCeiling(chunkX, chunkZ);
    // Same order as the small path, triggered by the large final preparation unit instead.
    if (ceiling == WorkUnitDefinitions.LARGE_FINAL_PREPARATION)
    {
      ViabilityGate.EnsureReachableApronsForValidationSet(chunkX, chunkZ, ChunkScale.Large);
    }
    return coordinator.EnsureLargeChunkAtWorkUnit(chunkX, chunkZ, ceiling);
  }

  /// <summary>
  /// Ensure the massive chunk at the given coords has reached the work unit
  /// ceiling computed by the viability gate — see EnsureSmallChunkToCeiling.
  /// </summary>
  public MassiveWatershedChunk EnsureMassiveChunkToCeiling(int chunkX, int chunkZ)
  {
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Massive)) {
      return null;
    }
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    int ceiling = ViabilityGate.ComputeMassiveCeiling(chunkX, chunkZ);
    // Same order again, triggered by the massive final preparation unit.
    if (ceiling == WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION)
    {
      ViabilityGate.EnsureReachableApronsForValidationSet(chunkX, chunkZ, ChunkScale.Massive);
    }
    return coordinator.EnsureMassiveChunkAtWorkUnit(chunkX, chunkZ, ceiling);
  }

  /// <summary>
  /// Opportunistically queue a small chunk for prefetch up to the prefetch
  /// target computed by the viability gate. Does nothing if the coordinator
  /// has not been started yet or the chunk is outside the world.
  /// </summary>
  public void TryQueuePrefetch(int chunkX, int chunkZ)
  {
    // Reads the already-started coordinator rather than the WorkCoordinator property, so
    // prefetching never causes the coordinator to be constructed.
    WorkCoordinator coordinator = WorkCoordinatorIfStarted;
    if (coordinator == null) return;
    if (!IsChunkInWorldBounds(chunkX, chunkZ, ChunkScale.Small)) return;
    // The target comes from the gate's prefetch computation, not from ComputeSmallCeiling; whether
    // anything is actually queued is decided by TryPushIfReadyUnderCap.
    int loop = ViabilityGate.ComputeSmallPrefetchTarget(chunkX, chunkZ);
    coordinator.TryPushIfReadyUnderCap(chunkX, chunkZ, loop);
  }

  // ==========================================================================
  // Stage ensure methods — drive a chunk to an exact target stage.
  // ==========================================================================

  public SmallWatershedChunk EnsureSmallChunkAtStage(int chunkX, int chunkZ, GenerationStage stage)
  {
    // Coordinates are passed to the coordinator as given; unlike the ceiling and complete methods,
    // this level does no world-bounds check.
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    return coordinator.EnsureSmallChunkAtStage(chunkX, chunkZ, stage);
  }

  public LargeWatershedChunk EnsureLargeChunkAtStage(int chunkX, int chunkZ, GenerationStage stage)
  {
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    return coordinator.EnsureLargeChunkAtStage(chunkX, chunkZ, stage);
  }

  /// <summary>
  /// Same pass-through as the small and large stage methods, with apron marking added for the two
  /// prepass stages.
  /// </summary>
  public MassiveWatershedChunk EnsureMassiveChunkAtStage(int chunkX, int chunkZ, GenerationStage stage)
  {
    WorkCoordinator coordinator = GetOrCreateWorkCoordinator();
    // For the prepass stages, mark the reachable aprons for validation first.
    if (stage == GenerationStage.PrepassFilter || stage == GenerationStage.PrepassControl)
    {
      ViabilityGate.EnsureReachableApronsForValidationSet(chunkX, chunkZ, ChunkScale.Massive);
    }
    return coordinator.EnsureMassiveChunkAtStage(chunkX, chunkZ, stage);
  }

  // ==========================================================================
  // Read-only lookup methods - find existing chunks without forcing generation.
  // ==========================================================================

  /// <summary>
  /// Try to find an existing large chunk at the given chunk map coordinates.
  /// Returns Found / NotYetCreated / OutOfBounds; on Found the chunk is
  /// returned via the out parameter, otherwise out is null.
  /// </summary>
  public TryFindChunkResult TryFindLargeChunkWithCoordinates(LargeChunkMapCoordinate chunkMapCoordinate, out LargeWatershedChunk largeChunk)
  {
    if (!IsChunkInWorldBounds(chunkMapCoordinate.X, chunkMapCoordinate.Z, ChunkScale.Large)) {
      largeChunk = null;
      return TryFindChunkResult.OutOfBounds;
    }

    LargeWatershedChunk chunkToReturn = chunkStorage.GetLarge((chunkMapCoordinate.X, chunkMapCoordinate.Z));
    if (chunkToReturn == null) {
      largeChunk = null;
      return TryFindChunkResult.NotYetCreated;
    }

    largeChunk = chunkToReturn;
    // As with small chunks, a coordinate mismatch is only logged and the result stays Found.
    if (chunkMapCoordinate != largeChunk.Coordinate) {
      api.Logger.Debug($"Found large chunk at X:{chunkMapCoordinate.X}, Z:{chunkMapCoordinate.Z}. " +
          $"Stored coordinates: X:{largeChunk.Coordinate.X}, Z:{largeChunk.Coordinate.Z}");
    }
    return TryFindChunkResult.Found;
  }

  /// <summary>
  /// Massive counterpart of TryFindLargeChunkWithCoordinates.
  /// </summary>
  public TryFindChunkResult TryFindMassiveChunkWithCoordinates(MassiveChunkMapCoordinate chunkMapCoordinate, out MassiveWatershedChunk massiveChunk)
  {
    if (!IsChunkInWorldBounds(chunkMapCoordinate.X, chunkMapCoordinate.Z, ChunkScale.Massive)) {
      massiveChunk = null;
      return TryFindChunkResult.OutOfBounds;
    }

    MassiveWatershedChunk chunkToReturn = chunkStorage.GetMassive((chunkMapCoordinate.X, chunkMapCoordinate.Z));
    if (chunkToReturn == null) {
      massiveChunk = null;
      return TryFindChunkResult.NotYetCreated;
    }

    // Unlike the small and large lookups, the stored coordinate is not compared with the requested
    // one.
    massiveChunk = chunkToReturn;
    return TryFindChunkResult.Found;
  }

  // ==========================================================================
  // Event Handlers
  // ==========================================================================

  /// <summary>
  /// Handle server suspend event.
  /// </summary>
  private EnumSuspendState OnServerSuspend()
  {
    return EnumSuspendState.Ready;
  }

  /// <summary>
  /// Handle server resume event.
  /// </summary>
  private void OnServerResume()
  {
    // Nothing special needed on resume
  }

  /// <summary>
  /// Dispose of watershed generation resources.
  /// </summary>
  public void Dispose()
  {
    // The null check lets Dispose run again after api has already been cleared by an earlier call.
    if (api?.Event != null)
    {
      api.Event.ServerSuspend -= OnServerSuspend;
      api.Event.ServerResume -= OnServerResume;
    }

    // Stop the coordinator before clearing the cross-chunk-spreading and
    // stream-handoff stores.
    WorkCoordinatorIfStarted?.Dispose();
    WorkCoordinatorIfStarted = null;

    CrossChunkWaterSpreading?.Clear();
    CrossChunkWaterSpreading = null;

    StreamColumnHandoff?.Clear();
    StreamColumnHandoff = null;

    // Storage is disposed last, after the coordinator that was given it has been stopped.
    chunkStorage?.Dispose();
    chunkStorage = null;
    api = null;
    genTerra = null;

    GC.SuppressFinalize(this);
  }
}
