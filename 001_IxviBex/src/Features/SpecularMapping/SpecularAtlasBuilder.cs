/*
 * Builds red-channel specular textures that mirror the engine's block, item and entity atlas
 * pages, and records which specular texture belongs to each atlas page in SpecularBindPatch's
 * tables. Build scans every texture asset for "s_" maps, resolves each to its colormap and probes
 * every ready atlas through an AtlasMirror. Each found map is staged as a rectangle per atlas
 * page; pages are created and filled inside one saved-and-restored GL upload state. Atlases that
 * can grow keep their unresolved maps, which MirrorLateInserts re-probes once the atlas count
 * changes. Unload deletes every texture created here and resets the shared tables, so Build can
 * run again.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SpecularMapping;

/// <summary>
/// Builds single-channel (R8) specular-map atlases and binds them to the engine's block-,
/// item-, and entity-texture atlases.
///
/// Each scanned map is matched to a colormap by stripping a leading "s_" from its filename;
/// maps in the ixvibex: domain point at the game: colormap of the same path
/// (ixvibex:textures/block/wood/planks/s_fir1.png -> game:block/wood/planks/fir1). The
/// colormap is then probed in every registered atlas, since each holds its own packed copy of
/// the same textures. In the block atlas the 90/180/270° variants are probed as well and receive
/// a rotated copy of the map. A ixvibex: map is skipped when a game: map of the same path
/// exists, unless factoryFirst is set, in which case the game: map is skipped instead.
///
/// Every placed map is staged as a rectangle for the R8 page that parallels its atlas page; one
/// black-cleared R8 texture is created per atlas page that holds at least one map and all staged
/// rectangles are uploaded to it. Atlas pages without any map are bound to a 1x1 black fallback
/// texture.
/// </summary>
public class SpecularAtlasBuilder
{
    /// <summary>
    /// Client API used for atlases, assets, bitmap decoding and logging.
    /// </summary>
    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// Every GL texture created through CreateBlackR8Texture, covering fallback and pages alike;
    /// Unload deletes exactly these.
    /// </summary>
    private readonly List<int> _ownedTexIds;
    /// <summary>
    /// Set only at the end of a successful Build and cleared by Unload; it makes repeated Build
    /// calls no-ops.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Mirrors that had unresolved maps and a TextureAtlasManager when Build finished; only these
    /// are revisited by MirrorLateInserts.
    /// </summary>
    private readonly List<AtlasMirror> _tracked;

    public SpecularAtlasBuilder(ICoreClientAPI capi)
    {
        _capi = capi;
        _ownedTexIds = new List<int>();
        _tracked = new List<AtlasMirror>();
    }

    public bool Built => _built;

    /// <summary>
    /// Returns without doing anything when already built or when the block atlas has no pages or
    /// size yet, so the caller can simply call again later. factoryFirst picks which domain wins
    /// when ixvibex: and game: both hold a map of the same path (see IsOverruled).
    /// </summary>
    public void Build(bool factoryFirst)
    {
        if (_built) return;

        var blockAtlas = _capi.BlockTextureAtlas;
        if (blockAtlas == null || blockAtlas.AtlasTextures == null
            || blockAtlas.AtlasTextures.Count == 0 || blockAtlas.Size == null)
        {
            if (IxviBexSystem.Debug)
                _capi.Logger.Notification("[IxviBex/Specular] BlockTextureAtlas not ready yet; will build later");
            return;
        }

        // The bind table is rebuilt from scratch; stale texture ids from an earlier build must not
        // survive.
        SpecularBindPatch.SpecularByAtlasTexId.Clear();
        _tracked.Clear();

        // Item- and entity-atlas mirrors alongside the block atlas (see class doc: each
        // atlas holds its own packed copy), skipping whichever isn't initialized yet.
        var mirrors = new List<AtlasMirror>();
        // Block probes rotations and tracks late inserts, item does neither, entity tracks late
        // inserts without rotations.
        AddMirror(mirrors, _capi.BlockTextureAtlas, true, true, "block");
        AddMirror(mirrors, _capi.ItemTextureAtlas, false, false, "item");
        AddMirror(mirrors, _capi.EntityTextureAtlas, false, true, "entity");

        // One zeroed buffer as large as the largest atlas, used to clear every new page.
        var atlasBitmapLength = 0;
        foreach (var mir in mirrors)
        {
            // For example, atlases of 4096x2048 and 2048x2048 give an 8,388,608-byte buffer; a
            // larger buffer than a page needs is harmless because only width*height bytes are read
            // per page.
            atlasBitmapLength = Math.Max(atlasBitmapLength, mir.AtlasW * mir.AtlasH);
        }
        var atlasBitmap = new byte[atlasBitmapLength];

        int found = 0, resolved = 0, rotated = 0, overruled = 0;

        // Every domain is scanned; only .png files whose file name starts with a case-sensitive
        // "s_" count as specular maps.
        foreach (var loc in _capi.Assets.GetLocations("textures/", null))
        {
            var path = loc.Path;
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
            if (!ExtractFilename(path).StartsWith("s_", StringComparison.Ordinal)) continue;
            found++;

            // Overruled maps are counted but never probed or decoded.
            if (IsOverruled(loc, factoryFirst)) { overruled++; continue; }

            var (shortLoc, fullLoc) = DeriveColormapLocs(loc);

            // Lazily decode the specular map's red channel the first time any atlas can place
            // it, then stage it into every other atlas that also carries the colormap.
            byte[] redBytes = null;
            int w = 0, h = 0;
            bool decoded = false, placedAny = false;
            LateMap pendingLate = null;
            foreach (var mir in mirrors)
            {
                var t = mir.Probe(shortLoc, fullLoc);
                if (t.None)
                {
                    // A colormap inserted after this build can be found again by
                    // MirrorLateInserts. Keep only its locations here; the red channel is
                    // decoded on demand if it can actually be placed.
                    if (mir.TracksLate)
                    {
                        // The same LateMap instance is shared by every mirror that misses this
                        // colormap; each mirror removes it from its own list independently.
                        mir.Late.Add(pendingLate ??= new LateMap(loc, shortLoc, fullLoc));
                    }
                    continue;
                }

                if (!decoded)
                {
                    decoded = true;
                    var asset = _capi.Assets.TryGet(loc, true);
                    // A missing asset or failed decode leaves redBytes null, and the break below
                    // then stops this map for all remaining mirrors, which therefore record no
                    // late entry for it either.
                    if (asset == null || !TryDecodeRedChannel(asset, out redBytes, out w, out h))
                    {
                        redBytes = null;
                    }
                }
                if (redBytes == null) break;

                if (mir.EnqueueTiles(_capi, loc, t, redBytes, w, h, ref rotated)) placedAny = true;
            }

            // A map counts as resolved once any atlas staged at least one tile for it.
            if (placedAny) { resolved++; continue; }
            // decoded is still false only when every mirror's probe came back empty; size
            // mismatches and decode failures are logged elsewhere.
            if (!decoded)
            {
                _capi.Logger.VerboseDebug(
                    "[IxviBex/Specular] No atlas position for colormap '{0}' (from '{1}'). Skipping.",
                    shortLoc, loc);
            }
        }

        // Create every per-atlas page that holds at least one map and upload its staged
        // rectangles. The bound texture and the unpack alignment are saved before and restored
        // after the uploads.
        var totalBuilt = 0;
        // Begin sets unpack alignment to 1 because R8 rows are one byte per pixel, so a width such
        // as 30 gives rows that are not 4-byte aligned.
        using (var upload = UploadState.Begin())
        {
            // Keep a real (black) texture behind every fallback: shader uniforms don't reset on a
            // plain bind, so an unbound unit could inherit a previous atlas page's contents.
            var fallbackPixel = new byte[] { 0 };
            // Created inside the upload scope because CreateBlackR8Texture changes the texture
            // binding, which Dispose restores.
            SpecularBindPatch.FallbackBlackTexId =
                CreateBlackR8Texture(1, 1, fallbackPixel);

            foreach (var mir in mirrors)
            {
                // CreatePages runs before AddFallbacks so that TryAdd leaves real pages in place
                // and fills only the pages without maps.
                totalBuilt += mir.CreatePages(this, atlasBitmap);
                mir.AddFallbacks();
            }
        }

        foreach (var mir in mirrors)
        {
            // Tracking starts only after the upload, so the texture count baseline matches the
            // atlas contents just mirrored.
            if (mir.TracksLate && mir.StartTracking()) _tracked.Add(mir);
        }

        // Set even when no map was resolved, so an empty result is not rebuilt on every call.
        _built = true;

        if (!IxviBexSystem.Debug) return;
        foreach (var mir in mirrors)
        {
            _capi.Logger.Notification(
                "[IxviBex/Specular]   {0} atlas: {1} parallel page(s) (atlas {2}x{3}, {4} page(s))",
                mir.Name, mir.PageCount, mir.AtlasW, mir.AtlasH, mir.Atlas.AtlasTextures.Count);
        }
        _capi.Logger.Notification(
            "[IxviBex/Specular] Atlas built: {0}/{1} specular maps resolved (+{2} rotated variants, {3} overruled) "
            + "across {4} parallel page(s) over {5} atlas(es)",
            resolved, found, rotated, overruled, totalBuilt, mirrors.Count);
    }

    /// <summary>
    /// Picks up colormaps the engine inserted into a tracked atlas after our upload and uploads
    /// their specular maps into the matching parallel pages.
    /// </summary>
    public void MirrorLateInserts()
    {
        // A mirror uploads only when MirrorLate staged something, so the GL state is touched only
        // when needed.
        foreach (var mir in _tracked)
        {
            if (mir.MirrorLate(this))
            {
                using var _ = UploadState.Begin();
                // A null buffer makes CreatePages allocate a zero buffer sized for this atlas if a
                // new page is required.
                mir.CreatePages(this, null);
            }
        }
    }

    /// <summary>
    /// Deletes every texture this builder created and clears the bind mappings so that a later
    /// Build() starts over.
    /// </summary>
    public void Unload()
    {
        // Nothing to free when Build never completed and no texture was created.
        if (!_built && _ownedTexIds.Count == 0) return;

        foreach (var id in _ownedTexIds) GL.DeleteTexture(id);
        _ownedTexIds.Clear();
        SpecularBindPatch.SpecularByAtlasTexId.Clear();
        // Zero marks the fallback as absent until the next Build creates one.
        SpecularBindPatch.FallbackBlackTexId = 0;
        // Dropping the tracked mirrors also discards their pending late maps.
        _tracked.Clear();
        _built = false;
    }

    private static void AddMirror(List<AtlasMirror> mirrors, ITextureAtlasAPI atlas,
        bool probeRotations, bool tracksLate, string name)
    {
        // Same readiness checks as Build's block atlas check; an atlas that is not ready is left
        // out without a log entry.
        if (atlas == null || atlas.AtlasTextures == null || atlas.AtlasTextures.Count == 0
            || atlas.Size == null) return;
        mirrors.Add(new AtlasMirror(atlas, probeRotations, tracksLate, name));
    }

    /// <summary>
    /// zeros must hold at least w*h bytes, read with the unpack alignment of 1 set by UploadState;
    /// both call sites run inside one. The new texture stays bound afterwards.
    /// </summary>
    private int CreateBlackR8Texture(int w, int h, byte[] zeros)
    {
        int id = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, id);
        // Only mip level 0 is defined, which is why the minification filter below uses no mipmaps.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8, w, h, 0, PixelFormat.Red, PixelType.UnsignedByte, zeros);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        _ownedTexIds.Add(id);
        return id;
    }

    // Pixels stored as [x + y * width]
    private static byte[] RotateRed(byte[] src, int w, int h, int rot)
    {
        // Only square input is valid for 90 and 270, since dst[y + x * w] uses w as the row length
        // of the output. Traced on a 2x2 map [a b; c d]: 90 gives [b d; a c], 180 gives [d c; b
        // a], 270 gives [c a; d b]; any other rot returns a plain copy.
        var dst = new byte[src.Length];
        switch (rot)
        {
            case 90:
                for (int x = 0; x < w; x++)
                    for (int y = 0; y < h; y++)
                        dst[y + x * w] = src[y * w + (w - 1 - x)];
                break;
            case 180:
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        dst[x + y * w] = src[(h - 1 - y) * w + (w - 1 - x)];
                break;
            case 270:
                for (int x = 0; x < w; x++)
                    for (int y = 0; y < h; y++)
                        dst[y + x * w] = src[(h - 1 - y) * w + x];
                break;
            default:
                Array.Copy(src, dst, src.Length);
                break;
        }
        return dst;
    }

    private static string ExtractFilename(string path)
    {
        // A path without a slash is returned whole.
        int lastSlash = path.LastIndexOf('/');
        return lastSlash < 0 ? path : path.Substring(lastSlash + 1);
    }

    /// <summary>An atlas key "base@rotation" for a rotated texture variant.</summary>
    private static AssetLocation Rot(AssetLocation loc, string suffix)
    {
        return new AssetLocation(loc.Domain, loc.Path + suffix);
    }

    /// <summary>A ixvibex: map is overruled by a game: map of the same path unless
    /// factoryFirst is set; with factoryFirst a game: map is overruled by a ixvibex: one.</summary>
    private bool IsOverruled(AssetLocation loc, bool factoryFirst)
    {
        // Maps in any domain other than ixvibex and game are never overruled.
        if (loc.Domain == "ixvibex")
            return !factoryFirst && _capi.Assets.Exists(new AssetLocation("game", loc.Path));

        return loc.Domain == "game"
            && factoryFirst && _capi.Assets.Exists(new AssetLocation("ixvibex", loc.Path));
    }

    /// <summary>Derives the atlas key and the full texture path of a specular map's colormap:
    ///   ixvibex:textures/block/wood/planks/s_fir1.png
    ///     -> (game:block/wood/planks/fir1, game:textures/block/wood/planks/fir1.png)
    /// The ixvibex domain maps to game; every other domain is kept.</summary>
    private static (AssetLocation shortLoc, AssetLocation fullLoc) DeriveColormapLocs(AssetLocation specularLoc)
    {
        // Traced: mydomain:textures/item/s_foo.PNG gives (mydomain:item/foo,
        // mydomain:textures/item/foo.PNG); the full location keeps the extension as written.
        string domain = specularLoc.Domain == "ixvibex" ? "game" : specularLoc.Domain;
        string path = specularLoc.Path;
        int lastSlash = path.LastIndexOf('/');
        // A path without a slash has an empty directory, so the keys are built from the file name
        // alone.
        string dir = lastSlash >= 0 ? path.Substring(0, lastSlash + 1) : "";
        string filename = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;

        // Callers already filter on the "s_" prefix; the check only keeps the method correct on
        // its own.
        if (filename.StartsWith("s_", StringComparison.Ordinal)) filename = filename.Substring(2);

        var fullLoc = new AssetLocation(domain, dir + filename);

        // The atlas key omits the leading "textures/"; a directory without it is used unchanged.
        string dirForSize = dir.StartsWith("textures/", StringComparison.Ordinal) ? dir.Substring("textures/".Length) : dir;
        string name;
        // The extension test ignores case, so ".PNG" is stripped as well; any other name is kept
        // whole.
        if (filename.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            name = filename.Substring(0, filename.Length - 4);
        }
        else { name = filename; }

        var shortLoc = new AssetLocation(domain, dirForSize + name);

        return (shortLoc, fullLoc);
    }

    private bool TryDecodeRedChannel(IAsset asset, out byte[] redBytes, out int w, out int h)
    {
        redBytes = null;
        w = h = 0;
        BitmapExternal bitmap = null;
        try
        {
            // Any exception from decoding is logged and reported as false; the bitmap is disposed
            // on every path.
            bitmap = _capi.Render.BitmapCreateFromPng(asset.Data);
            if (bitmap == null) return false;
            w = bitmap.Width;
            h = bitmap.Height;
            var pixels = bitmap.Pixels;
            var bytes = new byte[pixels.Length];
            // Shifting right by 16 and casting keeps bits 16 to 23, which is red in 0xAARRGGBB
            // packing; for example 0xFF336699 yields 0x33. The result has one byte per pixel in
            // the bitmap's own pixel order.
            for (int i = 0; i < pixels.Length; i++) bytes[i] = (byte)(pixels[i] >> 16);
            redBytes = bytes;
            return true;
        }
        catch (Exception e)
        {
            _capi.Logger.Warning("[IxviBex/Specular] Failed to decode {0}: {1}", asset.Location, e.Message);
            return false;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>One atlas' copy of the mirroring work: position lookup, red-channel staging, and
    /// page creation. The block, item, and entity atlases each hold their own packed coordinates
    /// for the same colormaps, so every map is probed and inserted once per atlas.</summary>
    private sealed class AtlasMirror
    {
        public readonly ITextureAtlasAPI Atlas;
        public readonly bool ProbeRotations;
        public readonly string Name;
        /// <summary>
        /// Captured once at construction and used for every UV-to-pixel conversion and page size of
        /// this mirror.
        /// </summary>
        public readonly int AtlasW;
        public readonly int AtlasH;
        /// <summary>
        /// Total pages created by this mirror over its lifetime, not only during the latest call.
        /// </summary>
        public int PageCount;

        // Late-insert tracking: colormaps unresolved during Build, and the atlas texture count
        // seen as of the last pass.
        public readonly bool TracksLate;
        public readonly List<LateMap> Late;
        private TextureAtlasManager _manager;
        private int _count;

        // atlasNumber -> staged rects for that atlas' shared R8 page
        private readonly Dictionary<byte, List<PendingBlit>> _pending;
        // atlasNumber -> its shared R8 page (created lazily at upload)
        private readonly Dictionary<byte, int> _pages;

        public AtlasMirror(ITextureAtlasAPI atlas, bool probeRotations, bool tracksLate, string name)
        {
            Atlas = atlas;
            ProbeRotations = probeRotations;
            Name = name;
            AtlasW = atlas.Size.Width;
            AtlasH = atlas.Size.Height;
            TracksLate = tracksLate;
            Late = new List<LateMap>();
            _pending = new Dictionary<byte, List<PendingBlit>>();
            _pages = new Dictionary<byte, int>();
        }

        /// <summary>
        /// Late inserts can be detected only through the concrete TextureAtlasManager's Count; a
        /// mirror without one, or without pending maps, is not tracked.
        /// </summary>
        public bool StartTracking()
        {
            _manager = Atlas as TextureAtlasManager;
            if (_manager == null || Late.Count == 0) return false;
            _count = _manager.Count;
            return true;
        }

        /// <summary>
        /// Re-probes colormaps that were unresolved during Build once the atlas' texture count
        /// has changed, and stages the maps of those now present. Returns whether any late map
        /// was staged.
        /// </summary>
        public bool MirrorLate(SpecularAtlasBuilder owner)
        {
            // Returns false without probing unless the atlas texture count changed since the last
            // pass, which keeps repeated calls cheap.
            if (_manager == null || Late.Count == 0) return false;
            int current = _manager.Count;
            if (current == _count) return false;
            _count = current;

            bool any = false;
            int rotated = 0;
            // Iterates backwards so RemoveAt does not skip the following entry.
            for (int i = Late.Count - 1; i >= 0; i--)
            {
                var pending = Late[i];
                var t = Probe(pending.ShortLoc, pending.FullLoc);
                if (t.None) continue;

                // Removed before decoding, so a map that later fails to decode or fit is not
                // retried on later passes.
                Late.RemoveAt(i);
                var asset = owner._capi.Assets.TryGet(pending.Loc, true);
                if (asset == null
                    || !owner.TryDecodeRedChannel(asset, out var red, out int w, out int h)
                    || !EnqueueTiles(owner._capi, pending.Loc, t, red, w, h, ref rotated)) continue;

                any = true;
                if (IxviBexSystem.Debug)
                {
                    owner._capi.Logger.Notification(
                        "[IxviBex/Specular] Late {0} atlas tile mirrored: {1}", Name, pending.Loc);
                }
            }
            return any;
        }

        /// <summary>Probes a colormap's unrotated position, falls back to the full asset key, and
        /// (when rotations are probed) looks up the @90, @180 and @270 variants.</summary>
        public Tiles Probe(AssetLocation shortLoc, AssetLocation fullLoc)
        {
            // The short atlas key is tried first and the full asset key second; rotated variants
            // are looked up only by the short key, and are always null when rotations are off.
            return new Tiles(
                Atlas[shortLoc] ?? Atlas[fullLoc],
                ProbeRotations ? Atlas[Rot(shortLoc, "@90")] : null,
                ProbeRotations ? Atlas[Rot(shortLoc, "@180")] : null,
                ProbeRotations ? Atlas[Rot(shortLoc, "@270")] : null);
        }

        public bool EnqueueTiles(ICoreClientAPI capi, AssetLocation loc, Tiles t, byte[] red, int w, int h, ref int rotated)
        {
            bool any = false;
            if (t.P0 != null && Enqueue(capi, loc, t.P0, red, w, h)) any = true;
            // Rotated copies require a square map; a non-square map only gets its unrotated tile.
            // Each rotation makes a new array, while the unrotated bytes are the same array shared
            // across atlases, which the staging never modifies.
            if (ProbeRotations && w == h)
            {
                if (t.P90 != null && Enqueue(capi, loc, t.P90, RotateRed(red, w, h, 90), w, h))
                {
                    any = true;
                    rotated++;
                }
                if (t.P180 != null && Enqueue(capi, loc, t.P180, RotateRed(red, w, h, 180), w, h))
                {
                    any = true;
                    rotated++;
                }
                if (t.P270 != null && Enqueue(capi, loc, t.P270, RotateRed(red, w, h, 270), w, h))
                {
                    any = true;
                    rotated++;
                }
            }

            return any;
        }

        /// <summary>
        /// Validates a staged map against this atlas' UV rect and queues it for this atlas' shared
        /// R8 page. Returns false if the bitmap size differs from the atlas rect.
        /// </summary>
        public bool Enqueue(ICoreClientAPI capi, AssetLocation assetLoc, TextureAtlasPosition pos,
            byte[] bytes, int w, int h)
        {
            // UV rectangles are converted to pixels by rounding. For example, on a 2048-wide atlas
            // x1 = 0.25 and x2 = 0.2578125 give a width of 16 and an x offset of 512.
            var uvW = (int)Math.Round((pos.x2 - pos.x1) * AtlasW);
            var uvH = (int)Math.Round((pos.y2 - pos.y1) * AtlasH);
            if (uvW != w || uvH != h)
            {
                capi.Logger.Warning(
                    "[IxviBex/Specular] {0} ({1} atlas) size mismatch: bitmap {2}x{3} vs atlas rect {4}x{5}. Skipping.",
                    assetLoc, Name, w, h, uvW, uvH);
                return false;
            }

            int xo = (int)Math.Round(pos.x1 * AtlasW);
            int yo = (int)Math.Round(pos.y1 * AtlasH);

            // Rectangles are grouped by atlas page number, so every page gets a single R8 texture
            // holding all of its maps.
            if (!_pending.TryGetValue(pos.atlasNumber, out var list))
            {
                list = new List<PendingBlit>();
                _pending[pos.atlasNumber] = list;
            }
            list.Add(new PendingBlit { XOffset = xo, YOffset = yo, Width = w, Height = h, RedPixels = bytes });
            return true;
        }

        /// <summary>Creates one shared R8 page per atlasNumber that has pending maps and uploads
        /// all of that page's rectangles. Caller must hold an UploadState. Returns pages created.</summary>
        public int CreatePages(SpecularAtlasBuilder owner, byte[] zeros)
        {
            foreach (var kv in _pending)
            {
                var atlasNumber = kv.Key;
                // Staged rectangles for an out-of-range page are dropped, since the pending table
                // is cleared below either way.
                if (atlasNumber >= Atlas.AtlasTextures.Count)
                {
                    owner._capi.Logger.Warning("[IxviBex/Specular] {0} atlasNumber {1} out of range ({2} pages)",
                        Name, atlasNumber, Atlas.AtlasTextures.Count);
                    continue;
                }

                // Existing pages are reused; only the rects staged since the last call are uploaded.
                if (!_pages.TryGetValue(atlasNumber, out var id))
                {
                    // A provided buffer must be at least AtlasW*AtlasH bytes; when null, one is
                    // allocated on first need and reused for later pages in the same call.
                    id = owner.CreateBlackR8Texture(AtlasW, AtlasH, zeros ?? (zeros = new byte[AtlasW * AtlasH]));
                    _pages[atlasNumber] = id;
                    // Keyed by the atlas page's GL texture id; plain assignment also replaces a
                    // fallback entry that AddFallbacks had added earlier for this page.
                    SpecularBindPatch.SpecularByAtlasTexId[Atlas.AtlasTextures[atlasNumber].TextureId] = id;
                    PageCount++;
                }

                GL.BindTexture(TextureTarget.Texture2D, id);
                foreach (var b in kv.Value)
                {
                    // Each rectangle's bytes are row-major with width as stride, matching the
                    // unpack alignment of 1 set by UploadState.
                    GL.TexSubImage2D(TextureTarget.Texture2D, 0, b.XOffset, b.YOffset, b.Width, b.Height,
                        PixelFormat.Red, PixelType.UnsignedByte, b.RedPixels);
                }
            }
            _pending.Clear();
            // In Build each mirror calls this once, so the total equals the pages just created.
            return PageCount;
        }

        /// <summary>Every atlas texture gets an entry so an unmapped one resolves to the fallback
        /// instead of to whatever the previous draw call left in the unit.</summary>
        public void AddFallbacks()
        {
            foreach (var atlasTexture in Atlas.AtlasTextures)
            {
                // TryAdd never overwrites a real page mapping, so it must run after CreatePages.
                SpecularBindPatch.SpecularByAtlasTexId.TryAdd(atlasTexture.TextureId, SpecularBindPatch.FallbackBlackTexId);
            }
        }
    }

    private readonly record struct Tiles(TextureAtlasPosition P0, TextureAtlasPosition P90, TextureAtlasPosition P180, TextureAtlasPosition P270)
    {
        /// <summary>
        /// True when the colormap was not found under any key in this atlas.
        /// </summary>
        public bool None => P0 == null && P90 == null && P180 == null && P270 == null;
    }

    /// <summary>
    /// Loc is the specular asset; ShortLoc and FullLoc are the colormap keys that are re-probed.
    /// </summary>
    private sealed record LateMap(AssetLocation Loc, AssetLocation ShortLoc, AssetLocation FullLoc);

    /// <summary>Saves and restores the two pieces of GL state touched while uploading red
    /// rectangles: the active 2D texture binding and the row alignment used by
    /// TexSubImage2D.</summary>
    private readonly struct UploadState : IDisposable
    {
        /// <summary>
        /// Values read in Begin and written back by Dispose, so the caller's GL state is unchanged
        /// afterwards.
        /// </summary>
        private readonly int _texture;
        private readonly int _alignment;

        private UploadState(int texture, int alignment)
        {
            _texture = texture;
            _alignment = alignment;
        }

        public static UploadState Begin()
        {
            // The values are read before the alignment is changed, so Dispose restores the
            // caller's own setting.
            var saved = new UploadState(
                GL.GetInteger(GetPName.TextureBinding2D),
                GL.GetInteger(GetPName.UnpackAlignment));
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            return saved;
        }

        public void Dispose()
        {
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, _alignment);
        }
    }

    /// <summary>
    /// One rectangle to upload: its pixel offset within the page, its size, and Width*Height red
    /// bytes.
    /// </summary>
    private struct PendingBlit
    {
        public int XOffset;
        public int YOffset;
        public int Width;
        public int Height;
        public byte[] RedPixels;
    }
}
