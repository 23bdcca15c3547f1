/*
 * Keeps the coastal erosion slope off story structures: on a structure's pad the coastal opacity
 * is replaced by the neutral opacity (the inland lift percentile, where the slope neither lifts
 * nor lowers), fading back to the map's opacity over a fixed radius beyond the pad. The pads come
 * from the game's story-structure system once per world, as for the stream exclusion.
 */
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Watersheds.Config;

namespace Watersheds.WorldGen.Terrain;

public static class StoryStructureCoastalOverride
{
    private readonly record struct Pad(int CenterX, int CenterZ, int Radius);

    private static Pad[] pads = [];
    private static volatile bool initialized;
    private static readonly Lock initLock = new();

    public static void EnsureInitialized(ICoreServerAPI api)
    {
        if (initialized) return;
        lock (initLock)
        {
            if (initialized) return;
            var found = new List<Pad>();
            GenStoryStructures storyStructures = api.ModLoader.GetModSystem<GenStoryStructures>();
            if (storyStructures?.Structures != null)
            {
                foreach (var entry in storyStructures.Structures)
                {
                    var location = entry.Value;
                    if (location?.CenterPos == null) continue;
                    int radius = Math.Max(location.GenerationRadius, location.LandformRadius);
                    if (radius > 0) found.Add(new Pad(location.CenterPos.X, location.CenterPos.Z, radius));
                }
            }
            pads = found.ToArray();
            initialized = true;
        }
    }

    public static float GetOverriddenCoastalOpacity(int worldX, int worldZ, float opacity)
    {
        Pad[] current = pads;
        if (current.Length == 0) return opacity;

        float neutral = WatershedsConfigAccess.COASTAL_EROSION_SLOPE_INLAND_LIFT_PERCENTILE;
        int fadeRadius = WatershedsConfigAccess.STORY_STRUCTURE_COASTAL_FADE_RADIUS;
        float keep = 1f;
        foreach (Pad pad in current)
        {
            double distance = Math.Sqrt(Math.Pow(worldX - pad.CenterX, 2) + Math.Pow(worldZ - pad.CenterZ, 2)) - pad.Radius;
            if (distance >= fadeRadius) continue;
            keep = Math.Min(keep, distance <= 0 ? 0f : (float)(distance / fadeRadius));
        }
        return neutral + ((opacity - neutral) * keep);
    }

    public static void Reset()
    {
        pads = [];
        initialized = false;
    }
}
