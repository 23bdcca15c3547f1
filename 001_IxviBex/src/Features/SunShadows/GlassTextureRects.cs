/*
 * Builds, for each block-atlas page, a flat list of the atlas rectangles that hold glass textures,
 * and tests atlas coordinates against it. EnsureBuilt scans the glass asset folder once and looks
 * up every texture under each of its four rotation suffixes. The per-page rectangles are stored as
 * x1, y1, x2, y2 quadruples and capped at MaxRects per page. Count, Rects and Contains read the
 * result and report nothing for a page until a build has succeeded. Invalidate makes the next
 * EnsureBuilt scan again.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Features.SunShadows;

/// <summary>
/// Colored glass. The colour comes from <c>coloredglass.fsh</c>, which tints only pixels whose
/// atlas texture is a glass texture. This class holds the per-atlas-page rectangle list the
/// shader tests against, including the <c>@90/@180/@270</c> rotations, so a rotated texture
/// is tested by its own coordinates.
/// </summary>
internal sealed class GlassTextureRects
{
    private const string GlassDir = "textures/block/glass/";

    // coloredglass.fsh declares glassRect[MAXRECTS], one slot per positioned glass texture on
    // the page. Mods that add glass can push the count over the shader limit; extras are left
    // uncoloured and logged.
    internal const int MaxRects = 96;
    private static readonly string[] Rotations = { "", "@90", "@180", "@270" };

    private bool _built;
    /// <summary>
    /// Indexed by atlas page; each entry holds four floats per rectangle. Both arrays are empty
    /// until a build succeeds.
    /// </summary>
    private float[][] _rects = Array.Empty<float[]>();
    private int[] _counts = Array.Empty<int>();

    /// <summary>The texture list changed; rebuild on the next map update.</summary>
    internal void Invalidate() => _built = false;

    /// <summary>
    /// A page outside the built range counts as having no rectangles.
    /// </summary>
    internal int Count(int page) => page < _counts.Length ? _counts[page] : 0;

    internal float[] Rects(int page) => page < _rects.Length ? _rects[page] : Array.Empty<float>();

    /// <summary>Build the rectangle lists on demand; false while the atlas is not loaded.</summary>
    internal bool EnsureBuilt(ICoreClientAPI capi)
    {
        if (_built) return true;

        ITextureAtlasAPI atlas = capi.BlockTextureAtlas;
        // Returns without setting _built, so a later call retries once the atlas has pages.
        if (atlas?.AtlasTextures == null || atlas.AtlasTextures.Count == 0) return false;
        _built = true;
        int pageCount = atlas.AtlasTextures.Count;

        // Keyed by the texture's asset location, looked up in the block atlas.
        var lists = new List<float>[pageCount];
        foreach (AssetLocation loc in capi.Assets.GetLocations(GlassDir))
        {
            string path = loc.Path;
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
            // Strips the "textures/" prefix and the ".png" suffix, e.g.
            // "textures/block/glass/x.png" becomes "block/glass/x", and that name is looked up in
            // the atlas.
            string basePath = path.Substring("textures/".Length, path.Length - 4 - "textures/".Length);
            for (int r = 0; r < Rotations.Length; r++)
            {
                TextureAtlasPosition pos = atlas[new AssetLocation(loc.Domain, basePath + Rotations[r])];
                // A rotation that is not in the atlas, or that sits on a page past the counted
                // ones, is skipped.
                if (pos == null || pos.atlasNumber >= pageCount) continue;
                List<float> l = lists[pos.atlasNumber] ??= new List<float>();
                // Four floats per rectangle, so the cap is reached at 96 * 4 = 384 floats.
                if (l.Count >= MaxRects * 4)
                {
                    capi.Logger.Warning(
                        "[IxviBex] Colored glass: more than {0} glass textures on atlas page {1}; '{2}' does not colour light.",
                        MaxRects, pos.atlasNumber, loc);
                    continue;
                }
                l.Add(pos.x1);
                l.Add(pos.y1);
                l.Add(pos.x2);
                l.Add(pos.y2);
            }
        }

        _rects = new float[pageCount][];
        _counts = new int[pageCount];
        for (int i = 0; i < pageCount; i++)
        {
            _rects[i] = lists[i]?.ToArray() ?? Array.Empty<float>();
            _counts[i] = _rects[i].Length / 4;
        }
        return true;
    }

    /// <summary>
    /// True if the rectangle list contains the coordinates. <paramref name="hint"/> carries
    /// the last matching slot across calls and is tested first.
    /// </summary>
    internal bool Contains(int page, float u, float v, ref int hint)
    {
        int max = Count(page);
        if (max == 0) return false;
        float[] r = _rects[page];
        // A hint outside 0..max-1 is ignored rather than rejected.
        if (hint >= 0 && hint < max && Inside(r, hint, u, v)) return true;
        for (int k = 0; k < max; k++)
        {
            if (!Inside(r, k, u, v)) continue;
            // The hint changes only on a hit from the full scan; a miss leaves it as it was.
            hint = k;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Half-open test: x1 and y1 are inclusive, x2 and y2 exclusive, so a point on the shared edge
    /// of two touching rectangles matches only one of them.
    /// </summary>
    private static bool Inside(float[] r, int i, float u, float v)
        => u >= r[i * 4] && v >= r[i * 4 + 1] && u < r[i * 4 + 2] && v < r[i * 4 + 3];
}
