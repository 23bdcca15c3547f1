/*
 * Keeps the coast away from story structures: within a structure's pad (the larger of its
 * generation and landform radius) the coastal opacity is held at zero, and over one more pad width
 * beyond it the original opacity fades back in. Structure positions come from the game's story
 * structure system once per world; Reset forgets them.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Watersheds.WorldGen.Terrain;

public static class StoryStructureCoastalOverride
{
    private readonly record struct Pad(int CenterX, int CenterZ, int Radius);

    private static Pad[] _pads = [];
    private static volatile bool _initialized;
    private static readonly object _initLock = new();

    public static void EnsureInitialized(ICoreServerAPI api)
    {
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;
            var pads = new List<Pad>();
            GenStoryStructures? structures = api.ModLoader.GetModSystem<GenStoryStructures>();
            if (structures?.Structures != null)
            {
                foreach (var entry in structures.Structures)
                {
                    StoryStructureLocation location = entry.Value;
                    if (location?.CenterPos == null) continue;
                    int radius = Math.Max(location.GenerationRadius, location.LandformRadius);
                    if (radius > 0) pads.Add(new Pad(location.CenterPos.X, location.CenterPos.Z, radius));
                }
            }
            _pads = pads.ToArray();
            _initialized = true;
        }
    }

    public static void Reset()
    {
        _pads = [];
        _initialized = false;
    }

    /// <summary>The coastal opacity at the column after the structure pads are taken into account.</summary>
    public static float GetOverriddenCoastalOpacity(int worldX, int worldZ, float opacity)
    {
        float factor = 1f;
        foreach (Pad pad in _pads)
        {
            double dx = worldX - pad.CenterX, dz = worldZ - pad.CenterZ;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance >= 2.0 * pad.Radius) continue;
            float fade = distance <= pad.Radius ? 0f : (float)((distance - pad.Radius) / pad.Radius);
            factor = Math.Min(factor, fade);
        }
        return opacity * factor;
    }
}
