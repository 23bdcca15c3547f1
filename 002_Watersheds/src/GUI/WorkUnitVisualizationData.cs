/*
 * Keeps separate maps from region coordinates to completed work unit for small and large regions,
 * returning -1 for any coordinate never set. Setting a key again overwrites it, and HasLargeChunk
 * reports whether a large entry exists at all.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.GUI;

public class WorkUnitVisualizationData
{
	private readonly Dictionary<(int x, int z), int> smallChunkWorkUnits = new();
	private readonly Dictionary<(int x, int z), int> largeChunkWorkUnits = new();

	public int GetSmallChunkWorkUnit(int x, int z)
	{
		return smallChunkWorkUnits.TryGetValue((x, z), out var wu) ? wu : -1;
	}

	public void SetSmallChunkWorkUnit(int x, int z, int workUnit)
	{
		smallChunkWorkUnits[(x, z)] = workUnit;
	}

	public int GetLargeChunkWorkUnit(int x, int z)
	{
		return largeChunkWorkUnits.TryGetValue((x, z), out var wu) ? wu : -1;
	}

	public void SetLargeChunkWorkUnit(int x, int z, int workUnit)
	{
		largeChunkWorkUnits[(x, z)] = workUnit;
	}

	public bool HasLargeChunk(int x, int z)
	{
		return largeChunkWorkUnits.ContainsKey((x, z));
	}
}
