/*
 * Chunks that receive stream water after the terrain pass can be sent out with lighting computed
 * for the column as it stood before the water was placed. While active, every loaded chunk column
 * that carries stream water data is marked modified once, so the game relights and resends it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Watersheds.Patches;

public static class PartiallyLitChunkFixPatch
{
    private const string StreamWaterModdataKey = "watersheds:streamwater";
    private static ICoreServerAPI? api;

    public static void Initialize(ICoreServerAPI serverApi)
    {
        Dispose();
        api = serverApi;
        api.Event.ChunkColumnLoaded += OnChunkColumnLoaded;
    }

    public static void Dispose()
    {
        if (api != null) api.Event.ChunkColumnLoaded -= OnChunkColumnLoaded;
        api = null;
    }

    private static void OnChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
    {
        if (chunks[0].GetModdata(StreamWaterModdataKey) == null) return;
        foreach (IWorldChunk chunk in chunks)
        {
            chunk.MarkModified();
        }
    }
}
