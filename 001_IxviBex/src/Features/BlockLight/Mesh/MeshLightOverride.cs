/*
 * Overwrites the sun byte in a chunk's 34-cube mesh light array with baked sun, so the one-block
 * border also reads from neighbouring chunks. Resolve fills a per-thread table with the baked
 * arrays of the 3x3x3 chunks around the target. Apply walks each Y,Z row of the extended cube and
 * splits it into three runs, one per source chunk. ApplyRun writes only cells that were baked.
 */
using System;
using Vintagestory.Client.NoObf;
using IxviBex.Features.BlockLight.Storage;

namespace IxviBex.Features.BlockLight.Mesh;

internal static class MeshLightOverride
{
    private const int ChunkSize = 32;
    private const int ExtSize = ChunkSize + 2;
    private const int ExtVolume = ExtSize * ExtSize * ExtSize;
    private const byte NotBaked = 255;

    /// <summary>
    /// Per-thread, so concurrent tesselation calls never share the table; every Resolve overwrites
    /// all 27 slots.
    /// </summary>
    [ThreadStatic] private static byte[][] _sunNeighbourhood;

    internal static void Apply(BlockLightRuntime runtime, int[] rgbsExt, int chunkX, int chunkY, int chunkZ)
    {
        ClientWorldMap worldMap = runtime.Map;
        LightTables tables = runtime.Tables;
        if (worldMap == null || tables == null || rgbsExt.Length < ExtVolume) return;

        byte[][] neighbourhood = Resolve(runtime.Sun, worldMap, chunkX, chunkY, chunkZ);
        if (neighbourhood == null) return;

        for (int y = 0; y < ExtSize; y++)
        {
            int yt = y - 1;
            // Extended y maps to chunk offset -1, 0 or +1. For y=0, yt=-1 gives (-1>>5)+1 = 0 and
            // ly = 31, the top layer of the chunk below; y=33 gives slab 2 and ly = 0.
            int yo = ((yt >> 5) + 1) * 9;
            int ly = yt & 31;
            for (int z = 0; z < ExtSize; z++)
            {
                int zt = z - 1;
                int zo = yo + ((zt >> 5) + 1) * 3;
                int lz = zt & 31;
                int extRow = (y * ExtSize + z) * ExtSize;
                int localRow = (ly * ChunkSize + lz) * ChunkSize;

                // chunk coordinates shift only at the edges, each contiguous run reads one source chunk
                ApplyRun(tables, rgbsExt, neighbourhood[zo], extRow, localRow + ChunkSize - 1, 1);
                ApplyRun(tables, rgbsExt, neighbourhood[zo + 1], extRow + 1, localRow, ChunkSize);
                ApplyRun(tables, rgbsExt, neighbourhood[zo + 2], extRow + ChunkSize + 1, localRow, 1);
            }
        }
    }

    private static void ApplyRun(LightTables tables, int[] rgbsExt, byte[] sunValues, int extIndex, int localIndex, int count)
    {
        if (sunValues == null) return;
        for (int i = 0; i < count; i++)
        {
            byte raw = sunValues[localIndex + i];
            if (raw == NotBaked) continue;
            // Keeps the low 24 bits and replaces only the top byte with the converted sun level.
            rgbsExt[extIndex + i] = rgbsExt[extIndex + i] & 0x00FFFFFF | tables.SunByte(raw) << 24;
        }
    }

    // null resolutions skip a point that strict sampling would have read as a full block, never a wrong value
    private static byte[][] Resolve(SunVolume volume, ClientWorldMap worldMap, int chunkX, int chunkY, int chunkZ)
    {
        byte[][] neighbourhood = _sunNeighbourhood ??= new byte[27][];
        bool any = false;
        for (int i = 0; i < 27; i++)
        {
            // Slot i holds x offset i%3, z offset i/3%3 and y offset i/9, the layout Apply's yo,
            // zo and +0..+2 offsets assume.
            int x = chunkX + i % 3 - 1;
            int y = chunkY + i / 9 - 1;
            int z = chunkZ + i / 3 % 3 - 1;
            byte[] values = null;
            if (worldMap.IsValidChunkPos(x, y, z))
            {
                values = volume.Get(worldMap.ChunkIndex3D(x, y, z));
                any |= values != null;
            }
            neighbourhood[i] = values;
        }
        // With no baked chunk anywhere in the neighbourhood, Apply leaves the array untouched.
        return any ? neighbourhood : null;
    }
}
