/*
 * Works with the Biomes add-on, which assigns each map chunk to one or more realms and each plant
 * to the realms it may grow in. Realms are bit masks: a plant may be placed where its mask and the
 * chunk's share a bit. Without the add-on (or before Initialize), every mask is AllRealms and every
 * plant is allowed everywhere. The chunk's realms are read from the map chunk data the add-on
 * stores; a plant's realms from the add-on's table by block code, found by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Watersheds.Patches;

public static class BiomesCompatibility
{
    public const int AllRealms = -1;
    private const string ChunkRealmModdataKey = "biorealm";

    private static bool _initialized;
    private static Func<string, int>? _plantRealmLookup;

    /// <summary>Finds the add-on's mod system and its plant realm table; false when either is missing.</summary>
    public static bool Initialize(ICoreServerAPI api)
    {
        Reset();
        Type? modSystemType = AccessTools.TypeByName("Biomes.BiomesModSystem");
        if (modSystemType == null) return false;
        object? modSystem = api.ModLoader.GetModSystem(modSystemType.FullName);
        if (modSystem == null) return false;

        FieldInfo? realmTable = AccessTools.Field(modSystemType, "PlantRealms");
        if (realmTable?.GetValue(modSystem) is IDictionary table)
        {
            _plantRealmLookup = code => table.Contains(code) && table[code] is int mask ? mask : AllRealms;
        }
        _initialized = true;
        return true;
    }

    public static void Reset()
    {
        _initialized = false;
        _plantRealmLookup = null;
    }

    public static int GetBlockRealmMask(string blockCodePath)
        => _initialized && _plantRealmLookup != null && blockCodePath != null ? _plantRealmLookup(blockCodePath) : AllRealms;

    public static int GetChunkRealmMask(IMapChunk? mapChunk)
    {
        if (!_initialized || mapChunk == null) return AllRealms;
        byte[]? data = mapChunk.GetModdata(ChunkRealmModdataKey);
        return data is { Length: >= 4 } ? BitConverter.ToInt32(data, 0) : AllRealms;
    }

    public static bool IsRealmAllowed(int chunkMask, int plantMask)
        => chunkMask == AllRealms || plantMask == AllRealms || (chunkMask & plantMask) != 0;
}
