/*
 * Scans the glass texture folder once per build and tests each PNG's own pixels for an alpha of at
 * least 230. For every admitted texture, it records the atlas rect of each rotation variant
 * present in the block atlas. Rects are grouped by atlas page as flat runs of x1, y1, x2, y2
 * floats, which Count and Rects expose per page. Invalidate clears the built flag so the next
 * EnsureBuilt call rebuilds both tables from scratch.
 */
using System;
using System.Collections.Generic;
using IxviBex.Features.DynamicShadows.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Features.DynamicShadows.Casting
{
    // Glass that casts. Collects, per block atlas page, the atlas rects of the
    // glass textures that have at least one sufficiently opaque texel, so the
    // caster shader can treat those regions as shadow casters.
    internal sealed class GlassCastRects
    {
        // Caster-shader cap — overflow rects are dropped.
        internal const int MaxRects = 32;
        /// <summary>
        /// This is the alpha threshold on the 0..255 scale, compared against each pixel's top byte.
        /// </summary>
        private const int OpaqueAlpha = 230;
        private const string GlassDir = "textures/block/glass/";
        /// <summary>
        /// These suffixes are appended to the base name to find rotated atlas copies; each copy
        /// found adds its own rect.
        /// </summary>
        private static readonly string[] Rotations = { "", "@90", "@180", "@270" };

        private float[][] _rects = Array.Empty<float[]>();
        private int[] _counts = Array.Empty<int>();
        private bool _built;

        internal void Invalidate() { _built = false; }
        /// <summary>
        /// Count returns 0 for a page beyond the built table, including every page before the first
        /// build.
        /// </summary>
        internal int Count(int page) => page < _counts.Length ? _counts[page] : 0;
        internal float[] Rects(int page) => _rects[page];

        // Built once, the first frame the atlas is up: the texture list comes from
        // the assets, each entry's atlas page and rect from the atlas position table
        // (unrotated and rotated variants). Whether a texture casts is decided once,
        // on its own pixels.
        internal void EnsureBuilt(ICoreClientAPI capi)
        {
            if (_built) return;
            var atlas = capi.BlockTextureAtlas;
            // Returning here without setting _built means an atlas with no pages yet is retried on
            // a later call.
            if (atlas?.AtlasTextures == null || atlas.AtlasTextures.Count == 0) return;
            _built = true;
            int pages = atlas.AtlasTextures.Count;
            var perPage = new List<float>[pages];
            int rectTotal = 0;
            foreach (var loc in capi.Assets.GetLocations(GlassDir, null))
            {
                var path = loc.Path;
                if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                // This strips the leading textures/ and the trailing .png. For example,
                // textures/block/glass/plain.png becomes block/glass/plain, the form used as the
                // atlas key.
                var baseName = path["textures/".Length..^4];
                bool decided = false, admitted = false;
                foreach (var rot in Rotations)
                {
                    var pos = atlas[new AssetLocation(loc.Domain, baseName + rot)];
                    // Variants that are missing from the atlas, or that sit on a page past the
                    // counted pages, are skipped without deciding membership.
                    if (pos == null || pos.atlasNumber >= pages) continue;
                    // Membership decided once per texture: glass without any opaque
                    // texel does not cast.
                    if (!decided)
                    {
                        decided = true;
                        admitted = HasOpaqueTexel(capi, loc);
                    }
                    // Once a texture is rejected, its remaining rotations are not looked up.
                    if (!admitted) break;
                    var list = perPage[pos.atlasNumber] ?? (perPage[pos.atlasNumber] = new List<float>());
                    // Each rect takes four floats, so a page is full at 128 floats. Only this
                    // variant is logged and dropped; other rotations on other pages can still be
                    // added.
                    if (list.Count >= MaxRects * 4)
                    {
                        capi.Logger.Warning("[IxviBex] Dynamic shadows: more than {0} casting glass textures on atlas page {1}; '{2}' casts no shadow.",
                            MaxRects, pos.atlasNumber, loc);
                    }
                    else
                    {
                        list.Add(pos.x1); list.Add(pos.y1); list.Add(pos.x2); list.Add(pos.y2);
                        rectTotal++;
                    }
                }
            }
            _rects = new float[pages][];
            _counts = new int[pages];
            for (int i = 0; i < pages; i++)
            {
                // Pages with no casting glass get an empty array, so Rects never returns null for
                // a page in range.
                _rects[i] = perPage[i]?.ToArray() ?? Array.Empty<float>();
                _counts[i] = _rects[i].Length / 4;
            }
            if (ShadowProfile.LogEnabled)
                capi.Logger.Notification("[IxviBex] Dynamic shadows: {0} glass atlas rect(s) cast (lead struts).", rectTotal);
        }

        // Does this glass texture cast: does any pixel reach the opaque alpha
        // threshold. A missing or undecodable texture does not cast.
        private static bool HasOpaqueTexel(ICoreClientAPI capi, AssetLocation loc)
        {
            var asset = capi.Assets.TryGet(loc);
            if (asset == null) return false;
            BitmapExternal bmp = null;
            try
            {
                bmp = capi.Render.BitmapCreateFromPng(asset.Data);
                if (bmp == null) return false;
                foreach (var px in bmp.Pixels)
                    if ((int)((uint)px >> 24) >= OpaqueAlpha) return true;
                return false;
            }
            catch (Exception)
            {
                // Any decode failure counts as non-casting instead of aborting the whole build.
                return false;
            }
            finally { bmp?.Dispose(); }
        }
    }
}
