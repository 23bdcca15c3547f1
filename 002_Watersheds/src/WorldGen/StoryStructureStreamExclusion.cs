/*
 * Builds a table of square exclusion zones around story structures reported by the game's
 * GenStoryStructures mod system. It then answers whether a chunk at a given scale overlaps any of
 * those zones. EnsureInitialized must run first; until then, or after Reset, the zone array is
 * empty and every query returns false. Each zone stores its bounds twice, in
 * GlobalConstants.ChunkSize cells and in 64-block cells, so a query is only integer range tests.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.Terrain;

namespace Watersheds.WorldGen;

/// <summary>
/// Determines which chunks contain story structures that should be excluded from stream placement.
/// Queries vanilla's <see cref="GenStoryStructures"/> to discover structure positions at runtime,
/// supporting datapack-driven and mod-added structures without hardcoded tables.
/// </summary>
public static class StoryStructureStreamExclusion
{
  private readonly struct ExclusionZone
  {
    public readonly int MinChunkX, MaxChunkX, MinChunkZ, MaxChunkZ;
    public readonly int MinLargeChunkX, MaxLargeChunkX, MinLargeChunkZ, MaxLargeChunkZ;

    public ExclusionZone(int centerX, int centerZ, int radius)
    {
      // Bounds are inclusive and truncated by integer division; with 32-block chunks, center 1000
      // and radius 100 give chunk cells 900/32=28 to 1100/32=34, and 64-block cells 14 to 17.
      MinChunkX = (centerX - radius) / GlobalConstants.ChunkSize;
      MaxChunkX = (centerX + radius) / GlobalConstants.ChunkSize;
      MinChunkZ = (centerZ - radius) / GlobalConstants.ChunkSize;
      MaxChunkZ = (centerZ + radius) / GlobalConstants.ChunkSize;

      MinLargeChunkX = (centerX - radius) / 64;
      MaxLargeChunkX = (centerX + radius) / 64;
      MinLargeChunkZ = (centerZ - radius) / 64;
      MaxLargeChunkZ = (centerZ + radius) / 64;
    }
  }

  private static ExclusionZone[] _zones = [];
  /// <summary>
  /// Volatile so that the unlocked first read in EnsureInitialized sees the flag set by the thread
  /// that ran Initialize.
  /// </summary>
  private static volatile bool _initialized;
  private static readonly System.Threading.Lock _initLock = new();

  /// <summary>
  /// Query vanilla's GenStoryStructures to discover structure positions.
  /// Stores Structure Pads (GenerationRadius) and Landform Pads (LandformRadius) as exclusion zones.
  /// </summary>
  public static void EnsureInitialized(ICoreServerAPI api)
  {
    if (_initialized) return;
    using var lck = _initLock.EnterScope();
    if (_initialized) return;

    Initialize(api);
    // The flag is set even when Initialize returned early without structures, so discovery is not
    // retried until Reset.
    _initialized = true;
  }

  /// <summary>
  /// Resets state for test isolation.
  /// </summary>
  public static void Reset()
  {
    _zones = [];
    _initialized = false;
  }

  private static void Initialize(ICoreServerAPI api)
  {
    GenStoryStructures storyStructures = api.ModLoader.GetModSystem<GenStoryStructures>();
    // Without the mod system or its structure table, _zones keeps its current value and no new
    // exclusions are added.
    if (storyStructures?.Structures == null) return;

    var zones = new List<ExclusionZone>();

    foreach (var entry in storyStructures.Structures)
    {
      StoryStructureLocation location = entry.Value;
      if (location?.CenterPos == null) continue;

      int centerX = location.CenterPos.X;
      int centerZ = location.CenterPos.Z;

      if (centerX == 0 && centerZ == 0) continue;

      // The larger of the two pad radii is used, so one square covers both the structure pad and
      // the landform pad.
      int radius = Math.Max(location.GenerationRadius, location.LandformRadius);

      // Fallback to half the longer side of the Location rectangle; X1 100 to X2 180 and Z1 0 to
      // Z2 40 give half-sides 40 and 20, so the radius is 40.
      if (radius <= 0 && location.Location != null)
      {
        int halfWidth = (location.Location.X2 - location.Location.X1) / 2;
        int halfDepth = (location.Location.Z2 - location.Location.Z1) / 2;
        radius = Math.Max(halfWidth, halfDepth);
      }

      // Structures that still have no positive radius get no zone.
      if (radius <= 0) continue;

      zones.Add(new ExclusionZone(centerX, centerZ, radius));
    }

    // The array is replaced whole, never filled in place, so readers see either the old table or
    // the complete new one.
    _zones = zones.ToArray();
  }

  /// <summary>
  /// Checks whether a chunk column overlaps a story-structure Structure Pad or Landform Pad.
  /// Method uses chunk-based coordinates.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static bool IsExcluded(int chunkX, int chunkZ, ChunkScale scale)
  {
    // Copying the reference to a local keeps the loop on one array even if Reset swaps _zones in
    // the meantime.
    ExclusionZone[] zones = _zones;
    if (zones.Length == 0) return false;

    if (scale == ChunkScale.Small)
    {
      for (int i = 0; i < zones.Length; i++)
      {
        ref readonly ExclusionZone z = ref zones[i];
        if (chunkX >= z.MinChunkX && chunkX <= z.MaxChunkX
            && chunkZ >= z.MinChunkZ && chunkZ <= z.MaxChunkZ)
          return true;
      }
    }
    else if (scale == ChunkScale.Large)
    {
      // A large chunk index spans two 64-block cells per axis; chunkX 3 tests cells 6 and 7, which
      // overlaps a zone whose cells run from 7 to 9.
      int x0 = chunkX * 2, x1 = x0 + 1;
      int z0 = chunkZ * 2, z1 = z0 + 1;
      for (int i = 0; i < zones.Length; i++)
      {
        ref readonly ExclusionZone z = ref zones[i];
        if (x1 >= z.MinLargeChunkX && x0 <= z.MaxLargeChunkX
            && z1 >= z.MinLargeChunkZ && z0 <= z.MaxLargeChunkZ)
          return true;
      }
    }
    else
    {
      // Every scale other than Small and Large compares the index directly against the 64-block
      // cell bounds.
      for (int i = 0; i < zones.Length; i++)
      {
        ref readonly ExclusionZone z = ref zones[i];
        if (chunkX >= z.MinLargeChunkX && chunkX <= z.MaxLargeChunkX
            && chunkZ >= z.MinLargeChunkZ && chunkZ <= z.MaxLargeChunkZ)
          return true;
      }
    }

    return false;
  }
}
