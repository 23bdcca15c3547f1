/*
 * Reads the loaded map-chunk column indices with a few retries and uses them to mark every loaded
 * chunk dirty. Read turns a failed read into an empty array, while TryRead lets RedrawAll tell a
 * failed read apart from a world with nothing loaded.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core.Utils;

/// <summary>
/// Reads the world's loaded map-chunk column indices, retrying when the read
/// throws an ArgumentException or IndexOutOfRangeException because the
/// underlying collection changed while it was being read.
/// </summary>
internal static class LoadedColumns
{
    /// <summary>
    /// Reads tried before giving up with an empty result.
    /// </summary>
    private const int Attempts = 3;

    internal static long[] Read(IWorldAccessor world) =>
        TryRead(world, out long[] columns) ? columns : [];

    internal static bool TryRead(IWorldAccessor world, out long[] columns)
    {
        // Only these two exception types trigger a retry; any other exception propagates.
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                columns = world.LoadedMapChunkIndices;
                return true;
            }
            catch (ArgumentException) { }
            catch (IndexOutOfRangeException) { }
        }

        columns = [];
        return false;
    }

    /// <summary>
    /// Marks every loaded chunk dirty so its meshes are rebuilt against the new
    /// appearance state. False if the loaded columns could not be read.
    /// </summary>
    internal static bool RedrawAll(ClientMain game)
    {
        if (!TryRead(game, out long[] columns)) return false;

        // Column index is z * ChunkMapSizeX + x.
        ClientWorldMap map = game.WorldMap;
        int sizeX = map.ChunkMapSizeX, sizeY = map.ChunkMapSizeY;
        foreach (long column in columns)
        {
            // For example, with ChunkMapSizeX 1024, column 2049 is x 1, z 2.
            int x = (int)(column % sizeX);
            int z = (int)(column / sizeX);
            for (int y = 0; y < sizeY; y++)
            {
                // A loaded column need not hold every chunk up to ChunkMapSizeY; missing chunks
                // are skipped.
                if (map.GetChunk(x, y, z) == null) continue;
                map.SetChunkDirty(map.ChunkIndex3D(x, y, z), false);
            }
        }

        return true;
    }
}
